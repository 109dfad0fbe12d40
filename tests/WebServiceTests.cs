using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EducateMeCommon;
using EducateMeCommon.Worksheets;
using EducateMeService;
using EducateMeWriter;
using EducateMeWriter.Designers;
using Xunit;

namespace EducateMe.Tests
{
    /// <summary>
    /// Each test starts the web service stand-in on a free loopback port with an empty data folder,
    /// registers the account "parent" (password "pw") and logs in to it.
    /// </summary>
    [Collection("Service")]
    public class WebServiceTests : IDisposable
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        StandIn.WebService stand;
        string host, url;
        DynaSoap soap;

        public WebServiceTests()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            stand = new StandIn.WebService(port, folder);
            stand.Start();
            host = "http://127.0.0.1:" + port;
            url = host + "/Service.asmx";
            soap = new DynaSoap(url, "http://tempuri.org/");
            Register("", "parent", "pw", "A Parent");
            // The Login reply is parsed as the account's user id, so a reply that isn't a number
            // makes int.Parse throw and fails the test in the constructor; UID and Pass are stored
            // on the client after this.
            soap.UID = int.Parse(soap.Request("Login", new string[] { "username", "password" }, new string[] { "parent", "pw" }));
            soap.Pass = "pw";
        }

        public void Dispose()
        {
            stand.Stop();
            Directory.Delete(folder, true);
        }

        string Register(string schoolcode, string username, string password, string fullname)
        {
            return soap.Request("Register", new string[] { "schoolcode", "username", "password", "fullname", "email", "country", "language" },
                new string[] { schoolcode, username, password, fullname, username + "@example.org", "NZ", "en" });
        }

        string Auth(string method, string fields, params string[] values)
        {
            // fields is a comma-separated list of parameter names matched by position to values;
            // an empty string is turned into no names, because "".Split(',') would give one empty
            // name.
            return soap.AuthRequest(method, fields.Length == 0 ? new string[0] : fields.Split(','), values);
        }

        /// <summary>
        /// What the stand-in keeps, once until holds (or after ten seconds).
        /// </summary>
        StandIn.Store State(Func<StandIn.Store, bool> until)
        {
            // At most 100 checks with 100 ms sleeps, about ten seconds; the store is returned even
            // if the condition never held, so the caller's assertions report the failure.
            for (int i = 0; i < 100; i++)
            {
                lock (stand.store)
                    if (until(stand.store))
                        break;
                Thread.Sleep(100);
            }
            return stand.store;
        }

        /// <summary>
        /// Setup SQL for a harness database that creates a local Child account named 'amy'.
        /// </summary>
        const string Amy = "insert into users (username, access, dailyallowance, weekendallowance) values ('amy', 'Child', 36000000000, 36000000000);";

        string Online()
        {
            return "update settings set onlinemode='1', servicehost='" + host + "', username='parent', password='pw';";
        }

        [Fact]
        public void W5_WriterPublishesAndTheChildsServiceDownloadsIt()
        {
            // Sets up amy on the service under the logged-in parent account, so the published
            // sheet can be listed for her below.
            Auth("UpdateChild", "username,daytime,weekendtime,fullname,orgname,grade", "amy", "60", "120", "Amy", "", "3");
            long id;
            using (frmMain main = new frmMain())
            {
                main.Show();
                main.AddActivity(typeof(DesignFractions));
                main.ws.SheetName = "Fractions 1";
                main.URL = url;
                main.Username = "parent";
                // A wrong password must make Publish return the refusal text, not "OK"; the right
                // password is then set on the same form and Publish is called again.
                main.Password = "wrong";
                Assert.Equal("Log in refused: -1", main.Publish());
                main.Password = "pw";
                Assert.Equal("OK", main.Publish());
                // The sheet's ID is read only after a successful Publish and is used to find the
                // sheet on both sides.
                id = main.ws.ID;
            }
            // Before any download, the service lists the sheet for amy as the id followed by ":1".
            Assert.Equal(id + ":1", Auth("AuthAndList", "findby", "amy"));

            string db = Path.Combine(folder, "service.db");
            string schema = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binary's folder until one holds
            // 002_EducateMeService/schema.sql.
            while (!File.Exists(Path.Combine(schema, "002_EducateMeService", "schema.sql")))
                schema = Path.GetDirectoryName(schema);
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + db))
            {
                conn.Open();
                // Builds a fresh child-side database from that schema, plus a local Child user amy
                // for the download to target.
                new SQLiteCommand(File.ReadAllText(Path.Combine(schema, "002_EducateMeService", "schema.sql")) +
                    "insert into users (username, access) values ('amy', 'Child');", conn).ExecuteNonQuery();
            }
            // DownloadNewWorksheets uses Server's static database and web service, so both are set
            // first.
            Server.database = new Database(db);
            Server.webservice = soap;
            WorksheetManager.DownloadNewWorksheets("amy");
            State(s => s.Receipts.Count > 0);
            Assert.Equal("", Auth("AuthAndList", "findby", "amy"));
            Assert.Equal("Fractions 1", Server.database.ListWorksheets("amy").Single()[1]);
            Assert.IsType<ActivityFractions>(new Worksheet(Server.database.GetWorksheet(id)).Activities.Single());
            // The static database is closed here, before Dispose deletes the folder that holds
            // service.db.
            Server.database.Close();
        }

        [Fact]
        public void S12_OnlineServiceIsExpiredSendsChildrenDownloadsSheetsUploadsResults()
        {
            // One fractions activity (1/2 + 1/4) on a sheet marked ReturnsGradeToAuthor; the
            // uploaded result is checked below.
            Worksheet ws = new Worksheet();
            ws.SheetName = "Sums";
            ws.ReturnsGradeToAuthor = true;
            ws.Activities.Add(new ActivityFractions(new ActivityFractions.Fraction[] { new ActivityFractions.Fraction(1, 2, ActivityFractions.FractionDisplay.Normal),
                new ActivityFractions.Fraction(1, 4, ActivityFractions.FractionDisplay.Normal) }, new char[] { '+' }, false));
            // The sheet is sent as Base64 of its saved bytes.
            Assert.Equal("OK", Auth("PublishWorksheet", "worksheet", Convert.ToBase64String(ws.SaveToBytes())));

            using (ServiceHarness h = new ServiceHarness(new[] { "amy" }, Online(), Amy))
            {
                // Waits for both a receipt and hardware recorded on the first account before
                // asserting either.
                StandIn.Store s = State(x => x.Receipts.Count > 0 && x.Accounts[0].Hardware.Count > 0);
                Assert.Equal("amy", s.Children.Single().Username);
                Assert.Equal(ws.ID, s.Receipts.Single().SheetID);
                Assert.NotEmpty(s.Accounts.Single().Hardware);
                Assert.Equal("EXPIRED", h.Ask("PING", "EXPIRED"));

                h.LogIn("amy");
                // The reply starts with the sheet id and name, separated by semicolons.
                Assert.StartsWith("WORKSHEETS:" + ws.ID + ";Sums;", h.Ask("GETWORKSHEETS", "WORKSHEETS:"));
                // "ANSWERS.<id>.1" submits an answer for the sheet; here only a PASSED: reply has
                // to arrive.
                Assert.NotNull(h.Ask("ANSWERS." + ws.ID + ".1", "PASSED:"));
                StandIn.Result r = State(x => x.Results.Count > 0).Results.Single();
                // The uploaded result gives a grade of 1 out of 1 for amy on this sheet.
                Assert.Equal(new[] { "amy", ws.ID.ToString(), "1", "1" }, new[] { r.Username, r.SheetID, r.Grade, r.MaxGrade });
                // The assignment text carries the sheet name and the full name given to the parent
                // at registration.
                Assert.Equal("ASSIGNMENTS:New worksheet: Sums (A Parent);", h.Ask("ASSIGNMENT0", "ASSIGNMENTS:"));
            }
        }

        [Fact]
        public void S11_ActivationRefusedPasswordChangedAccountInfoAndUpdate()
        {
            File.WriteAllText(Path.Combine(folder, "EducateMeUpdate-2.0.exe"), "version 2.0");
            using (ServiceHarness h = new ServiceHarness(new[] { "amy" }, Online(), Amy, "update servers set url='" + host + "';"))
            {
                // the admin session is kept on the logged-in user
                h.LogIn("amy");
                Assert.Equal("ADMIN:OK", h.Ask("ADMINpw", "ADMIN:"));
                Assert.Equal("ACTIVATION:REFUSED", h.Ask("MANAGE:CODE;ABCD-1234", "ACTIVATION:"));
                Assert.Equal("CODE:", h.Ask("MANAGE:CODE", "CODE:"));
                Assert.Equal("PASSWORD:WRONG", h.Ask("MANAGE:ACCOUNT:PASSWORD;nope;pw2", "PASSWORD:"));
                Assert.Equal("PASSWORD:OK", h.Ask("MANAGE:ACCOUNT:PASSWORD;pw;pw2", "PASSWORD:"));
                // The changed password now works against the service directly; "1" is the parent's
                // user id from the login.
                Assert.Equal("1", soap.Request("Login", new string[] { "username", "password" }, new string[] { "parent", "pw2" }));
                Assert.Equal("ACCOUNT:parent;;This computer", h.Ask("MANAGE:ACCOUNT:INFO", "ACCOUNT:"));

                // no Version in the registry: the check fails
                Assert.Equal("UPDATE:CHECKFAILED", h.Ask("MANAGE:CHECKUPDATE", "UPDATE:"));
                // The harness keeps registry values as files under its Dir; writing Version makes
                // the next check go past CHECKFAILED.
                File.WriteAllText(Path.Combine(h.Dir, "registry", "SOFTWARE", "EducateMe", "Version"), "1.0");
                Directory.CreateDirectory(Path.Combine(h.Dir, "data"));
                Assert.Equal("UPDATE:DOWNLOADING", h.Ask("MANAGE:CHECKUPDATE", "UPDATE:"));
                string file = Path.Combine(h.Dir, "data", "EducateMeUpdate.exe");
                // Polls GETUPDATE up to 50 times, with 100 as Ask's third argument, until a reply
                // starting with UPDATEFILE: arrives; the loop body is empty on purpose.
                for (int i = 0; i < 50 && h.Ask("GETUPDATE", "UPDATEFILE:", 100) == null; i++) { }
                Assert.Equal("version 2.0", File.ReadAllText(file));
                Assert.Equal("UPDATE:READY", h.Ask("MANAGE:CHECKUPDATE", "UPDATE:"));
            }
        }

        [Fact]
        public void S13_SchoolModeListsSetsServerRegistersLogsInGoesOnline()
        {
            // A school account with code HILL and full name "Hill School" for the school-mode
            // commands to find.
            Register("HILL", "hill", "pw", "Hill School");
            using (ServiceHarness h = new ServiceHarness(new string[0], "update servers set url='" + host + "';"))
            {
                Assert.Equal("SERVERS:This computer;" + host + ";", h.Ask("SCHOOL:SERVERS", "SERVERS:"));
                Assert.Equal("SCHOOLNAME:Hill School", h.Ask("SCHOOL:SETSERVER;This computer;HILL", "SCHOOLNAME:"));
                Assert.Equal("SCHOOLS:HILL;Hill School;", h.Ask("SCHOOL:LIST", "SCHOOLS"));
                Assert.Equal("REGISTER:OK", h.Ask("SCHOOL:REGISTER;teacher;pw2;Ms T;t@example.org;NZ;en", "REGISTER:"));
                // Registering the same username again gives USEREXISTS.
                Assert.Equal("REGISTER:USEREXISTS", h.Ask("SCHOOL:REGISTER;teacher;pw2;Ms T;t@example.org;NZ;en", "REGISTER:"));
                Assert.Equal("LOGIN:DENIED", h.Ask("SCHOOL:LOGIN;teacher;wrong", "LOGIN:"));
                // The parent account exists but is not in school HILL, so the login is NOTMEMBER
                // instead of DENIED.
                Assert.Equal("LOGIN:NOTMEMBER", h.Ask("SCHOOL:LOGIN;parent;pw", "LOGIN:"));
                Assert.Equal("LOGIN:OK", h.Ask("SCHOOL:LOGIN;teacher;pw2", "LOGIN:"));
                // the messages are downloaded and sent on by a thread that then closes the database
                Assert.NotNull(h.Ask(null, "ASSIGNMENTS:"));
                Assert.Equal("CODE:NONE", h.Ask("MANAGE:CODE", "CODE:"));
                h.Send("SCHOOL:GOONLINE");
                Assert.True(State(x => x.Accounts.Single(a => a.Username == "teacher").Online).Accounts.Single(a => a.Username == "teacher").Online);
                Assert.Equal("SCHOOL:ONLINE", h.Ask("SCHOOL:LIST", "SCHOOL:"));
            }
        }
    }
}
