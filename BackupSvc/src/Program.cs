/*
 * Starts the process as a Windows service that hosts one BackupSvc instance.
 */
using System.ServiceProcess;
using System.Threading;
using BackupLib.Remoting;

namespace BackupSvc
{
    internal static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new BackupSvc());
        }
    }
}
