using System;

namespace EducateMeCommon.Worksheets
{
    /// <summary>
    /// An activity where you're given a math problem to solve.
    /// </summary>
    public class ActivityMath : WorksheetActivity
    {
        private const int spacing = 5;
        protected System.Windows.Forms.Label lblQuestion;
        protected System.Windows.Forms.NumericUpDown numAnswer;
        private double answer;
        /// <summary>
        /// The number of decimal places the answer has. 
        /// </summary>
        private int decimals;
        /// <summary>
        /// The setter stores the value and then re-runs autopickDecimal, so the answer's own digits
        /// still win over a smaller request.
        /// </summary>
        public int AnswerDecimals
        {
            get { return decimals; }
            set
            {
                decimals = value;
                autopickDecimal();
                if (numAnswer != null)
                    numAnswer.DecimalPlaces = decimals;
            }
        }
        public double Answer
        {
            get { return answer; }
            set
            {
                answer = value;
                autopickDecimal();
            }
        }

        /// <summary>
        /// Widens decimals to cover the fractional digits the answer's string form shows, never
        /// narrows it. E.g. answer 2.125 with decimals 1 gives 3.
        /// </summary>
        private void autopickDecimal()
        {
            // ToString uses the current culture, so where the decimal separator is not '.', the
            // split yields one part and decimals stays as set.
            string text = answer.ToString();
            string[] spliced = text.Split('.');
            if (spliced.Length == 2)
            {
                if (spliced[1].Length > decimals)
                    decimals = spliced[1].Length;
            }
        }

        /// <summary>
        ///  default constructor for subclass
        /// </summary>
        public ActivityMath()
        {
            Resize += new EventHandler(WorksheetResize);
        }

        public ActivityMath(System.Xml.XmlTextReader xmlr)
        {
            Load_(xmlr);
            Resize += new EventHandler(WorksheetResize);
        }

        public ActivityMath(string the_sum, double the_answer, int decimalCount)
        {
            this.question = the_sum;
            // Answer is set before AnswerDecimals, so decimals is first widened from the answer
            // and then overwritten by decimalCount, which is widened again only if too small.
            this.Answer = the_answer;
            this.AnswerDecimals = decimalCount;

            Resize += new EventHandler(WorksheetResize);
        }
        public static char[] Symbols { get { return new char[] { 'π', '÷', '×', '≠', '≤', '≥', '√', '∛', '∜', '∞', '∝', '∴', '∵', '∷', '∑', '±', '∓', 'θ', '∏', '∅', '≈' }; } }
        public static char SymbolDivide { get { return Symbols[1]; } }
        public static char SymbolPi { get { return Symbols[0]; } }
        public override void BuildForm()
        {
            if (lblQuestion == null)
            {
                lblQuestion = new System.Windows.Forms.Label();
                lblQuestion.Text = question;
                lblQuestion.Location = new System.Drawing.Point(10, 10);
                lblQuestion.AutoSize = true;
                this.Controls.Add(lblQuestion);

                numAnswer = new System.Windows.Forms.NumericUpDown();
                numAnswer.Minimum = -9999999999;
                numAnswer.Maximum = 9999999999;
                numAnswer.DecimalPlaces = decimals;
                numAnswer.Value = 0;
                // An answer of zero gets a random starting value so the box does not already show
                // the right answer.
                if (answer == 0)
                    numAnswer.Value = Random2.GetNext(1, 100);
                numAnswer.Width = 100;
                numAnswer.ThousandsSeparator = true;
                this.Controls.Add(numAnswer);

                numAnswer.ValueChanged += new EventHandler(AnswerChanged);

                WorksheetResize(this, null);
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
            // The printed box is prefilled with a random number when the answer is zero and with
            // zeros otherwise. With decimals 2 that is e.g. "42.00" or "0.00".
            return "<p>" + HTMLFriendly(question) + "</p>" + "<input type='text' value='" +
                    (answer == 0 ?
                        Random2.GetNext(1, 99) + (decimals > 0 ? "." + repeat('0', decimals) : "")
                        :
                        (decimals == 0 ? "0" : "0." + repeat('0', decimals))
                    ) +
                    "'></input>";
        }

        /// <summary>
        /// Returns c repeated times times, e.g. repeat('0', 3) gives "000"; zero gives an empty
        /// string.
        /// </summary>
        private string repeat(char c, int times)
        {
            if (times == 0) return "";
            string str = c.ToString();
            for (int i = 1; i < times; i++)
                str += c;
            return str;
        }

        public override void Save(System.Xml.XmlTextWriter xmlwr)
        {
            base.Save(xmlwr);
            WriteAttribute(xmlwr, "Sum", question);
            WriteAttribute(xmlwr, "Answer", answer.ToString());
            WriteAttribute(xmlwr, "Decimals", decimals.ToString());
            // Closes the element base.Save is assumed to have opened, so attributes must be
            // written before this call.
            xmlwr.WriteEndElement();
        }

        /// <summary>
        /// Sets the fields directly, skipping the property setters, so a saved Decimals value is
        /// used as is. Parsing follows the current culture, as Save's ToString did.
        /// </summary>
        public override void Load_(System.Xml.XmlTextReader xmlr)
        {
            question = xmlr.GetAttribute("Sum");
            answer = double.Parse(xmlr.GetAttribute("Answer"));
            decimals = int.Parse(xmlr.GetAttribute("Decimals"));
        }
        private void WorksheetResize(object sender, EventArgs e)
        {
            if (lblQuestion == null) return;
            // Caps label width to the panel so long questions wrap instead of widening the
            // control.
            lblQuestion.MaximumSize = new System.Drawing.Size(Width - lblQuestion.Left, 9999);

            int whole_height = lblQuestion.Bottom + spacing;
            // position the sum
            numAnswer.Location = lblQuestion.Location;
            numAnswer.Top = lblQuestion.Bottom + 5;
            // add to whole height:
            whole_height = numAnswer.Bottom;

            if (Height != whole_height + spacing)
                Height = whole_height + spacing;
        }
        /// <summary>
        /// occurs when the input in the box changes, not when the user finalizes the answer by
        /// clicking on otherwise changing focus.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AnswerChanged(object sender, EventArgs e)
        {
            attempted = true;
            // Compares exactly, as the decimal the box holds and Solve sets, so the typed value
            // must match the stored answer at the box's full precision.
            correct = numAnswer.Value == (decimal)answer;
            FireEvaluatedEvent();
        }

        /// <summary>
        /// Solves the puzzle.  Called from the WorkSheetPanel when the SolveButton is clicked.
        /// </summary>
        public override void Solve() { numAnswer.Value = (decimal)answer; }
    }
}
