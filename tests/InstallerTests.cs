/*
 * Runs ProjectInstaller through install and uninstall on a temp folder laid out like an upgrade:
 * the root holds the old settings and key, and app holds the new SyncDB.exe and settings layout.
 * Installing must create tmp and logs, carry the old values into the new layout and move the old
 * files into app. Uninstalling must move the files back to the root and leave app with only the
 * executable.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace SyncDB.Tests
{
    public class InstallerTests
    {
        /// <summary>
        /// Raises an installer's event as Windows' installutil does, through its protected On* method.
        /// </summary>
        private static void Raise(Installer installer, string method)
        {
            // GetMethod on the base Installer type finds the protected On* method, which is called
            // with an empty Hashtable as the saved state. A misspelt name makes GetMethod return
            // null, so the call fails with a NullReferenceException.
            typeof(Installer).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(installer, new object[] { new Hashtable() });
        }

        [Fact]
        public void InstallCarriesSettingsAndUninstallCleansUp()
        {
            var root = Path.Combine(Path.GetTempPath(), "syncdb-install-" + Guid.NewGuid());
            var app = Path.Combine(root, "app");
            Directory.CreateDirectory(app);
            File.WriteAllText(Path.Combine(app, "SyncDB.exe"), "exe");
            File.WriteAllText(Path.Combine(app, "syncdb.config"), "#new layout\nOPERATION_MODE=RabbitMQ\nNEW_KEY=1\nLOGGER_LEVEL=INFO\n");
            File.WriteAllText(Path.Combine(root, "syncdb.config"), "OPERATION_MODE=CSV\nOLD_ONLY=2\n");
            File.WriteAllText(Path.Combine(root, "connectionstrings.config"), "src=Server=a");
            File.WriteAllText(Path.Combine(root, "DBSYNC.key"), "key");

            var installer = new ProjectInstaller();
            installer.Context = new InstallContext();
            installer.Context.Parameters["assemblyPath"] = root + "\\app\\SyncDB.exe";
            var service = installer.Installers.OfType<System.ServiceProcess.ServiceInstaller>().Single();

            Raise(service, "OnAfterInstall");
            Assert.True(Directory.Exists(Path.Combine(app, "tmp")));
            Assert.True(Directory.Exists(Path.Combine(app, "logs")));
            // The new layout keeps its comment line and NEW_KEY. OPERATION_MODE takes the old CSV,
            // written with spaces around '='. OLD_ONLY is not in the new layout and is dropped.
            Assert.Equal(new[] { "#new layout", "OPERATION_MODE = CSV", "NEW_KEY=1", "LOGGER_LEVEL=INFO" },
                File.ReadAllLines(Path.Combine(app, "syncdb.config")));
            Assert.Equal("src=Server=a", File.ReadAllText(Path.Combine(app, "connectionstrings.config")));
            Assert.Equal("key", File.ReadAllText(Path.Combine(app, "DBSYNC.key")));
            // Only app is left in the root, so the old files were moved rather than copied.
            Assert.Equal(new[] { "app" }, Directory.GetFileSystemEntries(root).Select(Path.GetFileName));

            // Raised on the ProjectInstaller itself, unlike the two ServiceInstaller events, and
            // it puts the three files back in the root.
            Raise(installer, "OnBeforeUninstall");
            Assert.Equal(new[] { "DBSYNC.key", "connectionstrings.config", "syncdb.config" },
                Directory.GetFiles(root).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));

            Raise(service, "OnAfterUninstall");
            Assert.Equal(new[] { "SyncDB.exe" }, Directory.GetFileSystemEntries(app).Select(Path.GetFileName));
        }
    }
}
