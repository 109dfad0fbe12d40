/*
 * Builds and keeps the service's list of user accounts by matching the Windows accounts on the
 * machine against rows in the SQLite store, then writes changes back with SQL text assembled from
 * StringTable fragments. RetrieveWindowsAccounts has to run first: it fills the shared users list
 * and sets currentuser, and GetUser, RetrieveCurrentUser, the DB update methods and the
 * web-service sync all read that list. Accounts with no stored row get a row through
 * CreateAccount, and stored rows with no Windows account stay in the list flagged Missing.
 * Controlled, non-hidden accounts are also pushed to the web service as children and can be
 * deleted there.
 */
using System;
using System.Data.SQLite;
using System.Collections.Generic;
using EducateMeCommon;

namespace EducateMeService
{
    public class AccountManager {
        public List<UserAccount> users;
        public UserAccount currentuser;

        /// <summary>
        /// Names that reconciliation skips: they are only logged and never added to users. The
        /// constructor fills the array.
        /// </summary>
        private string[] biz; // Built-in Users

        /// <summary>
        /// Reads the column as ticks. Any exception during the read gives a zero TimeSpan, so a
        /// column that cannot be read as Int64 counts as no time.
        /// </summary>
        TimeSpan GetTimeSpanNull(SQLiteDataReader db, int index) {
            try {
                return new TimeSpan(db.GetInt64(index));
            }
            catch {
                return new TimeSpan(0);
            }
        }

        /// <summary>
        /// Retries only once. The retry runs only if the service named by c_sec reports running
        /// after c_wmi is started with a 5000 argument.
        /// </summary>
        public void RetrieveWindowsAccounts(bool autoblock) {
            try {
                RetrieveWindowsAccountsDoIt(autoblock);
            }
            catch(Exception exc) {
                // Only a failure whose message contains c_storedidnotload is handled: a service is
                // started and the load retried once. Any other exception goes on to the caller.
                if (exc.Message.Contains(StringTable.c_storedidnotload)) {
                    Server.Log(StringTable.b_service_rebooting);
                    WindowsFunctions.StartService(StringTable.c_wmi, 5000); // Restart service and try again
                    if (WindowsFunctions.IsServiceRunning(StringTable.c_sec)) {
                        Server.Log(StringTable.b_finally_accounts_loaded);
                        RetrieveWindowsAccountsDoIt(autoblock);
                    }
                    else {
                        Server.Log(StringTable.b_unable_to_restart_service);
                        throw exc;
                    }
                }
                else
                    throw;
            }
        }
        /// <summary>
        /// Clears users, loads every stored row into uas, then pairs rows with Windows accounts by
        /// case-insensitive name. Leftover Windows accounts are created or skipped, and leftover
        /// rows become Missing entries.
        /// </summary>
        private void RetrieveWindowsAccountsDoIt(bool autoblock) {
            Server.Log(StringTable.b_retrieving_windows_accounts);
            users.Clear();
            // Placeholder so currentuser is never null after a load. The name from GetLoggedInUser
            // is not used here.
            currentuser = new UserAccount("", false, false, new TimeSpan(0, 10, 0));
            WindowsFunctions.GetLoggedInUser();

            List<string> windowsaccounts = new List<string>(WindowsFunctions.GetAllUsers());

            List<UserAccount> uas = new List<UserAccount>();
            // Column layout used below: 0 name, 1 type, 2 access ticks, 3 last-credit ticks, 4 to
            // 8 time spans, 9 ID, 10 and 11 names, 12 grade, 13 allow-only-until ticks.
            SQLiteDataReader db = Server.database.Query(StringTable.d_sqlfindservice);
            while(db.Read()) {
                string type = db.GetString(1);
                // Column 2 is optional. A failed read leaves 0, which gives a zero TimeSpan.
                long accesstill = 0;
                try {
                    accesstill = db.GetInt64(2);
                }
                catch { }

                UserAccount ua = new UserAccount(db.GetString(0), type == StringTable.d_sqladmin, type == StringTable.d_sqlblock, new TimeSpan(accesstill));
                // A d_sqlignore row matches neither the admin nor the block type, so it is marked
                // Blocked explicitly here.
                if (type == StringTable.d_sqlignore) ua.Blocked = true;
                accesstill = 0;
                try {
                    accesstill = db.GetInt64(3);
                }
                catch { }
                // A zero or unreadable last credit becomes midnight yesterday. If today is day D
                // at 00:00, LastCredit becomes D minus one day at 00:00.
                if(accesstill == 0)
                    ua.LastCredit = DateTime.Today.Subtract(new TimeSpan(1, 0, 0, 0));
                else
                    ua.LastCredit = new DateTime(accesstill);

                // A failed read of column 13 leaves DateTime.MinValue (zero ticks).
                DateTime forever = DateTime.MinValue;
                accesstill = forever.Ticks;
                try {
                    accesstill = db.GetInt64(13);
                }
                catch { }

                ua.AllowOnlyUntil = new DateTime(accesstill);

                ua.DailyTimeAllowance = GetTimeSpanNull(db, 4);
                ua.WeekendTimeAllowance = GetTimeSpanNull(db, 5);
                ua.DailyRewardMaximum = GetTimeSpanNull(db, 6);
                ua.WeekendRewardMaximum = GetTimeSpanNull(db, 7);
                ua.RewardsEarntToday = GetTimeSpanNull(db, 8);
                // The ID is read without a guard. An unreadable column 9 ends the load with an
                // exception, which RetrieveWindowsAccounts then inspects.
                ua.ID = db.GetInt32(9);
                try { ua.FullName = db.GetString(10); } catch { }
                try { ua.SchoolName = db.GetString(11); } catch { }
                try { ua.Grade = db.GetInt32(12); } catch { }

                uas.Add(ua);
            }
            // The reader is closed before CreateAccount and UpdateUserInDB below issue their own
            // statements.
            db.Close();
            db.Dispose();

            // On a match, both entries are removed and x is decremented so the next Windows
            // account moves into the same index, and break restarts the inner scan. Example:
            // windows [A,B], uas [b,a]. A matches uas[1] and x goes to -1 then back to 0, where B
            // matches uas[0].
            for(int x = 0; x < windowsaccounts.Count; x++)
                for(int y = 0; y < uas.Count; y++)
                    if(Compare(uas[y].Username, windowsaccounts[x])) {
                        // The d_sqladminname account is forced to admin and uncontrolled whatever
                        // its stored type says.
                        if(uas[y].Username == StringTable.d_sqladminname) {
                            uas[y].Administrator = true;
                            uas[y].Controlled = false; // overrides the sql if found
                        }

                        // Hidden or Missing accounts skip the password query and count as having
                        // one, so the warning below is logged only for visible accounts.
                        uas[y].Hidden = WindowsFunctions.WindowsAccount_IsHidden(uas[y].Username);
                        if (!uas[y].Hidden && !uas[y].Missing)
                            uas[y].HasPassword = WindowsFunctions.WindowsAccount_HasPassword(uas[y].Username);
                        else uas[y].HasPassword = true;
                        if(!uas[y].HasPassword)
                            Server.LogSecurityException(Language.GetString(StringTable.d_admin_wo_password).Replace(StringTable.d_occurance_username, uas[y].Username));

                        users.Add(uas[y]);
                        windowsaccounts.RemoveAt(x--);
                        uas.RemoveAt(y);

                        break;
                    }

            // Windows accounts left here have no stored row. The branches are tried in order.
            foreach(string str in windowsaccounts) {
                // Built-in names get no row and no entry in users.
                if (Array.IndexOf(biz, str) != -1)
                    Server.Log(str + " - built in");
                else if(str == StringTable.b_osunixuser || str == StringTable.b_admin_built_in)
                    CreateAccount(str, true, false);
                else if(str == StringTable.b_defaultaccount) {
                    if(WindowsFunctions.WindowsAccount_Disable(str))
                        Server.LogSecurityException(Language.GetString(StringTable.b_disable_windows_account_done));
                }
                else if(autoblock) {
                    // With autoblock set, an unknown account is created non-admin and blocked, and
                    // this is logged as a security exception.
                    Server.LogSecurityException(Language.GetString(StringTable.d_auto_blocked_windows_account).Replace(StringTable.d_occurance_username, str));
                    CreateAccount(str, false, true);
                }
                else {
                    // Without autoblock, the Windows account type decides. Non-admins become
                    // controlled with 15 minutes on weekdays and 1 hour at weekends.
                    WindowsFunctions.WindowsAccountType type
                        = WindowsFunctions.WindowsAccount_GetType(str);
                    bool admin = (type == WindowsFunctions.WindowsAccountType.ADMIN);
                    CreateAccount(str, admin, false);
                    // Finds the entry CreateAccount just added to users, so the settings below
                    // change that same object before UpdateUserInDB saves them.
                    UserAccount ua = GetUser(str);
                    ua.Controlled = !admin;
                    ua.Hidden = (type == WindowsFunctions.WindowsAccountType.HIDDEN);
                    if(ua.Controlled) {
                        ua.DailyTimeAllowance = new TimeSpan(0, 15, 0);
                        ua.WeekendTimeAllowance = new TimeSpan(1, 0, 0);
                        // Runs after both allowances are set, so TimeLeft starts from the values
                        // just assigned.
                        ua.TimeLeft = ua.TimeAllowance;
                    }
                    UpdateUserInDB(ua);
                }
            }

            // Stored rows with no Windows account stay in users flagged Missing. HasPassword is
            // set true so no password warning is raised for them.
            while(uas.Count > 0) {
                uas[0].Missing = true;
                uas[0].HasPassword = true;
                users.Add(uas[0]);
                uas.RemoveAt(0);
            }

            foreach(UserAccount ua in users)
                Server.Log(ua.Username + " - " +
                    (ua.Controlled ? StringTable.b_controlled : "") +
                    (ua.Administrator ? StringTable.b_admin : "") +
                    (ua.Blocked ? StringTable.b_blocked : "") +
                    (ua.Missing ? StringTable.b_missing : "")
                );
        }

        /// <summary>
        /// Adds the account to users, inserts a row with its name, access type, time left and a
        /// timestamp of 0, and reads the new row's ID back by name. It then writes the time columns
        /// through UpdateUserTimeInDB.
        /// </summary>
        public UserAccount CreateAccount(string name, bool admin, bool blocked) {
            // The constructor takes (controlled, admin), as at line 70: a new account starts
            // uncontrolled and admin is passed in the third position.
            UserAccount ua = new UserAccount(name, false, admin, new TimeSpan(0, 5, 0));
            // Set before the insert so that AccountTypeString writes the blocked state into the
            // row.
            ua.Blocked = blocked;
            ua.HasPassword = WindowsFunctions.WindowsAccount_HasPassword(ua.Username);
            users.Add(ua);

            // Apostrophes in the name become "^". Every lookup by name applies the same
            // replacement, so stored names and queries match.
            Server.database.Insert(StringTable.d_sqlcreateuser, new string[]
                {
                    StringTable.d_sqlname,
                    StringTable.d_sqlaccess,
                    StringTable.d_sqltimeleft,
                    StringTable.d_sqltimestamp,
                },
                new string[] { 
                    '\'' + name.Replace("'", "^") + '\'',
                    '\'' + ua.AccountTypeString(false) + '\'',
                    ua.TimeLeft.Value.Ticks.ToString(),
                    "0",
                }
            );
            // The ID is fetched by username after the insert, so this depends on the name query
            // finding the row just written.
            ua.ID = Server.database.GetInt(StringTable.d_sqlfinduser + ua.Username.Value.Replace("'", "^") + StringTable.d_sqlendquotedex);

            UpdateUserTimeInDB(ua);

            return ua;
        }

        /// <summary>
        /// A null or empty login gives a blank account. Otherwise the last case-insensitive match
        /// in users wins. An unmatched b_administrator login gets a dummy account that is not added
        /// to users, and any other unmatched name is created and stored. A non-empty name needs
        /// currentuser to be non-null already, which a prior load ensures.
        /// </summary>
        public UserAccount RetrieveCurrentUser() {
            string username = WindowsFunctions.GetLoggedInUser();
            if(username == null || username.Length == 0)
                currentuser = new UserAccount();
            foreach(UserAccount ua in users)
                if(Compare(ua.Username, username))
                    currentuser = ua;

            if(username != null && username.Length > 0)
                if(!Compare(currentuser.Username, username))
                    if(username == StringTable.b_administrator)
                        currentuser = new UserAccount(StringTable.b_dummy_admin_account, false, true, new TimeSpan(-1));
                    else
                        currentuser = CreateAccount(username, false, true);

            return currentuser;
        }

        /// <summary>
        /// Returns the first case-insensitive match, or null when no entry matches.
        /// </summary>
        public UserAccount GetUser(string username) {
            foreach(UserAccount ua in users)
                if(Compare(ua.Username, username))
                    return ua;

            return null;
        }

        /// <summary>
        /// Writes TimeLeft, LastCredit and RewardsEarntToday as ticks to the row matched by the
        /// "^"-escaped username.
        /// </summary>
        public void UpdateUserTimeInDB(UserAccount ua) {
            Server.database.NonQuery(StringTable.c_time_dbupdate_1 +
                ua.TimeLeft.Value.Ticks + StringTable.c_time_dbupdate_2 +
                ua.LastCredit.Value.Ticks + StringTable.c_time_dbupdate_3 +
                ua.RewardsEarntToday.Value.Ticks + StringTable.c_time_dbupdate_4 +
                ua.Username.Value.Replace("'", "^") + StringTable.d_sqlendquote);
            Server.Log(StringTable.c_time_dbupdate_5 + ua.Username + StringTable.c_time_dbupdate_6);
        }

        /// <summary>
        /// Writes the account type, allowances, names, grade and allow-only-until to the row
        /// matched by username, then the time columns.
        /// </summary>
        public void UpdateUserInDB(UserAccount ua) {
            Server.database.NonQuery(StringTable.d_sqlupdatebase +
                ua.AccountTypeString(false) + StringTable.d_sqlupdatebase_1 +
                ua.DailyTimeAllowance.Value.Ticks + StringTable.d_sqlupdatebase_2 +
                ua.WeekendTimeAllowance.Value.Ticks + StringTable.d_sqlupdatebase_3 +
                ua.DailyRewardMaximum.Value.Ticks + StringTable.d_sqlupdatebase_4 +
                ua.WeekendRewardMaximum.Value.Ticks + StringTable.d_sqlupdatebase_5 +
                ua.FullName.Value.Replace("'", "^") + StringTable.d_sqlupdatebase_6 +
                ua.SchoolName.Value.Replace("'", "^") + StringTable.d_sqlupdatebase_7 +
                ua.Grade.Value + StringTable.d_sqlupdatebase_8 +
                ua.AllowOnlyUntil.Value.Ticks + StringTable.d_sqlupdatebase_9 +
                ua.Username.Value.Replace("'", "^") + StringTable.d_sqlendquoteexc);
            UpdateUserTimeInDB(ua);
        }
        /// <summary>
        /// Any exception silently stops the loop, so users after the failing one are not written.
        /// </summary>
        public void UpdateAllUsersInDB() {
            try {
                foreach(UserAccount ua in users) {
                    UpdateUserInDB(ua);
                    UpdateUserTimeInDB(ua);
                }
            }
            catch { }
        }
        /// <summary>
        /// Removes only the first match from users. The break matters because the next foreach step
        /// would throw after the list is modified. The DB delete uses the name as given, not the
        /// stored spelling.
        /// </summary>
        public void DeleteUser(string username) {
            foreach(UserAccount ua in users)
                if(Compare(ua.Username, username)) {
                    users.Remove(ua);
                    break;
                }
            Server.database.NonQuery(StringTable.d_deletesql_1 + username.Replace("'", "^") + StringTable.d_deletesql_2);
        }
        /// <summary>
        /// Merges a Missing row into a blocked Windows account of another name. The missing entry
        /// takes over the blocked account's username and keeps its own ID and settings. The server
        /// record is updated for the merged child (a blocked account is never sent), the blocked row
        /// is removed via c_sqlwhitelister by its ID, and it is dropped from users.
        /// </summary>
        public void FixUser(string missing, string blocked) {
            // Both names must exist in users. A null from GetUser makes the next line throw.
            UserAccount ua = GetUser(missing);
            UserAccount ub = GetUser(blocked);
            ua.Username = ub.Username;
            ua.Missing = false;
            UpdateChildAtServer(ua, false);
            UpdateChildAtServer(ub, true);

            Server.database.NonQuery(StringTable.c_sqlwhitelister + ub.ID + StringTable.c_sqlwhitelisterend);
            Server.database.NonQuery(StringTable.c_sqlupdateservice + StringTable.d_sqlname + StringTable.d_sqlequal
                + ua.Username.Value.Replace("'", "^") + StringTable.c_sqlwhere + StringTable.c_sqlid
                + StringTable.d_sqlequal + ua.ID + StringTable.c_sqlwhitelisterend);

            users.Remove(ub);
        }

        /// <summary>
        /// Counts three kinds of records for the account's ID since now minus dayshistory days. For
        /// dayshistory 7, the cutoff is the moment seven days ago formatted with c_sqldateformat.
        /// Any failure returns {-1,-1,-1}.
        /// </summary>
        public int[] GetUserReport(UserAccount ua, int dayshistory) {
            try {
                int rpt = Server.database.GetInt(StringTable.d_wsrp1 + ua.ID +
                    StringTable.c_reportsqlstart2 + DateTime.Now.Subtract(new TimeSpan(dayshistory, 0, 0, 0)).ToString(StringTable.c_sqldateformat) +
                    ";");
                int atmp = Server.database.GetInt(StringTable.d_at1 + ua.ID +
                    StringTable.c_reportsqlstart2 + DateTime.Now.Subtract(new TimeSpan(dayshistory, 0, 0, 0)).ToString(StringTable.c_sqldateformat) +
                    ";");
                int wfc = Server.database.GetInt(StringTable.c_sqlwverip1 + ua.ID +
                    StringTable.c_reportsqlstart2 + DateTime.Now.Subtract(new TimeSpan(dayshistory, 0, 0, 0)).ToString(StringTable.c_sqldateformat) +
                    ";");
                return new int[] { rpt, atmp, wfc };
            }
            catch {
                return new int[] { -1, -1, -1 };
            }
        }
        /// <summary>
        /// Returns a flat array in which each stored row adds three strings in order: column 0 as a
        /// number, then columns 1 and 2. Callers must read the result in groups of three. Read
        /// errors are not caught here.
        /// </summary>
        public string[] GetSecurityExceptions(int dayshistory) {
            SQLiteDataReader db = Server.database.Query(StringTable.d_sqlvisits + DateTime.Now.Subtract(new TimeSpan(dayshistory, 0, 0, 0)).ToString(StringTable.c_sqldateformat) + StringTable.d_sqlendquoteexc);
            List<string> exceptions = new List<string>();
            while(db.Read()) {
                exceptions.Add(db.GetInt64(0).ToString());
                exceptions.Add(db.GetString(1));
                exceptions.Add(db.GetString(2));
            }
            db.Close();
            db.Dispose();
            return exceptions.ToArray();
        }

        /// <summary>
        /// Only controlled, visible accounts get new worksheets downloaded.
        /// </summary>
        public void UpdateAllSubscriptions() {
            foreach(UserAccount ua in users)
                if(ua.Controlled && !ua.Hidden)
                    WorksheetManager.DownloadNewWorksheets(ua.Username);
        }

        /// <summary>
        /// Re-sends the login request for the account's username and only logs the outcome. The
        /// caller is not told whether it worked.
        /// </summary>
        private void Retry(UserAccount ua)
        {
            Server.Log(StringTable.d_retrying_connection);
            string result = Server.webservice.AuthRequest(StringTable.c_reloginarl, new string[] { StringTable.c_username }, new string[] { ua.Username });
            if(!result.StartsWith(StringTable.d_autherror)) {
                Server.Log(StringTable.d_connection_retried + result);
                return;
            }
            Server.Log(StringTable.d_connection_retry_failed);
        }
        /// <summary>
        /// A controlled, visible account sends its details unless delete is set. Any other account
        /// that is neither Missing nor Blocked gets a delete request, including hidden or
        /// uncontrolled ones. From the update request, only a response starting with c_authmsg2 is
        /// logged.
        /// </summary>
        public void UpdateChildAtServer(UserAccount ua, bool delete) {
            if(ua.Controlled && !delete && !ua.Hidden) {
                string response = Server.webservice.AuthRequest(
                    StringTable.c_server_update_child_1,
                    new string[] {
                        StringTable.c_username,
                        StringTable.c_daytime,
                        StringTable.c_weektime,
                        StringTable.c_fullname,
                        StringTable.c_orgname,
                        StringTable.c_grade,
                    },
                    new string[] {
                        ua.Username,
                        ((int)ua.DailyTimeAllowance.Value.TotalMinutes).ToString(),
                        ((int)ua.WeekendTimeAllowance.Value.TotalMinutes).ToString(),
                        ua.FullName.Value,
                        ua.SchoolName.Value,
                        ua.Grade.Value.ToString(),
                    }
                );
                if(response.StartsWith(StringTable.c_authmsg2)) {
                    Server.Log(response);
                    return;
                }
            }
            else if(!ua.Missing && !ua.Blocked) {
                string result = Server.webservice.AuthRequest(StringTable.c_child_delete_1,
                    new string[] { StringTable.c_username },
                    new string[] { ua.Username });
                if(result.StartsWith(StringTable.d_autherror))
                    Server.Log(result);
            }
        }
        /// <summary>
        /// Logs in first if there is no web-service UID and gives up if that fails. Each
        /// controlled, visible account is updated, optionally re-logged first, and then the names
        /// are sent as one ";"-joined list without the trailing separator, so "ann;bob;" is sent as
        /// "ann;bob".
        /// </summary>
        public void UpdateAllChildrenAtServer(bool renew) {
            if (Server.webservice.UID == -1)
                if (!Server.LoginWebservice())
                    return;

            string users2server = "";
            foreach(UserAccount ua in users)
                if(ua.Controlled && !ua.Hidden) {
                    if(renew) Retry(ua);
                    UpdateChildAtServer(ua, false);
                    users2server += ua.Username + ";";
                }

            if(users2server.Length > 1)
                Server.webservice.AuthRequest(StringTable.c_update_child_2,
                    new string[] { StringTable.c_username_plural },
                    new string[] { users2server.Substring(0, users2server.Length - 1) });
        }

        /// <summary>
        /// Two nulls or equal strings match. Null against non-null never matches. Otherwise the
        /// names are compared after ToLower, so "Ann" matches "ann".
        /// </summary>
        public bool Compare(string username1, string username2) {
            if(username1 == username2)
                return true;

            if(username1 != null && username2 != null)
                if(username1.ToLower() == username2.ToLower())
                    return true;

            return false;
        }

        /// <summary>
        /// Counts every controlled entry, including hidden and Missing ones.
        /// </summary>
        public int NumberOfChildren() {
            int count = 0;
            foreach(UserAccount ua in users)
                if(ua.Controlled)
                    count++;

            return count;
        }

        /// <summary>
        /// Starts with an empty users list. currentuser stays null until a load or
        /// RetrieveCurrentUser sets it.
        /// </summary>
        public AccountManager() {
            users = new List<UserAccount>();
            biz = new string[] { StringTable.b_defaultaccount, StringTable.b_wdagutility, StringTable.b_guest };
        }
    }
}
