using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using EducateMeCommon;
using EducateMeCommon.Worksheets;
using EducateMeWriter;
using EducateMeWriter.Designers;
using Xunit;

namespace EducateMe.Tests
{
    /// <summary>
    /// Each test starts the web service stand-in on a free loopback port with an empty data folder,
    /// registers the account "parent" and logs in to it.
    /// </summary>
    public class WebServiceTests : IDisposable
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        StandIn.WebService stand;
        string url;
        DynaSoap soap;

        public WebServiceTests()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            stand = new StandIn.WebService(port, folder);
            stand.Start();
            url = "http://127.0.0.1:" + port + "/Service.asmx";
            soap = new DynaSoap(url, "http://tempuri.org/");
            Assert.Equal("OK", soap.Request("Register", new string[] { "schoolcode", "username", "password", "fullname", "email", "country", "language" },
                new string[] { "", "parent", "pw", "A Parent", "parent@example.org", "NZ", "en" }));
            soap.UID = int.Parse(soap.Request("Login", new string[] { "username", "password" }, new string[] { "parent", "pw" }));
            soap.Pass = "pw";
        }

        public void Dispose()
        {
            stand.Stop();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void W5_WriterPublishesAndTheChildsSheetIsListedFetchedAndReceipted()
        {
            soap.AuthRequest("UpdateChild", new string[] { "username", "daytime", "weekendtime", "fullname", "orgname", "grade" },
                new string[] { "amy", "60", "120", "Amy", "", "3" });
            long id;
            using (frmMain main = new frmMain())
            {
                main.Show();
                main.AddActivity(typeof(DesignFractions));
                main.ws.SheetName = "Fractions 1";
                main.URL = url;
                main.Username = "parent";
                main.Password = "wrong";
                Assert.Equal("Log in refused: -1", main.Publish());
                main.Password = "pw";
                Assert.Equal("OK", main.Publish());
                id = main.ws.ID;
            }

            Assert.Equal(id + ":1", soap.AuthRequest("AuthAndList", new string[] { "findby" }, new string[] { "amy" }));
            Worksheet sheet = new Worksheet(Convert.FromBase64String(soap.AuthRequest("AuthAndGetAttachedFile", new string[] { "guid" }, new string[] { id.ToString() })));
            Assert.Equal("Fractions 1", sheet.SheetName);
            Assert.IsType<ActivityFractions>(sheet.Activities[0]);
            soap.AuthRequest("ReceivedFile", new string[] { "Username", "GUID", "SheetID" }, new string[] { "amy", "1", id.ToString() });
            Assert.Equal("", soap.AuthRequest("AuthAndList", new string[] { "findby" }, new string[] { "amy" }));
        }

        [Fact]
        public void LicenceIsAlwaysRefused()
        {
            Assert.Equal("EVALUATION", soap.AuthRequest("GetSubscriptionStatus", new string[0], new string[0]));
            Assert.True(string.CompareOrdinal(soap.AuthRequest("GetEvaluationEnd", new string[0], new string[0]), soap.Request("GetServerDate")) <= 0);
            Assert.NotEqual("OK", soap.AuthRequest("Activate", new string[] { "username", "code" }, new string[] { "parent", "ANY-CODE" }));
            Assert.Equal("NONE", soap.AuthRequest("GetActivationCode", new string[0], new string[0]));
        }
    }
}
