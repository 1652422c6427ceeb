/*
 * Static pass-throughs to the Database passed in each call, so callers name the database per call
 * instead of holding it. No method adds logic of its own, and each DB-prefixed method does exactly
 * what its unprefixed twin does. The class is not static, so MySqlDataAccess can derive from it
 * and offer the same calls under its own name.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace IL.Common
{
    /// <summary>
    /// Static forms of the Database calls; each hands on to the Database it is given.
    /// </summary>
    public class SqlDataAccess
    {
        public static DbCommand GetSqlStringCommand(Database db, string sql)
        {
            return db.GetSqlStringCommand(sql);
        }

        public static DbCommand DBGetSqlStringCommand(Database db, string sql)
        {
            return db.GetSqlStringCommand(sql);
        }

        public static void AddInParameter(Database db, DbCommand command, string name, DbType dbType, object value)
        {
            db.AddInParameter(command, name, dbType, value);
        }

        public static object ExecuteScalar(Database db, DbCommand command)
        {
            return db.ExecuteScalar(command);
        }

        public static object ExecuteScalar(Database db, CommandType commandType, string sql)
        {
            // The text becomes a command inside Database, so no parameters can be bound; values
            // from input belong in the DbCommand overload.
            return db.ExecuteScalar(commandType, sql);
        }

        public static object DBExecuteScalar(Database db, DbCommand command)
        {
            return db.ExecuteScalar(command);
        }

        public static int ExecuteNonQuery(Database db, DbCommand command)
        {
            return db.ExecuteNonQuery(command);
        }

        public static int DBExecuteNonQuery(Database db, DbCommand command)
        {
            return db.ExecuteNonQuery(command);
        }

        public static IDataReader ExecuteReader(Database db, DbCommand command)
        {
            // The caller owns the returned reader and must dispose it to release its connection.
            return db.ExecuteReader(command);
        }
    }
}
