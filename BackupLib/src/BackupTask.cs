/*
 * Runs a file backup from a source folder tree, or from a list of files, into a target built by
 * TargetFactory, and reports its progress through events. DoBackup raises OnStart, resets the
 * counters and Failed, then calls PrepareBackup, which picks this run's folder and sets up the
 * IBackupTarget before any file is copied. The walk pops folders off a stack, filters each file
 * through MatchesCriteria and its archive flag, hands accepted files to the target and sleeps
 * between files. The task settings raise PropertyChanged, but the filter settings in the
 * Evaluation region do not.
 */
namespace BackupLib {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Text;
    using BackupLib.Targets;


    public class BackupTask : INotifyPropertyChanged, IBackupTask {
        private string _sourceRoot;
        private string _targetRoot;
        private string _currentTargetRoot;
        /// <summary>
        /// Holds the folder of the previous full backup. PrepareBackup sets it before
        /// CurrentTargetRoot is replaced, and each run passes it on to the target.
        /// </summary>
        private string _lastTargetRoot;
        private bool _copyACL;
        private bool _copyADS;
        private bool _fullBackup;
        private bool _recursive;

        private ObservableCollection<string> _excludes;
        private ObservableCollection<string> _includes;

        public string SourceRoot { get { return _sourceRoot; }
            set { _sourceRoot = value; NotifyPropertyChanged("SourceRoot"); }
        }

        public string TargetRoot { get { return _targetRoot; }
            set { _targetRoot = value; NotifyPropertyChanged("TargetRoot"); }
        }

        public string CurrentTargetRoot { get { return _currentTargetRoot; }
            set { _currentTargetRoot = value; NotifyPropertyChanged("CurrentTargetRoot"); }
        }

        public string LastTargetRoot { get { return _lastTargetRoot; }
            set { _lastTargetRoot = value; NotifyPropertyChanged("LastTargetRoot"); }
        }

        public bool CopyACL { get { return _copyACL; }
            set { _copyACL = value; NotifyPropertyChanged("CopyACL"); }
        }

        public bool CopyADS { get { return _copyADS; }
            set { _copyADS = value; NotifyPropertyChanged("CopyADS"); }
        }

        public bool FullBackup { get { return _fullBackup; }
            set { _fullBackup = value; NotifyPropertyChanged("FullBackup"); }
        }

        public bool Recursive { get { return _recursive; }
            set { _recursive = value; NotifyPropertyChanged("Recursive"); }
        }

        public ObservableCollection<string> Excludes { get { return _excludes; }
            set { _excludes = value; NotifyPropertyChanged("Excludes"); }
        }

        public ObservableCollection<string> Includes { get { return _includes; }
            set { _includes = value; NotifyPropertyChanged("Includes"); }
        }

        DateTime _executionStart;

        ObservableCollection<String> _failed;

        public DateTime ExecutionStart { get { return _executionStart; }
            set { _executionStart = value; NotifyPropertyChanged("ExecutionStart"); }
        }

        public ObservableCollection<string> Failed { get { return _failed; }
            set { _failed = value; NotifyPropertyChanged("Failed"); }
        }

        /// <summary>
        /// Joins the Excludes entries, each one followed by "; ". So ["a", "b"] gives "a; b; ", and
        /// an empty list gives an empty string.
        /// </summary>
        public String ExcludeString {
            get {
                StringBuilder s = new StringBuilder();
                foreach (string x in Excludes) {
                    s.Append(x);
                    s.Append("; ");
                }
                return s.ToString();
            }
        }

        /// <summary>
        /// Uses the same format as ExcludeString, over Includes.
        /// </summary>
        public String IncludeString {
            get {
                StringBuilder s = new StringBuilder();
                foreach (string x in Includes) {
                    s.Append(x);
                    s.Append("; ");
                }
                return s.ToString();
            }
        }




        /// <summary>
        /// Starts with empty lists so that MatchesCriteria and the string properties can enumerate
        /// them. Setting one of them to null later through its setter would break both.
        /// </summary>
        public BackupTask() {
            Excludes = new ObservableCollection<string>();
            Includes = new ObservableCollection<string>();
            Failed = new ObservableCollection<string>();
        }

        #region Events
        /// <summary>
        /// Raised for every file that passed MatchesCriteria, whether it was copied, skipped or
        /// failed. It carries the progress and, on failure, the error.
        /// </summary>
        public event EventHandler<BackupFileEventArgs> OnFile;

        public event EventHandler<BackupEventArgs> OnStart;

        public event EventHandler<BackupFinishedEventArgs> OnStop;
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String property) {
            if (this.PropertyChanged != null) {
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }



        #region Evaluation

        /// <summary>
        /// Filter settings read by MatchesCriteria. A null bound means there is no limit on that
        /// side, and both bounds are inclusive.
        /// </summary>
        bool excludeHidden;
        bool excludeSystem;

        long? minSize;
        long? maxSize;

        DateTime? minCreated;
        DateTime? maxCreated;

        DateTime? minChanged;
        DateTime? maxChanged;



        /// <summary>
        /// These setters raise no PropertyChanged, unlike the task settings above.
        /// </summary>
        public bool ExcludeHidden {
            get { return excludeHidden; }
            set { excludeHidden = value; }
        }

        public bool ExcludeSystem {
            get { return excludeSystem; }
            set { excludeSystem = value; }
        }

        public long? MinSize {
            get { return minSize; }
            set { minSize = value; }
        }

        public long? MaxSize {
            get { return maxSize; }
            set { maxSize = value; }
        }

        public DateTime? MinCreated {
            get { return minCreated; }
            set { minCreated = value; }
        }

        public DateTime? MaxCreated {
            get { return maxCreated; }
            set { maxCreated = value; }
        }

        public DateTime? MinChanged {
            get { return minChanged; }
            set { minChanged = value; }
        }

        public DateTime? MaxChanged {
            get { return maxChanged; }
            set { maxChanged = value; }
        }

        #endregion





        private IBackupTarget backupTarget;



        /// <summary>
        /// Chooses the folder for this run and builds the target for it. It must run before any
        /// BackupFile call, because backupTarget is only assigned here.
        /// </summary>
        private void PrepareBackup() {
            if (FullBackup) {
                LastTargetRoot = CurrentTargetRoot;
                String formatTimestamp = ExecutionStart.ToString("yyyy-MM-dd_HH-mm");
                // TargetRoot is joined with no separator, so it must end with one. The
                // yyyy-MM-dd_HH-mm stamp of ExecutionStart has minute precision, so two full runs
                // in the same minute get the same folder.
                CurrentTargetRoot = TargetRoot + formatTimestamp + Path.DirectorySeparatorChar;
            } else {
                // Incremental runs write straight into TargetRoot and leave LastTargetRoot as it
                // was.
                CurrentTargetRoot = TargetRoot;
            }

            // The target is created from the path itself. It then gets every setting before
            // CreateDirectory makes the folder.
            backupTarget = TargetFactory.GetBackupTarget(CurrentTargetRoot);
            backupTarget.CopyACL = CopyACL;
            backupTarget.CopyADS = CopyADS;
            backupTarget.CurrentTargetRoot = CurrentTargetRoot;
            backupTarget.LastTargetRoot = LastTargetRoot;
            backupTarget.SourceRoot = SourceRoot;
            backupTarget.CreateDirectory(CurrentTargetRoot);
        }



        /// <summary>
        /// The counters are instance fields, reset with Failed at the start of each DoBackup.
        /// </summary>
        private int cntFailed = 0, cntSuccess = 0, cntIgnored = 0, cntDirs = 0;
        #region DoBackup
        /// <summary>
        /// Returns this run's Failed collection. For a folder walk it holds full source paths; in
        /// ad hoc mode it holds the Includes entries as given.
        /// </summary>
        public ObservableCollection<string> DoBackup() {
            IsProcessing = true;
            // Raised before the counters and Failed are reset, so OnStart listeners still see the
            // previous run's Failed.
            if (OnStart != null)
                OnStart(this, new BackupEventArgs());

            cntFailed = cntSuccess = cntIgnored = cntDirs = 0;
            Failed = new ObservableCollection<string>();
            PrepareBackup();


            // The stack gives a depth-first walk. It stays empty in ad hoc mode, so the loop below
            // is skipped.
            Stack<string> dirs = new Stack<string>();
            if (string.IsNullOrEmpty(SourceRoot)) {
                // no sourceroot -> ad hoc mode
                foreach (string file in Includes) {
                    // Ad hoc files go through the one-argument BackupFile with no filter, counters
                    // or OnFile event. A failure only adds the entry to Failed.
                    try {
                        backupTarget.BackupFile(file);
                    } catch (Exception ex) {
                        // error while backingup
                        Failed.Add(file);
                    }
                }
            } else {
                // push configured root
                dirs.Push(SourceRoot);
            }


            while (dirs.Count > 0) {
                String currentDir = dirs.Pop();
                cntDirs++;
                // Lists every entry of the folder, subfolders included. Each entry's Name is used
                // as a full path, both when it is pushed as a folder and when it is made relative
                // to SourceRoot.
                FileAttrib[] files = APIWrapper.GetFiles(currentDir, "*.*");


                for (int i = 0; i < files.Length; i++) {
                    FileAttrib fa = files[i];
                    if (fa.Directory) {
                        // Without Recursive, only the files directly inside SourceRoot are
                        // processed.
                        if (Recursive) {
                            // if task is recursive push subdirectories on stack
                            dirs.Push(fa.Name);
                        }


                        continue;
                    }



                    // path relative to SourceRoot
                    String sourceRelative = PathUtil.RelativePathTo(SourceRoot, fa.Name);


                    // The relative path drops the SourceRoot prefix, so SourceRoot\a\b.txt is
                    // matched and copied as a\b.txt. Each matched file then waits two seconds in
                    // Sleep, which is where Pause takes hold.
                    if (MatchesCriteria(sourceRelative, fa)) {
                        bool archiveFlag = fa.Archive;

                        BackupFileEventArgs bfeventargs = null;
                        try {
                            if (FullBackup) {
                                // A full run copies every matched file. When the archive flag is
                                // clear it passes noChange, so the target may refer to the copy in
                                // LastTargetRoot.
                                backupTarget.BackupFile(sourceRelative, !archiveFlag);
                                cntSuccess++;
                                // Set to false only after BackupFile returns, so a file whose copy
                                // throws keeps its flag set.
                                fa.Archive = false;
                            } else {
                                // Incremental runs copy only files whose archive flag is set; the
                                // rest are counted as ignored.
                                if (archiveFlag) {
                                    backupTarget.BackupFile(sourceRelative);
                                    cntSuccess++;
                                    fa.Archive = false;
                                } else {
                                    cntIgnored++;
                                }
                            }
                        } catch (Exception exc) {
                            // save last failed filename to task
                            Failed.Add(fa.Name);
                            // Only the failure path builds event args here. The message is a fixed
                            // text, and Details carries the exception message.
                            bfeventargs = new BackupFileEventArgs();
                            bfeventargs.Failed = true;
                            bfeventargs.Message = "Fehler beim Sichern";
                            bfeventargs.Details = exc.Message;
                            bfeventargs.Path = fa.Name;

                            cntFailed++;
                        }
                        if (OnFile != null) {
                            if (bfeventargs == null)
                                bfeventargs = new BackupFileEventArgs();
                            // Progress is folders popped divided by folders popped plus folders
                            // still waiting. With 3 popped and 1 on the stack it is 0.75. It can
                            // drop when subfolders are pushed, because the total is not known in
                            // advance.
                            bfeventargs.Progress = (double)cntDirs / (cntDirs + dirs.Count);

                            OnFile(this, bfeventargs);
                        }


                        // pause thread 2 seconds
                        Sleep(2000);
                    }
                }


            }

            // OnStop gets the failed, ignored and successful counts; cntDirs is used only for
            // progress.
            RaiseOnStop();


            return Failed;
        }

        /// <summary>
        /// Ends the run for its listeners; BackupProject.Stop's abort ends it here too, with the
        /// counts so far.
        /// </summary>
        internal void RaiseOnStop() {
            // Cleared before OnStop, so listeners already see the run as ended.
            IsProcessing = false;
            if (OnStop != null)
                OnStop(this, new BackupFinishedEventArgs() { Failed = cntFailed, Ignored = cntIgnored, Successful = cntSuccess });
        }
        #endregion

        /// <summary>
        /// Sleeps; BackupProject.Pause interrupts the sleep and the thread then holds until the
        /// next Pause.
        /// </summary>
        internal static void Sleep(int milliseconds) {
            try {
                System.Threading.Thread.Sleep(milliseconds);
            } catch (System.Threading.ThreadInterruptedException) {
                try {
                    // A second interrupt ends this wait, Sleep returns, and DoBackup goes on to
                    // the next file.
                    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                } catch (System.Threading.ThreadInterruptedException) {
                }
            }
        }

        /// <summary>
        /// Set to true at the start of DoBackup and to false by RaiseOnStop.
        /// </summary>
        public bool IsProcessing { get; set; }

        public void ReloadProject() {

        }


        #region IBackupTask Members for later use



        public void Pause() {
            throw new NotSupportedException();
        }

        public void Stop() {
            throw new NotSupportedException();
        }

        #endregion





        /// <summary>
        /// Takes the path relative to SourceRoot plus the entry's attributes. The tests run in
        /// order: excludes, includes, hidden, system, then size, creation and change bounds. The
        /// first test that fails rejects the file.
        /// </summary>
        internal bool MatchesCriteria(String file, FileAttrib fa) {
            // Excludes are case-sensitive substrings checked before includes, so they win. An
            // exclude "tmp" rejects "a\tmp\x.txt" and also "atmp.doc".
            foreach (string exclude in Excludes) {
                if (file.Contains(exclude))
                    return false;
            }

            // With no includes, every file passes this step; otherwise one matching substring is
            // enough.
            if (Includes.Count > 0) {
                bool included = false;
                foreach (string include in Includes) {
                    if (file.Contains(include)) {
                        included = true;
                        break;
                    }
                }

                if (!included) {
                    return false;
                }
            }

            if (ExcludeHidden && fa.Hidden) {
                return false;
            } else if (ExcludeSystem && fa.System) {
                return false;
            }


            // Check all size/timestamp criteria
            if (!ValidateValue(fa.Length, minSize, maxSize))
                return false;
            // A null nullable bound boxes to null, so ValidateValue skips that side.
            if (!ValidateValue(fa.CreationTime, minCreated, maxCreated))
                return false;
            if (!ValidateValue(fa.LastWrite, minChanged, maxChanged))
                return false;


            // all criteria checked -> true
            return true;
        }

        /// <summary>
        /// Both bounds are inclusive: with MinSize 100, a 100-byte file passes and a 99-byte file
        /// fails. CompareTo needs o and the bounds to be of the same type.
        /// </summary>
        private bool ValidateValue(IComparable o, IComparable min, IComparable max) {
            if (min != null) {
                if (o.CompareTo(min) < 0)
                    return false;
            }

            if (max != null) {
                if (o.CompareTo(max) > 0)
                    return false;
            }

            return true;
        }
    }
}
