/*
 * Maps database rows onto objects that keep their column values in a string-keyed dictionary, and
 * writes those values back. The static loaders run a command through IDataReader and build each
 * row with new T() and Read or through a Factory. They close the reader, then call InitMembers on
 * each built object with the command's connection and transaction before adding it to the caller's
 * list. IdObject stores its values in DbValues and its key in id_, and turns them into insert,
 * update and delete commands plus history records. The ...Message variants open their own
 * transaction, commit on success, and otherwise roll back and show the error text in a message
 * box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Data;
using DBMapper;
using System.Windows.Forms;
using System.Reflection;
using Common;
using TELBELIA.Persistence.Facade.Common;

public class Sql
{
	#region Read operations

	//
	// For reading all values from an object based on DataReader 
	//
	public static bool ReadAllMembers(IDataReader r, Dictionary<string, object> values, ref uint id)
	{
		try
		{
			// Walks every column of the current row. DBNull becomes null and DateTime is wrapped
			// in DTime, so the getters and SqlValue see a single date type.
			int n = r.FieldCount;
			for (int i = 0; i < n; i++)
			{
				string columnName = r.GetName(i);
				object newVal = (r[columnName] == DBNull.Value ? null : r[columnName]);
				if (newVal != null)
				{
					if (newVal.GetType() == typeof(DateTime))
					{
						newVal = new DTime((DateTime)newVal);
					}
				}
				set(columnName, newVal, values);
				// A column named exactly "id" also fills the ref id. Convert.ToUInt32 turns null
				// into 0. A negative or non-numeric id throws, so the catch returns false with the
				// dictionary only partly filled.
				if (columnName == "id")
				{
					id = Convert.ToUInt32(newVal);
				}
			}
			return true;
		}
		catch (Exception)
		{
		}
		return false;
	}

	// Copy values from one dictionary to the other excluding some fields if specified
	public static void copy(Dictionary<string, object> from, Dictionary<string, object> to, string exclude = null)
	{
		// The target is emptied first, so it ends up holding only the copied keys. exclude is
		// split on commas and spaces: "id, userrec" gives {"id","","userrec"}, the empty entry
		// matches no key, and only id and userrec are skipped.
		to.Clear();
		string[] exc = (exclude == null ? null : exclude.Split(new char[] { ',', ' ' }));

		foreach (string key in from.Keys)
		{
			if (exc == null || !exc.Contains(key))
			{
				to[key] = from[key];
			}
		}
	}

	//
	// Generic interface to get value of a member from dictionary with their values, where dictionary is commonly coming from database as in ReadAllMembers()
	//
	static object get(string member, Dictionary<string, object> values)
	{
		// A missing key and a stored null both come back as null, so callers cannot tell them
		// apart.
		if (!values.ContainsKey(member))
			return null;
		return values[member];
	}

	static void set(string member, object value, Dictionary<string, object> values)
	{
		values[member] = value;
	}

	//
	// Specific member accessor for integer data type
	//
	public static uint getUInt(string member, uint def, Dictionary<string, object> values)
	{
		// A missing or null value yields def. Anything else goes through Convert.ToUInt32, so the
		// string "12" gives 12 and a negative number throws.
		object val = get(member, values);
		if (val == null)
			return def;
		return Convert.ToUInt32(val);
	}
	//
	// Specific member accessor for integer data type
	//
	public static uint getUInt(string member, Dictionary<string, object> values)
	{
		return getUInt(member, 0, values);
	}
	public static int getInt(string member, Dictionary<string, object> values)
	{
		return getInt(member, 0, values);
	}
	public static int getInt(string member, int def, Dictionary<string, object> values)
	{
		object val = get(member, values);
		if (val == null)
			return def;
		return Convert.ToInt32(val);
	}

	public static string getString(string member, Dictionary<string, object> values)
	{
		// Uses as, so a number or DTime stored under the member comes back null rather than
		// converted.
		return get(member, values) as string;
	}


	public static bool LoadIdList(string field, string query, IDbConnection conn, IDbTransaction tran, List<uint> result)
	{
		// result is cleared first, so it holds only ids from this query. Each id is the named
		// field of one row loaded by DBObject.LoadList, and that call's success flag is returned.
		result.Clear();

		//
		// Query for ids
		//
		IDbCommand cmd = SqlMacros.QueryCommand(query, conn, tran);

		//
		// Load list with ids
		//
		DBObject.List_t objList = new DBObject.List_t();
		bool loaded = DBObject.LoadList(cmd, objList);
		foreach (DBObject obj in objList)
		{
			result.Add(obj.getUInt(field));
		}
		return loaded;
	}

	public static bool LoadDict<T>(IDbConnection conn, IDbTransaction tran, string query, Dictionary<uint, T> results, Factory<T> factory)
	where T : IdObject<T>, new()
	{
		List<T> items = new List<T>();
		bool result = LoadList<T>(conn, tran, query, items, factory);
		if (result)
		{
			foreach (T item in items)
			{
				// Dictionary.Add throws on an id already present, whether from earlier contents of
				// results or a duplicate row. That exception is not caught here.
				results.Add(item.Id, item);
			}
		}
		return result;
	}

	// 
	// Generic query that load list of objects stored in the result list
	//
	public static bool LoadList<T>(IDbConnection conn, IDbTransaction tran, string query, List<T> results)
	where T : BaseObject<T>, new()
	{
		return LoadList<T>(conn, tran, query, results, null);
	}

	// 
	// Generic query that load list of objects stored in the result list
	// Uses factory method to create results
	//
	public static bool LoadList<T>(IDbConnection conn, IDbTransaction tran, string query, List<T> results, Factory<T> factory)
	where T : BaseObject<T>, new()
	{
		return LoadList<T>(SqlMacros.QueryCommand(query, conn, tran), results, factory);
	}
	/// <summary>
	/// Runs on DBUtils.OpenConnection with no transaction and no factory.
	/// </summary>
	public static bool LoadList<T>(string query, List<T> results)
	where T : BaseObject<T>, new()
	{
		return LoadList<T>(SqlMacros.QueryCommand(query, DBUtils.OpenConnection, null), results);
	}

	// 
	// Generic query that load list of objects that have only one Read() entry parameter
	//
	public static bool LoadList<T>(IDbCommand cmd, List<T> results)
	where T : BaseObject<T>, new()
	{
		return LoadList<T>(cmd, results, null);
	}

	// 
	// Generic query that load list of objects, created by the factory when one is given
	//
	public static bool LoadList<T>(IDbCommand cmd, List<T> results, Factory<T> factory)
	where T : BaseObject<T>, new()
	{
		// T must be factored by actual type
		try
		{
			// Rows are gathered into objs and the reader is closed before any InitMembers call,
			// because InitMembers is handed the same connection and transaction and runs only
			// after this reader is done.
			List<T> objs = new List<T>();
			IDataReader r = cmd.ExecuteReader();
			// Read all values first
			while (r.Read())
			{
				T obj = default(T);
				if (factory == null)
				{
					// Without a factory, each row becomes a new T whose Read decides whether it is
					// kept. Rows for which Read returns false are dropped without error.
					obj = new T();
					if (obj.Read(r))
						objs.Add(obj);
				}
				else
				{
					// With a factory, Create reads the row itself, and a null result drops the
					// row.
					obj = factory.Create(r);
					if (obj != null)
						objs.Add(obj);
				}
			}
			r.Close();
			// Load sub items and record that on the results
			foreach (T obj in objs)
			{
				// An object whose InitMembers fails is left out but does not fail the call.
				// results is appended to, not cleared, so earlier contents remain.
				if (obj.InitMembers(cmd.Connection, cmd.Transaction))
					results.Add(obj);
			}
			// True means the command ran, even if no row was kept. Any exception, from the query,
			// a cast inside Read or InitMembers, gives false, and objects already appended stay in
			// results.
			return true;
		}
		catch (Exception)
		{
		}
		return false;
	}

	// 
	// Generic query that load one object that has only one Read() entry parameter
	//
	public static bool LoadOne<T>(IDbCommand cmd, ref T result)
	where T : BaseObject<T>, new()
	{
		return LoadOne<T>(cmd, ref result, null);
	}

	public static bool LoadOne<T>(IDbCommand cmd, ref T result, Factory<T> factory)
	where T : BaseObject<T>, new()
	{
		try
		{
			IDataReader r = cmd.ExecuteReader();
			if (r.Read())
			{
				// Only the first row is used. With the base Factory, Create has already called
				// Read, so Read runs a second time on the same row here.
				T item = (factory == null ? new T() : factory.Create(r));
				if (item != null && item.Read(r))
				{
					r.Close();
					if (item.InitMembers(cmd.Connection, cmd.Transaction))
					{
						// result is replaced only on full success; on any failure it keeps the
						// caller's value.
						result = item;
						return true;
					}
					else
						return false;
				}
			}
			r.Close();
		}
		catch (Exception)
		{
		}
		return false;
	}

	// 
	// Generic query that load one object that has only one Read() entry parameter
	//
	public static bool LoadOne<T>(IDbCommand cmd, T t)
	where T : BaseObject<T>, new()
	{
		return LoadOne(cmd, t, false);
	}

	/// <summary>
	/// Fills the caller's instance in place. An empty result returns NoResultAccepted, so passing
	/// true treats a missing row as success. A row that Read rejects, a failed InitMembers or an
	/// exception returns false.
	/// </summary>
	public static bool LoadOne<T>(IDbCommand cmd, T t, bool NoResultAccepted)
	where T : BaseObject<T>, new()
	{
		try
		{
			IDataReader r = cmd.ExecuteReader();
			if (r.Read())
			{
				if (t.Read(r))
				{
					r.Close();
					if (t.InitMembers(cmd.Connection, cmd.Transaction))
					{
						return true;
					}
					else
						return false;
				}
				r.Close();
			}
			else
			{
				r.Close();
				return NoResultAccepted;
			}
		}
		catch (Exception)
		{
		}
		return false;
	}

	/// <summary>
	/// The column must box exactly a uint, because the (uint) unboxing fails for int or long. Only
	/// 1 is true; null and every other number give false.
	/// </summary>
	public static void ReadBoolUInt(IDataReader r, string field, ref bool dest)
	{
		if (r[field] == DBNull.Value)
		{
			dest = false;
			return;
		}
		uint val = (uint)r[field];
		dest = (val == 1);
	}

	/// <summary>
	/// Converts any numeric column type through Convert. The overloads with a default, and the
	/// other Read helpers, unbox instead and need the column's exact CLR type.
	/// </summary>
	public static void ReadUInt(IDataReader r, string field, ref uint dest)
	{
		dest = Convert.ToUInt32(r[field]);
	}
	public static void ReadUInt(IDataReader r, string field, ref uint dest, uint def)
	{
		dest = (r[field] == DBNull.Value ? def : (uint)r[field]);
	}

	public static void ReadLong(IDataReader r, string field, ref long dest)
	{
		dest = (long)r[field];
	}
	public static void ReadLong(IDataReader r, string field, ref long dest, long def)
	{
		dest = (r[field] == DBNull.Value ? def : (long)r[field]);
	}

	public static void ReadULong(IDataReader r, string field, ref ulong dest)
	{
		dest = (ulong)r[field];
	}
	public static void ReadULong(IDataReader r, string field, ref ulong dest, ulong def)
	{
		dest = (r[field] == DBNull.Value ? def : (ulong)r[field]);
	}

	public static void ReadInt(IDataReader r, string field, ref int dest)
	{
		dest = (int)r[field];
	}
	public static void ReadInt(IDataReader r, string field, ref int dest, int def)
	{
		dest = (r[field] == DBNull.Value ? def : (int)r[field]);
	}
	/// <summary>
	/// DBNull maps to an empty int? rather than to a default number.
	/// </summary>
	public static void ReadIntOrNull(IDataReader r, string field, ref int? dest)
	{
		dest = (r[field] == DBNull.Value ? new int?() : (int)r[field]);
	}

	public static void ReadFloat(IDataReader r, string field, ref float dest)
	{
		dest = (float)r[field];
	}
	public static void ReadFloat(IDataReader r, string field, ref float dest, float def)
	{
		dest = (r[field] == DBNull.Value ? def : (float)r[field]);
	}

	public static void ReadString(IDataReader r, string field, ref string dest)
	{
		dest = (string)r[field];
	}
	public static void ReadString(IDataReader r, string field, ref string dest, string def)
	{
		dest = (r[field] == DBNull.Value ? def : (string)r[field]);
	}

	public static void ReadDateTime(IDataReader r, string field, ref DateTime dest, DateTime def)
	{
		dest = (r[field] == DBNull.Value ? def : (DateTime)r[field]);
	}
	public static void ReadDateTime(IDataReader r, string field, ref DateTime dest)
	{
		dest = (DateTime)r[field];
	}
	/// <summary>
	/// DBNull gives null, not a DTime holding a default date.
	/// </summary>
	public static void ReadDTime(IDataReader r, string field, ref DTime dest)
	{
		dest = (r[field] == DBNull.Value ? null : new DTime((DateTime)r[field]));
	}
	#endregion
	/// <summary>
	/// Starts from format.UsedFields when that is set, otherwise from every reader column, then
	/// removes each name in UnUsedFields. No copy is made here, so with UsedFields set the removals
	/// apply to the list it returned.
	/// </summary>
	public static List<string> FieldList(IDataReader r, CMN.TableFormat format)
	{
		int num = r.FieldCount;
		List<string> names = format.UsedFields;
		if (names == null)
		{
			names = new List<string>();
			for (int i = 0; i < num; i++)
			{
				names.Add(r.GetName(i));
			}
		}

		if (format.UnUsedFields != null)
		{
			foreach (string fld in format.UnUsedFields)
			{
				names.Remove(fld);
			}
		}
		return names;
	}

	/// <summary>
	/// query execution operations
	/// </summary>
	public static bool ExecuteOnRow(string query, ref string error)
	{
		// Runs on DBUtils.OpenConnection without a transaction.
		return ExecuteOnRow(SqlMacros.QueryCommand(query, DBUtils.OpenConnection, null), ref error);
	}

	public static int DeleteRows(IDbCommand cmd, ref string error)
	{
		// Returns the affected row count, which is 0 when nothing matched. Only an exception gives
		// -1, and then error holds the command text, a newline and the exception message.
		error = "";
		try
		{
			return cmd.ExecuteNonQuery();
		}
		catch (Exception ex)
		{
			error = ex.Message;
		}
		error = cmd.CommandText + "\nerror: " + error;
		return -1;
	}

	public static bool ExecuteOnRow(IDbCommand cmd, ref string error)
	{
		error = "";
		try
		{
			// Success needs at least one affected row. A statement that matches nothing returns
			// false, with error holding the command text followed by an empty message.
			if (cmd.ExecuteNonQuery() >= 1)
			{
				return true;
			}
		}
		catch (Exception ex)
		{
			error = ex.Message;
		}
		error = cmd.CommandText + "\nerror: " + error;
		return false;
	}

	public static bool InsertRow(IDbCommand cmd, ref long id, ref string error)
	{
		error = "";
		try
		{
			// Expects the new key as the scalar, as produced by the trailing SELECT
			// LAST_INSERT_ID() of SqlMacros.InsertQuery. A null scalar converts to 0, and any
			// value not above 0 returns false and leaves id untouched.
			long val = Convert.ToInt64(cmd.ExecuteScalar());
			if (val > 0)
			{
				id = val;
				return true;
			}
		}
		catch (Exception ex)
		{
			error = ex.Message;
		}
		error = cmd.CommandText + "\nerror: " + error;
		return false;
	}

	public interface IMembers
	{
		object get(string member);
		void set(string member, object value);
	}

	//
	// Represents database oriented entity with generic methods for initiation and insup
	//
	public abstract class BaseObject<T> where T : BaseObject<T>, new()
	{
		/// <summary>
		/// Fills the object from the reader's current row; the loaders drop the object when this
		/// returns false.
		/// </summary>
		public abstract bool Read(IDataReader r);

		/// <summary>
		/// Called by the loaders after the reader is closed, with the command's connection and
		/// transaction; returning false drops the object from the results.
		/// </summary>
		public virtual bool InitMembers(IDbConnection conn, IDbTransaction tran)
		{
			return true;
		}

		public class List_t : List<T>
		{
		}

		public class Dict_t : Dictionary<uint, T>
		{
			/// <summary>
			/// A missing id yields default(T) instead of the KeyNotFoundException the indexer would
			/// throw.
			/// </summary>
			public T Get(uint id)
			{
				if (!ContainsKey(id))
					return default(T);
				return this[id];
			}
		}

		public static bool LoadList(IDbCommand cmd, List_t results)
		{
			return Sql.LoadList<T>(cmd, results);
		}
		public static bool LoadOne(IDbCommand cmd, ref T result)
		{
			return Sql.LoadOne<T>(cmd, ref result);
		}
	}
	public interface BaseIdObject
	{
		uint GetId();
	}

	public interface HistoryObject
	{
		string GetHistoryValue();
		uint GetHistoryId();
		uint GetHistoryType();
		int GetHistoryRefValue();
	}

	// Factory method to create entities from DataReader
	public class Factory<T> where T : BaseObject<T>, new()
	{
		// Factory method for create entities
		public virtual T Create(IDataReader r)
		{
			T obj = new T();
			if (!obj.Read(r))
				return default(T);
			return obj;
		}
		public virtual T Create()
		{
			return new T();
		}
	}

	//
	// Represents DataBase oriented entity with system id field 
	//
	public abstract class IdObject<T> : BaseObject<T>, IMembers, BaseIdObject, HistoryObject where T : BaseObject<T>, new()
	{

		public virtual string ToXML(string tag, string fields = null)
		{
			// The id goes into an attribute and DbValues, packed by CMN.Utils.PackRecord with the
			// optional fields filter, goes Base64-encoded into the element text; FromXML reverses
			// this.
			return "<" + tag + " id='" + Id + "'>" + Convert.ToBase64String(CMN.Utils.PackRecord(DbValues, fields)) + "</" + tag + ">";
		}

		public virtual bool FromXML(XmlTextReader reader, ref string err)
		{
			try
			{
				// A missing id attribute converts to 0. id_ is set before unpacking, so a failed
				// unpack still leaves the new id in place.
				id_ = Convert.ToUInt32(reader.GetAttribute("id"));
				return CMN.Utils.UnpackRecord(DbValues, Convert.FromBase64String(reader.ReadString()));
			}
			catch (Exception ex)
			{
				err = ex.Message;
			}
			return false;
		}

		string dbtable_ = null;

		public uint GetId()
		{
			return id_;
		}

		public virtual string GetHistoryValue()
		{
			// Each entry is name<=>value through AsString, joined by <;>; {name:"A", qty:3} gives
			// "name<=>A<;>qty<=>3", in dictionary enumeration order.
			List<string> setList = new List<string>();
			foreach (string member in DbValues.Keys)
			{
				setList.Add(member + "<=>" + SqlMacros.AsString(DbValues[member]));
			}
			return string.Join("<;>", setList.ToArray());
		}

		public virtual int GetHistoryRefValue()
		{
			return 0;
		}
		public uint GetHistoryId()
		{
			return this.id_;
		}

		public virtual uint GetHistoryType()
		{
			return 0;
		}

		// Record Access methods
		public virtual bool DBDelete(IDbConnection conn, IDbTransaction tran, ref string err)
		{
			bool result = false;
			// Needs a stored id and a table name, otherwise returns false without a query. A
			// delete matching no row still succeeds, because DeleteRows returns 0 rather than -1,
			// and history removal then runs.
			if (this.Id > 0 && this.DBTable() != null)
			{
				result = Sql.DeleteRows(SqlMacros.QueryCommand("delete from " + this.DBTable() + "  where id = " + this.Id, conn, tran), ref err) >= 0;
				result = (result ? CMN.HistoryRecord.RemoveItem(this, conn, tran, ref err) : result);
			}
			return result;
		}

		//
		// Update operation with error reporting
		//
		public bool DBUpdateMessage(IDbConnection conn, string[] member, object[] values)
		{
			IDbTransaction tran = DBUtils.BeginTransaction(conn);
			string error = "";

			// Members and values pair by index. Lengths that differ fail before any update, roll
			// back the unused transaction and show an empty message.
			bool result = (member.Length == values.Length);

			if (result)
			{
				for (int i = 0; i < values.Length; i++)
				{
					// Stops at the first failed member. The rollback undoes earlier updates in the
					// database, but the values DBUpdate already copied into DbValues remain.
					result = DBUpdate(conn, tran, member[i], values[i], ref error);
					if (!result)
						break;
				}
			}
			if (result)
			{
				tran.Commit();
			}
			else
			{
				tran.Rollback();
				MessageBox.Show(error);
			}
			return result;
		}

		//
		// Update operation with error reporting
		//
		public bool DBUpdateMessage(IDbConnection conn, string member, object value)
		{
			IDbTransaction tran = DBUtils.BeginTransaction(conn);
			string error = "";
			bool result = DBUpdate(conn, tran, member, value, ref error);

			if (result)
			{
				tran.Commit();
				return result;
			}
			else
			{
				tran.Rollback();
				MessageBox.Show(error);
			}
			return result;
		}
		//
		// Save operation with error reporting
		//
		public bool DBSaveMessage(IDbConnection conn)
		{
			IDbTransaction tran = DBUtils.BeginTransaction(conn);
			string error = "";
			bool result = DBSave(conn, tran, ref error);

			if (result)
			{
				tran.Commit();
				return result;
			}
			else
			{
				tran.Rollback();
				MessageBox.Show(error);
			}
			return result;
		}

		// Delete operation with error reporting
		//
		public bool DBDeleteMessage(IDbConnection conn)
		{
			IDbTransaction tran = DBUtils.BeginTransaction(conn);
			string error = "";
			bool result = DBDelete(conn, tran, ref error);

			if (result)
			{
				tran.Commit();
				return result;
			}
			else
			{
				tran.Rollback();
				MessageBox.Show(error);
			}
			return result;
		}

		// Conditional save
		public bool DBSave(IDbConnection conn, IDbTransaction tran, ref string err)
		{
			// An id of 0 means the object is not yet stored, so it inserts; any other id updates
			// the existing row.
			if (Id != 0)
				return DBUpdate(conn, tran, ref err);
			else
				return DBCreate(conn, tran, ref err);
		}

		public string DBInsertQuery
		{
			get
			{
				// Builds insert text from all of DbValues without the id column, ending with the
				// LAST_INSERT_ID select.
				return SqlMacros.InsertQuery(DBTable(), DbValues, "id");
			}
		}

		public virtual bool AddUserRec()
		{
			return false;
		}

		public virtual bool DBCreate(IDbConnection conn, IDbTransaction tran, ref string err)
		{
			bool result = false;
			// When AddUserRec returns true, the current user's id is put under userrec before the
			// insert, so it is written with the row.
			if (this.Id == 0 && this.DBTable() != null)
			{
				if (AddUserRec())
					set("userrec", (uint)CommonUserService.Current.UserId);

				// id is excluded from the inserted columns, and the key returned by InsertRow
				// becomes id_.
				IDbCommand cmd = CMN.DB.InsertCommand(conn, tran, this.DBTable(), DbValues, "id", null, null);
				long insertedId = 0;
				result = CMN.DB.InsertRow(cmd, ref insertedId, ref err);
				if (result)
				{
					id_ = (uint)insertedId;

					// History is written only when GetHistoryType is above 0; a history failure
					// turns the result false although the row was inserted.
					if (GetHistoryType() > 0)
						result = CMN.HistoryRecord.UpdateItem(this, conn, tran, ref err);
				}
			}
			return result;
		}

		public virtual bool DBUpdate(IDbConnection conn, IDbTransaction tran, ref string err)
		{
			bool result = false;
			if (this.Id > 0 && this.DBTable() != null)
			{
				if (AddUserRec())
					set("userrec", (uint)CommonUserService.Current.UserId);

				// Writes every entry of DbValues through CMN.DB.UpdateCommand, with the id
				// parameter bound to this.Id by AddParam.
				result = Sql.ExecuteOnRow(
									 CMN.DB.AddParam(
										 CMN.DB.UpdateCommand(conn, tran, this.DBTable(), DbValues, "id", "id"),
										 "id", this.Id), ref err);
				// Calls HistoryRecord.UpdateItem after each successful update without checking
				// GetHistoryType, unlike DBCreate and the single-member DBUpdate.
				result = (result ? CMN.HistoryRecord.UpdateItem(this, conn, tran, ref err) : result);
			}
			return result;
		}

		public virtual bool DBUpdate(IDbConnection conn, IDbTransaction tran, string member, object value, ref string err)
		{
			bool result = false;
			if (this.Id > 0 && this.DBTable() != null)
			{
				// Only this one column is sent. DbValues changes only after the database accepts
				// it, so a failed update leaves the in-memory value as it was.
				Dictionary<string, object> values = new Dictionary<string, object>();
				values[member] = value;
				result = Sql.ExecuteOnRow(
									 CMN.DB.AddParam(
										 CMN.DB.UpdateCommand(conn, tran, this.DBTable(), values, "id", "id"),
										 "id", this.Id), ref err);

				if (result)
				{
					DbValues[member] = value;
					// The history text is member<=>SqlValue(value), so qty 3 gives "qty<=>3" and
					// name "A" gives "name<=>'A'".
					if (GetHistoryType() > 0)
						return CMN.HistoryRecord.UpdateItem(conn, tran, ref err, GetHistoryId(), GetHistoryType(), member + "<=>" + SqlMacros.SqlValue(value), GetHistoryRefValue());
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the name from SetDBTable unless overridden. While it is null, create, update and
		/// delete return false without touching the database.
		/// </summary>
		protected virtual string DBTable()
		{
			return dbtable_;
		}

		public void SetDBTable(string tbl)
		{
			dbtable_ = tbl;
		}
		//
		// System Database id
		//
		protected uint id_ = 0;
		public uint Id
		{
			get { return id_; }
			set { id_ = value; }
		}

		// Generic member access methods with dictionary of values 
		protected Dictionary<string, object> values_ = new Dictionary<string, object>();

		public IdObject(uint id)
		{
			id_ = id;
		}
		public IdObject()
		{
		}

		public static bool LoadDict<T0>(IDbCommand cmd, Dictionary<uint, T0> results) where T0 : IdObject<T0>, new()
		{
			List<T0> items = new List<T0>();
			bool result = Sql.LoadList<T0>(cmd, items);
			if (result)
			{
				foreach (T0 item in items)
				{
					// Add throws on a duplicate id, and that exception escapes this method.
					results.Add(item.Id, item);
				}
			}
			return result;
		}

		public Dictionary<string, object> DbValues
		{
			get
			{
				return values_;
			}
		}

		public override bool Read(IDataReader r)
		{
			return ReadAllMembers(r);
		}

		// Getters for DTO objects
		public bool getBool(string member)
		{
			object val = get(member);
			if (val != null)
			{
				// Only a value converting to 1 is true. Missing or null gives false, and a
				// negative value throws from Convert.ToUInt32.
				return Convert.ToUInt32(val) == 1;
			}
			return false;
		}
		public uint getUInt(string member, uint def)
		{
			object val = get(member);
			if (val == null)
				return def;
			return Convert.ToUInt32(val);
		}
		//
		// Specific member accessor for integer data type
		//
		public uint getUInt(string member)
		{
			return getUInt(member, 0);
		}

		public ulong getULong(string member, ulong def)
		{
			object val = get(member);
			if (val == null)
				return def;
			return Convert.ToUInt64(val);
		}

		public ulong getULong(string member)
		{
			return getULong(member, 0);
		}

		public int? getNullInt(string member)
		{
			object val = get(member);
			if (val == null)
				return null;
			return Convert.ToInt32(val);
		}

		public int getInt(string member)
		{
			return getInt(member, 0);
		}
		public int getInt(string member, int def)
		{
			object val = get(member);

			if (val == null)
				return def;
			return Convert.ToInt32(val);
		}
		public float getFloat(string member)
		{
			return getFloat(member, 0);
		}
		public float getFloat(string member, float def)
		{
			object val = get(member);
			if (val == null)
				return def;
			// Goes through double, so decimal, integer and numeric string values all convert.
			return (float)Convert.ToDouble(val);
		}
		public string getString(string member)
		{
			object val = get(member);
			// Null becomes "", unlike the static Sql.getString, which gives null and converts
			// nothing.
			return val == null ? "" : Convert.ToString(val);
		}

		public DTime getDate(string member)
		{
			// Works because the readers wrap DateTime in DTime; a raw DateTime stored with set
			// comes back null.
			return get(member) as DTime;
		}

		/// <summary>
		/// Two nulls are equal; otherwise the stored value's Equals decides, so a boxed uint 5 does
		/// not equal an int 5.
		/// </summary>
		public bool equals(string member, object value)
		{
			if (get(member) == null && value == null)
				return true;
			return get(member) != null && get(member).Equals(value);
		}

		static string[] SplitMemberNames(string member)
		{
			// Splits only at the first dot: "a.b.c" gives {"a","b.c"}, and a name without a dot
			// gives a single element.
			string[] memberNames = member.Split(new Char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
			return (memberNames == null || memberNames.Length <= 1 ? memberNames : new string[] { memberNames[0], member.Substring(memberNames[0].Length + 1) });
		}

		private object getPropertyValue(object item, string name)
		{
			if (item == null)
				return null;

			PropertyInfo pi = item.GetType().GetProperty(name);

			if (pi != null)
			{
				return pi.GetValue(item);
			}
			return null;
		}

		public virtual object get(string member)
		{
			string[] memberNames = SplitMemberNames(member);

			// Only single-part names are looked up. A dotted name such as "a.b", or an empty name
			// that splits into no parts, returns null.
			return (memberNames == null || memberNames.Length == 1 ? Sql.get(member, values_) : null);
		}
		public void set(string member, object value)
		{
			Sql.set(member, value, values_);
		}
		public bool ReadMembers(IDataReader r, Dictionary<string, string> members)
		{
			try
			{
				foreach (string newmember in members.Keys)
				{
					// members maps the stored name to the reader column; {"title":"t_name"} stores
					// column t_name under title.
					string columnName = members[newmember];
					object newVal = (r[columnName] == DBNull.Value ? null : r[columnName]);
					if (newVal != null)
					{
						if (newVal.GetType() == typeof(DateTime))
						{
							newVal = new DTime((DateTime)newVal);
						}
					}
					set(newmember, newVal);
				}
				// The row must also have an id column. A failure there, after the mapped values
				// are already set, returns false.
				ReadUInt(r, "id", ref this.id_);
				return true;
			}
			catch (Exception)
			{
			}
			return false;
		}

		//
		// For reading all values from an object based on DataReader 
		//
		public bool ReadAllMembers(IDataReader r)
		{
			return ReadAllMembers(r, null);
		}

		public bool ReadAllMembers(IDataReader r, string[] members)
		{
			try
			{
				List<string> columnNames = new List<string>();
				// A null or empty members array means every column; otherwise only the named
				// columns are read, in the given order.
				if (members == null || members.Length == 0)
				{
					int n = r.FieldCount;
					for (int i = 0; i < n; i++)
					{
						string columnName = r.GetName(i);
						columnNames.Add(columnName);
					}
				}
				else
				{
					columnNames.AddRange(members);
				}
				foreach (string columnName in columnNames)
				{
					object newVal = (r[columnName] == DBNull.Value ? null : r[columnName]);
					if (newVal != null)
					{
						if (newVal.GetType() == typeof(DateTime))
						{
							newVal = new DTime((DateTime)newVal);
						}
					}
					set(columnName, newVal);
					if (columnName == "id")
					{
						// As in the static ReadAllMembers, a null id becomes 0 and an invalid one
						// throws into the catch.
						id_ = Convert.ToUInt32(newVal);
					}
				}
				return true;
			}
			catch (Exception)
			{
			}
			return false;
		}

		public Dictionary<string, string> AllMembers(IDataReader r)
		{
			// Builds an identity map from column to column for ReadMembers; duplicate column names
			// throw from Add.
			Dictionary<string, string> vals = new Dictionary<string, string>();
			int n = r.FieldCount;
			for (int i = 0; i < n; i++)
			{
				string columnName = r.GetName(i);
				vals.Add(columnName, columnName);
			}
			return vals;
		}
	}
}
