/*
 * Wraps ADO.NET SqlClient to open SQL Server connections, run reader queries and non-query
 * statements, and close connections. Callers get a connection from GetDatabaseConnection, pass it
 * to ExecuteQuery or ExecuteUpdate, and release it with CloseConnection. Each outcome is logged
 * through the ConfigManager logger. Query and update failures are logged with the exception and
 * then rethrown as a new Exception, while open and close failures are only logged.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace SyncDB.core
{
    class DatabaseManager
    {
        private ConfigManager cm;

        public DatabaseManager(ConfigManager cm)
        {
            this.cm = cm;
        }

        public SqlConnection GetDatabaseConnection(String SqlEngine, String ConnectionString)
        {
            SqlConnection connection = null;

            // Any engine string other than "SQLSERVER" returns null.
            if (SqlEngine == "SQLSERVER")
            {
                connection = new SqlConnection(ConnectionString);

                try
                {
                    connection.Open();
                    cm.logger.log("DEBUG", "DatabaseManager Connection to EA - SQL Server open", 0);

                }
                catch (Exception e)
                {
                    // The connection object is still returned after a failed Open, so callers may
                    // receive one that is not open.
                    cm.logger.log("ERROR", "DatabaseManager-Exception  Can not open connection:" + e, 0);
                }

            }
            return connection;
        }

        public void CloseConnection(SqlConnection connection)
        {

            try
            {
                // A null connection raises NullReferenceException here, which is caught and
                // logged.
                connection.Close();
                cm.logger.log("DEBUG", "DatabaseManager Connection to SQL Server close", 0);

            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", "DatabaseManager-Exception  Can not close connection:" + e, 0);

            }
        }

        /// <summary>
        /// The reader is returned open; the caller owns it and must dispose it before issuing
        /// another command on the same connection. With CommandBehavior.CloseConnection, closing
        /// the reader closes the connection too.
        /// </summary>
        public SqlDataReader ExecuteQuery(SqlConnection connection, String sql, CommandBehavior behavior = CommandBehavior.Default)
        {

            SqlCommand command = new SqlCommand(sql, connection);
            // Sixty seconds for this command; ExecuteUpdate keeps the SqlCommand default timeout
            // of 30 seconds.
            command.CommandTimeout = 60;
            try
            {
                SqlDataReader reader = command.ExecuteReader(behavior);
                cm.logger.log("DEBUG", "DatabaseManager Query database successful", 0);

                return reader;

            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", "DatabaseManager-Exception Can not execute the query :" + e, 0);
                cm.logger.log("ERROR", "query is:" + sql, 0);
                // The new Exception carries no message or inner exception, so the failure details
                // exist only in the log.
                throw new Exception();
            }
        }

        public void ExecuteUpdate(SqlConnection connection, String sql)
        {

            SqlCommand command = new SqlCommand(sql, connection);
            try
            {
                // The affected-row count returned by ExecuteNonQuery is discarded.
                command.ExecuteNonQuery();
                cm.logger.log("DEBUG", "DatabaseManager Database update successful", 0);

            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", "DatabaseManager-Exception  Can not update the database :" + e, 0);
                throw new Exception();

            }
        }
    }
}
