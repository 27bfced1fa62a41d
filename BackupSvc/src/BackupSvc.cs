/*
 * Runs a backup project on a schedule as a Windows service. StartSvc loads the project into the
 * shared ServiceSettings, works out its next execution time, starts a worker thread unless one is
 * already running, and then registers the IPC server. The worker polls that time, runs DoBackup
 * once it has passed, and takes the next time from the project afterwards. StopSvc aborts the
 * worker, which catches the abort, resets it and logs its exit.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using BackupLib;
using BackupLib.Remoting;

namespace BackupSvc
{
    public partial class BackupSvc : ServiceBase
    {
        /// <summary>
        /// Milliseconds between checks of the next execution time, so a due backup starts at most
        /// about two seconds late.
        /// </summary>
        private const int SleepIntervall = 2000;
        private Thread WorkerThread;

        public BackupSvc()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            StartSvc();
        }

        protected override void OnStop()
        {
            StopSvc();
        }

        internal void StopSvc()
        {
            try
            {
                // Asks the service control manager for 4000 ms more, so the stop is not treated as
                // hung while the worker unwinds.
                RequestAdditionalTime(4000);
            }
            catch (NotImplementedException)
            {
                // Mono's service host has no service control manager to ask.
            }

            if (WorkerThread != null && WorkerThread.IsAlive)
            {
                EventLog.WriteEntry("BackupSvc", "Stopping");
                // Raises ThreadAbortException inside Worker, whose catch block ends the loop.
                WorkerThread.Abort();
            }

            ExitCode = 0;
        }

        internal void StartSvc()
        {
            ServiceSettings.BackupProject = XML.Deserialize();
            ServiceSettings.NextExecution = ServiceSettings.BackupProject.GetNextExecution();

            // A running worker is kept, so a repeated StartSvc does not start a second loop,
            // although it still reloads the project and the next time.
            if (WorkerThread == null || (WorkerThread.ThreadState & (System.Threading.ThreadState.Unstarted | System.Threading.ThreadState.Stopped)) != 0)
            {
                EventLog.WriteEntry("BackupSvc", "Starting");
                WorkerThread = new Thread(Worker);
                WorkerThread.Start();
            }

            IPCHelper.RegisterServer();
        }

        public void Worker()
        {
            EventLog.WriteEntry("BackupSvc", "Started");

            try
            {
                while (true)
                {
                    // Checked every two seconds; a due time already past runs at once.
                    if (ServiceSettings.NextExecution < DateTime.Now)
                    {
                        EventLog.WriteEntry("BackupSvc", "Run Backup");

                        // Removing the handlers before adding them keeps each subscribed once;
                        // otherwise every run would add another copy and each event would fire
                        // more times.
                        ServiceSettings.BackupProject.OnFile -= ServiceSettings.BackupProject_OnFile;
                        ServiceSettings.BackupProject.OnStart -= ServiceSettings.BackupProject_OnStart;
                        ServiceSettings.BackupProject.OnStop -= ServiceSettings.BackupProject_OnStop;

                        ServiceSettings.BackupProject.OnFile += ServiceSettings.BackupProject_OnFile;
                        ServiceSettings.BackupProject.OnStart += ServiceSettings.BackupProject_OnStart;
                        ServiceSettings.BackupProject.OnStop += ServiceSettings.BackupProject_OnStop;

                        ServiceSettings.BackupProject.DoBackup();

                        // Taken only after DoBackup returns, so the next check compares against a
                        // time computed once the run has finished.
                        ServiceSettings.NextExecution = ServiceSettings.BackupProject.GetNextExecution();

                        EventLog.WriteEntry("BackupSvc", "Finished Backup. Next Execution: " + ServiceSettings.NextExecution);
                    }
                    Thread.Sleep(SleepIntervall);
                }
            }
            catch (ThreadAbortException)
            {
                // Ends the abort here, so the worker still logs its exit.
                Thread.ResetAbort();
            }

            EventLog.WriteEntry("BackupSvc", "Exiting");
        }
    }
}
