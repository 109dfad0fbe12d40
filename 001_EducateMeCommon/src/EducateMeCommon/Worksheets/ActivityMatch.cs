/*
 * A matching exercise: each pair's key sits in a left column, the values are shuffled into a right
 * column, and the user links them by clicking one label on each side. Links live in the links
 * array and are drawn as lines on a bitmap shown in a PictureBox between the columns. BuildForm
 * must run once before clicking, resizing or Solve; it creates the labels and bitmap, scrambles
 * the right column and lays out. Each completed link updates links, then Evaluate sets attempted
 * and correct and fires the evaluated event, and DrawLinks repaints. Correctness compares label
 * text rather than positions, because scrambling swaps text between right labels.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Windows.Forms;
using System.Drawing;

namespace EducateMeCommon.Worksheets
{
    public class ActivityMatch : WorksheetActivity
    {
        protected Label lblQuestion;
        /// <summary>
        /// lblLeft[i] always shows pairs[i].Key, while the text of lblRight[i] is moved by
        /// Scramble, so a right index does not identify a pair.
        /// </summary>
        protected Label[] lblLeft, lblRight;
        protected PictureBox picLinks;
        protected int[] answer;

        public KeyValuePair<string, string>[] pairs
        {
            get;
            set;
        }

        private bool easymode;
        public bool EasyMode
        {
            get { return easymode; }
            set { easymode = value; }
        }

        /// <summary>
        /// link_length is the horizontal stub at each end of a drawn line; link_area is the base
        /// width of the line picture.
        /// </summary>
        const int link_length = 10;
        const int link_area = 120;
        const int spacing = 5;

        /// <summary>
        /// links[i] is the index of the right label joined to left label i, or -1 when none;
        /// selectedLeft and selectedRight hold the highlighted label on each side, -1 for none.
        /// </summary>
        int[] links;
        int selectedLeft = -1, selectedRight = -1;
        /// <summary>
        /// g draws into bit, and bit is the image of picLinks; the three are replaced together when
        /// the picture's height changes.
        /// </summary>
        Bitmap bit; Graphics g;

        public ActivityMatch()
        {
            this.Resize += new EventHandler(WorksheetResize);
        }
        public ActivityMatch(XmlTextReader xmlr)
        {
            Load_(xmlr);
            this.Resize += new EventHandler(WorksheetResize);
        }
        public ActivityMatch(string description, KeyValuePair<string, string>[] items, bool easy)
        {
            question = description;
            easymode = easy;
            pairs = items;
            this.Resize += new EventHandler(WorksheetResize);
        }

        ~ActivityMatch()
        {
            if (g != null) g.Dispose();
            if (bit != null) bit.Dispose();
            if (lblLeft != null)
            {
                foreach (Label lbl in lblLeft)
                    lbl.Dispose();
                foreach (Label lbl in lblRight)
                    lbl.Dispose();
            }
        }

        /// <summary>
        /// Needs at least one pair, because lblLeft[0] and the last left label are read to place
        /// the picture; a second call throws.
        /// </summary>
        public override void BuildForm()
        {
            if (lblQuestion == null)
            {
                int currentpos = 0;

                lblQuestion = new Label();
                lblQuestion.Text = question + "\r\n\r\n" + Language.GetString("activitymatch") + "\r\n ";
                lblQuestion.Location = new Point(link_length, link_length);
                lblQuestion.AutoSize = true;
                lblQuestion.UseMnemonic = false;
                this.Controls.Add(lblQuestion);
                currentpos = lblQuestion.Bottom + spacing;

                lblLeft = new Label[pairs.Length];
                lblRight = new Label[pairs.Length];
                int lmost = 0;

                for (int i=0; i<pairs.Length; i++)
                {
                    Label lbl1 = new Label();
                    Label lbl2 = new Label();

                    lbl1.AutoSize = true;
                    lbl2.AutoSize = true;

                    lbl1.Text = pairs[i].Key;
                    lbl2.Text = pairs[i].Value;

                    lbl1.Left = lblQuestion.Left;
                    lbl1.Top = currentpos; lbl2.Top = currentpos;
                    currentpos = lbl1.Bottom + spacing;

                    this.Controls.Add(lbl1);
                    this.Controls.Add(lbl2);

                    // The auto-computed size is frozen before AutoSize is switched off, so the
                    // width can later be stretched without the label shrinking back to its text.
                    Size size = lbl1.Size;
                    lbl1.AutoSize = false; lbl1.Size = size;
                    lbl1.TextAlign = ContentAlignment.TopRight;
                    lbl2.TextAlign = ContentAlignment.TopLeft;

                    lblLeft[i] = lbl1;
                    lblRight[i] = lbl2;
                    lbl1.Click += new EventHandler(ClickedLabel);
                    lbl2.Click += new EventHandler(ClickedLabel);
                    // lmost ends as the rightmost edge of any left label, and the line picture
                    // starts there.
                    if (lbl1.Right > lmost) lmost = lbl1.Right;
                }

                picLinks = new PictureBox();
                picLinks.Left = lmost; picLinks.Top = lblLeft[0].Top;
                // For example, 5 pairs give a picture 120 + 5 * 4 = 140 pixels wide.
                picLinks.Width = link_area + pairs.Length * 4;
                // Height spans from the first left label's top to the last one's bottom, so every
                // link end falls inside the bitmap; a resize that changes it makes a new bitmap.
                picLinks.Height = lblLeft[lblLeft.Length - 1].Bottom - picLinks.Top;
                bit = new Bitmap(picLinks.Width, picLinks.Height);
                g = Graphics.FromImage(bit); picLinks.Image = bit;
                this.Controls.Add(picLinks);

                // Right labels start at the picture's right edge. Left labels are widened to end
                // at lmost, and with TopRight alignment their text sits against the lines.
                foreach (Label lbl in lblRight) lbl.Left = picLinks.Right;
                foreach (Label lbl in lblLeft) lbl.Width = lmost - lbl.Left;

                links = new int[pairs.Length];
                for (int i = 0; i < links.Length; i++)
                    links[i] = -1;

                // Scrambling runs after every right label exists and before layout, since it only
                // swaps text between existing labels.
                Scramble();

                // Lays the rows out with their final spacing and sets this control's height.
                WorksheetResize(null, null);
            }
            else
                throw new ApplicationException("The activity has already been built");
        }

        /// <summary>
        /// The preview lists pairs in stored order, unscrambled, with an empty 132-pixel middle
        /// column in place of the lines.
        /// </summary>
        public override string GetHTMLPreview()
        {
            string preview = "<p>" + HTMLFriendly(question) + "<br /><br />" +
                HTMLFriendly(Language.GetString("activitymatch")) + "</p><table>";
            for (int i = 0; i < pairs.Length; i++)
            {
                preview += "<tr><td style='text-align: right;'>" + HTMLFriendly(pairs[i].Key) +
                    "</td><td style='width: 132px;'>&nbsp;</td><td>" + HTMLFriendly(pairs[i].Value) + "</td></tr>";
            }
            return preview + "</table><br />";
        }

        /// <summary>
        /// Attributes must be written before any child element, so Easy and Question precede the
        /// Pair elements. The empty End element is the first non-Pair node, where Load_ stops
        /// reading.
        /// </summary>
        public override void Save(System.Xml.XmlTextWriter xmlwr)
        {
            base.Save(xmlwr);
            WriteAttribute(xmlwr, "Easy", easymode.ToString());
            WriteAttribute(xmlwr, "Question", question);
            for (int i = 0; i < pairs.Length; i++)
            {
                xmlwr.WriteStartElement("Pair");
                WriteAttribute(xmlwr, "Key", pairs[i].Key);
                WriteAttribute(xmlwr, "Value", pairs[i].Value);
                xmlwr.WriteEndElement();
            }
            xmlwr.WriteStartElement("End"); xmlwr.WriteEndElement();
            xmlwr.WriteEndElement();
        }
        public override void Load_(System.Xml.XmlTextReader xmlr)
        {
            List < KeyValuePair<string, string> > pair = new List<KeyValuePair<string,string>>();
            // Easy is required here: bool.Parse throws when the attribute is absent.
            easymode = bool.Parse(xmlr.GetAttribute("Easy"));
            question = xmlr.GetAttribute("Question");

            // Collects Pair elements until the first node with any other name, normally End, and
            // leaves the reader there.
            while (xmlr.Read())
            {
                if (xmlr.Name == "Pair") 
                    pair.Add(new  KeyValuePair<string, string>(xmlr.GetAttribute("Key"), xmlr.GetAttribute("Value")));
                else
                    break;
            }
            pairs = pair.ToArray();

        }

        private void WorksheetResize(object sender, EventArgs e)
        {
            if (lblQuestion == null) return;
            // The question may wrap to the current width, so every row below it is repositioned
            // from its new bottom.
            lblQuestion.MaximumSize = new Size(Width - lblQuestion.Left, 9999);
            int currentpos = lblQuestion.Bottom + spacing;
            picLinks.Top = currentpos;

            for (int i = 0; i < lblLeft.Length; i++)
            {
                lblLeft[i].Top = currentpos; lblRight[i].Top = currentpos;
                // Rows are separated by two spacings, 10 pixels, against one in BuildForm.
                currentpos += lblLeft[i].Height + spacing + spacing;
            }

            picLinks.Height = lblLeft[lblLeft.Length - 1].Bottom - picLinks.Top;
            // A new bitmap is made only when the height changes. The old graphics is disposed
            // first and the old bitmap only after picLinks shows the new one, then lines are
            // redrawn onto the blank bitmap.
            if (bit.Height != picLinks.Height)
            {
                Bitmap old = bit;
                g.Dispose();
                bit = new Bitmap(picLinks.Width, picLinks.Height);
                g = Graphics.FromImage(bit); picLinks.Image = bit;
                old.Dispose();
                DrawLinks();
            }
            currentpos = picLinks.Bottom;
            // Setting Height raises Resize again; the inequality test lets that second pass end
            // without another change.
            if (this.Height != currentpos + spacing) this.Height = currentpos + spacing;
        }
        private void ClickedLabel(object sender, EventArgs e)
        {
            Label lbl = (Label)sender;
            // A click on one side moves that side's yellow highlight, and the link is made once
            // both sides have a selection, in either order.
            int index = Array.IndexOf<Label>(lblLeft, lbl);
            if (index > -1)
            {
                if (selectedLeft != -1) lblLeft[selectedLeft].BackColor = this.BackColor;
                lblLeft[index].BackColor = Color.Yellow;
                selectedLeft = index;
            }
            else
            {
                index = Array.IndexOf<Label>(lblRight, lbl);
                if (index > -1)
                {
                    if (selectedRight != -1) lblRight[selectedRight].BackColor = this.BackColor;
                    lblRight[index].BackColor = Color.Yellow;
                    selectedRight = index;
                }
            }

            if (selectedLeft > -1 && selectedRight > -1)
            {
                // In easy mode, the right label this left label was linked to loses its red or
                // green colour.
                if (links[selectedLeft] > -1 && easymode) lblRight[links[selectedLeft]].ForeColor = Color.Black;
                links[selectedLeft] = selectedRight;

                lblLeft[selectedLeft].BackColor = this.BackColor;
                lblRight[selectedRight].BackColor = this.BackColor;

                // Any other left label already linked to the chosen right label is unlinked, so
                // each right label joins at most one left. For example, links {2,-1,-1} with left
                // 1 and right 2 selected becomes {-1,2,-1}.
                for (int i = 0; i < links.Length; i++)
                {
                    if (i != selectedLeft)
                    {
                        if (links[i] == selectedRight)
                        {
                            if (easymode) lblLeft[i].ForeColor = Color.Black;
                            links[i] = -1;
                        }
                    }
                }

                selectedLeft = -1;
                selectedRight = -1;
                Evaluate();

                DrawLinks();
            }
        }

        /// <summary>
        /// correct stays true only when every left label is linked and each linked right label's
        /// text equals its pair's value; attempted is set on every call.
        /// </summary>
        private void Evaluate()
        {
            attempted = true;
            correct = true;
            for (int i = 0; i < links.Length; i++)
            {
                if (links[i] == -1)
                {
                    correct = false;
                    continue;
                }
                else
                {
                    // Matching by text means that, where two pairs share a value, either right
                    // label counts as correct.
                    if (pairs[i].Value != lblRight[links[i]].Text)
                    {
                        correct = false;
                        if (easymode)
                        {
                            lblLeft[i].ForeColor = Color.Red; lblRight[links[i]].ForeColor = Color.Red;
                        }
                    }
                    else
                    {
                        if (easymode)
                        {
                            lblLeft[i].ForeColor = Color.Green; lblRight[links[i]].ForeColor = Color.Green;
                        }
                    }
                }
            }
            FireEvaluatedEvent();
        }


        /// <summary>
        /// Each link has three segments: a stub from x 0 to 10 at the left label's middle, a
        /// slanted line to 10 pixels from the right edge at the right label's middle, and a stub to
        /// that edge. Easy mode colours each line green or red by correctness; otherwise all are
        /// black.
        /// </summary>
        private void DrawLinks()
        {
            g.Clear(this.BackColor);
            Pen black = new Pen(Color.Black, 2);
            Pen green = new Pen(Color.Green, 2);
            Pen red = new Pen(Color.Red, 2);
            for (int i = 0; i < links.Length; i++)
            {
                if (links[i] > -1)
                {
                    Pen lpen = black;
                    if (easymode)
                    {
                        lpen = red;
                        if (pairs[i].Value == lblRight[links[i]].Text) lpen = green;
                    }
                    g.DrawLine(lpen, 0, getMid(lblLeft[i]), link_length, getMid(lblLeft[i]));
                    g.DrawLine(lpen, link_length, getMid(lblLeft[i]), bit.Width - link_length, getMid(lblRight[links[i]]));
                    g.DrawLine(lpen, bit.Width - link_length, getMid(lblRight[links[i]]), bit.Width, getMid(lblRight[links[i]]));
                }
            }
            black.Dispose(); green.Dispose(); red.Dispose();
            picLinks.Refresh();
        }
        /// <summary>
        /// Return the middle point of the label, measured from the top of the image
        /// </summary>
        private int getMid(Label lbl)
        {
            // For example, a label with Top 100 and Bottom 120 over a picture with Top 90 gives 10
            // + 10 = 20.
            return (lbl.Top - picLinks.Top) + ((lbl.Bottom - lbl.Top) / 2);
        }
        /// <summary>
        /// Make sure the right side is not directly opposite the left side. That cannot be done
        /// when one value stands in more than half of the pairs (one pair, say): they stay as
        /// they are.
        /// </summary>
        private void Scramble()
        {
            bool done = !CanScramble(Array.ConvertAll(pairs, p => p.Value));
            while (!done)
            {
                done = true;
                // Each pass swaps any right label still showing its own pair's value with a random
                // position, and passes repeat until none does. A draw that lands on the same index
                // swaps nothing, and a later pass retries.
                for (int i = 0; i < lblRight.Length; i++)
                {
                    if (lblRight[i].Text == pairs[i].Value)
                    {
                        done = false;
                        int off = Random2.GetNext(0, lblRight.Length - 1);
                        if (off != i)
                        {
                            string text = lblRight[i].Text;
                            lblRight[i].Text = lblRight[off].Text;
                            lblRight[off].Text = text;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Links each left label to the right label whose text equals its value. With duplicate
        /// values the last match wins, so two left labels can share one right label.
        /// </summary>
        public override void Solve()
        {
            for (int left = 0; left < links.Length; left++)
            {
                for (int right = 0; right < lblRight.Length; right++)
                    if (lblRight[right].Text == pairs[left].Value) links[left] = right;
            }
            DrawLinks();
            Evaluate();
            picLinks.Refresh();
        }
    }
}
