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
            string srcPath1 = InstallationRootPath() + this.keyName;
            string srcPath2 = InstallationRootPath() + this.configName;
            string srcPath3 = InstallationRootPath() + this.connectionName;
            if (File.Exists(srcPath2))
            {
                string destPath = InstallationPath() + this.configName;
                ConfigManager.CopyData(srcPath2, destPath);
                File.Delete(srcPath2);
            }

            if (File.Exists(srcPath3))
            {
                string destPath = InstallationPath() + this.connectionName;
                File.Copy(srcPath3, destPath, true);
                File.Delete(srcPath3);
            }
            if (File.Exists(srcPath1))
            {
                string destPath = InstallationPath() + this.keyName;
                File.Copy(srcPath1, destPath, true);
                File.Delete(srcPath1);
            }
        }

        private void CopyConfigFilesFromAppToRoot()
        {
            string srcPath1 = InstallationRootPath() + this.keyName;
            string destPath1 = InstallationPath() + this.keyName;
            string srcPath2 = InstallationRootPath() + this.configName;
            string destPath2 = InstallationPath() + this.configName;
            string srcPath3 = InstallationRootPath() + this.connectionName;
            string destPath3 = InstallationPath() + this.connectionName;

            if (File.Exists(destPath2))
            {
                File.Copy(destPath2, srcPath2, true);
            }
            if (File.Exists(destPath3))
            {
                File.Copy(destPath3, srcPath3, true);
            }
            if (File.Exists(destPath1))
            {
                File.Copy(destPath1, srcPath1, true);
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
