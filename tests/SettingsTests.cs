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
        File.WriteAllText(folder + "backup.xml", "<BackupProject><ScheduleDay>Funday</ScheduleDay>");

        BackupProject project = XML.Deserialize(folder);

        Assert.Empty(project.Tasks);
        Assert.Equal(System.DayOfWeek.Sunday, project.ScheduleDay);
    }

    [Fact]
    public void RelativePathTo()
    {
        char s = Path.DirectorySeparatorChar;
        Assert.Equal("sub" + s + "f.txt", PathUtil.RelativePathTo(s + "data" + s, s + "data" + s + "sub" + s + "f.txt"));
        Assert.Equal(".." + s + "other" + s + "f.txt", PathUtil.RelativePathTo(s + "data" + s + "src", s + "data" + s + "other" + s + "f.txt"));
    }
}
