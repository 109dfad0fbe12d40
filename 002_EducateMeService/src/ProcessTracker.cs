/*
 * Keeps in memory the program and website lists stored in SQLite and answers whether what the
 * current child is using is among the allowed ones. LoadProgramsFromDB refills programs and
 * websites from the tables. LoadUserSettings then picks the programs unclocked for one child into
 * userPrograms, and the Is... methods test process names, titles and URLs against those lists.
 * AddProgram, RemoveProgram, ToggleUnclocked and CompressInheritance change the tables and the
 * in-memory definitions together.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using MemoryGuardian;

namespace EducateMeService
{
    /// <summary>
    /// Keeps the listed programs (table programs, a child's own flags in programusers) and the
    /// website list (table websites). The programs unclocked for the current child and the listed
    /// websites pause the clock, and in allow-only mode they are all the child may use.
    /// </summary>
    public class ProcessTracker
    {
        public List<ProgramDefinition> programs = new List<ProgramDefinition>();
        /// <summary>
        /// The caller fills these with what is on screen; currentURLs must not be null when
        /// IsUnclockedWebsiteInUse walks it.
        /// </summary>
        public StringGuardian[] currentURLs;
        public StringGuardian currentProcessName;
        public StringGuardian currentProcessTitle;
        public BoolGuardian currentMaximised;
        /// <summary>
        /// Only LoadUserSettings, AddProgram and RemoveProgram change this list, so after a reload
        /// it holds the old definitions until LoadUserSettings runs again.
        /// </summary>
        List<ProgramDefinition> userPrograms = new List<ProgramDefinition>();
        List<string[]> websites = new List<string[]>();

        public StringGuardian[] StringArrayToGuardian(string[] strings)
        {
            StringGuardian[] guardians = new StringGuardian[strings.Length];
            for (int i = 0; i < strings.Length; i++)
                guardians[i] = strings[i];
            return guardians;
        }

        string[] GuardianToStringArray(StringGuardian[] guardians)
        {
            string[] strings = new string[guardians.Length];
            for (int i = 0; i < guardians.Length; i++)
                strings[i] = guardians[i].Value;
            return strings;
        }

        ProgramDefinition FindProgram(string description)
        {
            foreach (ProgramDefinition pd in programs)
                if (pd.ProgramDescription == description)
                    return pd;
            return null;
        }

        public void LoadProgramsFromDB()
        {
            programs.Clear();
            SQLiteDataReader r = Server.database.Query("select ID, description, processnames, titlenames, unclocked from programs;");
            while (r.Read())
            {
                ProgramDefinition pd = new ProgramDefinition();
                pd.ID = r.GetInt32(0);
                pd.ProgramDescription = r[1].ToString();
                // Names are stored as one ';'-joined string; empty pieces are dropped, so an empty
                // column gives an empty array.
                pd.ProcessNames = StringArrayToGuardian(r[2].ToString().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                pd.TitleNames = StringArrayToGuardian(r[3].ToString().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                pd.Unclocked = r.GetInt32(4) == 1;
                programs.Add(pd);
            }
            r.Close();
            r.Dispose();

            r = Server.database.Query("select program, username, unclocked from programusers;");
            // Rows whose program ID matches no loaded program are skipped; a later row for the
            // same child and program overwrites an earlier one.
            while (r.Read())
                foreach (ProgramDefinition pd in programs)
                    if (pd.ID == r.GetInt32(0))
                        pd.UserUnclocked[r[1].ToString()] = r.GetInt32(2) == 1;
            r.Close();
            r.Dispose();

            websites.Clear();
            r = Server.database.Query("select url, description from websites;");
            while (r.Read())
                websites.Add(new string[] { r[0].ToString(), r[1].ToString() });
            r.Close();
            r.Dispose();
        }

        /// <summary>
        /// Picks the programs that are unclocked for this child.
        /// </summary>
        public void LoadUserSettings(string username)
        {
            userPrograms.Clear();
            // A child's own flag wins; a child with none gets the program's inherited flag.
            foreach (ProgramDefinition pd in programs)
                if (pd.GetUserUnclocked(username))
                    userPrograms.Add(pd);
        }

        public bool IsProcessAllowed(string processName, string title)
        {
            foreach (ProgramDefinition pd in userPrograms)
                if (pd.Matches(processName, title))
                    return true;
            return false;
        }

        /// <summary>
        /// A URL is allowed when it contains a listed website, ignoring case.
        /// </summary>
        public bool IsUrlAllowed(string url)
        {
            // Example: a listed site "kids" matches any URL containing "KIDS". A site with an
            // empty URL is skipped, because IndexOf finds an empty string in every URL.
            foreach (string[] site in websites)
                if (site[0].Length > 0 && url.IndexOf(site[0], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        public bool IsUnclockedProgramInUse()
        {
            return IsProcessAllowed(currentProcessName, currentProcessTitle);
        }

        public bool IsUnclockedWebsiteInUse()
        {
            foreach (StringGuardian url in currentURLs)
                if (IsUrlAllowed(url))
                    return true;
            return false;
        }

        /// <summary>
        /// Each entry holds the website's URL and its description.
        /// </summary>
        public string[][] GetAllowedWebsiteList()
        {
            // List.ToArray copies only the outer list; the pairs inside are the tracker's own
            // arrays.
            return websites.ToArray();
        }

        public void AddProgram(ProgramDefinition pd)
        {
            // The names are joined with ';', the separator LoadProgramsFromDB splits on.
            Server.database.NonQuery("insert into programs (description, processnames, titlenames, unclocked) values (?, ?, ?, ?);",
                pd.ProgramDescription, string.Join(";", GuardianToStringArray(pd.ProcessNames)), string.Join(";", GuardianToStringArray(pd.TitleNames)), pd.Unclocked ? 1 : 0);
            // last_insert_rowid gives the ID that SQLite assigned to the row just inserted on this
            // connection.
            pd.ID = Server.database.GetInt("select last_insert_rowid();");
            programs.Add(pd);
            // A new program has no per-child flags, so its inherited flag alone decides whether
            // the current child may use it.
            if (pd.Unclocked)
                userPrograms.Add(pd);
        }

        public bool RemoveProgram(string description)
        {
            // With duplicate descriptions, only the first match is found and removed.
            ProgramDefinition pd = FindProgram(description);
            if (pd == null)
                return false;
            Server.database.NonQuery("delete from programs where ID=?;", pd.ID);
            // The child rows go too, so none is left pointing at the deleted ID.
            Server.database.NonQuery("delete from programusers where program=?;", pd.ID);
            programs.Remove(pd);
            userPrograms.Remove(pd);
            return true;
        }

        /// <summary>
        /// Without a username the flag every child inherits is set and the children's own flags are
        /// dropped; with one, that child's own flag is set.
        /// </summary>
        public void ToggleUnclocked(string username, string description, bool unclocked)
        {
            ProgramDefinition pd = FindProgram(description);
            if (pd == null)
                return;
            if (username == null)
            {
                pd.Unclocked = unclocked;
                pd.UserUnclocked.Clear();
                Server.database.NonQuery("update programs set unclocked=? where ID=?;", unclocked ? 1 : 0, pd.ID);
                Server.database.NonQuery("delete from programusers where program=?;", pd.ID);
            }
            else
            {
                pd.UserUnclocked[username] = unclocked;
                // Deleting and then inserting replaces the child's row whether or not one existed.
                // Neither branch touches userPrograms, so LoadUserSettings must run again before
                // the current child sees the change.
                Server.database.NonQuery("delete from programusers where program=? and username=?;", pd.ID, username);
                Server.database.NonQuery("insert into programusers (program, username, unclocked) values (?, ?, ?);", pd.ID, username, unclocked ? 1 : 0);
            }
        }

        /// <summary>
        /// Drops a child's own flag that equals the inherited one; when every child then has its
        /// own (opposite) flag, that becomes the inherited flag.
        /// </summary>
        public void CompressInheritance(string description, int numberOfChildren)
        {
            ProgramDefinition pd = FindProgram(description);
            if (pd == null)
                return;
            // The keys are copied first, because removing from a Dictionary while enumerating it
            // throws.
            foreach (string username in new List<string>(pd.UserUnclocked.Keys))
                if (pd.UserUnclocked[username] == pd.Unclocked.Value)
                {
                    pd.UserUnclocked.Remove(username);
                    Server.database.NonQuery("delete from programusers where program=? and username=?;", pd.ID, username);
                }
            // Example: with the inherited flag false, flags {a: true, b: true, c: false} and 2
            // children, c's row is dropped. The 2 left reach the count, so the inherited flag
            // becomes true and all child rows are cleared. The Count > 0 test keeps zero children
            // from flipping the flag.
            if (pd.UserUnclocked.Count > 0 && pd.UserUnclocked.Count >= numberOfChildren)
                ToggleUnclocked(null, description, !pd.Unclocked.Value);
        }
    }
}
