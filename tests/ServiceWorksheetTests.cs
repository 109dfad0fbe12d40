/*
 * Covers worksheets and reporting: a child lists, fetches and answers worksheets for reward time,
 * and an administrator reads the child report and security history. Start seeds a child with two
 * owned sheets and their attempt rows. It then stops the service, writes the worksheet bodies
 * through the static Server.database, closes that database and starts again before logging the
 * child in. S6 also reads the stored attempt back through Server.database after Stop.
 */
using System;
using System.IO;
using EducateMeCommon.Worksheets;
using EducateMeService;
using Xunit;

namespace EducateMe.Tests
{
    [Collection("Service")]
    public class ServiceWorksheetTests
    {
        /// <summary>
        /// The timestamp format of attempts.last_updated.
        /// </summary>
        static string Now { get { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); } }

        /// <summary>
        /// The child anna (ID 5, 10 minutes left, rewards capped at rewardMax ticks a day) owns
        /// sheets 77 and 78, each stored through Database.SaveWorksheet with an attempt row:
        /// 4 marks, 2 to pass, 10 minutes' reward doubled for a perfect mark. anna is logged in.
        /// </summary>
        static ServiceHarness Start(long rewardMax)
        {
            // lastcredit is now, so no fresh allowance is added at log-in and time left stays
            // 6000000000 ticks, 10 minutes.
            ServiceHarness h = new ServiceHarness(new[] { "anna", "dad:ADMIN" },
                "insert into users (ID, username, access, timeleft, lastcredit, dailyallowance, weekendallowance, dailyrewardmax, weekendrewardmax, rewardstoday) values (5, 'anna', 'Child', 6000000000, " + DateTime.Now.Ticks + ", 6000000000, 6000000000, " + rewardMax + ", " + rewardMax + ", 0)",
                "insert into owns values (5, 77), (5, 78)",
                "insert into attempts (user_id, sheet_id, last_updated, result, grade) values (5, 77, '" + Now + "', 0, 0), (5, 78, '" + Now + "', 0, 0)");
            // SaveWorksheet runs while the service is stopped, and the database is closed again
            // before Start.
            h.Stop();
            foreach (long id in new long[] { 77, 78 })
            {
                Worksheet ws = new Worksheet { ID = id, SheetName = "Sums " + id, SheetAuthor = "Dad", Subject = "Maths", Reward = TimeSpan.FromMinutes(10), RewardPerfectBonus = true };
                // One sum weighted 4 gives 4 total marks and a passing grade of 2.
                ws.Activities.Add(new ActivityMath("1 + 1 =", 2, 0) { MarkWeighting = 4 });
                Server.database.SaveWorksheet(ws);
            }
            Server.database.Close();
            h.Start();
            h.LogIn("anna");
            return h;
        }

        [Fact]
        public void S6_ChildListsGetsAndPassesAWorksheet()
        {
            using (ServiceHarness h = Start(-1))
            {
                Assert.StartsWith("WORKSHEETS:78;Sums 78;", h.Ask("GETWORKSHEETS", "WORKSHEETS:"));
                Assert.Equal("CANATTEMPT:True", h.Ask("GETCANATTEMPT", "CANATTEMPT:"));
                Assert.Equal("FEASIBLE:True", h.Ask("ISFEASIBLE77", "FEASIBLE:"));
                // Name, author, subject, 50 (2 passing marks of 4), the reward of 6000000000 ticks
                // and three flags.
                Assert.Equal("WORKSHEETINFO:Sums 77;Dad;Maths;50;6000000000;True;False;False", h.Ask("GETWORKSHEETINFO77", "WORKSHEETINFO:"));
                // The path follows the ten-character 'WORKSHEET:' prefix and points into the data
                // folder, and Worksheet reads it back.
                string file = h.Ask("GETWORKSHEET77", "WORKSHEET:").Substring(10);
                Assert.StartsWith(Path.Combine(h.Dir, "data", "worksheet"), file);
                using (Worksheet ws = new Worksheet(File.ReadAllBytes(file)))
                    Assert.Equal("77 Sums 77 4 2", ws.ID + " " + ws.SheetName + " " + ws.TotalMarks + " " + ws.PassingGrade);

                // 3 of 4 passes without the bonus: 10 + 10 minutes; the sheet is then done
                Assert.Equal("PASSED:6000000000.12000000000", h.Ask("ANSWERS.77.3", "PASSED:"));
                // A passed sheet cannot be attempted again.
                Assert.Equal("FEASIBLE:False", h.Ask("ISFEASIBLE77", "FEASIBLE:"));

                // Sheet 99 is unknown to every command.
                Assert.Equal("WORKSHEET:NOTFOUND", h.Ask("GETWORKSHEET99", "WORKSHEET:"));
                Assert.Equal("WORKSHEETINFO:ERROR", h.Ask("GETWORKSHEETINFO99", "WORKSHEETINFO:"));
                Assert.Equal("ANSWERS:NOTFOUND", h.Ask("ANSWERS.99.4", "ANSWERS:"));
                h.Stop();
                // The row stores result 2, the value S7 seeds for a pass, and the grade as
                // marks:total:passing.
                Assert.Equal("2 3:4:2", Server.database.GetString("select result || ' ' || grade from attempts where sheet_id=77;"));
                Server.database.Close();
            }
        }

        [Fact]
        public void S6_PerfectMarkDoublesTheRewardUpToTheDaysMaximum()
        {
            // Daily reward maximum of 15000000000 ticks, 25 minutes.
            using (ServiceHarness h = Start(15000000000))
            {
                // 4 of 4 earns the doubled 20 minutes: 6000000000 becomes 18000000000.
                Assert.Equal("PASSED:6000000000.18000000000", h.Ask("ANSWERS.77.4", "PASSED:"));
                // 20 more minutes would pass the 25-minute maximum: only 5 are given
                Assert.Equal("PASSED:18000000000.21000000000", h.Ask("ANSWERS.78.4", "PASSED:"));
                // With the day's maximum reached, no attempts are offered and fetching a sheet
                // answers NOCREDIT.
                Assert.Equal("CANATTEMPT:False", h.Ask("GETCANATTEMPT", "CANATTEMPT:"));
                Assert.Equal("WORKSHEET:NOCREDIT", h.Ask("GETWORKSHEET77", "WORKSHEET:"));
            }
        }

        [Fact]
        public void S6_SecondFailureEndsTheAttempts()
        {
            using (ServiceHarness h = Start(-1))
            {
                // One failure leaves the sheet open; the second closes it.
                Assert.Equal("FAILED", h.Ask("ANSWERS.77.1", "FAILED"));
                Assert.Equal("FEASIBLE:True", h.Ask("ISFEASIBLE77", "FEASIBLE:"));
                Assert.Equal("FAILED", h.Ask("ANSWERS.77.1", "FAILED"));
                Assert.Equal("FEASIBLE:False", h.Ask("ISFEASIBLE77", "FEASIBLE:"));
            }
        }

        [Fact]
        public void S7_ChildReportAndSecurityHistory()
        {
            // Ten days back, in the last_updated format.
            string old = DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd HH:mm:ss");
            // ben has -1 allowances, which the report shows as unlimited.
            using (ServiceHarness h = new ServiceHarness(new[] { "anna", "dad:ADMIN" },
                "insert into users (ID, username, access, timeleft, lastcredit, dailyallowance, weekendallowance) values (5, 'anna', 'Child', 6300000000, " + DateTime.Now.Ticks + ", 6000000000, 6000000000), (6, 'ben', 'Child', 0, 0, -1, -1)",
                // anna: passed, failed twice, failed once, and a pass ten days ago
                "insert into attempts (user_id, sheet_id, last_updated, result) values (5, 1, '" + Now + "', 2), (5, 2, '" + Now + "', 3), (5, 3, '" + Now + "', 1), (5, 4, '" + old + "', 2), (5, 5, '" + Now + "', 0)",
                "insert into securityexceptions values (" + DateTime.Now.AddDays(-10).ToString("yyyyMMddHHmmss") + ", 'anna', 'old')"))
            {
                h.LogIn("anna");
                // A child may not read the report.
                Assert.Equal("CHILDREPORT:DENIED", h.Ask("CHILDREPORT7", "CHILDREPORT:"));
                // This wrong password is what the seven-day history shows.
                Assert.Equal("ADMIN:DENIED", h.Ask("ADMINwrong", "ADMIN:"));
                h.LogIn("dad");
                // anna's 6300000000 ticks (10.5 minutes) show as 0:10, whole minutes only.
                Assert.Equal("CHILDREPORT:anna;0:10;1;3;2$ben;unlimited;0;0;0$", h.Ask("CHILDREPORT7", "CHILDREPORT:"));
                string history = h.Ask("SECURITYHISTORY7", "SECURITYHISTORY:");
                // With 7 the history holds only this test's wrong password, with a 14-digit
                // timestamp; the ten-day-old seeded entry appears only with 11.
                Assert.Matches("^SECURITYHISTORY:[0-9]{14};anna;A wrong administrator password was entered$", history);
                Assert.Contains(";old", h.Ask("SECURITYHISTORY11", "SECURITYHISTORY:"));
            }
        }
    }
}
