// Stand-in for the Kingdee BOS data layer: runs the statements on SQLite through Microsoft.Data.Sqlite
// in place of SQL Server. A statement not marked /*dialect*/ is in SQL Server form and is turned into SQLite's.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS.Orm.DataEntity;
using Microsoft.Data.Sqlite;

namespace Kingdee.BOS.App.Data
{
    public static class DBUtils
    {
        public static T ExecuteScalar<T>(Context ctx, string sql, T defaultValue = default(T))
        {
            using (SqliteConnection cn = Open(ctx))
            {
                object value = Command(cn, sql).ExecuteScalar();
                return value == null || value is DBNull ? defaultValue : (T)Convert.ChangeType(value, typeof(T));
            }
        }

        public static void Execute(Context ctx, string sql)
        {
            using (SqliteConnection cn = Open(ctx))
            {
                Command(cn, sql).ExecuteNonQuery();
            }
        }

        public static List<DynamicObject> ExecuteDynamicObject(Context ctx, string sql)
        {
            List<DynamicObject> rows = new List<DynamicObject>();
            using (IDataReader reader = ExecuteReader(ctx, sql))
            {
                while (reader.Read())
                {
                    DynamicObject row = new DynamicObject();
                    for (int i = 0; i < reader.FieldCount; i++)
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    rows.Add(row);
                }
            }
            return rows;
        }

        public static IDataReader ExecuteReader(Context ctx, string sql, params SqlParam[] parameters)
        {
            SqliteCommand cmd = Command(Open(ctx), sql);
            foreach (SqlParam p in parameters)
                cmd.Parameters.AddWithValue(p.Name.TrimStart('@', ':'), p.Value);//without its prefix the name binds @FID and :FID alike
            return cmd.ExecuteReader(CommandBehavior.CloseConnection);
        }

        /// <summary>
        /// Inserts every row of the table into the database table of its TableName, by column name.
        /// </summary>
        public static void BulkCopy(Context ctx, DataTable dt, bool option)
        {
            string[] names = dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
            using (SqliteConnection cn = Open(ctx))
            using (SqliteTransaction tx = cn.BeginTransaction())
            {
                SqliteCommand cmd = Command(cn, string.Format("INSERT INTO {0}({1}) VALUES(@{2})", dt.TableName, string.Join(",", names), string.Join(",@", names)));
                cmd.Transaction = tx;
                foreach (DataRow row in dt.Rows)
                {
                    cmd.Parameters.Clear();
                    foreach (string name in names)
                        cmd.Parameters.AddWithValue(name, row[name]);
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        private static SqliteConnection Open(Context ctx)
        {
            SqliteConnection cn = new SqliteConnection(ctx.ConnectionString);
            cn.Open();
            return cn;
        }

        private static SqliteCommand Command(SqliteConnection cn, string sql)
        {
            SqliteCommand cmd = cn.CreateCommand();
            cmd.CommandText = sql.StartsWith("/*dialect*/") ? sql : ToSqlite(sql);
            return cmd;
        }

        /// <summary>
        /// The SQL Server forms that the host's SQL holds, in SQLite's: IF NOT EXISTS(...)INSERT, N'...' and TRUNCATE TABLE.
        /// </summary>
        private static string ToSqlite(string sql)
        {
            sql = Regex.Replace(sql, @"IF NOT EXISTS\s*\((.+?)\)\s*INSERT INTO\s+(\w+\s*\([^)]*\))\s*VALUES\s*\((.+?)\)", "INSERT INTO $2 SELECT $3 WHERE NOT EXISTS($1)", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(?<![\w'])N'", "'");
            return Regex.Replace(sql, @"TRUNCATE TABLE", "DELETE FROM", RegexOptions.IgnoreCase);
        }
    }
}
