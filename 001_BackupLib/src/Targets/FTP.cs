namespace BackupLib.Targets {
    using System;

    /// <summary>
    /// FTP target placeholder: the capability flags are only stored and every operation throws
    /// NotSupportedException.
    /// </summary>
    internal class FTP : IBackupTarget {
        private string currentTargetRoot;
        private bool targetSupportsHardlinks;
        private bool targetSupportsLongNames;
        private bool targetSupportsACL;
        private bool targetSupportsADS;
        private bool copyACL;
        private bool copyADS;
        private string sourceRoot;
        private string lastTargetRoot;

        public string CurrentTargetRoot {
            get {
                return currentTargetRoot;
            }
            set {
                currentTargetRoot = value;
            }
        }

        public bool TargetSupportsHardlinks {
            get {
                return targetSupportsHardlinks;
            }
            set {
                targetSupportsHardlinks = value;
            }
        }

        public bool TargetSupportsLongNames {
            get {
                return targetSupportsLongNames;
            }
            private set {
                targetSupportsLongNames = value;
            }
        }

        public bool TargetSupportsACL {
            get {
                return targetSupportsACL;
            }
            private set {
                targetSupportsACL = value;
            }
        }

        public bool TargetSupportsADS {
            get {
                return targetSupportsADS;
            }
            private set {
                targetSupportsADS = value;
            }
        }

        public bool CopyACL {
            get {
                return copyACL;
            }
            set {
                copyACL = value;
            }
        }

        public bool CopyADS {
            get {
                return copyADS;
            }
            set {
                copyADS = value;
            }
        }

        public string SourceRoot {
            get {
                return sourceRoot;
            }
            set {
                sourceRoot = value;
            }
        }

        public string LastTargetRoot {
            get {
                return lastTargetRoot;
            }
            set {
                lastTargetRoot = value;
            }
        }

        public void BackupFile(string sourceRelative) {
            throw new NotSupportedException();
        }

        public void BackupFile(string sourceRelative, bool noChange) {
            throw new NotSupportedException();
        }

        public void CreateDirectory(string path) {
            throw new NotSupportedException();
        }
    }
}
