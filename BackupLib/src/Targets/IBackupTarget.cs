namespace BackupLib.Targets {
    /// <summary>
    /// A backup destination; BackupTask sets the copy options and roots before calling
    /// CreateDirectory and BackupFile.
    /// </summary>
    internal interface IBackupTarget {
        /// <summary>Path to the current backup folder. The newest full backup.</summary>
        /// <example>TargetRoot + Execution_Timestamp_Of_Full_Backup</example>
        string CurrentTargetRoot {
            get; set;
        }

        /// <summary>May the files in the backup reference a previous/actual version of the file by using a hardlink.</summary>
        bool TargetSupportsHardlinks {
            get;
        }

        bool TargetSupportsLongNames {
            get;
        }

        bool TargetSupportsACL {
            get;
        }

        bool TargetSupportsADS {
            get;
        }


        bool CopyACL {
            get; set;
        }

        bool CopyADS {
            get; set;
        }


        string SourceRoot {
            get; set;
        }

        string LastTargetRoot {
            get; set;
        }

        /// <summary>
        /// Copies the file to the configured FullBackup target.
        /// </summary>
        void BackupFile(string sourceRelative);

        /// <param name="noChange">Should the snapshot reference the LastTargetRoot file using a hardlink.</param>
        void BackupFile(string sourceRelative, bool noChange);

        /// <summary>
        /// Called once per run with CurrentTargetRoot before any file is copied.
        /// </summary>
        void CreateDirectory(string path);
    }
}
