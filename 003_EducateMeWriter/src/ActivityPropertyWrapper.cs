/*
 * Exposes an activity's mark weighting as an editable Marks property, with category and
 * description attributes that property browsers such as PropertyGrid read.
 */
namespace EducateMeWriter
{
    class ActivityPropertyWrapper
    {
        /// <summary>
        /// There is no constructor, so assign this before Marks is used.
        /// </summary>
        public EducateMeCommon.Worksheets.WorksheetActivity wsa;
        
        [System.ComponentModel.Category("Activity Weighting")]
        [System.ComponentModel.DescriptionAttribute("The amount of marks this activity is worth. This allows you to apply weighting to harder questions")]     
        public int Marks
        {
            get
            {
                return wsa.MarkWeighting;
            }
            set
            {
                wsa.MarkWeighting = value;
            }

        }
    }
}
