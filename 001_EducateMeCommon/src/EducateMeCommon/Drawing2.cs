namespace EducateMeCommon
{
    using System.Drawing;

    /// <summary>
    /// Assorted methods that enable easier drawing
    /// </summary>
    public static class Drawing2
    {
        #region Text
        /// <summary>
        /// Draws a string centered vertically and horizontally.
        /// This is an alternative to Graphics.DrawString() that
        /// fits a string in the center of a given region.
        /// </summary>
        /// <param name="g"></param>
        /// <param name="text"></param>
        /// <param name="bounds"></param>
        public static void DrawTextCentered(Graphics g, Font fnt, Brush br, string text, Rectangle bounds)
        {
            // This method will enable a quick way of centering text (horizontally and vert.)
            // It saves us three lines of code each time we do this

            SizeF strSize = g.MeasureString(text, fnt);
            // The text is placed so the centre of its measured box meets the centre of the bounds;
            // it may spill over if the text is larger than the bounds.
            Point center = new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
            Point offset = new Point((int)(strSize.Width / 2), (int)(strSize.Height / 2));

            g.DrawString(text, fnt, br, new Point(center.X - offset.X, center.Y - offset.Y));
        }

        /// <summary>
        /// Similar to DrawTextCentered(),
        /// Aligns a string to the right, and to the middle
        /// </summary>
        /// <param name="g"></param>
        /// <param name="text"></param>
        /// <param name="bounds"></param>
        public static void DrawTextMiddleRight(Graphics g, Font fnt, Brush br, string text, Rectangle bounds)
        {
            SizeF strSize = g.MeasureString(text, fnt);
            Point center = new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
            Point offset = new Point((int)(strSize.Width / 2), (int)(strSize.Height / 2));

            // The string's right edge is set on the bounds' right edge; only the vertical centring
            // uses the centre point.
            g.DrawString(text, fnt, br, new Point((int)(bounds.Right - strSize.Width), center.Y - offset.Y));
        }
        #endregion
    }
}
