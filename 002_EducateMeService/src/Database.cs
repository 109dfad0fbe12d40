using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SQLite;
using System.IO;
using EducateMeCommon;
using EducateMeCommon.Worksheets;

namespace EducateMeService
{

    /// <summary>
    /// Keeps the database scrambled at DBFilename + ".encrypted" and works on a plain copy at
    /// DBFilename, which exists only while the database is open.
    /// </summary>
    public class Database
    {
        /// <summary>
        /// Seed for the XOR stream; every stored .encrypted and .backup file depends on it.
        /// </summary>
        private const int DB_CRYPT_SEED = 1373432010;
        /// <summary>
        /// Name of encrypted database file
        /// Use complete path
        /// </summary>
        public string DBFilename;
        private SQLiteConnection conn;
        private bool SQLOpen;
        /// <summary>
        /// Decides whether Close rewrites the .encrypted file or just deletes the plain copy.
        /// </summary>
        private bool SQLDataModified;
        private DateTime LastQuery;
        /// <summary>
        /// Time interval for database closure
        /// In seconds
        /// </summary>
        public int EncryptionTimeout = 10;
        public Database(string dbfile)
        {
            this.DBFilename = dbfile;
        }
        /// <summary>
        /// Opens database with its assigned filename
        /// </summary>
        public void Open()
        {
            // Retries once; a second failure goes to the caller.
            try
            {
                this.Open(this.DBFilename);
            }
            catch (Exception ex)
            {
                // Opening failed, try to reopen it
                Server.Log("Database Exception: \r\n" + ex.Message + "\r\n" + ex.StackTrace);
                this.Open(this.DBFilename);
            }
        }
        /// <summary>
        /// Opens and initializes the SQL database.
        /// The database file is automatically encrypted and decrypted.
        /// The file itself is encrypted permanently.
        /// </summary>
        /// <param name="dbfile">Database file to open</param>
        public void Open(string dbfile)
        {
            this.DBFilename = dbfile;
            // only open if not already open
            if (!this.SQLOpen)
            {
                // A plain file found here (the first one, or one left open) is saved encrypted on Close
                this.SQLDataModified = File.Exists(dbfile);
                // A plain file left from a session that never closed takes precedence over the
                // .encrypted file.
                if (File.Exists(dbfile) == true)
                {
                    // file exists and already decrypted
                    // probably error, continue

                    if (!File.Exists(dbfile + ".backup"))
                        Server.Log("Warning, database is not backed up, is it already opened?");
                    else
                        Server.Log("Database is backed up");

                    // backup database
                    this.Decrypt(dbfile, dbfile + ".backup");


                }

                else     // file is encrypted
                {

                    // decrypt
                    this.Decrypt(dbfile + ".encrypted", dbfile);


                }


                // open the database
                if (this.conn == null)
                    this.conn = new SQLiteConnection(@"Data Source=" + dbfile + @";Compress=True;");
                // Close sets conn to null, so each reopen gets a new connection.
                this.conn.Open();
                this.SQLOpen = true;
                // Starts the idle timer, so CloseIfIdle does not close a database that was just
                // opened.
                this.LastQuery = DateTime.Now;
                Server.Log("Database opened");
            }
        }
        /// <summary>
        /// Decrypts or encrypts a file
        /// Makes the program owner of both files
        /// </summary>
        /// <param name="sourcefile">Source file</param>
        /// <param name="destfile">Destination file</param>
        /// <returns>true if successful</returns>
        bool Decrypt(string sourcefile, string destfile)
        {
            bool Success = false;
            // Make files non-hidden if they're hidden,
            // or encrypt/decrypt won't work properly
            try
            {
                // The destination may not exist yet, so attribute errors are ignored.
                File.SetAttributes(sourcefile, FileAttributes.Normal);
            }
            catch { }
            try
            {
                File.SetAttributes(destfile, FileAttributes.Normal);
            }
            catch { }

            // Make program owner of files

            EducateMeCommon.WindowsFunctions.OwnFile(sourcefile);
            EducateMeCommon.WindowsFunctions.OwnFile(destfile);

            try
            {
                // decrypt
                Decrypt(new FileStream(sourcefile, FileMode.Open, FileAccess.Read),
                    new FileStream(destfile, FileMode.Create, FileAccess.Write));

                Success = true;
            }
            catch (Exception ex)
            {
                Server.Log("Database Exception: " + ex.Message);
            }

            // Hide database file to prevent modifications and deletions
            try
            {
                // Both files, including the plain working copy, end up hidden.
                File.SetAttributes(sourcefile, FileAttributes.Hidden);
            }
            catch { }
            try
            {
                File.SetAttributes(destfile, FileAttributes.Hidden);
            }
            catch { }

            // Ownership is taken again because the destination may only have been created by the
            // copy above.
            EducateMeCommon.WindowsFunctions.OwnFile(destfile);
            // Close deletes the plain file only when this returns true.
            return Success;
        }
        /// <summary>
        /// Decrypts a file using a bitwise XOR algorithm
        /// and a random having a built-in kernel
        /// Both streams are closed after execution
        /// </summary>
        /// <param name="source">Persistent encrypted file</param>
        /// <param name="dest">Temporary storage for decrypted SQLite database file</param>
        void Decrypt(FileStream source, FileStream dest)
        {
            // A new generator with the fixed seed restarts the same byte sequence on every call,
            // so applying this method twice restores the input. Encrypting and decrypting are
            // therefore one operation.
            System.Random rand = new Random(DB_CRYPT_SEED);

            // Only the first 25 bytes of each 1024-byte block are XORed. For a 2100-byte file the
            // blocks are 1024, 1024 and 52 bytes, and bytes 0-24, 1024-1048 and 2048-2072 change.
            // Changing either size or the seed makes existing .encrypted files unreadable.
            byte[] buffer = new byte[1024], buffer2 = new byte[25];
            while (source.Position < source.Length)
            {

                // Only the final block shrinks to the remaining length, so the output is exactly
                // as long as the input.
                if (((source.Length - source.Position)) < buffer.Length)
                    buffer = new byte[source.Length - source.Position];
                source.Read(buffer, 0, buffer.Length);
                // Exactly 25 generator bytes are drawn per block, including a short last block, so
                // both directions stay aligned block by block.
                rand.NextBytes(buffer2);
                // Decrypt each byte using XOR operator
                for (int i = 0; i < buffer2.Length && i < buffer.Length; i++)
                {

                    buffer[i] ^= buffer2[i];
                }
                // "decrypt" / encrypt the file using elementary math
                dest.Write(buffer, 0, buffer.Length);
            }

            // close both streams
            source.Close();
            dest.Close();


        }
        /// <summary>
        /// Closes the database if there hasn't been any database action in a while
        /// </summary>
        public void CloseIfIdle()
        {
            if (this.SQLOpen)
            {
                DateTime Now = DateTime.Now;
                TimeSpan diff = Now.Subtract(this.LastQuery);
                // The check is strictly greater than: with the default of 10 it closes after more
                // than 10 idle seconds. It only acts when a caller polls it.
                if (diff.TotalSeconds > this.EncryptionTimeout)
                    this.Close();
            }
        }
        /// <summary>
        /// Closes the database, and encrypts it.
        /// </summary>
        public void Close()
        {
            if (this.SQLOpen)
            {
                // The connection is released before the file is scrambled and deleted.
                this.conn.Close();
                this.conn.Dispose();
                conn = null;
                // encrypt file
                if (SQLDataModified)
                {
                    // If scrambling fails the plain file stays, and the next Open treats it as a
                    // leftover plain copy.
                    if (this.Decrypt(this.DBFilename, this.DBFilename + ".encrypted"))
                    {
                        Server.Log("Database saved");
                        File.SetAttributes(DBFilename, FileAttributes.Normal);
                        try
                        {
                            File.Delete(DBFilename);
                        }
                        catch
                        {
                            // Leave file when deletion is impossible
                        }
                    }


                }
                else
                {
                    // Nothing was written, so the .encrypted file is still current and only the
                    // plain copy is removed.
                    File.SetAttributes(DBFilename, FileAttributes.Normal);
                    try
                    {
                        File.Delete(DBFilename);

                    }
                    catch { }
                }
                // Marked closed even if deleting the plain file failed.
                this.SQLOpen = false;

                Server.Log("Database closed");



            }
        }
        /// <summary>
        /// Executes an SQLite query and returns a data reader
        /// </summary>
        /// <param name="sql">SQL Query</param>
        /// <returns>Data reader; an error is thrown on to the caller</returns>
        public SQLiteDataReader Query(string sql)
        {
            // Reopens on demand after an idle close.
            this.Open();
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(sql, this.conn);
                SQLiteDataReader r = cmd.ExecuteReader();
                cmd.Dispose();

                // Query never sets SQLDataModified; statements that write must go through NonQuery
                // or SaveWorksheet to be kept on Close.
                this.LastQuery = DateTime.Now;
                return r;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                Console.WriteLine("SQL Query: " + sql);
                Console.WriteLine("Stack Trace: " + ex.StackTrace);
                Console.Beep();
                // Blocks until console input arrives, then rethrows.
                Console.Read();
                throw;
            }
        }
        /// <summary>
        /// Executes an SQLite query that returns no data.
        /// This method counts as database modification.
        /// </summary>
        /// <param name="sql">Query to execute</param>
        /// <returns>Changes made</returns>
        public int NonQuery(string sql)
        {
            this.Open();
            SQLiteCommand cmd = new SQLiteCommand(sql, this.conn);
            int ret = cmd.ExecuteNonQuery();
            cmd.Dispose();
            // Set even when no rows changed.
            this.SQLDataModified = true;
            this.LastQuery = DateTime.Now;
            return ret;
        }
        /// <summary>
        /// Executes an SQLite query that returns no data; its ? marks take the values in order.
        /// This method counts as database modification.
        /// </summary>
        public int NonQuery(string sql, params object[] values)
        {
            this.Open();
            SQLiteCommand cmd = new SQLiteCommand(sql, this.conn);
            foreach (object value in values)
                cmd.Parameters.Add(new SQLiteParameter { Value = value });
            int ret = cmd.ExecuteNonQuery();
            cmd.Dispose();
            this.SQLDataModified = true;
            this.LastQuery = DateTime.Now;
            return ret;
        }
        /// <summary>
        /// Inserts a row of data into a database table.
        /// Columns and data must have the same length.
        /// </summary>
        /// <param name="table">Table name</param>
        /// <param name="fields">Columns in table, usually obtained from DataReader.GetName</param>
        /// <param name="values">Values of data in table, verbatim, wrapped in single apostrophes</param>
        /// <returns>"Rows" affected</returns>
        public int Insert(string table, string[] fields, string[] values)
        {
            // Values are pasted in as given, so the caller supplies the quotes. For example,
            // fields {a,b} and values {'1','x'} give INSERT INTO t(a,b) VALUES('1','x'). Both
            // arrays must be non-empty.
            string sql = "INSERT INTO " + table + "(";
            foreach (string column in fields)
            {
                sql += column + ",";
            }
            sql = sql.Substring(0, sql.Length - 1) + ") VALUES(";	// remove last ","
            foreach (string value in values)
            {
                sql += value + ",";
            }
            sql = sql.Substring(0, sql.Length - 1) + ")";   // remove last ","

            return this.NonQuery(sql);
        }
        /// <summary>
        /// Returns true or false if any rows are affected by an SQLite query
        /// </summary>
        /// <param name="sqlquery">Query</param>
        /// <returns>true if query returns at least 1 row</returns>
        public bool Exists(string sqlquery)
        {
            this.Open();
            SQLiteDataReader r;
            r = this.Query(sqlquery);
            bool ret = r.HasRows;
            r.Close();
            r.Dispose();
            this.LastQuery = DateTime.Now;
            return ret;
        }
        /// <summary>
        /// Runs an SQLite query and returns the first result found as a string
        /// </summary>
        /// <param name="query">Query</param>
        /// <returns>First result of first row</returns>
        public string GetString(string query)
        {
            string ret = null;
            SQLiteDataReader r = this.Query(query);
            if (r.HasRows)
            {
                r.Read();
                // Returns null when the query yields no row.
                ret = r.GetString(0);
            }
            r.Close();
            r.Dispose();
            return ret;
        }
        /// <summary>
        /// Returns first result of first row as integer
        /// </summary>
        /// <param name="query"></param>
        /// <returns>First result of the first row as integer, -1 if no row was found</returns>
        public int GetInt(string query)
        {
            // -1 means no row, which cannot be told apart from a stored -1.
            int ret = -1;
            SQLiteDataReader r = this.Query(query);
            if (r.HasRows)
            {
                r.Read();
                ret = r.GetInt32(0);
            }
            r.Close();
            r.Dispose();
            return ret;
        }
        /// <summary>
        /// Adds a column to a database table.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="column"></param>
        public void AddColumn(string table, string column)
        {
            try
            {
                // All errors are swallowed, so adding an existing column does nothing.
                this.NonQuery("alter table " + table + " add column " + column + ";");
            }
            catch { }
        }
        public SQLiteDataReader GetTableStructure(string table)
        {
            SQLiteDataReader r = this.Query("pragma table_info(" + table + ");");
            return r;
        }
        public bool DoesColumnExist(string table, string column)
        {
            bool ret = false;
            SQLiteDataReader r = this.GetTableStructure(table);
            while (r.Read())
            {
                // The comparison is exact and case-sensitive.
                if (r.GetString(1) == column)
                    ret = true;
            }
            r.Close();
            r.Dispose();
            return ret;
        }
        /// <summary>
        /// Adds an INTEGER PRIMARY KEY to a database table.
        /// This method tells each column what type it is,
        /// then removes the original table, creates a new
        /// one with the INTEGER PRIMARY KEY, then saves the
        /// changes and data.
        /// </summary>
        /// <param name="table">Table name</param>
        /// <param name="keycolumn">PRIMARY KEY column name</param>
        public void AddColumn_PrimaryKey(string table, string keycolumn)
        {
            SQLiteDataReader r = this.GetTableStructure(table);
            List<string> columnnames = new List<string>();
            List<List<object>> data = new List<List<object>>(); // outer list: columns, inner list: rows

            // Only each column's name and declared type are carried over. Other constraints are
            // not copied into the new table.
            string createstr = "CREATE TABLE " + table + " (" + keycolumn + " INTEGER PRIMARY KEY, ";
            while (r.Read())
            {
                string colname = r.GetString(1);
                string coltype = r.GetString(2);
                createstr += colname + " " + coltype + ", ";


                columnnames.Add(colname);
                List<object> d = new List<object>();
                data.Add(d);
            }
            createstr = createstr.Substring(0, createstr.Length - 2) + ")";
            r.Close(); r.Dispose();

            // Every row is held in memory, column by column, before the table is dropped.
            r = this.Query("select * from " + table + ";");
            while (r.Read())
            {


                for (int i = 0; i < columnnames.Count; i++)
                {
                    data[i].Add(r[columnnames[i]]);
                }
            }
            r.Close(); r.Dispose();


            // From here until the inserts finish, the rows exist only in memory.
            this.NonQuery("drop table " + table + ";");

            this.NonQuery(createstr);


            // The row count comes from the first column, so the table needs at least one column.
            for (int i = 0; i < data[0].Count; i++)
            {
                // iterate rows

                // add data to one row
                List<object> d2 = new List<object>();
                for (int j = 0; j < columnnames.Count; j++)
                {
                    d2.Add(data[j][i]);
                }
                // The key column is left out, so SQLite fills the INTEGER PRIMARY KEY itself.
                this.NonQuery("INSERT INTO " + table + "(" + string.Join(",", columnnames) + ") VALUES(" + string.Join(",", columnnames.Select(c => "?")) + ")", d2.ToArray());
                d2.Clear();
            }

        }


        public string[][] ListWorksheets(string username)
        {
            // Apostrophes become ^, as in stored worksheet names. An unknown user gives ID -1.
            return this.ListWorksheets(this.GetInt("select ID from users where username='" + username.Replace("'","^") + "' limit 1;"));
        }
        /// <summary>
        /// Lists accessible worksheets.
        /// </summary>
        /// <param name="uid">User ID</param>
        /// <returns>String array of worksheets, each containing (ID,Name,LastEdited,FileSize) at their corresponding array indexes</returns>
        public string[][] ListWorksheets(int uid)
        {
            // Only worksheets edited within the last 14 days are listed. Format "u" sorts as text,
            // matching the lastedited values written by SaveWorksheet.
            SQLiteDataReader r = this.Query("select ID,name,lastedited,sheetsize from worksheets where ID in (select worksheet from owns where owner=" +
                uid + ") and lastedited > '" + (DateTime.Now.Subtract(new TimeSpan(14,0,0,0))).ToString("u") + "' order by name DESC;");
            List<string[]> list = new List<string[]>();
            while (r.Read())
            {
                // Every field is returned as a string.
                string[] s = new string[r.FieldCount];
                for (int i = 0; i < s.Length; i++)
                {
                    s[i] = r[i].ToString();
                }
                list.Add(s);
            }
            r.Close();
            r.Dispose();
            return list.ToArray();
        }

        public int SaveWorksheet(Worksheet ws)
        {
            return this.SaveWorksheet(ws.ID, ws.SheetName, ws.SaveToBytes());
        }

        /// <summary>
        /// Saves a single worksheet; one not stored yet is inserted
        /// </summary>
        /// <param name="id">Worksheet ID</param>
        /// <param name="name">Worksheet name</param>
        /// <param name="data">Worksheet data</param>
        /// <returns>Amount of rows affected</returns>
        public int SaveWorksheet(long id, string name, byte[] data)
        {
            this.Open();
            // An update changes only data and name, while lastedited and sheetsize are set only
            // when a new row is inserted.
            string sql = "update worksheets set data=@data,name='" + name.Replace("'", "^") + "' where ID=" + id.ToString() + " limit 1;";
            SQLiteParameter p = new SQLiteParameter("@data", DbType.Binary);
            p.Value = data;

            SQLiteCommand cmd = new SQLiteCommand(sql, this.conn);
            cmd.Parameters.Add(p);
            int ret = cmd.ExecuteNonQuery();
            // Zero rows updated means the ID is not stored yet, so it is inserted.
            if (ret == 0)
                ret = this.NonQuery("insert into worksheets (ID, name, lastedited, sheetsize, data) values (?, ?, ?, ?, ?);", id, name.Replace("'", "^"), DateTime.Now.ToString("u"), data.Length, data);

            cmd.Dispose();
            this.LastQuery = DateTime.Now;
            this.SQLDataModified = true;
            return ret;
        }


        public Byte[] GetWorksheet(long id)
        {
            string sql = "select data from worksheets where ID=" + id.ToString() + ";";
            SQLiteDataReader r = this.Query(sql);
            // Returns null when no worksheet has this ID.
            if (r.HasRows)
            {
                r.Read();
                byte[] o = (byte[])r[0];
                r.Dispose();
                return o;
            }
            else
            {
                r.Dispose();
                return null;
            }
        }

        public bool WorksheetExists(long id)
        {
            return this.Exists("select ID from worksheets where ID=" + id.ToString() + ";");

        }


    }
}
