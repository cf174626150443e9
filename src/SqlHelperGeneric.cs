/*
 * Runs parameterized SQL against SQL Server or SQL Server Compact. The choice comes from static
 * state that NonMWExperSystemOnly_SetInstance must set before any query runs. ParameterizedQuery
 * carries SQL text and SqlParameter objects, and CreateCommand copies each parameter's name and
 * value onto a DbParameter made by the live connection, so one query serves either provider. Each
 * Execute call opens its own connection, runs one command and disposes both, so nothing is held
 * between calls.
 */
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using LANRITOR.DataAccess.Sql;

namespace Midalin.MW.OM.DataAccess
{
    /// <summary>
    /// SQL text with its parameters.
    /// </summary>
    public class ParameterizedQuery
    {
        public string Sql { get; private set; }
        public SqlParameter[] Parameters { get; private set; }

        public ParameterizedQuery(string sql, SqlParameter[] parameters)
        {
            Sql = sql;
            Parameters = parameters;
        }
    }

    /// <summary>
    /// Runs queries against the database set by NonMWExperSystemOnly_SetInstance, opening a
    /// connection for each call.
    /// </summary>
    public static class SqlHelperGeneric
    {
        /// <summary>
        /// These are shared by every caller in the process, so a later
        /// NonMWExperSystemOnly_SetInstance call retargets all queries that follow.
        /// </summary>
        private static string connectionString;
        private static DatabaseType databaseType;

        public static void NonMWExperSystemOnly_SetInstance(string dbConnectionString, DatabaseType dbType)
        {
            connectionString = dbConnectionString;
            databaseType = dbType;
        }

        /// <summary>
        /// Returns the first column of the first row, or null when there is no row.
        /// </summary>
        public static object ExecuteScalar(ParameterizedQuery query)
        {
            using (DbConnection connection = CreateConnection())
            using (DbCommand command = CreateCommand(connection, query, -1))
            {
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Returns the number of rows affected. A timeout of -1 keeps the provider's default.
        /// </summary>
        public static int ExecuteNonQuery(ParameterizedQuery query, int timeout)
        {
            using (DbConnection connection = CreateConnection())
            using (DbCommand command = CreateCommand(connection, query, timeout))
            {
                return command.ExecuteNonQuery();
            }
        }

        private static DbConnection CreateConnection()
        {
            DbConnection connection;
            // Any DatabaseType other than SqlServerCe falls through to SqlConnection.
            if (databaseType == DatabaseType.SqlServerCe)
            {
                connection = new SqlCeConnection(connectionString);
            }
            else
            {
                connection = new SqlConnection(connectionString);
            }
            // The connection is opened here, before the command is made, so both Execute methods
            // receive a ready connection.
            connection.Open();
            return connection;
        }

        private static DbCommand CreateCommand(DbConnection connection, ParameterizedQuery query, int timeout)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = query.Sql;
            // ExecuteScalar always passes -1. Any other value, including 0, is set on the command.
            if (timeout != -1)
            {
                command.CommandTimeout = timeout;
            }
            // Only ParameterName and Value are copied, so the provider infers the type from the
            // value. A null Parameters array throws on this foreach.
            foreach (SqlParameter parameter in query.Parameters)
            {
                DbParameter commandParameter = command.CreateParameter();
                commandParameter.ParameterName = parameter.ParameterName;
                commandParameter.Value = parameter.Value;
                command.Parameters.Add(commandParameter);
            }
            return command;
        }
    }
}
