/*
 * Runs a database synchronization driven by a model repository. GetElementsToSync reads the active
 * "Database Sync" elements and checks their schedule tags to decide which are due. For a due
 * element it runs the element's own SQL query over a named remote connection. Each result row
 * becomes an Element whose fields and tag values come from Column objects linked to Attribute or
 * Tag Value objects. Depending on the operation mode, the Element is written to numbered CSV files
 * or published as JSON to RabbitMQ, and after a successful run the element's "Last read at" tag is
 * stamped with the current hour. Rule rows pass between methods as string arrays whose fixed index
 * layout must match between the Get…Rules readers and CreateElements, while
 * ReaderSyncConfiguration separately listens on a queue and hands some messages to the log puller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using SyncDB.model;

namespace SyncDB.core
{
    /// <summary>
    /// Holds the shared configuration, messaging, CSV and log-puller objects. Every method reads
    /// its settings and the logger through cm.
    /// </summary>
    class SyncDB
    {
        /// <summary>
        /// Source of the connection strings, the operation mode, the queue and routing names and
        /// the timestamp format, and also the logger used throughout.
        /// </summary>
        private ConfigManager cm;
        /// <summary>
        /// Supplies the consumer and read channel used by ReaderSyncConfiguration, and the publish
        /// channel CreateElements sends elements on.
        /// </summary>
        private RabbitManager rbMQ;
        /// <summary>
        /// Used only in CSV operation mode, to name, create and fill the output files.
        /// </summary>
        private CSVManager csvm;
        /// <summary>
        /// Receives the parameters of queue messages of the second message type.
        /// </summary>
        private LogPuller lp;

        /// <summary>
        /// constructor de la clase se almacenan instancias de las clases que se usaran
        /// </summary>
        /// <param name="cm">objeto de tipo ConfigManager</param>
        public SyncDB(ref ConfigManager cm, ref RabbitManager rbMQ, CSVManager csvm, LogPuller lp)
        {
            this.cm = cm;
            this.rbMQ = rbMQ;
            this.csvm = csvm;
            this.lp = lp;
        }
        
        /// <summary>
        /// Entry point for one synchronization pass, and nothing runs unless the configuration
        /// reports a license. The model connection opened here is handed to ExecuteInstancesToSync,
        /// which closes it in its finally block, so it must not be reused afterwards.
        /// </summary>
        public void GetElementsToSync(DatabaseManager dbm)
        {
            cm.logger.log("DEBUG", "start GetElementsToSync", 0);
            if (cm.LICENSED) {
                SqlConnection con = dbm.GetDatabaseConnection(cm.DB_SQL_ENGINE, cm.DB_CONNECTION_STRING);
                cm.logger.log("DEBUG", "Database EA configured", 0);

                ExecuteInstancesToSync(con, dbm);
            }
            else {
                cm.logger.log("ERROR", "This computer is not licensed Please get a valid license at https://licenses.example", 0);
            }
        }

        /// <summary>
        /// Attaches a handler to the SyncDB consumer and then starts consuming the configured
        /// queue. The handler is attached before BasicConsume so that it is in place when the first
        /// delivery arrives. Each further call adds another handler to the same event.
        /// </summary>
        public void ReaderSyncConfiguration() {

            rbMQ.consumerSyncDB.Received += (model, msj) => {
                cm.logger.log("INFO", "ReaderSyncConfiguration - Rabbit Received", 0);
                // The body is decoded as UTF-8 and first deserialized as a SyncConfiguration,
                // which is used only to log its stereotype and guid. Malformed JSON lands in one
                // of the two catches and the message is dropped.
                var body = msj.Body.ToArray();
                string msg = Encoding.UTF8.GetString(body);

                try {
                    SyncConfiguration sc = JsonConvert.DeserializeObject<SyncConfiguration>(msg);
                    cm.logger.log("INFO", "ReaderSyncConfiguration - Stereotype: " + sc.Stereotype + " and guid: " +sc.Guid, 0);
                    // The message type is found by searching the raw text, so it matches only that
                    // exact spelling. For example, {"MessageType":2,...} goes to the log puller
                    // while {"MessageType": 2} with a space does not. A message containing both
                    // the type 1 and the type 2 text is ignored.
                    if (!msg.Contains("\"MessageType\":1") && msg.Contains("\"MessageType\":2")) {
                        SyncParameters parameters = JsonConvert.DeserializeObject<SyncParameters>(msg);
                        lp.LogPullerModuleMain(parameters);
                    }              
                } catch (JsonSerializationException jse) {
                    cm.logger.log("ERROR", "ReaderSyncConfiguration: Incorrect Object Type: " + jse, 0);
                } catch (Exception e) {
                    cm.logger.log("ERROR", "ReaderSyncConfiguration-Exception: " + e, 0);
                }
            };

            // With autoAck set, the broker counts each message as acknowledged once it is
            // delivered, so a message whose handling throws is not delivered again.
            rbMQ.readChannelSyncDB.BasicConsume(queue: cm.MQ_SYNCDB_QUEUE_NAME,
                                     autoAck: true,
                                     consumer: rbMQ.consumerSyncDB);
        }

        /// <summary>
        /// Works in two phases: it first collects the active elements and their schedule tags from
        /// the model, then decides for each one whether it is due, syncs it and stamps its run
        /// time. An exception, including one rethrown by SyncInstance, leaves the loop and skips
        /// the remaining elements for this pass. The connection passed in is closed in every case.
        /// </summary>
        private void ExecuteInstancesToSync(SqlConnection connection, DatabaseManager dbm)
        {
            try
            {
                cm.logger.log("DEBUG", "start ExecuteInstancesToSync", 0);
                string query = "SELECT o.ea_guid,o.Object_ID FROM t_object o,t_objectproperties tv1 WHERE tv1.Object_ID = o.Object_ID AND o.Stereotype = 'Database Sync' AND tv1.Property = 'Is active' AND tv1.Value = 'True'";
                DateTime now = DateTime.Now;
                // Truncates the clock to the start of the current hour, so 14:37:12 becomes
                // 14:00:00. This value is both the comparison point and the time later written as
                // "Last read at".
                now = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);

                SqlDataReader results = dbm.ExecuteQuery(connection, query);
                // Five parallel lists, in which index i of each list belongs to the same element.
                // Only elements whose start time passed the format check are added.
                List<String> lstObjectsids = new List<string>();
                List<String> lstObjectVal = new List<string>();
                List<String> lstObjectunit = new List<string>();
                List<String> lstObjectRead = new List<string>();
                List<String> lstLastRead = new List<string>();

                if (results.HasRows)
                {    
                    while (results.Read())
                    {
                        string ea_guid = results.GetString(0);
                        int ObjectID = results.GetInt32(1);

                        // getObjectTagValues opens its own connection for each call, so the tags
                        // can be read while this reader is still open. Indexing a tag the element
                        // lacks throws KeyNotFoundException, which the outer catch logs, ending
                        // the pass.
                        Dictionary<string, string> attributesList = getObjectTagValues(ObjectID, dbm);
                        String timereader = attributesList["Read data only after"];
                        String timeval = attributesList["Synchronize every"];
                        String timeunit = attributesList["Synchronize units"];
                        String timelast = attributesList["Last read at"];
                        // From here on an empty stored value and a null one are treated alike:
                        // both mean the element has never been read.
                        if (timelast == null) {timelast = "";}

                        // Accepts an hour from 0 to 23 and a minute from 0 to 59, each with one or
                        // two digits, so "7:5", "09:05" and "23:59" pass. Values such as "24:00"
                        // or "9.05" fail, and that element is logged and left out of this pass.
                        const string reghhmm = @"^(2[0-3]|[01]?[0-9]):([0-5]?[0-9])$";
                        if (!Regex.IsMatch(timereader, reghhmm))
                        {
                            cm.logger.log("ERROR", " 'Read data only': " + timereader + "is not valid format", 0);
                            continue;
                        }

                        lstObjectsids.Add(ea_guid);
                        lstObjectVal.Add(timeval);
                        lstObjectunit.Add(timeunit);
                        lstObjectRead.Add(timereader);
                        lstLastRead.Add(timelast);
                    }
                }
                // The reader is closed before any element is synced, while the connection itself
                // stays open until the finally block.
                results.Close();
                cm.logger.log("INFO", "There are: " + lstObjectsids.Count.ToString() + " active Database Sync elements ", 0);
                for (int i = 0; i < lstObjectsids.Count; i++)
                {
                    // Builds today's start time from the hour and minute, so "9:05" gives today at
                    // 09:05:00. The regex guarantees exactly one colon, so both parts exist and
                    // parse.
                    string[] readerParts = lstObjectRead[i].Split(':');
                    DateTime readAfter = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                    readAfter = readAfter.AddHours(double.Parse(readerParts[0]));
                    readAfter = readAfter.AddMinutes(double.Parse(readerParts[1]));
                    // new DateTime() is DateTime.MinValue. For an element that has never been
                    // read, the due-time test is therefore always met, and only readAfter decides.
                    DateTime result = new DateTime();

                    if (lstLastRead[i] != "")
                    {
                        // Parses with the same format SetExecutionTime writes, so the two must
                        // stay in step. A stored value in any other format throws FormatException
                        // and ends the pass through the outer catch.
                        result = DateTime.ParseExact(lstLastRead[i], cm.DEFAULT_TIMESTAMP_FORMAT, CultureInfo.InvariantCulture);

                        // The due time is the last read plus "Synchronize every" in the chosen
                        // unit. Weeks become days times 7, so 2 Weeks after the 1st at 10:00 gives
                        // the 15th at 10:00. Months go through Convert.ToInt32, which rounds a
                        // fractional count to a whole number. An unknown unit leaves the due time
                        // equal to the last read, so the element is due on every pass once its
                        // start time has passed.
                        if (lstObjectunit[i] == "Hours")
                        {
                            result = result.AddHours(Convert.ToDouble(lstObjectVal[i]));
                        }
                        else
                        {
                            if (lstObjectunit[i] == "Days")
                            {
                                result = result.AddDays(Convert.ToDouble(lstObjectVal[i]));
                            }
                            else
                            {
                                if (lstObjectunit[i] == "Weeks")
                                {
                                    result = result.AddDays(Convert.ToDouble(lstObjectVal[i]) * 7);
                                }
                                else
                                {
                                    if (lstObjectunit[i] == "Months")
                                    {
                                        result = result.AddMonths(Convert.ToInt32(lstObjectVal[i]));
                                    }
                                }
                            }
                        }
                    }

                    // An element fires once its due time has come and today's start time has
                    // passed, so a due time missed while the service was down is caught up. An
                    // element that has never run also fires during the hour of its "Read data
                    // only after" time. For example, with a last read at 10:00 and 3 Hours, it
                    // fires in the 13:00 hour or the first pass after it.
                    if ((readAfter <= now && result <= now) || (lstLastRead[i] == "" && readAfter.Hour == now.Hour))
                        {
                            // On success the stamp is the hour-truncated now, not the real finish
                            // time. For example, a run at 14:37 with 3 Hours is stamped 14:00 and
                            // is due again from the 17:00 hour.
                            if (SyncInstance(lstObjectsids[i], dbm))
                            {
                                // "Last read at" is stamped only after SyncInstance returns true.
                                // A badly configured element therefore stays unstamped and is
                                // retried on the next pass.
                                SetExecutionTime(lstObjectsids[i], now, dbm);
                                cm.logger.log("INFO", "ExecuteInstancesToSync. Send items for Database Sync element with guid: " + lstObjectsids[i], 0);
                            }
                            else {
                                cm.logger.log("INFO", "there are not elements with valid syncronize values. Waiting for valid items", 0);
                            }
                        }
                        else
                        {
                            cm.logger.log("INFO", "there are not elements with read data only or valid syncronize values. Waiting for valid items", 0);
                        }
                }

            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", "ExecuteInstancesToSync-Exception: " + e.StackTrace, 0);
            }
            finally
            {
                // The shared model connection is closed when the pass ends, whatever its outcome.
                dbm.CloseConnection(connection);
                cm.logger.log("DEBUG", "Close connection to SetExecutionTime", 0);
            }
        }

        /// <summary>
        /// Checks an element's configuration and, if it is valid, passes its remote query result to
        /// CreateElements. It returns false when a rule names a column the result lacks, when two
        /// rules share a folder level, or when a rule lookup is null. Any other exception is logged
        /// and replaced by a new exception for the caller.
        /// </summary>
        private bool SyncInstance(string guid, DatabaseManager dbm)
        {
            
            try
            {
                cm.logger.log("DEBUG", "start SyncInstance", 0);
                // All rule data is read over one model connection, which is closed before the
                // remote query runs.
                SqlConnection con = dbm.GetDatabaseConnection(cm.DB_SQL_ENGINE, cm.DB_CONNECTION_STRING);
                Dictionary<String, String> mainAttributes = GetMainItemAttributes(con, guid, dbm);
                String[][] attributesParameters = GetAttributesRules(con, guid, dbm);
                String[][] tagValuesParameters = GetTagValuesRules(con, guid, dbm);
                bool valid = true;
                // Collects the folder levels already taken. Level "0" means no folder and is never
                // recorded, so any number of rules may use it.
                List<String> foldersInLevel = new List<String>();
                dbm.CloseConnection(con);
                cm.logger.log("DEBUG", "SyncInstance close conection", 0);

                if (mainAttributes != null && attributesParameters != null && tagValuesParameters != null) {

                    // The remote reader is opened before validation because the column checks need
                    // its schema. From here on it must be closed either by CreateElements or by
                    // the invalid branch below.
                    SqlDataReader results = ExecuteRemoteSQL(mainAttributes, dbm);
                    foreach (String[] row in attributesParameters) {
                        try {
                            // Index 8 of an attribute rule is the linked Column's name. GetOrdinal
                            // throws when the result has no column of that name, and that marks
                            // the element invalid. Both loops run even when the first one fails,
                            // because break leaves only its own loop.
                            results.GetOrdinal(row[8]);
                        } catch (Exception) {
                            cm.logger.log("ERROR", "SyncInstance: column name:" + row[8] + " don't exist in DB", 0);
                            valid = false;
                            break;
                        }
                        // A level taken by an attribute rule also blocks that level for a tag
                        // rule, so an attribute at level "1" and a tag value at level "1" make the
                        // element invalid. This keeps the level keys distinct when CreateElements
                        // adds them to its folder dictionary.
                        if (foldersInLevel.Contains(row[3])) {
                            valid = false;
                            cm.logger.log("ERROR", "SyncInstance: hierarchical folder at level can't have repeated values: " + row[3], 0);
                            break;
                        } 
                        if (!row[3].Equals("0"))
                            foldersInLevel.Add(row[3]);        
                    }

                    foreach (String[] row in tagValuesParameters) {
                        try {
                            // Index 11 of a tag rule is the Column name and index 7 is its folder
                            // level, matching the layout built in GetTagValuesRules.
                            results.GetOrdinal(row[11]);

                        } catch (Exception) {
                            cm.logger.log("ERROR", "SyncInstance: column name:" + row[11] + " don't exist in DB", 0);
                            valid = false;
                            break;
                        }
                        if (foldersInLevel.Contains(row[7])) {
                            valid = false;
                            cm.logger.log("ERROR", "SyncInstance: hierarchical folder at level can't have repeated values: " + row[7], 0);
                            break;
                        } 
                        if (!row[7].Equals("0"))
                            foldersInLevel.Add(row[7]);
                    }

                    if (valid) {
                        // CreateElements takes over the reader and closes it after its last row.
                        CreateElements(attributesParameters, tagValuesParameters, results, mainAttributes);
                    }
                    else
                    {
                        cm.logger.log("ERROR", "SyncInstance: Can't create an element until Database Sync element is well configured", 0);
                        // Closing the remote reader closes its connection too.
                        results?.Close();

                    }

                } else {

                    cm.logger.log("ERROR", "SyncInstance: parameters null", 0);
                    valid = false;
                }

                // A true result also covers rows on which CreateElements caught and logged an
                // error, because it reports no failure back.
                return valid;


            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", "SyncInstance-Exception: " + e, 0);
                throw new Exception();
            }
        }

        /// <summary>
        /// Writes the run time into the element's "Last read at" property, formatted with
        /// DEFAULT_TIMESTAMP_FORMAT so that ExecuteInstancesToSync can parse it back. The UPDATE
        /// matches on the guid and changes only that property row. If the element has no such row,
        /// nothing is written and the element keeps looking as though it was never read.
        /// </summary>
        private void SetExecutionTime(string ea_guid, DateTime executeDate, DatabaseManager dbm)
        {
            string strDate = executeDate.ToString(cm.DEFAULT_TIMESTAMP_FORMAT);
            cm.logger.log("DEBUG", "start SetExecutionTime", 0);
            SqlConnection connection = dbm.GetDatabaseConnection(cm.DB_SQL_ENGINE, cm.DB_CONNECTION_STRING);
            // EscapeLiteral doubles each single quote before the value is placed inside the quoted
            // SQL literals.
            string query = "UPDATE t_objectproperties SET t_objectproperties.Value = '" + EscapeLiteral(strDate) + "' FROM t_objectproperties, t_object WHERE t_object.ea_guid ='" + EscapeLiteral(ea_guid) + "' AND t_objectproperties.Property = 'Last read at' AND t_object.Object_ID = t_objectproperties.Object_ID";
            dbm.ExecuteUpdate(connection, query);
            dbm.CloseConnection(connection);
            cm.logger.log("DEBUG", "SetExecutionTime set new Last read at: " + executeDate.ToString() + " to element:" + ea_guid, 0);
        }

        /// <summary>
        /// Builds one rule for each Column–Attribute pair under the element, linked by a connector
        /// in either direction. Each rule is a ten-string array: data type, date format, decimal
        /// separator, folder level, prefix, suffix, target element attribute, primary-key flag,
        /// column name and key operator. CreateElements reads these by index, so the order here and
        /// there must match.
        /// </summary>
        private String[][] GetAttributesRules(SqlConnection con, string ea_guid, DatabaseManager dbm)
        {
            cm.logger.log("DEBUG", "Star GetAttributesRules", 0);
            string query = "SELECT oc.Name as name,oc.Object_ID as Object_IDC,oa.Object_ID as Object_IDA FROM t_object as op,t_object as oc,t_object as oa,t_connector as c WHERE op.ea_guid = '" + EscapeLiteral(ea_guid) + "' AND op.Object_ID = oc.ParentID AND op.Object_ID = oa.ParentID AND ((c.Start_Object_ID = oc.Object_ID AND c.End_Object_ID = oa.Object_ID) OR (c.Start_Object_ID = oa.Object_ID AND c.End_Object_ID = oc.Object_ID)) AND oc.Stereotype = 'Column' AND oa.Stereotype = 'Attribute'";
            List<String[]> results = new List<String[]>();
            List<String> parameters;
            SqlDataReader dataResults = dbm.ExecuteQuery(con, query);
            if (dataResults.HasRows) {
                while (dataResults.Read()) {

                    // This holds oc.Name, the Column's name, which is the name SyncInstance and
                    // CreateElements look up in the remote result.
                    string nameAttribute = dataResults.GetString(0);
                    int Object_IDC = dataResults.GetInt32(1);
                    int Object_IDA = dataResults.GetInt32(2);
                    // Source formats come from the Column's properties and output settings from
                    // the Attribute's. Both dictionaries are read while dataResults is still open,
                    // each over a connection getObjectTagValues opens itself.
                    Dictionary<String, String> columnProperties = getObjectTagValues(Object_IDC, dbm);
                    Dictionary<String, String> attributeProperties = getObjectTagValues(Object_IDA, dbm);

                    parameters = new List<String>();
                    string dataType = columnProperties["Data type"];
                    string dateFormat = columnProperties["Date format"];
                    string decimalSeparator = columnProperties["Decimal separator"];
                    string hierarchicalFolderAtLevel = attributeProperties["Defines hierarchical folder at level"];
                    string prefix = attributeProperties["Prefix"];
                    string suffix = attributeProperties["Suffix"];
                    string elementAttribute = attributeProperties["Element attribute"];
                    string primaryKey = attributeProperties["Is primary key"];
                    string primaryKeyOperator = attributeProperties["Compare primary key with"];
                    // Empty tags get defaults: level "0" (no folder), operator "=" and key
                    // "False". An empty "Compare primary key with" therefore later compares by
                    // equality.
                    hierarchicalFolderAtLevel = String.IsNullOrEmpty(hierarchicalFolderAtLevel) ? "0" : hierarchicalFolderAtLevel;
                    primaryKeyOperator = String.IsNullOrEmpty(primaryKeyOperator) ? "=" : primaryKeyOperator;
                    primaryKey = (String.IsNullOrEmpty(primaryKey)) ? "False" : primaryKey;

                    parameters.Add(dataType);
                    parameters.Add(dateFormat);
                    parameters.Add(decimalSeparator);
                    parameters.Add(hierarchicalFolderAtLevel);
                    parameters.Add(prefix);
                    parameters.Add(suffix);
                    parameters.Add(elementAttribute);
                    parameters.Add(primaryKey);
                    parameters.Add(nameAttribute);
                    parameters.Add(primaryKeyOperator);
                    results.Add(parameters.ToArray());
                }
            }

            String[][]values = results.ToArray();

            dataResults.Close();
            cm.logger.log("DEBUG", "GetAttributesRules: close datareader", 0);
            return values;
        }

        /// <summary>
        /// Uses the same join as GetAttributesRules but for Tag Value objects, producing thirteen
        /// strings per rule. They are: source data type, date format and decimal separator, prefix,
        /// suffix, output date format and decimal separator, folder level, key flag, store-in-notes
        /// flag, tag name, column name and key operator.
        /// </summary>
        private String[][] GetTagValuesRules(SqlConnection con, string ea_guid, DatabaseManager dbm)
        {
            cm.logger.log("DEBUG",  "start GetTagValuesRules", 0);
            string query = "SELECT oa.Name as name,oc.Name as Name_col,oa.Object_ID as Object_ID1,oc.Object_ID as Object_ID2 FROM t_object as op,t_object as oc,t_object as oa,t_connector as c WHERE op.ea_guid = '" + EscapeLiteral(ea_guid) + "' AND op.Object_ID = oc.ParentID AND op.Object_ID = oa.ParentID AND((c.Start_Object_ID = oc.Object_ID AND c.End_Object_ID = oa.Object_ID) OR (c.Start_Object_ID = oa.Object_ID AND c.End_Object_ID = oc.Object_ID)) AND oc.Stereotype = 'Column' AND oa.Stereotype = 'Tag Value'";
            List<String[]> results = new List<String[]>();
            List<String> parameters;
            SqlDataReader dataResults = dbm.ExecuteQuery(con, query);
            if (dataResults.HasRows) {
                while (dataResults.Read()) {
                    // The tag name is the Tag Value object's name and may be null. The Column name
                    // is the one the remote result must contain.
                    string nameTag = dataResults.IsDBNull(0) ? null : dataResults.GetString(0);
                    string nameCol = dataResults.IsDBNull(1) ? null : dataResults.GetString(1);
                    int tagValueObjectID = dataResults.GetInt32(2);
                    int columnObjectID = dataResults.GetInt32(3);
                    // The query's third column is the Tag Value object's id and its fourth the Column
                    // object's id. The column gives the source formats and the tag value the output
                    // settings.
                    Dictionary<String, String> tagValueProperties = getObjectTagValues(tagValueObjectID, dbm);
                    Dictionary<String, String> columnProperties = getObjectTagValues(columnObjectID, dbm);

                    parameters = new List<String>();
                    string dataType = columnProperties["Data type"];
                    string dateFormat =columnProperties["Date format"];
                    string decimalSeparator = columnProperties["Decimal separator"];
                    string prefix = tagValueProperties["Prefix"];
                    string suffix = tagValueProperties["Suffix"];
                    string outputDateFormat = tagValueProperties["Date format"];
                    string outputDecimalSeparator = tagValueProperties["Decimal separator"];
                    string hierarchicalFolderAtLevel = tagValueProperties["Defines hierarchical folder at level"];
                    string primaryKey = tagValueProperties["Is primary key"];
                    string storeInNotes = tagValueProperties["Store in notes"];
                    string primaryKeyOperator = tagValueProperties["Compare primary key with"];
                    hierarchicalFolderAtLevel = String.IsNullOrEmpty(hierarchicalFolderAtLevel) ? "0" : hierarchicalFolderAtLevel;
                    primaryKeyOperator = String.IsNullOrEmpty(primaryKeyOperator) ? "=" : primaryKeyOperator;
                    primaryKey = (String.IsNullOrEmpty(primaryKey)) ? "False" : primaryKey;
                    // "Store in notes" defaults to "False", so the converted value goes into the
                    // tag's Value unless the tag says "True".
                    storeInNotes = (String.IsNullOrEmpty(storeInNotes)) ? "False" : storeInNotes;

                    parameters.Add(dataType);
                    parameters.Add(dateFormat);
                    parameters.Add(decimalSeparator);
                    parameters.Add(prefix);
                    parameters.Add(suffix);
                    parameters.Add(outputDateFormat);
                    parameters.Add(outputDecimalSeparator);
                    parameters.Add(hierarchicalFolderAtLevel);
                    parameters.Add(primaryKey);
                    parameters.Add(storeInNotes);
                    parameters.Add(nameTag);
                    parameters.Add(nameCol);
                    parameters.Add(primaryKeyOperator);
                    results.Add(parameters.ToArray());
                }
            }

            String[][] values = results.ToArray();
            dataResults.Close();
            cm.logger.log("DEBUG", "GetTagValuesRules: close datareader", 0);
            return values;
        }

        /// <summary>
        /// Reads the element's settings into a dictionary under short keys such as "sql_query" and
        /// "conn_str_name". The query repeats the active check, so an inactive or unknown guid
        /// gives an empty dictionary, not null. A missing tag makes the indexer throw
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<string, string> GetMainItemAttributes(SqlConnection con, string ea_guid, DatabaseManager dbm)
        {
            cm.logger.log("DEBUG", "start GetMainItemAttributes", 0);
            string query = "SELECT o.ea_guid,o.Object_ID,o.name FROM t_object o,t_objectproperties tv1 WHERE tv1.Object_ID = o.Object_ID AND o.ea_guid = '" + EscapeLiteral(ea_guid) + "' AND o.Stereotype = 'Database Sync' AND tv1.Property = 'Is active' AND tv1.Value = 'True'";
            SqlDataReader results = dbm.ExecuteQuery(con, query);
            cm.logger.log("DEBUG", "GetMainItemAttributes: open datareader", 0);
            Dictionary<string, string> mainAttributes = new Dictionary<string, string>();

            if (results.HasRows)
            {
                while (results.Read())
                {
                    int ObjectID = results.GetInt32(1);
                    string name = results.IsDBNull(2) ? null : results.GetString(2);
                    Dictionary<String, String> attributesList = getObjectTagValues(ObjectID, dbm);

                    // Add throws on a repeated key, so this expects one matching row per guid.
                    mainAttributes.Add("ea_guid", ea_guid);
                    mainAttributes.Add("sync_every", attributesList["Synchronize every"]);
                    mainAttributes.Add("sync_units", attributesList["Synchronize units"]);
                    mainAttributes.Add("read_data_after", attributesList["Read data only after"]);
                    mainAttributes.Add("last_read", attributesList["Last read at"]);
                    mainAttributes.Add("main_package", attributesList["Main package"]);
                    mainAttributes.Add("sync_timestamp", attributesList["Sync timestamp tag"]);
                    mainAttributes.Add("conn_str_name", attributesList["Connection string name"]);
                    mainAttributes.Add("sql_engine", attributesList["SQL engine"]);
                    mainAttributes.Add("sql_query", attributesList["SQL query"]);
                    mainAttributes.Add("object_type", attributesList["Object Type"]);
                    mainAttributes.Add("stereotype", attributesList["Stereotype"]);
                    // The element's own name, used only in the closing log line of CreateElements.
                    mainAttributes.Add("nameObj", name);
                }
            }

            results.Close();
            cm.logger.log("DEBUG", "GetMainItemAttributes: close datareader", 0);
            return mainAttributes;
        }

        /// <summary>
        /// The returned reader keeps its remote connection open until the reader is closed, which
        /// closes the connection too. CreateElements reads it to the end and then closes it.
        /// </summary>
        private SqlDataReader ExecuteRemoteSQL(Dictionary<string, string> attributesList, DatabaseManager dbm)
        {
            cm.logger.log("DEBUG", "start ExecuteRemoteSQL", 0);
            try
            {
                // An empty engine or query returns null instead of a reader.
                if (!String.IsNullOrEmpty(attributesList["sql_engine"]) && !String.IsNullOrEmpty(attributesList["sql_query"]) && attributesList.ContainsKey("conn_str_name")){
                    string engine = attributesList["sql_engine"];

                    // The element stores only a connection name, and the connection string is
                    // looked up by that name in the configuration's CONNECTIONS map.
                    string connectionString = cm.CONNECTIONS[attributesList["conn_str_name"]];
                    string query = Escape(attributesList["sql_query"]);

                    SqlConnection remoteConnection = dbm.GetDatabaseConnection(engine, connectionString);
                    cm.logger.log("DEBUG", "Database " + engine + " configured successfully", 0);

                    return dbm.ExecuteQuery(remoteConnection, query, CommandBehavior.CloseConnection);
                }
                else
                {
                    cm.logger.log("ERROR", "SyncDbService.ExecuteRemoteSQL: There are not valid data", 0);
                    return null;
                }
            }catch(Exception e)
            {
                cm.logger.log("ERROR", "SyncDbService.ExecuteRemoteSQL exception: " + e, 0);
                throw new Exception();
            }

        }

        /// <summary>
        /// Turns each remote row into one Element and sends it out before reading the next row. A
        /// single Element and one tag-value list are reused across rows. The per-row lists are
        /// rebuilt at the top of the loop, while the same rules reassign the scalar fields on every
        /// row. Any exception ends the remaining rows and is only logged.
        /// </summary>
        private void CreateElements(String[][] attributeParams, String[][] tagValueParams, SqlDataReader results, Dictionary<String, String> mainAttributes)
        {
            cm.logger.log("DEBUG", "start CreateElements", 0);
            try
            {
                Element element = new Element();
                List<TagValue> EATagValues = new List<TagValue>();

                // The element type, stereotype and target package guid are the same for every row,
                // so they are set once.
                element.Type = mainAttributes["object_type"];
                element.Stereotype = mainAttributes["stereotype"];
                element.PackageGUID = mainAttributes["main_package"];
                // rowNumber counts the rows read, for the log. rowsInFile and fileNumber drive how
                // the CSV output is split across files.
                int rowNumber = 0;
                int rowsInFile = 0;
                int fileNumber = 1;

                if (results.HasRows)
                {
                    while (results.Read())
                    {
                        rowNumber++;
                        List<string> idsPackage = new List<string>();
                        element.AttributesToSync = new List<string>();
                        element.TagValuesKey = new List<string>();
                        element.TagValuesKeyOperator = new List<string>();
                        Dictionary<string, string> dictPackage = new Dictionary<string, string>();
                        string timestampTag = mainAttributes["sync_timestamp"];
                        // Clearing the shared list also empties the TagValues of the element just
                        // sent. Each element must therefore be written or serialized before the
                        // next row starts, as happens below.
                        EATagValues.Clear();
                      
                        //columAttributes
                        for (int i = 0; i < attributeParams.Length; i++)
                        {

                            string hierarchicalFolderAtLevel = attributeParams[i][3];
                            string prefix = attributeParams[i][4];
                            string suffix = attributeParams[i][5];
                            string elementAttribute = attributeParams[i][6];
                            string primaryKey = attributeParams[i][7];
                            string columnName = attributeParams[i][8];
                            string primaryKeyOperator = attributeParams[i][9];
                            string attributeValue = null;

                            //Evitar que falle si se produce un Null Pointer.
                            if(!results.IsDBNull(results.GetOrdinal(columnName)))
                                attributeValue = prefix + results.GetValue(results.GetOrdinal(columnName)).ToString() + suffix;


                            // The target is chosen by the exact attribute name. Names other than
                            // the eight handled here are ignored, but their column can still set a
                            // folder level below.
                            if (elementAttribute == "Name")
                            {
                                element.Name = attributeValue;
                                element.AttributesToSync.Add(elementAttribute);
                                if (primaryKey == "True")
                                {
                                    element.NameIsKey = true;
                                }
                                // Only Name and Alias can act as keys. The operator is "LIKE" only
                                // for that exact text and "=" for anything else.
                                element.NameKeyOperator = "LIKE".Equals(primaryKeyOperator) ? "LIKE" : "=";
                            }
                            else
                            {
                                if (elementAttribute == "Alias")
                                {
                                    element.Alias = attributeValue;
                                    element.AttributesToSync.Add(elementAttribute);
                                    if (primaryKey == "True")
                                    {
                                        element.AliasIsKey = true;
                                    }
                                    element.AliasKeyOperator = "LIKE".Equals(primaryKeyOperator) ? "LIKE" : "=";
                                }
                                else
                                {
                                    if (elementAttribute == "Author")
                                    {
                                        element.Author = attributeValue;
                                        element.AttributesToSync.Add(elementAttribute);
                                    }
                                    else
                                    {
                                        if (elementAttribute == "Notes")
                                        {
                                            element.Notes = attributeValue;
                                            element.AttributesToSync.Add(elementAttribute);
                                        }
                                        else
                                        {
                                            if (elementAttribute == "Version")
                                            {
                                                element.Version = attributeValue;
                                                element.AttributesToSync.Add(elementAttribute);
                                            }
                                            else
                                            {
                                                if (elementAttribute == "Status")
                                                {
                                                    element.Status = attributeValue;
                                                    element.AttributesToSync.Add(elementAttribute);
                                                }
                                                else
                                                {
                                                    if (elementAttribute == "Phase")
                                                    {
                                                        element.Phase = attributeValue;
                                                        element.AttributesToSync.Add(elementAttribute);
                                                    }
                                                    else
                                                    {
                                                        if (elementAttribute == "Keywords")
                                                        {
                                                            element.Keywords = attributeValue;
                                                            element.AttributesToSync.Add(elementAttribute);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // int.Parse reads the level, and a non-numeric level throws
                            // FormatException, which ends processing through the method's catch.
                            // Folder values from attribute rules include the prefix and suffix.
                            if (int.Parse(hierarchicalFolderAtLevel) > 0)
                            {
                                dictPackage.Add(hierarchicalFolderAtLevel, attributeValue);
                            }
                         }

                        //tagValues
                        for (int j = 0; j < tagValueParams.Length; j++)
                        {
                           
                            string dataType = tagValueParams[j][0];
                            string dateFormat = tagValueParams[j][1];
                            string decimalSeparator = tagValueParams[j][2];
                            string prefix = tagValueParams[j][3];
                            string suffix = tagValueParams[j][4];
                            string outputDateFormat = tagValueParams[j][5];
                            string outputDecimalSeparator = tagValueParams[j][6];
                            string hierarchicalFolderAtLevel = tagValueParams[j][7];
                            string primaryKey = tagValueParams[j][8];
                            string storeInNotes = tagValueParams[j][9];
                            string tag = tagValueParams[j][10];
                            string columnName = tagValueParams[j][11];
                            string primaryKeyOperator = tagValueParams[j][12];
                            string columnValue = null;

                            if(!results.IsDBNull(results.GetOrdinal(columnName)))
                                columnValue = results.GetValue(results.GetOrdinal(columnName)).ToString();

                            // There are four conversion paths by data type. A String with only a
                            // decimal separator swaps separators. A String with only a date
                            // format, and any Date, Datetime or Unix timestamp type, parse the
                            // text as a date and reformat it. Everything else copies the raw text.
                            // When one of the first three paths fails or meets a null, the tag is
                            // still added below, with neither Value nor Notes set.
                            TagValue tag_value = new TagValue();

                            // With source separator ",", output "." and value "3,5", the result is
                            // "3.5". A value without the source separator, such as "35", is only
                            // logged and gets no value.
                            if (dataType == "String" && decimalSeparator != "" && dateFormat == "")
                            {
                                if (columnValue != null)
                                {
                                    if (columnValue.Contains(decimalSeparator))
                                    {
                                        // With "Store in notes" the value goes to Notes and cannot
                                        // serve as a key, so a key flag there is only logged.
                                        if (storeInNotes == "True")
                                        {
                                            tag_value.Notes = prefix + columnValue.Replace(decimalSeparator, outputDecimalSeparator) + suffix;
                                            if (primaryKey == "True")
                                            {
                                                cm.logger.log("ERROR", "CreateElements: primary key can not be true", 0);
                                            }
                                        }
                                        else
                                        {
                                            tag_value.Value = prefix + columnValue.Replace(decimalSeparator, outputDecimalSeparator) + suffix;
                                            if (primaryKey == "True")
                                            {
                                                element.TagValuesKey.Add(tag);
                                                element.TagValuesKeyOperator.Add("LIKE".Equals(primaryKeyOperator) ? "LIKE" : "=");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        cm.logger.log("ERROR", "CreateElements: decimal separator in database, column does not match with DB separators", 0);
                                    }
                                }
                                else
                                {
                                    cm.logger.log("ERROR", "CreateElements: The response is NULL for : " + columnName + " decimal separator did not change", 0);
                                }
                            }
                            else
                            {
                                if (dataType == "String" && decimalSeparator == "" && dateFormat != "")
                                {
                                    try
                                    {
                                        if (columnValue != null)
                                        {
                                            // The source date format only selects this branch.
                                            // Parsing uses DateTime.Parse with the current
                                            // culture, and the result is written with the output
                                            // date format.
                                            DateTime x = DateTime.Parse(columnValue);
                                            if (storeInNotes == "True")
                                            {
                                                tag_value.Notes = prefix + x.ToString(outputDateFormat) + suffix;
                                                if (primaryKey == "True")
                                                {
                                                    cm.logger.log("ERROR", "CreateElements: primary key can not be true", 0);
                                                }
                                            }
                                            else
                                            {
                                                tag_value.Value = prefix + x.ToString(outputDateFormat) + suffix;
                                                if (primaryKey == "True")
                                                {
                                                    element.TagValuesKey.Add(tag);
                                                    element.TagValuesKeyOperator.Add("LIKE".Equals(primaryKeyOperator) ? "LIKE" : "=");
                                                }
                                             }
                                        }
                                        else
                                        {
                                            cm.logger.log("ERROR", "CreateElements: The response is NULL for : " + columnName + " decimal separator did not change", 0);
                                        }
                                                
                                    }
                                    catch
                                    {
                                        cm.logger.log("ERROR", "CreateElements: date: " + columnValue + ".Type string, does not have a correct format", 0);
                                    }
                                }
                                else
                                {
                                    if (dataType == "Date" || dataType == "Datetime" || dataType == "Unix timestamp")
                                    {
                                        try
                                        {
                                            if (columnValue != null)
                                            {
                                                DateTime x = DateTime.Parse(columnValue);
                                                if (storeInNotes == "True")
                                                {
                                                    tag_value.Notes = prefix + x.ToString(outputDateFormat) + suffix;
                                                    if (primaryKey == "True")
                                                    {
                                                        cm.logger.log("ERROR", "CreateElements: primary key can not be true", 0);
                                                    }
                                                }
                                                else
                                                {
                                                    tag_value.Value = prefix + x.ToString(outputDateFormat) + suffix;
                                                    if (primaryKey == "True")
                                                    {
                                                        element.TagValuesKey.Add(tag);
                                                        element.TagValuesKeyOperator.Add("LIKE".Equals(primaryKeyOperator) ? "LIKE" : "=");
                                                    }
                                                }
                                                    
                                            }
                                            else
                                            {
                                                cm.logger.log("ERROR", "CreateElements: The response is NULL for : " + columnName + " datetime did not change", 0);
                                            }

                                        }
                                        catch (Exception e)
                                        {
                                            cm.logger.log("ERROR", "Exception creating the element: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]", 0);
                                        }
                                    }
                                    else
                                    {
                                        if (storeInNotes == "True")
                                        {
                                            tag_value.Notes = prefix + columnValue + suffix;
                                            if (primaryKey == "True")
                                            {
                                                cm.logger.log("ERROR", "CreateElements: primary key can not be true", 0);
                                            }
                                        }
                                        else
                                        {
                                            // In this fallback path the key is registered before
                                            // the null check. A null column therefore still counts
                                            // as a key tag, with no Value set.
                                            if (primaryKey == "True")
                                            {
                                                element.TagValuesKey.Add(tag);
                                                element.TagValuesKeyOperator.Add("LIKE".Equals(primaryKeyOperator) ? "LIKE" : "=");
                                            }
                                            if (columnValue != null)
                                                tag_value.Value = prefix + columnValue + suffix;
                                        }
                                    }
                                }
                            }

                            tag_value.Tag = tag;
                            EATagValues.Add(tag_value);
                            element.TagValues = EATagValues;

                            // Folder values from tag rules use the raw column text without prefix
                            // or suffix, unlike those from attribute rules. A duplicate level
                            // would make Add throw here, and SyncInstance's level check keeps the
                            // keys distinct.
                            if (int.Parse(hierarchicalFolderAtLevel) > 0)
                            {
                                dictPackage.Add(hierarchicalFolderAtLevel, columnValue);
                            }
                        }
                        // The timestamp tag gets the wall-clock time of this row, not the
                        // hour-truncated run time. An empty tag name skips it.
                        if (timestampTag != "")
                        {
                            TagValue tag_value = new TagValue();
                            tag_value.Tag = timestampTag;
                            tag_value.Value = DateTime.Now.ToString(cm.DEFAULT_TIMESTAMP_FORMAT);
                            EATagValues.Add(tag_value);
                            element.TagValues = EATagValues;
                        }

                        if (dictPackage.Count > 0)
                        {
                            // Levels are sorted as strings, so "10" comes before "2". Null or
                            // blank values are skipped, which shortens the path rather than
                            // leaving a gap: levels "1"="Sales" and "2"="" give ["Sales"].
                            foreach (var item in dictPackage.OrderBy(x => x.Key).ToList())
                            {
                                if (item.Value != null && item.Value.Trim().Length > 0)
                                    idsPackage.Add(item.Value);
                            }                     
                            element.PackageURL = idsPackage;
                        }
                        // Any mode other than "CSV" publishes to RabbitMQ.
                        if(cm.OPERATION_MODE == "CSV")
                        {
                            string completeCSVPath = csvm.CSVPath(mainAttributes, fileNumber);
                            
                            // A new file is created and its header written whenever the counter is
                            // zero, that is, for the first row and after each rollover.
                            if (rowsInFile == 0)
                            {
                                csvm.MakeFlatFile(completeCSVPath);
                                csvm.WriteCSVTitles(element, completeCSVPath, ";");
                            }
                            csvm.WriteInFlatFile(element, completeCSVPath, ";");
                            rowsInFile++;                          
                            // The counter resets after it passes 2000, so each CSV file holds 2001
                            // rows before fileNumber moves to the next file name.
                            if (rowsInFile > 2000)
                            {
                                rowsInFile = 0;
                                fileNumber++;
                            }                          
                        }
                        else {
                            cm.logger.log("INFO", "Send element to RabbitMQ: " + element.Name, 0);
                            // Serialized with System.Text.Json and published on the integration
                            // channel with the configured routing key. The full message is also
                            // written to the debug log.
                            string msg = System.Text.Json.JsonSerializer.Serialize(element);
                            rbMQ.Publish(msg, cm.MQ_INTEGRATION_ROUTING_KEY, rbMQ.publishChannelIntegration);
                            cm.logger.log("DEBUG", "CreateElement:" + rowNumber+ ". send element to RabbitMQ : " + msg, 0);
                        } 
                    }
                }

                // Closing the reader also closes the remote connection, as set up in
                // ExecuteRemoteSQL.
                results.Close();
                cm.logger.log("INFO", "CreateElement:" + rowNumber+" items created for Database Sync element: " + mainAttributes["nameObj"], 0);
                cm.logger.log("DEBUG",  "CreateElement: close datareader", 0);
            }
            catch (Exception ex)
            {
                cm.logger.log("ERROR", "SyncDBSerice-CreateElement exception: " + ex, 0);
            }
        }

        private static string Escape(string cadena)
        {
            if (cadena != null)
            {
                cadena.Replace("'", "''");
            }
            return cadena;
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, so a'b
        /// becomes a''b. A null value stays null.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Reads all properties of one object into a name-to-value map over its own connection,
        /// which is closed before returning. When the stored value is exactly "&lt;memo&gt;", the
        /// text is held in Notes, and that is returned instead. A repeated property name makes Add
        /// throw, and the catch logs it and returns the properties read so far.
        /// </summary>
        private Dictionary<String, String> getObjectTagValues(int ObjectID, DatabaseManager dbm)
        {
            SqlConnection connection = dbm.GetDatabaseConnection(cm.DB_SQL_ENGINE, cm.DB_CONNECTION_STRING);
            Dictionary<string, string> attributesList = new Dictionary<string, string>();


            try
            {
                // ObjectID is an integer, so it is formatted straight into the query text.
                String query = "SELECT Property,Value,Notes FROM t_objectproperties WHERE Object_ID = " + ObjectID.ToString();
                
                SqlDataReader results = dbm.ExecuteQuery(connection, query);

                if (results.HasRows)
                {

                    while (results.Read())
                    {
                        string property = results.GetString(0);
                        string value = results.IsDBNull(1) ? null : results.GetString(1);
                        string notes = results.IsDBNull(2) ? null : results.GetString(2);

                        // Every property, with its value and notes, is written to the debug log.
                        cm.logger.log("DEBUG", "getObjectTagValues["+ObjectID.ToString()+"]: ["+ property +"]="+value+"-"+notes, 0);

                        if(value != null && value.Equals("<memo>"))
                        {
                            attributesList.Add(property, notes);
                        }
                        else
                        {
                            attributesList.Add(property, value);
                        }

                    }
                }

                if (!(results.IsClosed))
                {
                    results.Close();
                }
            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", "getObjectTagValues exception: " + e.StackTrace, 0);
            }
            dbm.CloseConnection(connection);
            return attributesList;
        }
    }
}
