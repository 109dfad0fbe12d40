/*
 * A minimal worksheet activity that only shows the question text in a label and keeps its own
 * height fitted to that label. BuildForm must run before resizing has any effect, and calling it a
 * second time throws. Solve, Load_ and the HTML preview do nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace EducateMeCommon.Worksheets
{
    public class ActivityTemplate : WorksheetActivity
    {
        const int spacing = 5;

        protected Label lblQuestion;

        public ActivityTemplate() 
        {
            Resize += new EventHandler(WorksheetResize);
        }

        public ActivityTemplate(XmlTextReader xmlr)
        {
            Load_(xmlr);
            Resize += new EventHandler(WorksheetResize);
        }

        #region Form

        public override void BuildForm()
        {
            if (lblQuestion == null)
            {
                lblQuestion = new Label();
                lblQuestion.Text = question;
                lblQuestion.Location = new Point(10, 10);
                lblQuestion.AutoSize = true;
                // With mnemonics off, an '&' in the question is shown as typed rather than
                // underlining the next letter.
                lblQuestion.UseMnemonic = false;
                Controls.Add(lblQuestion);
            }
            else { throw new ApplicationException("The activity has already been built"); }
        }

        #endregion

        #region Preview

        public override string GetHTMLPreview()
        {
            return "";
        }

        #endregion

        #region Save/Load

        public override void Save(XmlTextWriter xmlwr)
        {
            base.Save(xmlwr);
            // Activities that store data write it between base.Save and this call, as
            // ActivityJigsaw does.
            xmlwr.WriteEndElement();
        }

        public override void Load_(XmlTextReader xmlr)
        {

        }

        #endregion

        public override void Solve()
        {

        }

        void WorksheetResize(object sender, EventArgs e)
        {
            if (lblQuestion == null) return;
            lblQuestion.MaximumSize = new Size(Width - lblQuestion.Left, 9999);
            int str = lblQuestion.Bottom + spacing;

            // Setting Height raises Resize again, so this check stops the loop once the height
            // fits. For example, a label bottom of 30 gives a height of 40.
            if (Height != str + spacing)
            {
                Height = str + spacing;
            }
        }
    }
}
