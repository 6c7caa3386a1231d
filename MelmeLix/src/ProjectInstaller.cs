/*
 * Installer found by the install tools through RunInstaller(true). It registers the service as
 * MelmeLix under the LocalSystem account with automatic start. This name matches the ServiceName
 * set in MelmeLix.InitializeComponent.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace MelmeLix
{
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new ServiceProcessInstaller();
            serviceInstaller1 = new ServiceInstaller();

            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;

            serviceInstaller1.Description = "Servizio per la registrazione degli eventi Video dalle centrali Esempio Sistemi SpA";
            serviceInstaller1.DisplayName = "DRAMEVAN Video Verifica";
            serviceInstaller1.ServiceName = "MelmeLix";
            serviceInstaller1.StartType = ServiceStartMode.Automatic;

            Installers.AddRange(new System.Configuration.Install.Installer[] { serviceProcessInstaller1, serviceInstaller1 });
        }
    }
}
