using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Drawing;

using MemoryGuardian;

namespace EducateMeCommon.Worksheets
{
    /// <summary>
    /// An "activity" which involves the student listing several things.
    /// </summary>
    public class ActivityList : WorksheetActivity
    {
        /// <summary>
        /// The "correct" answer, for checking purposes.
        /// </summary>
        public string[] CorrectAnswer { get; set; }

        /// <summary>
        /// Easy mode colors the answer text depending on how it matches the word list.
        /// </summary>
        public bool EasyMode { get; set; }

        /// <summary>
        /// An image to be displayed with the question.
        /// </summary>
        public Image Image { get; set; }

        /// <summary>
        /// Vertical gap in pixels between stacked controls, shared by layout and resize.
        /// </summary>
        private const int spacing = 5;

        protected Label lblQuestion;
        protected TextBox txtAnswer;
        protected PictureBox picBox;

        /// <summary>
        /// Create a "listing" activity with the given question and answers in "correct order"
        /// </summary>
        /// <param name="questionText">The question to ask.</param>
        /// <param name="answerlist">The "correct" answer: a set of words, each on a line of a text box.</param>
        /// <param name="easy">Whether easy mode is enabled.</param>
        public ActivityList(string questionText, string[] answerlist, bool easy)
        {
            question = questionText;
            CorrectAnswer = answerlist;
            EasyMode = easy;

            Resize += WorksheetResize;
        }

        /// <summary>
        /// Create a blank activity. Used for deserializing/loading.
        /// </summary>
        public ActivityList()
        {
            Resize += WorksheetResize;
        }

        /// <summary>
        /// Create an activity from a serialized XML file.
        /// </summary>
        /// <param name="xmlr">The XML Reader to deserialize the object from.</param>
        public ActivityList(XmlTextReader xmlr)
        {
            Load_(xmlr);

            Resize += WorksheetResize;
        }

        /// <summary>
        /// The label shows the question, a blank line, then the localized instruction. The HTML
        /// preview reuses it so both show the same text.
        /// </summary>
        private string entireQuestion()
        {
            return question + "\r\n\r\n" + Language.GetString("ActivityList") + "\r\n";
        }

        /// <summary>
        /// Builds the controls only once; a second call throws rather than adding duplicate
        /// controls.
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

                // With an image, the picture takes the label's spot and the label moves below it,
                // so the answer box is placed under both.
                if (Image != null)
                {
                    picBox = new PictureBox();
                    picBox.BackColor = BackColor;
                    picBox.Location = lblQuestion.Location;
                    picBox.Size  = Image.Size;
                    picBox.Image = Image;

                    lblQuestion.Top = picBox.Bottom + spacing;

                    Controls.Add(picBox);
                }

                // The answer box starts just under the label's bottom, which already allows for
                // the image.
                int baseHeight = lblQuestion.Bottom;

                txtAnswer = new TextBox();
                txtAnswer.Location = new Point(20, baseHeight + spacing);
                txtAnswer.Size = new Size(Width - 40, 80);
                txtAnswer.Multiline = true;
                txtAnswer.TextChanged += textChanged;
                txtAnswer.ScrollBars = ScrollBars.Vertical;

                Controls.Add(txtAnswer);

                // The activity's height shrinks to fit the answer box plus one gap.
                Height = txtAnswer.Bottom + spacing;
            }
            else
            {
                throw new ApplicationException("The activity has already been built");
            }
        }

        /// <summary>
        /// The preview fills the text area with the correct answers, one per line. A null answer
        /// list gives an empty box.
        /// </summary>
        public override string GetHTMLPreview()
        {
            var sb = "";
            if (CorrectAnswer != null)
                foreach (var s in CorrectAnswer)
                    sb += HTMLFriendly(s) + "\r\n";
            return "<p>" + HTMLFriendly(entireQuestion()) + "</p><br /><textarea cols=\"100\" rows=\"8\">" + sb + "</textarea>";
        }

        /// <summary>
        /// Attribute order is fixed: ListCount, EasyMode, HasImage. Then come the question, one
        /// Item per answer and an optional image. Load_ reads them back in this order.
        /// </summary>
        public override void Save(XmlTextWriter xmlwr)
        {
            base.Save(xmlwr);

            // ListCount tells Load_ how many Item elements to read.
            this.WriteAttribute(xmlwr, "ListCount", CorrectAnswer.Length.ToString());
            this.WriteAttribute(xmlwr, "EasyMode", EasyMode.ToString());
            this.WriteAttribute(xmlwr, "HasImage", Image != null ? true.ToString() : false.ToString());

            this.WriteElement(xmlwr, "Question", question);

            foreach (string list in CorrectAnswer)
            {
                this.WriteElement(xmlwr, "Item", list);
            }

            if (Image != null)
                WriteImage(xmlwr, Image);

            xmlwr.WriteEndElement();
        }

        /// <summary>
        /// Reads in the order Save writes. ListCount and EasyMode must exist and parse, or this
        /// throws.
        /// </summary>
        public override void Load_(XmlTextReader xmlr)
        {
            int count = int.Parse(xmlr.GetAttribute("ListCount"));
            EasyMode = bool.Parse(xmlr.GetAttribute("EasyMode"));

            // If HasImage is missing or won't parse, it is treated as false and no image is read.
            bool hasImage = false;
            try
            {
                hasImage = bool.Parse(xmlr.GetAttribute("HasImage"));
            }
            catch
            {
            }

            xmlr.ReadToFollowing("Question");
            question = xmlr.ReadString();

            CorrectAnswer = new string[count];
            for (int i = 0; i < count; i++)
            {
                // Read moves onto the next Item node so ReadString returns its text. The loop
                // relies on the Items following Question directly.
                xmlr.Read();
                CorrectAnswer[i] = xmlr.ReadString();
            }

            if (hasImage)
            {
                xmlr.ReadToFollowing("Image");
                Image = ReadImage(xmlr);
            }
        }

        /// <summary>
        /// Reflows the label and answer box to the new width. Before BuildForm has made them there
        /// is nothing to reflow.
        /// </summary>
        private void WorksheetResize(object sender, EventArgs e)
        {
            if (lblQuestion == null) return;
            lblQuestion.MaximumSize = new Size(Width - lblQuestion.Left, 9999);

            int bottom = lblQuestion.Bottom + spacing;

            txtAnswer.Location = new Point(20, lblQuestion.Bottom + spacing);
            txtAnswer.Size = new Size(Width - 40, txtAnswer.Height);

            bottom = txtAnswer.Bottom + spacing;

            // Setting Height raises Resize again. Changing it only when it differs stops the
            // handler from calling itself over and over.
            if (Height != bottom + spacing)
                Height = bottom + spacing;
        }

        /// <summary>
        /// Any edit counts as an attempt. The answer is correct only when the typed lines and the
        /// answers match one to one.
        /// </summary>
        private void textChanged(object sender, EventArgs e)
        {
            correct = false;
            attempted = true;

            if (CorrectAnswer != null)
            {
                // Get all the lines the user typed in
                var theyDo = new List<string>();
                var theyShouldDo = new List<string>();
                theyShouldDo.AddRange(CorrectAnswer);

                string[] lines = txtAnswer.Lines;
                for (int i = 0; i < lines.Length; i++)
                {
                    // Empty lines and lines that are a single space are ignored, so blank lines
                    // between answers don't count as wrong.
                    if (lines[i].Length > 0 && lines[i] != " ")
                        theyDo.Add(lines[i].ToLower());
                }

                // Cancel out identical answers
                bool loopAgain = true;
                // The typed lines and the answers are matched as multisets, ignoring case and
                // order. Each match removes one entry from both lists. The scan then starts over,
                // because RemoveAt shifts the indices. Example: typed "cat, Cat" against answers
                // "cat, dog" leaves one "cat" and one "dog", so the answer is not correct.
                while (loopAgain)
                {
                    loopAgain = false;
                    for (int i = 0; i < theyDo.Count; i++)
                    {
                        for (int o = 0; o < theyShouldDo.Count; o++)
                        {
                            if (theyDo[i] == theyShouldDo[o].ToLower())
                            {
                                loopAgain = true;

                                theyDo.RemoveAt(i);
                                theyShouldDo.RemoveAt(o);

                                break;
                            }
                        }

                        if (loopAgain)
                            break;
                    }
                }

                // Get result
                correct = theyDo.Count == 0 && theyShouldDo.Count == 0;

                // Green means correct. Black means nothing wrong so far: either nothing extra was
                // typed, or the one unmatched line is the start of a remaining answer. Red means
                // there are wrong lines.
                if (EasyMode)
                {
                    Color col = Color.Green;

                    if (!correct)
                    {
                        if (theyDo.Count == 0)
                            col = Color.Black;
                        else if (theyDo.Count == 1)
                        {
                            col = Color.Red;

                            // If they just typed 'a' but they need 'all' the highlight can be neutral
                            foreach (string s in theyShouldDo)
                                if (s.ToLower().StartsWith(theyDo[0]))
                                    col = Color.Black;
                        }
                        else
                            col = Color.Red;
                    }

                    txtAnswer.ForeColor = col;
                }

                FireEvaluatedEvent();
            }
        }

        /// <summary>
        /// Writes every answer on its own line. This raises TextChanged, which marks the activity
        /// correct.
        /// </summary>
        public override void Solve()
        {
            var sb = "";
            foreach (var s in CorrectAnswer)
                sb += s + "\r\n";

            txtAnswer.Text = sb;
        }
    }
}
