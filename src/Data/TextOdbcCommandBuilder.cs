using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;

namespace Evmeria.AltatecWeb.Data.Loader.ExternalTableLoader
{
    /// <summary>
    /// Builds INSERT statements from property/value dictionaries, one dictionary a row
    /// </summary>
    public static class TextOdbcCommandBuilder
    {
        /// <summary>
        /// One parameterised INSERT command a row (Firebird).
        /// </summary>
        public static List<OdbcCommand> GenerateInsertCommandCollection(List<Dictionary<string, object>> rows, string tableName)
        {
            return rows.Select(row =>
            {
                var command = new OdbcCommand("INSERT INTO " + tableName + " (" + string.Join(", ", row.Keys) + ") VALUES (" + string.Join(", ", row.Keys.Select(k => "?")) + ")");
                foreach (KeyValuePair<string, object> pair in row)
                {
                    command.Parameters.AddWithValue(pair.Key, pair.Value ?? DBNull.Value);
                }
                return command;
            }).ToList();
        }

        /// <summary>
        /// The quoted column list of the rows (PostgreSQL).
        /// </summary>
        public static string GeneratePostgresValuesCommandCollection(List<Dictionary<string, object>> rows, string tableName)
        {
            return " (" + string.Join(", ", rows[0].Keys.Select(k => "\"" + k + "\"")) + ")";
        }

        /// <summary>
        /// The value rows, each value a quoted literal (PostgreSQL).
        /// </summary>
        public static string GeneratePostgresInsertCommandCollection(List<Dictionary<string, object>> rows, string tableName)
        {
            return string.Join(", ", rows.Select(row => "(" + string.Join(", ", row.Values.Select(Literal)) + ")"));
        }

        private static string Literal(object value)
        {
            return value == null ? "NULL" : "'" + value.ToString().Replace("'", "''") + "'";
        }
    }
}
