using System;

namespace BackupLib.Targets
{
    /// <summary>
    /// WebDAV target: makes folders with MKCOL and uploads files with PUT through the framework's
    /// HTTP client.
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

        public void BackupFile(string sourceRelative)
        {
            BackupFile(sourceRelative, false);
        }

        /// <param name="noChange">Not used: there are no hard links here, so an unchanged file is
        /// uploaded like any other.</param>
        public void BackupFile(string sourceRelative, bool noChange)
        {
            FTP.MakeFolders(CurrentTargetRoot + sourceRelative, "MKCOL");
            FTP.Send(CurrentTargetRoot + sourceRelative, "PUT", SourceRoot + sourceRelative);
        }

        public void CreateDirectory(string path)
        {
            FTP.MakeFolders(path, "MKCOL");
        }

        #endregion
    }
}
