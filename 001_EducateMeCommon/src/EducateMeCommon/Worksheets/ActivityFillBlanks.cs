using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Windows.Forms;
using System.Drawing;

namespace EducateMeCommon.Worksheets
{
    // Fill in the blanks activity

    /// <summary>
    /// Fill in the blanks activity
    /// </summary>
    public class ActivityFillBlanks : WorksheetActivity
    {
        #region Variable Declaration
        /// <summary>
        /// Distance between elements
        /// </summary>
        private const int spacing = 5;

        /// <summary>
        /// The question
        /// </summary>
        protected Label lblQuestion;

        /// <summary>
        /// Text parts
        /// </summary>
        protected Control[] Parts;

        /// <summary>
        /// The parts of text
        /// </summary>
        public string[] TextParts { get; set; }

        /// <summary>
        /// If true, will present some hints to the user.
        /// </summary>
        public bool EasyMode { get; set; }

        #endregion

        #region Constructing / Destructing

        public ActivityFillBlanks()
        {
            Resize += new EventHandler(WorksheetResize);
        }

        /// <summary>
        /// Creates the activity from a question and its text parts
        /// </summary>
        /// <param name="quest"></param>
        /// <param name="text"></param>
        /// <param name="easy"></param>
        public ActivityFillBlanks(string quest, string[] text, bool easy)
        {
            this.EasyMode = easy;
            this.question = quest;
            this.TextParts = text;
            Resize += new EventHandler(WorksheetResize);
        }

        /// <summary>
        /// Reads from XML
        /// </summary>
        /// <param name="xmlr"></param>
        public ActivityFillBlanks(XmlTextReader xmlr)
        {
            this.Load_(xmlr);
            Resize += new EventHandler(WorksheetResize);
        }
        #endregion

        /// <summary>
        /// Initializes the interface for this activity
        /// </summary>
        public override void BuildForm()
        {
            if (this.lblQuestion == null) // Only add the controls once
            {
                this.lblQuestion = new Label();
                this.lblQuestion.Text = this.question;
                this.lblQuestion.Location = new Point(10, 10);
                this.lblQuestion.AutoSize = true;
                this.lblQuestion.UseMnemonic = false;
                this.Controls.Add(lblQuestion);

                List<Control> tmpParts = new List<Control>();
                for (int i = 0; i < this.TextParts.Length; i++)
                {
                    // Even entries are fixed text and odd entries are the answers for the blanks,
                    // so the list alternates text, blank, text.
                    if (i % 2 == 0)
                    {
                        Label text = new Label();
                        text.Text = this.TextParts[i].Trim();
                        text.AutoSize = true;
                        this.Controls.Add((Control)text);
                        tmpParts.Add(text);
                    }
                    else
                    {
                        TextBox blank = new TextBox();
                        // The box width scales with the answer length at about 10 pixels per
                        // character, which shows the expected length.
                        blank.Width = 5 + 10 * TextParts[i].Length;
                        this.Controls.Add(blank);
                        tmpParts.Add(blank);
                        blank.TextChanged += new EventHandler(textChanged);
                    }
                }
                this.Parts = tmpParts.ToArray();
                
                WorksheetResize(null, null);
            }
            else
            {
                throw new ApplicationException("The activity has already been built");
            }
        }
        /// <summary>
        /// Creates an HTML preview of the activity
        /// </summary>
        /// <returns></returns>
        public override string GetHTMLPreview()
        {
            // Build the worksheet part
            string qpart = "<p>" + HTMLFriendly(this.question) + "</p><p>";
            for (int i = 0; i < this.TextParts.Length; i++)
            {
                if (i % 2 == 0)
                {
                    qpart += HTMLFriendly(this.TextParts[i]);
                }
                else
                {
                    // Quotes are swapped for apostrophes so the answer cannot end the value
                    // attribute early.
                    qpart += "<input type=\"text\" size=\"" + this.TextParts[i].Length + "\" value=\"" + HTMLFriendly(this.TextParts[i]).Replace("\"", "'") + "\"></input>";
                }
            }

            return qpart + "</p>";
        }

        /// <summary>
        /// Save this activity in xml format
        /// </summary>
        /// <param name="xmlwr"></param>
        public override void Save(XmlTextWriter xmlwr)
        {
            base.Save(xmlwr);
            WriteAttribute(xmlwr, "Easy", this.EasyMode.ToString());
            // The part count is saved so loading knows how many Text elements to read in order
            // after the Question element.
            WriteAttribute(xmlwr, "Parts", this.TextParts.Length.ToString());

            WriteElement(xmlwr, "Question", this.question);
            for (int i = 0; i < this.TextParts.Length; i++)
            {
                WriteElement(xmlwr, "Text", this.TextParts[i]);
            }
            
            xmlwr.WriteEndElement();
        }

        public override void Load_(XmlTextReader xmlr)
        {
            this.EasyMode = Boolean.Parse(xmlr.GetAttribute("Easy"));
            int parts = int.Parse(xmlr.GetAttribute("Parts"));
            this.TextParts = new string[parts];

            xmlr.ReadToFollowing("Question");
            this.question = xmlr.ReadString();

            for (int i = 0; i < parts; i++)
            {
                xmlr.ReadToFollowing("Text");
                this.TextParts[i] = xmlr.ReadString();
            }
        }
        
        /// <summary>
        /// Enter the correct answers
        /// </summary>
        public override void Solve()
        {
            for (int i = 0; i < this.TextParts.Length; i++)
            {
                if (i % 2 != 0)
                {
                    // Filling each blank fires TextChanged, so the activity is marked after each
                    // one.
                    Parts[i].Text = this.TextParts[i].Trim();
                }
            }
        }

        // Rebuilds the activity with new content and fills in the answers
        public void Previewer(string q, string[] txt, bool easy)
        {
            this.EasyMode = easy;
            this.question = q;
            this.TextParts = txt;

            // The old controls are removed and lblQuestion cleared so that BuildForm accepts a
            // rebuild instead of throwing.
            if (this.lblQuestion != null)
            {
                // Destroy the question and anything surrounding it
                foreach (Control c in Parts)
                {
                    this.Controls.Remove(c);
                    c.Dispose();
                }
                this.Controls.Remove(this.lblQuestion);
                this.lblQuestion.Dispose();
                this.lblQuestion = null;
            }
            this.BuildForm();
            this.Solve();
        }

        #region Interface
        private void WorksheetResize(object sender, EventArgs e)
        {
            // The resize event can arrive before BuildForm creates the controls.
            if (this.lblQuestion != null)
            {
                lblQuestion.MaximumSize = new Size(this.Width - lblQuestion.Left, 9999);
                int yPos = lblQuestion.Bottom + 5 + 5 + 5;

                int xpos = spacing;
                int height = 0;
                foreach (Control c in Parts)
                {
                    if (c.Height > height)
                    {
                        height = c.Height;
                    }
                }
                // Every row uses the tallest control's height plus two pixels so rows of mixed
                // labels and boxes line up.
                height += 2;

                for (int i = 0; i < Parts.Length; i++)
                {
                    // Will it fit?
                    int nwxpos = xpos + spacing + Parts[i].Width;
                    // A part that would pass the right margin starts a new row; a part wider than
                    // the activity still goes on its own row.
                    if (nwxpos > this.Width - spacing * 1)
                    {
                        // Start a new row
                        xpos = spacing;
                        yPos += height;
                    }

                    // Add to the row
                    Parts[i].Location = new Point(xpos + 5, yPos + ((Parts[i] is Label) ? 4 : 0));
                    xpos += Parts[i].Width;
                }
                yPos += height;

                // Resize
                if (this.Height != yPos + 5)
                {
                    this.Height = yPos + 5;
                }
            }
        }
        
        /// <summary>
        /// An event handler for when the user enters/changes a blank
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void textChanged(object sender, EventArgs e)
        {
            // Calling Evaluate() so, that events may ONLY be fired from a single routine
            // This is really nice from a future maintenance viewpoint
            Evaluate();
        }

        #endregion

        /// <summary>
        /// Performs the actual marking
        /// </summary>
        private void Evaluate()
        {
            this.attempted = true;
            this.correct = true;

            // Proceed to mark everything
            for (int i = 0; i < this.Parts.Length; i++)
            {
                if (i % 2 != 0)
                {
                    // The comparison ignores case and surrounding spaces.
                    if (this.Parts[i].Text.ToLower().Trim() != this.TextParts[i].ToLower().Trim())
                    {
                        this.correct = false;

                        // If easy mode is on, we'll color in the boxes
                        if (this.EasyMode)
                        {
                            // If the user has typed a fragment of the answer, color it black
                            if (this.TextParts[i].ToLower().Trim().StartsWith(this.Parts[i].Text.ToLower().Trim()))
                            {
                                this.Parts[i].ForeColor = Color.Black;
                            }
                            else
                            {
                                this.Parts[i].ForeColor = Color.Red;
                            }
                        }
                    }
                    else if (this.EasyMode)
                    {
                        this.Parts[i].ForeColor = Color.Green;
                    }
                }
            }

            this.FireEvaluatedEvent();
        }
    }
}
