/*
 * Loads the service's settings from two plain-text files in the application's base directory:
 * syncdb.config, whose known keys fill the public fields, and connectionstrings.config, whose
 * entries all go into CONNECTIONS. Both files use one key=value per line, and blank lines and
 * lines starting with '#' are skipped. The logger is built only after both files are read, because
 * it takes the log-retention and level settings; until then, read errors go to a fallback file on
 * the desktop. CopyData is a separate static helper that carries values from an older
 * syncdb.config into a newer one while keeping the newer file's layout.
 */
using System;
using System.Collections.Generic;
using System.IO;


namespace SyncDB.core
{
    /// <summary>
    /// A single instance is shared across the service, and other classes read and write its public
    /// fields directly; the configuration reload relies on this to update every holder at once.
    /// </summary>
    public class ConfigManager
    {

        private string ConfigFile;
        private string ConnStringFile;
        public string PRODUCT_NAME = "SyncDB";
        /// <summary>
        /// Passed to the Logger when the constructor builds it.
        /// </summary>
        public string VERSION = "2.0.1";
        /// <summary>
        /// Only a file name here; the constructor prefixes it with the desktop folder of the
        /// account the process runs under.
        /// </summary>
        private string defaultLogFile = "SyncDBLog.txt";
        public string INSTALLATION_PATH;

        public Logger logger;

        //License attributes
        public bool LICENSED;

        //General config attributes
        public string DB_SQL_ENGINE;
        public string DB_CONNECTION_STRING;
        public string DEFAULT_TIMESTAMP_FORMAT = "dd/MM/yyyy HH:mm:ss";

        //Operation mode Config attributes
        public string OPERATION_MODE;

        //CSV Config attributes
        public string CSV_GENERATION_FOLDER;

        // MQ connection config attributes
        public string MQ_AUTH_TYPE;
        public string MQ_USERNAME;
        public string MQ_PASSWORD;
        public string MQ_VIRTUALHOST;
        public string MQ_HOSTNAME;
        public string MQ_PORT;
        /// <summary>
        /// These defaults stay in effect when syncdb.config has no line for the key; a matching
        /// line overwrites them.
        /// </summary>
        public string MQ_EXCHANGE_NAME = "PrileVanExchange";
        public string MQ_INTEGRATION_QUEUE_NAME = "PrileVan_IntegrationQueue";
        public string MQ_SYNCDB_QUEUE_NAME = "PrileVan_SyncDBQueue";
        public string MQ_LOGPULLER_QUEUE_NAME = "PrileVan_LogPullerQueue";
        public string MQ_INTEGRATION_ROUTING_KEY = "PrileVan_Integration";
        public string MQ_SYNCDB_ROUTING_KEY = "PrileVan_SyncDB";
        public string MQ_LOGPULLER_ROUTING_KEY = "PrileVan_LogPuller";

        //Log Config attributes
        public string DELETE_OLDER_THAN_DAYS;
        /// <summary>
        /// LOGGER_LEVEL and DELETE_OLDER_THAN_DAYS are passed to the Logger as raw strings, so they
        /// must be read before the constructor builds it; a missing key leaves null.
        /// </summary>
        public string LOGGER_LEVEL;

        //License Validation
        public string LICENSE;

        //Delta minute in Timer
        public string DELTA_TIMER_IN_MIN;
        /// <summary>
        /// Filled only from connectionstrings.config and keyed by the text before the first '='; a
        /// repeated key there makes Dictionary.Add throw.
        /// </summary>
        public Dictionary<string, string> CONNECTIONS = new Dictionary<string, string>();

        public ConfigManager()
        {
            defaultLogFile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop) + "\\" + defaultLogFile;

            this.INSTALLATION_PATH = AppDomain.CurrentDomain.BaseDirectory;
            ConfigFile = this.INSTALLATION_PATH + "\\syncdb.config";
            ConnStringFile = this.INSTALLATION_PATH + "\\connectionstrings.config";

            // The settings file is read first, then the connection file; a failure in either is
            // recorded, and the constructor carries on with whatever was set before the error.
            OpenFile(ConfigFile, true);
            OpenFile(ConnStringFile, false);

            // Built after both reads because it needs DELETE_OLDER_THAN_DAYS and LOGGER_LEVEL;
            // this is also why errors during construction go to DefaultLog.
            logger = new Logger(INSTALLATION_PATH + "\\logs\\", DELETE_OLDER_THAN_DAYS, VERSION, LOGGER_LEVEL);
            logger.log("DEBUG", "ConfigManager initialized successfully", 0);
        }

        /// <summary>
        /// Hands each trimmed line to ProcessLine. Any exception, such as a missing file or a
        /// malformed line, ends the read at that point: lines before it have taken effect and lines
        /// after it are skipped.
        /// </summary>
        private void OpenFile(string file, bool isConfigFile)
        {
            try
            {
                string line;
                using (StreamReader srConfigFile = new StreamReader(file))
                {
                    line = srConfigFile.ReadLine();
                    while (line != null)
                    {
                        line = line.Trim();
                        ProcessLine(line, isConfigFile);
                        line = srConfigFile.ReadLine();
                    }
                    srConfigFile.Close();
                }
            }
            catch (Exception ex)
            {
                // During construction logger is still null, so the error goes to the desktop file
                // through DefaultLog.
                if (logger != null)
                {
                    logger.log("ERROR", "When opening configuration file: " + ex.Message + " | " + ex.StackTrace, 0);
                }
                else
                {
                    DefaultLog("When opening configuration file: " + ex.Message + " | " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Splits at the first '=' only, so values may themselves contain '='. Example:
        /// "DB_CONNECTION_STRING = Server=db1;Database=x" gives the key DB_CONNECTION_STRING and
        /// the value "Server=db1;Database=x". A non-comment line without '=' has no second part and
        /// throws, and OpenFile catches the exception.
        /// </summary>
        private void ProcessLine(string line, bool isConfigFile)
        {
            string key = null, value = null;
            if (!line.Equals("") && !line.StartsWith("#"))
            {
                var substrings = line.Split(new[] { '=' }, 2);
                key = substrings[0];
                value = substrings[1];
                key = key.Trim();
                value = value.Trim();
                if (isConfigFile)
                {
                    // Keys match case-sensitively; unknown keys are ignored, and a key that
                    // appears twice keeps its last value.
                    switch (key)
                    {
                        case "DB_SQL_ENGINE": DB_SQL_ENGINE = value; break;
                        case "DB_CONNECTION_STRING": DB_CONNECTION_STRING = value; break;
                        case "DELETE_OLDER_THAN_DAYS": DELETE_OLDER_THAN_DAYS = value; break;
                        case "LOGGER_LEVEL": LOGGER_LEVEL = value; break;
                        case "OPERATION_MODE": OPERATION_MODE = value; break;
                        case "CSV_GENERATION_FOLDER": CSV_GENERATION_FOLDER = value; break;
                        case "MQ_AUTH_TYPE": MQ_AUTH_TYPE = value; break;
                        case "MQ_USERNAME": MQ_USERNAME = value; break;
                        case "MQ_PASSWORD": MQ_PASSWORD = value; break;
                        case "MQ_VIRTUALHOST": MQ_VIRTUALHOST = value; break;
                        case "MQ_HOSTNAME": MQ_HOSTNAME = value; break;
                        case "MQ_PORT": MQ_PORT = value; break;
                        case "MQ_EXCHANGE_NAME": MQ_EXCHANGE_NAME = value; break;
                        case "MQ_INTEGRATION_QUEUE_NAME": MQ_INTEGRATION_QUEUE_NAME = value; break;
                        case "MQ_SYNCDB_QUEUE_NAME": MQ_SYNCDB_QUEUE_NAME = value; break;
                        case "MQ_LOGPULLER_QUEUE_NAME": MQ_LOGPULLER_QUEUE_NAME = value; break;
                        case "MQ_INTEGRATION_ROUTING_KEY": MQ_INTEGRATION_ROUTING_KEY = value; break;
                        case "MQ_SYNCDB_ROUTING_KEY": MQ_SYNCDB_ROUTING_KEY = value; break;
                        case "MQ_LOGPULLER_ROUTING_KEY": MQ_LOGPULLER_ROUTING_KEY = value; break;
                        case "LICENSE": LICENSE = value; break;
                        case "DELTA_TIMER_IN_MIN": DELTA_TIMER_IN_MIN = value; break;
                        default: break;
                    }
                }
                else
                {
                    // Connection entries are not filtered by name; each key must be unique, or Add
                    // throws and the rest of the file is skipped.
                    CONNECTIONS.Add(key, value);
                }
            }
        }

        /// <summary>
        /// Returns the file's first line: null if the file is empty, or an empty string (after
        /// logging) if the file cannot be read. It uses logger, so it works only once the
        /// constructor has finished.
        /// </summary>
        public string OpenFileOneLine(string file)
        {
            string text = "";
            try
            {
                StreamReader srConfigFile = new StreamReader(@file);
                text = srConfigFile.ReadLine();
                srConfigFile.Close();                
            }
            catch (Exception ex)
            {
                logger.log("ERROR","When opening configuration file: " + ex.Message + " | " + ex.StackTrace,0);
            }
            return text;
        }

        /// <summary>
        /// Appends one timestamped [ERROR] line, creating the file if needed; an exception thrown
        /// here is not caught.
        /// </summary>
        private void DefaultLog(string textToLog)
        {
            using (StreamWriter sw = new StreamWriter(defaultLogFile, true))
            {
                sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + "[ERROR]: " + textToLog);
            }
        }

        /// <summary>  
        /// Method will copy values from old configuration file to new configuration file  
        /// </summary>  
        /// <param name="oldConfigFilePath">Configuration file path from old application folder</param>  
        /// <param name="newConfigFilePath">Configuration file path from new application folder</param>  
        public static void CopyData(string oldConfigFilePath, string newConfigFilePath)
        {
            //Hold old configuration file content  
            var oldFileContent = File.ReadAllLines(oldConfigFilePath);
            //Hold the new configuration file content  
            var newFileContent = File.ReadAllLines(newConfigFilePath);
            //A new key value is seperated by '='  
            var keyValue = new Dictionary<string, string>();
            //Hold the new configuration file content appended with the values   
            //from old configuration file  
            var appendFileContent = new List<string>();

            // Old-file lines are tested without trimming; each must contain '=' and keys must be
            // unique, otherwise the indexing or Dictionary.Add throws, and the new file is then
            // left unwritten.
            foreach (var line in oldFileContent)
            {
                if (!line.Equals("") && !line.StartsWith("#"))
                {
                    string key = null, value = null;
                    var substrings = line.Split(new[] { '=' }, 2);
                    key = substrings[0];
                    value = substrings[1];
                    key = key.Trim();
                    value = value.Trim();
                    keyValue.Add(key, value);
                }
            }

            // The output follows the new file's line order, so keys found only in the old file are
            // dropped, and keys found only in the new file keep their new values.
            foreach (var line in newFileContent)
            {
                //Read the new content line by line from new configuration file  
                var newConfigLine = line.Trim();
                if (newConfigLine.Equals("") || newConfigLine.StartsWith("#"))
                {
                    // Blank and comment lines are kept, but in trimmed form.
                    appendFileContent.Add(newConfigLine);
                }
                else
                { 
                    //Fetch the key form new file  
                    var item = newConfigLine.Split(new[] { '=' }, 2)[0];
                    item = item.Trim();

                    //If old configuration contains the value from new configuration append the   
                    //new configuration value with old configuration value and push it to the new list  
                    if (keyValue.ContainsKey(item))
                    {
                        // Rewritten with single spaces around '='. Example: old "MQ_PORT=5673" and
                        // new "MQ_PORT = 5672" produce "MQ_PORT = 5673".
                        appendFileContent.Add(item + " = " + keyValue[item]);
                    }
                    else
                    {
                        //Push the value in the new list  
                        appendFileContent.Add(newConfigLine);
                    }
                }
            }

            //Update the new configuration file  
            File.WriteAllLines(newConfigFilePath, appendFileContent);
        }
    }
}
