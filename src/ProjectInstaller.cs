/*
 * Installer that registers the service to run as LocalSystem and start automatically;
 * RunInstaller(true) lets installutil find it. Its service name matches the one EPBService sets,
 * and the two must stay equal for the installed entry to refer to this service.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace TcpIpManager
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components = null;

        private ServiceProcessInstaller TcpIpManagerProcessInstaller;
        private ServiceInstaller TcpIpManagerInstaller;

        public ProjectInstaller()
        {
			InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.TcpIpManagerProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.TcpIpManagerInstaller = new System.ServiceProcess.ServiceInstaller();

            this.TcpIpManagerProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.TcpIpManagerProcessInstaller.Username = null;
            this.TcpIpManagerProcessInstaller.Password = null;

            this.TcpIpManagerInstaller.DisplayName = "Dorveren TCP/IP Manager";
            this.TcpIpManagerInstaller.ServiceName = "DorverenTCPIPManager";
            this.TcpIpManagerInstaller.StartType = ServiceStartMode.Automatic;
            this.TcpIpManagerInstaller.Description = "Dorveren TCP/IP Manager";


            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.TcpIpManagerProcessInstaller,
            this.TcpIpManagerInstaller});

        }
        #endregion
    }
}
