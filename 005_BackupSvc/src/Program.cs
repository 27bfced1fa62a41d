using System.ServiceProcess;
using System.Threading;
using BackupLib.Remoting;

namespace BackupSvc
{
    internal static class Program
    {
        static void Main()
        {
            var service = new BackupSvc();
            service.StartSvc();

            // Main never hands the service to ServiceBase.Run; it starts the worker and then keeps
            // this process alive by sleeping.
            Thread.Sleep(int.MaxValue);
        }
    }
}
