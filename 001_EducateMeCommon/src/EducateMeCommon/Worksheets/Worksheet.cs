/*
 * Holds a worksheet's settings and activities and turns them into compressed XML bytes and back.
 * SaveToBytes writes one Worksheet element with the settings as attributes, lets each activity
 * append its own Activity element, and passes the XML through Zip. The byte[] constructor undoes
 * that and rebuilds each activity by reflection from its Type attribute. TotalMarks and
 * PassingGrade are worked out from the activities' weights on every read, so they follow any
 * change to the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace EducateMeCommon.Worksheets
{
    /// <summary>
    /// A worksheet: its settings and its activities. It is kept as XML, compressed with Zip, both
    /// in files and in the bytes that are sent and stored.
    /// </summary>
    public class Worksheet : IDisposable
    {
        public long ID;
        public string SheetName = "";
        public string SheetAuthor = "";
        public string Subject = "";
        public int TargetYearLevel;
        public int PassingPercentage = 50;
        public TimeSpan Reward = TimeSpan.Zero;
        public bool RewardPerfectBonus;
        public bool BanCalculators;
        public bool ReturnsGradeToAuthor;
        public bool RandomiseActivities;
        public int RandomSampleSize;
        public List<WorksheetActivity> Activities = new List<WorksheetActivity>();

        public Worksheet()
        {
            // Each new worksheet draws its ID from 1 to int.MaxValue - 1 through the shared
            // generator.
            ID = Random2.GetNext(1, int.MaxValue);
        }

        /// <summary>
        /// Loads a worksheet from the bytes SaveToBytes gave.
        /// </summary>
        public Worksheet(byte[] data)
        {
            XmlTextReader xmlr = new XmlTextReader(Zip.Decompress(data));
            // With no resolver, the reader fetches no external entities or DTDs that the data
            // names.
            xmlr.XmlResolver = null;
            xmlr.ReadToFollowing("Worksheet");
            // Every attribute must be present, because GetAttribute gives null for a missing one
            // and Parse then throws; bool.Parse accepts the True and False that SaveToBytes wrote.
            ID = long.Parse(xmlr.GetAttribute("ID"));
            SheetName = xmlr.GetAttribute("Name");
            SheetAuthor = xmlr.GetAttribute("Author");
            Subject = xmlr.GetAttribute("Subject");
            TargetYearLevel = int.Parse(xmlr.GetAttribute("Year"));
            PassingPercentage = int.Parse(xmlr.GetAttribute("Passing"));
            Reward = new TimeSpan(long.Parse(xmlr.GetAttribute("Reward")));
            RewardPerfectBonus = bool.Parse(xmlr.GetAttribute("PerfectBonus"));
            BanCalculators = bool.Parse(xmlr.GetAttribute("BanCalculators"));
            ReturnsGradeToAuthor = bool.Parse(xmlr.GetAttribute("ReturnsGrade"));
            RandomiseActivities = bool.Parse(xmlr.GetAttribute("Randomise"));
            RandomSampleSize = int.Parse(xmlr.GetAttribute("SampleSize"));
            // Each activity is made from its own element by its XmlTextReader constructor.
            while (xmlr.ReadToFollowing("Activity"))
            {
                // Marks is read while the reader still stands on the Activity start tag, before
                // the reader is handed to the activity's constructor.
                int marks = int.Parse(xmlr.GetAttribute("Marks"));
                // The short class name is prefixed with Worksheet's namespace, so activity classes
                // must live there in this assembly; an unknown name gives a null type and
                // CreateInstance throws.
                Type type = typeof(Worksheet).Assembly.GetType(typeof(Worksheet).Namespace + "." + xmlr.GetAttribute("Type"));
                WorksheetActivity wsa = (WorksheetActivity)Activator.CreateInstance(type, xmlr);
                wsa.MarkWeighting = marks;
                Activities.Add(wsa);
            }
            xmlr.Close();
        }

        public int ActivityCount
        {
            get { return Activities.Count; }
        }

        /// <summary>
        /// The mark weights of all activities added up.
        /// </summary>
        public int TotalMarks
        {
            get
            {
                int total = 0;
                foreach (WorksheetActivity wsa in Activities)
                    total += wsa.MarkWeighting;
                return total;
            }
        }

        /// <summary>
        /// The marks needed to pass: PassingPercentage of TotalMarks, rounded up.
        /// </summary>
        public int PassingGrade
        {
            // Example: 7 marks at 50 % is 3.5, which rounds up to 4; with no activities the grade
            // is 0.
            get { return (int)Math.Ceiling(TotalMarks * PassingPercentage / 100.0); }
        }

        public byte[] SaveToBytes()
        {
            MemoryStream ms = new MemoryStream();
            XmlTextWriter xmlwr = new XmlTextWriter(ms, Encoding.UTF8);
            xmlwr.WriteStartDocument();
            xmlwr.WriteStartElement("Worksheet");
            xmlwr.WriteAttributeString("ID", ID.ToString());
            xmlwr.WriteAttributeString("Name", SheetName);
            xmlwr.WriteAttributeString("Author", SheetAuthor);
            xmlwr.WriteAttributeString("Subject", Subject);
            xmlwr.WriteAttributeString("Year", TargetYearLevel.ToString());
            xmlwr.WriteAttributeString("Passing", PassingPercentage.ToString());
            xmlwr.WriteAttributeString("Reward", Reward.Ticks.ToString());
            xmlwr.WriteAttributeString("PerfectBonus", RewardPerfectBonus.ToString());
            xmlwr.WriteAttributeString("BanCalculators", BanCalculators.ToString());
            xmlwr.WriteAttributeString("ReturnsGrade", ReturnsGradeToAuthor.ToString());
            xmlwr.WriteAttributeString("Randomise", RandomiseActivities.ToString());
            xmlwr.WriteAttributeString("SampleSize", RandomSampleSize.ToString());
            foreach (WorksheetActivity wsa in Activities)
                wsa.Save(xmlwr);
            xmlwr.WriteEndElement();
            xmlwr.WriteEndDocument();
            // Flush moves the buffered XML into ms before ToArray copies it; the writer, whose
            // Close also closes ms, is closed only after the copy.
            xmlwr.Flush();
            byte[] data = Zip.Compress(ms.ToArray()).ToArray();
            xmlwr.Close();
            return data;
        }

        public void Save(string path)
        {
            File.WriteAllBytes(path, SaveToBytes());
        }

        /// <summary>
        /// Disposes each activity control and empties the list; the settings stay, and TotalMarks
        /// drops to 0.
        /// </summary>
        public void Dispose()
        {
            foreach (WorksheetActivity wsa in Activities)
                wsa.Dispose();
            Activities.Clear();
        }
    }
}
