using System;
using System.IO;
using System.Windows.Forms;
using EducateMeCommon.Worksheets;
using EducateMeWriter.Designers;
using MemoryGuardian;

namespace EducateMeWriter
{
    /// <summary>
    /// The Writer's window: the toolbox on the left, the worksheet's activity designers in the
    /// middle, the worksheet's and the selected activity's properties on the right.
    /// </summary>
    public class frmMain : Form
    {
        internal Worksheet ws;
        private Toolbox toolbox1;
        private FlowLayoutPanel panSheet;
        private PropertyGrid gridWorksheet;
        private PropertyGrid gridActivity;

        /// <summary>
        /// What frmLogin returned, kept for publishing.
        /// </summary>
        public string URL;
        public StringGuardian Username;
        public StringGuardian Password;

        public frmMain()
        {
            InitializeComponent();
            // One toolbox item for each activity kind that has a designer; its value is the
            // designer's type.
            Toolbox.ToolboxGroup maths = new Toolbox.ToolboxGroup("Mathematics");
            maths.Items.Add(new Toolbox.ToolboxItem("Fractions", typeof(DesignFractions), Properties.Resources.activity_math));
            toolbox1.Groups.Add(maths);
            toolbox1.Display();
            ShowWorksheet(new Worksheet());
        }

        private void ShowWorksheet(Worksheet worksheet)
        {
            ws = worksheet;
            panSheet.Controls.Clear();
            gridWorksheet.SelectedObject = new WorksheetPropertyWrapper(ws);
            gridActivity.SelectedObject = null;
            foreach (WorksheetActivity wsa in ws.Activities)
            {
                // Activities of kinds without a designer stay in the worksheet but are not shown.
                foreach (Toolbox.ToolboxGroup group in toolbox1.Groups)
                {
                    foreach (Toolbox.ToolboxItem item in group.Items)
                    {
                        ActivityDesigner designer = (ActivityDesigner)Activator.CreateInstance((Type)item.Value);
                        if (designer.DesignType == wsa.GetType())
                            AddDesigner(designer, wsa);
                        else
                            designer.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// The designer is put on the sheet before it gets its activity, because DesignFractions
        /// clicks its Add button while loading, which needs the button to be shown.
        /// </summary>
        private void AddDesigner(ActivityDesigner designer, WorksheetActivity wsa)
        {
            designer.BorderStyle = BorderStyle.FixedSingle;
            designer.Enter += new EventHandler(designer_Enter);
            panSheet.Controls.Add(designer);
            designer.SetActivity(wsa);
        }

        /// <summary>
        /// Adds a new activity of the kind the designer type writes, as dropping a toolbox item does.
        /// </summary>
        internal ActivityDesigner AddActivity(Type designerType)
        {
            ActivityDesigner designer = (ActivityDesigner)Activator.CreateInstance(designerType);
            AddDesigner(designer, (WorksheetActivity)Activator.CreateInstance(designer.DesignType));
            WorksheetActivity wsa = designer.Save();
            if (wsa == null)
            {
                panSheet.Controls.Remove(designer);
                MessageBox.Show(designer.Errors);
                return null;
            }
            ws.Activities.Add(wsa);
            gridWorksheet.Refresh();
            designer.Focus();
            return designer;
        }

        /// <summary>
        /// Saves every designer into its activity, then the worksheet into the file.
        /// </summary>
        internal bool SaveWorksheet(string path)
        {
            foreach (ActivityDesigner designer in panSheet.Controls)
            {
                if (designer.Save() == null)
                {
                    MessageBox.Show(designer.Errors);
                    return false;
                }
            }
            ws.Save(path);
            return true;
        }

        internal void OpenWorksheet(string path)
        {
            ShowWorksheet(new Worksheet(File.ReadAllBytes(path)));
        }

        private void designer_Enter(object sender, EventArgs e)
        {
            ActivityPropertyWrapper wrapper = new ActivityPropertyWrapper();
            wrapper.wsa = ((ActivityDesigner)sender).wsa;
            gridActivity.SelectedObject = wrapper;
        }

        private void gridActivity_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
        {
            gridWorksheet.Refresh();
        }

        private void panSheet_DragEnter(object sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.Copy;
        }

        private void panSheet_DragDrop(object sender, DragEventArgs e)
        {
            Toolbox.ToolboxItem item = toolbox1.BeingDragged;
            if (item != null)
                AddActivity((Type)item.Value);
        }

        private void mnuOpen_Click(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Worksheets (*.worksheet)|*.worksheet";
            if (dlg.ShowDialog(this) == DialogResult.OK)
                OpenWorksheet(dlg.FileName);
        }

        private void mnuSave_Click(object sender, EventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "Worksheets (*.worksheet)|*.worksheet";
            if (dlg.ShowDialog(this) == DialogResult.OK)
                SaveWorksheet(dlg.FileName);
        }

        private void mnuLogin_Click(object sender, EventArgs e)
        {
            frmLogin login = new frmLogin();
            if (login.ShowDialog(this) == DialogResult.OK)
            {
                URL = login.URL;
                Username = login.Username;
                Password = login.Password;
            }
            login.Dispose();
        }

        private void InitializeComponent()
        {
            this.toolbox1 = new Toolbox();
            this.panSheet = new FlowLayoutPanel();
            this.gridWorksheet = new PropertyGrid();
            this.gridActivity = new PropertyGrid();
            Panel panRight = new Panel();
            MenuStrip menuStrip1 = new MenuStrip();
            ToolStripMenuItem mnuFile = new ToolStripMenuItem("File");
            this.SuspendLayout();
            mnuFile.DropDownItems.Add("Open...", null, new EventHandler(this.mnuOpen_Click));
            mnuFile.DropDownItems.Add("Save...", null, new EventHandler(this.mnuSave_Click));
            mnuFile.DropDownItems.Add("Log in...", null, new EventHandler(this.mnuLogin_Click));
            menuStrip1.Items.Add(mnuFile);
            this.toolbox1.Name = "toolbox1";
            this.toolbox1.Dock = DockStyle.Left;
            this.toolbox1.Width = 180;
            this.panSheet.Name = "panSheet";
            this.panSheet.Dock = DockStyle.Fill;
            this.panSheet.FlowDirection = FlowDirection.TopDown;
            this.panSheet.WrapContents = false;
            this.panSheet.AutoScroll = true;
            this.panSheet.AllowDrop = true;
            this.panSheet.BackColor = System.Drawing.Color.White;
            this.panSheet.DragEnter += new DragEventHandler(this.panSheet_DragEnter);
            this.panSheet.DragDrop += new DragEventHandler(this.panSheet_DragDrop);
            this.gridWorksheet.Name = "gridWorksheet";
            this.gridWorksheet.Dock = DockStyle.Fill;
            this.gridActivity.Name = "gridActivity";
            this.gridActivity.Dock = DockStyle.Bottom;
            this.gridActivity.Height = 150;
            this.gridActivity.PropertyValueChanged += new PropertyValueChangedEventHandler(this.gridActivity_PropertyValueChanged);
            panRight.Dock = DockStyle.Right;
            panRight.Width = 280;
            panRight.Controls.Add(this.gridWorksheet);
            panRight.Controls.Add(this.gridActivity);
            this.ClientSize = new System.Drawing.Size(1150, 700);
            this.Controls.Add(this.panSheet);
            this.Controls.Add(this.toolbox1);
            this.Controls.Add(panRight);
            this.Controls.Add(menuStrip1);
            this.MainMenuStrip = menuStrip1;
            this.Name = "frmMain";
            this.Text = "EducateMe Writer";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
