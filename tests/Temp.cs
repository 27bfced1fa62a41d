using System.IO;

static class Temp
{
    /// <summary>A new empty folder under the temp folder, with a trailing separator.</summary>
    public static string Folder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "backuptests", Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string Write(string folder, string name, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(folder + name));
        File.WriteAllText(folder + name, text);
        return folder + name;
    }
}
