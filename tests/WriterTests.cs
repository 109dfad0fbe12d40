/*
 * UI tests for the writer that create forms in the test process, find their controls by name,
 * click buttons and set PropertyGrid values. They then check the worksheet model the forms edit
 * and the settings they save. ClickShowsMessage lets a click that opens a modal message box
 * return, by closing that box from a timer. SetInGrid writes through the grid object's property
 * descriptors, as an edit in the grid would, so the property setters run.
 */
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EducateMeCommon.Worksheets;
using EducateMeWriter;
using EducateMeWriter.Designers;
using EducateMeWriter.Designers.DesignerControls;
using Xunit;

namespace EducateMe.Tests
{
    public class WriterTests
    {
        static T Find<T>(Control parent, string name) where T : Control
        {
            // Controls.Find with true searches nested controls; indexing [0] throws if no control
            // has that name.
            return (T)parent.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// Clicks the button; a message box it opens (under Mono a Form nested in MessageBox) is
        /// closed by a timer. True when one opened.
        /// </summary>
        static bool ClickShowsMessage(Button button)
        {
            bool shown = false;
            // A Windows Forms timer ticks on the UI thread, and the message box's modal loop keeps
            // those ticks running, so the tick can close the box that PerformClick is blocked on.
            Timer timer = new Timer();
            timer.Interval = 300;
            timer.Tick += delegate
            {
                // OpenForms is copied to an array first, because closing a form changes the
                // collection while it is being walked.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    if (f.GetType().DeclaringType == typeof(MessageBox)) { shown = true; f.Close(); }
            };
            timer.Start();
            button.PerformClick();
            timer.Stop();
            timer.Dispose();
            return shown;
        }

        static void SetInGrid(PropertyGrid grid, string property, object value)
        {
            // Sets the value through the selected object's property descriptor, so its setter and
            // any work it does run.
            TypeDescriptor.GetProperties(grid.SelectedObject)[property].SetValue(grid.SelectedObject, value);
        }

        [Fact]
        public void W1_LoginRefusesMissingServerOrPasswordThenReturnsChoice()
        {
            // Clears the saved server so the form starts without one.
            EducateMeWriter.Properties.Settings.Default.LoginServer = "";
            using (frmLogin login = new frmLogin())
            {
                login.Show();
                ComboBox server = Find<ComboBox>(login, "cmbServer");
                TextBox password = Find<TextBox>(login, "txtPassword");
                Button ok = Find<Button>(login, "button1");
                Find<TextBox>(login, "txtUsername").Text = "teacher";
                // No server with a password, then a server with no password, must each show a
                // message and leave DialogResult at None.
                server.SelectedIndex = -1;
                password.Text = "secret";
                Assert.True(ClickShowsMessage(ok));
                server.SelectedIndex = 0;
                password.Text = "";
                Assert.True(ClickShowsMessage(ok));
                Assert.Equal(DialogResult.None, login.DialogResult);

                password.Text = "secret";
                // With both filled in, no message appears and the form returns OK.
                Assert.False(ClickShowsMessage(ok));
                Assert.Equal(DialogResult.OK, login.DialogResult);
                Assert.Equal("http://127.0.0.1:8080/Service.asmx", login.URL);
                Assert.Equal("teacher", (string)login.Username);
                Assert.Equal("secret", (string)login.Password);
                Assert.Equal("teacher", EducateMeWriter.Properties.Settings.Default.LoginName);
                Assert.Equal("This computer", EducateMeWriter.Properties.Settings.Default.LoginServer);
            }
        }

        [Fact]
        public void W2_FractionsActivityIsWrittenAndItsMarksCount()
        {
            using (frmMain main = new frmMain())
            {
                main.Show();
                ActivityDesigner designer = main.AddActivity(typeof(DesignFractions));
                Button add = Find<Button>(designer, "btnAdd");
                // The Add button's first position is kept so that one add followed by one remove
                // can be shown to put it back.
                Point start = add.Location;
                add.PerformClick();
                Find<Panel>(designer, "panDesigners").Controls.OfType<Button>().Last(b => b.Text == "Remove").PerformClick();
                Assert.Equal(start, add.Location);
                add.PerformClick();
                Find<CheckBox>(designer, "chkEasy").Checked = true;
                ActivityFractions wsa = (ActivityFractions)designer.Save();
                // After one net add, the activity has three fractions joined by two operators.
                Assert.Equal(3, wsa.Fractions.Length);
                Assert.Equal(2, wsa.Operators.Length);
                Assert.True(wsa.EasyMode);
                Assert.NotNull(Find<PictureBox>(designer, "picPreview").Image);
                Assert.Same(wsa, main.ws.Activities.Single());

                PropertyGrid marks = Find<PropertyGrid>(main, "gridActivity");
                // Marks set on the activity grid show up as the worksheet's TotalMarks in the
                // other grid.
                SetInGrid(marks, "Marks", 4);
                Assert.Equal(4, ((WorksheetPropertyWrapper)Find<PropertyGrid>(main, "gridWorksheet").SelectedObject).TotalMarks);

                // A group taken off the toolbox takes its labels with it.
                Toolbox toolbox = Find<Toolbox>(main, "toolbox1");
                // Clearing the groups and redrawing must leave no controls behind.
                toolbox.Groups.Clear();
                toolbox.Display();
                Assert.Empty(toolbox.Controls);
            }
        }

        [Fact]
        public void W3_WorksheetPropertiesAreSetInTheGrid()
        {
            using (frmMain main = new frmMain())
            {
                main.Show();
                // The weighting of 10 is the base for the passing grade below.
                main.AddActivity(typeof(DesignFractions)).wsa.MarkWeighting = 10;
                PropertyGrid grid = Find<PropertyGrid>(main, "gridWorksheet");
                SetInGrid(grid, "Title", "Fractions 1");
                SetInGrid(grid, "PassingPercentage", 75);
                SetInGrid(grid, "RewardMinutes", 45);
                Assert.Equal("Fractions 1", main.ws.SheetName);
                Assert.Equal(45, main.ws.Reward.TotalMinutes);
                // PassingGrade 8 is 75 % of the weighting of 10 (7.5), rounded up.
                Assert.Equal(8, main.ws.PassingGrade);
            }
        }

        [Fact]
        public void W4_SavedWorksheetOpensWithItsPropertiesAndFractions()
        {
            // A temp file to save to and reopen from; it is deleted after the form is disposed.
            string path = Path.GetTempFileName();
            using (frmMain main = new frmMain())
            {
                main.Show();
                ActivityDesigner designer = main.AddActivity(typeof(DesignFractions));
                Find<Button>(designer, "btnAdd").PerformClick();
                // The first fraction is set to 3/4 shown as a pie, so the reopened sheet can be
                // compared with it.
                Find<FractionDesigner>(designer, "fractionDesigner1").SetFraction(
                    new ActivityFractions.Fraction(3, 4, ActivityFractions.FractionDisplay.Pie));
                main.ws.SheetAuthor = "Ms Smith";
                Assert.True(main.SaveWorksheet(path));

                main.OpenWorksheet(path);
                Assert.Equal("Ms Smith", main.ws.SheetAuthor);
                // After OpenWorksheet, the first control in panSheet is the designer rebuilt from
                // the file.
                ActivityDesigner opened = (ActivityDesigner)Find<Panel>(main, "panSheet").Controls[0];
                Assert.Equal(new ActivityFractions.Fraction(3, 4, ActivityFractions.FractionDisplay.Pie),
                    Find<FractionDesigner>(opened, "fractionDesigner1").GetFraction());
                Assert.Equal(3, ((ActivityFractions)opened.Save()).Fractions.Length);
                // The reopened designer edits the same activity object that the worksheet holds.
                Assert.Same(opened.wsa, main.ws.Activities.Single());
            }
            File.Delete(path);
        }
    }
}
