using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Xml;
using System.IO;

namespace EducateMeCommon.Worksheets
{
    /// <summary>
    /// Cuts Image into Dimensions.Width by Dimensions.Height interlocking pieces and scatters them
    /// on a canvas 1.5 times the image size. A piece dropped within 7 pixels of a grid neighbour
    /// snaps to it, and joining every piece marks the activity correct.
    /// </summary>
    public class ActivityJigsaw : WorksheetActivity
    {
        const int spacing = 5;

        enum JoinType { TabOut, CutIn, Edge }

        public Bitmap Image { get; set; } //simple format no alpha
        public Size Dimensions { get; set; } //number of pieces

        Bitmap joinRight; //32-bit alpha joint
        Bitmap joinLeft;
        Bitmap joinTop;
        Bitmap joinBottom;

        Bitmap bit; //the presentation
        Graphics g;

        /// <summary>
        /// Index 0 is the topmost piece: Draw paints from the end, and hit-testing searches from
        /// the start.
        /// </summary>
        List<PuzzlePiece> pieces_Zorder = new List<PuzzlePiece>(); //arranged zorder
        PuzzlePiece selected;
        Point selectedrelative;

        protected Label lblQuestion;
        protected PictureBox picDisplay;
        PuzzlePiece[,] pieces;

        /// <summary>
        /// img is the piece's cell padded by the joint depth on every side; InnerZone is that cell
        /// inside img.
        /// </summary>
        class PuzzlePiece
        {
            public Point Location;
            public Point PuzzleLocation;
            public Rectangle InnerZone; //within the piece - unjoinable

            public Rectangle Bounds
            { get { return new Rectangle(Location, img.Size); } }

            public Rectangle InnerBounds
            { get { return new Rectangle(Location.X + InnerZone.X, Location.Y + InnerZone.Y, InnerZone.Width, InnerZone.Height); } }

            public Bitmap img; //may contain gaps around sides (for free joints)

            public JoinType JoinTop;
            public JoinType JoinLeft;
            public JoinType JoinRight;
            public JoinType JoinBottom;

            /// <summary>
            /// Empty until the piece first joins another. Afterwards every piece of a group holds
            /// the same list instance, itself included.
            /// </summary>
            public List<PuzzlePiece> Connected = new List<PuzzlePiece>();
        }

        public ActivityJigsaw() 
        {
            Resize += new EventHandler(WorksheetResize);
        }

        public ActivityJigsaw(XmlTextReader xmlr)
        {
            Load_(xmlr);
            Resize += new EventHandler(WorksheetResize);
        }

        public ActivityJigsaw(Bitmap img, Size dimensions) 
        {
            Image = img;
            Dimensions = dimensions;
            Resize += new EventHandler(WorksheetResize);
        }

        ~ActivityJigsaw()
        {
            if (bit != null)
            {
                bit.Dispose();
            }
        }

        void Generate()
        {
            // createPuzzle also builds the joint bitmaps, so it must run before joinRight is read
            // below.
            pieces = createPuzzle(Image, Dimensions.Width, Dimensions.Height);

            // E.g. a 400×300 image gives a 600×450 canvas.
            bit = new Bitmap((int)(Image.Width * 1.5), (int)(Image.Height * 1.5));
            g = Graphics.FromImage(bit);
            picDisplay.Image = bit;
            picDisplay.Size = bit.Size;

            pieces_Zorder.Clear();

            for (int i = pieces.GetLowerBound(0); i <= pieces.GetUpperBound(0); i++) {
                for (int j = pieces.GetLowerBound(1); j <= pieces.GetUpperBound(1); j++)
                {

                    PuzzlePiece piece = pieces[i, j];
                    // Starting at minus the joint depth lets a piece's cell, which sits that far
                    // inside img, begin at the canvas edge.
                    piece.Location = new Point(
                        Random2.GetNext(-joinRight.Width, bit.Width - piece.InnerZone.Width), 
                            Random2.GetNext(-joinRight.Width, bit.Height - piece.InnerZone.Height));

                    pieces_Zorder.Add(piece);
                } 
            }
        }

        void Draw()
        {
            g.Clear(Color.Transparent);
            for (int i = pieces_Zorder.Count - 1; i >= 0 ; i--)
            {
                //draw backwards - bring selected pieces to the top for z order
                g.DrawImage(pieces_Zorder[i].img, pieces_Zorder[i].Location);
            }
            // The PictureBox holds the very bitmap drawn into, so it must be told to repaint.
            picDisplay.Refresh();
        }

        #region Form

        /// <summary>
        /// picDisplay must exist before Generate runs. A second call throws.
        /// </summary>
        public override void BuildForm()
        {
            if (lblQuestion == null)
            {
                lblQuestion = new Label();
                lblQuestion.Text = Language.GetString("jigsaw") + "\r\n ";
                lblQuestion.Location = new Point(10, 10);
                lblQuestion.AutoSize = true;
                Controls.Add(lblQuestion);

                picDisplay = new PictureBox();
                picDisplay.BackColor = Color.Gray;
                picDisplay.Left = lblQuestion.Left;
                picDisplay.Top = lblQuestion.Bottom + 5;
                Controls.Add(picDisplay);

                picDisplay.MouseDown += new MouseEventHandler(MouseEvents);
                // A release reports the button released, so it is handed on as no button: the drop.
                picDisplay.MouseUp += (s, e) => MouseEvents(s, new MouseEventArgs(MouseButtons.None, e.Clicks, e.X, e.Y, e.Delta));
                picDisplay.MouseMove += new MouseEventHandler(MouseEvents);


                DoubleBuffered = true;

                Generate();
                Draw();
            }
            else { throw new ApplicationException("The activity has already been built"); }
        }

        #endregion

        #region Preview

        public override string GetHTMLPreview()
        {
            // Sized like the canvas that Generate builds.
            return "<p>" + Language.GetString("jigsaw") + "</p><div " +
                "style=\"width: " + (int)(Image.Width * 1.5) + "px; " +
                "height: " + (int)(Image.Height * 1.5) + "px; " +
                "background-color: #aaa; text-align: center;\"><p>" +
                "Jigsaw puzzle working area will appear here.</p></div>";
        }

        #endregion

        #region Save/Load

        public override void Save(XmlTextWriter xmlwr)
        {
            base.Save(xmlwr);

            WriteAttribute(xmlwr, "X", Dimensions.Width.ToString());
            WriteAttribute(xmlwr, "Y", Dimensions.Height.ToString());

            xmlwr.WriteStartElement("Image");
            MemoryStream str = new MemoryStream();
            Image.Save(str, System.Drawing.Imaging.ImageFormat.Png);
            byte[] b = str.ToArray();
            str.Dispose();

            // Load_ sizes its read buffer from Length, so this must be the exact PNG byte count.
            WriteAttribute(xmlwr, "Length", b.Length.ToString());
            xmlwr.WriteBase64(b, 0, b.Length);
            xmlwr.WriteEndElement();

            xmlwr.WriteEndElement();
        }

        public override void Load_(XmlTextReader xmlr)
        {
            try
            {
                // If either attribute is missing or not a number, Dimensions keeps its previous
                // value.
                Dimensions = new Size(int.Parse(xmlr.GetAttribute("X")), int.Parse(xmlr.GetAttribute("Y")));
            }
            catch { }
            xmlr.ReadToFollowing("Image");
            int len = int.Parse(xmlr.GetAttribute("Length"));
            byte[] b = new byte[len];
            xmlr.ReadBase64(b, 0, len);

            MemoryStream str = new MemoryStream();
            str.Write(b, 0, b.Length);
            str.Position = 0;
            System.Drawing.Image img = System.Drawing.Image.FromStream(str);
            // Copies the image because an image from FromStream needs its stream for its whole
            // life, and the stream is disposed below.
            Image = new Bitmap(img);
            img.Dispose();

            str.Dispose();
        }

        #endregion

        void WorksheetResize(object sender, EventArgs e)
        {
            if (lblQuestion == null) return;
            // Wraps the label to the control's width; the large height cap leaves its height free.
            lblQuestion.MaximumSize = new Size(Width - lblQuestion.Left, 9999);
            int str = lblQuestion.Bottom + spacing;

            picDisplay.Left = lblQuestion.Left;
            picDisplay.Top = str;
            str += picDisplay.Height;

            // Comparing first avoids setting Height, and raising Resize again, when the size
            // already fits.
            if (Height != str + spacing)
            {
                Height = str + spacing;
            }
        }

        #region Create Puzzle Pieces

        /// <summary>
        /// Creates a puzzle based on the parameter source image - randomly generating joins to pieces
        /// </summary>
        /// <param name="source">The image to cut into pieces</param>
        /// <param name="xpieces">How many pieces across the puzzle</param>
        /// <param name="ypieces">How many pieces down the puzzle</param>
        /// <returns>Array of pieces in the puzzle ready to display and play</returns>
        PuzzlePiece[,] createPuzzle(Bitmap source, int xpieces, int ypieces)
        {
            // xpieces and ypieces must be at least 1, since zero throws DivideByZeroException.
            // E.g. a 403×300 image in 4×3 gives 100×100 cells, with the last column 103 wide.
            int widthOfPiece = source.Width / xpieces;
            int heightOfPiece = source.Height / ypieces;

            // Joint size comes from cell height only: a height of 100 gives a joint 31 deep (25 ×
            // 1.25) and 25 high, used on all four sides. Tabs read that far into the neighbouring
            // cell, so cells narrower than the depth make GetPixel throw.
            drawJoint((int)((heightOfPiece / 4) * 1.25), heightOfPiece / 4);

            int interlockSpacing = joinRight.Width;
            PuzzlePiece[,] Pieces = new PuzzlePiece[xpieces, ypieces];

            // Goes row by row, left to right, so the pieces above and to the left already exist
            // when their joins are mirrored.
            for (int j = 0; j < ypieces; j++)
            {
                for (int i = 0; i < xpieces; i++)
                {
                    //create piece here
                    PuzzlePiece piece = new PuzzlePiece();
                    piece.PuzzleLocation = new Point(i, j);

                    //workout which joint types it is
                    piece.JoinTop = (j == 0) ? JoinType.Edge : InvertJoin(Pieces[i, j - 1].JoinBottom);
                    piece.JoinRight = (i == xpieces - 1) ? JoinType.Edge : RandomJoin();
                    piece.JoinBottom = (j == ypieces - 1) ? JoinType.Edge : RandomJoin();
                    piece.JoinLeft = (i == 0 ) ? JoinType.Edge : InvertJoin(Pieces[i - 1, j].JoinRight);

                    //the last column and row take up the remaining pixels of the image
                    int intWidth = widthOfPiece;
                    if (i == xpieces - 1) { intWidth = source.Width - (i * widthOfPiece); }

                    int intHeight = heightOfPiece;
                    if (j == ypieces - 1) { intHeight = source.Height - (j * heightOfPiece); }

                    piece.img = drawPiece(source,
                        new Rectangle(i * widthOfPiece, j * heightOfPiece, intWidth, intHeight),
                        piece.JoinTop,
                        piece.JoinRight,
                        piece.JoinBottom,
                        piece.JoinLeft);
                    // The padding equals the joint depth that drawPiece adds on every side, so
                    // this rectangle is exactly the cell.
                    piece.InnerZone = new Rectangle(interlockSpacing, interlockSpacing, 
                        piece.img.Width - (interlockSpacing * 2), piece.img.Height - (interlockSpacing * 2));

                    Pieces[i, j] = piece;
                }
            }

            return Pieces;
        }

        JoinType InvertJoin(JoinType t)
        {
            if (t == JoinType.TabOut) { return JoinType.CutIn; }
            else if (t == JoinType.CutIn) { return JoinType.TabOut; }
            return JoinType.Edge;
        }

        JoinType RandomJoin()
        {
            if (Random2.GetNext(0, 2) == 0) 
            { return JoinType.TabOut; }
            else { return JoinType.CutIn; }
        }

        /// <summary>
        /// Draws the joints to use when cutting the pieces
        /// </summary>
        /// <param name="width">The depth of the joint</param>
        /// <param name="height">The height of the joint</param>
        void drawJoint(int width, int height)
        {
            // White marks the joint and black the background. TraceOver treats any non-black pixel
            // as shape, while CutIn clears only exact white.
            Bitmap joint = new Bitmap(width, height);
            Graphics graph = Graphics.FromImage(joint);
            
            graph.Clear(System.Drawing.Color.Black);
            Brush br = new SolidBrush(Color.White);
            
            //right (above & left below) rectangle is the tab
            graph.FillEllipse(br, new Rectangle(joint.Width - joint.Height, 0, joint.Height, joint.Height ));

            //left rectangle # the cut out template
            graph.FillRectangle(br, new Rectangle(0, joint.Height / 4, joint.Width / 2, joint.Height / 2));
            graph.Dispose(); br.Dispose();

            // joinLeft mirrors the tab to point left. joinBottom is turned 90° clockwise so its
            // depth runs downward, and joinTop flips that vertically.
            joinRight = joint;
            joinLeft = (Bitmap)joint.Clone();
            joinLeft.RotateFlip(RotateFlipType.RotateNoneFlipX);

            joinBottom = (Bitmap)joint.Clone();
            joinBottom.RotateFlip(RotateFlipType.Rotate90FlipNone); //flip on its bottom edge
            
            joinTop = (Bitmap)joinBottom.Clone();
            joinTop.RotateFlip(RotateFlipType.Rotate180FlipX);
        }

        /// <summary>
        /// Creates a puzzle piece out of the source image with the given joins and size
        /// </summary>
        /// <param name="source">The original image</param>
        /// <param name="sourceRect">The position within the source image to start cutting out</param>
        /// <param name="Top">The join at the top of the piece</param>
        /// <param name="Right">The join on the right side</param>
        /// <param name="Bottom">The join on the bottom</param>
        /// <param name="Left">The join on the left side</param>
        /// <returns>A 32-bit image with alpha to make it seem like puzzle.</returns>
        Bitmap drawPiece(Bitmap source, Rectangle sourceRect, JoinType Top, JoinType Right, JoinType Bottom, JoinType Left)
        {
            
            int jointDepth = joinRight.Width;
            int jointHeight = joinRight.Height;
            // These offsets centre a joint on an edge; e.g. a 100-pixel cell with a 25-high joint
            // gives 50 - 12 = 38.
            int jowwjw = sourceRect.Height / 2 - jointHeight / 2; //joint off width for tab
            // After rotation the top and bottom joints are jointHeight wide, hence this second
            // offset.
            int jownjn = sourceRect.Width / 2 - jointHeight / 2; //joint off for width for flipped tab

            // temp is the cell padded by the joint depth on each side; the cell itself is drawn at
            // (depth, depth).
            Rectangle shtemp = sourceRect; 
            shtemp.X -= jointDepth; shtemp.Y -= jointDepth; shtemp.Width += jointDepth * 2; shtemp.Height += jointDepth * 2;
            Bitmap temp = new Bitmap(shtemp.Width, shtemp.Height);
            Graphics g = Graphics.FromImage(temp);

            g.DrawImage(source, new Rectangle(jointDepth, jointDepth, sourceRect.Width, sourceRect.Height), 
                sourceRect, GraphicsUnit.Pixel);

            if (Right == JoinType.TabOut)
            {
                // A tab copies the neighbouring source pixels into the padding, in the joint's
                // shape.
                TraceOver(source, temp, new Point(sourceRect.Width + jointDepth, jointDepth + jowwjw),
                    new Point(sourceRect.Right, sourceRect.Y + jowwjw), joinRight, Color.Black);
            }
            else if (Right == JoinType.CutIn)
            {
                // A cut clears, with the same mirrored joint, the same source region that the
                // neighbour's tab copies, so the two fit exactly.
                CutIn(temp, new Point(sourceRect.Width, jointDepth + jowwjw), joinLeft, Color.White);
            }


            if (Left == JoinType.TabOut)
            {
                TraceOver(source, temp, new Point(0, jointDepth + jowwjw),
                    new Point((sourceRect.X - jointDepth), sourceRect.Y + jowwjw), joinLeft, Color.Black);
            }
            else if (Left == JoinType.CutIn)
            {
                CutIn(temp, new Point(jointDepth, jointDepth + jowwjw), joinRight, Color.White);
            }


            if ( Top == JoinType.TabOut)
            {
                TraceOver(source, temp, new Point(jointDepth + jownjn, 0),
                    new Point(sourceRect.X + jownjn, sourceRect.Y - jointDepth), joinTop, Color.Black);
            }
                else if (Top == JoinType.CutIn)
            {
                CutIn(temp, new Point(jointDepth + jownjn, jointDepth), joinBottom, Color.White);
            }


            if ( Bottom == JoinType.TabOut)
            {
                TraceOver(source, temp, new Point(jointDepth + jownjn, jointDepth + sourceRect.Height),
                    new Point(sourceRect.X + jownjn, sourceRect.Bottom), joinBottom, Color.Black);
            }
            else if (Bottom == JoinType.CutIn)
            {
                CutIn(temp, new Point(jointDepth + jownjn, sourceRect.Height), joinTop, Color.White);
            }

            g.Dispose();
            return temp;
        }

        /// <summary>
        /// //takes only the parts of tracer that are not transparent from 0,0 (off source) and applies it to dest
        /// </summary>
        /// <param name="src">Source bitmap to cutout from</param>
        /// <param name="dest">Destrination bitmap to have part of src in it</param>
        /// <param name="Pdest">where to start coping to dest</param>
        /// <param name="Psrc">where to start cutting off src</param>
        /// <param name="tracer">Bitmap to determine what shape to cut from src</param>
        void TraceOver(Bitmap src, Bitmap dest, Point Pdest, Point Psrc, Bitmap tracer, Color trans)
        {
            // Colours are compared as full ARGB values, alpha included.
            int itrans = trans.ToArgb();
            for (int x = 0; x < tracer.Width; x++)
            {
                for (int y = 0; y < tracer.Height; y++)
                {
                    if (tracer.GetPixel(x, y).ToArgb() != itrans) //filter black (transparent) pixels
                    {
                        dest.SetPixel(x + Pdest.X, y + Pdest.Y, src.GetPixel(x + Psrc.X, y + Psrc.Y));
                    }
                }
            }
        }

        void CutIn(Bitmap dest, Point Pdest, Bitmap tracer, Color trans)
        {
            int itrans = trans.ToArgb();
            for (int x = 0; x < tracer.Width; x++)
            {
                for (int y = 0; y < tracer.Height; y++)
                {
                    if (tracer.GetPixel(x, y).ToArgb() == itrans) //clear only the pixels matching the given colour
                    {
                        // Cleared pixels get alpha 0, which GetPieceFromPoint treats as empty.
                        dest.SetPixel(x + Pdest.X, y + Pdest.Y, Color.Transparent);
                    }
                }
            }
        }

        #endregion

        #region Mouse I/O

        private PuzzlePiece GetPieceFromPoint(Point pnt)
        {
            for (int i = 0; i < pieces_Zorder.Count; i++)
            {
                PuzzlePiece p = pieces_Zorder[i];
                // Bounds is checked first so the GetPixel offsets fall inside img. Transparent
                // pixels let the click reach the piece beneath.
                if (p.Bounds.Contains(pnt))
                {
                    //make sure not in bounds but on no-body part
                    //check for transparent space
                    if (p.img.GetPixel(pnt.X - p.Location.X, pnt.Y - p.Location.Y).A > 0)
                    {
                        return p;
                    }
                }
            }
            //nothing

            return null;
        }

        /// <summary>
        /// With the left button held, the first event picks up a piece and later ones drag it. Any
        /// other event, including the release passed on as no button, drops it.
        /// </summary>
        private void MouseEvents(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                if (selected == null)
                {
                    selected = GetPieceFromPoint(e.Location);
                    if (selected != null)
                    {
                        // The grab offset keeps the piece from jumping to the cursor.
                        selectedrelative = new Point(e.X - selected.Location.X, e.Y - selected.Location.Y);
                        // The whole group comes to the front first, then the held piece goes in
                        // front of it.
                        foreach (PuzzlePiece piece in selected.Connected)
                        {
                            pieces_Zorder.Remove(piece);
                            pieces_Zorder.Insert(0, piece);
                        }
                        pieces_Zorder.Remove(selected);
                        pieces_Zorder.Insert(0, selected);
                    }
                }
                else
                {
                    Point nspot = new Point(e.X - selectedrelative.X, e.Y - selectedrelative.Y);
                    if (nspot != selected.Location)
                    {
                        MovePiece(selected, nspot); //moving piece about in picture
                        Draw();
                    }
                }
            }
            else//mouse up
            {
                if (selected != null)
                {
                    // Snaps first, so the bounds test below uses the final position.
                    InterlockPieces(selected);

                    //if drop no-where - put back 
                    if (!picDisplay.ClientRectangle.Contains(selected.Bounds))
                    {
                        // Only a drop wholly outside the picture returns the group to the origin;
                        // a partly visible drop stays where it is.
                        if (!picDisplay.ClientRectangle.IntersectsWith(selected.Bounds))
                        { MovePiece(selected, new Point()); }
                    }

                    selected = null;
                    selectedrelative = new Point();
                    Draw(); //redraw overlapping pieces once interlocked in zorder
                    attempted = true;
                    FireEvaluatedEvent();
                }
            }
        }

        private void InterlockPieces(PuzzlePiece pp)
        {
            // A lone piece gets a one-item list so that the loop covers it.
            if (pp.Connected.Count == 0) { pp.Connected.Add(pp); }

            // Each group member tries its four grid neighbours. The first match snaps and merges,
            // and the return there ends the drop, so one drop makes at most one join.
            foreach (PuzzlePiece pn in pp.Connected)
            {
                Point loc = pn.PuzzleLocation;

                //try left 
                if (loc.X > 0 && //if outside grid
                    !pn.Connected.Contains(pieces[loc.X - 1, loc.Y])) //diff list 
                {
                    PuzzlePiece op = pieces[loc.X - 1, loc.Y];
                    // Location.Y stands in for the inner top, since every piece has the same
                    // padding.
                    if (IsAlmost(op.Location.Y, pn.Location.Y))
                    {
                        //height on the same row
                        if (IsAlmost(op.InnerBounds.Right, pn.InnerBounds.Left))
                        {
                            // E.g. a neighbour's inner right of 200 with padding 31 puts this
                            // piece's Location.X at 169.
                            MovePiece(pn, new Point(op.InnerBounds.Right - pn.InnerZone.X, op.Location.Y));
                            LockPieces(pn, op); //must be last line in method - modifies lists !
                            return;
                        }
                    }
                }

                //try up
                if (loc.Y > 0 && !pn.Connected.Contains(pieces[loc.X, loc.Y - 1]))
                {
                    PuzzlePiece op = pieces[loc.X, loc.Y - 1];
                    if (IsAlmost(op.InnerBounds.Bottom, pn.InnerBounds.Top) && IsAlmost(op.Location.X, pn.Location.X))
                    {
                        MovePiece(pn, new Point(op.Location.X, op.InnerBounds.Bottom - pn.InnerZone.Y));
                        LockPieces(pn, op); //must be last line in method - modifies lists !
                        return;
                    }
                }

                //try right
                if (loc.X < pieces.GetLength(0) - 1 && !pn.Connected.Contains(pieces[loc.X + 1, loc.Y]))
                {
                    PuzzlePiece op = pieces[loc.X + 1, loc.Y];
                    if (IsAlmost(op.Location.Y, pn.Location.Y))
                    {
                        if (IsAlmost(op.InnerBounds.Left, pn.InnerBounds.Right))
                        {
                            MovePiece(pn, new Point(op.InnerBounds.Left - pn.InnerZone.Width - pn.InnerZone.X, op.Location.Y));
                            LockPieces(pn, op); //must be last line in method - modifies lists !
                            return;
                        }
                    }
                }

                //try down
                if (loc.Y < pieces.GetLength(1) - 1 && !pn.Connected.Contains(pieces[loc.X, loc.Y + 1]))
                {
                    PuzzlePiece op = pieces[loc.X, loc.Y + 1];
                    if (IsAlmost(op.InnerBounds.Top, pn.InnerBounds.Bottom) && IsAlmost(op.Location.X, pn.Location.X))
                    {
                        MovePiece(pn, new Point(op.Location.X, op.InnerBounds.Top - pn.InnerZone.Height - pn.InnerZone.Y));
                        LockPieces(pn, op); //must be last line in method - modifies lists !
                        return;
                    }
                }
            }
        }

        void LockPieces(PuzzlePiece p1, PuzzlePiece p2)
        {
            if (p1.Connected.Count == 0) { p1.Connected.Add(p1); } //ensure it is in p1's list
            if (p2.Connected.Count == 0) { p2.Connected.Add(p2); } //ensure it is in p1's list
            // Swaps so the smaller group is merged into the larger list, which re-points fewer
            // pieces.
            if (p2.Connected.Count > p1.Connected.Count)
            {
                PuzzlePiece img = p1;
                p1 = p2;
                p2 = img;
            }
            PuzzlePiece[] pieces = p2.Connected.ToArray(); //to avoid modify during iteration error
            foreach (PuzzlePiece piece in pieces) 
            { p1.Connected.Add(piece); piece.Connected = p1.Connected; } //tie to list and add/copy
            Draw();
            // p2 now shares the merged list, so this is the group's size; one group holding every
            // piece wins.
            if (p2.Connected.Count == pieces_Zorder.Count) 
            {
                correct = true;
                FireEvaluatedEvent();
            } //winner
        }

        /// <summary>
        /// Returns whether 2 ints are within 7 of each other
        /// </summary>
        bool IsAlmost(int int1, int int2)
        {
            // The bounds are strict: a gap of 6 pixels counts, 7 does not.
            return int1 - 7 < int2 && int1 + 7 > int2;
        }

        /// <summary>
        /// Moves the whole group by pp's offset; pp itself is moved last, to exactly newspot.
        /// </summary>
        void MovePiece(PuzzlePiece pp, Point newspot) 
        {
            Point difference = new Point(newspot.X - pp.Location.X, newspot.Y - pp.Location.Y);
            foreach (PuzzlePiece p in pp.Connected) 
            {
                if (p != pp) //p's location would already have been changed
                {
                    p.Location = new Point(p.Location.X + difference.X, p.Location.Y + difference.Y);
                }
            }

            pp.Location = newspot;
        }

        #endregion

        public override void Solve()
        {
            attempted = true;

            // Piece (x, y) is placed at x and y times the first cell's size; InterlockPieces then
            // joins it to its neighbours.
            Size ps = pieces[0, 0].InnerBounds.Size;

            for (int i = pieces.GetLowerBound(0); i <= pieces.GetUpperBound(0); i++)
            {
                for (int j = pieces.GetLowerBound(1); j <= pieces.GetUpperBound(1); j++)
                {
                    PuzzlePiece pp = pieces[i, j];
                    MovePiece(pp, new Point(ps.Width * pp.PuzzleLocation.X, ps.Height * pp.PuzzleLocation.Y));
                    InterlockPieces(pp);
                }
            }

            Draw();
        }
    }
}
