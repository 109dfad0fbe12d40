using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace EducateMeCommon.Worksheets
{
    public delegate void EvaluatedEventHandler(WorksheetActivity sender, bool attempted, bool correct);

    /// <summary>
    /// The base of every activity on a worksheet: a control that builds its own form, marks the
    /// learner's answer and saves itself as one Activity element of the worksheet file.
    /// </summary>
    public abstract class WorksheetActivity : UserControl
    {
        protected string question;
        protected bool attempted;
        protected bool correct;
        private int markWeighting = 1;

        /// <summary>
        /// Raised each time the learner's answer is marked.
        /// </summary>
        public event EvaluatedEventHandler Evaluated;

        /// <summary>
        /// The marks this activity is worth on its worksheet.
        /// </summary>
        public int MarkWeighting
        {
            get { return markWeighting; }
            set { markWeighting = value; }
        }

        protected void FireEvaluatedEvent()
        {
            if (Evaluated != null)
                Evaluated(this, attempted, correct);
        }

        /// <summary>
        /// Escapes text for an HTML page; quotes are left as they are.
        /// </summary>
        protected string HTMLFriendly(string text)
        {
            if (text == null) return "";
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        protected void WriteAttribute(XmlTextWriter xmlwr, string name, string value)
        {
            xmlwr.WriteAttributeString(name, value);
        }

        protected void WriteElement(XmlTextWriter xmlwr, string name, string value)
        {
            xmlwr.WriteElementString(name, value);
        }

        /// <summary>
        /// Writes the image as an Image element holding its PNG bytes in base64.
        /// </summary>
        protected void WriteImage(XmlTextWriter xmlwr, Image image)
        {
            MemoryStream str = new MemoryStream();
            image.Save(str, ImageFormat.Png);
            byte[] b = str.ToArray();
            str.Dispose();
            xmlwr.WriteStartElement("Image");
            WriteAttribute(xmlwr, "Length", b.Length.ToString());
            xmlwr.WriteBase64(b, 0, b.Length);
            xmlwr.WriteEndElement();
        }

        /// <summary>
        /// Reads the Image element the reader stands on, as WriteImage wrote it, and leaves the
        /// reader on its end tag, so the elements after it can be read as siblings.
        /// </summary>
        protected Image ReadImage(XmlTextReader xmlr)
        {
            byte[] b = Convert.FromBase64String(xmlr.ReadString());
            MemoryStream str = new MemoryStream(b);
            Image img = Image.FromStream(str);
            Bitmap bmp = new Bitmap(img);
            img.Dispose();
            str.Dispose();
            return bmp;
        }

        /// <summary>
        /// Whether the texts can be put in an order where none stands in its own place: not when
        /// one text fills more than half of them (a single text, say).
        /// </summary>
        protected static bool CanScramble(string[] texts)
        {
            foreach (string text in texts)
                if (Array.FindAll(texts, t => t == text).Length * 2 > texts.Length)
                    return false;
            return true;
        }

        /// <summary>
        /// Opens this activity's element and writes its type and marks; each subclass adds its own
        /// content and closes the element.
        /// </summary>
        public virtual void Save(XmlTextWriter xmlwr)
        {
            xmlwr.WriteStartElement("Activity");
            WriteAttribute(xmlwr, "Type", GetType().Name);
            WriteAttribute(xmlwr, "Marks", markWeighting.ToString());
        }

        public abstract void BuildForm();
        public abstract string GetHTMLPreview();
        public abstract void Load_(XmlTextReader xmlr);
        public abstract void Solve();
    }
}
