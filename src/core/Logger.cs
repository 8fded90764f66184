/*
 * Appends level-filtered lines to a daily file named log-yyyy-MM-dd.log in the log folder, each
 * prefixed with the version and a timestamp. Level ERROR writes errors only, INFO writes errors
 * and info, DEBUG writes everything, and OFF or any other value writes nothing. The constructor
 * reports an unrecognised level by writing directly to the file. deleteOlder removes files by
 * creation time.
 */
using System;
using System.IO;


namespace SyncDB.core
{
    public class Logger
    {
        private string logFolder;
        private string DELETE_OLDER_THAN_DAYS;
        private string VERSION;
        private string LOGGER_LEVEL;

        public Logger(string logFolder, String DELETE_OLDER_THAN_DAYS, String VERSION, String LOGGER_LEVEL)
        {
            this.logFolder = logFolder;
            this.DELETE_OLDER_THAN_DAYS = DELETE_OLDER_THAN_DAYS;
            this.VERSION = VERSION;
            this.LOGGER_LEVEL = LOGGER_LEVEL;
            CheckLoggerLevel();

        }

        public void log(String logType, String textToLog, int counter = 0)
        {


            try
            {
                // logFolder is concatenated directly, so it must end with a path separator for the
                // file to land inside it.
                String path = logFolder + "log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
                if ((LOGGER_LEVEL == "ERROR" && logType=="ERROR")|| (LOGGER_LEVEL == "INFO" && (logType == "ERROR"|| logType == "INFO")) || LOGGER_LEVEL == "DEBUG")
                {
                    using (StreamWriter sw = new StreamWriter(path, true))
                    {
                        sw.WriteLine("V." + VERSION + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + "[" + logType + "]: " + textToLog);
                        sw.Close();
                    }
                }
            }
            catch (IOException)
            {
                // An IOException, such as a locked file, is retried at once, giving up to 11
                // attempts in all before the line is dropped. Other exception types propagate to
                // the caller.
                if (counter < 10)
                {
                    this.log(logType, textToLog, counter + 1);
                }
            }

        }


        public void deleteOlder()
        {
            foreach (string file in System.IO.Directory.GetFiles(logFolder))
            {
                FileInfo fi = new FileInfo(file);
                // Example: "7" deletes every file in the folder created more than seven days ago,
                // not only log files. A non-numeric setting makes int.Parse throw FormatException.
                if (fi.CreationTime < DateTime.Now.AddDays(-int.Parse(DELETE_OLDER_THAN_DAYS))) fi.Delete();
            }

        }

        private void CheckLoggerLevel() {
            var path = logFolder + "log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
            // "OFF" is accepted here, and because log has no branch for it, nothing is written at
            // that level.
            if (LOGGER_LEVEL != "ERROR" && LOGGER_LEVEL != "INFO" && LOGGER_LEVEL != "DEBUG" && LOGGER_LEVEL != "OFF")
            {
                using (StreamWriter sw = new StreamWriter(path, true))
                {
                    sw.WriteLine("V." + VERSION + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") +  " [ERROR]: The attribute \"LOGGER_LEVEL\" in the .config is not valid");
                    sw.Close();
                }
            }
        }
    }
}
