/*
 * Runs EInvoiceService under the Windows service control manager and provides the installer that
 * registers it. ProjectInstaller reads the service name from the ServiceName app setting, falling
 * back to EInvoice. It registers the service for delayed automatic start under the LocalService
 * account and starts it as soon as installation completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Reflection;
using System.Configuration.Install;
using System.ComponentModel;
using System.Configuration;

namespace EInvoice
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
             ServiceBase[] ServicesToRun;
             ServicesToRun = new ServiceBase[]
             {
                 new EInvoiceService()
             };
             // Run blocks until the service control manager stops the service.
             ServiceBase.Run(ServicesToRun);
           
            
        }
        
    }

    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller procesServiceInstaller = new ServiceProcessInstaller();
        private ServiceInstaller serviceInstaller;
        /// <summary>
        /// Only a starting value; the constructor replaces it with the result of GetServiceName.
        /// </summary>
        string lScName = "AdminPanel";
        private System.ComponentModel.IContainer components = null;
        public ProjectInstaller()
        {
            lScName = GetServiceName();

            // Instantiate installers for process and services.
            serviceInstaller = new ServiceInstaller();

            // Delayed automatic start launches the service at boot shortly after the other
            // automatic services.
            serviceInstaller.DelayedAutoStart = true;

            // Display name of service.
            serviceInstaller.DisplayName = lScName;

            // ServiceName must equal those on ServiceBase derived classes.
            serviceInstaller.ServiceName = lScName;

            // Description of Service
            serviceInstaller.Description = "Upload and download data from Server to Client Machine.";

            // Set the StartType of the service to be Automatic.
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            // Added Local Service
            procesServiceInstaller.Account = ServiceAccount.LocalService;

            // Adding both process and service installers to the  
            // installation.
            procesServiceInstaller.Parent = this;
            Installers.Add(serviceInstaller);
            Installers.Add(procesServiceInstaller);
        }
        /// <summary>
        /// Starts the service right after it is registered, using the same name the installer used,
        /// so no manual start or reboot is needed.
        /// </summary>
        protected override void OnAfterInstall(System.Collections.IDictionary savedState)
        {
            base.OnAfterInstall(savedState);
            using (ServiceController sc = new ServiceController(serviceInstaller.ServiceName))
            {
                sc.Start();
            }
        }

        /// <summary>
        /// Reads ServiceName from the appSettings of this assembly's own .config file. A missing
        /// key makes the indexer return null, and the resulting exception lands in the catch, which
        /// returns EInvoice.
        /// </summary>
        public string GetServiceName()
        {
            // Get service name from app.config.
            string serviceName = string.Empty;
            try
            {
                //Get Assembly details.
                Assembly assemblyLoc = Assembly.GetAssembly(typeof(ProjectInstaller));
                string fileLoc = assemblyLoc.Location;

                //Get configuration details.
                Configuration MyConfig = ConfigurationManager.OpenExeConfiguration(fileLoc);
                serviceName = MyConfig.AppSettings.Settings["ServiceName"].Value.ToString();

                return serviceName;
            }
            catch(Exception)
                {
                return "EInvoice";
                    }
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
        }
    }
}
