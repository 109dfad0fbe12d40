/*
 * Drives a running service through its text command protocol to check time accounting under local
 * control: unclocked programs and websites, pausing, an allow-only-until window, time vouchers,
 * admin sessions and the per-child program list. Each test builds a ServiceHarness from Windows
 * account names and SQL statements that seed the database. It logs an account in, sends commands,
 * and checks the reply that starts with the prefix it names; a null reply after the given wait
 * means nothing came. User and Program build the seed statements by concatenation, while Ticks and
 * Clock read the remaining time to see whether it moves. Stop followed by Start restarts the
 * service on the same data, so anything still true afterwards was stored.
 */
using System;
using System.Threading;
using Xunit;

namespace EducateMe.Tests
{
    /// <summary>
    /// S4, S5, S8 and S10: the service online, admin password "pw", children with 30 minutes a day.
    /// </summary>
    [Collection("Service")]
    public class ServiceLocalTests
    {
        /// <summary>
        /// Turns on online mode and sets the password that ADMINpw supplies; ADMIN takes the
        /// password appended straight after the word.
        /// </summary>
        const string Online = "update settings set onlinemode='1', password='pw'";
        /// <summary>
        /// The one allowed website row; S4 shows that a URL on a subdomain and in other letter case
        /// still matches it.
        /// </summary>
        const string Website = "insert into websites values ('wikipedia.org', 'Wikipedia')";

        /// <summary>
        /// Seeds a user row with 18000000000 ticks (30 minutes, at 10,000,000 ticks a second) as
        /// both weekday and weekend allowance, no time left yet, -1 for both reward maxima and no
        /// rewards today. allowOnlyUntil is a DateTime tick count, 0 by default. Every value is
        /// pasted into the SQL unquoted or in plain quotes, so names must not contain a quote.
        /// </summary>
        static string User(string name, string access, long allowOnlyUntil = 0)
        {
            return "insert into users (username, access, timeleft, lastcredit, dailyallowance, weekendallowance, dailyrewardmax, weekendrewardmax, rewardstoday, allowonlyuntil) values ('" +
                name + "', '" + access + "', 0, 0, 18000000000, 18000000000, -1, -1, 0, " + allowOnlyUntil + ")";
        }

        /// <summary>
        /// Seeds a program matched by process name with no window titles; unclocked 1 keeps the
        /// clock still while it runs, 0 lets it count.
        /// </summary>
        static string Program(string description, string process, int unclocked)
        {
            return "insert into programs (description, processnames, titlenames, unclocked) values ('" + description + "', '" + process + "', '', " + unclocked + ")";
        }

        /// <summary>
        /// Returns the ticks left, parsed after the five-character 'TIME:' prefix; a reply
        /// 'TIME:17990000000' gives 17990000000.
        /// </summary>
        static long Ticks(ServiceHarness h)
        {
            // Gives the service time to count between two readings, so a running clock shows a
            // difference.
            Thread.Sleep(300);
            return long.Parse(h.Ask("TICK", "TIME:").Substring(5));
        }

        /// <summary>
        /// Sends the command between two ticks; asserts whether the clock then stands still.
        /// </summary>
        static void Clock(ServiceHarness h, string command, bool stopped)
        {
            long t = Ticks(h);
            h.Send(command);
            long u = Ticks(h);
            // Time left shrinks while the clock runs, so running means u < t, while stopped
            // demands exact equality; the command is the assertion message, naming the step that
            // failed.
            Assert.True(stopped ? u == t : u < t, command);
        }

        [Fact]
        public void S4_UnclockedProgramOrWebsiteAndPauseStopTheClock()
        {
            // calc is seeded unclocked, notepad is not a program yet, and the website is listed.
            using (ServiceHarness h = new ServiceHarness(new[] { "anna" }, Online, User("anna", "Child"), Program("Calculator", "calc", 1), Website))
            {
                h.LogIn("anna");
                // PROCESS;<process>;<title>;<flag> reports the foreground program; the clock stops
                // for the unclocked calc.
                Clock(h, "PROCESS;calc;Calculator;False", true);
                Clock(h, "PROCESS;notepad;Untitled;True", false);
                // A URL report carries two addresses; the clock stops because one of them lies on
                // the listed site, here with a subdomain and in capitals.
                Clock(h, "PROCESS;URL;http://a.example/;https://en.WIKIPEDIA.org/wiki/Clock", true);
                // An empty report clears the foreground program, so the clock counts again.
                Clock(h, "PROCESS;", false);
                Clock(h, "PAUSE", true);
                Clock(h, "RESUME", false);
                // Program changes need an admin session; awaiting the ADMIN: reply keeps the next
                // commands from arriving before it is granted.
                h.Ask("ADMINpw", "ADMIN:");
                h.Ask("MANAGE:PROGRAM:ADD;notepad;Notepad", "ADDPROGRAM:");
                h.Ask("MANAGE:PROGRAM:REMOVE;Calculator", "REMOVEPROGRAM:");
                h.Send("UNADMIN");
                // After the swap notepad is unclocked and calc counts, so the list is read live
                // rather than fixed at log-in.
                Clock(h, "PROCESS;notepad;Untitled;True", true);
                Clock(h, "PROCESS;calc;Calculator;False", false);
            }
        }

        [Fact]
        public void S4_AllowOnlyUntilADateAnswersWhatIsNotAllowed()
        {
            // anna's allow-only-until lies one day ahead, ben's one day behind.
            using (ServiceHarness h = new ServiceHarness(new[] { "anna", "ben" }, Online, Program("Calculator", "calc", 1), Website,
                User("anna", "Child", DateTime.Now.AddDays(1).Ticks), User("ben", "Child", DateTime.Now.AddDays(-1).Ticks)))
            {
                h.LogIn("anna");
                // While the window is open TICK answers ALLOWONLY:1 instead of a time.
                Assert.Equal("ALLOWONLY:1", h.Ask("TICK", "ALLOWONLY:"));
                // NEWPROCESS;<id>;<process>;<title>: a program off the list is answered with KILL
                // and the same id, a URL off the website list with BLOCKURL.
                Assert.Equal("KILL:11", h.Ask("NEWPROCESS;11;notepad;Untitled", "KILL:"));
                Assert.Equal("BLOCKURL:12", h.Ask("NEWPROCESS;12;URL;http://a.example/", "BLOCKURL:"));
                // Listed programs and websites get no answer; a null after the 1000 ms wait is the
                // pass condition.
                Assert.Null(h.Ask("NEWPROCESS;13;calc;Calculator", "KILL:", 1000));
                Assert.Null(h.Ask("NEWPROCESS;14;URL;https://en.wikipedia.org/wiki/Clock", "BLOCKURL:", 1000));
                // Logging in the empty name logs anna off before ben logs in.
                h.LogIn("");
                h.LogIn("ben");
                // With his date passed, ben is back on normal time and nothing is killed.
                Assert.StartsWith("TIME:", h.Ask("TICK", "TIME:"));
                Assert.Null(h.Ask("NEWPROCESS;15;notepad;Untitled", "KILL:", 1000));
            }
        }

        [Fact]
        public void S5_VouchersCreatedViewedAfterARestartRedeemedAndDeleted()
        {
            using (ServiceHarness h = new ServiceHarness(new[] { "anna" }, Online, User("anna", "Child")))
            {
                h.LogIn("anna");
                Assert.Equal("MANAGE:DENIED", h.Ask("MANAGE:VOUCHER:COUNT", "MANAGE:"));
                h.Ask("ADMINpw", "ADMIN:");
                // Two 30-minute vouchers valid for 6000000000 ticks (10 minutes), then after ';'
                // one more whose -1 minutes the reply shows as unlimited time: three in all.
                string created = h.Ask("MANAGE:VOUCHER:CREATE2:30:6000000000;1:-1:6000000000", "VOUCHERS:");
                // Drops the nine-character 'VOUCHERS:' prefix and splits on '$'; each entry starts
                // with the five-character code that REDEEM takes.
                string[] vouchers = created.Substring(9).Split(new[] { '$' }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(3, vouchers.Length);
                Assert.Contains(";30 Min.;Valid until ", vouchers[0]);
                Assert.Contains(";Unlimited time;", vouchers[2]);
                Assert.Equal("VOUCHERCOUNT:3", h.Ask("MANAGE:VOUCHER:COUNT", "VOUCHERCOUNT:"));
                // The VIEW text after the restart must equal the creation reply, so vouchers and
                // their expiry are stored.
                h.Stop();
                h.Start();
                h.Ask("ADMINpw", "ADMIN:");
                Assert.Equal(created, h.Ask("MANAGE:VOUCHER:VIEW", "VOUCHERS:"));
                h.Send("UNADMIN");
                long t = Ticks(h);
                // A lower-case code is accepted, and 30 minutes add 18000000000 ticks; the lower
                // bound of 17990000000 allows one second of counting between readings.
                Assert.Equal("VOUCHER:30", h.Ask("REDEEM" + vouchers[0].Substring(0, 5).ToLower(), "VOUCHER:"));
                Assert.InRange(Ticks(h) - t, 17990000000, 18000000000);
                // Once redeemed, the same code in its original case is refused.
                Assert.Equal("VOUCHER:INVALID", h.Ask("REDEEM" + vouchers[0].Substring(0, 5), "VOUCHER:"));
                Assert.Equal("VOUCHER:INVALID", h.Ask("REDEEM#####", "VOUCHER:"));
                // The unlimited voucher switches TICK replies to UNLIMITED.
                Assert.Equal("VOUCHER:UNLIMITED", h.Ask("REDEEM" + vouchers[2].Substring(0, 5), "VOUCHER:"));
                Assert.Equal("UNLIMITED", h.Ask("TICK", "UNLIMITED"));
                h.Ask("ADMINpw", "ADMIN:");
                // DELETE removes every voucher, including the unredeemed second one, which is
                // refused afterwards.
                Assert.Equal("VOUCHERSDELETED", h.Ask("MANAGE:VOUCHER:DELETE", "VOUCHERSDELETED"));
                Assert.Equal("VOUCHERCOUNT:0", h.Ask("MANAGE:VOUCHER:COUNT", "VOUCHERCOUNT:"));
                Assert.Equal("VOUCHER:INVALID", h.Ask("REDEEM" + vouchers[1].Substring(0, 5), "VOUCHER:"));
            }
        }

        [Fact]
        public void S5_AVoucherIsRefusedOnceExpiredAndDroppedAtTheNextStart()
        {
            using (ServiceHarness h = new ServiceHarness(new[] { "anna" }, Online, User("anna", "Child")))
            {
                h.LogIn("anna");
                h.Ask("ADMINpw", "ADMIN:");
                // Two 10-minute vouchers valid for 20000000 ticks, two seconds; only the first two
                // entries of the split are read.
                string[] vouchers = h.Ask("MANAGE:VOUCHER:CREATE2:10:20000000", "VOUCHERS:").Substring(9).Split('$');
                Assert.Equal("VOUCHER:10", h.Ask("REDEEM" + vouchers[0].Substring(0, 5), "VOUCHER:"));
                // After two seconds the second voucher has expired: REDEEM refuses it and VIEW
                // lists nothing, though it was never deleted.
                Thread.Sleep(2000);
                Assert.Equal("VOUCHER:INVALID", h.Ask("REDEEM" + vouchers[1].Substring(0, 5), "VOUCHER:"));
                Assert.Equal("VOUCHERS:", h.Ask("MANAGE:VOUCHER:VIEW", "VOUCHERS:"));
                // After a restart the expired voucher is gone from the count too.
                h.Stop();
                h.Start();
                h.Ask("ADMINpw", "ADMIN:");
                Assert.Equal("VOUCHERCOUNT:0", h.Ask("MANAGE:VOUCHER:COUNT", "VOUCHERCOUNT:"));
            }
        }

        [Fact]
        public void S8_AdminSessionForAChildAndAnAdult()
        {
            using (ServiceHarness h = new ServiceHarness(new[] { "anna", "dad:ADMIN" }, Online, User("anna", "Child"), User("dad", "Adult")))
            {
                h.LogIn("anna");
                Assert.Equal("ISSCHOOL:True", h.Ask("ISSCHOOL", "ISSCHOOL:"));
                Assert.Equal("UC:False", h.Ask("UC", "UC:"));
                Assert.Null(h.Ask("PING", "", 1000)); // no web service: no evaluation or expiry known
                Assert.Equal("ISADMIN:False", h.Ask("ISADMIN", "ISADMIN:"));
                Assert.Equal("MANAGE:DENIED", h.Ask("MANAGE:PROGRAM:LIST", "MANAGE:"));
                // A wrong password is refused and logged in the security history under the
                // logged-in name.
                Assert.Equal("ADMIN:DENIED", h.Ask("ADMINguess", "ADMIN:"));
                Assert.Contains(";anna;A wrong administrator password was entered", h.Ask("SECURITYHISTORY1", "SECURITYHISTORY:"));
                Assert.Equal("ADMIN:OK", h.Ask("ADMINpw", "ADMIN:"));
                Assert.Equal("ISADMIN:True", h.Ask("ISADMIN", "ISADMIN:"));
                Assert.Equal("PROGRAMS:", h.Ask("MANAGE:PROGRAM:LIST", "PROGRAMS:"));
                // UNADMIN ends the session without a reply, so management is denied again.
                h.Send("UNADMIN");
                Assert.Equal("ISADMIN:False", h.Ask("ISADMIN", "ISADMIN:"));
                Assert.Equal("MANAGE:DENIED", h.Ask("MANAGE:PROGRAM:LIST", "MANAGE:"));
                h.LogIn("");
                // dad is an Adult on an administrator account, so ISADMIN is true with no password
                // given.
                h.LogIn("dad");
                Assert.Equal("UC:True", h.Ask("UC", "UC:"));
                Assert.Equal("ISADMIN:True", h.Ask("ISADMIN", "ISADMIN:"));
                h.LogIn("");
                h.LogIn("Administrator"); // the built-in one, without a Windows account the service listed
                Assert.Equal("ISADMIN:True", h.Ask("ISADMIN", "ISADMIN:"));
            }
        }

        [Fact]
        public void S10_ProgramsListedAddedToggledRemovedAndWebsites()
        {
            // Paint is seeded counting (0).
            using (ServiceHarness h = new ServiceHarness(new[] { "anna", "dad:ADMIN" }, Online, User("anna", "Child"), User("dad", "Adult"), Program("Paint", "mspaint", 0), Website))
            {
                h.LogIn("dad");
                // dad is an administrator, so MANAGE works without ADMINpw.
                Assert.Equal("ADDPROGRAM:OK", h.Ask("MANAGE:PROGRAM:ADD;notepad;Notepad", "ADDPROGRAM:"));
                // Each entry is the unclocked flag followed by the description, joined by ';' in
                // the order added.
                Assert.Equal("PROGRAMS:0Paint;1Notepad", h.Ask("MANAGE:PROGRAM:LIST", "PROGRAMS:"));
                // TOGGLE;<description>;<flag> with no name sets the flag for every child; Send
                // awaits nothing, so the LIST below is what shows the change.
                h.Send("MANAGE:PROGRAM:TOGGLE;Notepad;0");
                h.Send("MANAGE:PROGRAM:TOGGLE;Paint;1");
                Assert.Equal("PROGRAMS:1Paint;0Notepad", h.Ask("MANAGE:PROGRAM:LIST;anna", "PROGRAMS:"));
                Assert.Equal("REMOVEPROGRAM:OK", h.Ask("MANAGE:PROGRAM:REMOVE;Notepad", "REMOVEPROGRAM:"));
                // Removing the same program again reports NOTFOUND.
                Assert.Equal("REMOVEPROGRAM:NOTFOUND", h.Ask("MANAGE:PROGRAM:REMOVE;Notepad", "REMOVEPROGRAM:"));
                Assert.Equal("PROGRAMS:1Paint", h.Ask("MANAGE:PROGRAM:LIST", "PROGRAMS:"));
                // Each website entry is name;title followed by ';'.
                Assert.Equal("WEBSITES:wikipedia.org;Wikipedia;", h.Ask("GETWEBSITES", "WEBSITES:"));
            }
        }

        [Fact]
        public void S10_AChildsOwnUnclockedFlagAndTheInheritedOne()
        {
            using (ServiceHarness h = new ServiceHarness(new[] { "anna", "ben", "dad:ADMIN" }, Online, User("anna", "Child"), User("ben", "Child"), User("dad", "Adult"), Program("Paint", "mspaint", 0)))
            {
                h.LogIn("dad");
                // A trailing user name sets the flag for that child only.
                h.Send("MANAGE:PROGRAM:TOGGLE;Paint;1;anna");
                // The shared list shows 2 when the children disagree: anna 1, ben still 0 from the
                // program row.
                Assert.Equal("PROGRAMS:2Paint", h.Ask("MANAGE:PROGRAM:LIST", "PROGRAMS:"));
                Assert.Equal("PROGRAMS:1Paint", h.Ask("MANAGE:PROGRAM:LIST;anna", "PROGRAMS:"));
                Assert.Equal("PROGRAMS:0Paint", h.Ask("MANAGE:PROGRAM:LIST;ben", "PROGRAMS:"));
                h.Send("MANAGE:PROGRAM:TOGGLE;Paint;0;anna");
                Assert.Equal("PROGRAMS:0Paint", h.Ask("MANAGE:PROGRAM:LIST", "PROGRAMS:"));
                h.Send("MANAGE:PROGRAM:TOGGLE;Paint;1;anna");
                h.Send("MANAGE:PROGRAM:TOGGLE;Paint;1;ben");
                Assert.Equal("PROGRAMS:1Paint", h.Ask("MANAGE:PROGRAM:LIST", "PROGRAMS:"));
                h.Send("MANAGE:PROGRAM:TOGGLE;Paint;0;ben");
                Assert.Equal("PROGRAMS:2Paint", h.Ask("MANAGE:PROGRAM:LIST", "PROGRAMS:"));
                h.Stop();
                h.Start();
                // The per-child flags and the mixed 2 survive a restart.
                Assert.Equal("PROGRAMS:2Paint", h.Ask("MANAGE:PROGRAM:LIST", "PROGRAMS:"));
                Assert.Equal("PROGRAMS:1Paint", h.Ask("MANAGE:PROGRAM:LIST;anna", "PROGRAMS:"));
                Assert.Equal("PROGRAMS:0Paint", h.Ask("MANAGE:PROGRAM:LIST;ben", "PROGRAMS:"));
                // A toggle with no name overrides each child's own flag.
                h.Send("MANAGE:PROGRAM:TOGGLE;Paint;0");
                Assert.Equal("PROGRAMS:0Paint", h.Ask("MANAGE:PROGRAM:LIST;anna", "PROGRAMS:"));
            }
        }
    }
}
