/*
 * Presents a Worksheet as a flat set of annotated properties for a property browser such as the
 * WinForms PropertyGrid, grouped by their Category attributes. The constructor stores the
 * worksheet reference, and every property reads or writes the matching worksheet member directly.
 * Edits made through the wrapper therefore land on that same worksheet object at once.
 * PassingGrade, TotalMarks and TotalActivities have only getters and report values the worksheet
 * holds. RewardMinutes is the one property that converts, turning the worksheet's TimeSpan reward
 * into whole minutes and back.
 */
using System;
using System.Linq;

namespace EducateMeWriter
{
    class WorksheetPropertyWrapper
    {
        /// <summary>
        /// This field is public, so callers can reach the wrapped worksheet or swap it for another.
        /// Every property reads whichever worksheet is held here at the time of the call.
        /// </summary>
        public EducateMeCommon.Worksheets.Worksheet ws;

        /// <summary>
        /// The reference is kept without copying or checking it. If it is null, every property
        /// access then throws NullReferenceException.
        /// </summary>
        public WorksheetPropertyWrapper(EducateMeCommon.Worksheets.Worksheet worksheet)
        {
            ws = worksheet;
        }

        [System.ComponentModel.Category("Basic Details")]
        [System.ComponentModel.DescriptionAttribute("The title of this worksheet, this will be displayed frequently to the children and parents so choose an appropriately descriptive name.")]
        public string Title
        {
            get
            {
                return ws.SheetName;
            }
            set
            {
                ws.SheetName = value;
            }
        }

        [System.ComponentModel.DescriptionAttribute("The author of this worksheet, so your name or the school you represent should be entered here.")]
        [System.ComponentModel.Category("Basic Details")]
        public string Author
        {
            get
            {
                return ws.SheetAuthor;
            }
            set
            {
                ws.SheetAuthor = value;
            }
        }
        [System.ComponentModel.DescriptionAttribute("The academic subject of this worksheet")]
        [System.ComponentModel.Category("Basic Details")]
        public string Subject
        {
            get
            {
                return ws.Subject;
            }
            set
            {
                ws.Subject = value;
            }
        }
        [System.ComponentModel.DescriptionAttribute("The intended academic year level of this worksheet")]
        [System.ComponentModel.Category("Basic Details")]
        public int YearLevel
        {
            get
            {
                return ws.TargetYearLevel;
            }
            set
            {
                ws.TargetYearLevel = value;
            }
        }
        [System.ComponentModel.Category("Rules")]
        [System.ComponentModel.DescriptionAttribute("When set to 'True' the worksheet will prevent the windows calculator from being used. This feature is recommended for mathetic exams.")]
        public bool BanCalculators
        {
            get
            {
                return ws.BanCalculators;
            }
            set
            {
                ws.BanCalculators = value;
            }
        }
        [System.ComponentModel.DescriptionAttribute("The percentage of activities/marks that is considered a passing grade for this worksheet. Enter a value between 0-100% (between 50 and 75% is recommended).")]
        [System.ComponentModel.Category("Rules")]
        public int PassingPercentage
        {
            get
            {
                return ws.PassingPercentage;
            }
            // Any int is passed through unchanged; nothing here holds the value to the 0-100 range
            // the description asks for.
            set
            {
                ws.PassingPercentage = value;
            }
        }
        /// <summary>
        /// This property has no setter, so a property browser shows it as read-only, and its value
        /// always comes from the worksheet.
        /// </summary>
        [System.ComponentModel.Category("Information")]
        [System.ComponentModel.DescriptionAttribute("Marks needed to pass this worksheet. This is calculated from the PassingPercentage property and TotalMarks.")]
        public int PassingGrade
        {
            get
            {
                return ws.PassingGrade;
            }
        }
        [System.ComponentModel.Category("Information")]
        [System.ComponentModel.DescriptionAttribute("The total number of marks that can be achieved in this worksheet, this is the total of all actvities worth.")]
        public int TotalMarks
        {
            get
            {
                return ws.TotalMarks;
            }
        }
        [System.ComponentModel.DescriptionAttribute("This is the total number of activities that are currently present on this worksheet.")]
        [System.ComponentModel.Category("Information")]
        public int TotalActivities
        {
            get
            {
                // The count is read from ActivityCount on every get rather than stored, so it
                // reflects the worksheet at the moment of reading.
                return ws.ActivityCount;
            }
        }
        [System.ComponentModel.Category("Reward")]
        [System.ComponentModel.DescriptionAttribute("This is the number of computer time minutes that will be rewarded to a child who successfully completes this worksheet.")]
        public int RewardMinutes
        {
            get
            {
                // TotalMinutes is a double, and the cast truncates toward zero, so a reward of 2
                // minutes 45 seconds (2.75) shows as 2. Whole-minute rewards round-trip exactly.
                return (int)ws.Reward.TotalMinutes;
            }
            set
            {
                // This builds a TimeSpan of 0 hours, value minutes and 0 seconds, so 90 becomes 1
                // hour 30 minutes (TotalMinutes 90). Any seconds in the old reward are dropped,
                // and a negative value gives a negative TimeSpan.
                ws.Reward = new TimeSpan(0, value, 0);
            }
        }
        [System.ComponentModel.DescriptionAttribute("When set to 'True', if the child achieves a perfect score (100%) the reward minutes they recieve will be doubled.")]
        [System.ComponentModel.Category("Reward")]
        public bool PerfectBonus
        {
            get
            {
                return ws.RewardPerfectBonus;
            }
            set
            {
                ws.RewardPerfectBonus = value;
            }
        }
        [System.ComponentModel.Category("Rules")]
        [System.ComponentModel.DescriptionAttribute("When set to 'True', the questions will be shuffled (you can also choose to sample a small amount of questions so that each student recieves a different set of questions, for example 10 out of a total 20 question)")]
        public bool Randomised
        {
            get
            {
                return ws.RandomiseActivities;
            }
            set
            {
                ws.RandomiseActivities = value;
            }
        }
        [System.ComponentModel.Category("Rules")]
        [System.ComponentModel.DescriptionAttribute("When 'Randomised' is set to 'True' the questions will be shuffled and the number here is how many questions will be displayed in that random worksheet to make each student recieve a different random set of questions")]
        public int RandomSampleSize
        {
            get
            {
                return ws.RandomSampleSize;
            }
            set
            {
                // The value is stored as given. This wrapper does not compare it with
                // TotalActivities or check Randomised, so a size larger than the activity count is
                // accepted here.
                ws.RandomSampleSize = value;
            }
        }
        [System.ComponentModel.Category("Options")]
        [System.ComponentModel.DescriptionAttribute("When 'True', childrens results will be posted back to the account which published the worksheet, this is intented for teachers and parents to keep track of their students grades.")]
        public bool ReturnsGradeToPublisher
        {
            get
            {
                return ws.ReturnsGradeToAuthor;
            }
            set
            {
                // The property is shown as ReturnsGradeToPublisher but is backed by the
                // worksheet's ReturnsGradeToAuthor flag, so both names refer to one value.
                ws.ReturnsGradeToAuthor = value;
            }
        }
    }
}
