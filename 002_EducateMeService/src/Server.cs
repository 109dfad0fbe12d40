/*
 * Enforces a per-user time allowance on the signed-in account. A client sends periodic ticks and
 * requests over an IPC command socket, and this code counts the controlled user's remaining time
 * down from those ticks and answers over an outgoing socket. It logs the session off when time
 * runs out, when the account is blocked, or when the client stops reporting. Run opens the sockets
 * and database, loads settings, logs in to the web service when online, and then hands control to
 * MainLoop. MainLoop polls the command socket and passes each message to ProcessCommand, which
 * forwards admin-gated messages to ProcessAdminCommand and offline-only ones to
 * ProcessSchoolCommand. State such as currentuser, lastTick, lastCommandTime, loggingOut,
 * logoutCountdown and clockPaused is shared by all these methods, by the power-status callback and
 * by the download threads.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;
using EducateMeCommon.Worksheets;
using System.IO;
using System.Net;
using EducateMeCommon;
using System.Threading;
using System.Data.SQLite;
using MemoryGuardian;

namespace EducateMeService
{
    public class Server
    {
        #region Constants

        const bool GovernmentEdition = false;
        const int IdleCheckSeconds = 10;
        const int IdleCheckSecondsWhenSilent = 5;
        const int TimeUpNoticeSeconds = 50;
        const int GracePeriodSeconds = 15;
        const int LogoutNoticeSeconds = 50;
        const int MessageBatchLength = 4000;
        const string DefaultServiceHost = "http://webservice.example/";
        const string ServicePath = "/Service.asmx";

        #endregion

        #region Members

        /// <summary>
        /// Static so that the static helpers LogSecurityException and LoginWebservice can reach it;
        /// it stays null until Run assigns and opens it, so those helpers must not be called before
        /// then.
        /// </summary>
        public static Database database;
        /// <summary>
        /// A UID of -1 is treated throughout as "not logged in to the web service"; code that needs
        /// the service checks this before making authenticated calls.
        /// </summary>
        public static DynaSoap webservice;
        /// <summary>
        /// timeTrackerSocket carries every reply to the client and commandSocket receives the
        /// client's messages. switchUserSocket only mirrors replies once LogToTimeTrackerService
        /// has seen a user switch start.
        /// </summary>
        IPCSocket timeTrackerSocket, commandSocket, switchUserSocket;
        /// <summary>
        /// Latched to true by LogToTimeTrackerService while switchingUser is set; only
        /// RefreshCurrentUser clears it, and only when no user is signed in.
        /// </summary>
        bool switchUserSocketEnabled;
        AccountManager accounts;
        ProcessTracker processTracker;
        /// <summary>
        /// loggingOut means a logout countdown is running. loggedOff means a logoff has already
        /// been issued or nobody is signed in, which stops the logoff from being repeated.
        /// </summary>
        bool loggingOut;
        bool loggedOff;
        bool switchingUser;
        /// <summary>
        /// While clockPaused is set, the tick handler charges neither TimeLeft nor logoutCountdown.
        /// unclockedProgramActive records that the pause came from an unclocked program or site, so
        /// the pause can be lifted when that program or site stops being reported.
        /// </summary>
        bool clockPaused;
        bool unclockedProgramActive;
        string logoutMessage;
        /// <summary>
        /// Reduced on each tick by the same elapsed span that is charged to TimeLeft; it is clamped
        /// at zero, and zero triggers the logoff.
        /// </summary>
        TimeSpanGuardian logoutCountdown;
        /// <summary>
        /// The client-silence checks in MainLoop do nothing until the current time passes this
        /// value; sign-in sets it four minutes ahead.
        /// </summary>
        DateTimeGuardian graceUntil;
        /// <summary>
        /// Throttles the subscription and update refresh in RefreshCurrentUser to once every 12
        /// hours.
        /// </summary>
        DateTime lastSubscriptionUpdate;
        /// <summary>
        /// Time of the last recognised command. ProcessCommand restores the previous value when a
        /// message matches nothing, so unknown messages do not count as client activity.
        /// </summary>
        DateTimeGuardian lastCommandTime;
        /// <summary>
        /// Time up to which TimeLeft has been charged; the span from here to the next tick is the
        /// amount deducted on that tick.
        /// </summary>
        DateTimeGuardian lastTick;
        bool onlineMode;
        bool expired;
        bool updateReady;
        bool running;
        /// <summary>
        /// Set once the client has been quiet past its 10-second window, which shortens the window
        /// to 5 seconds; the UNLOCKED message and a new sign-in clear it.
        /// </summary>
        bool clientSilent;
        StringGuardian adminPassword;
        StringGuardian installDirectory;
        StringGuardian dataDirectory;
        StringGuardian loggedInUser;
        /// <summary>
        /// A value of -1 means no evaluation period applies; PING reports the day count whenever it
        /// is greater than -1.
        /// </summary>
        int evaluationDaysLeft;
        /// <summary>
        /// Guards SendAssignments against running twice, and against running while DownloadMessages
        /// is rewriting the data on its thread.
        /// </summary>
        bool assignmentsBusy;
        bool extendedGraceLogged;
        string serviceHost;
        /// <summary>
        /// Both fields are written by CheckForUpdates before it starts the DownloadUpdate thread,
        /// which reads them to know what to fetch and what size to expect.
        /// </summary>
        string updateDownloadUrl;
        string updateExpectedSize;
        /// <summary>
        /// Starts as an empty account so that the Username null checks in MainLoop work before the
        /// first RefreshCurrentUser call.
        /// </summary>
        public static UserAccount currentuser = new UserAccount();
        /// <summary>
        /// Set by LoginWebservice on any failed login; RefreshCurrentUser retries the login once
        /// ten minutes have passed since loginFailedTime.
        /// </summary>
        static bool loginFailed = false;
        static DateTime loginFailedTime = DateTime.Now;

        #endregion

        #region Helper Methods

        /// <summary>
        /// Only clears the flag, so MainLoop finishes its current pass before it exits; Run then
        /// saves the user's time and closes the database and command socket.
        /// </summary>
        public void Stop()
        {
            running = false;
        }

        /// <summary>
        /// Opens, appends to and closes the log file on every call, so no handle stays open between
        /// calls; any exception is swallowed so that logging cannot break the caller.
        /// </summary>
        public static void Log(string text)
        {
            try
            {
                StreamWriter writer = new StreamWriter(Application.StartupPath + StringTable.lv, true);
                writer.WriteLine(text);
                writer.Close();

                if (Environment.UserName != StringTable.lx)
                {
                    // Console.WriteLine() can throw an exception if the service doesn't have a console output
                    Console.WriteLine(text); //also dump it to the console    
                }
            }
            catch { /* fail silently */ }
        }
        
        /// <summary>
        /// Once the file at the first path grows past 512000 bytes, the file at the second path is
        /// deleted; errors such as a missing file are ignored.
        /// </summary>
        void TrimLog()
        {
            try
            {
                FileInfo fi = new FileInfo(Application.StartupPath + StringTable.lz);
                if (fi.Length > 512000) //500K
                {
                    File.Delete(Application.StartupPath + StringTable.mb);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Every reply to the client goes through here. Once a user switch has begun, each reply is
        /// also copied to switchUserSocket, and this continues until RefreshCurrentUser sees that
        /// nobody is signed in.
        /// </summary>
        void LogToTimeTrackerService(string p)
        {
            timeTrackerSocket.Send(p);

            if (switchingUser && !switchUserSocketEnabled)
            {
                switchUserSocketEnabled = true;
            }

            if (switchUserSocketEnabled)
            {
                switchUserSocket.Send(p);
            }
        }

        /// <summary>
        /// Single quotes and semicolons are stripped because the text is placed inside a quoted SQL
        /// literal; the username is escaped by doubling its quotes instead.
        /// </summary>
        public static void LogSecurityException(string details)
        {
            details = details.Replace("'", "").Replace(";", "");

            Log(StringTable.md + details);

            // A null username is replaced with an empty one so the insert has a value. Afterwards,
            // checks elsewhere for a non-null Username pass with an empty name.
            if (currentuser.Username == null)
                currentuser.Username = (StringGuardian)"";

            database.Insert(StringTable.mf, new string[] { StringTable.mh, StringTable.mj, StringTable.ml }, new string[] { DateTime.Now.ToString(StringTable.mn), "'" + ((string)currentuser.Username).Replace("'", "''") + "'", "'" + details + "'" });
        }

        /// <summary>
        /// Does nothing unless the current account is controlled, and then sends the allow-only
        /// flag as "1" or "0".
        /// </summary>
        void SendAllowOnlyMode()
        {
            if (currentuser != null && currentuser.Controlled)
            {
                LogToTimeTrackerService(StringTable.mp + (currentuser.AllowOnly ? "1" : "0"));
            }
        }

        /// <summary>
        /// The column test fails once the columns exist, so the schema changes run only on the
        /// first start after install. It needs an open database, which is why Run calls it straight
        /// after Open.
        /// </summary>
        void UpgradeDatabase()
        {
            //Create all the columns that are new to this installation
            if (!database.DoesColumnExist(StringTable.mr, StringTable.mt))
            {
                Log(StringTable.mv);
                database.AddColumn_PrimaryKey(StringTable.mx, StringTable.mz);
                database.NonQuery(StringTable.nb);
                database.AddColumn(StringTable.nd, StringTable.nf);
                database.AddColumn(StringTable.nh, StringTable.nj);
                database.AddColumn(StringTable.nl, StringTable.nn);
            }

        }

        /// <summary>
        /// Passes switchingUser to the Windows logoff and then sets loggedOff, so neither MainLoop
        /// nor the tick handler issues a second logoff for the same session.
        /// </summary>
        void LogOff()
        {
            Log(StringTable.np + (switchingUser ? StringTable.nr : ""));

            WindowsFunctions.LogOff_FromService(switchingUser);
            loggedOff = true;
            switchingUser = false;
        }

        #endregion

        /// <summary>
        /// Runs on the service's thread and does not return until MainLoop ends or setup fails. Any
        /// exception from setup or the loop is logged, and the user's time is then saved before the
        /// database and socket are closed.
        /// </summary>
        public void Run()
        {
            Log(StringTable.nt + DateTime.Now.ToString() + StringTable.nv +
                WindowsFunctions.GetOSVersion() + StringTable.nx +
                WindowsFunctions.GetRegistryEntry(StringTable.nz, StringTable.ob));

            try
            {
                
                #region Establish IPC and load database
                try
                {
                    // The sockets are created before anything else; if any of them fails, Run
                    // logs, waits a second and returns at once, so the database is never opened
                    // and the closing steps at the end are skipped.
                    timeTrackerSocket = new IPCSocket(12, IPCSocket.Direction.Sender, IPCSocket.EncryptionLevel.AutoRollKey, 0);
                    commandSocket = new IPCSocket(10, IPCSocket.Direction.Reciever, IPCSocket.EncryptionLevel.AutoRollKey, 0);
                    switchUserSocket = new IPCSocket(14, IPCSocket.Direction.Sender, IPCSocket.EncryptionLevel.AutoRollKey, 0);
                    Log(StringTable.od);
                }
                catch
                {
                    Log(StringTable.of);
                    Thread.Sleep(1000);
                    return;
                }
                // The database location comes from the registry. It has to be opened before
                // UpgradeDatabase and every settings read below.
                database = new Database(WindowsFunctions.GetRegistryEntry(StringTable.oh, StringTable.oj));
                database.Open();
                UpgradeDatabase();
                Log(StringTable.ol);
                #endregion

                #region Load settings

                // The account name seen at start-up is kept so that a later switch-user request
                // naming that same account only refreshes the mode and does not start a switch.
                loggedInUser = (StringGuardian)WindowsFunctions.GetLoggedInUser();
                adminPassword = (StringGuardian)database.GetString(StringTable.oo);
                // Online mode is on only when the stored setting equals the table entry; the
                // constructor's default of true is overwritten here.
                onlineMode = database.GetString(StringTable.oq) == StringTable.ot;
                serviceHost = database.GetString(StringTable.ov);
                webservice = new DynaSoap(serviceHost + StringTable.ox, StringTable.oz);

                Log(StringTable.pb);
                installDirectory = (StringGuardian)WindowsFunctions.GetRegistryEntry(StringTable.pe, StringTable.pg);
                dataDirectory = (StringGuardian)WindowsFunctions.GetRegistryEntry(StringTable.pi, StringTable.pk);

                if (!onlineMode)
                    Log(StringTable.pm);
                // The program registered to start at sign-in depends on the mode that was just
                // loaded.
                WindowsFunctions.SetStartupObject((string)installDirectory + (onlineMode ? StringTable.pq : StringTable.po), StringTable.ps);

                VoucherManager.DB_RetrieveAll();
                int c = VoucherManager.VoucherCount();
                Log(c.ToString() + StringTable.pu);
                processTracker.LoadProgramsFromDB();
                accounts.RetrieveWindowsAccounts(onlineMode);
                #endregion

                #region Online mode

                // Resetting to an empty account makes the first RefreshCurrentUser call see a
                // fresh sign-in and run its setup branch, which grants the day's allowance.
                currentuser = new UserAccount();

                if (onlineMode)
                {
                    Log(StringTable.pw + (LoginWebservice() ? StringTable.qa : StringTable.py));
                    // Synchronising is skipped when the subscription has expired or the login left
                    // UID at -1.
                    if (!expired && (int)webservice.UID > -1)
                    {
                        SynchroniseWithServer();
                    }
                }
                #endregion

                #region Listen for changes

                TrimLog(); //server log cleanup

                // The handler is attached before MainLoop starts, so a suspend or resume during
                // the loop pauses the clock or resets its timestamps.
                WindowsFunctions.PowerStatusChange += new WindowsFunctions.PowerStatusChangeHandler(OnPowerStatusChanged); 
                WindowsFunctions.ListenForPowerStatusChanges();

                MainLoop(); //all work progresses from here
                #endregion

            }
            catch (Exception ex)
            {
                Log(StringTable.qc + ex.Message);
                Log(StringTable.qe + ex.StackTrace);
            }

            //Clean up on closure
            try
            {
                // Saves the remaining time of whoever was signed in; a failure here is ignored
                // because the database may already be closed.
                if (currentuser.Username != null)
                    accounts.UpdateUserTimeInDB(currentuser);
            }
            catch { /* fail silently - db possibly closed already */ }

            database.Close();
            try { commandSocket.Close(); }
            catch { }

            Log(StringTable.qg);
        }

        /// <summary>
        /// Polls until Stop clears running. Each pass handles the passive checks first: starting a
        /// logout when time is up, a periodic user refresh, and logging off when ticks stop during
        /// a countdown. It then either handles one incoming message or, when there is none, watches
        /// for a silent client.
        /// </summary>
        void MainLoop()
        {
            lastTick = (DateTimeGuardian)DateTime.Now;
            // Starting at 69 makes the first pass see i = 70, because of the post-increment below,
            // so RefreshCurrentUser runs on the very first pass and then on every 70th pass.
            int i = 69;
            running = true;
            while (running)
            {
                double l;
                TimeSpan o;

                // Wraps the counter to zero at int.MaxValue so the increment cannot overflow.
                if (i++ == int.MaxValue)
                    i = 0;

                #region PASSIVE

                #region Check for logout

                if (currentuser.Username != null && currentuser.Username.Value.Length > 0)
                {
                    if (onlineMode)
                    {
                        TimeSpan timeLeft = currentuser.TimeLeft.Value;
                        // Starts a 15-second countdown when an online user's time is used up or
                        // the account is blocked. No countdown starts if one is already running,
                        // if a logoff has been issued, or if the admin flags read from
                        // accounts.currentuser are set.
                        if ((timeLeft.Ticks <= 0 || currentuser.Blocked) && !loggingOut && !loggedOff && !accounts.currentuser.Administrator && !accounts.currentuser.ActingAdministrator)
                        {
                            loggingOut = true;
                            loggedOff = false;
                            logoutCountdown = (TimeSpanGuardian)new TimeSpan(0, 0, 15);
                            logoutMessage = Language.GetString(StringTable.qi);
                            if (currentuser.Blocked)
                            {
                                logoutMessage = Language.GetString(StringTable.qk);
                            }
                            LogToTimeTrackerService(StringTable.qm);
                            Log(StringTable.qo + logoutMessage);
                        }
                    }
                }
                else
                {
                    // With nobody signed in there is nothing to log off, so both flags are set to
                    // their idle state.
                    loggingOut = false;
                    loggedOff = true;
                }

                #endregion
                #region Every so often.... user retrieval

                // The pass count depends on how long each pass sleeps or works, so this is a count
                // of passes rather than a fixed interval.
                if (i % 70 == 0)
                { //fairly regular, because this is how time is decremented.. also very important as users can be blocked
                    RefreshCurrentUser();
                }

                #endregion
                #region Log off when the countdown has run out

                if (onlineMode && !expired)
                {
                    if (loggingOut || switchingUser)
                    {
                        if (!loggedOff)
                        {
                            // A fallback for when ticks stop during a countdown. Because lastTick
                            // moves on every tick, this fires only when no tick has come for
                            // longer than the time remaining: with 15 seconds left and no tick for
                            // 16 seconds, the session is logged off.
                            if (DateTime.Now.Subtract((DateTime)lastTick) > (TimeSpan)logoutCountdown && WindowsFunctions.CurrentPowerStatus == WindowsFunctions.PowerStatus.Running)
                            {
                                // Administrators and acting administrators are spared, except
                                // during a user switch, which logs off whoever is signed in.
                                if (!currentuser.Administrator && !currentuser.ActingAdministrator || switchingUser)
                                {
                                    LogOff();
                                }
                            }
                        }
                    }
                }

                #endregion

                #endregion
                #region INTERACTIVE

                // Recieve returns null when no message is waiting. A message that throws while
                // being handled is logged with its raw text, and the loop carries on.
                string reply = commandSocket.Recieve();
                if (reply != null)
                {
                    try { ProcessCommand(reply); }
                    catch (Exception ex)
                    {
                        Log(StringTable.qq + reply + StringTable.qs + ex.Message + StringTable.qu + ex.StackTrace);
                    }
                }
                else
                {
                    // The short sleep keeps an idle loop from spinning the CPU; the silence checks
                    // below run only on idle passes.
                    Thread.Sleep(5);

                    #region Check that the client is still reporting

                    database.CloseIfIdle();

                    // l holds the seconds since the last recognised command, and it drives both
                    // the silence window and the grace period below.
                    TimeSpan tspan = DateTime.Now.Subtract((DateTime)lastCommandTime);
                    l = tspan.TotalSeconds;
                    if (onlineMode && !expired && currentuser.Username != null && currentuser.Controlled)
                    {
                        // The window is 10 seconds while the client is in good standing and 5
                        // seconds once it has been marked silent.
                        if ((l > 10 && !clientSilent) || (l > 5 && clientSilent))
                        {
                            // Nothing is enforced while the machine is not running or during the
                            // sign-in grace period.
                            if (WindowsFunctions.CurrentPowerStatus == WindowsFunctions.PowerStatus.Running && DateTime.Now >= (DateTime)graceUntil)
                            {

                                // The first missed window notifies the client and marks it silent;
                                // later passes skip this block until a new sign-in or the UNLOCKED
                                // command clears the flag.
                                if (!clientSilent)
                                {
                                    LogToTimeTrackerService(StringTable.qw);
                                    Log(StringTable.qy);
                                    clientSilent = true;
                                    extendedGraceLogged = false;
                                }

                                // Detects a date change since the last command while the client
                                // was silent. A gap that crosses midnight from the 23:00 hour into
                                // the 00:00 hour is not counted.
                                if (lastCommandTime.Value.Date < DateTime.Now.Date &&
                                    !(DateTime.Now.Hour <= 0 && lastCommandTime.Value.Hour >= 23) &&
                                    WindowsFunctions.CurrentPowerStatus == WindowsFunctions.PowerStatus.Running)
                                {
                                    // Each account's LastCredit moves forward by the same gap and
                                    // is cut to a date; for example, midnight plus a 47-hour gap
                                    // becomes the following day. The timers are then reset so the
                                    // jump is not counted again.
                                    o = DateTime.Now.Subtract((DateTime)lastCommandTime);
                                    foreach (UserAccount account in accounts.users)
                                    {
                                        account.LastCredit = (DateTimeGuardian)account.LastCredit.Value.Add(o).Date;
                                        accounts.UpdateUserTimeInDB(account);
                                    }

                                    LogSecurityException(Language.GetString(StringTable.ra));

                                    lastTick = (DateTimeGuardian)DateTime.Now;
                                    lastCommandTime = (DateTimeGuardian)DateTime.Now;
                                    graceUntil = (DateTimeGuardian)DateTime.Now;
                                }


                                // The client gets 15 seconds before enforcement, or 60 seconds
                                // while a process named by the table is running; the longer period
                                // is logged once for each silence.
                                int gracePeriod = 15;
                                if (WindowsFunctions.GetProcessByName(StringTable.rc).Length > 0)
                                {
                                    gracePeriod = 60;
                                    if (!extendedGraceLogged)
                                    {
                                        extendedGraceLogged = true;
                                        Log(StringTable.re + gracePeriod + StringTable.rg + 15 + StringTable.ri);
                                    }

                                }


                                // Once silence outlasts the grace period, the event is recorded, a
                                // named process is ended and the startup program is set. A
                                // 5-second logout countdown then starts, and lastCommandTime is
                                // reset so this block does not run again on the next pass.
                                if (currentuser.Username != null && l > gracePeriod && clientSilent && DateTime.Now > (DateTime)graceUntil)
                                {
                                    LogSecurityException(Language.GetString(StringTable.rk));
                                    Log(StringTable.rm);

                                    WindowsFunctions.TerminateProcessByName(StringTable.ro);
                                    WindowsFunctions.SetStartupObject((string)installDirectory + StringTable.rq, StringTable.rs);

                                    loggingOut = true;
                                    loggedOff = false;
                                    logoutCountdown = (TimeSpanGuardian)new TimeSpan(0, 0, 5);
                                    logoutMessage = Language.GetString(StringTable.ru);
                                    lastCommandTime = (DateTimeGuardian)DateTime.Now;
                                }

                            }
                        }
                    }
                    #endregion
                }
                #endregion

                // Yields the rest of the time slice to other threads before the next pass.
                Thread.Sleep(0);
            }
        }

        /// <summary>
        /// Re-reads the signed-in account from AccountManager and handles three cases: the user is
        /// gone, the name is the table's switch placeholder, or a user has just signed in. It then
        /// retries a failed login after ten minutes and refreshes subscriptions and updates at most
        /// every 12 hours.
        /// </summary>
        void RefreshCurrentUser()
        {
            UserAccount prevCurrentUser = currentuser;
            // wasNull has to be captured before currentuser is replaced below, because it is what
            // marks a fresh sign-in.
            bool wasNull = (currentuser.Username == null || currentuser.Username.Value.Length == 0);

            currentuser = accounts.RetrieveCurrentUser();

            if ((currentuser.Username == null || currentuser.Username.Value.Length == 0))
            {
                // The leaving user's remaining time is saved from the previous object, because
                // currentuser no longer refers to it.
                if (prevCurrentUser.Username != null && prevCurrentUser.Username.Value.Length > 0)
                {
                    Log(StringTable.rw + (string)prevCurrentUser.Username + StringTable.ry);
                    accounts.UpdateUserTimeInDB(prevCurrentUser);
                }
                // Every session flag is reset so that the next sign-in starts with no countdown,
                // no pause and a fresh silence timer.
                lastCommandTime = (DateTimeGuardian)DateTime.Now;
                loggedOff = true;
                loggingOut = false;
                switchingUser = false;
                switchUserSocketEnabled = false;
                clockPaused = false;
                unclockedProgramActive = false;
            }
            else if (currentuser.Username == (StringGuardian)StringTable.sa)
            {
                // The placeholder name starts a 60-second user-switch countdown in online mode,
                // unless a logout is already under way.
                if (!loggingOut && onlineMode)
                {
                    logoutCountdown = (TimeSpanGuardian)new TimeSpan(0, 0, 60);
                    switchingUser = true;
                    loggingOut = true;
                    loggedOff = false;
                    logoutMessage = Language.GetString(StringTable.sc);
                    Log(logoutMessage);
                }
            }
            else if (wasNull)
            {
                Log(StringTable.se + (string)currentuser.Username + "'");
                // Gives the client four minutes to start reporting before the silence checks
                // apply, and resets both timestamps so the time before sign-in is not charged.
                graceUntil = (DateTimeGuardian)DateTime.Now.AddMinutes(4); //getup grace period
                lastCommandTime = (DateTimeGuardian)DateTime.Now;
                lastTick = (DateTimeGuardian)DateTime.Now;
                loggedOff = false;
                loggingOut = false;
                // Each sign-in allows one KEEP_RUNNING extension and drops any
                // acting-administrator rights left over from earlier.
                currentuser.CanBeg = (BoolGuardian)true;
                clientSilent = false;
                currentuser.ActingAdministrator = (BoolGuardian)false;
                if (currentuser.Missing)
                {
                    currentuser.Missing = (BoolGuardian)false;
                }


                // Saturday and Sunday use the weekend allowance and other days use the daily one;
                // an allowance of -1 ticks means unlimited.
                TimeSpan timeLeft = (TimeSpan)(DateTime.Today.DayOfWeek == DayOfWeek.Saturday || DateTime.Today.DayOfWeek == DayOfWeek.Sunday ?
                currentuser.WeekendTimeAllowance : currentuser.DailyTimeAllowance);

                if (currentuser.Controlled)
                {
                    processTracker.LoadUserSettings((string)currentuser.Username);

                    // Unlimited is cleared at each sign-in and set again below only if today's
                    // allowance is -1, so it does not carry over from a voucher.
                    if (currentuser.Unlimited)
                    {
                        currentuser.Unlimited = (BoolGuardian)false;
                        Log(StringTable.sh);
                    }


                    // The allowance is granted once per day, when LastCredit is before today, or
                    // on every sign-in when it is unlimited.
                    if ((DateTime)currentuser.LastCredit < DateTime.Today || timeLeft.Ticks == -1)
                    {
                        // TimeLeft is raised to the allowance but never lowered. With a two-hour
                        // allowance, 30 minutes left becomes two hours, while three hours left
                        // from rewards stays at three hours.
                        if ((currentuser.TimeLeft.Value < timeLeft) || timeLeft.Ticks == -1)
                        {
                            if (timeLeft.Ticks == -1)
                            {
                                currentuser.Unlimited = (BoolGuardian)true;
                            }
                            else
                            {
                                currentuser.TimeLeft = (TimeSpanGuardian)timeLeft;
                            }
                            Log(StringTable.sj);
                        }
                        else
                        {
                            Log(StringTable.sl);
                        }
                        // Stamping today and clearing today's rewards stops a second sign-in on
                        // the same day from granting the allowance again, and restarts the daily
                        // reward cap.
                        currentuser.LastCredit = (DateTimeGuardian)DateTime.Today;
                        currentuser.RewardsEarntToday = (TimeSpanGuardian)new TimeSpan(0);
                        accounts.UpdateUserTimeInDB(currentuser);
                    }

                    if (currentuser.AllowOnly)
                    {
                        Log(StringTable.sn + (string)currentuser.Username + StringTable.sp);
                    }

                    // A failed earlier login is retried here, and the hardware is registered only
                    // once the login succeeds; worksheets are downloaded only while logged in.
                    if (webservice.UID == (IntGuardian)(-1))
                    {
                        LoginWebservice();
                        if (webservice.UID != (IntGuardian)(-1))
                        {
                            RegisterHardware();
                        }
                    }
                    if (webservice.UID != (IntGuardian)(-1))
                    {
                        WorksheetManager.DownloadNewWorksheets((string)currentuser.Username);
                    }
                }
                else
                {
                    RecheckSubscription();
                }

                if (onlineMode)
                {
                    int upload = WorksheetManager.UploadWorksheetResultsToWebservice();
                    if (upload > 0)
                    {
                        Log(upload + StringTable.sr);
                    }
                }

                #region Block for time allocation completion
                // Exactly zero time left or a blocked account starts a 50-second countdown at
                // sign-in. CanBeg is cleared so KEEP_RUNNING cannot extend that countdown.
                if (currentuser.TimeLeft.Value.Ticks == 0 || currentuser.Blocked)
                {
                    currentuser.CanBeg = (BoolGuardian)false;
                    Log(StringTable.st);
                    logoutCountdown = (TimeSpanGuardian)new TimeSpan(0, 0, 50);
                    loggingOut = true;
                    loggedOff = false;
                    logoutMessage = Language.GetString(StringTable.sv);
                    if (currentuser.Blocked)
                    {
                        logoutMessage = Language.GetString(StringTable.sx);
                    }
                }
                #endregion

            }

            // Login is retried only after ten minutes have passed since the last failure, and a
            // success triggers a full synchronisation.
            if (loginFailed && loginFailedTime.AddMinutes(10) < DateTime.Now && LoginWebservice())
            {
                SynchroniseWithServer();
            }
            if ((int)webservice.UID > -1 && lastSubscriptionUpdate.AddHours(12) < DateTime.Now)
            {
                // The timestamp is updated before the calls, so a slow or failing refresh is not
                // retried on the next pass.
                lastSubscriptionUpdate = DateTime.Now;

                CheckForUpdates();

                accounts.UpdateAllSubscriptions();

                RecheckSubscription();
            }
        }

        /// <summary>
        /// Handles one client message by exact match or prefix, and each branch returns once it has
        /// handled the message. Prefixes are tested in order, so a message matching an earlier
        /// prefix never reaches a later branch. Malformed messages can throw, and MainLoop catches
        /// and logs them.
        /// </summary>
        void ProcessCommand(string ivmd)
        {
            // The previous command time is kept so that the last line of this method can restore
            // it when the message matches no branch.
            DateTime dt = (DateTime)lastCommandTime;
            lastCommandTime = (DateTimeGuardian)DateTime.Now;
            #region Time tick
            // The periodic tick from the client is the only place where remaining time and the
            // logout countdown are reduced.
            if (ivmd == StringTable.sz)
            {
                // If the clock has gone backwards, the change is recorded when it exceeds two
                // minutes. lastTick is set five minutes back, so this same tick charges five
                // minutes whatever size the change was.
                if (DateTime.Now < (DateTime)lastTick)
                {
                    TimeSpan difference = lastTick.Value.Subtract(DateTime.Now);
                    if (difference.TotalMinutes > 2) // the clock has been pushed back
                    {
                        LogSecurityException(Language.GetString(StringTable.tb));
                    }
                    lastTick = (DateTimeGuardian)DateTime.Now.Subtract(new TimeSpan(0, 5, 0));
                }

                if (expired)
                {
                    LogToTimeTrackerService(StringTable.td);
                    Log(StringTable.tf);
                }
                // Detects a move to a later date since the last tick. A midnight crossing from the
                // 23:00 hour into the 00:00 hour, at most one day apart, is not counted.
                if (lastTick.Value.Date < DateTime.Now.Date &&
                    !(DateTime.Now.Hour <= 0 && lastTick.Value.Hour >= 23 && DateTime.Now.Date.Subtract(lastTick.Value.Date).Days <= 1))
                {
                    if (WindowsFunctions.CurrentPowerStatus == WindowsFunctions.PowerStatus.Running)
                    {
                        // Each account's LastCredit moves forward by the gap and is cut to a date,
                        // as in MainLoop; lastTick is not reset here, so the deduction below
                        // covers the same gap.
                        TimeSpan dr = DateTime.Now.Subtract((DateTime)lastTick);
                        
                        foreach (UserAccount account in accounts.users)
                        {
                            account.LastCredit = (DateTimeGuardian)account.LastCredit.Value.Add(dr).Date;
                            accounts.UpdateUserTimeInDB(account);
                        }

                        LogSecurityException(Language.GetString(StringTable.th));
                    }
                }

                if (currentuser == null)
                {
                    return;
                }

                // In allow-only mode the client only gets the mode again, and the method returns
                // before any time is charged or lastTick is moved.
                if (currentuser.Controlled && currentuser.AllowOnly)
                {
                    SendAllowOnlyMode();
                    return;
                }

                #region Notify time left to the client (this decrements TimeLeft)
                // d is the time since the last tick; ticks at 10:00:00 and 10:00:12 take 12
                // seconds off TimeLeft. lastTick moves on every tick, so time that passed while
                // paused, unlimited or as an administrator is never charged later.
                TimeSpan d = DateTime.Now.Subtract((DateTime)lastTick);
                if (currentuser.Controlled && !currentuser.ActingAdministrator && !currentuser.Administrator && !clockPaused && !currentuser.Unlimited && WindowsFunctions.CurrentPowerStatus == WindowsFunctions.PowerStatus.Running)
                {
                    currentuser.TimeLeft = (TimeSpanGuardian)((TimeSpan)currentuser.TimeLeft - d);
                }
                lastTick = (DateTimeGuardian)DateTime.Now;
                // Unlimited users get a single reply and skip the logout handling, unless a user
                // switch is under way.
                if (currentuser.Unlimited && !switchingUser)
                {
                    LogToTimeTrackerService(StringTable.tj);
                    return;
                }
                else
                {
                    // A negative balance is clamped to zero. The time-up reply goes out only when
                    // no logout is running; otherwise the remaining time is sent in ticks of 100
                    // ns, so 30 minutes is 18,000,000,000.
                    if (currentuser.TimeLeft.Value.Ticks <= 0 || loggingOut)
                    {
                        if (currentuser.TimeLeft.Value.Ticks <= 0)
                        {
                            currentuser.TimeLeft = (TimeSpanGuardian)new TimeSpan(0);
                        }
                        if (!loggingOut)
                        {
                            LogToTimeTrackerService(StringTable.tl);
                        }
                    }
                    else
                    {
                        LogToTimeTrackerService(StringTable.tn + currentuser.TimeLeft.Value.Ticks.ToString());
                    }
                }
                #endregion
                #region Handle logout or switch user mode
                if (loggingOut || switchingUser)
                {
                    // The countdown uses the same elapsed span d. It is frozen for administrators,
                    // except during a switch, and while the clock is paused.
                    if (!currentuser.ActingAdministrator && !currentuser.Administrator || switchingUser)
                    {
                        if (!clockPaused)
                        {
                            logoutCountdown = (TimeSpanGuardian)((TimeSpan)logoutCountdown - d);
                        }
                    }

                    if (logoutCountdown.Value.Ticks <= 0)
                    {
                        logoutCountdown = (TimeSpanGuardian)new TimeSpan(0);
                    }
                    if (onlineMode && !expired)
                    {
                        LogToTimeTrackerService(StringTable.tp + logoutCountdown.Value.Ticks.ToString() + ";" + logoutMessage);
                    }
                    else
                    {
                        // When offline or expired, a pending logout is cancelled instead of being
                        // reported.
                        loggingOut = false;
                    }

                    // The logoff happens only once, when the countdown reaches exactly zero, which
                    // the clamp above guarantees once time is used up.
                    if (logoutCountdown.Value.Ticks == 0 && (currentuser.Controlled || currentuser.Blocked || switchingUser) && !loggedOff && (onlineMode && !expired))
                    {
                        LogOff();
                    }


                }
                #endregion
                return;
            }
            #endregion


            #region Switch users command
            if (ivmd.StartsWith(StringTable.tr))
            {
                // The target account name follows the first six characters of the message.
                string c = ivmd.Substring(6);

                if (currentuser != null && currentuser.Username != null && !accounts.Compare(c, currentuser.Username.Value))
                {
                    // A request for the account seen at start-up only refreshes the mode, so it
                    // does not start a switch.
                    if ((StringGuardian)c == loggedInUser)
                    {
                        SendAllowOnlyMode();
                        Log(StringTable.tt + c + ")");
                        return;
                    }
                    else
                    {
                        loggedInUser = (StringGuardian)"";
                        clockPaused = false;
                        // If the named account is unknown, the current account object is kept and
                        // the switch still starts with a 60-second countdown.
                        currentuser = accounts.GetUser(ivmd.Substring(6)) ?? currentuser;
                        currentuser.ActingAdministrator = (BoolGuardian)false;
                        logoutCountdown = (TimeSpanGuardian)new TimeSpan(0, 0, 60);
                        switchingUser = true;
                        loggingOut = true;
                        loggedOff = false;
                        logoutMessage = Language.GetString(StringTable.tv);
                        Log(logoutMessage);
                    }
                }
                else
                {
                    loggedOff = false;
                    loggedInUser = (StringGuardian)"";
                    SendAllowOnlyMode();
                }
                // Ends any remaining sign-in grace period, so the silence checks apply again from
                // now on.
                graceUntil = (DateTimeGuardian)DateTime.Now;
                return;
            }
            #endregion
            #region LOGOUT command
            if (ivmd == StringTable.tx)
            {

                // A logout request only matters during a user switch, where zeroing the countdown
                // makes the next tick log off; in other cases it is ignored.
                if (switchingUser)
                {
                    logoutCountdown = (TimeSpanGuardian)new TimeSpan(0);
                }
                else
                {
                    return;
                }
                return;
            }
            #endregion
            #region STATUS command
            if (ivmd == StringTable.tz)
            {
                LogToTimeTrackerService(StringTable.uc + logoutMessage);
                return;
            }
            #endregion
            #region KEEP_RUNNING command
            if (ivmd == StringTable.ue || ivmd == StringTable.ug)
            {
                // Allows one 30-second extension per sign-in, and none once the session is logged
                // off or a switch is under way.
                if (currentuser.CanBeg && !loggedOff && !switchingUser)
                {

                    currentuser.CanBeg = (BoolGuardian)false;
                    currentuser.TimeLeft = (TimeSpanGuardian)((TimeSpan)currentuser.TimeLeft + new TimeSpan(0, 0, 30));
                    currentuser.LastBeg = (DateTimeGuardian)DateTime.Now;
                    Log(StringTable.ui);

                    // Only when the message equals this further table entry is the client notified
                    // and the pending logout cancelled.
                    if (ivmd == StringTable.uk)
                    {
                        LogToTimeTrackerService(StringTable.um);

                        loggingOut = false;
                    }
                    return;
                }
                else
                {
                    Log(StringTable.uo);
                    if (ivmd == StringTable.uq)
                    {
                        LogToTimeTrackerService(StringTable.us);

                    }
                    return;
                }
            }
            #endregion
            #region MODE
            if (ivmd == StringTable.uu)
            {
                // Switch mode takes priority; otherwise the reply carries CanBeg, and a null value
                // gets its own reply.
                if (switchingUser)
                    LogToTimeTrackerService(StringTable.uw);
                else if ((object)currentuser.CanBeg != null)
                    LogToTimeTrackerService(StringTable.uy + currentuser.CanBeg.ToString());
                else
                    LogToTimeTrackerService(StringTable.va);
                return;
            }
            #endregion
            #region OLD_PROCESS command
            if (ivmd.StartsWith(StringTable.vc))
            {
                // Process reports are read only for controlled users while no logout is running.
                // They are ignored while the clock is paused for some other reason, such as a
                // suspend or a PAUSE command.
                if (currentuser.Controlled && (!clockPaused || unclockedProgramActive) && !loggingOut)
                {
                    string[] stmp = ivmd.Split(';');

                    bool isIllegal = false;

                    // Fields are separated by semicolons. A second field equal to the table entry
                    // means the rest of the fields are URLs, exactly two fields reset to the
                    // table's defaults, and any other form is read as name, title and maximised
                    // flag.
                    if (stmp.Length > 2 && stmp[1] == StringTable.ve)
                    {
                        List<string> cleanstmp = new List<string>();
                        for (int ci = 2; ci < stmp.Length; ci++)
                        {
                            cleanstmp.Add(stmp[ci]);
                        }
                        processTracker.currentURLs = processTracker.StringArrayToGuardian(cleanstmp.ToArray());
                        isIllegal = processTracker.IsUnclockedWebsiteInUse();
                    }
                    else
                    {
                        processTracker.currentURLs = null;
                        if (stmp.Length == 2)
                        {
                            processTracker.currentProcessName = (StringGuardian)StringTable.vg;
                            processTracker.currentProcessTitle = (StringGuardian)StringTable.vi;
                            processTracker.currentMaximised = (BoolGuardian)false;
                            isIllegal = false;
                        }
                        else
                        {
                            processTracker.currentProcessName = (StringGuardian)stmp[1];
                            processTracker.currentProcessTitle = (StringGuardian)stmp[2];
                            processTracker.currentMaximised = (BoolGuardian)bool.Parse(stmp[3]);
                            isIllegal = processTracker.IsUnclockedProgramInUse();
                        }
                    }

                    // While an unclocked program or site is in use, the clock is paused; once it
                    // is no longer reported, the pause is lifted, so only that program's or site's
                    // time goes unclocked.
                    if (isIllegal)
                    {
                        clockPaused = true;
                        unclockedProgramActive = true;
                        if (processTracker.currentURLs != null)
                        {
                            Log(StringTable.vk);
                        }
                        else
                        {
                            Log(StringTable.vm + (string)processTracker.currentProcessName + StringTable.vo + (string)processTracker.currentProcessTitle + StringTable.vq);
                        }
                    }
                    else if (unclockedProgramActive)
                    {
                        clockPaused = false;
                        unclockedProgramActive = false;
                        Log(StringTable.vs);
                    }
                }
                return;
            }
            #endregion
            #region NEW_PROCESS command
            if (ivmd.StartsWith(StringTable.vu))
            {
                // Only controlled accounts in allow-only mode are checked, and acting
                // administrators are exempt. At least four fields are needed: process id, kind and
                // value.
                if (currentuser != null && (currentuser.Controlled && currentuser.AllowOnly && !currentuser.ActingAdministrator))
                {
                    string[] set = ivmd.Split(';');
                    if (set.Length > 3)
                    {
                        string processId = set[1];
                        if (set[2] == StringTable.vw)
                        {
                            Log(ivmd);//track the request for urls through the administation console "Test" tab

                            // The reply names the process id so the client knows which process or
                            // page to close.
                            if (!processTracker.IsUrlAllowed(set[3]))
                            {
                                Log(StringTable.vy + set[3] + StringTable.wa);
                                LogToTimeTrackerService(StringTable.wc + processId);
                            }
                        }
                        else
                        {

                            if (!processTracker.IsProcessAllowed(set[2], set[3]))
                            {
                                Log(StringTable.we + set[2] + StringTable.wg);
                                LogToTimeTrackerService(StringTable.wi + processId);
                            }
                        }
                    }
                }
                
                return;
            }
            #endregion
            #region PAUSE_PROCESSES command
            if (ivmd == StringTable.wk || ivmd == StringTable.wm)
            {
                // A pause during a user switch would freeze the switch countdown, so it is
                // refused.
                if (loggingOut && switchingUser)
                {
                    return; //while switching users this must not be affected
                }
                clockPaused = true;
                return;
            }
            #endregion
            #region RESUME_PROCESSES command
            if (ivmd == StringTable.wo)
            {
                clockPaused = false;
                return;
            }
            #endregion
            #region SEND_VOUCHER command
            if (ivmd.StartsWith(StringTable.wq))
            {
                // The voucher code is the text after the first six characters, upper-cased before
                // lookup.
                string s = ivmd.Substring(6).ToUpper();

                if (VoucherManager.VoucherExists(s))
                {
                    // A valid voucher cancels any pending logout. A -1 tick value makes the
                    // account unlimited, and any other value is added to TimeLeft and reported in
                    // minutes.
                    loggingOut = false;
                    Log(StringTable.wt);

                    TimeSpan eactual = VoucherManager.RedeemVoucher(s);
                    if (eactual.Ticks == -1)
                    {
                        currentuser.Unlimited = (BoolGuardian)true;
                        LogToTimeTrackerService(StringTable.wv);
                        Log(StringTable.wx);
                    }
                    else
                    {
                        currentuser.TimeLeft = (TimeSpanGuardian)((TimeSpan)currentuser.TimeLeft + eactual);
                        LogToTimeTrackerService(StringTable.wz + eactual.TotalMinutes.ToString());
                    }
                    accounts.UpdateUserTimeInDB(currentuser);
                }
                else
                {
                    LogToTimeTrackerService(StringTable.xb);
                }
                return;
            }
            #endregion
            #region GET_WORKSHEETS command
            if (ivmd.StartsWith(StringTable.xd))
            {
                if (currentuser.Username != null)
                {
                    string[][] worksheets = database.ListWorksheets((string)currentuser.Username);
                    StringBuilder ret = new StringBuilder();
                    foreach (string[] sr in worksheets)
                    {
                        // Each row is sent as three fields, with semicolons in the name replaced
                        // by colons. The loop stops once the text reaches 4000 characters, so a
                        // long list is cut short.
                        ret.Append(sr[0] + ";" + sr[1].Replace(";", ":") + ";" + sr[2] + ";");

                        //To stay under the data receive buffer of about 4K, send in batches
                        if (ret.Length >= 4000)
                            break;
                    }
                    LogToTimeTrackerService(StringTable.xf + ret.ToString());
                }
                else
                {
                    LogToTimeTrackerService(StringTable.xh);
                }
                return;
            }
            #endregion
            #region GET_CAN_ATTEMPT command
            if (ivmd == StringTable.xj)
            {
                LogToTimeTrackerService(StringTable.xl + currentuser.CanEarnMoreCreditToday.ToString());
                return;
            }
            #endregion
            #region GET_FEASIBLE command
            if (ivmd.StartsWith(StringTable.xn))
            {
                try
                {
                    // The worksheet id follows the first ten characters; a missing or non-numeric
                    // id gets the failure reply.
                    int w = int.Parse(ivmd.Substring(10));
                    LogToTimeTrackerService(StringTable.xp + WorksheetManager.CanAttempt(w, currentuser));
                }
                catch
                {
                    LogToTimeTrackerService(StringTable.xr);
                }
                return;
            }
            #endregion
            #region GET_WORKSHEET_INFO command
            if (ivmd.StartsWith(StringTable.xt))
            {
                try
                {
                    // The id follows the first 16 characters. Fields are sent in a fixed semicolon
                    // order, with the reward in ticks, and any failure gets the error reply.
                    int w = int.Parse(ivmd.Substring(16));
                    Worksheet ws = new Worksheet(database.GetWorksheet(w));
                    string s = StringTable.xv + ws.SheetName + ";" + ws.SheetAuthor + ";" + ws.Subject + ";" + ws.PassingPercentage + ";" + ws.Reward.Ticks + ";" + ws.RewardPerfectBonus + ";" + ws.BanCalculators + ";" + ws.ReturnsGradeToAuthor;
                    LogToTimeTrackerService(s);
                    ws.Dispose();
                }
                catch
                {
                    LogToTimeTrackerService(StringTable.xx);
                }
                return;
            }
            #endregion
            #region GET_WORKSHEET command
            if (ivmd.StartsWith(StringTable.xz))
            {

                // The id follows the first twelve characters; it is parsed outside the try, so a
                // bad id throws to MainLoop's handler.
                int id = int.Parse(ivmd.Substring(12));
                if (database.WorksheetExists(id))
                {
                    // No worksheet is handed out once the user cannot earn more credit today.
                    if (!currentuser.CanEarnMoreCreditToday)
                    {
                        LogToTimeTrackerService(StringTable.yn);
                        return;
                    }

                    try
                    {
                        Worksheet ws = new Worksheet(database.GetWorksheet(id));
                        // The worksheet is written to the data directory under a name with a
                        // number from Random2.GetNext(0, 1000), and the directory is created first
                        // if missing. The path is sent to the client after the file is made
                        // public.
                        string t = (string)dataDirectory + StringTable.yb + Random2.GetNext(0, 1000) + StringTable.yd;
                        if (!Directory.Exists((string)dataDirectory))
                        {
                            try
                            {
                                Directory.CreateDirectory((string)dataDirectory);
                            }
                            catch
                            {
                            }
                        }

                        ws.Save(t);
                        ws.Dispose();
                        WindowsFunctions.PublicFile(t);
                        LogToTimeTrackerService(StringTable.yf + t);
                    }
                    catch (Exception ex)
                    {
                        Log(StringTable.yh + ex.Message + StringTable.yj + ex.StackTrace);
                        LogToTimeTrackerService(StringTable.yl);
                    }
                }
                else
                {
                    LogToTimeTrackerService(StringTable.yp);
                }
                return;
            }
            #endregion
            #region ANSWERS command
            if (ivmd.StartsWith(StringTable.yr))
            {
                // Expects dot-separated fields: prefix, worksheet id, mark. Fewer than three
                // fields gets the error reply, and a non-numeric id or mark throws to MainLoop.
                string[] ss = ivmd.Split('.');
                if (ss.Length >= 3)
                {
                    int worksheetId = int.Parse(ss[1]);
                    int actualMark = int.Parse(ss[2]);
                    if (database.WorksheetExists(worksheetId))
                    {
                        Worksheet ws = new Worksheet(database.GetWorksheet(worksheetId));
                        if (actualMark >= ws.PassingGrade)
                        {
                            TimeSpan q = ws.Reward;
                            // A perfect mark doubles the reward when the worksheet allows the
                            // bonus.
                            if (actualMark == ws.TotalMarks && ws.RewardPerfectBonus)
                            {
                                q = q + q;
                            }
                            TimeSpan currentTimeLeft = (TimeSpan)currentuser.TimeLeft;
                            // A reward maximum of -1 means no cap. With a 60-minute cap, 50
                            // minutes already earned and a 20-minute reward, 70 exceeds 60, so
                            // only 10 minutes are added.
                            if (currentuser.RewardMaximum.Ticks > -1 && (TimeSpan)currentuser.RewardsEarntToday + q > currentuser.RewardMaximum)
                            {
                                Log(StringTable.yt + q.TotalMinutes.ToString() + StringTable.yv);
                                q = currentuser.RewardMaximum - ((TimeSpan)currentuser.RewardsEarntToday);
                            }
                            currentuser.TimeLeft = (TimeSpanGuardian)((TimeSpan)currentuser.TimeLeft + q);
                            currentuser.RewardsEarntToday = (TimeSpanGuardian)((TimeSpan)currentuser.RewardsEarntToday + q);
                            Log(StringTable.yx + q.TotalMinutes + StringTable.yz);
                            WorksheetManager.RecordAttempt(ws.ID, currentuser, true);
                            WorksheetManager.ReportResult(currentuser, ws, actualMark);

                            // The reply carries the old and new remaining time in ticks, separated
                            // by a dot.
                            LogToTimeTrackerService(StringTable.zb + currentTimeLeft.Ticks + "." + currentuser.TimeLeft.Value.Ticks);

                            accounts.UpdateUserTimeInDB(currentuser);
                        }
                        else
                        {
                            WorksheetManager.RecordAttempt(ws.ID, currentuser, false);
                            WorksheetManager.ReportResult(currentuser, ws, actualMark);
                            LogToTimeTrackerService(StringTable.zd);
                        }
                        ws.Dispose();

                        // Pending results are uploaded at once; when not logged in, a login and
                        // full synchronisation are tried first.
                        if (WorksheetManager.NeedToUpload)
                        {
                            int done = 0;
                            if (webservice.UID != (IntGuardian)(-1))
                            {
                                done = WorksheetManager.UploadWorksheetResultsToWebservice();
                            }
                            else
                            {
                                if (LoginWebservice())
                                {
                                    SynchroniseWithServer();
                                    done = WorksheetManager.UploadWorksheetResultsToWebservice();
                                }
                            }
                            if (done > 0)
                            {
                                Log(done + StringTable.zf);
                            }
                        }
                    }
                    else
                    {
                        LogToTimeTrackerService(StringTable.zh);
                    }
                }
                else
                {
                    LogToTimeTrackerService(StringTable.zj);
                }
                return;
            }
            #endregion
            #region CHILD_REPORT command
            if (ivmd.StartsWith(StringTable.zl))
            {
                // Only non-controlled users or administrators get the report, and not during a
                // switch. The period value follows the first eleven characters.
                if ((!currentuser.Controlled || currentuser.Administrator) && !switchingUser)
                {
                    int tc = int.Parse(ivmd.Substring(11));
                    string d = "";

                    foreach (UserAccount ua in accounts.users)
                    {
                        if (ua.Controlled && !ua.Hidden)
                        {
                            TimeSpan pot = ua.PotentialCredit;
                            int[] rate = accounts.GetUserReport(ua, tc);
                            // Potential credit is shown as total hours, with days folded in: 1
                            // day, 2 hours and 5 minutes gives 26 hours plus the formatted
                            // minutes. A value of -1 shows the table text.
                            d += (string)ua.Username + ";" +
                                 (pot.Ticks != -1 ? (pot.Hours + pot.Days * 24) + ":" + pot.Minutes.ToString(StringTable.zn) : StringTable.zp) +
                                 ";" + rate[0] + ";" + rate[1] + ";" + rate[2] + StringTable.zr;
                        }
                    }
                    LogToTimeTrackerService(StringTable.zt + d);
                }
                else
                {
                    LogToTimeTrackerService(StringTable.zv);
                }
                return;
            }
            #endregion
            #region GET_SECURITY_EXCEPTION_HISTORY command
            if (ivmd.StartsWith(StringTable.zx))
            {
                string d = "";
                // The count follows the table entry's text. Entries are joined with semicolons
                // until the text passes 4000 characters, and then the trailing separator is
                // removed.
                string[] se = accounts.GetSecurityExceptions(int.Parse(ivmd.Substring(StringTable.zz.Length)));
                foreach (string st in se)
                {
                    d += st + ";";
                    if (d.Length > 4000)
                    {
                        break;
                    }
                }
                if (d.Length > 1)
                {
                    d = d.Substring(0, d.Length - 1);
                }
                LogToTimeTrackerService(StringTable.aab + d);
                return;
            }
            #endregion
            #region GET_PROGRAM_LIST command
            if (ivmd == StringTable.aad)
            {
                string[][] accepted = processTracker.GetAllowedWebsiteList();

                string d = StringTable.aaf;
                foreach (string[] ss in accepted)
                {
                	// Each allowed entry is sent as two fields, the second one trimmed.
                	d += ss[0] + ";" + ss[1].Trim() + ";";
                }

                LogToTimeTrackerService(d);
                return;
            }
            #endregion
            #region ADMIN command
            if (ivmd.StartsWith(StringTable.aah))
            {
                // The password is the text after the first five characters. A match grants
                // acting-administrator rights, and a mismatch is recorded as a security event.
                string b = ivmd.Substring(5);
                if ((StringGuardian)b == adminPassword)
                {
                    currentuser.ActingAdministrator = (BoolGuardian)true;
                    LogToTimeTrackerService(StringTable.aaj);
                    Log(StringTable.aal);
                }
                else
                {
                    LogToTimeTrackerService(StringTable.aan);
                    LogSecurityException(Language.GetString(StringTable.aap));
                }
                return;
            }
            #endregion
            #region UNADMIN command
            if (ivmd == StringTable.aar)
            {
                if (currentuser.ActingAdministrator)
                {
                    currentuser.ActingAdministrator = (BoolGuardian)false;
                    Log(StringTable.aat);
                }
                return;
            }
            #endregion
            #region IS_ADMIN_ACTIVE command
            if (ivmd == StringTable.aav)
            {
                if (switchingUser)
                {
                    LogToTimeTrackerService(StringTable.aax);
                }
                Log(StringTable.aaz + (currentuser.Administrator || currentuser.ActingAdministrator));
                LogToTimeTrackerService(StringTable.abb + (currentuser.Administrator || currentuser.ActingAdministrator));
                return;
            }
            #endregion
            #region UC command
            if (ivmd == StringTable.abd)
            {
                // The reply is the inverse of Controlled, and an expired subscription adds a
                // second message.
                Log(StringTable.abf + !currentuser.Controlled);

                LogToTimeTrackerService(StringTable.abh + !currentuser.Controlled);

                if (expired)
                {
                    LogToTimeTrackerService(StringTable.abj);
                }
                return;
            }
            #endregion
            #region PING command
            if (ivmd == StringTable.abl)
            {
                // A positive or zero evaluation count is reported first, then an expired state.
                // Since PING is a recognised command, it also keeps the client from being counted
                // as silent.
                if (evaluationDaysLeft > -1)
                {
                    Log(StringTable.abn);
                    LogToTimeTrackerService(StringTable.abp + evaluationDaysLeft);
                }
                else if (expired)
                {
                    LogToTimeTrackerService(StringTable.abr);
                }
                else
                {
                    Log(StringTable.abt);
                }

                return;
            }
            #endregion
            #region IS_SCHOOL command
            if (ivmd == StringTable.abv)
            {
                LogToTimeTrackerService(StringTable.abx + onlineMode.ToString());
                return;
            }
            #endregion
            #region VIDEO_ASSIGNMENT STUFF
            if (ivmd == StringTable.abz)
            {
                if (updateReady)
                {
                    LogToTimeTrackerService(StringTable.acb + (string)dataDirectory + Path.DirectorySeparatorChar + StringTable.acd);
                }
                else
                {
                    LogToTimeTrackerService(StringTable.acf);
                }

                return;
            }
            if (ivmd.StartsWith(StringTable.ach))
            {
                // The starting row follows the first ten characters and tells SendAssignments how
                // many rows to skip.
                int p = int.Parse(ivmd.Substring(10));

                SendAssignments(p);

                return;
            }
            #endregion
            #region Administration commands
            if (ivmd.StartsWith(StringTable.acj))
            {
                if (!switchingUser)
                {
                    // Admin commands need administrator or acting-administrator rights, except in
                    // offline mode, where anyone may issue them; all are refused during a switch.
                    if (currentuser.Administrator || currentuser.ActingAdministrator || !onlineMode)
                    {
                        ProcessAdminCommand(ivmd);
                    }
                    else
                    {
                        Log(StringTable.acl);
                        LogToTimeTrackerService(StringTable.acn);
                    }
                }
                else
                {
                    Log(StringTable.acp);
                    LogToTimeTrackerService(StringTable.acr);
                }
                return;
            }
            #endregion
            #region SCHOOL command
            if (ivmd.StartsWith(StringTable.act))
            {
                if (!onlineMode)
                {
                    ProcessSchoolCommand(ivmd);
                }
                else
                {
                    LogToTimeTrackerService(StringTable.acv);
                }
                return;
            }
            #endregion
            #region UNLOCKED command
            if (ivmd == StringTable.acx)
            {
                Log(StringTable.acz);

                // Clearing the flag puts the client back on the 10-second window.
                clientSilent = false;

                return;
            }
            #endregion
            #region Log command
            if (ivmd.StartsWith(StringTable.adb))
            {
                Log(ivmd);
                return;
            }
            #endregion

            // Restoring the old time means a message that matched nothing does not count as client
            // activity.
            lastCommandTime = (DateTimeGuardian)dt; //Nothing processed at this point
        }

        /// <summary>
        /// Refreshes everything tied to the web service in order: subscription status, child
        /// accounts, subscriptions, hardware registration and updates. It then starts a message
        /// download on its own thread when the stored message id is zero or behind the server's.
        /// </summary>
        void SynchroniseWithServer()
        {
            CheckSubscriptionStatus();

            Log(StringTable.ade);
            accounts.UpdateAllChildrenAtServer(false);
            Log(StringTable.adg);

            accounts.UpdateAllSubscriptions();

            RegisterHardware();

            CheckForUpdates();

            int sid = database.GetInt(StringTable.adi);
            int nsid = -1;
            // int.TryParse sets nsid to 0 when the reply is not a number, which overwrites the -1,
            // so in that case only a stored id of zero starts the download.
            int.TryParse(webservice.Request(StringTable.adk, new string[] { StringTable.adm }, new string[] { database.GetString(StringTable.ado) }), out nsid);
            if (sid == 0 || sid < nsid)
            {
                Thread t = new Thread(DownloadMessages);
                t.Start();
            }
        }

        void ProcessSchoolCommand(string ivmd)
        {
            // Switches to online mode: stores the setting, tells the server, pushes all child
            // accounts, closes the database and changes the startup program.
            if (ivmd == StringTable.adq)
            {
                onlineMode = true;
                database.NonQuery(StringTable.ads);
                webservice.AuthRequest(StringTable.adu, new string[] { }, new string[] { });
                accounts.UpdateAllChildrenAtServer(true);
                Log(StringTable.adw);
                database.Close();
                WindowsFunctions.SetStartupObject((string)installDirectory + StringTable.ady, StringTable.aea);
                return;
            }
            if (ivmd == StringTable.aec)
            {
                string r = "";
                SQLiteDataReader d = database.Query(StringTable.aee);
                while (d.Read())
                {
                    // Rows are sent as pairs of fields, each followed by a semicolon.
                    r += d.GetString(0) + ";" + d.GetString(1) + ";";
                }
                d.Close();
                d.Dispose();
                LogToTimeTrackerService(StringTable.aeg + r);
                return;
            }
            if (ivmd.StartsWith(StringTable.aei))
            {
                // Quotes are removed before splitting. v[1] selects a stored address and v[2] is
                // saved; the web service address and serviceHost are then pointed at that address.
                string[] v = ivmd.Replace("'", "").Split(';');

                string url = database.GetString(StringTable.aek + v[1] + StringTable.aem);
                database.NonQuery(StringTable.aeo + (url ?? "").Replace("'", "''") + StringTable.aeq + v[2] + StringTable.aes);

                webservice.URL = url + StringTable.aeu;
                serviceHost = url;
                if (v[2] == StringTable.aew)
                {
                    LogToTimeTrackerService(StringTable.aey);
                    return;
                }
                string cf = webservice.Request(StringTable.afa, new string[] { StringTable.afc, StringTable.afe }, new string[] { v[2], StringTable.afg });

                LogToTimeTrackerService(StringTable.afi + cf);
                return;
            }
            if (ivmd == StringTable.afk)
            {
                string cs = webservice.Request(StringTable.afm, new string[] { }, new string[] { });

                // A reply with more than two fields is joined back with semicolons, its trailing
                // separator removed and then relayed; anything shorter gets the failure reply.
                string[] xd = cs.Split(';');
                if (xd.Length > 2)
                {
                    string crp = "";
                    foreach (string s in xd)
                    {
                        crp += s + ";";
                    }
                    if (crp.Length > 2)
                    {
                        crp = crp.Substring(0, crp.Length - 1); // remove trailing separator
                    }
                    LogToTimeTrackerService(StringTable.afo + crp);
                    return;
                }
                LogToTimeTrackerService(StringTable.afq);
                return;
            }
            if (ivmd.StartsWith(StringTable.afs))
            {
                // vx[1] and vx[2] are the login fields. A reply beginning with the table entry is
                // a failure; otherwise it must parse as a user id, and a failed parse ends in the
                // catch.
                string[] vx = ivmd.Replace("'", "").Split(';');
                string ax = webservice.Request(StringTable.afu, new string[] { StringTable.afw, StringTable.afy }, new string[] { vx[1], vx[2] });
                if (ax.StartsWith(StringTable.aga))
                {
                    LogToTimeTrackerService(StringTable.agc);
                    return;
                }
                try
                {
                    int uid = int.Parse(ax);
                    if (uid > -1)
                    {
                        string cs = webservice.Request(StringTable.age, new string[] { StringTable.agg, StringTable.agi }, new string[] { database.GetString(StringTable.agk), uid.ToString() });
                        if (cs == StringTable.agm)
                        {
                            // Only after the server accepts the link are the credentials stored,
                            // the service UID and password set, and the admin password replaced.
                            database.NonQuery(StringTable.ago + vx[1] + StringTable.agq + vx[2] + StringTable.ags);
                            webservice.UID = (IntGuardian)uid;
                            webservice.Pass = (StringGuardian)vx[2];
                            adminPassword = (StringGuardian)vx[2];
                            LogToTimeTrackerService(StringTable.agu);

                            string we = webservice.AuthRequest(StringTable.agw, new string[] { }, new string[] { });
                            Log(StringTable.agy + we);
                            // The fetched value is stored unless it begins with the table's
                            // failure prefix, and messages are then downloaded on a separate
                            // thread.
                            if (!we.StartsWith(StringTable.aha))
                            {
                                database.NonQuery(StringTable.ahc + we.Replace("'", "''") + StringTable.ahe);
                            }
                            Thread t = new Thread(DownloadMessages);
                            t.Start();
                        }
                        else
                        {
                            LogToTimeTrackerService(StringTable.ahg);
                        }
                    }
                    else
                    {
                        LogToTimeTrackerService(StringTable.ahi);
                    }                    
                }
                catch (Exception ex)
                {
                    Log(StringTable.ahk + ex.Message + StringTable.ahm + ex.StackTrace);
                    LogToTimeTrackerService(StringTable.aho);
                }
                return;
            }
            if (ivmd.StartsWith(StringTable.ahq))
            {
                string[] w = ivmd.Split(';');
                // Sends six fields from the message plus a stored value, and maps the reply onto
                // one of four client responses.
                string recd = webservice.Request(StringTable.ahs, new string[] { StringTable.ahu, StringTable.ahw, StringTable.ahy, StringTable.aia, StringTable.aic, StringTable.aie, StringTable.aig }, new string[] { database.GetString(StringTable.aii), w[1], w[2], w[3], w[4], w[5], w[6] });
                if (recd.StartsWith(StringTable.aik))
                {
                    LogToTimeTrackerService(StringTable.aim);
                }
                else if (recd == StringTable.aio)
                {
                    LogToTimeTrackerService(StringTable.aiq);
                }
                else if (recd == StringTable.ais)
                {
                    LogToTimeTrackerService(StringTable.aiu);
                }
                else
                {
                    LogToTimeTrackerService(StringTable.aiw);
                }
            }

        }

        void ProcessAdminCommand(string ivmd)
        {
            #region VOUCHER_MANAGEMENT
            if (ivmd.StartsWith(StringTable.aiy))
            {
                if (ivmd.StartsWith(StringTable.aja))
                {
                    // The voucher specification is the text after the first 21 characters.
                    string created = VoucherManager.CreateVouchers(ivmd.Substring(21));

                    LogToTimeTrackerService(StringTable.ajc + created);

                    Log(StringTable.aje);
                }
                else if (ivmd == StringTable.ajg)
                {
                    LogToTimeTrackerService(StringTable.aji + VoucherManager.VoucherCount().ToString());
                }
                else if (ivmd == StringTable.ajk)
                {
                    LogToTimeTrackerService(StringTable.ajm + VoucherManager.ViewVouchers());
                }
                else if (ivmd == StringTable.ajo)
                {
                    VoucherManager.DeleteVouchers();
                    LogToTimeTrackerService(StringTable.ajq);
                }
                return;
            }
            #endregion
            #region USER_MANAGEMENT
            if (ivmd.StartsWith(StringTable.ajs))
            {
                #region list command
                if (ivmd.StartsWith(StringTable.aju))
                {

                    string list = "";
                    foreach (UserAccount ua in accounts.users)
                    {
                        if (!ua.Hidden)
                        {
                            // Visible accounts are sent as name:type:password flag, with "1" when
                            // a password is set.
                            list += (string)ua.Username + ":" + ua.AccountTypeString(true) + ":" + (ua.HasPassword ? "1" : "0") + ";";
                        }
                    }
                    LogToTimeTrackerService(StringTable.ajw + list);

                    return;
                }
                #endregion
                #region info command
                if (ivmd.StartsWith(StringTable.ajy))
                {
                    string nm = ivmd.Substring(StringTable.aka.Length);
                    UserAccount ua = new UserAccount();
                    // The loop does not stop at the first match, so the last account with that
                    // name is used. When there is no match, the blank account fails the name test
                    // and the not-found reply is sent.
                    foreach (UserAccount x in accounts.users)
                    {
                        if (x.Username == (StringGuardian)nm)
                        {
                            ua = x;
                        }
                    }

                    if (ua.Username == (StringGuardian)nm)
                    {
                        LogToTimeTrackerService(StringTable.akc + (string)ua.Username + ";" + ua.AccountTypeString(true) + ";" + ua.DailyTimeAllowance.Value.Ticks + ";" + ua.WeekendTimeAllowance.Value.Ticks + ";" + ua.DailyRewardMaximum.Value.Ticks + ";" + ua.WeekendRewardMaximum.Value.Ticks + ";" + (string)ua.FullName + ";" + (string)ua.SchoolName + ";" + ua.Grade + ";" + ua.PotentialCredit.Ticks.ToString() + ";" + ua.AllowOnlyUntil.Value.ToBinary().ToString());
                        return;
                    }
                    else
                    {
                        LogToTimeTrackerService(StringTable.ake);
                        return;
                    }
                }
                #endregion
                #region add command
                if (ivmd.StartsWith(StringTable.akg))
                {
                    string[] rs = ivmd.Split(';');
                    // The Windows account is created first from name rs[1] and password rs[2], and
                    // the local account only if that succeeds; rs[3] gives the type.
                    if (WindowsFunctions.WindowsAccount_Create(rs[1], rs[2]))
                    {
                        string acType = rs[3];
                        UserAccount ua = accounts.CreateAccount(rs[1], acType == StringTable.aki, acType == StringTable.akk);

                        ua.Controlled = (BoolGuardian)(acType == StringTable.akm);
                        accounts.UpdateUserInDB(ua);
                        accounts.UpdateChildAtServer(ua, false);

                        if (ua.Controlled)
                        {
                            ua.TimeLeft = (TimeSpanGuardian)new TimeSpan(0);
                            // A new controlled account starts with no time. justCreated makes the
                            // next set command give it a full allowance even in online mode.
                            ua.justCreated = true;
                            accounts.UpdateUserTimeInDB(ua);
                            
                            WindowsFunctions.SetStartupObject((string)installDirectory + StringTable.ako, StringTable.akq);
                        }

                        Log(StringTable.aks + (string)ua.Username + "'");
                        LogToTimeTrackerService(StringTable.aku);
                    }
                    else
                    {
                        LogToTimeTrackerService(StringTable.akw);
                    }
                    return;
                }
                #endregion
                #region del command
                if (ivmd.StartsWith(StringTable.aky))
                {
                    string unm = ivmd.Substring(StringTable.ala.Length);
                    UserAccount ua = accounts.GetUser(unm);
                    if (ua != null)
                    {
                        // The protected name in the table can't be deleted. An account already
                        // marked Missing skips the Windows deletion, and the server is told about
                        // a controlled child before the local record goes.
                        if (unm != StringTable.alc && (ua.Missing || WindowsFunctions.WindowsAccount_Delete(unm)))
                        {
                            if (ua.Controlled)
                            {
                                accounts.UpdateChildAtServer(ua, true);
                            }
                            accounts.DeleteUser(unm);
                            LogToTimeTrackerService(StringTable.ale);
                            Log(StringTable.alg + unm + "'");
                        }
                        else
                        {
                            LogToTimeTrackerService(StringTable.ali);
                        }
                    }
                    else
                    {
                        LogToTimeTrackerService(StringTable.alk);
                    }
                    return;
                }
                #endregion
                #region set command
                if (ivmd.StartsWith(StringTable.alm))
                {
                    string[] rs = ivmd.Split(';');
                    UserAccount ua = accounts.GetUser(rs[1]);
                    // Fields are: name, action, four allowance and reward values in ticks, grade,
                    // school, full name, time adjustment, allow-only end as binary DateTime, and
                    // password. A message with fewer than thirteen fields throws inside the try
                    // and gets the failure reply.
                    if (ua != null && rs.Length >= 7)
                    {
                        string action = rs[2];
                        // The action in the first table entry is refused outright. Any action
                        // other than the permitted one is also refused for the protected name.
                        if (action == StringTable.alo || (action != StringTable.alq && ua.Username == (StringGuardian)StringTable.als))
                        {
                            LogToTimeTrackerService(StringTable.alu);
                            return;
                        }
                        try
                        {
                            // All role flags are cleared and at most one is set again from the
                            // action.
                            ua.ActingAdministrator = (BoolGuardian)true;
                            ua.Controlled = (BoolGuardian)false;
                            ua.Administrator = (BoolGuardian)false;
                            ua.Blocked = (BoolGuardian)false;

                            if (action == StringTable.alw) ua.Controlled = (BoolGuardian)true;
                            else if (action == StringTable.aly) ua.Administrator = (BoolGuardian)true;
                            else if (action == StringTable.ama)
                            {
                                ua.Blocked = (BoolGuardian)true;
                            }

                            ua.DailyTimeAllowance = (TimeSpanGuardian)new TimeSpan(long.Parse(rs[3]));
                            ua.WeekendTimeAllowance = (TimeSpanGuardian)new TimeSpan(long.Parse(rs[4]));
                            ua.DailyRewardMaximum = (TimeSpanGuardian)new TimeSpan(long.Parse(rs[5]));
                            ua.WeekendRewardMaximum = (TimeSpanGuardian)new TimeSpan(long.Parse(rs[6]));

                            try
                            {
                                ua.Grade = (IntGuardian)int.Parse(rs[7]);
                            }
                            catch { }
                            ua.SchoolName = (StringGuardian)rs[8];
                            ua.FullName = (StringGuardian)rs[9];

                            ua.AllowOnlyUntil = (DateTimeGuardian)DateTime.FromBinary(long.Parse(rs[11]));
                            // A non-zero adjustment sets TimeLeft to potential credit plus the
                            // adjustment, clamped at zero. With 90 minutes potential and -30
                            // minutes, TimeLeft becomes 60 minutes; being below potential,
                            // LastCredit is set to now.
                            long m = long.Parse(rs[10]);
                            if (m != 0)
                            {
                                ua.TimeLeft = (TimeSpanGuardian)ua.PotentialCredit.Add(new TimeSpan(m));
                                if (ua.TimeLeft.Value.Ticks < 0)
                                {
                                    ua.TimeLeft = (TimeSpanGuardian)new TimeSpan(0);
                                }
                                if (ua.TimeLeft.Value < ua.PotentialCredit)
                                {
                                    ua.LastCredit = (DateTimeGuardian)DateTime.Now; //otherwise may incorrectly add on extra time
                                }
                                accounts.UpdateUserTimeInDB(ua);
                            }
                            if (ua.Controlled)
                            {
                                // Offline, or for a just-created account, TimeLeft is reset to the
                                // full allowance, which replaces any adjustment made above.
                                if (!onlineMode || ua.justCreated)
                                {
                                    ua.justCreated = false;
                                    ua.TimeLeft = (TimeSpanGuardian)ua.TimeAllowance;
                                    accounts.UpdateUserTimeInDB(ua);
                                }
                            }
                            accounts.UpdateUserInDB(ua);
                            accounts.UpdateChildAtServer(ua, false);
                            if (currentuser != null && currentuser.Username == ua.Username)
                            {
                                SendAllowOnlyMode();
                            }
                            string pw = rs[12];
                            if (pw.Length > 0)
                            {
                                if (WindowsFunctions.WindowsAccount_SetPassword((string)ua.Username, pw))
                                {
                                    ua.HasPassword = true;
                                    Log(StringTable.amc + (string)ua.Username + "'");
                                    LogToTimeTrackerService(StringTable.ame);
                                }
                                else
                                {
                                    Log(StringTable.amg + (string)ua.Username + StringTable.ami);
                                    LogToTimeTrackerService(StringTable.amk);
                                }
                            }
                            else
                            {
                                LogToTimeTrackerService(StringTable.amm);
                            }
                            Log(StringTable.amo + (string)ua.Username + "'");
                        }
                        catch (Exception ex)
                        {
                            LogToTimeTrackerService(StringTable.amq);
                            Log(StringTable.ams + ex.Message + StringTable.amu + ex.StackTrace);
                        }
                    }
                    else
                    {
                        LogToTimeTrackerService(StringTable.amw);
                    }
                    return;
                }
                #endregion
                #region current command
                if (ivmd == StringTable.amy)
                {
                    if (currentuser.Username != null)
                    {
                        LogToTimeTrackerService(StringTable.ana + (string)currentuser.Username);
                    }
                    else
                    {
                        LogToTimeTrackerService(StringTable.anc);
                    }
                    return;
                }
                #endregion
                if (ivmd.StartsWith(StringTable.anf))
                {
                    string[] rs = ivmd.Split(';');
                    // Passes the two fields after the prefix to FixUser.
                    accounts.FixUser(rs[1], rs[2]);
                    LogToTimeTrackerService(StringTable.anh);
                    return;
                }
                return;
            }
            #endregion
            #region LT_MANAGEMENT
            if (ivmd.StartsWith(StringTable.anj))
            {
                if (ivmd.StartsWith(StringTable.anl))
                {
                    string[] c = ivmd.Split(';');
                    // The old password c[1] must match before the server is asked to accept the
                    // new one, c[2]. The stored password is changed only if the update touched a
                    // row, and only then are acting-administrator rights and the service password
                    // updated.
                    if (adminPassword == (StringGuardian)c[1])
                    {
                        string b = webservice.AuthRequest(StringTable.ann, new string[] { StringTable.anp }, new string[] { c[2] });
                        if (b == StringTable.anr)
                        {
                            adminPassword = (StringGuardian)c[2];
                            if (database.NonQuery(StringTable.ant + c[2].Replace("'", "''") + "'") > 0)
                            {
                                currentuser.ActingAdministrator = (BoolGuardian)true;
                                webservice.Pass = (StringGuardian)c[2];
                                LogToTimeTrackerService(StringTable.anv);
                            }
                            else
                            {
                                LogToTimeTrackerService(StringTable.anx);
                            }
                        }
                        else
                        {
                            LogToTimeTrackerService(StringTable.anz);
                        }
                    }
                    else
                    {
                        LogToTimeTrackerService(StringTable.aob);
                    }
                    return;
                }
                if (ivmd.StartsWith(StringTable.aod))
                {
                    // Only the first row of the query is read; its first column is used to look up
                    // a third value.
                    SQLiteDataReader c = database.Query(StringTable.aof);
                    c.Read();

                    string crp = StringTable.aoh + c.GetString(1) + ";" + c.GetString(2) + ";" + database.GetString(StringTable.aoj + c.GetString(0) + StringTable.aol);

                    c.Close();
                    c.Dispose();

                    LogToTimeTrackerService(crp);
                    return;
                }
                return;
            }
            #endregion
            #region PROCESS_MANAGEMENT
            if (ivmd.StartsWith(StringTable.aon))
            {
                if (ivmd.StartsWith(StringTable.aop))
                {
                    string dep = "";
                    string rs = null;
                    // With a username, each program gets that user's unclocked flag as 1 or 0;
                    // without one, it gets the shared three-state value. Semicolons are removed
                    // from descriptions and the trailing separator is trimmed.
                    if (ivmd.Contains(";")) rs = ivmd.Split(';')[1];
                    foreach (ProgramDefinition pd in processTracker.programs)
                    {
                        if (rs != null)
                            dep += (pd.GetUserUnclocked(rs) ? "1" : "0") + pd.ProgramDescription.Replace(";", "") + ";";
                        else
                            dep += (pd.GetThreeState()) + pd.ProgramDescription.Replace(";", "") + ";";
                    }

                    LogToTimeTrackerService(StringTable.aor + (dep.Length > 0 ? dep.Substring(0, dep.Length - 1) : dep));
                    return;
                }
                if (ivmd.StartsWith(StringTable.aot))
                {
                    string[] c = ivmd.Split(';');

                    // A new entry matches by the process name c[1] with no title names, and is
                    // added already unclocked.
                    ProgramDefinition pd = new ProgramDefinition();
                    pd.TitleNames = processTracker.StringArrayToGuardian(new string[] { });
                    pd.ProcessNames = processTracker.StringArrayToGuardian(new string[] { c[1] });
                    pd.ProgramDescription = c[2];
                    pd.Unclocked = (BoolGuardian)true;
                    processTracker.AddProgram(pd);
                    LogToTimeTrackerService(StringTable.aov);
                    return;
                }
                if (ivmd.StartsWith(StringTable.aox))
                {
                    Log(ivmd);
                    // Quotes are stripped. rs[1] names the program, rs[2] equal to "1" turns
                    // unclocked on, and an optional rs[3] limits the change to one user.
                    string[] rs = ivmd.Replace("'", "").Split(';');

                    string un = null;
                    if (rs.Length > 3) un = rs[3];

                    processTracker.ToggleUnclocked(un, rs[1], rs[2] == "1");

                    if (un != null)
                    {
                        processTracker.CompressInheritance(rs[1], accounts.NumberOfChildren());
                    }

                    Log(StringTable.aoz + (un == null ? "" : StringTable.apb + un));

                    // The current controlled user's settings are reloaded so the change applies
                    // without a new sign-in.
                    if (currentuser.Controlled)
                    {
                        processTracker.LoadUserSettings((string)currentuser.Username);
                    }

                    return;
                }
                if (ivmd.StartsWith(StringTable.apd))
                {
                    string lu = ivmd.Substring(StringTable.apf.Length);
                    LogToTimeTrackerService(StringTable.aph + (processTracker.RemoveProgram(lu) ? StringTable.apl : StringTable.apj));
                    return;
                }
                return;
            }
            #endregion
            #region POCKET_MONEY_MANAGEMENT
            if (ivmd == StringTable.apn)
            {
                // Adds two minutes unless the account is blocked, and cancels any pending logout
                // or switch.
                if (currentuser.Blocked)
                {
                    LogToTimeTrackerService(StringTable.apq);
                    return;
                }
                else
                {
                    currentuser.TimeLeft = (TimeSpanGuardian)((TimeSpan)currentuser.TimeLeft + new TimeSpan(0, 2, 0));
                }
                loggingOut = false;
                switchingUser = false;
                LogToTimeTrackerService(StringTable.aps);
                Log(StringTable.apu);
                return;
            }
            #endregion
            #region MODE_MANAGEMENT
            if (ivmd == StringTable.apw)
            {
                LogToTimeTrackerService(StringTable.apy + database.GetString(StringTable.aqa));
                return;
            }
            if (ivmd.StartsWith(StringTable.aqc))
            {
                // The code is the text after the table entry, with quotes removed. It is stored
                // only after the server accepts it, and acceptance also clears the expired state.
                string code = ivmd.Substring(StringTable.aqe.Length).Replace("'", ""); //just incase

                string reply = webservice.AuthRequest(StringTable.aqg, new string[] { StringTable.aqi, StringTable.aqk }, new string[] { database.GetString(StringTable.aqm), code });
                if (reply == StringTable.aqo)
                {
                    expired = false;
                    database.NonQuery(StringTable.aqq + code + StringTable.aqs);
                    LogToTimeTrackerService(StringTable.aqu);
                }
                else
                {
                    Log(reply);
                    LogToTimeTrackerService(StringTable.aqw);
                }
                return;
            }
            #endregion
            #region GET_VOUCHER_EXPIRY command
            if (ivmd == StringTable.aqy)
            {

                try
                {
                    int voucherDays = 0;
                    // CheckForUpdates returns true only when it has started a download. Its day
                    // value is either zero or 2, because every failure path ends in its catch.
                    if (CheckForUpdates(out voucherDays))
                    {
                        LogToTimeTrackerService(StringTable.ara);
                    }
                    else if (updateReady)
                    {
                        LogToTimeTrackerService(StringTable.arc);
                    }
                    else if (voucherDays > 0)
                    {
                        LogToTimeTrackerService(StringTable.are);
                    }
                    else
                    {
                        LogToTimeTrackerService(StringTable.arg);
                    }

                    return;
                }
                catch
                {
                    LogToTimeTrackerService(StringTable.ari);
                    return;

                }
            }
            #endregion

            #region Keep alive: Reduce TimeLeft
            // Takes five minutes off the current user's time, clamped at zero.
            if (ivmd == StringTable.ark)
            {
                Log(StringTable.arm);
                currentuser.TimeLeft = (TimeSpanGuardian)((TimeSpan)currentuser.TimeLeft - new TimeSpan(0, 5, 0));
                if (currentuser.TimeLeft.Value.Ticks < 0)
                {
                    currentuser.TimeLeft = (TimeSpanGuardian)new TimeSpan(0);
                }
            }
            #endregion
        }

        #region Message download thread
        /// <summary>
        /// Runs on its own thread. It keeps assignmentsBusy set so SendAssignments on the main
        /// thread returns at once while the data is being rewritten. When done, it clears the flag
        /// and sends the list from the first row.
        /// </summary>
        void DownloadMessages()
        {
            try
            {
                assignmentsBusy = true;
                Log(StringTable.aro);
                string[] cplp = webservice.Request(StringTable.arq, new string[] { StringTable.ars }, new string[] { database.GetString(StringTable.aru) }).Split(';');
                // Rows are rewritten only when the reply splits into more than one item. Each
                // non-empty item is inserted with quotes removed, between the statements before
                // and after.
                if (cplp.Length > 1)
                {
                    database.NonQuery(StringTable.arw);
                    database.NonQuery(StringTable.ary);
                    foreach (string sr in cplp)
                    {
                        if (sr != null && sr.Length > 0)
                        {
                            database.Insert(StringTable.asa, new string[] { StringTable.asc }, new string[] { "'" + sr.Replace("'", "") + "'" });
                        }
                    }

                    database.NonQuery(StringTable.ase);
                }
                Log(StringTable.asg);
                Thread.Sleep(10);
                database.Close();
            }
            catch (Exception ex)
            {
                Log(StringTable.asi + ex.Message);
            }
            assignmentsBusy = false;
            SendAssignments(0);
        }
        #endregion
        #region internal services stuff
        /// <summary>
        /// Decides whether the subscription is in evaluation, expired or paid, using the server
        /// first and the cached values when the server's answer is neither expected value. Any
        /// failure while reading dates marks it expired.
        /// </summary>
        void CheckSubscriptionStatus()
        {
            string prefix = StringTable.ask;
            string exp = webservice.AuthRequest(StringTable.asm, new string[] { }, new string[] { });
            if (exp == StringTable.aso)
            {
                #region Evaluation period
                try
                {
                    string timeOut = webservice.AuthRequest(StringTable.asq, new string[] { }, new string[] { });
                    // Dates are read from the first eight characters as a four-digit year, a
                    // two-digit month and a two-digit day; a shorter or non-numeric reply throws
                    // and marks it expired.
                    DateTime timeOutDate = new DateTime(int.Parse(timeOut.Substring(0, 4)),
                                                        int.Parse(timeOut.Substring(4, 2)),
                                                        int.Parse(timeOut.Substring(6, 2)));


                    string myTime = webservice.Request(StringTable.ass, new string[] { }, new string[] { });
                    DateTime myTimeDate = new DateTime(int.Parse(myTime.Substring(0, 4)),
                                                       int.Parse(myTime.Substring(4, 2)),
                                                       int.Parse(myTime.Substring(6, 2)));

                    // Both dates come from the server, so the local clock plays no part here. A
                    // timeout ten days after the server's date leaves ten evaluation days.
                    if (myTimeDate < timeOutDate)
                    {
                        evaluationDaysLeft = timeOutDate.Subtract(myTimeDate).Days;
                        Log(prefix + StringTable.asu);
                        database.NonQuery(StringTable.asw);
                    }
                    else
                    {
                        expired = true;
                        Log(prefix + StringTable.asy);
                    }


                    try
                    {
                        // The timeout is cached so the fallback branch below can work without the
                        // server.
                        database.NonQuery(StringTable.ata + timeOut.Replace("'", "''") + StringTable.atc);
                    }
                    catch
                    {
                    }
                }
                catch (Exception ex)
                {
                    expired = true;
                    Log(prefix + StringTable.ate);
                    Log(ex.Message);
                }
                #endregion
            }
            else
            {
                if (exp != StringTable.atg)
                {
                    #region CACHED TIMEOUT
                    try
                    {
                        string o = database.GetString(StringTable.ati);
                        // When the stored value is missing, empty or equals the table entry, the
                        // cached evaluation date is compared with the local clock; any other
                        // stored value means a paid subscription, shown as -1.
                        if (o == null || o.ToUpper() == StringTable.atk || o.Length == 0)
                        {
                            string evalDate = database.GetString(StringTable.atm);
                            DateTime timeOutDate = new DateTime(int.Parse(evalDate.Substring(0, 4)),
                                                            int.Parse(evalDate.Substring(4, 2)),
                                                            int.Parse(evalDate.Substring(6, 2)));

                            if (DateTime.Now < timeOutDate)
                            {
                                evaluationDaysLeft = timeOutDate.Subtract(DateTime.Now).Days;
                                Log(prefix + StringTable.ato);
                            }
                            else
                            {
                                expired = true;
                                Log(prefix + StringTable.atq);
                            }
                        }
                        else
                        {
                            evaluationDaysLeft = -1;
                            Log(prefix + StringTable.ats);
                        }
                    }
                    catch
                    {
                        expired = true;
                        Log(prefix + StringTable.atu);
                    }
                    #endregion
                }
                else
                {
                    evaluationDaysLeft = -1;
                    Log(prefix + StringTable.atw);
                }
            }
        }
        /// <summary>
        /// Sends the time limit and then the list of stored rows in batches, after skipping
        /// doROWREF rows. It returns at once if another send or a download is running.
        /// </summary>
        void SendAssignments(int doROWREF)
        {
            if (assignmentsBusy)
            {
                return;
            }

            assignmentsBusy = true;

            int F_timelimit = database.GetInt(StringTable.aty);

            LogToTimeTrackerService(StringTable.aua + F_timelimit);

            StringBuilder sb = new StringBuilder(StringTable.auc);

            SQLiteDataReader sqd = database.Query(StringTable.aue);

            while (doROWREF > 0)
            {
                sqd.Read();
                doROWREF--;
            }

            while (sqd.Read())
            {
                // The size is checked before each append, so a batch can go one row past 4000
                // characters. The short sleep and DoEvents give the receiver time between batches.
                if (sb.Length > 4000) //send in blocks to stay under the receive buffer
                {
                    LogToTimeTrackerService(sb.ToString());
                    sb = new StringBuilder(StringTable.aug);
                    Thread.Sleep(30);
                    Application.DoEvents();
                }
                sb.Append(sqd.GetString(0) + ";");
            }

            LogToTimeTrackerService(sb.ToString());
            assignmentsBusy = false;
            sqd.Close();
            sqd.Dispose();
        }

        void RegisterHardware()
        {
            webservice.AuthRequest(StringTable.aui, new string[] { StringTable.auk }, new string[] { WindowsFunctions.GetUniqueHardwareID() });
        }

        /// <summary>
        /// Reads the stored credentials and treats any reply of zero or more as the user id. A
        /// negative reply or a failure records the time, so RefreshCurrentUser retries after ten
        /// minutes.
        /// </summary>
        public static bool LoginWebservice()
        {
            try
            {
                string user = database.GetString(StringTable.aum);
                string pass = database.GetString(StringTable.auo);
                string t = webservice.Request(StringTable.auq, new string[] { StringTable.aus, StringTable.auu }, new string[] { user, pass });
                int val = int.Parse(t);
                if (val > -1)
                {
                    Log(StringTable.auw);
                    webservice.UID = (IntGuardian)val;
                    webservice.Pass = (StringGuardian)pass;
                    loginFailed = false;
                    return true;
                }
                else
                {
                    loginFailedTime = DateTime.Now;
                    loginFailed = true;
                    return false;
                }
            }
            catch
            {
                loginFailedTime = DateTime.Now;
                loginFailed = true;
                return false;
            }
        }

        /// <summary>
        /// Same check as the overload below, with the day value thrown away.
        /// </summary>
        bool CheckForUpdates()
        {
            int days = 0;
            return CheckForUpdates(out days);
        }

        /// <summary>
        /// Asks the server for the newest version, given the installed one. The reply is version,
        /// size and download path. A newer version is downloaded on a separate thread unless a file
        /// of the expected size is already present.
        /// </summary>
        bool CheckForUpdates(out int vRTNDAYS)
        {

            Log(StringTable.auy);
            vRTNDAYS = 0;

            try
            {
                string currentVersion = WindowsFunctions.GetRegistryEntry(StringTable.ava, StringTable.avc);


                string result = webservice.AuthRequest(StringTable.ave, new string[] { StringTable.avg }, new string[] { currentVersion });
                string loc = (string)dataDirectory + Path.DirectorySeparatorChar + StringTable.avi;
                if (!result.StartsWith(StringTable.avk) && result.Contains(";"))
                {
                    string[] values = result.Split(';');

                    if (IsNewerVersion(currentVersion, values[0]))
                    {

                        bool downloadNewWebStuff = true;
                        if (File.Exists(loc))
                        {
                            FileInfo fi = new FileInfo(loc);
                            // A file of the same size as the server reports is taken as the
                            // finished download; it is marked ready and no new download starts.
                            if (fi.Length.ToString() == values[1])
                            {
                                downloadNewWebStuff = false;
                                updateReady = true; //ready to send
                                Log(StringTable.avm);
                            }
                        }

                        if (!downloadNewWebStuff)
                        {
                            return false;
                        }

                        Thread bz = new Thread(DownloadUpdate);

                        // Both fields are set before the thread starts, since DownloadUpdate reads
                        // them when it runs.
                        updateDownloadUrl = serviceHost + "/" + values[2];
                        updateExpectedSize = values[1];
                        bz.Start();


                        return true;
                    }
                    else
                    {
                        // When the server's version is not newer, any file left over from an
                        // earlier download is removed.
                        Log(StringTable.avo);
                        //Cleanup any old program updates laying around
                        try
                        {
                            if (File.Exists(loc))
                            {
                                File.Delete(loc);
                            }
                        }
                        catch { }
                    }
                }
                else
                {
                    // An unexpected reply sets 1 and then throws, and the catch overwrites it with
                    // 2, so callers see 2 for any failure.
                    vRTNDAYS = 1;
                    Log(StringTable.avq + result);
                    throw new Exception(StringTable.avs);
                }

                return false;
            }
            catch (Exception ex)
            {
                vRTNDAYS = 2;
                Log(StringTable.avu + ex.Message + StringTable.avw + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Compares dotted versions part by part as integers. For example, 1.2.10 against 1.3.0 is
        /// newer, because 3 &gt; 2 at the second part. Only as many parts as both strings have are
        /// compared, so 1.2 against 1.2.1 is not newer. A non-numeric part throws.
        /// </summary>
        bool IsNewerVersion(string current, string test)
        {
            string[] c = current.Split('.');
            string[] t = test.Split('.');
            for (int i = 0; i < c.Length && i < t.Length; i++)
            {
                int ci = int.Parse(c[i]);
                int ti = int.Parse(t[i]);
                if (ti > ci)
                {
                    return true;
                }
                if (ti < ci)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Downloads the whole file into memory and writes it only if its byte count matches the
        /// expected size. It then makes the file public and marks the update ready for the client
        /// to fetch.
        /// </summary>
        void DownloadUpdate()
        {
            Log(StringTable.avy);
            try
            {
                WebClient web = new WebClient();
                byte[] dlcon = web.DownloadData(updateDownloadUrl);
                {
                    if (dlcon.Length.ToString() == updateExpectedSize)
                    {
                        string f = (string)dataDirectory + Path.DirectorySeparatorChar + StringTable.awa;
                        FileStream fs = new FileStream(f, FileMode.Create, FileAccess.Write);
                        fs.Write(dlcon, 0, dlcon.Length);
                        fs.Close();

                        WindowsFunctions.PublicFile(f);

                        updateReady = true;
                        Log(StringTable.awc);
                    }
                    else
                    {
                        Log(StringTable.awe);
                    }
                }
                web.Dispose();
            }
            catch (Exception ex)
            {
                Log(StringTable.awg + ex);
            }
        }

        /// <summary>
        /// Only an evaluation with days remaining asks the server again; paid or expired states are
        /// left as they are.
        /// </summary>
        void RecheckSubscription()
        {
            if (evaluationDaysLeft > 0)
            {
                CheckSubscriptionStatus();
            }
        }

        /// <summary>
        /// On suspend the clock is paused. On resume it is unpaused, and both timestamps are reset
        /// so the sleep is not charged and does not count as client silence.
        /// </summary>
        void OnPowerStatusChanged(WindowsFunctions.PowerStatus status)
        {
            try
            {
                string e = StringTable.awi;
                if (currentuser != null && currentuser.TimeLeft != null)
                {
                    TimeSpan te = currentuser.TimeLeft.Value;
                    e = te.ToString();
                }
                if (status == WindowsFunctions.PowerStatus.Suspended)
                {
                    Log(StringTable.awk + e + ")");
                    clockPaused = true;
                    unclockedProgramActive = false;
                }
                else
                {
                    Log(StringTable.awm + e + ")");
                    clockPaused = false;
                    unclockedProgramActive = false;
                    lastCommandTime = (DateTimeGuardian)DateTime.Now;
                    lastTick = (DateTimeGuardian)DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                Log(StringTable.awo + ex.Message + StringTable.awq + ex.StackTrace);
            }
        }
        #endregion

        /// <summary>
        /// Sets defaults until Run loads the real settings. Online mode starts on,
        /// evaluationDaysLeft is -1 and all timestamps are set to now, so no gap is charged before
        /// the first tick.
        /// </summary>
        public Server()
        {
            accounts = new AccountManager();
            processTracker = new ProcessTracker();
            logoutMessage = "";
            logoutCountdown = new TimeSpanGuardian();
            graceUntil = (DateTimeGuardian)DateTime.Now;
            lastSubscriptionUpdate = DateTime.Now;
            lastCommandTime = (DateTimeGuardian)DateTime.Now;
            lastTick = (DateTimeGuardian)DateTime.Now;
            onlineMode = true;
            adminPassword = (StringGuardian)StringTable.aws;
            installDirectory = (StringGuardian)StringTable.awu;
            dataDirectory = (StringGuardian)StringTable.aww;
            evaluationDaysLeft = -1;
            updateDownloadUrl = "";
            updateExpectedSize = "";
        }
    }
}
