/*
 * Backs up to a local FTP server (pyftpdlib) and a WebDAV server (nginx) and checks the files in
 * the server's root folder. Each server is started as a child process on a free loopback port and
 * killed afterwards. FullBackup runs one full, recursive task and returns the snapshot folder's
 * name relative to the target URL.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BackupLib;
using Xunit;

/// <summary>Backups to FTP and WebDAV servers from Debian's packages, started on 127.0.0.1.</summary>
public class TargetTests
{
    static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is read back and released for the server
        // to bind.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static Process Serve(string program, string args, int port)
    {
        ProcessStartInfo start = new ProcessStartInfo(program, args);
        start.UseShellExecute = false;
        start.RedirectStandardError = true;
        Process server = Process.Start(start);
        // The error stream is read and thrown away, so the server can't block on a full pipe.
        server.ErrorDataReceived += (s, e) => { };
        server.BeginErrorReadLine();
        // Connects every 200 ms until the server accepts, and fails after 50 tries, about ten
        // seconds.
        for (int i = 0; ; i++)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Close();
                return server;
            }
            catch (SocketException)
            {
                Assert.True(i < 50, program + " did not start");
                Thread.Sleep(200);
            }
        }
    }

    static Process Ftp(string root, int port)
    {
        // -w allows writes and -d serves root, so uploads land in the test's folder.
        return Serve("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p " + port + " -w -d " + root, port);
    }

    static Process Webdav(string root, int port)
    {
        // The pid file and body temp folder go to root's parent. master_process off and daemon off
        // keep nginx as the started process, which Kill ends. PUT, MKCOL and create_full_put_path
        // let uploads create files and folders.
        string conf = Temp.Write(Temp.Folder(), "nginx.conf",
            "user root; master_process off; pid " + root + "../nginx.pid; error_log stderr; events {} http { access_log off; client_body_temp_path " + root + "../body;"
            + " server { listen 127.0.0.1:" + port + "; root " + root + "; location / { dav_methods PUT MKCOL; create_full_put_path on; } } }");
        return Serve("/usr/sbin/nginx", "-c " + conf + " -g \"daemon off;\"", port);
    }

    static string FullBackup(string source, string url)
    {
        BackupProject project = new BackupProject();
        project.AddTask(new BackupTask { SourceRoot = source, TargetRoot = url, FullBackup = true, Recursive = true });
        Assert.Empty(project.DoBackup());
        // CurrentTargetRoot is the snapshot folder under the URL; cutting the URL off leaves its
        // name, which the caller joins to the server's root.
        return project.Tasks[0].CurrentTargetRoot.Substring(url.Length);
    }

    [Fact]
    public void FtpFullAndIncrementalBackups()
    {
        string source = Temp.Folder(), root = Temp.Folder();
        Temp.Write(source, "a.txt", "a");
        Temp.Write(source, "sub/b.txt", "b");
        int port = FreePort();
        string url = "ftp://127.0.0.1:" + port + "/backups/";
        using (Process server = Ftp(root, port))
        {
            try
            {
                string snapshot = root + "backups/" + FullBackup(source, url);
                Assert.Equal("a", File.ReadAllText(snapshot + "a.txt"));
                Assert.Equal("b", File.ReadAllText(snapshot + "sub/b.txt"));

                File.WriteAllText(source + "a.txt", "a2");
                BackupProject project = new BackupProject();
                // Without FullBackup the run copies only a.txt, rewritten after the full backup.
                // It writes the file straight under inc/, with no snapshot folder.
                project.AddTask(new BackupTask { SourceRoot = source, TargetRoot = url + "inc/", Recursive = true });
                Assert.Empty(project.DoBackup());
                Assert.Equal(new[] { root + "backups/inc/a.txt" }, Directory.GetFiles(root + "backups/inc/", "*", SearchOption.AllDirectories));
                Assert.Equal("a2", File.ReadAllText(root + "backups/inc/a.txt"));
            }
            finally
            {
                server.Kill();
            }
        }
    }

    [Fact]
    public void WebdavFullBackup()
    {
        // root is a subfolder, so the nginx files written to root + ../ stay in the test's temp
        // folder and out of the served tree.
        string source = Temp.Folder(), root = Temp.Folder() + "root/";
        Directory.CreateDirectory(root);
        Temp.Write(source, "a.txt", "a");
        Temp.Write(source, "sub/b.txt", "b");
        int port = FreePort();
        using (Process server = Webdav(root, port))
        {
            try
            {
                string snapshot = root + "backups/" + FullBackup(source, "http://127.0.0.1:" + port + "/backups/");
                Assert.Equal("a", File.ReadAllText(snapshot + "a.txt"));
                Assert.Equal("b", File.ReadAllText(snapshot + "sub/b.txt"));
            }
            finally
            {
                server.Kill();
            }
        }
    }
}
