/*
 * A spelling exercise: misspelt text is shown between two localised strings, and the user types
 * the correction into a multiline box. Each text change normalises both the typed text and the
 * stored answer, compares them, updates attempted and correct and fires the evaluated event. In
 * easy mode the text turns green when right, stays black while it is still a prefix of the answer,
 * and turns red otherwise. Save and Load_ keep the easy flag as an attribute and the question and
 * answer as child elements.
 */
using System;
using System.Text;
using System.Xml;
using System.Windows.Forms;
using System.Drawing;

namespace EducateMeCommon.Worksheets
{
    public class ActivitySpelling : WorksheetActivity
    {
        protected Label lblQuestion;
        protected TextBox txtAnswer;
        private string correctanswer;
        private bool easymode;

        private const int spacing = 5;

        public string CorrectAnswer
        {
            get { return correctanswer; } set { correctanswer = value; }
        }
        public bool EasyMode
        {
            get { return easymode; } set { easymode = value; }
        }

        public ActivitySpelling()
        {
            this.Resize += new EventHandler(WorksheetResize);
        }
        public ActivitySpelling(string incorrectSpelling, string correctSpelling)
        {
            SetActivity(incorrectSpelling, correctSpelling);
            this.Resize += new EventHandler(WorksheetResize);
        }
        public ActivitySpelling(string incorrectSpelling, string correctSpelling, bool EasyModeHints)
        {
            SetActivity(incorrectSpelling, correctSpelling);
            this.easymode = EasyModeHints;
            this.Resize += new EventHandler(WorksheetResize);
        }

        public void SetActivity(string incorrectSpelling, string correctSpelling)
        {
            this.question = incorrectSpelling;
            this.correctanswer = correctSpelling;
        }

        public ActivitySpelling(XmlTextReader xmlr)
        {
            this.Resize += new EventHandler(WorksheetResize);
            Load_(xmlr);
        }

        /// <summary>
        /// Keys without a resource entry show as the key text itself, since GetString returns the
        /// key.
        /// </summary>
        private string entireQuestion()
        {
            return Language.GetString("ActivitySpelling1") + question + Language.GetString("ActivitySpelling2");
        }

        public override void BuildForm()
        {
            if (lblQuestion == null)
            {
                lblQuestion = new Label();
                lblQuestion.Text = entireQuestion();
                lblQuestion.Location = new Point(10, 10);
                lblQuestion.MaximumSize = new Size(this.Width - 10, 999);
                lblQuestion.AutoSize = true;
                lblQuestion.UseMnemonic = false;
                this.Controls.Add(lblQuestion);

                txtAnswer = new TextBox();
                txtAnswer.Location = new Point(20, lblQuestion.Bottom + 5);
                // The answer box is as wide as the control less 40 pixels and half the question
                // label's height.
                txtAnswer.Size = new Size(this.Width - 40, lblQuestion.Height / 2);
                txtAnswer.Multiline = true;
                txtAnswer.TextChanged += new EventHandler(textChanged);
                this.Controls.Add(txtAnswer);

                this.Height = txtAnswer.Bottom + 5;
            }
            else
                throw new ApplicationException("The activity has already been built");
        }

        public override string GetHTMLPreview()
        {
            // The preview fills the text area with the correct answer, not with the misspelling.
            return "<p>" + HTMLFriendly(entireQuestion()) + "</p>" +
                "<textarea cols=\"100\" rows=\"2\">" + HTMLFriendly(this.CorrectAnswer) + "</textarea><br />";
        }

        public override void Save(System.Xml.XmlTextWriter xmlwr)
        {
            base.Save(xmlwr);
            WriteAttribute(xmlwr, "Easy", easymode.ToString());
            xmlwr.WriteStartElement("Question");
                xmlwr.WriteValue(question);
            xmlwr.WriteEndElement();
            xmlwr.WriteStartElement("Answer");
                xmlwr.WriteValue(correctanswer);
            xmlwr.WriteEndElement();
            xmlwr.WriteEndElement();
        }
        public override void Load_(System.Xml.XmlTextReader xmlr)
        {
            // A missing or malformed Easy attribute leaves easy mode as it was, false by default.
            try { easymode = bool.Parse(xmlr.GetAttribute("Easy")); }
            catch { }
            xmlr.ReadToFollowing("Question");
            question = xmlr.ReadString();
            xmlr.ReadToFollowing("Answer");
            correctanswer = xmlr.ReadString();
        }

        private void WorksheetResize(object sender, EventArgs e)
        {
            if (lblQuestion == null) return;
            lblQuestion.MaximumSize = new Size(Width - lblQuestion.Left, 9999);
            int currentpos = lblQuestion.Bottom + spacing;

            txtAnswer.Location = new Point(20, lblQuestion.Bottom + 5);
            txtAnswer.Size = new Size(this.Width - 40, lblQuestion.Height / 2);
            currentpos = txtAnswer.Bottom + spacing;
            if (this.Height != currentpos + spacing) this.Height = currentpos + spacing;
        }

        private void textChanged(object sender, EventArgs e)
        {
            if (correctanswer != null)
            {
                correct = false;
                // Empty input counts as unattempted and never as correct.
                attempted = txtAnswer.Text.Length > 0;

                // Line breaks become spaces, double spaces become single and the ends are trimmed,
                // so "the  cat\r\nsat " and "the cat sat" compare equal.
                string cor = correctanswer.Replace("\r\n", " ").Replace("  ", " ").Trim();
                string ans = txtAnswer.Text.Replace("\r\n", " ").Replace("  ", " ").Trim();
                if (attempted) correct = (ans == cor);

                if (easymode)
                {
                    if (correct) txtAnswer.ForeColor = Color.Green;
                    else if (cor.StartsWith(ans)) txtAnswer.ForeColor = Color.Black;
                    else txtAnswer.ForeColor = Color.Red;
                }
                FireEvaluatedEvent();
            }
        }

        public override void Solve()
        {
            // Setting Text raises TextChanged, so textChanged records the solution as correct and
            // fires the evaluated event.
            txtAnswer.Text = correctanswer;
        }
    }
}
