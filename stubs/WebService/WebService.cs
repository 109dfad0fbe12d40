// Stand-in for the sign-in, subscription and worksheet-exchange web service, which can't be had.
// It answers the SOAP 1.2 calls that DynaSoap posts to /Service.asmx on 127.0.0.1 (the answer in
// <method>Result) from what it was sent before, and serves the update files kept in its data
// folder. As a licence server it always refuses: the evaluation has ended and no code is accepted.
// Start: mono WebService.exe <port> <data folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using EducateMeCommon;

namespace StandIn
{
    public class WebService
    {
        HttpListener listener = new HttpListener();
        string folder;
        /// <summary>
        /// What it was sent; it is locked while a call is answered.
        /// </summary>
        public Store store;

        public WebService(int port, string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
            store = Store.Load(Path.Combine(folder, "state.xml"));
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        static void Main(string[] args)
        {
            new WebService(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine("Listening at http://127.0.0.1:" + args[0] + "/Service.asmx");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Thread t = new Thread(Serve);
            t.IsBackground = true;
            t.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try
                {
                    c = listener.GetContext();
                }
                catch
                {
                    return; // stopped
                }
                try
                {
                    Handle(c);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    c.Response.StatusCode = 500;
                }
                c.Response.Close();
            }
        }

        void Handle(HttpListenerContext c)
        {
            byte[] body;
            if (c.Request.HttpMethod == "GET")
            {
                // update files: /<name> from the data folder
                string file = Path.Combine(folder, Path.GetFileName(c.Request.Url.AbsolutePath));
                if (!file.EndsWith(".exe") || !File.Exists(file))
                {
                    c.Response.StatusCode = 404;
                    return;
                }
                body = File.ReadAllBytes(file);
            }
            else
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(c.Request.InputStream);
                XmlNode call = doc.GetElementsByTagName("Body", "http://www.w3.org/2003/05/soap-envelope")[0].FirstChild;
                Dictionary<string, string> f = new Dictionary<string, string>();
                foreach (XmlNode n in call.ChildNodes)
                    f[n.LocalName] = n.InnerText;
                string m = call.LocalName;
                string answer;
                lock (store)
                {
                    try
                    {
                        answer = Answer(m, f);
                    }
                    catch (Exception ex)
                    {
                        answer = "ERROR: " + ex.Message;
                    }
                    store.Save(Path.Combine(folder, "state.xml"));
                }
                Console.WriteLine(m + " -> " + (answer.Length > 80 ? answer.Substring(0, 80) + "..." : answer));
                body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\"><soap12:Body>" +
                    "<" + m + "Response xmlns=\"http://tempuri.org/\"><" + m + "Result>" + SecurityElement.Escape(answer) +
                    "</" + m + "Result></" + m + "Response></soap12:Body></soap12:Envelope>");
                c.Response.ContentType = "application/soap+xml; charset=utf-8";
            }
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
        }

        string Answer(string m, Dictionary<string, string> f)
        {
            string today = DateTime.Today.ToString("yyyyMMdd");
            // calls without uid/pass
            switch (m)
            {
                case "Login":
                    Account found = store.Accounts.FirstOrDefault(x => x.Username == f["username"] && x.Password == f["password"]);
                    return found == null ? "-1" : found.ID.ToString();
                case "Register":
                    if (store.Accounts.Any(x => x.Username == f["username"]))
                        return "USEREXISTS";
                    Account n = new Account();
                    n.ID = store.Accounts.Count == 0 ? 1 : store.Accounts.Max(x => x.ID) + 1;
                    n.SchoolCode = f["schoolcode"];
                    n.Username = f["username"];
                    n.Password = f["password"];
                    n.FullName = f["fullname"];
                    n.Email = f["email"];
                    n.Country = f["country"];
                    n.Language = f["language"];
                    n.Created = today;
                    store.Accounts.Add(n);
                    return "OK";
                case "IsSchoolMember":
                    return store.Accounts.Any(x => x.ID.ToString() == f["uid"] && x.SchoolCode == f["schoolcode"]) ? "true" : "false";
                case "GetSchoolName":
                    Account school = store.Accounts.FirstOrDefault(x => x.SchoolCode == f["schoolcode"]);
                    return school == null ? "ERROR: unknown school" : school.FullName;
                case "ListSchools":
                    // "code;name;" for each school code, named by its first account
                    string schools = "";
                    foreach (Account s in store.Accounts.Where(x => x.SchoolCode.Length > 0).GroupBy(x => x.SchoolCode).Select(g => g.First()))
                        schools += s.SchoolCode + ";" + s.FullName + ";";
                    return schools;
                case "GetMessageCount":
                    return store.Messages.Count(x => x.SchoolCode == f["schoolcode"]).ToString();
                case "GetMessages":
                    string messages = "";
                    foreach (Message s in store.Messages.Where(x => x.SchoolCode == f["schoolcode"]))
                        messages += s.Text + ";";
                    return messages;
                case "GetServerDate":
                    return today;
            }

            // calls with uid/pass first
            Account a = store.Accounts.FirstOrDefault(x => f.ContainsKey("uid") && x.ID.ToString() == f["uid"] && x.Password == f["pass"]);
            if (a == null)
                return "ERROR: not logged in";
            Child child = f.ContainsKey("username") ? store.Children.FirstOrDefault(x => x.Account == a.ID && x.Username == f["username"]) : null;
            switch (m)
            {
                case "GetSubscriptionStatus":
                    return "EVALUATION"; // never SUBSCRIBED
                case "GetEvaluationEnd":
                    // the evaluation ended when the account was registered, never later than today
                    return string.CompareOrdinal(a.Created, today) < 0 ? a.Created : today;
                case "GetActivationCode":
                    return "NONE";
                case "Activate":
                    return "REFUSED";
                case "ChangePassword":
                    a.Password = f["newpassword"];
                    return "OK";
                case "GoOnline":
                    a.Online = true;
                    return "OK";
                case "RegisterHardware":
                    if (!a.Hardware.Contains(f["hardwareid"]))
                        a.Hardware.Add(f["hardwareid"]);
                    return "OK";
                case "GetLatestVersion":
                    // update files are kept in the data folder as EducateMeUpdate-<version>.exe
                    Version current = new Version(f["version"]);
                    FileInfo newest = null;
                    foreach (FileInfo fi in new DirectoryInfo(folder).GetFiles("EducateMeUpdate-*.exe"))
                    {
                        Version v = new Version(fi.Name.Substring(16, fi.Name.Length - 20));
                        if (v > current)
                        {
                            current = v;
                            newest = fi;
                        }
                    }
                    return newest == null ? current + ";0;" : current + ";" + newest.Length + ";" + newest.Name;
                case "UpdateChild":
                    if (child == null)
                    {
                        child = new Child();
                        child.Account = a.ID;
                        child.Username = f["username"];
                        store.Children.Add(child);
                    }
                    child.DayTime = f["daytime"];
                    child.WeekendTime = f["weekendtime"];
                    child.FullName = f["fullname"];
                    child.OrgName = f["orgname"];
                    child.Grade = f["grade"];
                    return "OK";
                case "DeleteChild":
                    if (child == null)
                        return "ERROR: unknown child";
                    store.Children.Remove(child);
                    return "OK";
                case "UpdateChildList":
                    string[] names = f["usernames"].Split(';');
                    store.Children.RemoveAll(x => x.Account == a.ID && !names.Contains(x.Username));
                    return "OK";
                case "RenewChild":
                    return child == null ? "ERROR: unknown child" : "OK";
                case "PublishWorksheet":
                    // listed for every child of the publishing account; only the sheet's ID and
                    // name are read, as its activities are controls that need a display
                    XmlTextReader ws = new XmlTextReader(Zip.Decompress(Convert.FromBase64String(f["worksheet"])));
                    ws.XmlResolver = null;
                    ws.ReadToFollowing("Worksheet");
                    Sheet sheet = new Sheet();
                    sheet.Account = a.ID;
                    sheet.ID = long.Parse(ws.GetAttribute("ID"));
                    sheet.Link = ++store.LastLink;
                    sheet.Name = ws.GetAttribute("Name");
                    store.Sheets.RemoveAll(x => x.Account == a.ID && x.ID == sheet.ID);
                    sheet.Data = f["worksheet"];
                    store.Sheets.Add(sheet);
                    Message msg = new Message();
                    msg.SchoolCode = a.SchoolCode;
                    msg.Text = ("New worksheet: " + sheet.Name + " (" + a.FullName + ")").Replace(";", ",");
                    store.Messages.Add(msg);
                    return "OK";
                case "AuthAndList":
                    // "sheet ID:link," for the account's sheets this child has no receipt for
                    if (!store.Children.Any(x => x.Account == a.ID && x.Username == f["findby"]))
                        return "ERROR: unknown child";
                    return string.Join(",", store.Sheets.Where(s => s.Account == a.ID &&
                        !store.Receipts.Any(r => r.Account == a.ID && r.Username == f["findby"] && r.Link == s.Link))
                        .Select(s => s.ID + ":" + s.Link));
                case "AuthAndGetAttachedFile":
                    // WorksheetManager asks by the sheet ID it was listed under
                    Sheet wanted = store.Sheets.FirstOrDefault(s => s.Account == a.ID && (s.ID.ToString() == f["guid"] || s.Link.ToString() == f["guid"]));
                    return wanted == null ? "ERROR: unknown worksheet" : wanted.Data;
                case "ReceivedFile":
                    Receipt receipt = new Receipt();
                    receipt.Account = a.ID;
                    receipt.Username = f["Username"];
                    receipt.Link = long.Parse(f["GUID"]);
                    receipt.SheetID = long.Parse(f["SheetID"]);
                    store.Receipts.Add(receipt);
                    return "OK";
                case "WorksheetResult":
                    Result result = new Result();
                    result.Account = a.ID;
                    result.Username = f["username"];
                    result.SheetID = f["sheetid"];
                    result.Grade = f["grade"];
                    result.MaxGrade = f["maxgrade"];
                    result.Passing = f["passing"];
                    store.Results.Add(result);
                    return "Success";
            }
            return "ERROR: unknown method " + m;
        }
    }
}
