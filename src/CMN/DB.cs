/*
 * Routes CMN calls to SqlMacros, Sql and DBUtils, and builds update and insert commands whose
 * values are bound as parameters instead of written into the SQL text. UpdateCommand and
 * InsertCommand share one path: Fields picks the dictionary keys that are not excluded, that list
 * produces the SQL text, and AddParams then binds one "@name" parameter per listed key. Because
 * the SQL text and the bound parameters come from the same list, every placeholder has its
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CMN
{
    /// <summary>
    /// The CMN names of the query helpers of SqlMacros, Sql and DBUtils, and commands whose values
    /// go in as parameters.
    /// </summary>
    public static class DB
    {
        /// <summary>
        /// One shared SqlFormat for the process; any caller can replace it because the field is
        /// public and static.
        /// </summary>
        public static SqlFormat Format = new SqlFormat();

        public static IDbCommand QueryCommand(string query, IDbConnection conn, IDbTransaction tran = null)
        {
            return SqlMacros.QueryCommand(query, conn, tran);
        }

        public static IDbCommand Select(string query, IDbConnection conn)
        {
            return SqlMacros.QueryCommand(query, conn);
        }

        public static IDbTransaction BeginTransaction(IDbConnection conn)
        {
            return DBUtils.BeginTransaction(conn);
        }

        public static bool ExecuteOnRow(IDbConnection conn, IDbTransaction tran, string query, ref string error)
        {
            // The command is built on the given connection and transaction, and Sql.ExecuteOnRow
            // reports a failure through error.
            return Sql.ExecuteOnRow(SqlMacros.QueryCommand(query, conn, tran), ref error);
        }

        public static bool InsertRow(IDbCommand cmd, ref long id, ref string error)
        {
            return Sql.InsertRow(cmd, ref id, ref error);
        }

        public static IDbCommand AddParam(IDbCommand cmd, string name, object value)
        {
            IDbDataParameter p = cmd.CreateParameter();
            // The "@" is added here, so callers pass bare column names that match the "@" + f
            // placeholders of UpdateCommand and InsertCommand.
            p.ParameterName = "@" + name;
            // DTime is unwrapped to its DateTime because the provider does not know that type, and
            // null becomes DBNull.Value, which ADO.NET sends as SQL NULL.
            p.Value = value is DTime ? ((DTime)value).Value : value ?? DBNull.Value;
            cmd.Parameters.Add(p);
            return cmd;
        }

        // update table set f=@f, ... where key=@key; the key's value is left for AddParam
        public static IDbCommand UpdateCommand(IDbConnection conn, IDbTransaction tran, string table, Dictionary<string, object> values, string exclude, string key)
        {
            List<string> fields = Fields(values, exclude);
            // With values {id, name, num}, exclude "id" and key "id", the text is "update t set
            // name=@name, num=@num where id=@id".
            string query = "update " + table + " set " + string.Join(", ", fields.Select(f => f + "=@" + f)) + " where " + key + "=@" + key;
            return AddParams(QueryCommand(query, conn, tran), fields, values);
        }

        // insert whose scalar result is the new id; inserted and updated are not used
        public static IDbCommand InsertCommand(IDbConnection conn, IDbTransaction tran, string table, Dictionary<string, object> values, string exclude, string inserted, string updated)
        {
            List<string> fields = Fields(values, exclude);
            // With fields name and num the text is "insert into t (name, num) values(@name, @num);
            // SELECT LAST_INSERT_ID();", so ExecuteScalar returns the new auto-increment id.
            string query = "insert into " + table + " (" + string.Join(", ", fields) + ") values(" + string.Join(", ", fields.Select(f => "@" + f)) + "); SELECT LAST_INSERT_ID();";
            return AddParams(QueryCommand(query, conn, tran), fields, values);
        }

        static List<string> Fields(Dictionary<string, object> values, string exclude)
        {
            // exclude must not be null. Empty entries from doubled separators are not removed, so
            // they exclude only a key that is the empty string.
            string[] excluded = exclude.Split(new char[] { ';', ',', ' ' });
            // Order follows the dictionary's enumeration, and this one list drives both the SQL
            // text and the parameters.
            return values.Keys.Where(f => !excluded.Contains(f)).ToList();
        }

        static IDbCommand AddParams(IDbCommand cmd, List<string> fields, Dictionary<string, object> values)
        {
            foreach (string f in fields)
                AddParam(cmd, f, values[f]);
            return cmd;
        }
    }
}
