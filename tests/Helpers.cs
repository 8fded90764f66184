using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SyncDB.core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyncDB.Tests
{
    /// <summary>
    /// Writes the settings files beside the test assembly, where ConfigManager reads them, and
    /// builds the service parts as SyncDBService.OnStart does.
    /// </summary>
    internal static class Helpers
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Logs = Path.Combine(Dir, "logs");

        public static ConfigManager Config(string connections = "", params string[] overrides)
        {
            var settings = new Dictionary<string, string>
            {
                ["DB_SQL_ENGINE"] = "SQLSERVER",
                ["DB_CONNECTION_STRING"] = "Server=SERVER_NAME;Database=YOUR_DB_NAME",
                ["OPERATION_MODE"] = "RabbitMQ",
                ["CSV_GENERATION_FOLDER"] = Path.Combine(Dir, "csv"),
                ["MQ_AUTH_TYPE"] = "LOCAL",
                ["MQ_USERNAME"] = "guest",
                ["MQ_PASSWORD"] = "guest",
                ["MQ_VIRTUALHOST"] = "/",
                ["MQ_HOSTNAME"] = "localhost",
                ["MQ_PORT"] = "5672",
                ["DELETE_OLDER_THAN_DAYS"] = "30",
                ["LOGGER_LEVEL"] = "DEBUG",
                ["DELTA_TIMER_IN_MIN"] = "5",
            };
            foreach (var o in overrides)
            {
                var kv = o.Split(new[] { '=' }, 2);
                settings[kv[0]] = kv[1];
            }
            // Windows always has a desktop, where ConfigManager reports a settings line it cannot
            // read; a reader it left open on such a line is let go before the file is rewritten.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Directory.CreateDirectory(Logs);
            Directory.CreateDirectory(Path.Combine(Dir, "tmp"));
            File.WriteAllLines(Path.Combine(Dir, "syncdb.config"), settings.Select(kv => kv.Key + "=" + kv.Value));
            File.WriteAllText(Path.Combine(Dir, "connectionstrings.config"), connections);
            return new ConfigManager();
        }

        public static string TodayLog()
        {
            return Path.Combine(Logs, "log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
        }

        public static void ClearLogs()
        {
            foreach (var f in Directory.GetFiles(Logs)) File.Delete(f);
        }
    }
}
