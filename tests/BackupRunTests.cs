/*
 * Runs BackupTask and BackupProject backups between temporary folders and checks three things:
 * what lands in the target, what DoBackup returns, and the start, file and stop events. DoBackup
 * returns the source paths that still failed, and is empty when all went well. A copy is made to
 * fail by putting a folder where its target file must go. Temp.Folder gives a path ending in a
 * separator, and Temp.Write returns the written file's path; the string joins and calls here rely
 * on both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BackupLib;
using Xunit;

public class BackupRunTests
{
    [Fact]
    public void FullBackupMakesSnapshotsAndHardLinksUnchangedFiles()
    {
        string source = Temp.Folder(), target = Temp.Folder();
        Temp.Write(source, "a.txt", "a1");
        Temp.Write(source, "sub/b.txt", "b1");
        Directory.CreateDirectory(source + "empty");
        BackupTask task = new BackupTask { SourceRoot = source, TargetRoot = target, FullBackup = true, Recursive = true };

        // The snapshot folder is named from ExecutionStart to the minute, so 14:05 on 2024-03-01
        // gives 2024-03-01_14-05; the second run is set a minute later and gets its own folder,
        // 2024-03-01_14-06.
        task.ExecutionStart = new DateTime(2024, 3, 1, 14, 5, 0);
        Assert.Empty(task.DoBackup());
        string first = target + "2024-03-01_14-05/";
        Assert.Equal("a1", File.ReadAllText(first + "a.txt"));
        Assert.Equal("b1", File.ReadAllText(first + "sub/b.txt"));

        // a.txt changes between runs, so the second snapshot holds a2 while the first keeps a1;
        // b.txt is unchanged and is checked below to be shared between both.
        File.WriteAllText(source + "a.txt", "a2");
        task.ExecutionStart = new DateTime(2024, 3, 1, 14, 6, 0);
        Assert.Empty(task.DoBackup());
        string second = target + "2024-03-01_14-06/";
        Assert.Equal("a2", File.ReadAllText(second + "a.txt"));
        Assert.Equal("a1", File.ReadAllText(first + "a.txt"));
        // a hard link: a write to the second snapshot's file shows in the first one
        File.AppendAllText(second + "sub/b.txt", "+");
        Assert.Equal("b1+", File.ReadAllText(first + "sub/b.txt"));
    }

    [Fact]
    public void IncrementalRunsCopyArchivedFilesAndReportOnlyThemselves()
    {
        string source = Temp.Folder(), target = Temp.Folder();
        Temp.Write(source, "a.txt", "a1");
        Temp.Write(source, "b.txt", "b1");
        Temp.Write(source, "c.txt", "c1");
        // A folder where target b.txt must go makes that one copy fail.
        Directory.CreateDirectory(target + "b.txt");
        BackupProject project = new BackupProject();
        project.AddTask(new BackupTask { SourceRoot = source, TargetRoot = target });
        List<BackupFinishedEventArgs> stops = new List<BackupFinishedEventArgs>();
        int starts = 0, files = 0;
        project.OnStart += (s, e) => starts++;
        project.OnFile += (s, e) => files++;
        project.OnStop += (s, e) => stops.Add(e);
        // Pause only acts on a running backup: before the first run and between runs it does nothing.
        project.Pause();

        Assert.Equal(new[] { source + "b.txt" }, project.DoBackup());
        Assert.Equal(2, stops[0].Successful);
        Assert.Equal(1, stops[0].Failed);
        // A copied file loses its archive flag and a failed one keeps it, so only b.txt stays due
        // after the first run.
        Assert.False(APIWrapper.GetFile(source + "a.txt").Archive);
        Assert.True(APIWrapper.GetFile(source + "b.txt").Archive);

        project.Pause();
        // In the second round the blocking folder is gone, c.txt is rewritten and target a.txt is
        // overwritten. a.txt, no longer flagged, counts as ignored and its target keeps "kept".
        // b.txt and c.txt are copied.
        Directory.Delete(target + "b.txt");
        File.WriteAllText(source + "c.txt", "c2");
        File.WriteAllText(target + "a.txt", "kept");
        Assert.Empty(project.DoBackup());
        Assert.Equal("b1", File.ReadAllText(target + "b.txt"));
        Assert.Equal("c2", File.ReadAllText(target + "c.txt"));
        Assert.Equal("kept", File.ReadAllText(target + "a.txt"));
        Assert.Equal(2, stops[1].Successful);
        Assert.Equal(1, stops[1].Ignored);
        Assert.Equal(0, stops[1].Failed);
        // OnFile fires for each file of a run, the ignored one included: 3 files times 2 runs
        // gives 6, with one start and one stop per run.
        Assert.Equal(2, starts);
        Assert.Equal(2, stops.Count);
        Assert.Equal(6, files);
    }

    [Fact]
    public void RetryWaitsAndReturnsWhatStillFails()
    {
        string source = Temp.Folder(), target = Temp.Folder();
        Temp.Write(source, "a.txt", "a");
        Temp.Write(source, "b.txt", "b");
        Directory.CreateDirectory(target + "b.txt");
        // Retry = 1 gives the failing b.txt one more round after TimeBetweenRetry of 3 seconds;
        // the folder still blocks it, so it is returned.
        BackupProject project = new BackupProject { Retry = 1, TimeBetweenRetry = 3 };
        project.AddTask(new BackupTask { SourceRoot = source, TargetRoot = target });
        DateTime start = DateTime.Now;

        Assert.Equal(new[] { source + "b.txt" }, project.DoBackup());

        // two files and the retried one at two seconds each, and three seconds between the rounds
        Assert.True(DateTime.Now - start >= TimeSpan.FromSeconds(8.5));
        Assert.Equal("a", File.ReadAllText(target + "a.txt"));
    }

    [Fact]
    public void FiltersKeepOnlyMatchingFiles()
    {
        string source = Temp.Folder(), target = Temp.Folder();
        Temp.Write(source, "keep.txt", "k");
        Temp.Write(source, "skip.txt", "s");
        Temp.Write(source, "other.dat", "o");
        APIWrapper.SetFileAttributes(Temp.Write(source, "hidden.txt", "h"), FileAttributes.Hidden);
        APIWrapper.SetFileAttributes(Temp.Write(source, "system.txt", "s"), FileAttributes.System);
        Temp.Write(source, "big.txt", new string('x', 100));
        File.SetLastWriteTime(Temp.Write(source, "old.txt", "o"), new DateTime(2000, 1, 1));
        // Of the seven source files each but keep.txt breaks one rule: hidden, system, the exclude
        // skip, no .txt include, 100 characters over MaxSize 10, or a last write before
        // MinChanged.
        BackupTask task = new BackupTask { SourceRoot = source, TargetRoot = target, ExcludeHidden = true, ExcludeSystem = true, MaxSize = 10, MinChanged = new DateTime(2020, 1, 1) };
        task.Excludes.Add("skip");
        task.Includes.Add(".txt");
        BackupProject project = new BackupProject();
        project.AddTask(task);

        Assert.Empty(project.DoBackup());

        Assert.Equal(new[] { target + "keep.txt" }, Directory.GetFiles(target));
    }

    [Fact]
    public void ProjectQueries()
    {
        string source = Temp.Folder(), other = Temp.Folder();
        // MatchesPath tells paths under the task's SourceRoot from those elsewhere, and
        // MatchesCriteria applies the task's filters to an existing file; both work here without a
        // TargetRoot.
        BackupTask task = new BackupTask { SourceRoot = source, MaxSize = 10, MinChanged = new DateTime(2020, 1, 1) };
        task.Excludes.Add("skip");
        BackupProject project = new BackupProject();
        project.AddTask(task);

        Assert.True(project.MatchesPath(source + "a.txt"));
        Assert.False(project.MatchesPath(other + "a.txt"));
        Assert.True(project.MatchesCriteria(Temp.Write(source, "a.txt", "a")));
        Assert.False(project.MatchesCriteria(Temp.Write(source, "skip.txt", "s")));
        Assert.False(project.MatchesCriteria(Temp.Write(source, "big.txt", new string('x', 100))));
        string old = Temp.Write(source, "old.txt", "o");
        // The write time is set after Temp.Write, since writing the file leaves it at now.
        File.SetLastWriteTime(old, new DateTime(2000, 1, 1));
        Assert.False(project.MatchesCriteria(old));
    }

    [Fact]
    public void CopyAdsRunCopiesEveryFile()
    {
        string source = Temp.Folder(), target = Temp.Folder();
        Temp.Write(source, "a.txt", "a");
        BackupProject project = new BackupProject();
        // With CopyADS on, a.txt still arrives as the target's only file.
        project.AddTask(new BackupTask { SourceRoot = source, TargetRoot = target, CopyADS = true });

        Assert.Empty(project.DoBackup());

        Assert.Equal(new[] { target + "a.txt" }, Directory.GetFiles(target));
    }
}
