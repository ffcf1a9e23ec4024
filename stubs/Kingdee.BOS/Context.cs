// Stand-in for the Kingdee BOS platform: the context, database types and SQL parameter that the installer uses.
namespace Kingdee.BOS
{
    public class Context
    {
        public DatabaseType DatabaseType { get; set; }

        /// <summary>
        /// The SQLite database that DBUtils opens in place of the host's SQL Server database.
        /// </summary>
        public string ConnectionString { get; set; }
    }

    public enum DatabaseType
    {
        MS_SQL_Server
    }

    public enum KDDbType
    {
        Int64
    }

    public class SqlParam
    {
        public SqlParam(string name, KDDbType type, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }
}
