using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Windows.Forms;
using System.Drawing;

namespace EducateMeCommon.Worksheets
{
    /// <summary>
    /// An activity where you're given a sudoku puzzle and need to solve it.
    /// Generates a puzzle, in the same form as "The Daily Sudoku" online,
    /// etc, where you click on a square, make your guess, and every so often
    /// computer error checking is performed.
    /// </summary>
    public class ActivitySudoku : WorksheetActivity
    {
        private const int cellsize = 25;
        private const int spacing = 5;
        protected System.Windows.Forms.Label lblQuestion;
        protected PictureBox picPuzzle;
        protected TextBox input;
        /// <summary>
        /// Holds the given clues indexed [x, y]; 0 means an empty cell.
        /// </summary>
        public int[,] Sudoku { get; set; }

        Point selected;

        Font fnt = new Font("Arial", 10, FontStyle.Regular);
        Pen penA = new Pen(Color.DarkGray, 1);
        Pen penB = new Pen(Color.Black, 2);

        Bitmap image;
        Graphics g;

        /// <summary>
        /// The grid the user fills, also indexed [x, y]; clues are copied in so both grids agree on
        /// fixed cells.
        /// </summary>
        int[,] usersudoku;

        /// <summary>
        ///  default constructor for subclass
        /// </summary>
        public ActivitySudoku()
        {
            Resize += new EventHandler(WorksheetResize);
        }

        public ActivitySudoku(XmlTextReader xmlr)
        {
            Load_(xmlr);
            Resize += new EventHandler(WorksheetResize);
        }

        public ActivitySudoku(int clues)
        {
            Resize += new EventHandler(WorksheetResize);
            GeneratePuzzle(clues);
        }

        public System.Drawing.Image Preview(int clues)
        {
            selected = new Point(-1, -1);
            GeneratePuzzle(clues);
            DrawPuzzle();
            return image;  
        }

        public Image GetImage() { return image; }

        /// <summary>
        /// Random fill with restarts: a cell with no candidates clears its whole row and column,
        /// and duplicates are cleared, repeating up to 1000 times until full.
        /// </summary>
        private void GeneratePuzzle(int clues)
        {
            // puzzle generation algorithm:
            // first generate a puzzle by the following algorithm:
            // pick numbers going left to right, then top to bottom at random from a list of numbers
            // that do not already occur in the relative row, column, or 3x3 square.
            // if the list of candidates is empty, reset the row and column.
            // continue until all cells are filled.
            Sudoku = new int[9, 9];

            for (int e = 0; e < 1000; e++)
            {
                // overwrite any cells with duplicates, then try to fill in the blanks

                for (int j = 0; j < 9; j++)
                {
                    for (int k = 0; k < 9; k++)
                    {
                        // this cell is empty.
                        if (Sudoku[j, k] <= 0)
                        {
                            List<int> possible = GetPossibilities(new Point(j, k));
                            if (possible.Count > 0)
                            {
                                // assign a cell randomly from a list of possibilities
                                Sudoku[j, k] = possible[Random2.GetNext(0, possible.Count)];
                                
                            }
                            // could not find any possibilities for cell.
                            // this is most likely caused by duplicated numbers in the same row.
                            // clear the row to preempt it.
                            else
                                for (int l = 0; l < 9; l++)
                                {
                                    Sudoku[j, l] = 0;
                                    Sudoku[l, k] = 0;
                                }
                        }
                    }
                }

                // This aliases Sudoku rather than copying it, so CheckForErrors sees the grid
                // being generated.
                usersudoku = Sudoku;

                List<Point> errors = CheckForErrors();
                foreach (Point wrongspot in errors)
                    Sudoku[wrongspot.X, wrongspot.Y] = 0;

                bool full = true;

                for (int j = 0; j < 9; j++)
                    for (int k = 0; k < 9; k++)
                        if (Sudoku[j, k] == 0)
                            full = false;

                // Still the same array as Sudoku; only the final Clone below separates the two
                // grids.
                usersudoku = Sudoku;

                if (full) break;


            }
            // Counts filled cells; if 1000 passes did not fill the grid, this is below 81.
            int k2 = 0;
            for (int j = 0; j < 9; j++)
                for (int k = 0; k < 9; k++)
                    if (usersudoku[j, k] > 0)
                        k2++;
            // clues left, clearly.
            
            while (k2 > clues)
            {
                int cellx = Random2.GetNext(0, 9);
                int celly = Random2.GetNext(0, 9);
                // remove one clue
                if (Sudoku[cellx, celly] > 0)
                {
                    Sudoku[cellx, celly] = 0;
                    k2--;
                }
            }
            
            // Separate copy so user entries never change the stored clues.
            usersudoku = (int[,])Sudoku.Clone();
        }
        /// <summary>
        /// Returns the digits 1 to 9 not yet used in the cell's row, column and 3x3 box of Sudoku.
        /// Zero cells are never in the list, so they remove nothing.
        /// </summary>
        private List<int> GetPossibilities(Point cell)
        {
            List<int> list = new List<int>();
            for (int i = 1; i < 10; i++)
                list.Add(i);

            for (int i = 0; i < 9; i++)
            {
                // check same row
                if (list.Contains(Sudoku[i, cell.Y]))
                    list.Remove(Sudoku[i, cell.Y]);
            }

            for (int i = 0; i < 9; i++)
            {
                // check same col
                if (list.Contains(Sudoku[cell.X, i]))
                    list.Remove(Sudoku[cell.X, i]);
            }
            // check 3x3
            int xx = (int)Math.Floor((double)cell.X / 3.0d) * 3;
            int yy = (int)Math.Floor((double)cell.Y / 3.0d) * 3;
            for (int x = xx; x < xx + 3; x++)
                for (int y = yy; y < yy + 3; y++)
                {
                    // check same rows and columns and 3x3
                    if (list.Contains(Sudoku[x, y]))
                        list.Remove(Sudoku[x,y]);
                }
            return list;
        }

        /// <summary>
        /// Gets a list of possibilities from the user answer grid only.
        /// </summary>
        /// <param name="cell">The cell to get possibilities for.</param>
        /// <returns>A list of numbers the cell can be.</returns>
        private List<int> GetPossibilities2(Point cell)
        {
            List<int> list = new List<int>();
            for (int i = 1; i < 10; i++)
                list.Add(i);

            for (int i = 0; i < 9; i++)
            {
                // check same row
                if (list.Contains(usersudoku[i, cell.Y]))
                    list.Remove(usersudoku[i, cell.Y]);
            }

            for (int i = 0; i < 9; i++)
            {
                // check same col
                if (list.Contains(usersudoku[cell.X, i]))
                    list.Remove(usersudoku[cell.X, i]);
            }
            // check 3x3
            int xx = (int)Math.Floor((double)cell.X / 3.0d) * 3;
            int yy = (int)Math.Floor((double)cell.Y / 3.0d) * 3;
            for (int x = xx; x < xx + 3; x++)
                for (int y = yy; y < yy + 3; y++)
                {
                    // check same rows and columns and 3x3
                    if (list.Contains(usersudoku[x, y]))
                        list.Remove(usersudoku[x, y]);
                }
            return list;
        }

        /// <summary>
        /// Lists every cell of usersudoku sharing a nonzero value with another in its row, column
        /// or box. A conflicting cell may appear more than once, and it is paired with the first
        /// earlier cell of that value.
        /// </summary>
        private List<Point> CheckForErrors()
        {
            List<Point> ret = new List<Point>();
            // lookup same rows
            for (int y = 0; y < 9; y++)
            {
                List<int> compareIntsInCol = new List<int>();
                List<int> lastFoundPos = new List<int>();
                for (int x = 0; x < 9; x++)
                {
                    if (usersudoku[x, y] > 0)
                    {
                        if (compareIntsInCol.Contains(usersudoku[x, y]))
                        {
                            ret.Add(new Point(x, y));
                            ret.Add(new Point(lastFoundPos[compareIntsInCol.IndexOf(usersudoku[x, y])], y));
                        }
                        else
                        {
                            compareIntsInCol.Add(usersudoku[x, y]);
                            lastFoundPos.Add(x);
                        }
                    }
                }
            }

            // lookup same columns
            for (int y = 0; y < 9; y++)
            {
                List<int> compareIntsInRow = new List<int>();
                List<int> lastFoundPos = new List<int>();

                for (int x = 0; x < 9; x++)
                {
                    if (usersudoku[y, x] > 0)
                    {
                        if (compareIntsInRow.Contains(usersudoku[y, x]))
                        {
                            ret.Add(new Point(y, x));
                            ret.Add(new Point(y, lastFoundPos[compareIntsInRow.IndexOf(usersudoku[y, x])]));
                        }
                        else
                        {
                            compareIntsInRow.Add(usersudoku[y, x]);
                            lastFoundPos.Add(x);
                        }
                    }
                }
            }

            // lookup same 3x3
            for (int y = 0; y < 9; y+=3)
                for (int x = 0; x < 9; x += 3)
                {
                    List<int> compareIntsInGrid = new List<int>();
                    List<Point> lastFoundPos = new List<Point>(); ;
                    // y2 runs over the x axis and x2 over the y axis, so the box origin is (x, y)
                    // even though the names are swapped.
                    for (int y2 = x; y2 < x + 3; y2++)
                        for (int x2 = y; x2 < y + 3; x2++)
                        {
                            // check same 3x3
                            if (usersudoku[y2, x2] > 0)
                            {
                                if (compareIntsInGrid.Contains(usersudoku[y2, x2]))
                                {
                                    ret.Add(new Point(y2, x2));
                                    ret.Add(lastFoundPos[compareIntsInGrid.IndexOf(usersudoku[y2, x2])]);
                                }
                                else
                                {
                                    compareIntsInGrid.Add(usersudoku[y2, x2]);
                                    lastFoundPos.Add(new Point(y2, x2));
                                }
                            }
                        }
                }


            return ret;
        }

        /// <summary>
        /// Draws the suduko puzzle based on it's current configuration on a 225x225 bitmap. (Fixed size).
        /// </summary>

        private void DrawPuzzle()
        {
            if (image == null)
            {
                image = new Bitmap(225, 225);
                g = Graphics.FromImage(image);
            }

            g.Clear(Color.White);
            // check for errors to highlight erroneous spots.
            List<Point> mistakes = CheckForErrors();

            SolidBrush sb = new SolidBrush(Color.LightGray);
            SolidBrush black = new SolidBrush(Color.Black);
            SolidBrush red = new SolidBrush(Color.Red);
            for (int y = 0; y < 9; y++)
                for (int x = 0; x < 9; x++)
                {
                    // loop through cells and make squareds
                    Rectangle r = new Rectangle(x * cellsize, y * cellsize, cellsize, cellsize);

                    // Pre-filled cells get backgrounds
                    if (Sudoku[x, y] > 0)
                    {
                        g.FillRectangle(sb, r);
                    }
                    // light green background for selected cell.
                    else if (selected.X == x && selected.Y == y)
                    {
                        g.FillRectangle(Brushes.LightGreen, r);
                    }

                    // show the cell's value, in red if it conflicts with another cell
                    if (usersudoku[x, y] > 0)
                    {
                        // Digits in red are any cell CheckForErrors flagged, clues included.
                        Drawing2.DrawTextCentered(g, fnt, (mistakes.Contains(new Point(x,y)) ? red : black), usersudoku[x, y].ToString(), r);
                    }


                }

            // Draw the thin lines between cells; the lines on the 3x3 boundaries
            // are drawn as dark rectangles below.

            // x-axis
            for (int x = 1; x < 9; x++)
            {
                if ((x) % 3 != 0) // no dark line
                    g.DrawLine(penA,
                        cellsize * x, 1,
                        cellsize * x, image.Height - 1);
            }
            // y-axis
            for (int y = 1; y < 9; y++)
            {
                if ((y) % 3 != 0) // no dark line
                    g.DrawLine(penA,
                        1, cellsize * y,
                        image.Width - 1, cellsize * y);
            }
            
            // draw black outer border
            g.DrawRectangle(penB, new Rectangle(1, 1, image.Width - 2, image.Height - 2));

            // 3x3 grid
            g.DrawRectangle(penB, new Rectangle(cellsize * 3, 1, cellsize * 3, image.Height - 2));
            g.DrawRectangle(penB, new Rectangle(1, cellsize * 3, image.Width - 2, cellsize * 3));
            sb.Dispose(); black.Dispose(); red.Dispose();
        }

        public override void BuildForm()
        {
            if (lblQuestion == null)
            {
                lblQuestion = new System.Windows.Forms.Label();
                lblQuestion.Text = Language.GetString("ActivitySudoku");
                lblQuestion.Location = new System.Drawing.Point(10, 10);
                lblQuestion.AutoSize = true;
                lblQuestion.UseMnemonic = false;
                this.Controls.Add(lblQuestion);


                // we will need two sudoku grids
                usersudoku = (int[,])Sudoku.Clone();
                selected = new Point(-1, -1);

                DrawPuzzle();

                picPuzzle = new PictureBox();
                picPuzzle.Size = image.Size;
                picPuzzle.Left = 10;
                picPuzzle.Top = lblQuestion.Bottom + spacing;
                picPuzzle.Image = image;
                this.Controls.Add(picPuzzle);

                input = new TextBox();
                input.BorderStyle = BorderStyle.None;
                // One character: a single digit per cell.
                input.MaxLength = 1;
                input.BackColor = Color.LightGreen;
                input.Size = new Size(23, 23);
                input.TextAlign = HorizontalAlignment.Center;
                input.Visible = false;
                this.Controls.Add(input);

                picPuzzle.MouseClick += new MouseEventHandler(picPuzzle_MouseClick);
                input.KeyPress += new KeyPressEventHandler(input_KeyPress);
            }
            else
            {
                throw new ApplicationException("The activity has already been built");
            }
        }

        /// <summary>
        /// Generates an html repesentation of an activity, with the
        /// populated form seen above.  Used for printing.
        /// </summary>
        /// <returns>An html string, properly formatted and escaped</returns>
        public override string GetHTMLPreview()
        {

            // we shall render a table.
            string html = "<table cellspacing=\"0\" border=\"1\">";

            for (int y = 0; y < 9; y++)
            {
                html += "<tr>";
                for (int x = 0; x < 9; x++)
                {
                    // want to make the lines thicker each 3rd cell for a 3x3 appearance
                    string thicc_bottom = ((1 + y) % 3 == 0 && y != 8) ? "border-bottom-width: 3px;" : "";
                    html += "<td"
                        + ((1 + x) % 3 == 0 && x != 8 ? " style=\"border-right-width: 3px;"+thicc_bottom+"\" " : (thicc_bottom.Length > 0 ? " style=\""+thicc_bottom+"\" " : ""))
                        + ">"
                        + ((Sudoku[x,y] > 0) ? "&nbsp;"+Sudoku[x, y].ToString() + "&nbsp;" : "&nbsp;&nbsp;&nbsp;")
                        + "</td>";

                }
                html += "</tr>";
            }


            return "<p>" + HTMLFriendly(Language.GetString("ActivitySudoku")) + "</p>" + html + "</table><br />";
        }

        public override void Save(XmlTextWriter xmlwr)
        {
            base.Save(xmlwr);
            // Each row is saved as nine digit characters, so a value must stay within 0 to 9.
            for (int y = 0; y < 9; y++)
            {
                string s = "";
                for (int x = 0; x < 9; x++)
                {
                    s += Sudoku[x, y];
                }
                WriteElement(xmlwr, "Row", s);
            }
            xmlwr.WriteEndElement();
        }

        public override void Load_(XmlTextReader xmlr)
        {
            Sudoku = new int[9, 9];
            for (int y = 0; y < 9; y++)
            {
                // Reads the next Row element; the text needs at least nine digit characters or
                // parsing throws.
                xmlr.ReadToFollowing("Row");
                // character by character load
                string s = xmlr.ReadString();
                for (int x = 0; x < 9; x++)
                {
                    Sudoku[x, y] = int.Parse(s[x].ToString());
                }
            }
        }
        private void WorksheetResize(object sender, EventArgs e)
        {
            if (lblQuestion == null) return;
            lblQuestion.MaximumSize = new System.Drawing.Size(Width - lblQuestion.Left, 9999);
            int whole_height = lblQuestion.Bottom + spacing;


            picPuzzle.Top = whole_height;
            whole_height += picPuzzle.Height + spacing;

            if (Height != whole_height + spacing)
                Height = whole_height + spacing;
        }

        private void picPuzzle_MouseClick(object sender, MouseEventArgs e)
        {
            // Clicks on the bitmap's edge pixels can give index 9, which is outside the grid.
            int cellx = (int)Math.Floor((double)e.X / (double)cellsize);
            int celly = (int)Math.Floor((double)e.Y / (double)cellsize);
            
            selected = new Point(cellx, celly);
            DrawPuzzle();
            picPuzzle.Refresh();
            input.Visible = false;
            if (Sudoku[selected.X, selected.Y] <= 0)
            {
                // The box sits just inside the cell border, 23 pixels inside a 25 pixel cell.
                input.Location = new Point(picPuzzle.Left + cellx * cellsize + 1, picPuzzle.Top + celly * cellsize + 1);
                input.Visible = true;
                input.Text = "";
                input.Focus();
            }
            
        }

        void input_KeyPress(object sender, KeyPressEventArgs e)
        {
            char cc = e.KeyChar;
            // Every key is swallowed, so only the digit handling below changes anything; a 0 digit
            // writes an empty cell.
            e.Handled = true;
            if (Char.IsDigit(cc) && input.Visible)
            {
                usersudoku[selected.X, selected.Y] = int.Parse(cc.ToString());
                input.Visible = false;
                selected = new Point(-1,-1);
                DrawPuzzle();
                picPuzzle.Refresh();
                Evaluate();
            }
        }

        /// <summary>
        /// evaluates correctness.
        /// </summary>
        private void Evaluate()
        {
            attempted = true;

            // check for existance - ensures all boxes were attempted
            bool all_filled = true;
            for (int j = 0; j < 9; j++)
            {
                for (int k = 0; k < 9; k++)
                {
                    if (usersudoku[j, k] <= 0)
                        all_filled = false;
                }
            }
            // Correct needs every cell filled and no conflicts; values are not compared to one
            // stored solution.
            correct = all_filled && CheckForErrors().Count == 0;
            FireEvaluatedEvent();
        }
        /// <summary>
        /// Solves the puzzle.  Called from the WorkSheetPanel when the SolveButton is clicked.
        /// </summary>
        public override void Solve()
        {
            // Same random fill as generation but on usersudoku, keeping clues; clearing skips clue
            // cells. It gives up after 9000 passes, possibly leaving cells empty or in conflict.
            for (int e = 0; e < 9000; e++)
            {
                // overwrite any cells with duplicates, then try to fill in the blanks

                for (int j = 0; j < 9; j++)
                {
                    for (int k = 0; k < 9; k++)
                    {
                        if (Sudoku[j, k] <= 0 && usersudoku[j, k] <= 0)
                        {
                            List<int> possible = GetPossibilities2(new Point(j, k));
                            if (possible.Count > 0)
                            {
                                usersudoku[j, k] = possible[Random2.GetNext(0, possible.Count)];
                                
                            }
                            // could not find any possibilities for cell.
                            // this is most likely caused by duplicated numbers in the same row.
                            // clear the row to preempt it.
                            else
                                for (int l = 0; l < 9; l++)
                                {
                                    if (Sudoku[j, l] <= 0)
                                        usersudoku[j, l] = 0;
                                    if (Sudoku[l, k] <= 0)
                                        usersudoku[l, k] = 0;
                                }

                        }
                        else if (Sudoku[j, k] > 0)
                            usersudoku[j, k] = Sudoku[j, k];
                    }
                }

                List<Point> errors = CheckForErrors();

                bool full = errors.Count == 0;

                if (full)
                {
                    // check for 0's
                    for (int j = 0; j < 9; j++)
                        for (int k = 0; k < 9; k++)
                            if (usersudoku[j, k] == 0)
                                full = false;
                }
                else
                {
                    foreach (Point wrongspot in errors)
                        if (Sudoku[wrongspot.X, wrongspot.Y] <= 0) 
                            usersudoku[wrongspot.X, wrongspot.Y] = 0;
                }
                if (full)
                    break;
            }
            DrawPuzzle();
            picPuzzle.Refresh();
            Evaluate();
            
        }
    }
}
