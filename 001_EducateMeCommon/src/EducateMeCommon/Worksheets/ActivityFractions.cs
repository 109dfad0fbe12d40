/*
 * Shows a fraction equation as one composed picture and checks a single-fraction answer typed by
 * the learner. SetActivity stores the fractions and operators and joins each fraction's decimal
 * value and operator into an expression that Math2.SolveEquation turns into the stored answer;
 * both Load_ and the constructors pass through it. BuildForm calls GenerateImage, which draws each
 * fraction (as text, a stacked bar or a pie) and each operator to its own bitmap and pastes them
 * side by side into the shared bit field shown by the picture box. Either numeric box changing
 * calls Evaluate, which compares the user's quotient with the answer to five decimals and fires
 * the evaluated event, while Solve writes a numerator and denominator back. WorksheetResize stacks
 * the controls and sets the activity's height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Drawing;
using System.Diagnostics;
using EducateMeCommon.Worksheets;

namespace EducateMeCommon.Worksheets
{
    /// <summary>
    /// Solve the fraction equation
    /// </summary>
    public class ActivityFractions : WorksheetActivity
    {
        /// <summary>
        /// Distance between elements
        /// </summary>
        private const int spacing = 5;

        /// <summary>
        /// Represents a single fraction
        /// </summary>
        public struct Fraction
        {
            /// <summary>
            /// numerator and denominator feed both real and the drawing routines.
            /// </summary>
            public int numerator, denominator;
            /// <summary>
            /// Chooses the drawing style, but drawFraction ignores it and draws plain text when the
            /// numerator exceeds the denominator.
            /// </summary>
            public FractionDisplay display;

            /// <summary>
            /// Calculates the decimal equivalent
            /// </summary>
            public float real { get { return (float)numerator / (float)denominator; } }

            /// <summary>
            /// Plain field copy; no check is made on the denominator here.
            /// </summary>
            public Fraction(int num, int den, FractionDisplay dis)
            {
                this.numerator = num;
                this.denominator = den;
                this.display = dis;
            }
        }

        /// <summary>
        /// Save writes these as numbers and Load_ casts them back, so Normal=0, Pie=1 and Stack=2
        /// are part of the saved format and must keep their order.
        /// </summary>
        public enum FractionDisplay
        {
            Normal,
            Pie,
            Stack
        }

        /// <summary>
        /// The elements
        /// </summary>
        protected Label lblQuestion;
        /// <summary>
        /// The user's answer is read as numNumerator.Value divided by numDenominator.Value.
        /// </summary>
        protected NumericUpDown numNumerator;
        protected NumericUpDown numDenominator;
        protected PictureBox picQuestion;
        /// <summary>
        /// lblAnswer is the prompt beside the boxes; lblAnswer2 is a one-pixel-high label filled
        /// with the brush colour that serves as the fraction bar between them.
        /// </summary>
        protected Label lblAnswer;
        protected Label lblAnswer2;
       
        /// <summary>
        /// Current image
        /// </summary>
        private Bitmap bit;

        /// <summary>
        /// Objects for drawing.
        /// </summary>
        SolidBrush br = new SolidBrush(Color.Black);
        /// <summary>
        /// shade fills the owned part of a stack or pie, pn draws outlines and dividers, and fnt is
        /// used both to measure and to draw numbers and operators.
        /// </summary>
        SolidBrush shade = new SolidBrush(Color.Gray);
        Pen pn = new Pen(Color.Black, 2);
        Font fnt = new Font("Arial", 13, FontStyle.Regular);

        /// <summary>
        /// The fractions
        /// </summary>
        private Fraction[] fractions;
        
        /// <summary>
        /// Hands out the stored array itself, so changing its elements does not recompute answer;
        /// only SetActivity does that.
        /// </summary>
        public Fraction[] Fractions
        {
            get { return this.fractions; }
        }

        /// <summary>
        /// The operator symbols
        /// </summary>
        private char[] operators;

        /// <summary>
        /// Same array that GenerateImage pairs with fractions by index.
        /// </summary>
        public char[] Operators
        {
            get { return this.operators; }
        }

        /// <summary>
        /// Whether the question is in easy mode
        /// </summary>
        public bool EasyMode { get; set; }

        /// <summary>
        /// Answer, as a real number
        /// </summary>
        private double answer;

        #region Construction Destruction

        /// <summary>
        /// Leaves fractions and operators null, so SetActivity or GeneratePreview must run before
        /// BuildForm, Save or GenerateImage.
        /// </summary>
        public ActivityFractions()
        {
            Resize += new EventHandler(WorksheetResize);
        }

        /// <summary>
        /// Read from prepared XML
        /// </summary>
        /// <param name="xmlr"></param>
        public ActivityFractions(XmlTextReader xmlr)
        {
            // Load_ reads attributes from the current node, so the reader must already sit on this
            // activity's element.
            this.Load_(xmlr);
            Resize += new EventHandler(WorksheetResize);
        }

        /// <summary>
        /// EasyMode is set first; SetActivity then stores the arrays and computes the answer.
        /// </summary>
        public ActivityFractions(Fraction[] fractionArray, char[] operatorArray, bool easy)
        {
            this.EasyMode = easy;
            this.SetActivity(fractionArray, operatorArray);
            Resize += new EventHandler(WorksheetResize);
        }

        /// <summary>
        /// Set this's fractions and operators
        /// </summary>
        /// <param name="fractionArray"></param>
        /// <param name="operatorArray"></param>
        public void SetActivity(Fraction[] fractionArray, char[] operatorArray)
        {
            // The arrays are kept by reference, not copied.
            this.fractions = fractionArray;
            this.operators  = operatorArray;

            // Get the answer
            string ans = "";
            // Builds text such as "0.5+0.25" for 1/2 and 1/4 joined by '+', using each fraction's
            // float value.
            for (int i = 0; i < fractionArray.Length; i++)
            {
                ans += fractionArray[i].real.ToString();
                // An operator is appended after fraction i only when one exists at that index, so
                // the usual shape is one operator fewer than fractions.
                if (i < operatorArray.Length)
                {
                    ans += operatorArray[i];
                }
            }
            // The result is kept as a double and is the only reference Evaluate and Solve use.
            answer = Math2.SolveEquation(ans, true); // Real-number representation of the answer
        }

        /// <summary>
        /// Releases the composed image, which is also the picture box's Image.
        /// </summary>
        ~ActivityFractions()
        {
            if (this.bit != null)
            {
                this.bit.Dispose();
            }
        }

        #endregion

        /// <summary>
        /// Creates the image of a single fraction
        /// </summary>
        /// <returns></returns>
        private Bitmap drawFraction(Fraction f)
        {
            // Fractions above one whole always use the text layout, since the bar and pie can show
            // at most one whole.
            if (f.display == FractionDisplay.Normal || f.numerator > f.denominator)
            {
                return drawFraction_Normal(f);
            }
            else if (f.display == FractionDisplay.Stack)
            {
                return drawFraction_Stack(f);
            }
            else if (f.display == FractionDisplay.Pie)
            {
                return drawFraction_Pie(f);
            }
            // Reached only for a display value outside the three named ones, such as an unknown
            // integer cast in Load_.
            return drawFraction_Normal(f);
        }
        private Bitmap drawFraction_Normal(Fraction f)
        {
            // Starts at 30x40 and only grows, so short numbers keep the minimum size.
            Bitmap bit = new Bitmap(30, 40);

            Graphics g = Graphics.FromImage(bit);

            int width = bit.Width;
            int height = bit.Height;

            // Find the smallest bitmap that fits this
            SizeF textSize = g.MeasureString(f.numerator.ToString(), fnt);
            // Each half must hold one number, so 2.2 text heights leaves room for both plus a
            // little gap for the line.
            if (textSize.Width > width)
            {
                width = (int)(textSize.Width);
            }
            if ((textSize.Height * 2.2) > height)
            {
                height = (int)(textSize.Height * 2.2);
            }
            textSize = g.MeasureString(f.denominator.ToString(), fnt);
            if (textSize.Width > width)
            {
                width = (int)(textSize.Width);
            }
            if ((textSize.Height * 2.2) > height)
            {
                height = (int)(textSize.Height * 2.2);
            }
            
            // Now we know the size of the bitmap
            if (width > bit.Width || height > bit.Height)
            {
                // The old graphics and bitmap are released before replacing them with one of the
                // measured size.
                g.Dispose();
                bit.Dispose();
                bit = new Bitmap(width, height);
                g = Graphics.FromImage(bit);
            }
            // Clearing to the control's BackColor lets the pieces blend into the activity's
            // background.
            g.Clear(BackColor);

            // Render the fraction
            Drawing2.DrawTextCentered(g, fnt, br, f.numerator.ToString(),
                new Rectangle(0, 0, width, height / 2));
            Drawing2.DrawTextCentered(g, fnt, br, f.denominator.ToString(),
                new Rectangle(0, height / 2, width, height / 2));

            // The fraction line runs the full width at the midpoint that splits the two text
            // rectangles.
            g.DrawLine(pn, new Point(0, height / 2), new Point(width, height / 2));
            g.Dispose();
            return bit;
        }
        private Bitmap drawFraction_Stack(Fraction f)
        {
            Bitmap bit = new Bitmap(20, 50);
            Graphics g = Graphics.FromImage(bit);

            // For denominator 4 the 50-pixel bar gives 12-pixel bands; for 8 it gives 6, which
            // triggers the resize below.
            int spacing = bit.Height / f.denominator;

            if (spacing < 10)
            {
                // Resize the bitmap
                g.Dispose();
                bit.Dispose();
                // Denominator 8 gives a 28x80 bitmap, so spacing becomes 10.
                bit = new Bitmap(20 + f.denominator, 10 * f.denominator);
                g = Graphics.FromImage(bit);

                spacing = bit.Height / f.denominator;
            }

            // Shading fills upward from the bottom: numerator 3 with spacing 12 on a 50-pixel bar
            // gives fill_start 50 - 36 - 1 = 13.
            int fill_start = bit.Height - (f.numerator * spacing) - 1;
            if (f.numerator == f.denominator)
            {
                // A whole (numerator equal to denominator) is shaded entirely.
                g.Clear(shade.Color);
            }
            else
            {
                g.Clear(BackColor);
                // Fill the pieces that we have, form the start, to the bitmap height
                g.FillRectangle(shade, new Rectangle(0, fill_start, bit.Width, bit.Height - fill_start));
            }

            // Draw outline
            g.DrawRectangle(pn, new Rectangle(1, 1, bit.Width - 2, bit.Height - 2));
            // Dividers sit at each multiple of spacing, the last at denominator times spacing.
            for (int i = 0; i < f.denominator; i++)
            {
                int y = (i + 1) * spacing;
                g.DrawLine(pn, new Point(0, y), new Point(bit.Width, y));
            }
            g.Dispose();
            return bit;
        }
        private Bitmap drawFraction_Pie(Fraction f)
        {
            // Integer division, so denominator 7 gives 51-degree slices and 3/7 fills 153 degrees.
            int width = 60;
            int baseAngle = (360 / f.denominator);
            int fillAngle = f.numerator * baseAngle;

            // Above six slices the pie grows 5 pixels per slice beyond five, e.g. denominator 8
            // gives 75 pixels.
            if (f.denominator > 6)
            {
                width += (f.denominator - 5) * 5;
            }

            Bitmap bit = new Bitmap(width, width);
            Graphics g = Graphics.FromImage(bit);
            g.Clear(BackColor);

            Point center = new Point(bit.Width / 2, bit.Height / 2);

            // A whole is a filled circle instead of a polygon.
            if (f.numerator == f.denominator)
            {
                g.FillEllipse(shade, new Rectangle(1, 1, bit.Width - 2, bit.Height - 2));
            }
            else
            {
                // The filled wedge is a polygon from the centre through the points
                // Math2.AngleShoot returns for each whole degree from 0 to fillAngle, with
                // center.X (half the width) as its length argument.
                List<Point> fillPoly = new List<Point>();
                fillPoly.Add(center);
                for (int i = 0; i <= fillAngle; i++)
                {
                    fillPoly.Add(Math2.AngleShoot(fillPoly[0], fillPoly[0].X, i));
                }
                g.FillPolygon(shade, fillPoly.ToArray());
            }
            g.DrawEllipse(pn, new Rectangle(1, 1, bit.Width - 2, bit.Height - 2));

            // Dividers are skipped for a single slice, where one line would only mark the start
            // angle.
            if (f.denominator > 1)
            {
                // Draw lines
                for (int i = 0; i < f.denominator; i++)
                {
                    g.DrawLine(pn, center, Math2.AngleShoot(center, center.X, i * baseAngle));
                }
            }
            g.Dispose();

            return bit;
        }
        
        /// <summary>
        /// Draws an operator symbol
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        private Bitmap drawOperator(char c)
        {
            // Determine the size of the text
            Bitmap bit = new Bitmap(1, 1);
            // A 1x1 bitmap exists only to obtain a Graphics for measuring the symbol.
            Graphics g = Graphics.FromImage(bit);

            SizeF textSize = g.MeasureString(c.ToString(), fnt);
            g.Dispose();
            bit.Dispose();
            // Twice the text width, with the symbol drawn at half a width in, pads each side by
            // half the symbol's width.
            bit = new Bitmap((int)(textSize.Width * 2), (int)(textSize.Height));
            g = Graphics.FromImage(bit);
            g.Clear(BackColor);

            // Draw the operator
            g.DrawString(c.ToString(), fnt, br, new Point((int)(textSize.Width / 2), 0));
            g.Dispose();

            return bit;
        }

        /// <summary>
        /// Generates our single image displaying the entire problem.
        /// This includes all fractions, pies, operators, etc.
        /// </summary>
        private void GenerateImage()
        {
            // Pieces are collected in drawing order: fraction, operator, fraction and so on.
            List<Bitmap> bmp = new List<Bitmap>();
            Size bitmapSize = new Size(0, 0);

            // Create an array of every bitmap we want to make
            for (int i = 0; i < this.fractions.Length; i++)
            {
                Bitmap fraction = this.drawFraction(this.fractions[i]);
                bitmapSize.Width += fraction.Width;

                if (fraction.Height > bitmapSize.Height)
                {
                    bitmapSize.Height = fraction.Height;
                }
                bmp.Add(fraction);

                // Operator i is placed right after fraction i when one exists at that index.
                if (this.operators.Length > i)
                {
                    Bitmap operatorb = this.drawOperator(this.operators[i]);
                    bitmapSize.Width += operatorb.Width;

                    if (operatorb.Height > bitmapSize.Height)
                    {
                        bitmapSize.Height = operatorb.Height;
                    }
                    bmp.Add(operatorb);
                }
            }

            // Store all of them in our picture
            if (this.bit != null)
            {
                // The previous composite is released before being replaced, so a caller holding
                // the old image holds a disposed bitmap.
                this.bit.Dispose();
                this.bit = null;
            }
            this.bit = new Bitmap(bitmapSize.Width, bitmapSize.Height);
            Graphics g = Graphics.FromImage(this.bit);

            // i2 is the running x offset and y2 the vertical centre; a 40-pixel piece in an
            // 80-pixel image is drawn at y 20.
            int i2 = 0, y2 = this.bit.Height / 2;
            for (int i = 0; i < bmp.Count; i++)
            {
                g.DrawImage(bmp[i], new Point(i2, y2 - bmp[i].Height/2) );
                i2 += bmp[i].Width;
                // Each piece is released once copied into the composite.
                bmp[i].Dispose();
            }
            g.Dispose();
            bmp.Clear();
        }
        
        #region Standard Activity Stuff

        /// <summary>
        /// Creates the user interface
        /// </summary>
        public override void BuildForm()
        {
            // Controls are created only once; a second call throws below.
            if (this.lblQuestion == null)
            {
                this.lblQuestion = new Label();
                // Text comes from Language by key, so the same key is used in GetHTMLPreview.
                this.lblQuestion.Text = Language.GetString("ActivityFractions");
                this.lblQuestion.Location = new Point(10, 10);
                this.lblQuestion.AutoSize = true;
                this.lblQuestion.UseMnemonic = false;
                this.Controls.Add(lblQuestion);

                // Get the image
                this.GenerateImage();

                this.picQuestion = new PictureBox();
                this.picQuestion.Size = this.bit.Size;
                this.picQuestion.Image = this.bit;
                this.picQuestion.Top = this.lblQuestion.Bottom + 5;
                this.picQuestion.Left = this.lblQuestion.Left;
                this.Controls.Add(this.picQuestion);

                // Answer equation
                this.numNumerator = new NumericUpDown();
                // Numerator range is -9999 to 9999; the denominator's minimum of 1 keeps the
                // division in Evaluate away from zero.
                this.numNumerator.Value = 0;
                this.numNumerator.Minimum = -9999;
                this.numNumerator.Maximum = 9999;
                this.numDenominator = new NumericUpDown();
                this.numDenominator.Value = 1;
                this.numDenominator.Minimum = 1;
                this.numDenominator.Maximum = 9999;
                this.numNumerator.Top = this.picQuestion.Top;
                this.numDenominator.Top = this.numNumerator.Bottom;
                this.numNumerator.Width = 50;
                this.numDenominator.Width = this.numNumerator.Width;
                this.numNumerator.TextAlign = HorizontalAlignment.Center;
                this.numDenominator.TextAlign = this.numNumerator.TextAlign;
                this.Controls.Add(this.numNumerator);
                this.Controls.Add(this.numDenominator);

                // Measured with AutoSize on so its width fits the text.
                this.lblAnswer = new Label();
                this.lblAnswer.Size = new Size(1, 1);
                this.lblAnswer.AutoSize = true;
                this.lblAnswer.Text = Language.GetString("ActivityFractions2");
                this.Controls.Add(this.lblAnswer);
                this.lblAnswer.Refresh();
                // Resize to fill nums
                int tmpw = this.lblAnswer.Width;
                // AutoSize is then turned off so the label can be stretched to span both boxes
                // with its text right-middle aligned beside them.
                this.lblAnswer.AutoSize = false;
                this.lblAnswer.Size = new Size(tmpw, this.numDenominator.Bottom - this.numNumerator.Top);
                this.lblAnswer.Location = new Point(this.lblQuestion.Left, this.numNumerator.Top);
                this.lblAnswer.TextAlign = ContentAlignment.MiddleRight;

                // Acts as the fraction bar, 15 pixels narrower than the boxes and positioned by
                // WorksheetResize.
                this.lblAnswer2 = new Label();
                this.lblAnswer2.AutoSize = false;
                this.lblAnswer2.BackColor = this.br.Color;
                this.lblAnswer2.Width = this.numNumerator.Width - 15;
                this.lblAnswer2.Height = 1;
                this.Controls.Add(this.lblAnswer2);

                // The boxes line up just right of the prompt label.
                this.numNumerator.Left = this.lblAnswer.Right + 5;
                this.numDenominator.Left = this.numNumerator.Left;

                // Both boxes share one handler so any change re-marks the answer.
                this.numNumerator.ValueChanged += new EventHandler(numNumerator_ValueChanged);
                this.numDenominator.ValueChanged += new EventHandler(numNumerator_ValueChanged);

                // Runs the layout once directly, since no Resize may follow the build.
                this.WorksheetResize(null, null);
            }
            else
            {
                throw new ApplicationException("The activity has already been built");
            }
        }

        /// <summary>
        /// Answer checker
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void numNumerator_ValueChanged(object sender, EventArgs e)
        {
            // All marking goes through Evaluate, which also fires the evaluated event.
            this.Evaluate();
        }

        /// <summary>
        /// Creates an HTML preview of the activity
        /// </summary>
        /// <returns></returns>
        public override string GetHTMLPreview()
        {
            // A fixed placeholder; the fractions themselves are not shown in the HTML.
            return "<p>" + HTMLFriendly(Language.GetString("ActivityFractions")) + "</p>" +
                "<div style=\"width: 240px; height: 50px; background-color: #bbb; text-align: center;\">" +
                "<p>Equation image will appear here.</p></div><br /><table><tr><td>" +
                HTMLFriendly(Language.GetString("ActivityFractions2")) + "</td><td>" +
                "<input type='text' /><br /><br /><input type='text' /></td></tr></table>";
        }

        /// <summary>
        /// Saves the current activity
        /// </summary>
        /// <param name="xmlwr"></param>
        public override void Save(XmlTextWriter xmlwr)
        {
            // The final WriteEndElement closes the element still open after base.Save; each
            // Fraction element is opened and closed inside the loop.
            base.Save(xmlwr);
            WriteAttribute(xmlwr, "EasyMode", this.EasyMode.ToString());
            // Counts are written first so Load_ can size its arrays before reading children.
            WriteAttribute(xmlwr, "Fractions", this.fractions.Length.ToString());
            WriteAttribute(xmlwr, "Operators", this.operators.Length.ToString());
            foreach (Fraction f in fractions)
            {
                xmlwr.WriteStartElement("Fraction");
                WriteAttribute(xmlwr, "Num", f.numerator.ToString());
                WriteAttribute(xmlwr, "Den", f.denominator.ToString());
                // Hex formatting writes the enum's number, which for 0 to 2 is the same text
                // Int32.Parse reads back.
                WriteAttribute(xmlwr, "Dis", f.display.ToString("x"));
                xmlwr.WriteEndElement();
            }
            foreach (char c in operators)
            {
                WriteElement(xmlwr, "Operator", c.ToString());
            }
            xmlwr.WriteEndElement();
        }

        /// <summary>
        /// Reads the current activity
        /// </summary>
        /// <param name="xmlr"></param>
        public override void Load_(XmlTextReader xmlr)
        {
            // Reads the data
            this.EasyMode = Boolean.Parse(xmlr.GetAttribute("EasyMode"));

            // Missing or non-numeric attributes make the parse throw.
            Fraction[] newfract = new Fraction[Int32.Parse(xmlr.GetAttribute("Fractions"))];
            char[] newoperat = new char[Int32.Parse(xmlr.GetAttribute("Operators"))];
            for (int i = 0; i < newfract.Length; i++)
            {
                // ReadToFollowing only moves forward, so all Fraction elements must come before
                // the Operator elements, as Save writes them.
                xmlr.ReadToFollowing("Fraction");
                newfract[i] = new Fraction(
                    Int32.Parse(xmlr.GetAttribute("Num")),
                    Int32.Parse(xmlr.GetAttribute("Den")),
                    (FractionDisplay)Int32.Parse(xmlr.GetAttribute("Dis")));
            }
            for (int i = 0; i < newoperat.Length; i++)
            {
                xmlr.ReadToFollowing("Operator");
                // Char.Parse needs exactly one character of text.
                newoperat[i] = Char.Parse(xmlr.ReadString());
            }
            // Goes through SetActivity so the answer is recomputed from the loaded data.
            this.SetActivity(newfract, newoperat);
        }

        /// <summary>
        /// Positions all child elements and sets the activity's height
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WorksheetResize(object sender, EventArgs e)
        {
            // Resize is subscribed in every constructor, so it can come before BuildForm has
            // created the controls; there is nothing to lay out then.
            if (lblQuestion == null) return;
            // Keeps the question label from running wider than the activity.
            this.lblQuestion.MaximumSize = new Size(this.Width - this.lblQuestion.Left, 9999);
            int y = this.lblQuestion.Bottom + 5;

            this.picQuestion.Top = y;
            // Boxes stack below the picture with 10 pixels between rows.
            this.numNumerator.Top = this.picQuestion.Bottom + 5 + 5;
            this.numDenominator.Top = this.numNumerator.Bottom + 5 + 5;
            this.lblAnswer.Top = this.numNumerator.Top;
            // Centres the bar in the gap between the two boxes.
            this.lblAnswer2.Location = new Point(this.numNumerator.Left, this.numNumerator.Bottom + (this.numDenominator.Top - this.numNumerator.Bottom) / 2);

            y = this.numDenominator.Bottom + 5;

            // Resize
            if (this.Height != y + 5)
            {
                // Height changes only when needed; setting it raises Resize again, which then
                // finds the height equal and stops.
                this.Height = y + 5;
            }
        }

        /// <summary>
        /// Performs the actual evaluation of the fraction
        /// </summary>
        private void Evaluate()
        {
            // Marks the activity as tried before comparing, so a wrong answer still counts as
            // attempted.
            this.attempted = true;

            // Get the decimal form of the user's answer
            double usera = (float)((float)this.numNumerator.Value / (float)this.numDenominator.Value); // real form of the answer

            // Mark the score
            this.correct = (Math.Round(usera, 5) == Math.Round(this.answer, 5));

            // If in easy-mode, we'll color the numbers in our fraction as well
            if (this.EasyMode)
            {
                // Colours apply to both boxes together, since only the whole fraction is judged.
                Color result = Color.Red;
                if (this.correct)
                {
                    result = Color.Green;
                }
                this.numNumerator.ForeColor = result;
                this.numDenominator.ForeColor = result;
            }

            // Fired after correct and the colours are set so listeners see the final state.
            this.FireEvaluatedEvent();
        }

        /// <summary>
        /// Replaces the activity's fractions and answer, then returns this.bit, which stays owned
        /// by the activity and is released by the next GenerateImage or the finalizer.
        /// </summary>
        public Bitmap GeneratePreview(Fraction[] fract, char[] ops)
        {          
            SetActivity(fract, ops);

            GenerateImage();
            return this.bit;
        }

        /// <summary>
        /// Enter the correct answer
        /// </summary>
        public override void Solve()
        {
            // Needs BuildForm to have created the boxes. Finds the smallest multiplier that makes
            // the answer whole: 0.75 gives 0.75, 1.5, 2.25, then 3 at i = 4, so 3/4 is entered.
            double found = this.answer;
            for (int i = 1; i < 999999; i++)
            {
                found = Math.Round(this.answer * i, 3);
                // Rounding to three decimals lets float noise such as 2.9999 count as whole.
                if (Math.Ceiling(found) == Math.Floor(found))
                {
                    // It is not a decimal
                    this.numNumerator.Value = (decimal)found;
                    this.numDenominator.Value = i;
                    break;
                }
            }
        }

        #endregion
    }
}
