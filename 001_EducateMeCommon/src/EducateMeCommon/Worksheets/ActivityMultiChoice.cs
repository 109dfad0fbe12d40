/*
 * A multiple-choice question, optionally with an image above it. One correct index gives radio
 * buttons, and several give check boxes. correctanswers holds indices into answers; SetActivity
 * sorts it ascending in place, which is the caller's array. Each change of a button maps the
 * checked controls back to answer indices by their text and compares them element by element with
 * correctanswers, then fires the evaluated event. Save and Load_ write and read Question, one
 * Answer element per choice, a comma-separated CorrectAnswers list and, optionally, the image;
 * Load_ keeps the list in the order read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace EducateMeCommon.Worksheets
{
    public class ActivityMultiChoice : WorksheetActivity
    {
        protected Label lblQuestion;

        /// <summary>
        /// answers holds the choice texts; selectedanswers holds the indices last found checked, in
        /// control order.
        /// </summary>
        protected string[] answers;
        protected int[] correctanswers;
        protected int[] selectedanswers;
        protected List<RadioButton> radAnswers = new List<RadioButton>();
        protected List<CheckBox> chkAnswers = new List<CheckBox>();
        protected System.Drawing.Image image;
        protected PictureBox picBox;

        private const int spacing = 5;

        public ActivityMultiChoice()
        {
            this.Resize += new EventHandler(WorksheetResize);
        }
        public ActivityMultiChoice(string QuestionText, string[] Answers, int[] CorrectIndex)
        {
            SetActivity(QuestionText, Answers, CorrectIndex);
            this.Resize += new EventHandler(WorksheetResize);
        }
        public ActivityMultiChoice(XmlTextReader xmlr)
        {
            Load_(xmlr);
            this.Resize += new EventHandler(WorksheetResize);
        }
        ~ActivityMultiChoice()
        {
            try
            {
                if(picBox != null) picBox.Dispose();
                if (image != null) image.Dispose();
            }
            catch { }
        }
        public void SetActivity(string QuestionText, string[] Answers, int[] CorrectIndex)
        {
            this.question = QuestionText;
            this.answers = Answers;
            this.correctanswers = CorrectIndex;

            // Sorts correctanswers ascending by swapping adjacent pairs and stepping back one
            // pair, so the smaller value is compared with the one before it too. Comparison in
            // optionClicked relies on this order.
            for (int i = 1; i < correctanswers.Length; i++)
            {
                // For example {3,1,2}: 1 and 3 swap to {1,3,2}, the index steps back, then 2 and 3
                // swap to {1,2,3}, and the final pass finds no further swaps.
                if(correctanswers[i] < correctanswers[i-1])
                {
                    int tmp = correctanswers[i-1];
                    correctanswers[i-1] = correctanswers[i];
                    correctanswers[i] = tmp;
                    i = Math.Max(0, i - 2);
                }
            }
        }

        public string[] Answers { get { return answers; } }
        public int[] CorrectIndeces { get { return correctanswers; } }
        public System.Drawing.Image Image { get { return image; } set { image = value; } }

        public override string GetHTMLPreview()
        {
            StringBuilder temp = new StringBuilder();

            string img = "";
            if (image != null)
                img = "<div style=\"width: " + image.Width + "px; height: " + image.Height +
                    "px; background-color: #aaa; text-align: center;\"><p>Image will appear here.</p></div><br />";

            // The random name groups the inputs, and each value is the answer's index in answers.
            string type = "radio";
            if (correctanswers.Length > 1) type = "checkbox";

            temp.Append("<p>" + HTMLFriendly(question) + "</p>\n");
            int rnd = Random2.GetNext(100, 100000);
            int index = 0;
            foreach (string str in answers)
                temp.Append("<input type=\"" + type + "\" name=\"" + rnd.ToString() + "\" value=\"" + index++ + "\"/> " +
                    HTMLFriendly(str) + "<br />\n");

            return img + temp.ToString();
        }

        public override void BuildForm()
        {
            if (lblQuestion == null)
            {
                if (answers == null || correctanswers == null)
                    throw new MissingFieldException("No answer information is present, unable to build form controls");

                lblQuestion = new Label();
                lblQuestion.Text = question;
                lblQuestion.Location = new System.Drawing.Point(10, 10);
                lblQuestion.AutoSize = true;
                lblQuestion.UseMnemonic = false;
                this.Controls.Add(lblQuestion);

                // The image, when present, takes the question's old position, and the question
                // moves below it.
                if (image != null)
                {
                    picBox = new PictureBox();
                    picBox.BackColor = this.BackColor;
                    picBox.Location = lblQuestion.Location;
                    picBox.Size = image.Size;
                    picBox.Image = image;
                    lblQuestion.Top = picBox.Bottom + spacing;
                    this.Controls.Add(picBox);
                }

                int currentpos = lblQuestion.Bottom;

                // Exactly one correct index, or none, falls to the radio-button branch.
                if (correctanswers.Length > 1) //checkbox
                {
                    foreach (string answer in answers)
                    {
                        CheckBox box = new CheckBox();
                        box.Location = new System.Drawing.Point(20, currentpos + spacing);
                        box.Text = answer;
                        box.AutoSize = true;
                        currentpos = box.Bottom;
                        this.Controls.Add(box);
                        chkAnswers.Add(box);
                        box.CheckedChanged += new EventHandler(optionClicked);
                    }
                }
                else //radiobutton
                {
                    foreach (string answer in answers)
                    {
                        RadioButton button = new RadioButton();
                        button.Location = new System.Drawing.Point(20, currentpos + spacing);
                        button.Text = answer;
                        button.AutoSize = true;
                        currentpos = button.Bottom;
                        this.Controls.Add(button);
                        radAnswers.Add(button);
                        button.CheckedChanged += new EventHandler(optionClicked);
                    }
                }

                this.Height = currentpos + spacing;
            }
            else
                throw new ApplicationException("The activity has already been built");
        }

        private void optionClicked(object sender, EventArgs e)
        {
            // CheckedChanged also fires on the button being unchecked, so the whole group is
            // rescanned for the one left checked.
            if (radAnswers.Count > 0)
            {
                attempted = false; correct = false;
                foreach (RadioButton rad in radAnswers)
                {
                    if (rad.Checked)
                    {
                        attempted = true;
                        selectedanswers = new int[] { getIndex(rad.Text) };
                        break;
                    }
                }
            }
            else if (chkAnswers.Count > 0)
            {
                attempted = false; correct = false;
                List<int> indicies = new List<int>();
                // Boxes are scanned in the order of answers, so the collected indices ascend like
                // the sorted correctanswers. For example, with correct {0,2}, ticking boxes 0 and
                // 2 gives {0,2} and the answer is correct.
                foreach (CheckBox chk in chkAnswers)
                {
                    if (chk.Checked)
                    {
                        attempted = true;
                        indicies.Add(getIndex(chk.Text));
                    }
                }
                this.selectedanswers = indicies.ToArray();
            }
            // A selection is correct only when it has the same length as correctanswers and each
            // position holds the same index.
            if (selectedanswers.Length == correctanswers.Length)
            {
                correct = true;
                for (int i = 0; i < selectedanswers.Length; i++)
                    if (selectedanswers[i] != correctanswers[i]) correct = false;
            }
            FireEvaluatedEvent();
        }

        private int getIndex(string answertext)
        {
            // Returns the first answer with that text, or -1 when none matches; choices sharing a
            // text map to one index.
            return Array.IndexOf<string>(answers, answertext);
        }


        private void WorksheetResize(object sender, EventArgs e)
        {
            if (lblQuestion == null) return;
            lblQuestion.MaximumSize = new System.Drawing.Size(Width - lblQuestion.Left, 9999);
            int currentpos = lblQuestion.Bottom + spacing;
            // Buttons are restacked in the order they were added to Controls, 20 pixels in from
            // the left.
            foreach (Control c in this.Controls)
            {
                if (c is RadioButton || c is CheckBox)
                {
                    c.Location = new System.Drawing.Point(20, currentpos + spacing);
                    currentpos = c.Bottom;
                }
            }
            // Setting Height raises Resize again, and the inequality test ends that second pass.
            if (this.Height != currentpos + spacing) this.Height = currentpos + spacing;
        }

        public override void Save(System.Xml.XmlTextWriter xmlwr)
        {
            base.Save(xmlwr);
            WriteAttribute(xmlwr, "HasImage", (image != null).ToString());
            xmlwr.WriteStartElement("Question");
            xmlwr.WriteValue(this.question);
            xmlwr.WriteEndElement();
            foreach (string s in this.answers)
            {
                xmlwr.WriteStartElement("Answer");
                xmlwr.WriteValue(s);
                xmlwr.WriteEndElement();
            }
            xmlwr.WriteStartElement("CorrectAnswers");
            string str = "";
            // An empty list is saved as {0}, so the string below is never empty when its trailing
            // comma is cut; {1,3} builds "1,3," and writes "1,3".
            if (this.correctanswers.Length == 0) this.correctanswers = new int[] { 0 };
            foreach (int i in this.correctanswers)
            {
                str = str + i.ToString() + ",";
            }
            xmlwr.WriteValue(str.Substring(0, str.Length - 1));
            xmlwr.WriteEndElement();
            if(image != null) WriteImage(xmlwr, image);
            xmlwr.WriteEndElement();
        }

        public override void Load_(System.Xml.XmlTextReader xmlr)
        {
            bool hasimage = false;
            // A missing or malformed HasImage attribute leaves hasimage false.
            try { hasimage = bool.Parse(xmlr.GetAttribute("HasImage")); }
            catch { }
            xmlr.ReadToFollowing("Question");
            question = xmlr.ReadString();
            List<string> answerholder = new List<string>();
            // Each Answer element's text is collected; the first node with any other name is read
            // as the comma-separated list of correct indices, and reading stops there.
            while (xmlr.Read())
            {
                if (xmlr.LocalName == "Answer")
                    answerholder.Add(xmlr.ReadString());
                else
                {
                    string[] indexes = xmlr.ReadString().Split(',');
                    int[] correct = new int[indexes.Length];
                    for (int i = 0; i < indexes.Length; i++)
                        correct[i] = int.Parse(indexes[i]);
                    correctanswers = correct;
                    break;
                }
            }
            answers = answerholder.ToArray();
            if (hasimage)
            {
                // Steps past the correct-answer node before the image is read.
                xmlr.Read();
                image = ReadImage(xmlr);
            }
        }

        public override void Solve()
        {
            // Setting Checked raises CheckedChanged, so optionClicked records the solution and
            // fires the evaluated event.
            if (radAnswers.Count > 0)
                radAnswers[correctanswers[0]].Checked = true;
            else if (chkAnswers.Count > 0)
                for (int i = 0; i < chkAnswers.Count; i++)
                    chkAnswers[i].Checked = (Array.IndexOf<int>(this.correctanswers, i) > -1);
        }
    }
}
