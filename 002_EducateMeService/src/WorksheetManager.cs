/*
 * Keeps a local SQLite record of worksheets and of each user's attempts at them, and moves data
 * between that record and a web service. DownloadNewWorksheets hands a username to a background
 * thread through a static field. That thread lists the user's worksheet pairs from the service,
 * interleaves them with ReorderLinkOrder, downloads missing sheets through GetSheet, and records
 * ownership and a starting attempt row before sending a receipt for each. CanAttempt,
 * RecordAttempt and ReportResult read and update an attempt row's numeric result code and grade
 * text. NeedToUpload and UploadWorksheetResultsToWebservice then push flagged grades to the
 * service and clear their flags.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Data.SQLite;
using EducateMeCommon.Worksheets;

namespace EducateMeService
{
    public static class WorksheetManager
    {
        /// <summary>
        /// Multiplied together these two set the download cap in tProcGetAllSheetsAvailable:
        /// 1,048,576 × 4 = 4,194,304 counted bytes.
        /// </summary>
        const int regLength = 4;
        const double regTTL = (double)1024 * 1024;

        /// <summary>
        /// Hand-off slot between DownloadNewWorksheets and the worker thread: non-null means a
        /// username is waiting to be picked up, and the worker sets it back to null once it has
        /// copied it.
        /// </summary>
        static string username = null;
        /// <summary>
        /// Cached answer for NeedToUpload; once true it stays true until
        /// UploadWorksheetResultsToWebservice resets it.
        /// </summary>
        static bool needToUpload = false;


        /// <summary>
        /// Reads the attempt's numeric result code and maps it through AttemptString. Only codes 2
        /// (passed) and 3 (expired) block another attempt, so codes 0 and 1, or any other number,
        /// allow one.
        /// </summary>
        public static bool CanAttempt(int sheetID, UserAccount user)
        {
            string result = AttemptString(Server.database.GetInt("select result from attempts where sheet_id=" + sheetID + " and user_id=" + user.ID + ";"));
            if (result == null || result == "passed" || result == "expired")
                return false;
            return true;
        }


        /// <summary>
        /// A pass writes 2. A fail writes 1 when the stored code is 0, and 3 when it is already
        /// above 0, so a second failure after a first (1) marks the sheet expired. Only an existing
        /// attempt row is updated; rows are created in tProcGetAllSheetsAvailable.
        /// </summary>
        public static void RecordAttempt(long sheetID, UserAccount user, bool passed)
        {
            int result = 0;
            if (passed)
                result = 2;
            else
            {
                int expiredResult = Server.database.GetInt("select result from attempts where sheet_id=" + sheetID + " and user_id=" + user.ID + ";");
                if (expiredResult > 0)
                    result = 3;
                else
                    result = 1;
            }
            Server.database.NonQuery("update attempts set result=" + result + ", last_updated='" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "' where sheet_id=" + sheetID + " and user_id=" + user.ID + ";");
        }


        /// <summary>
        /// Codes 0 and 1 both map to "attempted", so CanAttempt treats them alike; an unknown code
        /// comes back as its decimal text, e.g. 5 gives "5".
        /// </summary>
        private static string AttemptString(int result)
        {
            switch (result)
            {
                case 0: // not attempted
                    return "attempted";
                case 1: // failed
                    return "attempted";
                case 2: // passed
                    return "passed";
                case 3: // expired
                    return "expired";
            }
            return result.ToString();
        }


        /// <summary>
        /// Asks the service for the user's list, read as comma-separated "first:second" number
        /// pairs, and turns each into a two-element array in the same order, e.g. "12:34,56:78"
        /// gives [12,34] and [56,78]. Entries without a colon are skipped, and a reply starting
        /// with "ERROR" returns null rather than an empty array.
        /// </summary>
        private static long[][] GetSheetLinks(string username)
        {
            string result = Server.webservice.AuthRequest(EducateMeCommon.WebServicePage.AuthAndList, new string[] { "findby" }, new string[] { username });
            if (!result.StartsWith("ERROR"))
            {
                string[] sheets = result.Split(',');
                List<long[]> theLinks = new List<long[]>();
                foreach (string linkID in sheets)
                {
                    string[] keyAndLink = linkID.Split(':');
                    if (keyAndLink.Length > 1)
                    {
                        long l = -1;
                        long.TryParse(keyAndLink[1], out l);
                        long r = -1;
                        long.TryParse(keyAndLink[0], out r);
                        if (r > -1 && l > -1)
                            theLinks.Add(new long[] { r, l });
                    }
                }
                return theLinks.ToArray();
            }
            return null;
        }


        /*
         *   DOWNLOAD and SAVE a single worksheet
         */

        private static int GetSheet(long link)
        {
            try
            {
                Server.Log("Beginning to download worksheet with link " + link + "...");
                // The service replies with the worksheet file as Base64 text. Bad data makes the
                // decode or the Worksheet parse throw, which lands in the catch below and returns
                // 0.
                string strEntry = Server.webservice.AuthRequest(EducateMeCommon.WebServicePage.AuthAndGetAttachedFile, new string[] { "guid" }, new string[] { link.ToString() });
                byte[] data = Convert.FromBase64String(strEntry);
                Worksheet newWorksheet = new Worksheet(data);
                Server.Log("Retrieved a file with " + data.Length.ToString() + " bytes that contains a worksheet by the name of '" + newWorksheet.SheetName + "'");
                int dataSize = Server.database.SaveWorksheet(newWorksheet.ID, newWorksheet.SheetName, data); // returns number of bytes allocated to this worksheet
                // The counted size is the Base64 text length doubled, e.g. 1,000 characters counts
                // as 2,000; this feeds the total that caps the download loop.
                if (dataSize > 0)
                    return strEntry.Length * 2; // number of bytes of registry size
                else
                    return 0;
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed; the 0 return leaves the sheet missing from
                // the database, which the caller checks next.
                Server.Log("Danger! Some error: " + e.Message + "  " + e.StackTrace);
                Thread.Sleep(500);
            }
            // some kind of error
            return 0;
        }


        /*
         *   DOWNLOAD all existing worksheets?
         */

        public static void DownloadNewWorksheets(string username)
        {
            // Spins until the previous worker has copied its username, so back-to-back calls can't
            // overwrite a name that hasn't been read yet.
            while (WorksheetManager.username != null)
                Thread.Sleep(10); // ensure we don't stomp on ourselves

            WorksheetManager.username = username;
            Thread t = new Thread(tProcGetAllSheetsAvailable);
            t.Start();
            Thread.Sleep(10); // give it a chance to send and let the username null
        }


        private static void tProcGetAllSheetsAvailable()
        {
            string uname = username; // copy it since it might change soon
            username = null;
            try
            {
                // When UID is -1, nothing is fetched and the thread ends.
                if (Server.webservice.UID == -1)
                {
                    Server.Log("For some reason the service has attempted to download new sheets while NOT logged in to the webservice.");
                    return;
                }
                Server.Log("Starting to download worksheets for user '" + uname + "'");
                double totalSize = 0;
                int numSheets = 0;
                // If the list request fails this is null, and the loop below throws; the catch at
                // the end logs it and the thread exits.
                long[][] available = GetSheetLinks(uname);

                long[][] range = ReorderLinkOrder(available);

                // The first number of each pair is used as the database worksheet ID and as the
                // download key; the second is sent back in the receipt as GUID.
                foreach (long[] ids in range) // collect all the possible worksheets
                {
                    Server.Log("Found worksheet with link ID " + ids[0] + " from user '" + uname + "' on worksheet ID " + ids[1]);

                    // Only missing sheets are downloaded and added to totalSize. The second
                    // existence check then tells whether the sheet is now present, either from
                    // this download or from before.
                    if (!Server.database.WorksheetExists(ids[0]))
                        totalSize += GetSheet(ids[0]);
                    if (Server.database.WorksheetExists(ids[0]))
                    {
                        Server.Log("Sending receipt for downloaded file(s) due to user '" + uname + "'.");
                        // Single quotes in the name are replaced with ^ before it is spliced into
                        // the SQL text.
                        int userID = Server.database.GetInt("select ID from users where username='" + (uname ?? "").Replace("'", "^") + "'");
                        // New rows start with result 0 and grade 0, which CanAttempt treats as
                        // attemptable.
                        if (Server.database.GetInt("select count(*) from attempts where user_id=" + userID + " and sheet_id=" + ids[0] + ";") == 0) // don't erase results for repeat attempts
                            Server.database.Insert("attempts", new string[] { "user_id", "sheet_id", "last_updated", "result", "grade" }, new string[] { ("'" + userID + "'"), ids[0].ToString(), "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'", "0", "0" } );
                        // The not-exists guard keeps repeat downloads from adding duplicate
                        // ownership rows.
                        Server.database.NonQuery("insert into owns (owner, worksheet) select ?, ? where not exists (select 1 from owns where owner=? and worksheet=?);", userID, ids[0], userID, ids[0]);
                        Server.webservice.AuthRequest(EducateMeCommon.WebServicePage.ReceivedFile, new string[] { "Username", "GUID", "SheetID" }, new string[] { uname, ids[1].ToString(), ids[0].ToString() }); // acknowledge that we got it
                        numSheets++;
                        Server.Log("Receipt sent. Received worksheet '" + ids[0] + "'.");
                    }
                    else
                    {
                        // Reached when the sheet is still absent after GetSheet, so the loop stops
                        // at the first failed download.
                        Server.Log("Stopped having received a worksheet that was already downloaded.");
                        break; // stop when we get to one we have already
                    }
                    // Example: if each downloaded sheet counts 1,500,000, the total is 3,000,000
                    // after two sheets and 4,500,000 after the third, which passes 4,194,304 and
                    // ends the loop.
                    if (totalSize >= regTTL * regLength)
                    {
                        Server.Log("Service has grabbed all the worksheets it can for user '" + uname + "'.");
                        break;
                    }
                }
            }
            catch
            {
                Server.Log("Error in entire client process of trying to get new worksheets.");
            }
        }

        /// <summary>
        /// Groups rows by their second number, keeping groups in first-seen order, then takes one
        /// row from each group per pass. Example: (a,1),(b,1),(c,2),(d,1) gives groups 1:[a,b,d]
        /// and 2:[c], and the result a, c, b, d; no rows are dropped or added.
        /// </summary>
        private static long[][] ReorderLinkOrder(long[][] available)
        {
            List<List<long[]>> soFarTables = new List<List<long[]>>();
            List<long> soFarIDs = new List<long>();
            foreach (long[] row in available)
            {
                long sheetid = row[1];
                int soFarIndex = soFarIDs.IndexOf(sheetid);
                if (soFarIndex == -1)
                {
                    soFarIDs.Add(sheetid);
                    soFarTables.Add(new List<long[]>());
                    soFarIndex = soFarIDs.IndexOf(sheetid);
                }
                soFarTables[soFarIndex].Add(row);
            }
            bool need = true;

            List<long[]> reordered = new List<long[]>();

            // A pass sets need only when some group still had a row, so the loop ends after the
            // first pass that finds every group empty.
            while (need)
            {
                need = false;
                for (int i = 0; i < soFarIDs.Count; i++)
                {
                    if (soFarTables[i].Count > 0)
                    {
                        need = true;
                        reordered.Add(soFarTables[i][0]);
                        soFarTables[i].RemoveAt(0);
                    }
                }
            }

            foreach (long[] wsid in reordered)
                Server.Log("Picked up reordered worksheetguid " + wsid[0] + " for worksheetID " + wsid[1]);
            return reordered.ToArray();
        }


        /// <summary>
        /// Only rows with author_needs_result=1 are picked up for upload, so a sheet that doesn't
        /// return grades to its author is flagged but never sent. Example: grade 7 of 10 with
        /// passing 5 stores "7:10:5".
        /// </summary>
        public static void ReportResult(UserAccount user, Worksheet ws, int grade)
        {
            int showResultsToAuthor = 0;
            if (ws.ReturnsGradeToAuthor)
                showResultsToAuthor = 1;
            // The grade column gets "grade:total:passing" text, which
            // UploadWorksheetResultsToWebservice splits into three parts at the colons; result
            // keeps the code RecordAttempt gave.
            Server.database.NonQuery("update attempts set author_needs_result=" + showResultsToAuthor + ", grade='" + grade + ":" + ws.TotalMarks + ":" + ws.PassingGrade + "', needs_upload=1 where sheet_id=" + ws.ID + " and user_id=" + user.ID + ";");
        }

        public static int UploadWorksheetResultsToWebservice()
        {
            int worksheetsUploaded = 0;
            // The join keeps only attempts whose worksheet and user rows both exist and whose two
            // flags are both set.
            SQLiteDataReader reader = Server.database.Query("select attempts.grade, users.username, attempts.sheet_id, users.id from attempts, worksheets, users where worksheets.id=attempts.sheet_id and users.id=attempts.user_id and attempts.needs_upload=1 and attempts.author_needs_result=1;");
            while (reader.Read())
            {
                // Indexes 0 to 2 below need the three-part text that ReportResult writes; a grade
                // value without two colons throws here.
                string[] gradeAndMaxMarks = reader.GetString(0).Split(':');
                string username = reader.GetString(1);
                long sheetid = reader.GetInt64(2);
                int userID = reader.GetInt32(3);


                string result = Server.webservice.AuthRequest(EducateMeCommon.WebServicePage.WorksheetResult, new string[] { "username", "sheetid", "grade", "maxgrade", "passing" }, 
                                                              new string[] { username, sheetid.ToString(), gradeAndMaxMarks[0], gradeAndMaxMarks[1], gradeAndMaxMarks[2] });

                // Only a Success reply clears needs_upload; other replies leave the row flagged
                // for the next call.
                if (result == EducateMeCommon.WebServiceResponse.Success)
                {
                    worksheetsUploaded++;
                    Server.database.NonQuery("update attempts set needs_upload=0 where sheet_id=" + sheetid + " and user_id=" + userID + ";");
                }
            }
            // The cache is cleared even if some uploads failed; NeedToUpload then re-queries the
            // database and finds those rows still flagged.
            needToUpload = false;
            reader.Dispose();
            return worksheetsUploaded;
        }

        public static bool NeedToUpload
        {
            // Returns the cached true without a query; while false, it asks the database on every
            // read and stores the answer.
            get
            {
                if (needToUpload)
                    return true;
                needToUpload = Server.database.Exists("select id from attempts where needs_upload=1 and author_needs_result=1;");
                return needToUpload;
            }
        }
        
    }


}
