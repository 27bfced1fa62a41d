/*
 * Backup target for a plain folder. Each source file is given as a path relative to both roots and
 * is copied from SourceRoot into CurrentTargetRoot, after its parent directories are created. An
 * unchanged file can instead be hard-linked to its copy under LastTargetRoot when the target
 * supports hard links, with a full copy as the fallback. After placing the file, it checks that
 * the target exists, optionally copies the ACL, and writes alternate data streams out as sibling
 * files.
 */
using System;

namespace BackupLib.Targets
{
    /// <summary>
    /// Every setting is a plain virtual property assigned by the caller; until then the flags are
    /// false and the roots are null.
    /// </summary>
    class Filesystem : IBackupTarget
    {
        private string _currentTargetRoot;
        private bool _targetSupportsHardlinks;
        private bool _targetSupportsLongNames;
        private bool _targetSupportsACL;
        private bool _targetSupportsADS;
        private bool _copyACL;
        private bool _copyADS;
        private string _sourceRoot;
        private string _lastTargetRoot;

        public virtual string CurrentTargetRoot { get { return _currentTargetRoot; } set { _currentTargetRoot = value; } }
        public virtual bool TargetSupportsHardlinks { get { return _targetSupportsHardlinks; } set { _targetSupportsHardlinks = value; } }
        public virtual bool TargetSupportsLongNames { get { return _targetSupportsLongNames; } set { _targetSupportsLongNames = value; } }
        public virtual bool TargetSupportsACL { get { return _targetSupportsACL; } set { _targetSupportsACL = value; } }
        public virtual bool TargetSupportsADS { get { return _targetSupportsADS; } set { _targetSupportsADS = value; } }
        public virtual bool CopyACL { get { return _copyACL; } set { _copyACL = value; } }
        public virtual bool CopyADS { get { return _copyADS; } set { _copyADS = value; } }
        public virtual string SourceRoot { get { return _sourceRoot; } set { _sourceRoot = value; } }
        public virtual string LastTargetRoot { get { return _lastTargetRoot; } set { _lastTargetRoot = value; } }

        public virtual void BackupFile(string sourceRelative)
        {
            BackupFile(sourceRelative, false);
        }

        public virtual void BackupFile(string sourceRelative, bool noChange)
        {
            // Roots and relative path are joined by plain concatenation, so one of them must
            // supply the separator. Example: D:\bk\2 plus \docs\a.txt gives parent D:\bk\2\docs,
            // which is created along with its ancestors.
            string parentDir = PathUtil.GetParentDirectory(CurrentTargetRoot + sourceRelative);

            APIWrapper.CreateDirectory(parentDir);

            // Linking to the previous backup's copy avoids storing the data twice. Any failure,
            // such as a missing previous copy or a different volume, falls back to a full copy
            // from the source.
            if (noChange && TargetSupportsHardlinks)
            {
                try
                {
                    APIWrapper.CreateHardLink(LastTargetRoot + sourceRelative, CurrentTargetRoot + sourceRelative);
                }
                catch (Exception)
                {
                    APIWrapper.CopyFile(true, SourceRoot + sourceRelative, CurrentTargetRoot + sourceRelative);
                }
            }
            else
            {
                // The copy overwrites a target file that already exists.
                APIWrapper.CopyFile(true, SourceRoot + sourceRelative, CurrentTargetRoot + sourceRelative);
            }

            // Checks through a fresh lookup that the target exists; if it does not, a generic
            // Exception is thrown.
            if (APIWrapper.GetFile(CurrentTargetRoot + sourceRelative) == null)
            {
                throw new Exception("target not created");
            }

            // CopyACL throws NotImplementedException when either path is longer than 260
            // characters.
            if (CopyACL)
            {
                APIWrapper.CopyACL(SourceRoot + sourceRelative, CurrentTargetRoot + sourceRelative);
            }

            ProcessADS(sourceRelative);
        }

        /// <summary>
        /// Each stream is written as a separate regular file named file.ADS.streamName, so a.txt
        /// with stream Zone.Identifier yields a.txt.ADS.Zone.Identifier. FileMode.Create
        /// overwrites, and the plain FileStream gets no long-path prefix. The method is virtual, so
        /// subclasses can override it.
        /// </summary>
        protected virtual void ProcessADS(string sourceRelative)
        {
            if (CopyADS)
            {
                System.Collections.Generic.Dictionary<string, byte[]> ads = APIWrapper.GetADS(SourceRoot + sourceRelative);

                foreach(System.Collections.Generic.KeyValuePair<string, byte[]> kvp in ads)
                {
                    string targetADS = CurrentTargetRoot + sourceRelative + ".ADS." + kvp.Key;

                    using (System.IO.FileStream adsStream = new System.IO.FileStream(targetADS, System.IO.FileMode.Create))
                    {
                        adsStream.Write(kvp.Value, 0, kvp.Value.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Missing parents are created too, and a directory that already exists is not an error.
        /// </summary>
        public virtual void CreateDirectory(string path)
        {
            APIWrapper.CreateDirectory(path);
        }
    }
}
