/*
 * Starts BackupCli.exe under mono with its arguments and checks the /c copy command. It copies a
 * file to a new path, leaves an existing target as it was, and prints an error when an argument is
 * missing.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class CliTests
{
    static string Run(params string[] args)
    {
        // Each argument is wrapped in quotes, so a path with spaces stays one argument.
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackupCli.exe") + "\" \"" + string.Join("\" \"", args) + "\"");
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        using (Process process = Process.Start(start))
        {
            // Standard output is read to its end before WaitForExit, so a full pipe can't hold up
            // the child while the test waits on it.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }

    [Fact]
    public void CopiesOneFileAndRefusesAnExistingTarget()
    {
        string folder = Temp.Folder();
        Temp.Write(folder, "source.txt", "new");

        Run("/c", folder + "source.txt", folder + "target.txt");
        Assert.Equal("new", File.ReadAllText(folder + "target.txt"));

        Temp.Write(folder, "existing.txt", "old");
        Run("/c", folder + "source.txt", folder + "existing.txt");
        Assert.Equal("old", File.ReadAllText(folder + "existing.txt"));

        Assert.Equal("Falsche Paramterzahl", Run("/c", folder + "source.txt").Trim());
    }
}
