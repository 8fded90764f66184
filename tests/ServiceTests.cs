/*
 * Exercises SyncDBService and ConfigManager apart from the broker flow. The tests cover start-up
 * stopping at the licence check, the main timer surviving a failing pass, and how both settings
 * files are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using SyncDB.core;
using Xunit;

namespace SyncDB.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartWithoutKeyStopsAtLicenceCheck()
        {
            Helpers.Config();
            Helpers.ClearLogs();
            File.Delete(Path.Combine(Helpers.Dir, "DBSYNC.key"));

            // With no key file the start throws. The log then shows that ConfigManager was made
            // and RabbitManager was not, so the check runs between the two.
            Assert.ThrowsAny<Exception>(() => new SyncDBService().OnDebug());

            var log = File.ReadAllText(Helpers.TodayLog());
            Assert.Contains("ConfigManager Singleton created", log);
            Assert.Contains("DBSYNC.key", log);
            Assert.DoesNotContain("RabbitManager Singleton created", log);
        }

        [Fact]
        public void MainTimerRunsAgainAfterAFailingPass()
        {
            // A minute past 59 makes TimeExec throw once the pass is over.
            var cm = Helpers.Config("", "DELTA_TIMER_IN_MIN=75");
            RabbitManager rbMQ = null;
            var timer = new System.Timers.Timer(3600000);
            var service = new SyncDBService();
            // Sets the private fields TimerMain uses by reflection, leaving rbMQ, the CSV manager
            // and the log puller null.
            foreach (var field in new Dictionary<string, object> { ["cm"] = cm, ["dbm"] = new DatabaseManager(cm), ["sDB"] = new core.SyncDB(ref cm, ref rbMQ, null, null), ["timerMain"] = timer })
                typeof(SyncDBService).GetField(field.Key, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, field.Value);

            typeof(SyncDBService).GetMethod("TimerMain", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { null, null });

            // An exception escaping TimerMain would come out of Invoke and fail the test, so the
            // pass's exception was caught, and the timer was enabled again.
            Assert.True(timer.Enabled);
            timer.Dispose();
        }

        [Fact]
        public void SettingsFilesAreParsed()
        {
            var cm = Helpers.Config(
                "# comment\n\nsrc = Server=a;Database=b\nother=x=y\nsrc=Server=dup\nlast=z\n",
                "UNKNOWN_KEY=1", "OPERATION_MODE = CSV ");

            // The override "OPERATION_MODE = CSV " is read trimmed and wins over the default line.
            // The unknown key is ignored, and a setting never written keeps ConfigManager's
            // built-in value.
            Assert.Equal("CSV", cm.OPERATION_MODE);
            Assert.Equal("SQLSERVER", cm.DB_SQL_ENGINE);
            Assert.Equal("PrileVan_SyncDBQueue", cm.MQ_SYNCDB_QUEUE_NAME);
            // A duplicate name stops reading; the names before it stay.
            Assert.Equal(2, cm.CONNECTIONS.Count);
            Assert.Equal("Server=a;Database=b", cm.CONNECTIONS["src"]);
            Assert.Equal("x=y", cm.CONNECTIONS["other"]);
        }
    }
}
