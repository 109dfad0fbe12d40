/*
 * Runs a diagram-labelling exercise. The learner clicks a numbered word and then a spot on the
 * picture, and each placement is scored by its straight-line pixel distance to the stored point
 * for that word. SetActivity or Load_ supplies the image, words, target points and tolerances;
 * BuildForm must then create the controls once, and WorksheetResize lays them out. Clicks share
 * the selected index and the placed points, and each placement redraws the markers on a copy of
 * the image, recolours the words and re-scores the whole set. Save and Load_ use the same order,
 * and GetHTMLPreview renders a static table.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Drawing;

namespace EducateMeCommon.Worksheets
{
    public class ActivityDiagram : WorksheetActivity
    {
        private const int spacing = 5;

        protected Label lblQuestion;
        protected PictureBox picDiagram;
        protected Label[] lblWords;

        /// <summary>
        /// Index into lblWords of the word waiting for a click on the picture; -1 means no word is
        /// selected.
        /// </summary>
        private int selectedindex = -1;
        /// <summary>
        /// Holds the learner's placements, one per target point, in picture coordinates, and a
        /// point left at (0,0) counts as not placed. BuildForm creates this array, so Pic_Clicked,
        /// Draw and Solve need the form built first.
        /// </summary>
        private Point[] userpoints;
        /// <summary>
        /// image stays unchanged as the background, while display is the copy shown in the picture
        /// box; g draws markers onto display.
        /// </summary>
        private Image image, display;
        private Graphics g;
        private string[] words;
        private Point[] wordpoints;
        /// <summary>
        /// Allowed distance in pixels for each word, indexed like words.
        /// </summary>
        private int[] precision;
        /// <summary>
        /// When set, placed words and markers show green for right and red for wrong; otherwise
        /// placed words turn blue.
        /// </summary>
        private bool easymode;

        public Image DiagramImage
        {
            get { return image; }
            set { image = value; }
        }
        public string[] Words
        {
            get { return words; }
            set { words = value; }
        }
        public Point[] WordPoints
        {
            get { return wordpoints; }
            set { wordpoints = value; }
        }
        public int[] Precision
        {
            get { return precision; }
            set { precision = value; }
        }
        public bool EasyMode
        {
            get { return easymode; }
            set { easymode = value; }
        }

        public ActivityDiagram(XmlTextReader xmlr)
        {
            Load_(xmlr);
            this.Resize += new EventHandler(WorksheetResize);
        }
        public ActivityDiagram()
        {
            this.Resize += new EventHandler(WorksheetResize);
        }
        /// <summary>
        /// Releases both bitmaps when the control is collected.
        /// </summary>
        ~ActivityDiagram()
        {
            if (display != null) display.Dispose();
            if (image != null) image.Dispose();
        }

        public ActivityDiagram(Image img, string[] labels, Point[] points, string description, bool EasyModeHints)
        {
            this.Resize += new EventHandler(WorksheetResize);
            SetActivity(img, labels, points, description, EasyModeHints);
        }

        public void SetActivity(Image img, string[] labels, Point[] points, string description, bool EasyModeHints)
        {
            easymode = EasyModeHints;
            image = img;
            words = labels;
            wordpoints = points;
            question = description;
            // Every word gets a tolerance of 25 pixels; Load_ reads tolerances from the saved Prec
            // attribute instead.
            precision = new int[words.Length];
            for(int n=0;n<precision.Length;n++)
                precision[n] = 25;
            // Points beyond the word count are kept, but Evaluate scores only words.Length
            // entries.
            if (wordpoints.Length < words.Length)
                throw new IndexOutOfRangeException("There must be at least the same amount of points as labels");
        }

        public override void BuildForm()
        {
            // Stops a second call, which would add a second set of controls.
            if (lblQuestion != null)
                throw new ApplicationException("The activity has already been built");

            lblQuestion = new Label();
            lblQuestion.Text = question+"\r\n\r\n"+Language.GetString("labeltip");
            lblQuestion.Location = new Point(10,10);
            lblQuestion.AutoSize = true;
            lblQuestion.UseMnemonic = false;
            this.Controls.Add(lblQuestion);

            picDiagram = new PictureBox();
            // Drawing happens on a copy so that Draw can restore a clean background from image
            // before painting markers.
            display = new Bitmap(image);
            g = Graphics.FromImage(display);
            picDiagram.Image = display;
            picDiagram.Location = new Point(0, lblQuestion.Bottom + 15);
            // The picture box takes the image's own size, so a click location is also a pixel
            // position in the image and can be compared with wordpoints directly.
            picDiagram.Size = picDiagram.Image.Size;
            picDiagram.BorderStyle = BorderStyle.FixedSingle;
            this.Controls.Add(picDiagram);
            picDiagram.Refresh();

            picDiagram.MouseClick += new MouseEventHandler(Pic_Clicked);

            int num=1;
            List<Label> lbls = new List<Label>();
            foreach (string str in words)
            {
                Label lbl = new Label();
                lbl.Font = new Font("Arial", 12);
                // Numbers start at 1 and match the number Draw writes beside each marker, where
                // index n shows n+1.
                lbl.Text = (num++) + ". " + str;
                lbl.Location = new Point(0,0);
                lbl.AutoSize = true;
                lbl.Click += new EventHandler(Label_Clicked);
                lbls.Add(lbl);
                this.Controls.Add(lbl);
            }
            lblWords = lbls.ToArray();

            userpoints = new Point[wordpoints.Length];

            // Lays out the new controls at once instead of waiting for a resize.
            WorksheetResize(this, null);
        }

        public override string GetHTMLPreview()
        {
            //calculate the quantity of the words flowing from the left (col1) to the 2nd column:
            Label lbl = new Label();
            lbl.AutoSize = true;
            // col2 stays -1 when every word fits beside the image. Otherwise it is one past the
            // first word whose label would pass the image height, so that word still ends the left
            // column.
            int col2 = -1, height=0;
            for (int n = 0; n < words.Length; n++)
            {
                lbl.Text = words[n];
                if (height + lbl.Height > image.Height)
                {
                    col2 = (n + 1);
                    break;
                }
                else height += lbl.Height + 10;
            }
            StringBuilder bld = new StringBuilder();
            bld.Append("<p>" + HTMLFriendly(question) + "<br/><br/>" + HTMLFriendly(Language.GetString("labeltip"))+"</p>");
            bld.Append("<table>");
            string img = "<div style=\"width: " + image.Width + "px; height: " + image.Height + "px; background-color: #aaa; text-align: center;\"><p>Diagram image will appear here.</p></div>";
            // When only the last word overflows, nothing is left for a right column.
            if (col2 > -1 && col2 < words.Length)
            {
                // Row r shows word r on the left and word col2+r on the right. Example: five words
                // with col2 = 3 give the rows (1, 4), (2, 5) and (3 alone); at n = 3 the loop
                // stops because col2+n is past the last word.
                bld.Append("<tr><td>1. "+HTMLFriendly(words[0])+" &nbsp;</td><td rowspan=\"" + col2 + "\">" + img + "</td><td>" + (col2 + 1) + ". "+HTMLFriendly(words[col2])+"</td></tr>");
                for (int n = 1; n < words.Length; n++)
                {
                    if (n >= col2)
                    {
                        if (col2 + n >= words.Length)
                            break;
                        bld.Append("<tr><td>&nbsp;</td><td>&nbsp;</td><td style=\"vertical-align: text-top;\">" + (col2 + n + 1) + ". "+HTMLFriendly(words[(col2 + n)])+"</td></tr>");
                    }
                    else if (col2 + n >= words.Length)
                    {
                        bld.Append("<tr><td style=\"vertical-align: text-top;\">" + (n + 1) + ". "+HTMLFriendly(words[n])+"</td><td>&nbsp;</td></tr>");
                    }
                    else
                    {
                        bld.Append("<tr><td style=\"vertical-align: text-top;\">" + (n + 1) + ". "+HTMLFriendly(words[n])+"</td><td style=\"vertical-align: text-top;\">" + (col2 + n + 1) + ". "+HTMLFriendly(words[(col2 + n)])+"</td></tr>");
                    }
                }
                bld.Append("</table><br/>");
            }
            else
            {
                // Everything fits in one column, so the image spans one row per word.
                bld.Append("<tr><td>1. &nbsp;" + HTMLFriendly(words[0]) + " &nbsp;</td><td rowspan=\"" + words.Length + "\">" + img + "</td></tr>");
                for (int n = 1; n < words.Length; n++)
                {
                    bld.Append("<tr><td style=\"vertical-align: text-top;\">" + (n + 1) + ". " + HTMLFriendly(words[n]) + "</td></tr>");
                }
                bld.Append("</table><br/>");
            }
            return bld.ToString();
        }

        public override void Save(XmlTextWriter xmlwr)
        {
            base.Save(xmlwr);
            // Tolerances are joined by commas, e.g. 25,25,25 for three words at the default.
            string prec="";
            for (int i = 0; i < precision.Length; i++)
                prec += precision[i].ToString()+",";
            // Drops the trailing comma.
            if (prec.Length > 0)
                prec = prec.Substring(0, prec.Length - 1);
            WriteAttribute(xmlwr, "Prec", prec);
            // Written as True or False, which bool.Parse in Load_ reads back.
            WriteAttribute(xmlwr, "Easy", easymode.ToString());

            xmlwr.WriteStartElement("Question");
            xmlwr.WriteValue(question);
            xmlwr.WriteEndElement();

            WriteImage(xmlwr, image);

            // Each Label element keeps a word with its target point, so Load_ rebuilds words and
            // wordpoints in the same order.
            for (int i = 0; i < words.Length; i++)
            {
                xmlwr.WriteStartElement("Label");
                WriteAttribute(xmlwr, "Word", words[i]);
                WriteAttribute(xmlwr, "X", wordpoints[i].X.ToString());
                WriteAttribute(xmlwr, "Y", wordpoints[i].Y.ToString());
                xmlwr.WriteEndElement();
            }
            xmlwr.WriteEndElement();
        }
        public override void Load_(XmlTextReader xmlr)
        {
            // No words save an empty Prec, which holds no values.
            string[] strarr = xmlr.GetAttribute("Prec").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // The number of Prec values decides the size of precision, whatever the number of
            // Label elements that follow.
            precision = new int[strarr.Length];
            for (int n = 0; n < strarr.Length; n++)
                precision[n] = int.Parse(strarr[n]);
            easymode = bool.Parse(xmlr.GetAttribute("Easy"));

            // Reading depends on the order Save wrote: the attributes of the current element
            // first, then Question, then Image, then the Label siblings.
            xmlr.ReadToFollowing("Question");
            question = xmlr.ReadString();

            xmlr.ReadToFollowing("Image");
            image = ReadImage(xmlr);

            List<string> txts = new List<string>();
            List<Point> wordpts = new List<Point>();
            while (xmlr.ReadToNextSibling("Label"))
            {
                txts.Add(xmlr.GetAttribute("Word"));
                wordpts.Add(new Point(int.Parse(xmlr.GetAttribute("X")), int.Parse(xmlr.GetAttribute("Y"))));
            }
            // userpoints is not rebuilt here; BuildForm sizes it from the loaded points.
            words = txts.ToArray();
            wordpoints = wordpts.ToArray();
        }

        private void WorksheetResize(object sender, EventArgs e)
        {
            // Resize events can arrive before BuildForm has created the controls.
            if (lblQuestion == null) return;
            // Lets the question wrap at the control's width while its height grows freely.
            lblQuestion.MaximumSize = new Size(this.Width - lblQuestion.Left, 9999);

            int top = lblQuestion.Bottom + 15;
            int left = 10;

            picDiagram.Top = top;
            //the word labels are arranged in 2 columns so they can be longer, if needed
            picDiagram.Size = image.Size;

            // Words stack downward at left 10 with 10 px gaps. The first word that would pass the
            // picture's bottom starts a second column 10 px right of the picture, at the picture's
            // top, and later words stay in that column. Example: with the picture spanning 50 to
            // 250 and 19 px labels, the tops run 50, 79 and so on to 224; the next label would
            // start at 253 and end at 272, so it moves.
            foreach (Label lbl in lblWords)
            {
                if (top + lbl.Height > picDiagram.Bottom && left==10)
                {//is beyond the height of the diagram and on the 1st column. putting it on the 2nd column.
                    top = picDiagram.Top;
                    left = picDiagram.Right + 10;
                }
                lbl.Location = new Point(left, top);
                top += lbl.Height + 10;//10 is spacing here. they dont have any autospacing since they are an unknown amount of pixels long
                // After BuildForm, picDiagram.Left only ever increases here, so a wide first
                // column pushes the picture right and a later resize does not pull it back.
                if (left == 10 && lbl.Right > picDiagram.Left - 5 - 10)
                {//1st column overlaps the picbox: move picbox over to the right so it's 5px after the 1st column
                    picDiagram.Left = lbl.Right + 5 + 10;
                }
            }
            // The control's height only grows, to fit the taller of the picture and the last
            // label.
            if (top < picDiagram.Bottom)
                top = picDiagram.Bottom;
            if (this.Height < top + 5)//make it fit. 5px bottom spacing
                this.Height = top + 5;
        }

        private void Label_Clicked(object sender, EventArgs e)
        {
            Label lbl = (Label)sender;
            // Clearing all highlights first leaves only the newly clicked word yellow.
            RefreshLabels();
            selectedindex = Array.IndexOf<Label>(lblWords, lbl);
            lbl.BackColor = Color.Yellow;
        }

        private void Pic_Clicked(object sender, MouseEventArgs e)
        {
            // A click without a selected word is ignored. The selection is cleared after each
            // placement, so each word needs its own click before the next placement.
            if (selectedindex > -1)
            {
                userpoints[selectedindex] = e.Location;
                RefreshLabels();
                selectedindex = -1;
                Draw(false);
                // Every placement re-scores all words and fires the evaluated event, even while
                // some words are still unplaced.
                Evaluate();
            }
        }

        private void Evaluate()
        {
            attempted = true;
            // correct holds only when every word lies within its tolerance; an unplaced word makes
            // it false.
            correct = true;
            for (int n = 0; n < words.Length; n++)
            {
                if(!PointIsCorrect(n))
                    correct = false;
            }
            FireEvaluatedEvent();
        }

        private void RefreshLabels()
        {
            for (int n = 0; n < words.Length; n++)
            {
                Color color = Color.Black;
                // Unplaced words are black, placed words are blue outside easy mode, and in easy
                // mode they are green or red.
                if (userpoints[n].X + userpoints[n].Y > 0)
                {
                    if (easymode)
                    {
                        if (PointIsCorrect(n))
                            color = Color.Green;
                        else
                            color = Color.Red;
                    }
                    else
                        color = Color.Blue;
                }
                // Resetting the background here also clears the yellow selection highlight.
                lblWords[n].BackColor = this.BackColor;
                lblWords[n].ForeColor = color;
            }
        }

        private bool PointIsCorrect(int index)
        {
            if (userpoints[index].X + userpoints[index].Y > 0)
            {
                // Example: a point placed at (110, 120) with target (100, 100) gives sqrt(10*10 +
                // 20*20) = 22.36, truncated to 22, which is within the default 25.
                if (GetDistance(userpoints[index], wordpoints[index]) <= precision[index])
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        private int GetDistance(Point point1, Point point2)
        {
            double X = (point2.X - point1.X);
            double Y = (point2.Y - point1.Y);
            // The cast truncates toward zero, so a distance of 25.9 counts as 25 and passes a
            // tolerance of 25.
            return (int)Math.Sqrt(X * X + Y * Y);
        }

        private void Draw(bool answers)
        {
            SolidBrush myBrush = new SolidBrush(Color.Blue);
            // Repaints the untouched image first, which removes the markers from earlier calls,
            // then draws every placed point again.
            g.DrawImage(image, new Point(0, 0));

            for (int n = 0; n < userpoints.Length; n++)
            {
                // Only points with both coordinates above zero get a marker: a 4x4 dot centred on
                // the point, with the word number to its right.
                if (userpoints[n].X > 0 && userpoints[n].Y > 0)
                {
                    // Outside easy mode the brush stays blue.
                    if (easymode)
                    {
                        if(PointIsCorrect(n))
                            myBrush.Color = Color.Green;
                        else
                            myBrush.Color = Color.Red;
                    }
                    g.FillEllipse(myBrush, new Rectangle(userpoints[n].X - 2, userpoints[n].Y - 2, 4, 4));
                    g.DrawString((n + 1).ToString(), this.Font, myBrush, new Point(userpoints[n].X + 3, userpoints[n].Y - 4));
                }
            }
            myBrush.Dispose();
            picDiagram.Refresh();
        }

        public override void Solve()
        {
            // Copies every target point into the placements, so each word sits at zero distance
            // and scores as correct. The form must be built, because userpoints comes from
            // BuildForm.
            for (int n = 0; n < wordpoints.Length; n++)
                userpoints[n] = new Point(wordpoints[n].X, wordpoints[n].Y);
            Draw(true);
            Evaluate();
            RefreshLabels();
            picDiagram.Refresh();
        }
    }
}
