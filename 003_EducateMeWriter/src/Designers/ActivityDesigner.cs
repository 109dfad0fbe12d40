using System;
using System.Windows.Forms;
using EducateMeCommon.Worksheets;

namespace EducateMeWriter.Designers
{
    /// <summary>
    /// Base of the activity designers. The main window hands an activity over with SetActivity and
    /// gets it back, filled from the designer, from Save (null when Save failed; Errors says why).
    /// </summary>
    public class ActivityDesigner : UserControl
    {
        protected Label label1;
        public WorksheetActivity wsa;
        public string Errors;

        public ActivityDesigner()
        {
            this.label1 = new Label();
            this.label1.Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Bold);
            this.label1.Location = new System.Drawing.Point(3, 3);
            this.Controls.Add(this.label1);
        }

        /// <summary>
        /// The activity type this designer writes.
        /// </summary>
        public virtual Type DesignType
        {
            get { return null; }
        }

        public void SetActivity(WorksheetActivity activity)
        {
            this.wsa = activity;
            this.Load_();
        }

        /// <summary>
        /// Shows wsa in the designer's controls.
        /// </summary>
        protected virtual void Load_()
        {
        }

        public virtual WorksheetActivity Save()
        {
            return this.wsa;
        }
    }
}
