/*
 * Checks the XML settings store and PathUtil. An unreadable settings file yields a fresh project,
 * a project with a task survives Serialize and Deserialize in a given folder, and RelativePathTo
 * builds relative paths.
 */
using System.IO;
using BackupLib;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void BrokenFileGivesNewProject()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(folder);
        // The text is cut off and holds an unknown weekday. Deserialize still returns a project,
        // with no tasks and ScheduleDay Sunday, DayOfWeek's zero value.
        File.WriteAllText(folder + "backup.xml", "<BackupProject><ScheduleDay>Funday</ScheduleDay>");

        BackupProject project = XML.Deserialize(folder);

        Assert.Empty(project.Tasks);
        Assert.Equal(System.DayOfWeek.Sunday, project.ScheduleDay);
    }

    [Fact]
    public void ProjectRoundTrip()
    {
        string folder = Temp.Folder();
        BackupProject project = new BackupProject { ScheduleDay = System.DayOfWeek.Tuesday, ScheduleTime = new System.TimeSpan(2, 30, 0), Retry = 2 };
        BackupTask task = new BackupTask { SourceRoot = "/data/", TargetRoot = "ftp://host/backups/", FullBackup = true, ExcludeHidden = true, MaxSize = 1000, MinChanged = new System.DateTime(2024, 1, 2) };
        task.Excludes.Add("tmp");
        task.Includes.Add(".doc");
        project.AddTask(task);

        XML.Serialize(project, folder);
        BackupProject read = XML.Deserialize(folder);

        Assert.Equal(System.DayOfWeek.Tuesday, read.ScheduleDay);
        Assert.Equal(new System.TimeSpan(2, 30, 0), read.ScheduleTime);
        Assert.Equal(2, read.Retry);
        BackupTask readTask = Assert.Single(read.Tasks);
        Assert.Equal("/data/", readTask.SourceRoot);
        Assert.Equal("ftp://host/backups/", readTask.TargetRoot);
        Assert.True(readTask.FullBackup);
        Assert.True(readTask.ExcludeHidden);
        Assert.Equal(1000, readTask.MaxSize);
        // MinSize was never set and comes back null rather than 0.
        Assert.Null(readTask.MinSize);
        Assert.Equal(new System.DateTime(2024, 1, 2), readTask.MinChanged);
        Assert.Equal(new[] { "tmp" }, readTask.Excludes);
        Assert.Equal(new[] { ".doc" }, readTask.Includes);
    }

    [Fact]
    public void RelativePathTo()
    {
        char s = Path.DirectorySeparatorChar;
        // With base /data/ the result is sub/f.txt. With base /data/src, which has no trailing
        // separator, src is still taken as a folder, so reaching /data/other takes one .. step.
        Assert.Equal("sub" + s + "f.txt", PathUtil.RelativePathTo(s + "data" + s, s + "data" + s + "sub" + s + "f.txt"));
        Assert.Equal(".." + s + "other" + s + "f.txt", PathUtil.RelativePathTo(s + "data" + s + "src", s + "data" + s + "other" + s + "f.txt"));
    }
}
