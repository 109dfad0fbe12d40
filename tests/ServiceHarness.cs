using System;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using EducateMeCommon;
using EducateMeService;
using Xunit;

namespace EducateMe.Tests
{
    /// <summary>
    /// The service tests share UDP ports 10, 12 and 14, so they run one at a time.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection { }

    /// <summary>
    /// Starts the service, as its start command does, on a new Windows stand-in folder and a
    /// database made from schema.sql, and talks to it as the time-tracker client does.
    /// </summary>
    public class ServiceHarness : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "educateme-" + Guid.NewGuid().ToString("N"));
        public readonly string DatabaseFile;
        public Server Service;
        Thread thread;
        IPCSocket commands, replies;

        /// <summary>
        /// Windows accounts are given as "name" (a user) or "name:ADMIN"; sql runs on the new
        /// database before the start.
        /// </summary>
        public ServiceHarness(string[] accounts, params string[] sql)
        {
            Environment.SetEnvironmentVariable("EDUCATEME_WINDOWS_DIR", Dir);
            Directory.CreateDirectory(Path.Combine(Dir, "accounts"));
            foreach (string account in accounts)
            {
                string[] a = account.Split(':');
                File.WriteAllText(Path.Combine(Dir, "accounts", a[0]), "password=secret\ntype=" + (a.Length > 1 ? a[1] : "USER") + "\n");
            }
            DatabaseFile = Path.Combine(Dir, "educateme.db");
            Directory.CreateDirectory(Path.Combine(Dir, "registry", "SOFTWARE", "EducateMe"));
            File.WriteAllText(Path.Combine(Dir, "registry", "SOFTWARE", "EducateMe", "Database"), DatabaseFile);
            File.WriteAllText(Path.Combine(Dir, "registry", "SOFTWARE", "EducateMe", "DataDir"), Path.Combine(Dir, "data"));
            string schema = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(schema, "002_EducateMeService", "schema.sql")))
                schema = Path.GetDirectoryName(schema);
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + DatabaseFile))
            {
                conn.Open();
                new SQLiteCommand(File.ReadAllText(Path.Combine(schema, "002_EducateMeService", "schema.sql")), conn).ExecuteNonQuery();
                foreach (string s in sql)
                    new SQLiteCommand(s, conn).ExecuteNonQuery();
            }
            Start();
        }

        /// <summary>
        /// Starts the service and waits until it answers.
        /// </summary>
        public void Start()
        {
            replies = new IPCSocket(12, IPCSocket.Direction.Reciever, IPCSocket.EncryptionLevel.AutoRollKey, 0);
            commands = new IPCSocket(10, IPCSocket.Direction.Sender, IPCSocket.EncryptionLevel.AutoRollKey, 0);
            Service = new Server();
            thread = new Thread(Service.Run);
            thread.Start();
            for (int i = 0; i < 50; i++)
                if (Ask("STATUS", "STATUS:", 200) != null)
                    return;
            throw new TimeoutException("The service did not answer");
        }

        /// <summary>
        /// Stops the service; it closes (and encrypts) its database.
        /// </summary>
        public void Stop()
        {
            Service.Stop();
            thread.Join(10000);
            replies.Close();
            commands.Close();
        }

        /// <summary>
        /// A person logs in to (or, with "", out of) Windows; waits for the service to notice.
        /// </summary>
        public void LogIn(string name)
        {
            File.WriteAllText(Path.Combine(Dir, "loggedin"), name);
            Thread.Sleep(1500);
        }

        public void Send(string command)
        {
            commands.Send(command);
        }

        /// <summary>
        /// Sends the command (when one is given) and returns the first reply that starts with
        /// prefix, or null when none comes in time.
        /// </summary>
        public string Ask(string command, string prefix, int milliseconds = 5000)
        {
            if (command != null)
                commands.Send(command);
            DateTime until = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < until)
            {
                string reply = replies.Recieve();
                if (reply == null)
                    Thread.Sleep(10);
                else if (reply.StartsWith(prefix))
                    return reply;
            }
            return null;
        }

        public string Windows(string file)
        {
            string path = Path.Combine(Dir, file);
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public void Dispose()
        {
            if (thread.IsAlive)
                Stop();
            try { Directory.Delete(Dir, true); }
            catch { }
        }
    }
}
