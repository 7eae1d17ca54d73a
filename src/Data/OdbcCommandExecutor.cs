/*
 * Runs SQL on the reporting database over ODBC, opening a new connection from the ConnectionString
 * setting for each call and closing it when the call ends. Queries return a filled DataSet or a
 * single value. The procedure helpers build a command text and pass it to ExecuteNonQuery, which
 * binds at most one positional parameter. ExecuteBlock runs a list of commands on one connection
 * and transaction, while PGExecuteBlock sends a whole transaction as one text and turns an ODBC
 * refusal into a log line and false.
 */
using Evmeria.AltatecWeb.Logging;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Odbc;

namespace Evmeria.AltatecWeb.Data.Loader.ExternalTableLoader
{
    /// <summary>
    /// Runs SQL on the reporting database through the ODBC connection string in the setting ConnectionString
    /// </summary>
    public static class OdbcCommandExecutor
    {
        public static DataSet ExecuteQuery(string sql)
        {
            using (OdbcConnection connection = Open())
            using (var adapter = new OdbcDataAdapter(sql, connection))
            {
                var result = new DataSet();
                // Fill adds one table for each result set. A statement with no result set, such as
                // the CREATE INDEX the tests send here, leaves the DataSet with no tables.
                adapter.Fill(result);
                return result;
            }
        }

        public static object ExecuteScalar(string sql)
        {
            using (OdbcConnection connection = Open())
            using (var command = new OdbcCommand(sql, connection))
            {
                // ExecuteScalar returns the first column of the first row, null when there is no
                // row, and DBNull for a SQL NULL.
                return command.ExecuteScalar();
            }
        }

        public static void ExecuteNonParameterSP(string name)
        {
            ExecuteNonQuery("EXECUTE PROCEDURE " + name, null);
        }

        public static void FB_ExecuteDeletePatientSP(string name, string patid)
        {
            // ODBC binds parameters by position, so the single "?" takes patid whatever name the
            // parameter is given.
            ExecuteNonQuery("EXECUTE PROCEDURE " + name + " ?", patid);
        }

        public static void PG_ExecuteDeletePatientSP(string patid)
        {
            ExecuteNonQuery("SELECT DELETE_PATIENTS(?);", patid);
        }

        /// <summary>
        /// Runs the commands in one transaction.
        /// </summary>
        public static void ExecuteBlock(List<OdbcCommand> commands)
        {
            using (OdbcConnection connection = Open())
            using (OdbcTransaction transaction = connection.BeginTransaction())
            {
                // If any command throws, Commit is never reached, and disposing the uncommitted
                // transaction rolls back the commands that already ran. An empty list commits
                // nothing.
                foreach (OdbcCommand command in commands)
                {
                    // Each command is attached here to the shared connection and transaction,
                    // because ODBC refuses commands on a connection with an open transaction
                    // unless they join it.
                    command.Connection = connection;
                    command.Transaction = transaction;
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Runs insertPrefix (BEGIN; INSERT INTO table (columns) VALUES) with the value rows in sqlStatement, and commits.
        /// </summary>
        /// <returns>false when the database refuses it</returns>
        public static bool PGExecuteBlock(string sqlStatement, string insertPrefix)
        {
            try
            {
                // The prefix carries BEGIN and this line adds COMMIT, so the server runs one
                // transaction from one text. For example, "BEGIN; INSERT INTO t (a) VALUES" plus
                // "(1),(2)" is sent as "BEGIN; INSERT INTO t (a) VALUES(1),(2); COMMIT;".
                ExecuteNonQuery(insertPrefix + sqlStatement + "; COMMIT;", null);
                return true;
            }
            catch (OdbcException e)
            {
                // Only OdbcException is caught, and a failed connection open raises one too. Other
                // exception types reach the caller.
                Logger.LogError("OdbcCommandExecutor", e.Message, false);
                return false;
            }
        }

        private static void ExecuteNonQuery(string sql, string parameter)
        {
            using (OdbcConnection connection = Open())
            using (var command = new OdbcCommand(sql, connection))
            {
                // Null means no parameter, while an empty string is still bound.
                if (parameter != null) { command.Parameters.AddWithValue("patid", parameter); }
                command.ExecuteNonQuery();
            }
        }

        private static OdbcConnection Open()
        {
            var connection = new OdbcConnection(ConfigurationManager.AppSettings["ConnectionString"]);
            connection.Open();
            return connection;
        }
    }
}
