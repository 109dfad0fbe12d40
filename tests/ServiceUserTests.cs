/*
 * Exercises account management over MANAGE:USER commands together with the Windows accounts the
 * harness keeps: adding, listing, setting, looking up, deleting and joining users, and the replies
 * for unknown names. Add, set and delete show up in the harness's accounts folder, where a
 * password change can be read back. Activation code and update commands are checked against a web
 * service address nothing answers on.
 */
using System;
using EducateMeCommon;
using Xunit;

namespace EducateMe.Tests
{
    [Collection("Service")]
    public class ServiceUserTests
    {
        [Fact]
        public void S9_UsersAreListedAddedSetAndDeleted()
        {
            using (ServiceHarness h = new ServiceHarness(new[] { "anna", "dad:ADMIN" }))
            {
                // Adding creates the Windows account with the given password and a Child row; the
                // same add again fails.
                Assert.Equal("ADDUSER:OK", h.Ask("MANAGE:USER:ADD;bob;pw1;Child", "ADDUSER:"));
                Assert.Equal("ADDUSER:FAILED", h.Ask("MANAGE:USER:ADD;bob;pw1;Child", "ADDUSER:"));
                Assert.Contains("password=pw1", h.Windows("accounts/bob"));
                Assert.Contains("bob:Child:1;", h.Ask("MANAGE:USER:LIST", "USERS:"));

                // offline, a child set starts with the day's allowance
                long until = new DateTime(2030, 1, 1).ToBinary();
                // SET takes access, weekday and weekend allowance, two reward maxima, grade,
                // school, full name, time to add, allow-only-until as a DateTime binary, and the
                // new password last.
                Assert.Equal("SETUSER:OK", h.Ask("MANAGE:USER:SET;bob;Child;600000000;600000000;300000000;400000000;4;Hill School;Bob Smith;0;" + until + ";pw2", "SETUSER:"));
                // INFO puts the full name before the school, the reverse of SET, and shows time
                // left where SET took time to add: 0 added still leaves the weekday 600000000.
                Assert.Equal("USERINFO:bob;Child;600000000;600000000;300000000;400000000;Bob Smith;Hill School;4;600000000;" + until, h.Ask("MANAGE:USER:INFO;bob", "USERINFO:"));
                Assert.Contains("password=pw2", h.Windows("accounts/bob"));
                // an adult keeps his 5 minutes and gets one more
                Assert.Equal("SETUSER:OK", h.Ask("MANAGE:USER:SET;dad;Adult;600000000;600000000;-1;-1;0;;;600000000;0;", "SETUSER:"));
                // 3000000000 ticks left plus 600000000 added gives 3600000000.
                Assert.Equal("USERINFO:dad;Adult;600000000;600000000;-1;-1;;;0;3600000000;0", h.Ask("MANAGE:USER:INFO;dad", "USERINFO:"));

                // Before any log-in there is no current user.
                Assert.Equal("NOCURRENTUSER", h.Ask("MANAGE:USER:CURRENT", "NOCURRENTUSER"));
                h.LogIn("anna");
                Assert.Equal("CURRENTUSER:anna", h.Ask("MANAGE:USER:CURRENT", "CURRENTUSER:"));
                // a Windows account made after the start takes over from anna: it is kept, blocked
                WindowsFunctions.WindowsAccount_Create("zed", "pw");
                h.LogIn("zed");
                Assert.Equal("CURRENTUSER:zed", h.Ask("MANAGE:USER:CURRENT", "CURRENTUSER:"));

                // Deleting removes the row and empties the account file.
                Assert.Equal("DELUSER:OK", h.Ask("MANAGE:USER:DELETE;bob", "DELUSER:"));
                Assert.Equal("", h.Windows("accounts/bob"));
                Assert.DoesNotContain("bob:", h.Ask("MANAGE:USER:LIST", "USERS:"));
            }
        }

        [Fact]
        public void S9_FixJoinsAMissingChildToABlockedAccountAndUnknownUsersAreRefused()
        {
            // olduser has a row but no account; newkid has an account and a Blocked row.
            using (ServiceHarness h = new ServiceHarness(new[] { "anna", "newkid" },
                "insert into users (ID, username, access, timeleft, lastcredit, dailyallowance, weekendallowance) values (8, 'olduser', 'Child', 0, 0, 900000000, 900000000), (9, 'newkid', 'Blocked', 0, 0, 0, 0)"))
            {
                Assert.Contains("newkid:Blocked:1;", h.Ask("MANAGE:USER:LIST", "USERS:"));
                // FIX moves olduser's settings onto newkid and drops the olduser row, so newkid
                // becomes a Child with the 900000000 allowance.
                Assert.Equal("FIXUSER:OK", h.Ask("MANAGE:USER:FIX;olduser;newkid", "FIXUSER:"));
                string users = h.Ask("MANAGE:USER:LIST", "USERS:");
                Assert.Contains("newkid:Child:1;", users);
                Assert.DoesNotContain("olduser", users);
                Assert.StartsWith("USERINFO:newkid;Child;900000000;", h.Ask("MANAGE:USER:INFO;newkid", "USERINFO:"));

                Assert.Equal("USERINFO:NOTFOUND", h.Ask("MANAGE:USER:INFO;nobody", "USERINFO:"));
                // Unknown names get NOTFOUND from INFO, SET and DELETE alike.
                Assert.Equal("SETUSER:NOTFOUND", h.Ask("MANAGE:USER:SET;nobody;Child;1;1;1;1;1;;;0;0;", "SETUSER:"));
                Assert.Equal("DELUSER:NOTFOUND", h.Ask("MANAGE:USER:DELETE;nobody", "DELUSER:"));
                // Missing cannot be set by hand.
                Assert.Equal("SETUSER:REFUSED", h.Ask("MANAGE:USER:SET;anna;Missing;1;1;1;1;1;;;0;0;", "SETUSER:"));
            }
        }

        [Fact]
        public void S11_ActivationCodeAndUpdateWithoutTheWebService()
        {
            // Port 1 on the loopback address gets no answer, so web calls fail.
            using (ServiceHarness h = new ServiceHarness(new[] { "anna" }, "update settings set activationcode='ABC-123', servicehost='http://127.0.0.1:1'"))
            {
                Assert.Equal("CODE:ABC-123", h.Ask("MANAGE:CODE", "CODE:"));
                // The update check reports failure, and there is no update file to hand out.
                Assert.Equal("UPDATE:CHECKFAILED", h.Ask("MANAGE:CHECKUPDATE", "UPDATE:"));
                Assert.Equal("NOUPDATEFILE", h.Ask("GETUPDATE", "NOUPDATEFILE"));
            }
        }
    }
}
