/*
 * This remoting object is what clients call. It re-raises ServiceSettings' static backup events as
 * its own instance events, with a null sender, and maps client commands onto the shared static
 * state. DoBackup does not run a backup: it sets NextExecution to now and returns null, leaving
 * the run to whatever reads that schedule. ReloadProject reloads the project through
 * XML.Deserialize and recomputes the next run time.
 */
using System;
using System.Collections.ObjectModel;

namespace BackupLib.Remoting
{
    public class ServerMethods : MarshalByRefObject, IBackupTask
    {
        public event EventHandler<BackupFileEventArgs> OnFile;
        public event EventHandler<BackupEventArgs> OnStart;
        public event EventHandler<BackupFinishedEventArgs> OnStop;

        /// <summary>
        /// Each instance subscribes to the static events and never unsubscribes, so it stays
        /// reachable until ServiceSettings.ClearEventHandlers drops every subscriber.
        /// </summary>
        public ServerMethods()
        {
            ServiceSettings.OnFile += ServiceSettings_OnFile;
            ServiceSettings.OnStart += ServiceSettings_OnStart;
            ServiceSettings.OnStop += ServiceSettings_OnStop;
        }

        ObservableCollection<string> IBackupTask.DoBackup()
        {
            ServiceSettings.NextExecution = DateTime.Now;

            return null;
        }

        /// <summary>
        /// Each forwarder checks for subscribers before raising and passes a null sender on.
        /// </summary>
        private void ServiceSettings_OnStop(object sender, BackupLib.BackupFinishedEventArgs e)
        {
            if (OnStop != null)
                OnStop(null, e);
        }

        private void ServiceSettings_OnStart(object sender, BackupLib.BackupEventArgs e)
        {
            if (OnStart != null)
                OnStart(null, e);
        }

        private void ServiceSettings_OnFile(object sender, BackupLib.BackupFileEventArgs e)
        {
            if (OnFile != null)
                OnFile(null, e);
        }

        public void ReloadProject()
        {
            ServiceSettings.BackupProject = XML.Deserialize();
            ServiceSettings.NextExecution = ServiceSettings.BackupProject.GetNextExecution();
        }

        public void Pause()
        {
            ServiceSettings.BackupProject.Pause();
        }

        public void Stop()
        {
            ServiceSettings.BackupProject.Stop();
        }

        public bool IsProcessing
        {
            get
            {
                return ServiceSettings.IsProcessing;
            }
        }
    }
}
