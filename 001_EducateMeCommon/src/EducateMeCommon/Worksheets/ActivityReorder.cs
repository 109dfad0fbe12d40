using System;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Drawing;
using System.Collections.Generic;

namespace EducateMeCommon.Worksheets
{
    /// <summary>
    /// Activity where a list of items is given which need to be placed in the correct order.
    /// </summary>
    public class ActivityReorder : WorksheetActivity
    {
        const char arrowUp = '⇧';
        const char arrowDown = '⇩';
        const char XParrowUp = '↑';
        const char XParrowDown = '↓';
        /// <summary>
        /// The vertical amount of pixels between elements of the activity and other elements adjacent to the activity
        /// </summary>
        const int spacing = 5;
        protected Label lblQuestion;
        
        private bool easy;          
        /// <summary>
        /// If true, will show colors indicating for each of the items if they are sorted correctly or not.
        /// </summary>
        public bool EasyMode
        {
            get
            {
                return easy;
            }
            set
            {
                easy = value;
            }
        }
        
        string[] items;
        /// <summary>
        /// The correct order of items
        /// </summary>
        public string[] Answer
        {
            get
            {
                return items;
            }
            set
            {
                items = value;
            }
        }
        protected List<Label> lblAnswers = new List<Label>();
        protected List<Label> lblUpArrows = new List<Label>();
        protected List<Label> lblDownArrows = new List<Label>();
        
        
        
        /// <summary>
        /// Creates an empty activity
        /// </summary>
        public ActivityReorder()
        {
            this.Resize += WorksheetResize;
        }

        /// <summary>
        /// Loads an activity from the Xml stream
        /// </summary>
        /// <param name="xmlr">open at the tag &lt;Activity></param>
        public ActivityReorder(XmlTextReader xmlr)
        {
            this.Load_(xmlr);
            this.Resize += WorksheetResize;
        }

        /// <summary>
        /// Creates a new instance of the activity
        /// </summary>
        /// <param name="question_text">the question</param>
        /// <param name="labels_in_order">The correct order of items</param>
        /// <param name="easymode">If true, will show colors indicating for each of the items if they are sorted correctly or not.</param>
        public ActivityReorder(string question_text, string[] labels_in_order, bool easymode)
        {
            this.question = question_text;
            this.items = labels_in_order;
            this.easy = easymode;
            this.Resize += WorksheetResize;
        }

        /// <summary>
        /// Makes sure everything is freed from memory
        /// </summary>
        ~ActivityReorder()
        {
            // The child labels are disposed and the lists are emptied when this object is
            // finalised.
            foreach (Label label in lblAnswers)
            {
                label.Dispose();
            }
            foreach (Label label in lblUpArrows)
            {
                label.Dispose();
            }
            foreach (Label label in lblDownArrows)
            {
                label.Dispose();
            }
            if (lblQuestion != null && !lblQuestion.IsDisposed)
            {
                lblQuestion.Dispose();
            }
            lblAnswers.Clear();
            lblUpArrows.Clear();
            lblDownArrows.Clear();
        }

        /// <summary>
        /// Handles the event of either an up or down arrow being clicked
        /// </summary>
        private void arrow_clicked(object sender, EventArgs e)
        {
            // The arrow's direction is read from its glyph, so both the normal and the XP arrow
            // characters must be recognised. A label with any other first character is treated as
            // a down arrow.
            Label arrow = (Label)sender;
            //whether the up arrow or the down arrow was clicked
            if (arrow.Text[0] == arrowUp || arrow.Text[0] == XParrowUp)//the manipulations for Windows XP cased the arrows to get converted into those characters: '↑','↓'
            {
                // Up arrows are added to lblUpArrows in the same order as their rows in
                // lblAnswers, so the arrow's index is the row it belongs to. The first row's up
                // arrow is hidden and never gets this handler, so index is at least 1 here and
                // index - 1 is a valid row.
                int index = lblUpArrows.IndexOf(arrow);
                if (index > -1)
                {
                    // swap values
                    string tmp = lblAnswers[index].Text;
                    lblAnswers[index].Text = lblAnswers[index - 1].Text;
                    lblAnswers[index - 1].Text = tmp;
                }
            }
            else//down arrow
            {
                // The last row's down arrow is hidden and never gets this handler, so index + 1
                // stays inside lblAnswers.
                int index = lblDownArrows.IndexOf(arrow);
                if (index > -1)
                {
                    // swap values
                    string tmp = lblAnswers[index].Text;
                    lblAnswers[index].Text = lblAnswers[index + 1].Text;
                    lblAnswers[index + 1].Text = tmp;
                }
            }
            Evaluate();
        }


        #region visual stuff
        /// <summary>
        /// Handles the event of the user moving the mouse over that arrow
        /// </summary>
        private void arrow_mouseover(object sender, EventArgs e)
        {
            Label l = (Label)sender;
            l.ForeColor = Color.Blue;
        }

        /// <summary>
        /// Handles the event of the user moving the mouse off of that arrow
        /// </summary>
        private void arrow_mouseleave(object sender, EventArgs e)
        {
            Label l = (Label)sender;
            l.ForeColor = Color.Black;
        }
        #endregion

        /// <summary>
        /// Determines if the activity has been attempted and if so, if it has been solved
        /// </summary>
        private void Evaluate()
        {
            // Any evaluation counts as an attempt. correct is recomputed from scratch, so a
            // previously solved state is cleared as soon as one row is out of place.
            attempted = true;
            correct = true;
            for (int i = 0; i < this.Answer.Length; i++)
            {
                //if easy mode is turned on, mark those that are in the right position as green, those that are not as black
                if (easy)
                {
                    Color c = Color.Black;
                    // A row is correct only when its text equals the answer at the same position,
                    // so two items with identical text count as correct in either order.
                    if (lblAnswers[i].Text == Answer[i])
                    {
                        c = Color.Green;
                    }
                    lblAnswers[i].ForeColor = c;
                }
                if (lblAnswers[i].Text != Answer[i])
                {
                    correct = false;
                }
            }
            // Listeners are notified after every move and after Solve, not only when the activity
            // becomes correct.
            FireEvaluatedEvent();
        }
        /// <summary>
        /// Scrambles the items so none are in the correct position
        /// </summary>
        private void Scramble()
        {
            // When one text fills more than half of the rows no order moves them all, so there is
            // nothing to do.
            bool done = !CanScramble(Answer);
            // Repeats whole passes until one pass finds no item sitting at its correct position.
            // With zero or one label there is nothing to shuffle, so the loop does not run.
            while (!done && lblAnswers.Count > 1)
            {
                done = true;
                for (int i = 0; i < this.Answer.Length; i++)
                {
                    if (lblAnswers[i].Text == Answer[i])
                    {
                        //not done because i is incorrectly placed
                        done = false;
                        //find where to switch lblAnswers[i] with
                        int num = Random2.GetNext(0, lblAnswers.Count - 1);
                        if (num != i)
                        {
                            //perform the switch
                            string tmp = lblAnswers[i].Text;
                            lblAnswers[i].Text = lblAnswers[num].Text;
                            lblAnswers[num].Text = tmp;
                        }
                    }
                }
            }
        }

        #region builders/renderers
        /// <summary>
        /// Initializes the worksheet, showing the some input fields
        /// </summary>
        public override void BuildForm()
        {
            // lblQuestion doubles as the "already built" flag, so BuildForm can run only once per
            // instance.
            if (lblQuestion == null)
            {
                #region question
                lblQuestion = new Label();
                lblQuestion.Text = this.question + "\r\n\r\n" + Language.GetString("reorder");
                lblQuestion.Location = new Point(10, 10);
                lblQuestion.AutoSize = true;
                lblQuestion.UseMnemonic = false;
                this.Controls.Add(lblQuestion);
                #endregion
                #region answers
                // Rows are stacked below the question. Each row advances by its answer label's
                // height plus spacing, and the arrows are taller than the text.
                int bottom = lblQuestion.Bottom + spacing;
                foreach (string item in this.Answer)
                {
                    Label l = new Label();
                    Label l_up = new Label();
                    Label l_down = new Label();
                    l.AutoSize = true;
                    l.Text = item;
                    l_up.AutoSize = false;
                    l_down.AutoSize = false;
                    l_up.Size = new Size(21, 23);
                    l_up.Font = new Font("Arial", 20, FontStyle.Bold);
                    l.Font = new Font(this.Font.FontFamily, 12, FontStyle.Regular);
                    l_down.Size = l_up.Size;
                    l_down.Font = l_up.Font;
                    // On XP and earlier the smaller arrow characters with a 16pt font and a
                    // 25-pixel height are used instead.
                    if (WindowsFunctions.GetOSVersion() <= OS.WinXP)
                    {
                        //XP can't handle this well what so ever
                        l_up.Text = XParrowUp.ToString();
                        l_down.Text = XParrowDown.ToString();
                        l_up.Font = new Font("Arial", 16, FontStyle.Regular);
                        l_up.Size = new Size(21, 25);
                        l_down.Font = l_up.Font;
                        l_down.Size = l_up.Size;
                    }
                    else
                    {
                        l_up.Text = arrowUp.ToString();
                        l_down.Text = arrowDown.ToString();
                    }
                    // The answer text sits spacing pixels lower than its arrows, which roughly
                    // centres it against the taller arrow labels.
                    l.Top = bottom + spacing;
                    l_up.Top = bottom;
                    l_down.Top = bottom;
                    // This leaves room for both arrows plus margins. With 21-pixel arrows: 10 + 21
                    // * 2 + 10 = 62.
                    l.Left = 10 + (l_up.Width * 2) + 10;
                    l_up.Left = 10;
                    l_down.Left = l_up.Right;

                    bottom = bottom + l.Height + spacing;

                    lblAnswers.Add(l);
                    lblUpArrows.Add(l_up);
                    lblDownArrows.Add(l_down);
                    this.Controls.Add(l);
                    this.Controls.Add(l_up);
                    this.Controls.Add(l_down);
                    //remove the up button from the first item and down button from the last item
                    if (lblAnswers.Count == 1)
                    {
                        l_up.Visible = false;
                    }
                    else
                    {
                        l_up.Click += arrow_clicked;
                    }
                    if (lblAnswers.Count == Answer.Length)
                    {
                        l_down.Visible = false;
                    }
                    else
                    {
                        l_down.Click += arrow_clicked;
                    }
                    l_up.MouseEnter += arrow_mouseover;
                    l_up.MouseLeave += arrow_mouseleave;
                    l_down.MouseEnter += arrow_mouseover;
                    l_down.MouseLeave += arrow_mouseleave;
                }
                #endregion

                // Scrambling must run after all labels exist, because it swaps texts between any
                // rows.
                Scramble();
            }
            else
            {
                throw new ApplicationException("The activity has already been built");
            }
        }

        /// <summary>
        /// Creates a preview of the activity in a simple HTML form
        /// </summary>
        public override string GetHTMLPreview()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<p>" + this.question + "<br /><br />" + Language.GetString("reorder") + "</p>");
            sb.Append("<table>");
            for (int i = 0; i < this.Answer.Length; i++)
            {
                // The preview lists the items in the correct order. It mirrors the form by
                // omitting the up arrow on the first row and the down arrow on the last, and it
                // always uses the simpler arrow characters.
                sb.Append("<tr><td>" + (i == 0 ? "&nbsp;" : XParrowUp.ToString()) +
                    "</td><td>" + (i == this.Answer.Length - 1 ? "&nbsp;" : XParrowDown.ToString()) +
                    "</td><td> &nbsp; " + HTMLFriendly(this.Answer[i]) + "</td></tr>");
            }
            return sb.ToString() + "</table>";
        }
        #endregion

        #region xmlable methods
        /// <summary>
        /// Placed as a child tag of Worksheet
        /// </summary>
        public override void Save(XmlTextWriter xmlwr)
        {
            base.Save(xmlwr);// &lt;Activity>
            WriteAttribute(xmlwr, "EasyMode", this.easy.ToString());
            // Question -------------------------------------------
            xmlwr.WriteStartElement("Question");
            xmlwr.WriteString(this.question);
            xmlwr.WriteEndElement();
            //- the items -------------------------------------------
            for (int i = 0; i < this.Answer.Length; i++)
            {
                // Items are written in the correct order, and Load_ relies on that order to
                // rebuild Answer.
                xmlwr.WriteStartElement("Item");
                xmlwr.WriteString(this.Answer[i]);
                xmlwr.WriteEndElement();
            }
            xmlwr.WriteEndElement();//</Activity>
        }

        /// <summary>
        /// Reads an activity from an Xml section
        /// </summary>
        /// <param name="xmlr">The reader will be located at the element 
        /// &lt;Activity></param>
        public override void Load_(XmlTextReader xmlr)
        {
            // The reader is positioned on the Activity element, so the attribute is read before
            // moving on. bool.Parse expects the text written by Save.
            this.easy = bool.Parse(xmlr.GetAttribute("EasyMode"));
            xmlr.ReadToFollowing("Question");
            this.question = xmlr.ReadString();
            List<string> items = new List<string>();
            // Every Item that is a sibling of Question is collected in document order, and that
            // order becomes the correct answer.
            while (xmlr.ReadToNextSibling("Item"))
            {
                items.Add(xmlr.ReadString());
            }
            this.items = items.ToArray();
        }
        #endregion
        #region miscelaneous
        /// <summary>
        /// Handles the form resize event.
        /// Handles the resizing of the windows form.
        /// </summary>
        void WorksheetResize(object sender, EventArgs e)
        {
            if (lblQuestion == null) return;
            // Limiting the width makes the question label wrap to the activity's width. 9999
            // leaves its height effectively unbounded.
            lblQuestion.MaximumSize = new Size(this.Width - lblQuestion.Left, 9999);
            int bottom = lblQuestion.Bottom + spacing;
            for (int i = 0; i < lblAnswers.Count; i++)
            {
                // This uses the same row layout as BuildForm, so rows are restacked after the
                // question's height changes through wrapping.
                lblAnswers[i].Top = bottom + spacing;
                lblUpArrows[i].Top = bottom;
                lblDownArrows[i].Top = bottom;
                bottom = bottom + lblAnswers[i].Height + spacing;
            }
            if (lblAnswers.Count > 0)
            {
                // The final height is based on the last answer label's actual bottom rather than
                // on the running total.
                bottom = lblAnswers[lblAnswers.Count - 1].Bottom;
            }
            // Setting Height raises Resize again. Assigning only when the value differs lets the
            // nested call end without changing anything.
            if (this.Height != bottom + spacing)
            {
                this.Height = bottom + spacing;
            }
        }

        /// <summary>
        /// When requested, instantly and correctly solves the activity
        /// </summary>
        public override void Solve()
        {
            // Writing the correct text into every row, then evaluating, marks the activity as
            // correct and notifies listeners as a manual solution would.
            for (int i = 0; i < lblAnswers.Count; i++)
            {
                lblAnswers[i].Text = Answer[i];
            }
            Evaluate();
        }
        #endregion
    }
}
