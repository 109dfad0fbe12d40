/*
 * Tests shared helpers outside the activities. These cover a full worksheet file round trip,
 * Math2's equation solver and angle points, Drawing2's text placement, Zip compression and MD5,
 * IPCSocket messages at every encryption level, DynaSoap requests, the value guardians, and
 * Language lookups. FreePort picks loopback ports for the socket and HTTP tests. Ink measures
 * where text was drawn, and Receive polls a socket for up to about two seconds.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EducateMeCommon;
using EducateMeCommon.Worksheets;
using MemoryGuardian;
using Xunit;

namespace EducateMe.Tests
{
    public class CommonTests
    {
        static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read back and then released for
            // the caller to bind.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void WorksheetFileKeepsSettingsAndActivities()
        {
            // Every setting gets a value that can be told apart after reloading.
            Worksheet ws = new Worksheet { SheetName = "Animals", SheetAuthor = "Ms Smith", Subject = "Science", TargetYearLevel = 3,
                PassingPercentage = 65, Reward = TimeSpan.FromMinutes(15), RewardPerfectBonus = true, BanCalculators = true,
                ReturnsGradeToAuthor = true, RandomiseActivities = true, RandomSampleSize = 5 };
            for (int i = 0; i < ActivityTests.Kinds.Length; i++)
            {
                ws.Activities.Add(ActivityTests.Make(ActivityTests.Kinds[i]));
                // Weights run from 1 to 14, which gives a total of 105.
                ws.Activities[i].MarkWeighting = i + 1;
            }
            string path = Path.GetTempFileName();
            ws.Save(path);
            Worksheet back = new Worksheet(File.ReadAllBytes(path));
            File.Delete(path);

            // The worksheet ID must also survive the file round trip.
            Assert.Equal(new object[] { ws.ID, "Animals", "Ms Smith", "Science", 3, 65, TimeSpan.FromMinutes(15), true, true, true, true, 5 },
                new object[] { back.ID, back.SheetName, back.SheetAuthor, back.Subject, back.TargetYearLevel, back.PassingPercentage,
                    back.Reward, back.RewardPerfectBonus, back.BanCalculators, back.ReturnsGradeToAuthor, back.RandomiseActivities, back.RandomSampleSize });
            Assert.Equal(ActivityTests.Kinds.Select(k => "Activity" + k), back.Activities.Select(a => a.GetType().Name));
            Assert.Equal(ws.Activities.Select(a => a.MarkWeighting), back.Activities.Select(a => a.MarkWeighting));
            // 105 is 1 + 2 + … + 14. The expected passing grade, 69, is 65% of 105 (68.25) rounded
            // up.
            Assert.Equal(new[] { 14, 105, 69 }, new[] { back.ActivityCount, back.TotalMarks, back.PassingGrade });
            Assert.Equal(ws.SaveToBytes().Length, back.SaveToBytes().Length);
            // After Dispose the reloaded sheet reports no activities.
            back.Dispose();
            Assert.Equal(0, back.ActivityCount);
        }

        [Fact]
        public void Math2EquationsAnglesAndTextPlacement()
        {
            // With the flag false, the expression is worked left to right: 2 + 3 = 5, then 5 × 4 =
            // 20. The trailing "=" is accepted.
            Assert.Equal(20f, Math2.SolveEquation("2 + 3 x 4 =", false));
            // With the flag true, multiplication comes first: 3 × 4 = 12, then 2 + 12 = 14.
            Assert.Equal(14f, Math2.SolveEquation("2 + 3 x 4 =", true));
            Assert.Equal(4f, Math2.SolveEquation("8/4*2", true));
            // Division comes first: 3 ÷ 2 = 1.5, then 10 − 5 + 1.5 = 6.5. "/", "÷", "*", "x" and
            // "×"-style symbols are all accepted.
            Assert.Equal(6.5f, Math2.SolveEquation("10-5+3÷2", true));
            Assert.Equal(7f, Math2.SolveEquation("7", true));
            Assert.Equal(9f, Math2.SolveEquation("10 - 2 - 3 + 4", true));
            // Operators of equal rank go left to right: 8 ÷ 2 = 4, 4 ÷ 2 = 2, then 2 × 3 = 6.
            Assert.Equal(6f, Math2.SolveEquation("8 ÷ 2 ÷ 2 x 3", true));
            Point c = new Point(50, 50);
            // Angle 0 points up and turns clockwise; coordinates are truncated, so they may fall a pixel short.
            Point[] shot = new[] { 0, 90, 180, 270 }.Select(a => Math2.AngleShoot(c, 10, a)).ToArray();
            Point[] want = { new Point(50, 40), new Point(60, 50), new Point(50, 60), new Point(40, 50) };
            // Each point may be off by at most one pixel on each axis.
            Assert.All(Enumerable.Range(0, 4), n => Assert.True(Math.Abs(shot[n].X - want[n].X) <= 1 && Math.Abs(shot[n].Y - want[n].Y) <= 1));

            // The ink of centred text sits around the middle of its bounds; right-aligned text ends near the right edge.
            using (Bitmap b = new Bitmap(200, 60))
            using (Graphics g = Graphics.FromImage(b))
            using (Font f = new Font("Arial", 14))
            {
                g.Clear(Color.White);
                // Draws "HH" in the left 100 px half and again, right-aligned, in the right half.
                Drawing2.DrawTextCentered(g, f, Brushes.Black, "HH", new Rectangle(0, 0, 100, 60));
                Drawing2.DrawTextMiddleRight(g, f, Brushes.Black, "HH", new Rectangle(100, 0, 100, 60));
                Rectangle left = Ink(b, 0, 100), right = Ink(b, 100, 200);
                // The ink's centre must lie within 4 px of the half's centre at (50, 30).
                Assert.InRange(left.X + left.Width / 2, 46, 54);
                Assert.InRange(left.Y + left.Height / 2, 26, 34);
                Assert.InRange(right.Right, 185, 200);
                Assert.InRange(right.Y + right.Height / 2, 26, 34);
            }
        }

        /// <summary>
        /// Collects every pixel in columns x0 to x1 − 1 whose red channel is below 128. Min throws
        /// if nothing was drawn there. The +1 turns inclusive pixel bounds into a width and height.
        /// </summary>
        static Rectangle Ink(Bitmap b, int x0, int x1)
        {
            Point[] ink = Enumerable.Range(0, b.Width * b.Height).Select(i => new Point(i % b.Width, i / b.Width))
                .Where(p => p.X >= x0 && p.X < x1 && b.GetPixel(p.X, p.Y).R < 128).ToArray();
            int l = ink.Min(p => p.X), t = ink.Min(p => p.Y);
            return new Rectangle(l, t, ink.Max(p => p.X) + 1 - l, ink.Max(p => p.Y) + 1 - t);
        }

        [Fact]
        public void ZipRoundTripAndMd5()
        {
            // Joins 40 000 numbers, each below 10007, with commas; the digit-only text must shrink
            // to under half its size.
            byte[] data = Encoding.UTF8.GetBytes(string.Join(",", Enumerable.Range(0, 40000).Select(i => (i * 7919 % 10007).ToString())));
            byte[] packed = Zip.Compress(data).ToArray();
            Assert.True(packed.Length < data.Length / 2);
            Assert.Equal(data, Zip.Decompress(packed).ToArray());
            // EncodeMD5 gives a 32-character lowercase hex digest, both for a string and for an
            // empty byte array.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Zip.EncodeMD5("abc"));
            Assert.Equal("d41d8cd98f00b204e9800998ecf8427e", Zip.EncodeMD5(new byte[0]));
        }

        static string Receive(IPCSocket rx)
        {
            // Tries 200 times, 10 ms apart (about two seconds), and returns null if nothing
            // arrives; Recieve returns null when no message is waiting.
            for (int i = 0; i < 200; i++)
            {
                string s = rx.Recieve();
                if (s != null) return s;
                Thread.Sleep(10);
            }
            return null;
        }

        [Fact]
        public void IpcSocketAtEachEncryptionLevel()
        {
            // Includes non-ASCII characters so that a lossy text encoding would show up as a
            // mismatch.
            const string msg = "status|Grüße ✓";
            foreach (IPCSocket.EncryptionLevel level in Enum.GetValues(typeof(IPCSocket.EncryptionLevel)))
            {
                int port = FreePort();
                // Both ends share the port and the value 4711, and the receiver is opened before
                // anything is sent.
                IPCSocket rx = new IPCSocket(port, IPCSocket.Direction.Reciever, level, 4711);
                IPCSocket tx = new IPCSocket(port, IPCSocket.Direction.Sender, level, 4711);
                tx.Send(msg);
                Assert.Equal(msg, Receive(rx));
                // A plain receiver gets the text only when nothing was encrypted.
                rx.SetEncryptionType(IPCSocket.EncryptionLevel.None, 0);
                tx.Send(msg);
                Assert.Equal(level == IPCSocket.EncryptionLevel.None, Receive(rx) == msg);
                // A receiver cannot send and a sender cannot receive; either call throws
                // NotSupportedException.
                Assert.Throws<NotSupportedException>(() => rx.Send(msg));
                Assert.Throws<NotSupportedException>(() => tx.Recieve());
                rx.Close();
                tx.Close();
            }
        }

        [Fact]
        public void DynaSoapRequestsAgainstAListener()
        {
            string url = "http://127.0.0.1:" + FreePort() + "/Service.asmx";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url.Replace("Service.asmx", ""));
            listener.Start();
            string posted = null, header = null;
            // Serves exactly three requests and keeps the body and "Login" header of the latest
            // one. The reply element is named after Login or Ping, and the third reply is a 500
            // with a plain-text body.
            Thread server = new Thread(() =>
            {
                for (int i = 0; i < 3; i++)
                {
                    HttpListenerContext ctx = listener.GetContext();
                    posted = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    header = ctx.Request.Headers["Login"];
                    string method = posted.Contains("<Login ") ? "Login" : "Ping";
                    ctx.Response.StatusCode = i == 2 ? 500 : 200;
                    // The result is sent XML-escaped as "OK &amp; n", so the client must unescape
                    // it to give "OK & n".
                    byte[] body = Encoding.UTF8.GetBytes(i == 2 ? "Server fault" : "<?xml version=\"1.0\"?><soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Body><" +
                        method + "Response xmlns=\"http://tempuri.org/\"><" + method + "Result>OK &amp; " + i + "</" + method + "Result></" + method + "Response></soap:Body></soap:Envelope>");
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            });
            server.IsBackground = true;
            server.Start();

            DynaSoap soap = new DynaSoap(url, "http://tempuri.org/");
            Assert.Equal("OK & 0", soap.Request("Ping"));
            // A request with no arguments sends an empty element inside a soap12 body.
            Assert.Contains("<soap12:Body><Ping xmlns=\"http://tempuri.org/\"></Ping></soap12:Body>", posted);
            soap.UID = 42;
            soap.Pass = "secret";
            Assert.Equal("OK & 1", soap.AuthRequest("Login", new[] { "child" }, new[] { "Tom & <Jo>" }));
            // AuthRequest puts uid and pass ahead of the given arguments and escapes &, < and > in
            // values.
            Assert.Contains("<Login xmlns=\"http://tempuri.org/\"><uid>42</uid><pass>secret</pass><child>Tom &amp; &lt;Jo&gt;</child></Login>", posted);
            Assert.Equal(url, header);
            // lastReq holds the exact body of the last request sent.
            Assert.Equal(soap.lastReq, posted);
            string fault = soap.Request("Ping");
            // An HTTP 500 comes back as a string starting "ERROR: " that includes the server's
            // body, not as an exception.
            Assert.StartsWith("ERROR: ", fault);
            Assert.Contains("Server fault", fault);
            server.Join();
            listener.Close();
            // Once the listener is closed, the failed connection is also reported as an "ERROR:"
            // string.
            Assert.StartsWith("ERROR:", soap.Request("Ping"));
        }

        [Fact]
        public void GuardiansKeepValuesAndLanguageLocalises()
        {
            IntGuardian i = 0;
            LongGuardian l = 0;
            // Three hundred updates, with long values up to 3 × 10¹², must still read back
            // exactly.
            for (int n = 1; n <= 300; n++) { i.Value = n; l.Value = n * 10000000000L; }
            Assert.Equal(new object[] { 300, 3000000000000L }, new object[] { (int)i, (long)l });
            Assert.True(i == (IntGuardian)300 && i != (IntGuardian)299);
            // The private field shagethed must not hold the plain value 300.
            Assert.NotEqual(300, (int)typeof(IntGuardian).GetField("shagethed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(i));
            StringGuardian s = "secret";
            BoolGuardian b = true;
            DoubleGuardian d = 2.5;
            DateTimeGuardian t = new DateTime(2026, 12, 13);
            TimeSpanGuardian ts = TimeSpan.FromMinutes(90);
            ByteGuardian by = (byte)200;
            Assert.Equal(new object[] { "secret", true, 2.5, new DateTime(2026, 12, 13), TimeSpan.FromMinutes(90), (byte)200 },
                new object[] { (string)s, (bool)b, (double)d, (DateTime)t, (TimeSpan)ts, (byte)by });
            // Comparing a null guardian with a value gives false and does not throw.
            Assert.False((DoubleGuardian)null == d || (ByteGuardian)null == by || (DateTimeGuardian)null == t);

            Assert.Equal("Put these items in the correct order.", Language.GetString("reorder"));
            // An unknown key comes back unchanged.
            Assert.Equal("no such key", Language.GetString("no such key"));
            using (Form f = new Form { Name = "frmTest", Text = "jigsaw" })
            {
                Panel p = new Panel();
                p.Controls.Add(new Label { Name = "lblTip", Text = "labeltip" });
                f.Controls.Add(p);
                f.Controls.Add(new Label { Name = "lblKeep", Text = "Keep me" });
                ComboBox box = new ComboBox();
                box.Items.AddRange(new object[] { "reorder", "other" });
                f.Controls.Add(box);
                // The form's Text "jigsaw", the label inside the panel, and each combo item are
                // used as keys. "Keep me" and "other" are left unchanged, and the form also gets
                // an icon.
                Language.Localise(f);
                Assert.Equal(new[] { "Put the jigsaw puzzle back together.", Language.GetString("labeltip"), "Keep me", Language.GetString("reorder"), "other" },
                    new[] { f.Text, p.Controls[0].Text, f.Controls[1].Text, (string)box.Items[0], (string)box.Items[1] });
                Assert.NotNull(f.Icon);
            }
        }
    }
}
