/*
 * Starts the service process under mono-service and checks scheduled and remote backups and the
 * Stop and Pause commands. Start writes the project to the default settings folder and returns the
 * pid from mono-service's lock file. Ready waits until the service has logged Started and answers
 * IsProcessing. Each test ends with Terminate, which sends SIGTERM. The service's event log goes
 * to files in a per-test folder, which Log reads back in order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BackupLib;
using BackupLib.Remoting;
using Xunit;

/// <summary>Runs BackupSvc under mono-service with the settings in the default folder.</summary>
public class ServiceTests
{
    /// <summary>
    /// Every test writes its project to this same folder, overwriting the one before.
    /// </summary>
    static readonly string SettingsFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/Backup/";
    /// <summary>
    /// Lazy runs IPCHelper.RegisterClient at most once in the process, however many tests call
    /// Ready.
    /// </summary>
    static readonly Lazy<bool> Client = new Lazy<bool>(() => { IPCHelper.RegisterClient(); return true; });

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own log folder.
    /// </summary>
    string log = Temp.Folder(), lockFile;
    IBackupTask server;

    int Start(BackupProject project)
    {
        XML.Serialize(project, SettingsFolder);
        lockFile = log + "lock";
        // -l: names the lock file into which mono-service writes the daemon's pid. The call
        // returns while the daemon runs on, so the file is polled until it holds text.
        ProcessStartInfo start = new ProcessStartInfo("mono-service", "-l:" + lockFile + " \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackupSvc.exe") + "\"");
        start.UseShellExecute = false;
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        // MONO_EVENTLOG_TYPE=local: sends the service's event log entries to files under this
        // folder, which Log reads.
        start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + log;
        Process.Start(start).WaitForExit();
        Until(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Trim().Length > 0, 20);
        return int.Parse(File.ReadAllText(lockFile).Trim());
    }

    void Ready()
    {
        Until(() => Log().Contains("Started"), 20);
        // the worker starts before the service registers its channel
        Assert.True(Client.Value);
        server = new ServerMethods();
        // A call that throws counts as not ready; polling stops once the service answers and no
        // backup is running.
        Until(() => { try { return !server.IsProcessing; } catch (Exception) { return false; } }, 20);
    }

    static void Terminate(int pid)
    {
        Process.Start("kill", "-TERM " + pid).WaitForExit();
        // The process is gone when its /proc entry disappears.
        Until(() => !Directory.Exists("/proc/" + pid), 20);
    }

    List<string> Log()
    {
        // Before the first entry is written the folder doesn't exist, which gives an empty log.
        if (!Directory.Exists(log + "Application")) return new List<string>();
        // Entry files are ordered by their number and only those ending in a NUL are taken. Each
        // one's text after its last newline, with NULs trimmed, is the message.
        return Directory.GetFiles(log + "Application", "*.log")
            .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
            .Select(f => File.ReadAllText(f)).Where(t => t.EndsWith("\0"))
            .Select(t => t.Substring(t.LastIndexOf('\n') + 1).TrimEnd('\0')).ToList();
    }

    static void Until(Func<bool> condition, int seconds)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            // Fails the test with "timed out" once the deadline passes; the condition is checked
            // every 200 ms.
            Assert.True(DateTime.Now < end, "timed out");
            Thread.Sleep(200);
        }
    }

    static BackupProject Project(string source, string target, DateTime due)
    {
        // The project runs weekly on due's weekday at due's time of day.
        BackupProject project = new BackupProject { ScheduleDay = due.DayOfWeek, ScheduleTime = due.TimeOfDay };
        project.AddTask(new BackupTask { SourceRoot = source, TargetRoot = target });
        return project;
    }

    [Fact]
    public void NextExecutionIsTheNextScheduledTimeAheadOfNow()
    {
        DateTime today = DateTime.Today;
        // Two days ago at noon lies behind, so the next run is 7 − 2 = 5 days ahead at 12:00.
        BackupProject project = new BackupProject { ScheduleDay = today.AddDays(-2).DayOfWeek, ScheduleTime = new TimeSpan(12, 0, 0) };
        Assert.Equal(today.AddDays(5).AddHours(12), project.GetNextExecution());

        project.ScheduleDay = today.DayOfWeek;
        project.ScheduleTime = new TimeSpan(23, 59, 59);
        // Today at 23:59:59 is still ahead, so today is returned.
        Assert.Equal(today.Add(project.ScheduleTime), project.GetNextExecution());

        project.ScheduleTime = TimeSpan.Zero;
        // Midnight today has passed, so the next run is a week on.
        Assert.Equal(today.AddDays(7), project.GetNextExecution());
    }

    [Fact]
    public void InstallerRunsUnderInstallUtil()
    {
        foreach (string args in new[] { "BackupSvc.exe", "/u BackupSvc.exe" })
        {
            // Installs, then uninstalls; each must exit with 0.
            ProcessStartInfo start = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + args);
            start.UseShellExecute = false;
            start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Process process = Process.Start(start);
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }

    [Fact]
    public void RunsTheDueBackupAndStopsOnSigterm()
    {
        string source = Temp.Folder(), target = Temp.Folder();
        Temp.Write(source, "a.txt", "a");
        // The run is due six seconds from now, so the scheduled run starts shortly after the
        // service does.
        int pid = Start(Project(source, target, DateTime.Now.AddSeconds(6)));
        try
        {
            Ready();
            Until(() => Log().Any(m => m.StartsWith("Finished Backup")), 30);
            Assert.Equal("a", File.ReadAllText(target + "a.txt"));
            // 33 is the length of the prefix "Finished Backup. Next Execution: ". The date after
            // it must be more than six days on, the same weekday next week.
            string next = Log().Single(m => m.StartsWith("Finished Backup. Next Execution: ")).Substring(33);
            Assert.True(DateTime.Parse(next) > DateTime.Now.AddDays(6));
            // Four seconds later there must be no second run: the log holds just Starting,
            // Started, Run Backup and the finish entry.
            Thread.Sleep(4000);
            Assert.Equal(new[] { "Starting", "Started", "Run Backup" }, Log().Take(3));
            Assert.Equal(4, Log().Count);
        }
        finally
        {
            Terminate(pid);
        }
        // SIGTERM adds Stopping and Exiting as the fifth and sixth entries.
        Assert.Equal(new[] { "Stopping", "Exiting" }, Log().Skip(4));
    }

    [Fact]
    public void RemoteBackupNowReportsAndReloads()
    {
        string source = Temp.Folder(), source2 = Temp.Folder(), target = Temp.Folder(), target2 = Temp.Folder();
        Temp.Write(source, "a.txt", "a");
        Temp.Write(source, "b.txt", "b");
        Temp.Write(source2, "c.txt", "c");
        // The due time passed an hour ago, so the next scheduled run is nearly a week away and
        // only the remote DoBackup calls run.
        BackupProject project = Project(source, target, DateTime.Now.AddHours(-1));
        int pid = Start(project);
        try
        {
            Ready();
            List<BackupFinishedEventArgs> stops = new List<BackupFinishedEventArgs>();
            int starts = 0, files = 0;
            using (BackupEventSink sink = new BackupEventSink(server))
            {
                sink.OnStart += (s, e) => starts++;
                sink.OnFile += (s, e) => files++;
                sink.OnStop += (s, e) => stops.Add(e);

                // DoBackup returns before the run ends. The start event and IsProcessing true show
                // the run going, then the stop event and false show it done.
                server.DoBackup();
                Until(() => starts == 1, 10);
                Assert.True(server.IsProcessing);
                Until(() => stops.Count == 1, 20);
                Assert.False(server.IsProcessing);
                Assert.Equal(2, files);
                Assert.Equal(2, stops[0].Successful);

                project.AddTask(new BackupTask { SourceRoot = source2, TargetRoot = target2 });
                XML.Serialize(project, SettingsFolder);
                server.ReloadProject();
                server.DoBackup();
                // ReloadProject makes the service pick up the second task. stops reaches 3 only if
                // this run, now with two tasks, raises two stop events after the first run's one.
                Until(() => stops.Count == 3, 30);
                Assert.Equal("c", File.ReadAllText(target2 + "c.txt"));
            }
        }
        finally
        {
            Terminate(pid);
        }
    }

    [Fact]
    public void StopEndsTheRunAndPauseHoldsIt()
    {
        string source = Temp.Folder(), target = Temp.Folder();
        foreach (string name in new[] { "a", "b", "c", "d" }) Temp.Write(source, name + ".txt", name);
        int pid = Start(Project(source, target, DateTime.Now.AddHours(-1)));
        try
        {
            Ready();
            int files = 0, stops = 0;
            using (BackupEventSink sink = new BackupEventSink(server))
            {
                sink.OnFile += (s, e) => files++;
                sink.OnStop += (s, e) => stops++;

                server.DoBackup();
                // The run is stopped after its first file. Four seconds later no more file events
                // have come, one file is in the target, and the run has raised its stop event.
                Until(() => files == 1, 10);
                Thread.Sleep(500);
                server.Stop();
                Thread.Sleep(4000);
                Assert.Equal(1, files);
                Assert.Single(Directory.GetFiles(target));
                Assert.Equal(1, stops);
                Assert.False(server.IsProcessing);

                server.DoBackup();
                Until(() => files == 2, 10);
                Thread.Sleep(500);
                // The first Pause holds the run: for five seconds neither the file events nor the
                // target files grow.
                server.Pause();
                int copied = Directory.GetFiles(target).Length;
                Thread.Sleep(5000);
                Assert.Equal(2, files);
                Assert.Equal(copied, Directory.GetFiles(target).Length);
                // The second Pause lets the run go on to its end, when all four files are in the
                // target.
                server.Pause();
                Until(() => stops == 2, 20);
                Assert.Equal(4, Directory.GetFiles(target).Length);
            }
        }
        finally
        {
            Terminate(pid);
        }
    }
}
