/*
 * Keeps one shared connection string provider in a static, settable slot; the default subclass
 * holds a connection string and provider name that stay fixed after construction.
 */
namespace LANRITOR.DataAccess.Sql
{
    public enum DatabaseType
    {
        SqlServer,
        SqlServerCe
    }

    /// <summary>
    /// The connection string that the data access code of this process uses.
    /// </summary>
    public abstract class ConnectionStringProvider
    {
        /// <summary>
        /// Null until some code assigns it; each assignment replaces the provider for every later
        /// reader.
        /// </summary>
        public static ConnectionStringProvider CurrentProvider { get; set; }
    }

    public class DefaultConnectionStringProvider : ConnectionStringProvider
    {
        public string ConnectionString { get; private set; }
        public string ProviderName { get; private set; }

        public DefaultConnectionStringProvider(string connectionString, string providerName)
        {
            ConnectionString = connectionString;
            ProviderName = providerName;
        }
    }
}
