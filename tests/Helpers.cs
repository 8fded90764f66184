/*
 * Prepares each test's environment in the test assembly's folder. Config writes syncdb.config and
 * connectionstrings.config there and only then builds a ConfigManager, so the other helpers start
 * from a Config call. Parts wires the service components from that ConfigManager, and Hub works
 * the other end of the local RabbitMQ broker. Every test rewrites the same files and shares the
 * same queues and log folder, which is why test parallelization is turned off for the whole
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RabbitMQ.Client;
using SyncDB.core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyncDB.Tests
{
    /// <summary>
    /// Writes the settings files beside the test assembly, where ConfigManager reads them.
    /// </summary>
    internal static class Helpers
    {
        /// <summary>
        /// Shared by every test: the settings files and the logs and tmp folders all live here.
        /// </summary>
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Logs = Path.Combine(Dir, "logs");

        public static ConfigManager Config(string connections = "", params string[] overrides)
        {
            var settings = new Dictionary<string, string>
            {
                ["DB_SQL_ENGINE"] = "SQLSERVER",
                ["OPERATION_MODE"] = "RabbitMQ",
                ["MQ_AUTH_TYPE"] = "LOCAL",
                ["MQ_USERNAME"] = "guest",
                ["MQ_PASSWORD"] = "guest",
                ["MQ_VIRTUALHOST"] = "/",
                ["MQ_HOSTNAME"] = "localhost",
                ["MQ_PORT"] = "5672",
                ["DELETE_OLDER_THAN_DAYS"] = "30",
                ["LOGGER_LEVEL"] = "DEBUG",
            };
            foreach (var o in overrides)
            {
                // Splits at the first '=' only, so a value may hold more:
                // "DB_CONNECTION_STRING=Server=x;" gives the key DB_CONNECTION_STRING and the
                // value "Server=x;". A later pair with the same key replaces the default or an
                // earlier pair, and a pair with no '=' throws at kv[1].
                var kv = o.Split(new[] { '=' }, 2);
                settings[kv[0]] = kv[1];
            }
            // Windows always has a desktop, where ConfigManager reports a settings line it cannot
            // read.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            Directory.CreateDirectory(Logs);
            Directory.CreateDirectory(Path.Combine(Dir, "tmp"));
            // Each setting becomes one KEY=VALUE line, and any spaces inside an override's key or
            // value are written as given.
            File.WriteAllLines(Path.Combine(Dir, "syncdb.config"), settings.Select(kv => kv.Key + "=" + kv.Value));
            File.WriteAllText(Path.Combine(Dir, "connectionstrings.config"), connections);
            return new ConfigManager();
        }

        public static string TodayLog()
        {
            return Path.Combine(Logs, "log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
        }

        /// <summary>
        /// Empties the logs folder so that a test's log checks see only what that test wrote. The
        /// folder must already exist, and a Config call creates it.
        /// </summary>
        public static void ClearLogs()
        {
            foreach (var f in Directory.GetFiles(Logs)) File.Delete(f);
        }
    }

    /// <summary>
    /// The service parts, built in the order SyncDBService.OnStart builds them, past its licence
    /// check.
    /// </summary>
    internal class Parts : IDisposable
    {
        public ConfigManager cm;
        public RabbitManager rbMQ;
        public DatabaseManager dbm;
        public CSVManager csvm;
        public LogPuller lp;
        public core.SyncDB sDB;

        public Parts(ConfigManager cm)
        {
            this.cm = cm;
            rbMQ = new RabbitManager(cm);
            dbm = new DatabaseManager(cm);
            csvm = new CSVManager(cm);
            lp = new LogPuller(cm, rbMQ);
            // The manager and the puller are built first because SyncDB takes them. cm and rbMQ
            // are passed by ref.
            sDB = new core.SyncDB(ref cm, ref rbMQ, csvm, lp);
        }

        public void Dispose()
        {
            rbMQ.CloseRabbitConnection();
        }
    }

    /// <summary>
    /// A client of the local broker standing for the hub.
    /// </summary>
    internal class Hub : IDisposable
    {
        private readonly IConnection connection;
        private readonly IModel channel;
        private readonly ConfigManager cm;

        public Hub(ConfigManager cm)
        {
            this.cm = cm;
            connection = new ConnectionFactory { HostName = "localhost" }.CreateConnection();
            channel = connection.CreateModel();
            // Purging drops messages left by earlier tests, so Receive sees only replies to this
            // test. Create the Hub before sending anything.
            channel.QueuePurge(cm.MQ_INTEGRATION_QUEUE_NAME);
            channel.QueuePurge(cm.MQ_LOGPULLER_QUEUE_NAME);
        }

        public void SendToSyncDB(string message)
        {
            channel.BasicPublish(cm.MQ_EXCHANGE_NAME, cm.MQ_SYNCDB_ROUTING_KEY, null, Encoding.UTF8.GetBytes(message));
        }

        /// <summary>
        /// The next message on the queue, or null when none comes within the wait.
        /// </summary>
        public string Receive(string queue, int waitMs = 10000)
        {
            // Polls every 100 ms, and autoAck takes each message off the queue as it is fetched.
            // The default 10000 ms allows 100 tries and a 500 ms wait allows 5.
            for (var waited = 0; waited < waitMs; waited += 100)
            {
                var result = channel.BasicGet(queue, true);
                if (result != null) return Encoding.UTF8.GetString(result.Body.ToArray());
                System.Threading.Thread.Sleep(100);
            }
            return null;
        }

        public void Dispose()
        {
            connection.Close();
        }
    }
}
