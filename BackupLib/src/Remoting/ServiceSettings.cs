/*
 * Holds process-wide static state shared by backup runs and the remoting object: the loaded
 * project, the next scheduled run time and whether a run is in progress. The BackupProject_*
 * handlers keep IsProcessing in step, true on start and false on stop, and re-raise each event
 * through the static events with a null sender. ClearEventHandlers detaches all subscribers of the
 * three events at once.
 */
using System;

namespace BackupLib.Remoting
{
    /// <summary>
    /// Abstract and made only of static members, so it is never instantiated.
    /// </summary>
    public abstract class ServiceSettings
    {
        public static event EventHandler<BackupFileEventArgs> OnFile;
        public static event EventHandler<BackupEventArgs> OnStart;
        public static event EventHandler<BackupFinishedEventArgs> OnStop;
        #region members
        private static BackupProject _backupProject;
        private static DateTime _nextExecution;
        private static bool _isProcessing;
        #endregion

        #region properties
        public static BackupProject BackupProject
        {
            get { return ServiceSettings._backupProject; }
            set { ServiceSettings._backupProject = value; }
        }

        public static DateTime NextExecution
        {
            get { return ServiceSettings._nextExecution; }
            set { ServiceSettings._nextExecution = value; }
        }        

        public static bool IsProcessing
        {
            get { return ServiceSettings._isProcessing; }
            set { ServiceSettings._isProcessing = value; }
        }
        #endregion

        #region methods
        internal static void ClearEventHandlers()
        {
            OnFile = null;
            OnStart = null;
            OnStop = null;
        }
        #endregion

        public static void BackupProject_OnFile(object sender, BackupFileEventArgs e)
        {
            if (OnFile != null)
                ServiceSettings.OnFile(null, e);
        }

        /// <summary>
        /// IsProcessing is set before raising, so subscribers already see true.
        /// </summary>
        public static void BackupProject_OnStart(object sender, BackupEventArgs e)
        {
            IsProcessing = true;

            if (OnStart != null)
                ServiceSettings.OnStart(null, e);
        }

        /// <summary>
        /// IsProcessing is cleared before raising, so stop handlers already see false.
        /// </summary>
        public static void BackupProject_OnStop(object sender, BackupFinishedEventArgs e)
        {
            IsProcessing = false;

            if (OnStop != null)
                ServiceSettings.OnStop(null, e);
        }
    }
}
