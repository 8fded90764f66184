/*
 * Runs as a Windows service that, on start, builds one shared ConfigManager and hands it to the
 * licence check, message-queue, database, CSV and log-puller objects and to the core sync object.
 * Four System.Timers timers then drive the work: a sync pass at a configured minute past the hour,
 * a daily log cleanup, a three-hour configuration reload and a periodic licence re-check. Each
 * handler stops its own timer while it runs and restarts it at the end, so that timer does not
 * fire again while its handler is still busy. OnStop closes the queue connection and halts all
 * four timers.
 */
using SyncDB.core;
using System;
using System.ServiceProcess;
using System.Timers;

namespace SyncDB
{
    public class SyncDBService : ServiceBase
    {
        /// <summary>
        /// Shared by every collaborator created in OnStart; TimerManagerElapsed updates its fields
        /// in place instead of replacing the object, which is how reloaded settings reach those
        /// collaborators.
        /// </summary>
        private ConfigManager cm;
        private DatabaseManager dbm;
        private Timer timerMain;
        private Timer timerLogs;
        private Timer timerConfigManager;
        private Timer timerLicensing;
        private SyncDB.licensing.Licensing lc;
        private RabbitManager rbMQ;
        private core.SyncDB sDB;
        private CSVManager csvm;
        private LogPuller lp;
        private System.ComponentModel.IContainer components;

        public SyncDBService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs the same startup the service control manager would, so the service can be started
        /// from a debugger or console; OnStart does not read its arguments, so null is harmless.
        /// </summary>
        public void OnDebug()
        {
            OnStart(null);
        }

        private void TimerMain(object sender, ElapsedEventArgs a)
        {
            cm.logger.log("INFO", "TimerDatabaseElapsed:start", 0);
            timerMain.Stop();
            // The catch makes sure the timer is restarted even when the pass or TimeExec fails;
            // the interval then stays as it was.
            try
            {
                sDB.GetElementsToSync(dbm);
                // Recomputed after every pass, so the next tick lands on the configured minute of
                // the following hour however long the pass took, instead of drifting by the pass
                // duration.
                timerMain.Interval = TimeExec();
            }
            catch (Exception ex)
            {
                cm.logger.log("ERROR", "When main timer elapsed: " + ex.Message + " | " + ex.StackTrace, 0);
            }
            timerMain.Start();
        }

        private void TimerManagerElapsed(object sender, ElapsedEventArgs a)
        {
            cm.logger.log("INFO", "TimerManagerElapsed:start", 0);
            timerConfigManager.Stop();
            // Runs every 180 minutes: a fresh ConfigManager rereads both files and its fields are
            // copied onto cm; the logger and LICENSED are not among the copied fields, so the
            // existing logger and the last licence result stay in place.
            ConfigManager cm1 = new ConfigManager();
            cm.DB_SQL_ENGINE = cm1.DB_SQL_ENGINE;
            cm.DB_CONNECTION_STRING = cm1.DB_CONNECTION_STRING;
            cm.OPERATION_MODE = cm1.OPERATION_MODE;
            cm.CSV_GENERATION_FOLDER = cm1.CSV_GENERATION_FOLDER;
            cm.MQ_AUTH_TYPE = cm1.MQ_AUTH_TYPE;
            cm.MQ_USERNAME = cm1.MQ_USERNAME;
            cm.MQ_PASSWORD = cm1.MQ_PASSWORD;
            cm.MQ_VIRTUALHOST = cm1.MQ_VIRTUALHOST;
            cm.MQ_HOSTNAME = cm1.MQ_HOSTNAME;
            cm.MQ_PORT = cm1.MQ_PORT;
            cm.MQ_EXCHANGE_NAME = cm1.MQ_EXCHANGE_NAME;
            cm.MQ_INTEGRATION_QUEUE_NAME = cm1.MQ_INTEGRATION_QUEUE_NAME;
            cm.MQ_SYNCDB_QUEUE_NAME = cm1.MQ_SYNCDB_QUEUE_NAME;
            cm.MQ_LOGPULLER_QUEUE_NAME = cm1.MQ_LOGPULLER_QUEUE_NAME;
            cm.MQ_INTEGRATION_ROUTING_KEY = cm1.MQ_INTEGRATION_ROUTING_KEY;
            cm.MQ_SYNCDB_ROUTING_KEY = cm1.MQ_SYNCDB_ROUTING_KEY;
            cm.MQ_LOGPULLER_ROUTING_KEY = cm1.MQ_LOGPULLER_ROUTING_KEY;
            cm.DELETE_OLDER_THAN_DAYS = cm1.DELETE_OLDER_THAN_DAYS;
            cm.LOGGER_LEVEL = cm1.LOGGER_LEVEL;
            cm.LICENSE = cm1.LICENSE;
            cm.DELTA_TIMER_IN_MIN = cm1.DELTA_TIMER_IN_MIN;
            // The whole dictionary reference is replaced, not merged, so connection entries
            // removed from the file disappear here too.
            cm.CONNECTIONS = cm1.CONNECTIONS;
            timerConfigManager.Start();
        }

        private void TimerLogElapsed(object sender, ElapsedEventArgs e)
        {
            cm.logger.log("INFO", "Timer Log Elapsed", 0);
            timerLogs.Stop();
            try
            {
                // Runs once every 24 hours; a failure is logged and the timer is still restarted
                // below.
                cm.logger.deleteOlder();
            }
            catch (Exception ex)
            {
                cm.logger.log("ERROR", "When log timer elapsed: " + ex.Message + " | " + ex.StackTrace, 0);
            }
            timerLogs.Start();
        }

        private void TimerLicensingElapsed(object sender, ElapsedEventArgs a)
        {
            cm.logger.log("INFO", "TimerLicensingElapsed:start", 0);
            timerLicensing.Stop();
            // Writes its result to cm.LICENSED in place; this handler does not touch the sync
            // timer or the other timers.
            lc.ValidateLicense();
            timerLicensing.Start();
        }

        protected override void OnStart(string[] args)
        {
            // Order matters: cm must exist first because every collaborator takes it, and rbMQ
            // must exist before lp and sDB, which both receive it.
            cm = new ConfigManager();
            cm.logger.log("INFO", "OnStart Service loading the configuration", 0);
            cm.logger.log("INFO", "ConfigManager Singleton created", 0);

            lc = new SyncDB.licensing.Licensing(ref cm);
            // Checked once before anything else is built; the outcome is only stored in
            // cm.LICENSED, and startup continues either way.
            lc.ValidateLicense();
            cm.logger.log("INFO", "Licensing Singleton created", 0);

            rbMQ = new RabbitManager(cm);
            cm.logger.log("INFO", "RabbitManager Singleton created", 0);
            dbm = new DatabaseManager(cm);
            cm.logger.log("INFO", "DatabaseManager Singleton created", 0);
            csvm = new CSVManager(cm);
            cm.logger.log("INFO", "CSVManager Singleton created", 0);
            lp = new LogPuller(cm, rbMQ);
            cm.logger.log("INFO", "logPuller Singleton created", 0);
            sDB = new core.SyncDB(ref cm, ref rbMQ, csvm, lp);
            cm.logger.log("INFO", "SyncDB Singleton created", 0);

            // Intervals: 24 hours for log cleanup, 180 minutes for the config reload and 397
            // minutes for the licence re-check; each repeats because a Timer's AutoReset defaults
            // to true.
            timerLogs = new Timer(TimeSpan.FromHours(24).TotalMilliseconds);
            timerLogs.Elapsed += new ElapsedEventHandler(TimerLogElapsed);
            timerLogs.Start();

            timerConfigManager = new Timer(TimeSpan.FromMinutes(180).TotalMilliseconds);
            timerConfigManager.Elapsed += new ElapsedEventHandler(TimerManagerElapsed);
            timerConfigManager.Start();
            timerLicensing = new Timer(TimeSpan.FromMinutes(397).TotalMilliseconds);
            timerLicensing.Elapsed += new ElapsedEventHandler(TimerLicensingElapsed);
            timerLicensing.Start();

            timerMain = new Timer();
            // The first sync is not immediate; it waits until the configured minute of the next
            // hour.
            timerMain.Interval = TimeExec();
            timerMain.Elapsed += new ElapsedEventHandler(TimerMain);
            timerMain.Start();

            // Called after all timers are running; the branch below only logs the licence outcome
            // and does not stop the service.
            sDB.ReaderSyncConfiguration();
            if (cm.LICENSED)
            {
                cm.logger.log("INFO", "Set new timer. Wait to Sync", 0);
            }
            else
            {
                cm.logger.log("ERROR", "Your ONLINE_KEY is not valid. Please get a valid ONLINE_KEY at https://licensing.vendor.example", 0);
            }
        }

        /// <summary>
        /// Returns the milliseconds from now until HH:MM:10 one hour ahead, where HH is the current
        /// hour and MM is DELTA_TIMER_IN_MIN. Example: at exactly 14:20:00 with MM = 5, the target
        /// is 15:05:10 and the result is 2,710,000 ms (45 min 10 s); with MM = 30 the target is
        /// 15:30:10, 70 min 10 s away, so the wait can exceed an hour.
        /// </summary>
        private double TimeExec()
        {
            cm.logger.log("DEBUG", "start TimeExec", 0);
            DateTime now;
            DateTime target;

            now = DateTime.Now;
            target = DateTime.Now;
            if (cm.DELTA_TIMER_IN_MIN != null)
            {
                // If int.Parse cannot read the value, or the minute falls outside 0–59, this line
                // throws; in TimerMain the catch handles it, and in OnStart the exception
                // propagates.
                target = new DateTime(target.Year, target.Month, target.Day, target.Hour, int.Parse(cm.DELTA_TIMER_IN_MIN), 10).AddHours(1);
            }
            else
            {
                cm.logger.log("ERROR", "TimeExec: DELTA_TIMER_IN_MIN value is empty in .config file setup", 0);
                // Without the minute the next pass is an hour from now.
                target = target.AddHours(1);
            }
            double delta = (target.Subtract(now)).TotalMilliseconds;

            cm.logger.log("INFO", "TimeExec: current datetime;" + now.ToString() + ". Next hour to sync: " + target.ToString(), 0);
            return delta;
        }

        protected override void OnStop()
        {
            rbMQ.CloseRabbitConnection();
            timerMain.Stop();
            timerLogs.Stop();
            timerConfigManager.Stop();
            timerLicensing.Stop();
            cm.logger.log("DEBUG", "Timer stopped", 0);
            cm.logger.log("INFO", "Service Stopped", 0);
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
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
