/*
 * Installs BackupSvc for the installer tools. The constructor builds a process installer that runs
 * the service under LocalSystem and a service installer that starts it automatically, then adds
 * both to Installers.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace BackupSvc
{
    /// <summary>
    /// Lets installer tools such as InstallUtil find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class BackupSvcInstaller : Installer
    {
        private ServiceInstaller serviceInstaller1;
        private ServiceProcessInstaller serviceProcessInstaller1;

        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        public BackupSvcInstaller()
        {
            InitializeComponent();
            ServiceInstaller serviceInstaller1 = new ServiceInstaller();
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();

            serviceInstaller1.DisplayName = "BackupSvc";
            // Matches the ServiceName set in BackupSvc's InitializeComponent, so the installed
            // entry refers to this service.
            serviceInstaller1.ServiceName = "BackupSvc";
            serviceInstaller1.StartType = ServiceStartMode.Automatic;

            // here you can add your service to run as user other than Local System

            processInstaller.Account = ServiceAccount.LocalSystem;
            processInstaller.Password = null;
            processInstaller.Username = null;

            // Every ServiceInstaller needs a ServiceProcessInstaller in the same collection to
            // supply the account it runs under.
            Installers.AddRange(new Installer[] { processInstaller, serviceInstaller1 });
        }
    }
}
