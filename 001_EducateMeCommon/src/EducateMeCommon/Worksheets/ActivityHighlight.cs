using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Xml;

using MemoryGuardian;

namespace EducateMeCommon.Worksheets
{
    /// <summary>
    /// An activity which involves highlighting portions of a passage of text.
    /// </summary>
    public class ActivityHighlight : WorksheetActivity
    {
        /// <summary>
        /// Vertical gap in pixels between stacked controls.
        /// </summary>
        private const int spacing = 5;

        protected Label lblQuestion;
        protected RichTextBox txtAnswer;
        protected LinkLabel lnkReset;

        /// <summary>
        /// Answer holds one flag per character of Text. A set flag means that character should be
        /// highlighted.
        /// </summary>
        public bool[] Answer { get; set; }
        public string Text { get; set; }

        /// <summary>
        /// Set while Reset changes the selection, so its own SelectionChanged events don't count as
        /// student highlights.
        /// </summary>
        private bool disableHighlight;

        /// <summary>
        /// The student's highlights, one flag per character of Text. It is created in BuildForm and
        /// is never cleared except by Reset.
        /// </summary>
        private bool[] highlights;

        public ActivityHighlight()
        {
            Resize += WorksheetResize;
        }

        /// <summary>
        /// Create an activity from a question, a text body and a set of correct characters to be highlighted.
        /// </summary>
        /// <param name="quest"></param>
        /// <param name="text"></param>
        /// <param name="answer"></param>
        public ActivityHighlight(string quest, string text, bool[] answer)
        {
            SetActivity(quest, text, answer);

            Resize += WorksheetResize;
        }

        /// <summary>
        /// Create an activity from an XML deserializer.
        /// </summary>
        /// <param name="xmlr"></param>
        public ActivityHighlight(XmlTextReader xmlr)
        {
            Load_(xmlr);

            Resize += WorksheetResize;
        }

        /// <summary>
        /// Creates an activity from a question, text and answer.
        /// </summary>
        /// <param name="quest"></param>
        /// <param name="text"></param>
        /// <param name="answer"></param>
        public void SetActivity(string quest, string text, bool[] answer)
        {
            question = quest;
            Text = text;
            Answer = answer;
        }

        private string entireQuestion()
        {
            return question + "\r\n\r\n" + Language.GetString("ActivityHighlight");
        }

        /// <summary>
        /// Builds the controls only once; a second call throws. The text box is read-only, so the
        /// student can only select text, and each selection becomes a highlight.
        /// </summary>
        public override void BuildForm()
        {
            if (lblQuestion == null)
            {
                lblQuestion = new Label();
                lblQuestion.Text = entireQuestion();
                lblQuestion.Location = new Point(10, 10);
                lblQuestion.AutoSize = true;
                lblQuestion.UseMnemonic = false;
                Controls.Add(lblQuestion);
                Controls.Add(lblQuestion);

                txtAnswer = new RichTextBox();
                txtAnswer.Location = new Point(20, lblQuestion.Bottom + spacing);
                txtAnswer.Size = new Size(Width - 40, 20 + lblQuestion.Height);
                txtAnswer.Multiline = true;
                // The box keeps one '\n' for each "\r\n", so each '\r' and its flag are dropped
                // first, and Text then gives the same indexes as the box.
                for (int r = Text.IndexOf("\r\n"); r > -1; r = Text.IndexOf("\r\n", r))
                {
                    Text = Text.Remove(r, 1);
                    Answer = Answer.Where((flag, n) => n != r).ToArray();
                }
                txtAnswer.Text = Text;
                txtAnswer.ReadOnly = true;
                txtAnswer.BackColor = Color.White;

                txtAnswer.SelectionChanged += new EventHandler(txtAnswer_SelectionChanged);

                txtAnswer.ScrollBars = RichTextBoxScrollBars.Vertical;

                // Sized to Text, which gives the same indexes as the text box selection used in
                // txtAnswer_SelectionChanged.
                highlights = new bool[Text.Length];

                Controls.Add(txtAnswer);

                lnkReset = new LinkLabel();
                lnkReset.Text = Language.GetString("ActivityHighlight2");
                lnkReset.Location = new Point(txtAnswer.Left, txtAnswer.Bottom);
                lnkReset.Click += reset;

                Controls.Add(lnkReset);

                Height = txtAnswer.Bottom + spacing;
            }
            else
            {
                throw new ApplicationException("The activity has already been built");
            }
        }

        private void reset(object sender, EventArgs e)
        {
            Reset();
        }

        /// <summary>
        /// Reset all highlighting - called when the Reset! button is pressed.
        /// </summary>
        public void Reset()
        {
            // SelectAll raises SelectionChanged. Without this flag, resetting would highlight the
            // whole passage.
            disableHighlight = true;

            txtAnswer.SelectAll();
            txtAnswer.SelectionBackColor = Color.White;
            txtAnswer.DeselectAll();

            for (int i = 0; i < highlights.Length; i++)
                highlights[i] = false;

            disableHighlight = false;
        }

        public override string GetHTMLPreview()
        {
            return "<p>" + HTMLFriendly(entireQuestion()) + "</p>" +
                "<textarea cols=\"100\" rows=\"4\">" + HTMLFriendly(Text) + "</textarea><br />" +
                "<a href=\"#\">" + Language.GetString("ActivityHighlight2") + "</a><br />";
        }

        /// <summary>
        /// The highlight answer is saved as a string with one '1' or '0' per character. Example:
        /// highlighting "is" in "It is" gives "00011".
        /// </summary>
        public override void Save(XmlTextWriter xmlwr)
        {
            base.Save(xmlwr);
            this.WriteElement(xmlwr, "Question", question);
            this.WriteElement(xmlwr, "Text", Text);
            string chars = "";
            for (int i = 0; i < Answer.Length; i++)
                chars += Answer[i] ? "1" : "0";
            this.WriteElement(xmlwr, "Highlight", chars);
            xmlwr.WriteEndElement();
        }

        /// <summary>
        /// Reads the elements in the order Save writes them. Any character other than '1' loads as
        /// not highlighted.
        /// </summary>
        public override void Load_(XmlTextReader xmlr)
        {
            xmlr.ReadToFollowing("Question");
            question = xmlr.ReadString();

            xmlr.ReadToFollowing("Text");
            Text = xmlr.ReadString();

            xmlr.ReadToFollowing("Highlight");
            string chars = xmlr.ReadString();
            Answer = new bool[chars.Length];
            for (int i = 0; i < chars.Length; i++)
                if (chars[i] == '1')
                    Answer[i] = true;
        }

        /// <summary>
        /// Fires when the selection in the Text box is changed.
        /// </summary>
        public void txtAnswer_SelectionChanged(object sender, EventArgs e)
        {
            if (!disableHighlight)
            {
                if (txtAnswer.SelectionLength > 0)
                {
                    for (int i = txtAnswer.SelectionStart; i < txtAnswer.SelectionStart + txtAnswer.SelectionLength; i++)
                        highlights[i] = true;

                    txtAnswer.SelectionBackColor = Color.LightGreen;

                    // The caret is moved to the end of the selection and the selection is
                    // collapsed. The green colour then stays visible, and the next selection
                    // starts fresh.
                    int carrotPos = txtAnswer.SelectionStart + txtAnswer.SelectionLength;
                    txtAnswer.DeselectAll();
                    txtAnswer.Select(carrotPos, 0);

                    Evaluate();
                }
            }
        }

        /// <summary>
        /// Checks the highlights.
        /// </summary>
        private void Evaluate()
        {
            attempted = true;
            correct = true;

            // This shouldn't ever be null - but just in case...
            if (Answer != null)
            {
                if (Answer.Length > 0)
                {
                    for (int i = 0; i < Answer.Length; i++)
                        if (Text[i] != ' ')
                            if (highlights[i] != Answer[i])
                                correct = false;
                }
            }

            FireEvaluatedEvent();
        }

        /// <summary>
        /// Reflows the label, text box and reset link. Height is set only when it differs, so the
        /// Resize this raises stops here.
        /// </summary>
        private void WorksheetResize(object sender, EventArgs e)
        {
            if (lblQuestion == null) return;
            lblQuestion.MaximumSize = new Size(Width - lblQuestion.Left, 9999);

            int bottom = lblQuestion.Bottom + spacing;

            txtAnswer.Top = bottom;
            txtAnswer.Width = Width - txtAnswer.Left * 2;

            bottom = txtAnswer.Bottom;

            lnkReset.Top = bottom;

            bottom += lnkReset.Height + spacing;

            if (Height != bottom + spacing)
                Height = bottom + spacing;
        }

        /// <summary>
        /// Clears the highlights first. Each character is selected and then handled as a selection,
        /// which highlights it and runs Evaluate (Mono raises SelectionChanged before Select sets
        /// the length). Spaces are skipped to match Evaluate.
        /// </summary>
        public override void Solve()
        {
            Reset();

            for (int i = 0; i < Answer.Length; i++)
            {
                if (Answer[i])
                    if (txtAnswer.Text[i] != ' ')
                    {
                        txtAnswer.Select(i, 1);
                        txtAnswer_SelectionChanged(txtAnswer, EventArgs.Empty);
                    }
            }
        }
    }
}
