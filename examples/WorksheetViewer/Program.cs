/*
 * With the arguments "--sample path", builds a five-activity worksheet and saves it to that path,
 * then exits. Otherwise it loads the worksheet named by the first argument and places each
 * activity control in a scrolling top-down panel under a marks label. Each activity's Evaluated
 * event updates a shared dictionary of latest results, and the handler re-sums the marks from it
 * every time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using EducateMeCommon.Worksheets;

namespace WorksheetViewer
{
    /// <summary>
    /// Shows a worksheet file with each activity built, and counts the marks as it is answered.
    /// "WorksheetViewer.exe --sample file" writes a small sheet to try it with.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "--sample")
            {
                Worksheet s = new Worksheet { SheetName = "Sample sheet", SheetAuthor = "EducateMe", PassingPercentage = 60 };
                s.Activities.Add(new ActivityMath("12 × 3 =", 36, 0));
                s.Activities.Add(new ActivitySpelling("Teh cat sat on teh mat.", "The cat sat on the mat.", true));
                s.Activities.Add(new ActivityMultiChoice("Which numbers are even?", new[] { "1", "2", "3", "4" }, new[] { 1, 3 }));
                s.Activities.Add(new ActivityFillBlanks("Fill in the blanks.", new[] { "A dog has", "four", "legs and a", "tail", "." }, true));
                s.Activities.Add(new ActivityReorder("Put them smallest first.", new[] { "ant", "cat", "horse" }, true));
                // The math activity counts twice, so a correct answer to it alone gives 2 marks.
                s.Activities[0].MarkWeighting = 2;
                s.Save(args[1]);
                return;
            }
            Worksheet ws = new Worksheet(File.ReadAllBytes(args[0]));
            Form form = new Form { Text = ws.SheetName + " by " + ws.SheetAuthor, Width = 640, Height = 720 };
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            Label lblMarks = new Label { Dock = DockStyle.Top, Height = 28, Text = "Marks: 0 / " + ws.TotalMarks + " (pass mark " + ws.PassingGrade + ")" };
            // The panel is added before the label. Windows Forms docks the last-added control
            // first, so the label claims the top strip and the filled panel takes only the space
            // left below it.
            form.Controls.Add(panel);
            form.Controls.Add(lblMarks);
            // Holds the most recent result for each activity that has been evaluated, so answering
            // again replaces the earlier result rather than adding to it.
            Dictionary<WorksheetActivity, bool> answered = new Dictionary<WorksheetActivity, bool>();
            foreach (WorksheetActivity wsa in ws.Activities)
            {
                panel.Controls.Add(wsa);
                wsa.BuildForm();
                wsa.Width = 580;
                wsa.Evaluated += delegate(WorksheetActivity sender, bool attempted, bool correct)
                {
                    answered[sender] = correct;
                    // Marks are re-summed from scratch over every stored result.
                    int marks = 0;
                    foreach (KeyValuePair<WorksheetActivity, bool> a in answered)
                        if (a.Value) marks += a.Key.MarkWeighting;
                    // The verdict appears only after every activity has raised Evaluated at least
                    // once. It compares the marks with PassingGrade.
                    lblMarks.Text = "Marks: " + marks + " / " + ws.TotalMarks + " (pass mark " + ws.PassingGrade + ")" +
                        (answered.Count == ws.ActivityCount ? (marks >= ws.PassingGrade ? ": passed" : ": not passed") : "");
                };
            }
            Application.Run(form);
        }
    }
}
