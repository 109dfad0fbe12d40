// Stand-in for the Windows host, which these machines lack: it answers the calls that EducateMe
// makes into Windows. It is compiled into EducateMeCommon.
// It keeps the host's state as plain files in one folder, named by the environment variable
// EDUCATEME_WINDOWS_DIR (default: the folder "windows" beside the program):
//   accounts/<name>         one file per Windows account, lines "password=", "type=USER|ADMIN",
//                           "hidden=True|False", "disabled=True|False"
//   loggedin                the logged-in user's name; a person "logs in" by writing a name here
//   logoffs                 one line per log-off
//   registry/<key>/<name>   one file per registry entry (key's backslashes become folders)
//   startup/<name>          one file per startup entry, holding the command
//   power                   "Running" or "Suspended"
// Processes are .NET's Process class. File ownership and access rights have no counterpart here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace EducateMeCommon
{
    public enum OS { WinXP, Win7 }

    public static class WindowsFunctions
    {
        public enum PowerStatus { Running, Suspended }
        public enum WindowsAccountType { USER, ADMIN, HIDDEN }
        public delegate void PowerStatusChangeHandler(PowerStatus status);
        public static event PowerStatusChangeHandler PowerStatusChange;

        static string Folder
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("EDUCATEME_WINDOWS_DIR");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "windows");
                return dir;
            }
        }

        static string PathOf(params string[] parts)
        {
            string path = Folder;
            foreach (string part in parts)
                path = Path.Combine(path, part.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        static string ReadFile(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }

        /// <summary>
        /// The stand-in host reports itself as Windows 7.
        /// </summary>
        public static OS GetOSVersion()
        {
            return OS.Win7;
        }

        #region Accounts

        static Dictionary<string, string> ReadAccount(string name)
        {
            Dictionary<string, string> account = new Dictionary<string, string>();
            account["password"] = "";
            account["type"] = "USER";
            account["hidden"] = "False";
            account["disabled"] = "False";
            foreach (string line in File.ReadAllLines(PathOf("accounts", name)))
                if (line.Contains("="))
                    account[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            return account;
        }

        static void WriteAccount(string name, Dictionary<string, string> account)
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> pair in account)
                lines.Add(pair.Key + "=" + pair.Value);
            File.WriteAllLines(PathOf("accounts", name), lines.ToArray());
        }

        static bool AccountExists(string name)
        {
            return File.Exists(PathOf("accounts", name));
        }

        public static string[] GetAllUsers()
        {
            List<string> names = new List<string>();
            Directory.CreateDirectory(Path.Combine(Folder, "accounts"));
            foreach (string file in Directory.GetFiles(Path.Combine(Folder, "accounts")))
                names.Add(Path.GetFileName(file));
            return names.ToArray();
        }

        public static bool WindowsAccount_Create(string name, string password)
        {
            if (AccountExists(name))
                return false;
            Dictionary<string, string> account = new Dictionary<string, string>();
            account["password"] = password;
            account["type"] = "USER";
            account["hidden"] = "False";
            account["disabled"] = "False";
            WriteAccount(name, account);
            return true;
        }

        public static bool WindowsAccount_Delete(string name)
        {
            if (!AccountExists(name))
                return false;
            File.Delete(PathOf("accounts", name));
            return true;
        }

        public static bool WindowsAccount_Disable(string name)
        {
            if (!AccountExists(name))
                return false;
            Dictionary<string, string> account = ReadAccount(name);
            account["disabled"] = "True";
            WriteAccount(name, account);
            return true;
        }

        public static bool WindowsAccount_SetPassword(string name, string password)
        {
            if (!AccountExists(name))
                return false;
            Dictionary<string, string> account = ReadAccount(name);
            account["password"] = password;
            WriteAccount(name, account);
            return true;
        }

        public static bool WindowsAccount_HasPassword(string name)
        {
            return AccountExists(name) && ReadAccount(name)["password"].Length > 0;
        }

        public static bool WindowsAccount_IsHidden(string name)
        {
            return AccountExists(name) && bool.Parse(ReadAccount(name)["hidden"]);
        }

        /// <summary>
        /// A hidden account is HIDDEN whatever its type.
        /// </summary>
        public static WindowsAccountType WindowsAccount_GetType(string name)
        {
            if (WindowsAccount_IsHidden(name))
                return WindowsAccountType.HIDDEN;
            return (WindowsAccountType)Enum.Parse(typeof(WindowsAccountType), ReadAccount(name)["type"], true);
        }

        public static string GetLoggedInUser()
        {
            return ReadFile(PathOf("loggedin"));
        }

        public static void LogOff_FromService(bool switchingUser)
        {
            File.AppendAllText(PathOf("logoffs"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + GetLoggedInUser() + (switchingUser ? " (switching user)" : "") + Environment.NewLine);
            File.WriteAllText(PathOf("loggedin"), "");
        }

        #endregion

        #region Registry, startup entries, files, services, hardware

        /// <summary>
        /// A missing entry reads as "".
        /// </summary>
        public static string GetRegistryEntry(string key, string name)
        {
            return ReadFile(PathOf("registry", key, name));
        }

        public static void SetStartupObject(string command, string name)
        {
            File.WriteAllText(PathOf("startup", name), command);
        }

        public static void OwnFile(string path)
        {
        }

        public static void PublicFile(string path)
        {
        }

        /// <summary>
        /// The host's services always run, so there is nothing to start.
        /// </summary>
        public static void StartService(string name, int timeoutMilliseconds)
        {
        }

        public static bool IsServiceRunning(string name)
        {
            return true;
        }

        public static string GetUniqueHardwareID()
        {
            return Environment.MachineName;
        }

        #endregion

        #region Processes

        public static Process[] GetProcessByName(string name)
        {
            return Process.GetProcessesByName(name);
        }

        public static void TerminateProcessByName(string name)
        {
            foreach (Process p in Process.GetProcessesByName(name))
                p.Kill();
        }

        #endregion

        #region Power

        // Once the watcher runs, the status last raised, as on Windows, where the status read and
        // the change reported move together.
        static PowerStatus? reported;

        static PowerStatus PowerFileStatus
        {
            get
            {
                return ReadFile(PathOf("power")) == PowerStatus.Suspended.ToString() ? PowerStatus.Suspended : PowerStatus.Running;
            }
        }

        public static PowerStatus CurrentPowerStatus
        {
            get { return reported ?? PowerFileStatus; }
        }

        /// <summary>
        /// Watches the power file once a second and raises PowerStatusChange when it changes;
        /// CurrentPowerStatus answers the new status once the change has been handled.
        /// </summary>
        public static void ListenForPowerStatusChanges()
        {
            Thread watcher = new Thread(delegate ()
            {
                reported = PowerFileStatus;
                while (true)
                {
                    Thread.Sleep(1000);
                    PowerStatus now = PowerFileStatus;
                    if (now != reported && PowerStatusChange != null)
                        PowerStatusChange(now);
                    reported = now;
                }
            });
            watcher.IsBackground = true;
            watcher.Start();
        }

        #endregion
    }
}
