using SyncDB.core;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.ServiceProcess;

namespace SyncDB
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller SyncDBProcessInstaller1;
        private ServiceInstaller SyncDBInstaller1;
        private readonly string connectionName = "\\connectionstrings.config";
        private readonly string configName = "\\syncdb.config";
        private readonly string keyName = "\\DBSYNC.key";
        private readonly string exeName = "SyncDB.exe";

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void SyncDBInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            CreateFolder("tmp");
            CreateFolder("logs");
            CopyConfigFilesFromRootToApp();
        }

        private void SyncDBInstaller1_AfterUninstall(object sender, InstallEventArgs e)
        {
            DeleteFilesUninstall();
        }

        private void SyncDBInstaller1_BeforeUninstall(object sender, InstallEventArgs e)
        {
            CopyConfigFilesFromAppToRoot();
        }

        private void CopyConfigFilesFromRootToApp()
        {
            string rootKeyPath = InstallationRootPath() + this.keyName;
            string rootConfigPath = InstallationRootPath() + this.configName;
            string rootConnectionPath = InstallationRootPath() + this.connectionName;
            if (File.Exists(rootConfigPath))
            {
                string destPath = InstallationPath() + this.configName;
                ConfigManager.CopyData(rootConfigPath, destPath);
                File.Delete(rootConfigPath);
            }

            if (File.Exists(rootConnectionPath))
            {
                string destPath = InstallationPath() + this.connectionName;
                File.Copy(rootConnectionPath, destPath, true);
                File.Delete(rootConnectionPath);
            }
            if (File.Exists(rootKeyPath))
            {
                string destPath = InstallationPath() + this.keyName;
                File.Copy(rootKeyPath, destPath, true);
                File.Delete(rootKeyPath);
            }
        }

        private void CopyConfigFilesFromAppToRoot()
        {
            string rootKeyPath = InstallationRootPath() + this.keyName;
            string appKeyPath = InstallationPath() + this.keyName;
            string rootConfigPath = InstallationRootPath() + this.configName;
            string appConfigPath = InstallationPath() + this.configName;
            string rootConnectionPath = InstallationRootPath() + this.connectionName;
            string appConnectionPath = InstallationPath() + this.connectionName;

            if (File.Exists(appConfigPath))
            {
                File.Copy(appConfigPath, rootConfigPath, true);
            }
            if (File.Exists(appConnectionPath))
            {
                File.Copy(appConnectionPath, rootConnectionPath, true);
            }
            if (File.Exists(appKeyPath))
            {
                File.Copy(appKeyPath, rootKeyPath, true);
            }
        }

        private void DeleteFilesUninstall()
        {
            DirectoryInfo directory = new DirectoryInfo(InstallationPath());
            foreach (FileInfo file in directory.EnumerateFiles())
            {
                if (file.Name != this.exeName) file.Delete();
            }
            foreach (DirectoryInfo subDirectory in directory.EnumerateDirectories())
            {
                subDirectory.Delete(true);
            }
        }

        private string InstallationPath()
        {
            string text = base.Context.Parameters["assemblyPath"];
            return text.Substring(0, text.LastIndexOf('\\'));
        }

        private string InstallationRootPath()
        {
            string text = this.InstallationPath();
            return text.Substring(0, text.LastIndexOf('\\'));
        }

        private void CreateFolder(string folderName)
        {
            var folderPath = InstallationPath() + "\\" + folderName;
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
        }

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
            this.SyncDBProcessInstaller1 = new ServiceProcessInstaller();
            this.SyncDBInstaller1 = new ServiceInstaller();
            this.SyncDBProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.SyncDBProcessInstaller1.Password = null;
            this.SyncDBProcessInstaller1.Username = null;
            this.SyncDBInstaller1.Description = "Database Integration Module for PrileVan";
            this.SyncDBInstaller1.DisplayName = "PrileVan Database Integration";
            this.SyncDBInstaller1.ServiceName = "PrileVan Database Integration";
            this.SyncDBInstaller1.AfterInstall += new InstallEventHandler(this.SyncDBInstaller1_AfterInstall);
            this.SyncDBInstaller1.AfterUninstall += new InstallEventHandler(this.SyncDBInstaller1_AfterUninstall);
            this.Installers.AddRange(new Installer[] {
                this.SyncDBProcessInstaller1,
                this.SyncDBInstaller1});
            this.BeforeUninstall += new InstallEventHandler(this.SyncDBInstaller1_BeforeUninstall);
        }
    }
}
