// Stand-in for the sign-in, subscription and worksheet-exchange web service, which can't be had:
// what it is sent (accounts, children, hardware ids, published worksheets and their links,
// receipts, results, messages), kept in memory and saved as XML in its data folder.
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace StandIn
{
    public class Account
    {
        public int ID;
        public string Username, Password, SchoolCode, FullName, Email, Country, Language;
        /// <summary>yyyyMMdd of Register</summary>
        public string Created;
        public bool Online;
        public List<string> Hardware = new List<string>();
    }

    public class Child
    {
        public int Account;
        public string Username, DayTime, WeekendTime, FullName, OrgName, Grade;
    }

    /// <summary>
    /// A published worksheet: ID is the sheet's own ID, Link the publication's.
    /// </summary>
    public class Sheet
    {
        public int Account;
        public long ID, Link;
        public string Name, Data;
    }

    public class Receipt
    {
        public int Account;
        public string Username;
        public long Link, SheetID;
    }

    public class Result
    {
        public int Account;
        public string Username, SheetID, Grade, MaxGrade, Passing;
    }

    public class Message
    {
        public string SchoolCode, Text;
    }

    public class Store
    {
        public List<Account> Accounts = new List<Account>();
        public List<Child> Children = new List<Child>();
        public List<Sheet> Sheets = new List<Sheet>();
        public List<Receipt> Receipts = new List<Receipt>();
        public List<Result> Results = new List<Result>();
        public List<Message> Messages = new List<Message>();
        public long LastLink;

        public static Store Load(string path)
        {
            if (!File.Exists(path))
                return new Store();
            using (FileStream fs = File.OpenRead(path))
                return (Store)new XmlSerializer(typeof(Store)).Deserialize(fs);
        }

        public void Save(string path)
        {
            using (FileStream fs = File.Create(path))
                new XmlSerializer(typeof(Store)).Serialize(fs, this);
        }
    }
}
