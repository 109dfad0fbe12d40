/*
 * Shows a fraction as two number boxes and a display choice, and builds a new Fraction from them
 * on request.
 */
using System;
using System.Windows.Forms;
using EducateMeCommon.Worksheets;

namespace EducateMeWriter.Designers.DesignerControls
{
    /// <summary>
    /// Edits one fraction of DesignFractions: numerator, denominator and how it is displayed.
    /// </summary>
    public class FractionDesigner : UserControl
    {
        private NumericUpDown numNumerator;
        private NumericUpDown numDenominator;
        private ComboBox cmbDisplay;

        public FractionDesigner()
        {
            this.InitializeComponent();
            this.cmbDisplay.SelectedIndex = 0;
        }

        public void SetFraction(ActivityFractions.Fraction f)
        {
            // Values outside the boxes' ranges (numerator 0 to 999, denominator 1 to 999) make
            // NumericUpDown throw.
            this.numNumerator.Value = f.numerator;
            this.numDenominator.Value = f.denominator;
            // The list holds the enum names in value order, so the index equals the enum value
            // only while those values run 0, 1, 2 and on.
            this.cmbDisplay.SelectedIndex = (int)f.display;
        }

        public ActivityFractions.Fraction GetFraction()
        {
            return new ActivityFractions.Fraction((int)this.numNumerator.Value, (int)this.numDenominator.Value,
                (ActivityFractions.FractionDisplay)this.cmbDisplay.SelectedIndex);
        }

        private void InitializeComponent()
        {
            this.numNumerator = new NumericUpDown();
            this.numDenominator = new NumericUpDown();
            this.cmbDisplay = new ComboBox();
            Label lblNumerator = new Label();
            Label lblDenominator = new Label();
            Label lblDisplay = new Label();
            this.SuspendLayout();
            lblNumerator.Text = "Numerator";
            lblNumerator.Location = new System.Drawing.Point(5, 10);
            lblNumerator.AutoSize = true;
            this.numNumerator.Location = new System.Drawing.Point(85, 8);
            this.numNumerator.Size = new System.Drawing.Size(70, 20);
            this.numNumerator.Maximum = 999;
            this.numNumerator.Value = 1;
            lblDenominator.Text = "Denominator";
            lblDenominator.Location = new System.Drawing.Point(5, 40);
            lblDenominator.AutoSize = true;
            this.numDenominator.Location = new System.Drawing.Point(85, 38);
            this.numDenominator.Size = new System.Drawing.Size(70, 20);
            this.numDenominator.Minimum = 1;
            this.numDenominator.Maximum = 999;
            this.numDenominator.Value = 2;
            lblDisplay.Text = "Display";
            lblDisplay.Location = new System.Drawing.Point(5, 70);
            lblDisplay.AutoSize = true;
            this.cmbDisplay.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbDisplay.Items.AddRange(Enum.GetNames(typeof(ActivityFractions.FractionDisplay)));
            this.cmbDisplay.Location = new System.Drawing.Point(85, 67);
            this.cmbDisplay.Size = new System.Drawing.Size(70, 21);
            this.Controls.Add(lblNumerator);
            this.Controls.Add(this.numNumerator);
            this.Controls.Add(lblDenominator);
            this.Controls.Add(this.numDenominator);
            this.Controls.Add(lblDisplay);
            this.Controls.Add(this.cmbDisplay);
            this.Name = "FractionDesigner";
            this.Size = new System.Drawing.Size(167, 103);
            this.ResumeLayout(false);
        }
    }
}
