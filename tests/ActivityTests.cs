/*
 * Tests every worksheet activity kind through a save and load round trip, building its form,
 * giving a wrong answer through its own controls, and calling Solve. Make builds one sample per
 * name in Kinds. AnswerWrong drives that sample's child controls by calling their protected event
 * methods through Raise. The theory then reads the attempted/correct flags that the Evaluated
 * event reports after each step. WordIn reads the find-a-word grid back out of the HTML preview so
 * the test can drag across a real word. A second test covers edge cases: a label below its
 * picture, a diagram with no words, activities that cannot be scrambled, link drawing after a
 * resize, an exact third, and Sudoku clue cells.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using EducateMeCommon;
using EducateMeCommon.Worksheets;
using Xunit;

namespace EducateMe.Tests
{
    public class ActivityTests
    {
        /// <summary>
        /// Fourteen kind names; KindData turns each one into a theory case, and CommonTests reuses
        /// the list to build a worksheet holding one of every kind.
        /// </summary>
        public static readonly string[] Kinds = { "Diagram", "FillBlanks", "FindaWord", "Fractions", "Highlight", "Jigsaw",
            "List", "Match", "Math", "MultiChoice", "Reorder", "Spelling", "Sudoku", "Template" };

        /// <summary>
        /// Fills the bitmap and draws an ellipse 5 px in from each edge, so pictures are not a
        /// single colour and a Jigsaw piece has opaque pixels to find.
        /// </summary>
        static Bitmap Pic(int w, int h)
        {
            Bitmap b = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(b)) { g.Clear(Color.SteelBlue); g.FillEllipse(Brushes.Gold, 5, 5, w - 10, h - 10); }
            return b;
        }

        /// <summary>
        /// Each case sets up the answer data that AnswerWrong relies on. Any name without a case,
        /// including "Template", gets an ActivityTemplate.
        /// </summary>
        public static WorksheetActivity Make(string kind)
        {
            switch (kind)
            {
                case "Diagram":
                    // The single word sits at (60, 45), the centre of the 120 by 90 picture.
                    // Precision is given one entry per word.
                    ActivityDiagram d = new ActivityDiagram(Pic(120, 90), new[] { "Sun" }, new[] { new Point(60, 45) }, "Label the picture", false);
                    d.Precision = new[] { 8 };
                    return d;
                case "FillBlanks": return new ActivityFillBlanks("Fill in the blanks", new[] { "The cat", "sat", "on the", "mat", "." }, false);
                case "FindaWord":
                    ActivityFindaWord f = new ActivityFindaWord(new[] { "ZEBRA", "HORSE", "GOAT" }, false);
                    // Both the three-word grid and a one-word grid built with the flag set to true
                    // must report success; the second one is only checked and then dropped.
                    Assert.True(f.CreatedSuccessfully && new ActivityFindaWord(new[] { "ZEBRA" }, true).CreatedSuccessfully);
                    return f;
                case "Fractions":
                    return new ActivityFractions(new[] { new ActivityFractions.Fraction(1, 2, ActivityFractions.FractionDisplay.Normal),
                        new ActivityFractions.Fraction(1, 4, ActivityFractions.FractionDisplay.Pie),
                        new ActivityFractions.Fraction(1, 8, ActivityFractions.FractionDisplay.Stack) }, new[] { '+', '-' }, true);
                // One flag per character of the 12-character text, true from index 8 on, so only
                // "runs" (indices 8 to 11) is to be highlighted.
                case "Highlight": return new ActivityHighlight("Find the verb", "The dog runs", "The dog runs".Select((c, i) => i >= 8).ToArray());
                case "Jigsaw": return new ActivityJigsaw(Pic(120, 90), new Size(2, 2));
                case "List": return new ActivityList("Name the primary colours", new[] { "red", "blue", "yellow" }, true);
                case "Match":
                    return new ActivityMatch("Match the young", new[] { new KeyValuePair<string, string>("cat", "kitten"),
                        new KeyValuePair<string, string>("dog", "puppy"), new KeyValuePair<string, string>("cow", "calf") }, true);
                case "Math": return new ActivityMath("12 × 3 + 0.5", 36.5, 1);
                case "MultiChoice":
                    // The answer indices 4, 2 and 0 point at the options "4", "2" and "0", the
                    // even numbers.
                    ActivityMultiChoice m = new ActivityMultiChoice("Which are even?", new[] { "0", "1", "2", "3", "4" }, new[] { 4, 2, 0 });
                    m.Image = Pic(40, 30);
                    return m;
                case "Reorder": return new ActivityReorder("Smallest first", new[] { "ant", "cat", "horse" }, true);
                case "Spelling": return new ActivitySpelling("Teh cat sat", "The cat sat", true);
                case "Sudoku": return new ActivitySudoku(70);
                default: return new ActivityTemplate();
            }
        }

        /// <summary>Raises a control's own protected On... event method, as the user's click or key would.</summary>
        static void Raise(Control c, string name, EventArgs e)
        {
            // Looks up a non-public instance method whose single parameter type is exactly e's
            // runtime type, so OnMouseClick needs a MouseEventArgs. If no such overload exists,
            // GetMethod returns null and Invoke fails with a NullReferenceException.
            c.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null).Invoke(c, new object[] { e });
        }

        static MouseEventArgs Mouse(MouseButtons b, int x, int y) { return new MouseEventArgs(b, 1, x, y, 0); }

        /// <summary>
        /// Returns the i-th child of type T in Controls order, counting only direct children; it
        /// throws when there are fewer than i + 1 of them.
        /// </summary>
        static T Find<T>(Control c, int i = 0) where T : Control { return c.Controls.OfType<T>().ElementAt(i); }

        /// <summary>Gives a wrong or unfinished answer through the activity's controls.</summary>
        static void AnswerWrong(string kind, WorksheetActivity a)
        {
            switch (kind)
            {
                case "Diagram":
                    // Clicks the second label, then a picture point at (100, 20), well away from
                    // the Sun point at (60, 45).
                    Raise(Find<Label>(a, 1), "OnClick", EventArgs.Empty);
                    Raise(Find<PictureBox>(a), "OnMouseClick", Mouse(MouseButtons.Left, 100, 20));
                    break;
                case "FillBlanks": Find<TextBox>(a).Text = "stood"; break;
                case "FindaWord":
                    // Finds one of the three words by dragging across it in the grid the preview shows.
                    string[] rows = Regex.Matches(a.GetHTMLPreview(), @"<tr>((?:<td>\w</td>)+)</tr>").Cast<Match>()
                        .Select(r => Regex.Replace(r.Groups[1].Value, "<.*?>", "")).ToArray();
                    // Grid cell (x, y) is pressed at 14 + 15x, 14 + 15y. For example, cell (2, 3)
                    // maps to (44, 59). Finding one of the three words counts as attempted but not
                    // correct.
                    Point[] ends = WordIn(rows, "HORSE");
                    PictureBox grid = Find<PictureBox>(a);
                    Raise(grid, "OnMouseDown", Mouse(MouseButtons.Left, 14 + ends[0].X * 15, 14 + ends[0].Y * 15));
                    Raise(grid, "OnMouseUp", Mouse(MouseButtons.Left, 14 + ends[1].X * 15, 14 + ends[1].Y * 15));
                    break;
                // Sets only the first NumericUpDown, which leaves the sum incomplete or wrong.
                case "Fractions": Find<NumericUpDown>(a).Value = 3; break;
                case "Highlight":
                    // A drag selects "dog"; the box then reports its selection, as Mono does once a drag ends.
                    Find<RichTextBox>(a).Select(4, 3);
                    Raise(Find<RichTextBox>(a), "OnSelectionChanged", EventArgs.Empty);
                    break;
                case "Jigsaw":
                    // Picks up a piece where the picture shows one and drops it.
                    PictureBox pic = Find<PictureBox>(a);
                    Bitmap bmp = (Bitmap)pic.Image;
                    // Scans pixels row by row and takes the first fully opaque one, so the press
                    // lands on a piece and not on a transparent gap. First throws if the image has
                    // no opaque pixel.
                    Point p = Enumerable.Range(0, bmp.Width * bmp.Height).Select(i => new Point(i % bmp.Width, i / bmp.Width))
                        .First(q => bmp.GetPixel(q.X, q.Y).A == 255);
                    Raise(pic, "OnMouseDown", Mouse(MouseButtons.Left, p.X, p.Y));
                    // The move carries no button and goes to the same point, standing in for the
                    // drag that follows the press.
                    Raise(pic, "OnMouseMove", Mouse(MouseButtons.None, p.X, p.Y));
                    break;
                case "List": Find<TextBox>(a).Text = "red\r\ngreen"; break;
                case "Match":
                    // Skips the first label and then pairs cat with puppy instead of kitten.
                    Label[] lbls = a.Controls.OfType<Label>().Skip(1).ToArray();
                    Raise(lbls.First(l => l.Text == "cat"), "OnClick", EventArgs.Empty);
                    Raise(lbls.First(l => l.Text == "puppy"), "OnClick", EventArgs.Empty);
                    break;
                case "Math": Find<NumericUpDown>(a).Value = 35; break;
                case "MultiChoice": Find<CheckBox>(a).Checked = true; break;
                case "Reorder": Raise(a.Controls.OfType<Label>().First(l => l.Text == "⇩"), "OnClick", EventArgs.Empty); break;
                // Types back the misspelt text, which differs from "The cat sat".
                case "Spelling": Find<TextBox>(a).Text = "Teh cat sat"; break;
                case "Sudoku":
                    int[,] s = ((ActivitySudoku)a).Sudoku;
                    // The grid is read as [column, row], so i % 9 gives the column. A zero marks a
                    // cell with no clue.
                    int cell = Enumerable.Range(0, 81).First(i => s[i % 9, i / 9] == 0);
                    // Cells are 25 px apart with a 12 px offset; cell 10 (column 1, row 1) is
                    // clicked at (37, 37). One typed digit leaves the puzzle unfinished.
                    Raise(Find<PictureBox>(a), "OnMouseClick", Mouse(MouseButtons.Left, 12 + cell % 9 * 25, 12 + cell / 9 * 25));
                    Raise(Find<TextBox>(a), "OnKeyPress", new KeyPressEventArgs('5'));
                    break;
            }
        }

        /// <summary>
        /// Tries rightward, downward and down-right directions only, treating the grid as square
        /// with n rows. The end cell is bounds-checked before any letters are compared. Returns the
        /// first and last cells, or throws if the word is absent.
        /// </summary>
        static Point[] WordIn(string[] rows, string word)
        {
            int n = rows.Length;
            foreach (Point d in new[] { new Point(1, 0), new Point(0, 1), new Point(1, 1) })
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        int ex = x + d.X * (word.Length - 1), ey = y + d.Y * (word.Length - 1);
                        // rows[y][x] picks column x from the row string, so a direction (dx, dy)
                        // walks x + dx·i and y + dy·i.
                        if (ex < n && ey < n && Enumerable.Range(0, word.Length).All(i => rows[y + d.Y * i][x + d.X * i] == word[i]))
                            return new[] { new Point(x, y), new Point(ex, ey) };
                    }
            throw new Exception(word + " is not in the grid");
        }

        /// <summary>
        /// Decompresses the saved bytes into text so that two saves can be compared in readable
        /// form.
        /// </summary>
        static string Xml(Worksheet ws)
        {
            return new StreamReader(Zip.Decompress(ws.SaveToBytes())).ReadToEnd();
        }

        [Theory]
        [MemberData(nameof(KindData))]
        public void ActivitySavesLoadsBuildsAndMarks(string kind)
        {
            Worksheet ws = new Worksheet();
            ws.Activities.Add(Make(kind));
            ws.Activities[0].MarkWeighting = 3;
            // Reloading from the saved bytes and saving again must give the same text, so nothing
            // is lost or reordered in the round trip.
            Worksheet back = new Worksheet(ws.SaveToBytes());
            Assert.Equal(Xml(ws), Xml(back));

            WorksheetActivity a = back.Activities[0];
            Assert.Equal("Activity" + kind, a.GetType().Name);
            Assert.Equal(3, a.MarkWeighting);
            // Only the Template kind gives an empty preview.
            Assert.Equal(kind == "Template", a.GetHTMLPreview() == "");
            List<string> marks = new List<string>();
            // Records each evaluation as "attempted/correct", for example "True/False".
            a.Evaluated += (s, attempted, correct) => marks.Add(attempted + "/" + correct);
            using (Form form = new Form())
            {
                form.Controls.Add(a);
                // Sized before it is built, then again after.
                a.Width = 400;
                a.BuildForm();
                a.Width = 500;
                form.Show();
                AnswerWrong(kind, a);
                if (kind == "Template")
                    Assert.Empty(marks);
                else
                    Assert.Equal("True/False", marks.Last());
                a.Solve();
                if (kind != "Template")
                    Assert.Equal("True/True", marks.Last());
                // A second BuildForm on a built activity throws ApplicationException, so each
                // activity is built once.
                Assert.Throws<ApplicationException>(() => a.BuildForm());
            }
        }

        [Fact]
        public void UnusualActivitiesBuildPreviewAndMark()
        {
            // Only the last word falls below the picture; no words at all save and load.
            Assert.Contains("2. Moon", new ActivityDiagram(Pic(120, 30), new[] { "Sun", "Moon" }, new[] { new Point(9, 9), new Point(20, 20) }, "Label", false).GetHTMLPreview());
            Worksheet ws = new Worksheet();
            ws.Activities.Add(new ActivityDiagram(Pic(40, 30), new string[0], new Point[0], "Nothing to label", false));
            // With no words at all, the reloaded diagram's Words list is empty.
            Assert.Empty(((ActivityDiagram)new Worksheet(ws.SaveToBytes()).Activities[0]).Words);

            // One pair, or one text in most rows, cannot be scrambled; building them does not hang.
            foreach (WorksheetActivity u in new WorksheetActivity[] { new ActivityReorder("Same", new[] { "a", "a", "b" }, false),
                new ActivityMatch("One", new[] { new KeyValuePair<string, string>("cat", "kitten") }, false) })
                Assert.True(System.Threading.Tasks.Task.Run(() => u.BuildForm()).Wait(5000));

            List<string> marks = new List<string>();
            using (Form form = new Form())
            {
                // Links reach the lowest row once the rows are spread out.
                ActivityMatch m = (ActivityMatch)Make("Match");
                form.Controls.Add(m);
                m.BuildForm();
                m.Width = 500;
                m.Solve();
                PictureBox links = Find<PictureBox>(m);
                Label lowest = m.Controls.OfType<Label>().Last();
                // Converts the middle of the last label into the links picture's coordinates.
                // Checking y against the height first keeps GetPixel in range.
                int y = lowest.Top + lowest.Height / 2 - links.Top;
                Bitmap drawn = (Bitmap)links.Image;
                // A pixel 3 px in from the right edge must differ from the background, which shows
                // a link was drawn down to that row.
                Assert.True(y < drawn.Height && drawn.GetPixel(drawn.Width - 3, y).ToArgb() != m.BackColor.ToArgb());

                // A third's exact answer is right.
                ActivityMath third = new ActivityMath("10 ÷ 3", 10.0 / 3, 0);
                // Only "math True" may end up in marks, so the Sudoku handler must never fire.
                third.Evaluated += (s, attempted, correct) => marks.Add("math " + correct);
                form.Controls.Add(third);
                third.BuildForm();
                third.Solve();

                // A clue cell clicked after an empty one takes no digit.
                ActivitySudoku sudoku = new ActivitySudoku(70);
                sudoku.Evaluated += (s, attempted, correct) => marks.Add("sudoku");
                form.Controls.Add(sudoku);
                sudoku.BuildForm();
                form.Show();
                // The first blank cell is clicked and then the first clue cell; the typed 5 goes
                // to the clue cell, which takes no digit and raises no Evaluated event.
                int empty = Enumerable.Range(0, 81).First(i => sudoku.Sudoku[i % 9, i / 9] == 0);
                int clue = Enumerable.Range(0, 81).First(i => sudoku.Sudoku[i % 9, i / 9] > 0);
                foreach (int cell in new[] { empty, clue })
                    Raise(Find<PictureBox>(sudoku), "OnMouseClick", Mouse(MouseButtons.Left, 12 + cell % 9 * 25, 12 + cell / 9 * 25));
                Raise(Find<TextBox>(sudoku), "OnKeyPress", new KeyPressEventArgs('5'));
            }
            Assert.Equal(new[] { "math True" }, marks);
        }

        public static IEnumerable<object[]> KindData() { return Kinds.Select(k => new object[] { k }); }
    }
}
