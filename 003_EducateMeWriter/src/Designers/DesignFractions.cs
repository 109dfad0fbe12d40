/*
 * Provides the editor for a fractions worksheet activity. It keeps three parallel lists of
 * controls: fraction editors, the operator combo boxes between them, and a remove button for each
 * fraction. It starts with the two fractions and one operator laid out in the form designer. Load_
 * clicks btnAdd until there are enough panels for the stored fractions, then fills them in. Save
 * and the preview button both call preview, which collects every fraction and operator into arrays
 * and renders them through a separate ActivityFractions instance. Save then copies those arrays
 * into the edited activity.
 */
using System;
using EducateMeWriter.Designers.DesignerControls;
using EducateMeCommon;
using EducateMeCommon.Worksheets;

namespace EducateMeWriter.Designers
{
    public class DesignFractions : ActivityDesigner
    {
        /// <summary>
        /// Tells the base designer which activity type this panel edits.
        /// </summary>
        public override Type DesignType
        {
            get { return typeof (ActivityFractions); }
        }

        /// <summary>
        /// Ordered left to right: the operator at index k sits between fractions k and k+1, so
        /// panelsOp has one entry fewer than panelsFr. Each fraction's remove button in panelsRem
        /// shares its index.
        /// </summary>
        private System.Collections.Generic.List<FractionDesigner> panelsFr;
        private System.Collections.Generic.List<System.Windows.Forms.ComboBox> panelsOp;
        private System.Collections.Generic.List<System.Windows.Forms.Button> panelsRem;
        /// <summary>
        /// Used only to render previews and to keep the arrays it last rendered; Save reads them
        /// back from here.
        /// </summary>
        private ActivityFractions previewer = new ActivityFractions();
        public DesignFractions() : base()
        {
            this.InitializeComponent();
            this.panelsFr = new System.Collections.Generic.List<FractionDesigner>();
            this.panelsFr.Add(this.fractionDesigner1);
            this.panelsFr.Add(this.fractionDesigner2);
            this.panelsOp = new System.Collections.Generic.List<System.Windows.Forms.ComboBox>();
            this.panelsOp.Add(this.cmbOp);
            this.panelsRem = new System.Collections.Generic.List<System.Windows.Forms.Button>();
            this.panelsRem.Add(this.btnRemove1);
            this.panelsRem.Add(this.btnRemove2);
            // Starting on the first item makes sure preview can read Text[0] from this combo.
            this.cmbOp.SelectedIndex = 0;
            this.chkEasy.Text = Language.GetString("chkEasy1");
        }

        protected override void Load_()
        {
            var wsa = (ActivityFractions)this.wsa;
            this.chkEasy.Checked = wsa.EasyMode;
            if (wsa.Fractions != null)
            {
                // Panels are only added here, so if the activity holds fewer fractions than there
                // are panels, the extra panels keep their current values.
                while (wsa.Fractions.Length > this.panelsFr.Count)
                {
                    this.btnAdd.PerformClick();
                }
                for (var c = 0; c < wsa.Fractions.Length; c++)
                {
                    this.panelsFr[c].SetFraction(wsa.Fractions[c]);
                }
                // Each operator is written as text into the drop-down list, which has room for one
                // fewer operator than there are fractions.
                for (var c = 0; c < wsa.Operators.Length; c++)
                {
                    this.panelsOp[c].Text = wsa.Operators[c].ToString();
                }
            }
        }

        public override WorksheetActivity Save()
        {
            try
            {
                var wsa = (ActivityFractions)this.wsa;
                wsa.EasyMode = this.chkEasy.Checked;
                // Runs preview first so previewer holds the current panel values; the saved arrays
                // are exactly what was last rendered.
                this.preview();
                wsa.SetActivity(this.previewer.Fractions, this.previewer.Operators);
                this.wsa = wsa;
                return this.wsa;
            }
            catch (Exception ex)
            {
                // Any failure while reading the panels or rendering is reported through Errors,
                // and the null return marks the save as failed.
                this.Errors = ex.Message;
                return null;
            }
        }

        private void DesignFractions_Load(object sender, EventArgs e)
        {

        }

        private void button1_Click(object sender, EventArgs e)
        {
            this.preview();
        }

        private void preview()
        {
            var fr = new ActivityFractions.Fraction[this.panelsFr.Count];
            var op = new char[this.panelsOp.Count];
            for (var c = 0; c < this.panelsFr.Count; c++)
            {
                fr[c] = this.panelsFr[c].GetFraction();
            }
            for (var c = 0; c < this.panelsOp.Count; c++)
            {
                // Only the first character of the operator text is kept, for example '×'.
                op[c] = this.panelsOp[c].Text[0];
            }
            this.picPreview.Image = this.previewer.GeneratePreview(fr, op);
            this.picPreview.Size = this.picPreview.Image.Size;
            this.picPreview.Refresh();
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            var fd = new FractionDesigner();
            // The designer-made fractions were scaled with the form's font: scale this one to match.
            fd.Scale(new System.Drawing.SizeF((float)this.fractionDesigner1.Width / fd.Width, (float)this.fractionDesigner1.Height / fd.Height));

            // The new operator and fraction go to the right of the current last fraction.
            var lastFr = this.panelsFr[this.panelsFr.Count - 1];
            var op = new System.Windows.Forms.ComboBox();
            var btnR = new System.Windows.Forms.Button();

            this.panDesigners.Controls.Add(fd);
            this.panDesigners.Controls.Add(op);
            this.panDesigners.Controls.Add(btnR);

            fd.Top = this.fractionDesigner1.Top;
            // The offsets repeat the designer layout. At design size, fractionDesigner1 ends at
            // 170 and fractionDesigner2 starts at 212, a gap of 42. So the first added fraction,
            // following fractionDesigner2 (right edge 379), starts at 421.
            fd.Left = lastFr.Right + this.fractionDesigner2.Left - this.fractionDesigner1.Right;

            op.Size = this.cmbOp.Size;
            foreach (object item in this.cmbOp.Items)
            {
                op.Items.Add(item);
            }
            op.Top = this.cmbOp.Top;
            // The new operator takes the place btnAdd held: 379 + 176 − 170 = 385.
            op.Left = lastFr.Right + this.cmbOp.Left - this.fractionDesigner1.Right;
            op.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            op.SelectedIndex = 0;

            // btnAdd moves past the new fraction and keeps its 6-pixel gap (385 − 379).
            this.btnAdd.Left = fd.Right + this.btnAdd.Left - lastFr.Right;
            btnR.Left = fd.Left + this.btnRemove1.Left - this.fractionDesigner1.Left;
            btnR.Top = this.btnRemove1.Top;
            btnR.Text = this.btnRemove1.Text;
            btnR.Size = this.btnRemove1.Size;
            btnR.BackColor = this.btnAdd.BackColor;
            btnR.UseVisualStyleBackColor = this.btnAdd.UseVisualStyleBackColor;
            btnR.Click += new EventHandler(this.btnR_Click);

            // All three lists grow together so the index alignment that btnR_Click depends on
            // holds.
            this.panelsFr.Add(fd);
            this.panelsOp.Add(op);
            this.panelsRem.Add(btnR);
        }

        private void btnR_Click(object sender, EventArgs e)
        {
            var i = this.panelsRem.IndexOf((System.Windows.Forms.Button)sender);
            // Indexes 0 and 1 are the designer-made fractions and are never removed, so at least
            // two fractions remain.
            if (i > 1)
            {
                // One layout step between neighbouring fractions, e.g. 212 − 3 = 209 at design
                // size.
                var dif = this.fractionDesigner2.Left - this.fractionDesigner1.Left;
                this.panDesigners.Controls.Remove(this.panelsFr[i]);
                this.panDesigners.Controls.Remove(this.panelsRem[i]);
                this.panelsRem[i].Click -= new EventHandler(this.btnR_Click);
                this.panelsFr[i].Dispose();
                this.panelsRem[i].Dispose();
                this.panelsFr.RemoveAt(i);
                // The operator removed is the one to the left of the removed fraction, at index i
                // − 1.
                this.panDesigners.Controls.Remove(this.panelsOp[i - 1]);
                this.panelsOp[i - 1].Dispose();
                this.panelsOp.RemoveAt(i - 1);
                this.panelsRem.RemoveAt(i);
                // The panels that followed the removed one now start at index i; each shifts left
                // one step together with its left operator and remove button.
                for (var c = i; c < this.panelsFr.Count; c++) {
                    this.panelsFr[c].Left -= dif;
                    if (c - 1 < this.panelsOp.Count)
                    {
                        this.panelsOp[c - 1].Left -= dif;
                    }
                    this.panelsRem[c].Left -= dif;
                }
                this.btnAdd.Left -= dif;
            }
        }




        #region eigencode

        /// <summary>
        /// Releases the components container only when disposing managed resources, then lets the
        /// base class clean up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel panDesigners;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox cmbOp;
        private System.Windows.Forms.Button btnRemove1;
        private EducateMeWriter.Designers.DesignerControls.FractionDesigner fractionDesigner1;
        private System.Windows.Forms.Button btnAdd;
        private System.Windows.Forms.Button btnRemove2;
        private EducateMeWriter.Designers.DesignerControls.FractionDesigner fractionDesigner2;
        private System.Windows.Forms.PictureBox picPreview;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.CheckBox chkEasy;
        
        /// <summary>
        /// Builds the fixed layout that btnAdd_Click and btnR_Click measure their offsets from. The
        /// first two Remove buttons are disabled and have no click handler. label1 is not declared
        /// here, so it comes from ActivityDesigner.
        /// </summary>
        private void InitializeComponent() {
            this.panDesigners = new System.Windows.Forms.Panel();
            this.btnAdd = new System.Windows.Forms.Button();
            this.btnRemove2 = new System.Windows.Forms.Button();
            this.fractionDesigner2 = new EducateMeWriter.Designers.DesignerControls.FractionDesigner();
            this.cmbOp = new System.Windows.Forms.ComboBox();
            this.btnRemove1 = new System.Windows.Forms.Button();
            this.fractionDesigner1 = new EducateMeWriter.Designers.DesignerControls.FractionDesigner();
            this.label2 = new System.Windows.Forms.Label();
            this.picPreview = new System.Windows.Forms.PictureBox();
            this.button1 = new System.Windows.Forms.Button();
            this.chkEasy = new System.Windows.Forms.CheckBox();
            this.panDesigners.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picPreview)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Size = new System.Drawing.Size(530, 23);
            this.label1.Text = "Math, Fractions Equation Question";
            // 
            // panDesigners
            // 
            this.panDesigners.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panDesigners.AutoScroll = true;
            this.panDesigners.BackColor = System.Drawing.SystemColors.ControlDark;
            this.panDesigners.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panDesigners.Controls.Add(this.btnAdd);
            this.panDesigners.Controls.Add(this.btnRemove2);
            this.panDesigners.Controls.Add(this.fractionDesigner2);
            this.panDesigners.Controls.Add(this.cmbOp);
            this.panDesigners.Controls.Add(this.btnRemove1);
            this.panDesigners.Controls.Add(this.fractionDesigner1);
            this.panDesigners.Location = new System.Drawing.Point(25, 50);
            this.panDesigners.Name = "panDesigners";
            this.panDesigners.Size = new System.Drawing.Size(486, 155);
            this.panDesigners.TabIndex = 1;
            // 
            // btnAdd
            // 
            this.btnAdd.Location = new System.Drawing.Point(385, 44);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new System.Drawing.Size(35, 23);
            this.btnAdd.TabIndex = 5;
            this.btnAdd.Text = "Add";
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // 
            // btnRemove2
            // 
            this.btnRemove2.Enabled = false;
            this.btnRemove2.Location = new System.Drawing.Point(262, 107);
            this.btnRemove2.Name = "btnRemove2";
            this.btnRemove2.Size = new System.Drawing.Size(75, 23);
            this.btnRemove2.TabIndex = 4;
            this.btnRemove2.Text = "Remove";
            this.btnRemove2.UseVisualStyleBackColor = true;
            // 
            // fractionDesigner2
            // 
            this.fractionDesigner2.BackColor = System.Drawing.SystemColors.ControlLight;
            this.fractionDesigner2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.fractionDesigner2.Location = new System.Drawing.Point(212, 3);
            this.fractionDesigner2.Name = "fractionDesigner2";
            this.fractionDesigner2.Size = new System.Drawing.Size(167, 103);
            this.fractionDesigner2.TabIndex = 3;
            // 
            // cmbOp
            // 
            this.cmbOp.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbOp.FormattingEnabled = true;
            this.cmbOp.Items.AddRange(new object[] {
            "+",
            "-",
            "×",
            "÷"});
            this.cmbOp.Location = new System.Drawing.Point(176, 44);
            this.cmbOp.Name = "cmbOp";
            this.cmbOp.Size = new System.Drawing.Size(30, 21);
            this.cmbOp.TabIndex = 2;
            // 
            // btnRemove1
            // 
            this.btnRemove1.Enabled = false;
            this.btnRemove1.Location = new System.Drawing.Point(54, 107);
            this.btnRemove1.Name = "btnRemove1";
            this.btnRemove1.Size = new System.Drawing.Size(75, 23);
            this.btnRemove1.TabIndex = 1;
            this.btnRemove1.Text = "Remove";
            this.btnRemove1.UseVisualStyleBackColor = true;
            // 
            // fractionDesigner1
            // 
            this.fractionDesigner1.BackColor = System.Drawing.SystemColors.ControlLight;
            this.fractionDesigner1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.fractionDesigner1.Location = new System.Drawing.Point(3, 3);
            this.fractionDesigner1.Name = "fractionDesigner1";
            this.fractionDesigner1.Size = new System.Drawing.Size(167, 103);
            this.fractionDesigner1.TabIndex = 0;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(22, 34);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(210, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Add/Edit/Remove Fractions and Operators";
            // 
            // picPreview
            // 
            this.picPreview.Location = new System.Drawing.Point(25, 263);
            this.picPreview.Name = "picPreview";
            this.picPreview.Size = new System.Drawing.Size(100, 55);
            this.picPreview.TabIndex = 4;
            this.picPreview.TabStop = false;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(25, 234);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(130, 23);
            this.button1.TabIndex = 5;
            this.button1.Text = "View/Refresh Preview";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // chkEasy
            // 
            this.chkEasy.AutoSize = true;
            this.chkEasy.Location = new System.Drawing.Point(25, 211);
            this.chkEasy.Name = "chkEasy";
            this.chkEasy.Size = new System.Drawing.Size(79, 17);
            this.chkEasy.TabIndex = 6;
            this.chkEasy.Text = "Easy Mode";
            this.chkEasy.UseVisualStyleBackColor = true;
            // 
            // DesignFractions
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panDesigners);
            this.Controls.Add(this.chkEasy);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.picPreview);
            this.Controls.Add(this.button1);
            this.Name = "DesignFractions";
            this.Size = new System.Drawing.Size(536, 327);
            this.Load += new System.EventHandler(this.DesignFractions_Load);
            this.Controls.SetChildIndex(this.button1, 0);
            this.Controls.SetChildIndex(this.picPreview, 0);
            this.Controls.SetChildIndex(this.label2, 0);
            this.Controls.SetChildIndex(this.chkEasy, 0);
            this.Controls.SetChildIndex(this.panDesigners, 0);
            this.Controls.SetChildIndex(this.label1, 0);
            this.panDesigners.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picPreview)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        #endregion
    }
}
