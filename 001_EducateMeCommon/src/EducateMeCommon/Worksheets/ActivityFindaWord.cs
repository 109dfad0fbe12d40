/*
 * Builds and runs a word-search puzzle. SetWords sizes a square grid and places each word along a
 * random row, column or diagonal, reversed too when allowed. It records each word's span from
 * first to last cell, then fills the rest with random letters. BuildForm renders the grid into a
 * clean bitmap and shows a copy of it, so a mouse drag can draw its highlight on the copy and be
 * erased by copying the clean bitmap back. On release the drag's end cells are matched against the
 * stored spans; a match marks the word found, shades its cells, strikes out its label and reports
 * a new evaluation. Save and Load_ write and read the grid size, word count, word spans and grid
 * rows in that order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

using MemoryGuardian;

namespace EducateMeCommon.Worksheets
{
    public class ActivityFindaWord : WorksheetActivity
    {
        /// <summary>
        /// Width and height in pixels of one grid cell, used both when rendering in DrawImage and
        /// when mapping pixels back to cells in PointToGrid.
        /// </summary>
        private const int cellsize = 15;
        /// <summary>
        /// Pixel gap used when stacking the question, the grid and the word labels.
        /// </summary>
        private const int spacing = 5;

        protected PictureBox picGrid;
        protected Label lblQuestion;
        /// <summary>
        /// The individual words to place (as labels).
        /// </summary>
        protected Label[] lblWords;

        /// <summary>
        /// Words keep the case they were given in; only the copies written into the grid are
        /// upper-cased.
        /// </summary>
        private string[] words;

        /// <summary>
        /// The words to find. This is stored discretely to do a bit of shading when the user finds a word.
        /// </summary>
        public string[] Words
        {
            get
            {
                return words;
            }
        }

        /// <summary>
        /// Where each of the words are in the grid.
        /// </summary>
        private Rectangle[] wordgrid;

        /// <summary>
        /// A T/F each time a word is found. A shadow on the word grid indicates this.
        /// </summary>
        private bool[] found;

        /// <summary>
        /// The "grid" which holds all the characters that the user will see. They must find the hidden words amongst the letters in the grid.
        /// </summary>
        private char[,] grid;

        /// <summary>
        /// bit holds the clean rendering of letters and found-word shading, and bit2 is the copy
        /// shown on screen that also carries the drag line; g and g2 draw into them respectively.
        /// </summary>
        private Bitmap bit;
        private Bitmap bit2;
        private Graphics g;
        private Graphics g2;
        /// <summary>
        /// Pixel positions inside picGrid where the current drag began and last ended; they become
        /// grid cells only on release.
        /// </summary>
        private Point SelectionStart;
        private Point SelectionEnd;

        /// <summary>
        /// Was the creation of the word puzzle with 10 tries at each possibility a success? Used when many are being generated.
        /// </summary>
        private bool createsuccess;

        /// <summary>
        /// Only the constructor taking a word list sets this, so a puzzle loaded from XML reports
        /// false.
        /// </summary>
        public bool CreatedSuccessfully
        {
            get { return createsuccess; }
        }

        public ActivityFindaWord()
        {
            // WorksheetResize returns at once until BuildForm has made the controls, so hooking it
            // before the build has no effect on layout.
            Resize += WorksheetResize;
        }

        /// <summary>
        /// Loads the object from an XML file.
        /// </summary>
        /// <param name="xmlr"></param>
        public ActivityFindaWord(XmlTextReader xmlr)
        {
            // Load_ fills words, spans and grid; found starts all false, so a loaded puzzle begins
            // unsolved.
            Load_(xmlr);

            Resize += WorksheetResize;
        }

        /// <summary>
        /// Creates a Word Activity from a set of words - but, it's more complex than that these days: It will randomly create the grid.
        /// </summary>
        /// <param name="wordlist">The words to include in the activity.</param>
        /// <param name="allowbackwards">Whether words may be placed backwards.</param>
        public ActivityFindaWord(string[] wordlist, bool allowbackwards)
        {
            Resize += WorksheetResize;

            createsuccess = SetWords(wordlist, allowbackwards);
        }

        /// <summary>
        /// The finalizer releases only the two bitmaps; Dispose also releases the two Graphics
        /// objects.
        /// </summary>
        ~ActivityFindaWord()
        {
            if (bit != null)
                bit.Dispose();
            if (bit2 != null)
                bit2.Dispose();
        }

        /// <summary>
        /// Frees the drawing surfaces and the two bitmaps as the control is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                foreach (IDisposable d in new IDisposable[] { g, g2, bit, bit2 })
                    if (d != null) d.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Whether it is possible that one of the words are backwards.
        /// </summary>
        public bool Backwards
        {
            get
            {
                // Spans point from first letter to last, so a reversed word is stored with a
                // negative width or height.
                foreach (Rectangle r in wordgrid)
                    if (r.Width < 0 || r.Height < 0)
                        return true;
                return false;
            }
        }

        /// <summary>
        /// Returns false when a word can't be placed within 300 start attempts; the grid is then
        /// left with blanks still in it, since the random fill below is skipped.
        /// </summary>
        public bool SetWords(string[] wordlist, bool allowbackwards)
        {
            words = wordlist;

            // First create a grid size: Make it bigger the more words there are with longer lengths.
            int gridsize = words.Length;
            int longest = -1;
            foreach (string s in words)
                if (s.Length > longest)
                    longest = s.Length;
            
            // The side length is the longest word plus half the word count, rounded down; e.g.,
            // words of length 5, 7 and 4 give 7 + 3 / 2 = 8, an 8×8 grid.
            gridsize = longest + gridsize / 2;

            // Indexed [x, y], column first; every later loop, the HTML preview and the saved rows
            // follow this order.
            grid = new char[gridsize, gridsize];

            wordgrid = new Rectangle[words.Length];
            found = new bool[words.Length];

            // Clear the grid
            for (int x = 0; x < gridsize; x++)
                for (int y = 0; y < gridsize; y++)
                    grid[x, y] = ' ';

            // Now generate suitable positions for each of the words!
            for (int w = 0; w < words.Length; w++)
            {
                string word = words[w];

                // whileCount counts start cells tried for this word; validPoints is filled once,
                // on the 25th attempt.
                int whileCount = 0;
                List<Point> validPoints = new List<Point>();

                bool foundPosition = false;
                while (!foundPosition)
                {
                    whileCount++;
                    // Gives up after 300 times: All backwards, diagonal and straight in the grid starting from a random point in the grid.
                    if (whileCount >= 300)
                    {
                        createsuccess = false;
                        return createsuccess;
                    }

                    // From the 25th attempt, candidate starts come from the blank cells and the
                    // cells already holding the word's first letter, so random guessing no longer
                    // has to hit a free cell.
                    if (whileCount == 25)
                    {
                        // Searches for an item in 25 times - after that it picks a point which is available based on existing letters.
                        for (int x = 0; x < gridsize; x++)
                            for (int y = 0; y < gridsize; y++)
                                if (grid[x, y] == ' ' || grid[x, y] == word.ToUpper()[0]) // Can cross words
                                    validPoints.Add(new Point(x, y));
                    }

                    Point p;

                    // Each pick is removed from the list so it isn't tried twice; once one or no
                    // candidates remain, random cells are used again.
                    if (whileCount >= 25 && validPoints.Count > 1)
                    {
                        // The valid point
                        int index = Random2.GetNext(0, validPoints.Count);
                        p = validPoints[index];
                        validPoints.RemoveAt(index);
                    }
                    else
                    {
                        p = new Point(Random2.GetNext(0, gridsize), Random2.GetNext(0, gridsize));
                    }

                    // Iterates 10 times to find a position to place this word from this starting point.
                    if (grid[p.X, p.Y] == ' ')
                    {
                        // Only a blank start cell is tried. count reaches 10 on the tenth pass and
                        // breaks before drawing, so at most nine directions are tried from one
                        // start before the outer loop picks a new one.
                        int count = 0;
                        while (!foundPosition)
                        {
                            count++;
                            if (count >= 10)
                            {
                                createsuccess = false;
                                break;
                            }

                            // A multiplier is drawn for each axis until at least one is non-zero;
                            // only the sign of each axis is used afterwards, giving a row, column
                            // or diagonal direction.
                            Rectangle possiblePosition = new Rectangle(0, 0, 0, 0);
                            while (possiblePosition.Width == 0 && possiblePosition.Height == 0)
                            {
                                if (allowbackwards)
                                    possiblePosition = new Rectangle(p, new Size(Random2.GetNext(-1, 2) * word.Length, Random2.GetNext(-1, 2) * word.Length));
                                else
                                    possiblePosition = new Rectangle(p, new Size(Random2.GetNext(0, 2) * word.Length, Random2.GetNext(0, 2) * word.Length));
                            }

                            // Directions where the word's last letter falls outside the grid are
                            // rejected before any cells are checked.
                            int lastX = p.X + Math.Sign(possiblePosition.Width) * (word.Length - 1), lastY = p.Y + Math.Sign(possiblePosition.Height) * (word.Length - 1);
                            // E.g., a 4-letter word starting at x = 6 and going right in an 8-wide
                            // grid ends at x = 9, so this direction is dropped before any cell is
                            // read.
                            if (lastX >= 0 && lastX < gridsize && lastY >= 0 && lastY < gridsize)
                            {
                                // This code iterates through each letter checking if the position is taken:
                                bool isGood = false;
                                // Only cells after the first are checked, since the start cell was
                                // already found blank. A cell may be shared only when it holds the
                                // same letter, compared case-insensitively, which lets words
                                // cross.
                                Point p2 = possiblePosition.Location;
                                for (int i = 1; i < word.Length; i++)
                                {
                                    if (possiblePosition.Width > 0)
                                        p2.X += 1;
                                    else if (possiblePosition.Width < 0)
                                        p2.X -= 1;

                                    if (possiblePosition.Height > 0)
                                        p2.Y += 1;
                                    else if (possiblePosition.Height < 0)
                                        p2.Y -= 1;

                                    if (grid[p2.X, p2.Y] != ' ')
                                        if (grid[p2.X, p2.Y].ToString().ToUpper() != word[i].ToString().ToUpper())
                                        {
                                            // isGood becoming true here marks a clash: the
                                            // direction is abandoned and another is drawn.
                                            isGood = true;
                                            break;
                                        }
                                }

                                if (!isGood)
                                {
                                    // This code writes it once it knows that it fits
                                    wordgrid[w] = new Rectangle(possiblePosition.Location, new Size(p2.X - possiblePosition.X, p2.Y - possiblePosition.Y));

                                    // Setting foundPosition ends both the direction loop and the
                                    // start-cell loop, moving on to the next word.
                                    foundPosition = true;
                                    // p2 is reset to the start, and the word is written along the
                                    // same direction it was checked in, upper-cased letter by
                                    // letter.
                                    p2 = possiblePosition.Location;
                                    for (int i = 0; i < word.Length; i++)
                                    {
                                        grid[p2.X, p2.Y] = word.ToUpper()[i];

                                        if (possiblePosition.Width > 0)
                                            p2.X += 1;
                                        else if (possiblePosition.Width < 0)
                                            p2.X -= 1;

                                        if (possiblePosition.Height > 0)
                                            p2.Y += 1;
                                        else if (possiblePosition.Height < 0)
                                            p2.Y -= 1;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Last but not least: Fill all blank positions with random letters
            for (int x = 0; x < gridsize; x++)
                for (int y = 0; y < gridsize; y++)
                    if (grid[x, y] == ' ')
                        grid[x, y] = Random2.GetChar('A', 'Z');

            // Reaching this line means every word was placed, so any false set after an exhausted
            // start cell is overridden.
            createsuccess = true;
            return createsuccess;
        }

        private void DrawImage()
        {
            var f = new Font(Font.FontFamily, 11.0f);
            int topleft = 7;

            // The bitmap and its Graphics are made once and reused, and each call clears and
            // redraws everything. The extra cell each way leaves room for the 7-pixel margin;
            // e.g., an 8×8 grid gives a 135×135 bitmap.
            if (bit == null)
            {
                bit = new Bitmap(cellsize * grid.GetLength(0) + cellsize, cellsize * grid.GetLength(1) + cellsize);
                g = Graphics.FromImage(bit);
            }

            SolidBrush br = new SolidBrush(Color.Black);
            SolidBrush br2 = new SolidBrush(Color.LightGreen);

            g.Clear(Color.White);

            // Shading walks each found word's cells as SetWords placed them: one cell per letter,
            // stepping by the sign of the span's width and height.
            for (int i = 0; i < words.Length; i++)
            {
                if (found[i])
                {
                    Rectangle r = wordgrid[i];
                    Point p = r.Location;

                    for (int b = 0; b < words[i].Length; b++)
                    {
                        g.FillRectangle(br2, new Rectangle(topleft + cellsize * p.X, topleft + cellsize * p.Y, cellsize, cellsize));

                        if (r.Width > 0)
                            p.X += 1;
                        else if (r.Width < 0)
                            p.X -= 1;

                        if (r.Height > 0)
                            p.Y += 1;
                        else if (r.Height < 0)
                            p.Y -= 1;
                    }
                }
            }

            // Letters are drawn after the shading so they stay on top, each centred in its cell
            // using its measured size.
            for (int x = 0; x < grid.GetLength(0); x++)
                for (int y = 0; y < grid.GetLength(1); y++)
                {
                    SizeF wh = g.MeasureString(grid[x, y].ToString(), f);
                    g.DrawString(grid[x, y].ToString(), f, br, new Point((int)(topleft + x * cellsize + (cellsize - wh.Width) / 2), (int)(topleft + y * cellsize + (cellsize - wh.Height) / 2)));
                }
            f.Dispose(); br.Dispose(); br2.Dispose();
        }

        public override void BuildForm()
        {
            // lblQuestion doubles as the built flag, and a second call throws. words and grid must
            // already be set by SetWords or Load_.
            if (lblQuestion == null)
            {
                lblQuestion = new Label();
                lblQuestion.Text = Language.GetString("findaword");
                lblQuestion.Location = new Point(10, 10);
                lblQuestion.AutoSize = true;
                Controls.Add(lblQuestion);

                int baseHeight = lblQuestion.Bounds.Bottom + spacing * 4;

                picGrid = new PictureBox();

                // The clean image is rendered into bit, then copied into bit2, which the
                // PictureBox shows; drags draw only on bit2.
                DrawImage();

                bit2 = new Bitmap(bit);
                g2 = Graphics.FromImage(bit2);

                picGrid.Image = bit2;
                picGrid.SizeMode = PictureBoxSizeMode.Normal;
                // One extra pixel each way leaves room for the fixed single border.
                picGrid.Bounds = new Rectangle(10, baseHeight, bit.Width + 1, bit.Height + 1);

                lblWords = new Label[words.Length];

                Controls.Add(picGrid);

                picGrid.MouseDown += picGrid_MouseDown;
                picGrid.MouseUp += picGrid_MouseUp;
                picGrid.MouseMove += picGrid_MouseMove;
                picGrid.BorderStyle = BorderStyle.FixedSingle;

                // Word labels stack down from the grid's top at the left margin; whenever a
                // label's right edge comes within 5 pixels of the grid, the grid is pushed right
                // so the list sits beside it.
                baseHeight = picGrid.Top;

                for (int i = 0; i < lblWords.Length; i++)
                {
                    lblWords[i] = new Label();
                    lblWords[i].Text = words[i];
                    lblWords[i].AutoSize = true;
                    lblWords[i].Location = new Point(10, baseHeight);
                    lblWords[i].Visible = true;

                    baseHeight = lblWords[i].Bottom;

                    if (lblWords[i].Right + 5 > picGrid.Left) // Stop overlapping!
                        picGrid.Left = lblWords[i].Right + 5;

                    Controls.Add(lblWords[i]);
                }
            }
            else
            {
                throw new ApplicationException("The activity has already been built");
            }
        }

        public override string GetHTMLPreview()
        {
            // The preview is a two-column table, with the word list on the left and the grid as a
            // nested table on the right.
            var sb = new StringBuilder("<p>" + Language.GetString("findaword").Replace("\r\n", "<br/>") + "</p><table><tr><td style='width: 100px; vertical-align: top;'>");
            foreach (string w in words)
                sb.Append(w + " &nbsp; <br/>");
            sb.Append("</td><td><table>\r\n");

            // y is the outer loop so each HTML row shows one grid row, because the array is
            // indexed [x, y].
            for (int y = 0; y < grid.GetLength(1); y++)
            {
                sb.Append("<tr>");
                for (int x = 0; x < grid.GetLength(0); x++)
                    sb.Append("<td>" + grid[x, y] + "</td>");
                sb.Append("</tr>\r\n");
            }

            sb.Append("</table></td></tr></table>");

            return sb.ToString();
        }

        public override void Save(XmlTextWriter xmlwr)
        {
            // Attributes written next go onto the element left open after base.Save; the last
            // WriteEndElement closes it.
            base.Save(xmlwr);

            // Only one dimension is saved because the grid is square.
            WriteAttribute(xmlwr, "GridSize", grid.GetLength(0).ToString());
            WriteAttribute(xmlwr, "WordCount", words.Length.ToString());

            // Word elements are written before Row elements, the order in which Load_ finds them
            // with ReadToFollowing.
            for (int i = 0; i < words.Length; i++)
            {
                var s = words[i];

                xmlwr.WriteStartElement("Word");

                WriteAttribute(xmlwr, "X", wordgrid[i].X.ToString());
                WriteAttribute(xmlwr, "Y", wordgrid[i].Y.ToString());
                WriteAttribute(xmlwr, "W", wordgrid[i].Width.ToString());
                WriteAttribute(xmlwr, "H", wordgrid[i].Height.ToString());

                xmlwr.WriteString(s);

                xmlwr.WriteEndElement();
            }

            // Each Row holds one grid row as a string, read left to right by x.
            for (int y = 0; y < grid.GetLength(1); y++)
            {
                xmlwr.WriteStartElement("Row");
                string row = "";
                for (int x = 0; x < grid.GetLength(0); x++)
                {
                    row += grid[x, y];
                }

                xmlwr.WriteValue(row);

                xmlwr.WriteEndElement();
            }

            xmlwr.WriteEndElement();
        }

        public override void Load_(XmlTextReader xmlr)
        {
            // The attributes are read from the reader's current element, so the reader must
            // already sit on it. Each Row must hold at least GridSize characters.
            int gridsize = int.Parse(xmlr.GetAttribute("GridSize"));
            grid = new char[gridsize, gridsize];

            words = new string[int.Parse(xmlr.GetAttribute("WordCount"))];
            wordgrid = new Rectangle[words.Length];
            found = new bool[words.Length];

            for (int i = 0; i < words.Length; i++)
            {
                xmlr.ReadToFollowing("Word");

                // Spans come back exactly as saved, so each still ends on its word's last letter,
                // as picGrid_MouseUp expects.
                wordgrid[i] = new Rectangle(int.Parse(xmlr.GetAttribute("X")), int.Parse(xmlr.GetAttribute("Y")),
                    int.Parse(xmlr.GetAttribute("W")), int.Parse(xmlr.GetAttribute("H")));

                words[i] = xmlr.ReadString();
            }

            for (int y = 0; y < grid.GetLength(1); y++)
            {
                xmlr.ReadToFollowing("Row");
                var s = xmlr.ReadString();

                for (int x = 0; x < grid.GetLength(0); x++)
                {
                    grid[x, y] = s[x];
                }
            }
        }

        /// <summary>
        /// Wraps the question to the new width, puts the grid below it and restacks the word labels
        /// with spacing from the grid's top. The height only ever grows, to fit whichever of the
        /// grid and the word list ends lower.
        /// </summary>
        private void WorksheetResize(object sender, EventArgs e)
        {
            if (lblQuestion == null) return;
            lblQuestion.MaximumSize = new Size(Width - lblQuestion.Left, 9999);

            picGrid.Top = lblQuestion.Bottom + spacing * 4;

            int baseHeight = picGrid.Top;

            // Align words to the grid
            for (int i = 0; i < lblWords.Length; i++)
            {
                lblWords[i].Top = baseHeight;
                baseHeight = lblWords[i].Bottom + spacing;
            }

            baseHeight = picGrid.Bottom + spacing; // Default

            if (lblWords[lblWords.Length - 1].Bottom > picGrid.Bottom)
                baseHeight = lblWords[lblWords.Length - 1].Bottom + spacing; // Second choice: Word list is too long. Sorry! :P

            if (Height < baseHeight + spacing)
                Height = baseHeight + spacing;
        }

        private void picGrid_MouseDown(object sender, MouseEventArgs e)
        {
            SelectionStart = e.Location;
        }

        /// <summary>
        /// While the left button is held, each move restores bit2 from the clean bit and then draws
        /// a translucent 10-pixel green line from the drag start to the pointer, so only the latest
        /// line shows.
        /// </summary>
        private void picGrid_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                SelectionEnd = e.Location;

                g2.DrawImage(bit, 0, 0); // Clear

                Pen p = new Pen(Color.FromArgb(140, Color.LightGreen), 10.0f);
                g2.DrawLine(p, SelectionStart, SelectionEnd);
                p.Dispose();

                picGrid.Refresh();
            }
        }

        /// <summary>
        /// The pixel offset past the 7-pixel margin is divided by cellsize in integer arithmetic
        /// before Math.Floor sees it; e.g., x = 40 gives (40 − 7) / 15 = 2, the third column. The
        /// margin and cell size must match DrawImage.
        /// </summary>
        private Point PointToGrid(Point pnt)
        {
            try
            {
                int topleft = 7;
                return new Point((int)Math.Floor((double)((pnt.X - topleft) / cellsize)), (int)Math.Floor((double)((pnt.Y - topleft) / cellsize)));
            }
            catch
            {
                return new Point(grid.GetLength(0) - 1, grid.GetLength(1) - 1);
            }
        }

        /// <summary>
        /// A drag matches a word when one end is on its first cell and the other on its last, in
        /// either order; e.g., dragging from (4, 7) back to (2, 5) finds a word stored at (2, 5)
        /// with size (2, 2).
        /// </summary>
        private void picGrid_MouseUp(object sender, MouseEventArgs e)
        {
            SelectionEnd = e.Location;

            Point start = PointToGrid(SelectionStart);
            Point end = PointToGrid(SelectionEnd);

            for (int i = 0; i < words.Length; i++)
            {
                if (!found[i])
                    if ((wordgrid[i].Location == start && wordgrid[i].Right == end.X && wordgrid[i].Bottom == end.Y) ||
                        (wordgrid[i].Location == end && wordgrid[i].Right == start.X && wordgrid[i].Bottom == start.Y))
                    {
                        // Only the first unfound match counts per release. Its label is struck
                        // out, the shading is redrawn into bit, and bit is copied over bit2, which
                        // also wipes the drag line.
                        found[i] = true;

                        lblWords[i].Font = new Font(lblWords[i].Font, FontStyle.Strikeout);

                        DrawImage();
                        g2.DrawImage(bit, 0, 0);
                        picGrid.Refresh();
                        Evaluate();
                        return;
                    }
            }

            // With no match, bit2 is reset to the clean image to erase the drag line.
            g2.DrawImage(bit, 0, 0);
            picGrid.Refresh();
        }

        /// <summary>
        /// Sets attempted, and sets correct only when every word is found, so each find reports
        /// progress through the evaluated event.
        /// </summary>
        private void Evaluate()
        {
            attempted = true;
            correct = true;

            foreach (bool @bool in found)
                if (!@bool)
                    correct = false;

            FireEvaluatedEvent();
        }

        /// <summary>
        /// Marks every word found, evaluates and redraws the shading. BuildForm must have run
        /// first, because this draws into g2 and refreshes picGrid.
        /// </summary>
        public override void Solve()
        {
            for (int i = 0; i < found.Length; i++)
                found[i] = true;

            Evaluate();

            DrawImage();
            g2.DrawImage(bit, 0, 0);
            picGrid.Refresh();
        }
    }
}
