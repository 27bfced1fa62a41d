namespace BackupLib {
    using System.Collections.ObjectModel;


    /// <summary>
    /// Contract the caller uses to run a backup and follow its progress through the events.
    /// </summary>
    public interface IBackupTask {

        #region runtime casted events

        event System.EventHandler<BackupFileEventArgs> OnFile;

        event System.EventHandler<BackupEventArgs> OnStart;

        event System.EventHandler<BackupFinishedEventArgs> OnStop;

        #endregion

        /// <summary>
        /// Runs synchronously and returns the paths that failed.
        /// </summary>
        ObservableCollection<string> DoBackup();


        bool IsProcessing {
            get;
        }


        void ReloadProject();


        /// <summary>
        /// Pause Execution of DoBackup
        /// </summary>
        void Pause();

        /// <summary>
        /// Stop execution of DoBackup and break the Method
        /// </summary>
        void Stop();
    }
}
