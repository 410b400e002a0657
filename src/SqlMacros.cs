/*
 * Builds IDbCommand objects and SQL text from dictionaries of column values. The command builders
 * create a command on the given connection, set its text or procedure name and attach the
 * transaction. SqlValue renders one value as an SQL literal: strings are quoted with backslash
 * escaping, dates are formatted through DTime, and other values use the invariant culture. The
 * update and insert builders join those literals into complete statements.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using CMN;
using DBMapper;

public class SqlMacros
{
	public static IDbCommand LoadListSelect(IDbConnection conn, IDbTransaction tran, string table)
	{
		IDbCommand cmd = conn.CreateCommand();
		cmd.CommandType = CommandType.Text;
		// The table name is placed directly into the command text.
		cmd.CommandText = string.Format("SELECT * from {0}", table);
		cmd.Transaction = tran;
		return cmd;
	}

	public static IDbCommand QueryCommand(string query, IDbConnection conn, IDbTransaction tran = null)
	{
		IDbCommand cmd = conn.CreateCommand();
		cmd.CommandType = CommandType.Text;
		cmd.CommandText = query;
		cmd.Transaction = tran;
		return cmd;
	}

	public static IDbCommand ProcedureCommand(IDbConnection conn, IDbTransaction tran, string procName)
	{
		IDbCommand cmd = conn.CreateCommand();
		cmd.CommandType = CommandType.StoredProcedure;
		cmd.CommandText = procName;
		cmd.Transaction = tran;
		return cmd;
	}

	public static string AsString(object value)
	{
		string result = "";
		if (value != null)
		{
			if (value.GetType() == typeof(string))
			{
				result = string.Format("{0}", value);
			}
			else
				if (value.GetType() == typeof(DTime))
				{
					// Dates go through DTime.Toyyyy_MM_ddHHmmSS with "-" as separator. Values are
					// never quoted, and other types use the current culture, unlike SqlValue.
					result = string.Format("{0}", DTime.Toyyyy_MM_ddHHmmSS(value as DTime, "-"));
				}
				else
					if (value.GetType() == typeof(DateTime))
					{
						result = string.Format("{0}", DTime.Toyyyy_MM_ddHHmmSS(new DTime((DateTime)value), "-"));
					}
					else
						result = string.Format("{0}", value);
		}
		return result;
	}

	public static string SqlValue(object value)
	{
		string result = "";
		if (value == null)
		{
			result = "null";
		}
		else
		{
			if (value.GetType() == typeof(string))
			{
				string text = string.Format("{0}", value);
				// Backslashes are doubled before quotes are escaped, so it's becomes 'it\'s' and
				// a\b becomes 'a\\b'. In the other order the backslash added for a quote would be
				// doubled again.
				text = text.Replace("\\", "\\\\").Replace("'", "\\'");
				result = "'" + text + "'";
			}
			else
				if (value.GetType() == typeof(DTime))
				{
					result = string.Format("'{0}'", DTime.Toyyyy_MM_ddHHmmSS(value as DTime, "-"));
				}
				else
					if (value.GetType() == typeof(DateTime))
					{
						result = string.Format("'{0}'", DTime.Toyyyy_MM_ddHHmmSS(new DTime((DateTime)value), "-"));
					}
					else
						result = string.Format(CultureInfo.InvariantCulture, "{0}", value);
		}
		return result;
	}
	public static string SqlValue(object value, string name, TableFormat format)
	{
		string result = "";
		if (value == null)
		{
			result = "null";
		}
		else
		{
			// Declared Integer or Double fields are written unquoted. String and Text fields are
			// quoted and escaped even when the value is not a string. Other declared types fall
			// back to SqlValue(value).
			if (format.FieldTypes.ContainsKey(name))
			{
				switch (format.FieldTypes[name])
				{
					case TableFormat.Type.Integer:
					case TableFormat.Type.Double:
					result = string.Format(CultureInfo.InvariantCulture, "{0}", value);
					break;
					case TableFormat.Type.String:
					case TableFormat.Type.Text:
					result = string.Format("'{0}'", string.Format("{0}", value).Replace("\\", "\\\\").Replace("'", "\\'"));
					break;
					default:
					result = SqlValue(value);
					break;
				}
			}
			else
			if (value.GetType() == typeof(string))
			{
				result = string.Format("'{0}'", string.Format("{0}", value).Replace("\\", "\\\\").Replace("'", "\\'"));
			}
			else
			{
				// Undeclared non-string values, including DTime, are formatted with {0} and no
				// quotes rather than through DTime.
				result = string.Format(CultureInfo.InvariantCulture, "{0}", value);
			}
		}
		return result;
	}

	// update query
	public static string UpdateFieldsQuery(string table, Dictionary<string, object> values, uint id, string include)
	{
		string query = "";
		// include is split on semicolons, commas and spaces. With include "name,qty" and values
		// {id:7,name:"A",qty:3} for table t, the result is "update t set name='A',qty=3 where id =
		// 7". If no key matches, an empty string is returned.
		List<string> fields = new List<string>(include.Split(new Char[] { ';', ',', ' ' }));
		List<string> setList = new List<string>();
		foreach (string member in values.Keys)
		{
			if (fields.Contains(member))
				setList.Add(member + "=" + SqlValue(values[member]));
		}
		if (setList.Count > 0)
		{
			query += "update " + table + " set ";
			query += string.Join(",", setList.ToArray());
			query += " where id = " + id;
		}
		return query;
	}

	// update query
	public static string UpdateQuery(string table, Dictionary<string, object> values, uint id, string exclude)
	{
		string query = "";
		// The reverse of UpdateFieldsQuery: every key except the listed ones is set, and no
		// remaining key gives an empty string.
		List<string> fieldExclusions = new List<string>(exclude.Split(new Char[] { ';', ',', ' ' }));
		List<string> setList = new List<string>();
		foreach (string member in values.Keys)
		{
			if (!fieldExclusions.Contains(member))
				setList.Add(member + "=" + SqlValue(values[member]));
		}
		if (setList.Count > 0)
		{
			query += "update " + table + " set ";
			query += string.Join(",", setList.ToArray());
			query += " where id = " + id;
		}
		return query;
	}

	// insert query
	public static string InsertQuery(string table, Dictionary<string, object> vals, string exclude)
	{
		// Appends MySQL's SELECT LAST_INSERT_ID(), so ExecuteScalar on this text returns the new
		// key, as InsertRow expects.
		return InsertWithIDQuery(table, vals, exclude) + "; SELECT LAST_INSERT_ID(); ";
	}
	// insert query with id
	public static string InsertWithIDQuery(string table, Dictionary<string, object> vals, string exclude)
	{
		List<string> members = new List<string>();
		List<string> values = new List<string>();
		// exclude must not be null, since Split is called on it. Table t with {id:0,name:"A"} and
		// exclude "id" gives INSERT INTO t (name) VALUES('A').
		List<string> fieldExclusions = new List<string>(exclude.Split(new Char[] { ';', ',', ' ' }));
		foreach (string member in vals.Keys)
		{
			if (!fieldExclusions.Contains(member))
			{
				members.Add(member);
				values.Add(SqlValue(vals[member]));
			}
		}
		return string.Format("INSERT INTO {0} ({1}) VALUES({2})", table, string.Join(",", members.ToArray()), string.Join(",", values.ToArray()));
	}
}
