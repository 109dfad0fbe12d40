/*
 * Checks start-up, time accounting and the watchdog, partly through commands and partly by
 * reaching into the service: the Database class directly, the private lastTick field of Server by
 * reflection, and files in the harness directory that the service reads for power state and its
 * startup entry. User and Rest are concatenated around a values tuple to seed account rows in
 * ticks. Time reads the remaining ticks, and WaitForLogOff polls the harness's record of log-offs.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using EducateMeService;
using MemoryGuardian;
using Xunit;

namespace EducateMe.Tests
{
    [Collection("Service")]
    public class ServiceTests
    {
        /// <summary>
        /// Online mode without a password; the tests that omit it leave the setting unchanged.
        /// </summary>
        const string Online = "update settings set onlinemode='1'";
        // A stored account: ('name', 'type', timeleft, lastcredit (0: yesterday), daily, weekend allowance) in ticks.
        const string User = "insert into users (username, access, timeleft, lastcredit, dailyallowance, weekendallowance, dailyrewardmax, weekendrewardmax, rewardstoday, grade, allowonlyuntil) values ";
        /// <summary>
        /// Closes the tuple: both reward maxima -1, no rewards today, grade 0 and allow-only-until
        /// 0.
        /// </summary>
        const string Rest = ", -1, -1, 0, 0, 0)";

        /// <summary>
        /// Unlike Ticks in ServiceLocalTests there is no wait before asking.
        /// </summary>
        static long Time(ServiceHarness h)
        {
            return long.Parse(h.Ask("TICK", "TIME:").Substring(5));
        }

        /// <summary>
        /// Polls once a second, at most 25 times, then asserts, so a timeout fails with the record
        /// in the message.
        /// </summary>
        static void WaitForLogOff(ServiceHarness h, string line)
        {
            for (int i = 0; i < 25 && !h.Windows("logoffs").Contains(line); i++)
                Thread.Sleep(1000);
            Assert.Contains(line, h.Windows("logoffs"));
        }

        [Fact]
        public void S1_StartUpPairsAccountsAndKeepsTheDatabaseEncrypted()
        {
            // kid has a row but no Windows account; ben and dad have accounts but no rows.
            using (ServiceHarness h = new ServiceHarness(new[] { "anna", "ben", "dad:ADMIN" },
                User + "('anna', 'Child', 0, 0, 0, 0" + Rest, User + "('kid', 'Child', 0, 0, 0, 0" + Rest))
            {
                // kid shows as Missing, while ben gets a Child row and the administrator dad an
                // Adult one.
                string[] expected = { "anna:Child:1;", "kid:Missing:1;", "ben:Child:1;", "dad:Adult:1;" };
                string users = h.Ask("MANAGE:USER:LIST", "USERS:");
                Assert.All(expected, user => Assert.Contains(user, users));
                // Stopped, only the .encrypted copy remains, and the restart must read it back to
                // the same list.
                h.Stop();
                Assert.False(File.Exists(h.DatabaseFile));
                Assert.True(File.Exists(h.DatabaseFile + ".encrypted"));
                h.Start();
                users = h.Ask("MANAGE:USER:LIST", "USERS:");
                Assert.All(expected, user => Assert.Contains(user, users));
            }
        }

        [Fact]
        public void S1_ADatabaseWithNoFileYetIsMadeAndSavedEncrypted()
        {
            // A fresh name in the temp folder, so no file exists when Database opens it.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
            Database db = new Database(file);
            db.NonQuery("create table t (a);");
            // Close alone writes the .encrypted file, which the test then deletes.
            db.Close();
            Assert.True(File.Exists(file + ".encrypted"));
            File.Delete(file + ".encrypted");
        }

        [Fact]
        public void S1_AnOldUsersTableGetsItsIDsAndKeepsItsRows()
        {
            // Replaces users with a table lacking an ID column; INFO still finds the row after
            // start-up.
            using (ServiceHarness h = new ServiceHarness(new[] { "anna" }, "drop table users",
                "create table users (username VARCHAR(65535), access VARCHAR(65535), timeleft INTEGER, lastcredit INTEGER, dailyallowance INTEGER, weekendallowance INTEGER, dailyrewardmax INTEGER, weekendrewardmax INTEGER, rewardstoday INTEGER, allowonlyuntil INTEGER)",
                "insert into users (username, access, dailyallowance, weekendallowance) values ('anna', 'Child', 900000000, 900000000)"))
                Assert.StartsWith("USERINFO:anna;Child;900000000;", h.Ask("MANAGE:USER:INFO;anna", "USERINFO:"));
        }

        [Fact]
        public void S2_TimeRunsOutAndTheChildIsLoggedOff()
        {
            // anna gets 50000000 ticks (5 seconds) a day, bob is Blocked, carl gets an hour.
            using (ServiceHarness h = new ServiceHarness(new[] { "anna", "bob", "carl" }, Online,
                User + "('anna', 'Child', 0, 0, 50000000, 50000000" + Rest, User + "('bob', 'Blocked', 0, 0, 0, 0" + Rest,
                User + "('carl', 'Child', 0, 0, 36000000000, 36000000000" + Rest))
            {
                h.LogIn("anna");
                long left = Time(h);
                // Part of the 5 seconds may be spent before the reading, but some is left.
                Assert.InRange(left, 1, 50000000);
                Assert.Equal("STATUS:", h.Ask("STATUS", "STATUS:"));
                Assert.Equal("MODE:True", h.Ask("MODE", "MODE:"));
                // Sleeping for the remainder takes the clock to zero.
                Thread.Sleep(TimeSpan.FromTicks(left));
                Assert.NotNull(h.Ask("TICK", "TIMEUP"));
                // COUNTDOWN replies end with the reason for the coming log-off, and STATUS then
                // shows the same text.
                Assert.EndsWith(";Your time is up. You will be logged off.", h.Ask("TICK", "COUNTDOWN:"));
                Assert.Equal("STATUS:Your time is up. You will be logged off.", h.Ask("STATUS", "STATUS:"));
                // The newline after the name keeps this from matching a line with a suffix such as
                // '(switching user)'.
                WaitForLogOff(h, " anna\n");

                h.LogIn("carl");
                h.Send("SWITCHGuest"); // an account the service does not keep
                Assert.Equal("MODE:SWITCHINGUSER", h.Ask("MODE", "MODE:"));
                Assert.EndsWith(";Another user is logging in. You will be logged off.", h.Ask("TICK", "COUNTDOWN:"));
                // After LOGOUT the switch goes ahead and the log-off is recorded with its cause.
                h.Send("LOGOUT");
                WaitForLogOff(h, " carl (switching user)");
                h.LogIn("bob");
                // A Blocked account gets the countdown straight after log-in.
                Assert.EndsWith(";Your account is blocked. You will be logged off.", h.Ask("TICK", "COUNTDOWN:"));
            }
        }

        [Fact]
        public void S2_AllowanceOnceADayAndClockSetBack()
        {
            // 10 minutes on weekdays and 20 at weekends, 6000000000 and 12000000000 ticks.
            using (ServiceHarness h = new ServiceHarness(new[] { "anna" }, User + "('anna', 'Child', 0, 0, 6000000000, 12000000000" + Rest))
            {
                long allowance = DateTime.Today.DayOfWeek == DayOfWeek.Saturday || DateTime.Today.DayOfWeek == DayOfWeek.Sunday ? 12000000000 : 6000000000;
                h.LogIn("anna");
                // The 100000000-tick margin (10 seconds) covers time spent before the reading.
                Assert.InRange(Time(h), allowance - 100000000, allowance);
                // The computer clock is set back 10 minutes: the last tick lies in the future.
                typeof(Server).GetField("lastTick", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(h.Service, (DateTimeGuardian)DateTime.Now.AddMinutes(10));
                // Setting lastTick 10 minutes ahead takes 3000000000 ticks off the time left: on a
                // weekday 6000000000 falls to about 3000000000.
                Assert.InRange(Time(h), allowance - 3100000000, allowance - 3000000000);
                Assert.Contains(";The computer clock was set back", h.Ask("SECURITYHISTORY1", "SECURITYHISTORY:"));
                // Logging off and on credits no new allowance; the deduction stays.
                h.LogIn("");
                h.LogIn("anna");
                Assert.InRange(Time(h), allowance - 3100000000, allowance - 3000000000);
            }
        }

        [Fact]
        public void S3_BegPocketMoneyAndKeepAlive()
        {
            using (ServiceHarness h = new ServiceHarness(new[] { "anna" }, User + "('anna', 'Child', 0, 0, 6000000000, 6000000000" + Rest))
            {
                h.LogIn("anna");
                long t = Time(h);
                // KEEPRUNNING adds 300000000 ticks, 30 seconds, once; a second request is refused.
                Assert.Equal("KEEPRUNNING:OK", h.Ask("KEEPRUNNING", "KEEPRUNNING:"));
                Assert.InRange(Time(h) - t, 290000000, 300000000);
                Assert.Equal("KEEPRUNNING:REFUSED", h.Ask("KEEPRUNNING", "KEEPRUNNING:"));
                Assert.Equal("MODE:False", h.Ask("MODE", "MODE:"));
                t = Time(h);
                // Pocket money adds 1200000000 ticks, two minutes.
                Assert.Equal("POCKETMONEY:OK", h.Ask("MANAGE:POCKETMONEY", "POCKETMONEY:"));
                Assert.InRange(Time(h) - t, 1190000000, 1200000000);
                t = Time(h);
                // KEEPALIVE takes 3000000000 ticks, five minutes, off the time left; the
                // one-second margin covers counting between readings.
                h.Send("MANAGE:KEEPALIVE");
                Assert.InRange(t - Time(h), 3000000000, 3010000000);
            }
        }

        [Fact]
        public void S14_SuspendPausesTheClockAndASilentClientIsRestartedAndLoggedOff()
        {
            using (ServiceHarness h = new ServiceHarness(new[] { "anna" }, Online, User + "('anna', 'Child', 0, 0, 36000000000, 36000000000" + Rest))
            {
                h.LogIn("anna");
                h.Send("SWITCHanna"); // the client names its user: the 4-minute grace after log-in ends
                // Suspended in the power file halts the clock within the 1.5-second wait.
                File.WriteAllText(Path.Combine(h.Dir, "power"), "Suspended");
                Thread.Sleep(1500);
                long t = Time(h);
                Thread.Sleep(1000);
                // Equal readings a second apart show the clock halted.
                Assert.Equal(t, Time(h));
                File.WriteAllText(Path.Combine(h.Dir, "power"), "Running");
                Thread.Sleep(1500);
                // Back on Running it counts again, by at most 5 seconds.
                Assert.InRange(t - Time(h), 1, 50000000);
                // A suspend longer than the silent-client limit: the child stays logged in.
                File.WriteAllText(Path.Combine(h.Dir, "power"), "Suspended");
                // 16.5 seconds suspended; afterwards the child is still logged in and the history
                // has no stopped-reporting entry.
                Thread.Sleep(16500);
                File.WriteAllText(Path.Combine(h.Dir, "power"), "Running");
                Assert.InRange(t - Time(h), 0, 50000000);
                Thread.Sleep(1500);
                t = Time(h);
                Thread.Sleep(1000);
                Assert.InRange(t - Time(h), 1, 50000000);
                Assert.DoesNotContain("stopped reporting", h.Ask("SECURITYHISTORY1", "SECURITYHISTORY:"));

                // With the startup entry deleted and nothing sent (a null command), the test waits
                // up to 12 seconds for a PING and then for anna's log-off; the entry is back
                // afterwards, holding the tracker's path.
                File.Delete(Path.Combine(h.Dir, "startup", "EducateMe"));
                Assert.NotNull(h.Ask(null, "PING", 12000));
                WaitForLogOff(h, " anna\n");
                Assert.Equal("/TimeTracker.exe", h.Windows("startup/EducateMe"));
                Assert.Contains(";The time tracker stopped reporting", h.Ask("SECURITYHISTORY1", "SECURITYHISTORY:"));
            }
        }
    }
}
