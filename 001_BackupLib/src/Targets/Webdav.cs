using System;

namespace BackupLib.Targets
{
    /// <summary>
    /// A target whose copy and directory operations all throw NotImplementedException.
    /// </summary>
    class Webdav : IBackupTarget
    {
        #region IBackupTarget Members

        public string CurrentTargetRoot { get; set; }

        public bool TargetSupportsHardlinks { get; set; }

        /// <summary>
        /// These capability flags are never set here, so they stay false.
        /// </summary>
        public bool TargetSupportsLongNames { get; private set; }

        public bool TargetSupportsACL { get; private set; }

        public bool TargetSupportsADS { get; private set; }

        public bool CopyACL { get; set; }

        public bool CopyADS { get; set; }

        public string SourceRoot { get; set; }

        public string LastTargetRoot { get; set; }

        /// <summary>
        /// Every call throws NotImplementedException.
        /// </summary>
        public void BackupFile(string sourceRelative)
        {
            throw new NotImplementedException();
        }

        public void BackupFile(string sourceRelative, bool noChange)
        {
            throw new NotImplementedException();
        }

        public void CreateDirectory(string path)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
