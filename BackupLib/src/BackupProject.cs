using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Trinet.Core.IO.Ntfs;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Threading;

namespace BackupLib
{
    /// <summary>
    /// Acts as a wrapper for a file processing instruction.
    /// It contains a list of backup tasks which source
    /// a list of files and copy it to a destination path
    /// either in it's mere form or compressed into a zip file.
    /// </summary>
    public class BackupProject : INotifyPropertyChanged, IBackupTask
    {
        /// <summary>
        /// Time of day when the backup project will be executed.
        /// It doesn't matter when used once per day but for
        /// weekly usage it is needed to specify the exact day.
        /// </summary>
        private TimeSpan _scheduleTime;

        /// <summary>
        /// For weekly or longer executions day of week when
        /// the backup project will be executed.
        /// </summary>
        private DayOfWeek _scheduleDay;

        /// <summary>
        /// List of the individual file group tasks that will
        /// be executed.
        /// </summary>
        private ObservableCollection<BackupTask> _tasks;

        /// <summary>
        /// Time of day when the backup project was executed the
        /// last time for in-memory usage.
        /// </summary>
        public DateTime ExecutionTime { get; set; }

        /// <summary>
        /// Only include files, which have the archive attribute
        /// set for incremental backups. The backup software is
        /// supposed to reset the archive attribute.
        /// </summary>
        /// <value><c>true</c> if [only archive attribute]; otherwise, <c>false</c>.</value>
        public bool OnlyArchiveAttribute { get; set; }

        /// <summary>
        /// Reset the archive attribute after a backup.
        /// Combined with only_archive_attribute it enables
        /// incremental backup functionality.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [reset archive attribute]; otherwise, <c>false</c>.
        /// </value>
        public bool ResetArchiveAttribute { get; set; }

        /// <summary>
        /// The amount of times the copy process should retry on an error.
        /// </summary>
        /// <value>The retry.</value>
        public int Retry { get; set; }

        /// <summary>
        /// Seconds to wait after an error occured until the copy process
        /// should be continued.
        /// </summary>
        /// <value>The time between retry.</value>
        public int TimeBetweenRetry { get; set; }

        /// <summary>
        /// Time of day when the backup project will be executed.
        /// It doesn't matter when used once per day but for
        /// weekly usage it is needed to specify the exact day.
        /// </summary>
        /// <value>The schedule time.</value>
        [XmlIgnore]
        public TimeSpan ScheduleTime
        {
            get
            {
                return _scheduleTime;
            }
            set
            {
                _scheduleTime = value;
                NotifyPropertyChanged("ScheduleTime");
            }
        }

        /// <summary>
        /// For easier serialization we use the string representation
        /// of the schedule time.
        /// </summary>
        /// <value>The XML schedule time.</value>
        [XmlElement("ScheduleTime")]
        public string XmlScheduleTime
        {
            get
            {
                // Writes the default TimeSpan format, e.g. 02:30:00, which Parse in the setter
                // reads back.
                return _scheduleTime.ToString();
            }
            set
            {
                // TimeSpan.Parse throws on text that is not a time span; XML.Deserialize then
                // falls back to a new project.
                _scheduleTime = TimeSpan.Parse(value);
            }
        }

        /// <summary>
        /// For weekly or longer executions day of week when
        /// the backup project will be executed.
        /// </summary>
        /// <value>The schedule day.</value>
        [XmlIgnore]
        public DayOfWeek ScheduleDay
        {
            get
            {
                return _scheduleDay;
            }
            set
            {
                _scheduleDay = value;
                NotifyPropertyChanged("ScheduleDay");
            }
        }

        /// <summary>
        /// For easier serialization we use the string representation
        /// of the day of week.
        /// </summary>
        /// <value>The XML schedule day.</value>
        [XmlElement("ScheduleDay")]
        public string XmlScheduleDay
        {
            get
            {
                return _scheduleDay.ToString();
            }
            set
            {
                // Enum.Parse is case-sensitive here and throws on an unknown day name.
                _scheduleDay = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), value);
            }
        }

        /// <summary>
        /// List of the individual file group tasks that will
        /// be executed.
        /// </summary>
        /// <value>The tasks.</value>
        public ObservableCollection<BackupTask> Tasks
        {
            get
            {
                return _tasks;
            }
            set
            {
                _tasks = value;
                NotifyPropertyChanged("Tasks");
            }
        }

        /// <summary>
        /// Accured if a file is processed.
        /// </summary>
        public event EventHandler<BackupFileEventArgs> OnFile;

        /// <summary>
        /// Accured if a backup task start to process.
        /// </summary>
        public event EventHandler<BackupEventArgs> OnStart;

        /// <summary>
        /// Accured if a backup task stops to process.
        /// </summary>
        public event EventHandler<BackupFinishedEventArgs> OnStop;

        /// <summary>
        /// Initializes a new instance of the <see cref="BackupProject"/> class.
        /// </summary>
        public BackupProject()
        {
            // Starts with an empty list so tasks can be added at once and an XML file without
            // tasks still yields a usable project.
            Tasks = new ObservableCollection<BackupTask>();
        }

        private Thread BackupThread;

        /// <summary>
        /// Does perform the actual backup job and
        /// may retry n amount of times with x seconds
        /// pause in between to finish the job.
        /// </summary>
        /// <returns></returns>
        public ObservableCollection<string> DoBackup() 
        {
            // Records the calling thread so Pause and Stop act on the thread that runs this
            // backup.
            BackupThread = Thread.CurrentThread;
            IsProcessing = true;
            try
            {
                return BackupTasks();
            }
            catch (ThreadAbortException ex)
            {
                // Stop ends only this run; any other abort goes on.
                if (ex.ExceptionState != this) throw;
                Thread.ResetAbort();
                foreach (BackupTask task in Tasks) if (task.IsProcessing) task.RaiseOnStop();
                return new ObservableCollection<string>();
            }
            finally
            {
                IsProcessing = false;
            }
        }

        private ObservableCollection<string> BackupTasks()
        {
            List<string> failed = new List<string>();
            // One timestamp is shared by every task and every retry so that all output of this run
            // uses the same execution start.
            DateTime executionStart = DateTime.Now;
            foreach (BackupTask task in Tasks)
            {
                // Handlers are removed before being added again so each call forwards each event
                // once.
                task.OnFile -= new EventHandler<BackupFileEventArgs>(task_OnFile);
                task.OnStart -= new EventHandler<BackupEventArgs>(task_OnStart);
                task.OnStop -= new EventHandler<BackupFinishedEventArgs>(task_OnStop);
                task.OnFile += new EventHandler<BackupFileEventArgs>(task_OnFile);
                task.OnStart += new EventHandler<BackupEventArgs>(task_OnStart);
                task.OnStop += new EventHandler<BackupFinishedEventArgs>(task_OnStop);
                task.ExecutionStart = executionStart;
                // A task's failures from this first pass stay in task.Failed, which the retry loop
                // below reads.
                failed.AddRange(task.DoBackup());
            }
            if (failed.Count > 0)
            {
                // Retries only run when the first pass failed something; Retry of zero or less
                // skips them and the first-pass failures are returned.
                for (int i = 0; i < Retry; i++)
                {
                    // Each round starts a fresh list, so only files that still fail in the last
                    // round are returned.
                    failed = new List<string>();
                    BackupTask.Sleep(TimeBetweenRetry * 1000);
                    foreach (BackupTask task in Tasks)
                    {
                        if (task.Failed.Count > 0)
                        {
                            // A retry copies only the failed paths, through a new task that has
                            // none of the original task's event handlers, so retries raise no
                            // OnFile, OnStart or OnStop events here. It walks the same source into
                            // the same target: the shared ExecutionStart names the same snapshot
                            // folder and the task's previous snapshot stays the one to link to.
                            BackupTask retask = new BackupTask();
                            retask.SourceRoot = task.SourceRoot;
                            retask.TargetRoot = task.TargetRoot;
                            retask.CurrentTargetRoot = task.LastTargetRoot;
                            retask.FullBackup = task.FullBackup;
                            retask.Recursive = task.Recursive;
                            retask.CopyACL = task.CopyACL;
                            retask.CopyADS = task.CopyADS;
                            foreach (string file in task.Failed) retask.Includes.Add(PathUtil.RelativePathTo(task.SourceRoot, file));
                            retask.ExecutionStart = executionStart;
                            // Replacing task.Failed narrows the next round to files that failed
                            // again; tasks whose list is empty are skipped.
                            task.Failed = retask.DoBackup();
                            failed.AddRange(task.Failed);
                        }
                    }
                }
            }
            // An empty collection means every file was copied, either at first or by a retry.
            return new ObservableCollection<string>(failed);
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is processing.
        /// </summary>
        /// <value><c>true</c> if this instance is processing; otherwise, <c>false</c>.</value>
        public bool IsProcessing { get; set; }

        public void ReloadProject()
        {
            
        }

        void task_OnStop(object sender, BackupFinishedEventArgs e)
        {
            // Re-raises the task's event with this project as sender, so listeners only need to
            // subscribe to the project.
            if (OnStop != null) OnStop(this, e);
        }

        void task_OnStart(object sender, BackupEventArgs e)
        {
            if (OnStart != null) OnStart(this, e);
        }

        /// <summary>
        /// Gets the next execution time depends on the scheduled
        /// day and time.
        /// </summary>
        /// <returns></returns>
        public DateTime GetNextExecution()
        {
            DateTime result;
            // Shifts today by the signed day difference, so a scheduled Monday seen on a Wednesday
            // gives -2 days, a date earlier in the same week, which is then moved into the
            // following week.
            result = DateTime.Now.AddDays(ScheduleDay - DateTime.Now.DayOfWeek);
            // Replaces the time of day with ScheduleTime, e.g. now 14:30 and ScheduleTime 02:00
            // adds -12:30, giving 02:00 on the day chosen above.
            result = result.Add(ScheduleTime - result.TimeOfDay);
            if (result <= DateTime.Now) result = result.AddDays(7);
            return result;
        }

        void task_OnFile(object sender, BackupFileEventArgs e)
        {
            if (OnFile != null) OnFile(this, e);
        }

        public void Pause()
        {
            // Interrupts the pause after each file or before a retry (BackupTask.Sleep): the first
            // Pause holds the running backup there, the next one lets it go on.
            if (IsProcessing)
            {
                BackupThread.Interrupt();
            }
        }

        public void Stop()
        {
            if (IsProcessing)
            {
                BackupThread.Abort(this);
            }
        }

        /// <summary>
        /// Determines if any of the included tasks
        /// do include the file. This works by checking
        /// if any part of the path matches.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <returns>
        /// 	<c>true</c> if the specified filename matches; otherwise, <c>false</c>.
        /// </returns>
        public bool MatchesPath(string filename)
        {
            foreach (BackupTask task in Tasks)
            {
                // Plain prefix match on the text without case folding, so a source root also
                // matches longer paths that begin with the same characters.
                if (filename.StartsWith(task.SourceRoot)) return true;
            }
            return false;
        }

        /// <summary>
        /// Determines whether the specified path matches the
        /// specified criteria.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <returns>
        /// 	<c>true</c> if the specified filename matches; otherwise, <c>false</c>.
        /// </returns>
        public bool MatchesCriteria(string filename)
        {
            foreach (BackupTask task in Tasks)
            {
                // A file must satisfy every task's criteria; with no tasks this returns true.
                if (task.MatchesCriteria(filename, APIWrapper.GetFile(filename)) == false) return false;
            }
            return true;
        }

        /// <summary>
        /// Adds the task.
        /// </summary>
        /// <param name="task">The task.</param>
        public void AddTask(BackupTask task)
        {
            Tasks.Add(task);
        }

        /// <summary>
        /// Accured when a observable property is altered.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies for a property change.
        /// </summary>
        /// <param name="property">The property that got changed.</param>
        private void NotifyPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
