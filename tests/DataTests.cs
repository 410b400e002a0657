/*
 * Tests the data layer against a live MySQL database: connection settings and transactions,
 * loading through Sql and SqlMacros, saving with history records, building SQL text, XML round
 * trips of packed records, history splitting and decoding, and Record accessors. Tests share
 * static state: the DBUtils settings, CommonUserService.Current, Adapt.Connector and
 * DBMapper.Service.Connector.Current. A test that changes one of these leaves it changed for the
 * tests after it. Most tests open the database through TestDb and call TestDb.Table before they
 * use a table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using CMN;
using TELBELIA.Persistence.Facade.Common;
using Xunit;
using Record = CMN.Record;

// A caller's object whose saves are recorded in the history under type 7.
public class Tracked : Sql.IdObject<Tracked>
{
	/// <summary>
	/// Binds the object to t_saved, so DBSave and DBDelete act on that table.
	/// </summary>
	public Tracked()
	{
		SetDBTable("t_saved");
	}

	public override uint GetHistoryType()
	{
		// A non-zero history type makes each save and delete also write a history row under
		// obj_type 7, which IdObjectSavesAndRecordsHistory reads back.
		return 7;
	}
}

public class DataTests
{
	static string Message(Action action)
	{
		string text = null;
		// When the action raises a message box, its text is kept and OK is clicked. If the handler
		// never runs, text stays null.
		Ui.Answer(action, f => { text = Ui.MessageText(f); Ui.Click("OK")(f); });
		return text;
	}

	[Fact]
	public void DBUtilsOpensReopensAndRunsTransactions()
	{
		// An unset database makes ConnectionString empty. The checks after TestDb.Open show that
		// the settings are filled in again and the port is included.
		DBUtils.DataBase = null;
		Assert.Equal("", DBUtils.ConnectionString);
		DBUtils.Port = 3306;
		IDbConnection conn = TestDb.Open();
		string cs = DBUtils.ConnectionString.ToLower();
		foreach (string part in new[] { "server=127.0.0.1", "database=enterprise", "user id=enterprise", "password=enterprise", "port=3306" })
			Assert.Contains(part, cs);
		Assert.False(DBUtils.Disconnected);
		DBUtils.Close();
		Assert.True(DBUtils.Disconnected);
		// After Close the old connection gives no transaction, and OpenConnection then opens it
		// again.
		Assert.Null(DBUtils.BeginTransaction(conn));
		Assert.Equal(ConnectionState.Open, DBUtils.OpenConnection.State);

		TestDb.Table("t_tran", "d DATE");
		DBUtils.BeginTransaction(DBUtils.OpenConnection);
		// The same command is used under both transactions. The rollback must leave the table
		// empty, and only the committed run must persist.
		IDbCommand insert = SqlMacros.QueryCommand("insert into t_tran (d) values (@d)", DBUtils.OpenConnection, DBUtils.Transaction);
		DBUtils.AddParameter(insert, "@d", new DTime(new DateTime(2024, 2, 29, 13, 5, 0)));
		insert.ExecuteNonQuery();
		DBUtils.Rollback();
		Assert.Equal(0L, TestDb.Scalar("select count(*) from t_tran"));
		DBUtils.BeginTransaction(DBUtils.OpenConnection);
		// The first transaction has ended, so the command must be bound to the new one before it
		// runs again.
		insert.Transaction = DBUtils.Transaction;
		insert.ExecuteNonQuery();
		DBUtils.Commit();
		// The DATE column drops the 13:05 time part, so the value reads back at midnight.
		Assert.Equal(new DateTime(2024, 2, 29), TestDb.Scalar("select d from t_tran"));
		// The connector opens the DBUtils transaction itself, at the level it is given, as
		// DBUtils.Transaction shows.
		new DBUtilsConnector().BeginTransaction(IsolationLevel.Serializable);
		Assert.Equal(IsolationLevel.Serializable, DBUtils.Transaction.IsolationLevel);
		DBUtils.Rollback();
	}

	[Fact]
	public void BillingConnectionReachesBillingDatabase()
	{
		TestDb.Open();
		IDbConnection bill = BillingDBUtils.OpenBillingConnection;
		Assert.Equal(ConnectionState.Open, bill.State);
		// The query yields 1 only when, on the server, the current database is the billing one and
		// the account matches the configured user.
		Assert.Equal(1, Convert.ToInt32(SqlMacros.QueryCommand("select database() = 'billing' and user() like 'enterprise@%'", bill).ExecuteScalar()));
		BillingDBUtils.CloseBillingConnection(bill);
		Assert.Equal(ConnectionState.Closed, bill.State);
	}

	[Fact]
	public void AdaptRunsSelectThroughEachConnector()
	{
		TestDb.Open();
		// The DBMapper route goes through Connector.Current, so a connector must be registered
		// before the loop.
		DBMapper.Service.Connector.Current = new DBUtilsConnector();
		foreach (Adapt.Connectors c in new[] { Adapt.Connectors.DBUtils, Adapt.Connectors.DBGeneral, Adapt.Connectors.DBMapper })
		{
			Adapt.Connector = c;
			Assert.Equal(3L, Adapt.Select("select count(*) from languages where id <= 3").ExecuteScalar());
			Assert.False(Adapt.Disconnected);
			Adapt.Close();
			Assert.True(Adapt.Disconnected);
			string err = "";
			Assert.Equal(ConnectionState.Open, Adapt.Connect(ref err).State);
			Assert.NotNull(Adapt.CreateConnection);
			Adapt.Close();
		}
		// With no connector, every accessor gives null and the state reads as disconnected.
		Adapt.Connector = Adapt.Connectors.None;
		string none = "";
		Assert.Null(Adapt.Open);
		Assert.Null(Adapt.Connect(ref none));
		Assert.Null(Adapt.CreateConnection);
		Assert.True(Adapt.Disconnected);
	}

	// Creates objects from the reader as the caller's factory; marks each it made.
	class MarkingFactory : Sql.Factory<DBObject>
	{
		public override DBObject Create(IDataReader r)
		{
			// The base factory builds the object from the current row. The extra "made" field
			// shows which loads went through this factory.
			DBObject o = base.Create(r);
			o.set("made", true);
			return o;
		}
	}

	[Fact]
	public void SqlLoadsListsOnesDictsAndIds()
	{
		IDbConnection conn = TestDb.Open();
		TestDb.Table("t_load", "name VARCHAR(20), created DATETIME NULL");
		TestDb.Exec("insert into t_load (name, created) values ('a', '2024-01-02 03:04:05'), ('b', null)");

		List<DBObject> list = new List<DBObject>();
		Assert.True(Sql.LoadList(conn, null, "select * from t_load order by id", list));
		Assert.Equal(new[] { "a", "b" }, list.Select(o => o.getString("name")));
		Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), list[0].getDate("created").Value);
		// A NULL DATETIME column becomes a null DTime, not a DTime holding a default value.
		Assert.Null(list[1].getDate("created"));
		// A load without a factory does not set "made", so getBool falls back to false.
		Assert.False(list[0].getBool("made"));

		List<DBObject> made = new List<DBObject>();
		Assert.True(Sql.LoadList(conn, null, "select * from t_load", made, new MarkingFactory()));
		Assert.True(made.All(o => (bool)o.get("made")));

		Dictionary<uint, DBObject> dict = new Dictionary<uint, DBObject>();
		Assert.True(Sql.LoadDict(conn, null, "select * from t_load", dict, new MarkingFactory()));
		Assert.Equal("b", dict[list[1].Id].getString("name"));

		// The list starts holding 99. After the load it equals exactly the loaded ids, so
		// LoadIdList clears the list first.
		List<uint> ids = new List<uint> { 99 };
		Assert.True(Sql.LoadIdList("id", "select id from t_load order by id", conn, null, ids));
		Assert.Equal(list.Select(o => o.Id), ids);

		DBObject one = null;
		Assert.True(Sql.LoadOne(SqlMacros.QueryCommand("select * from t_load where name = 'b'", conn), ref one));
		Assert.Equal(list[1].Id, one.Id);
		Assert.True(Sql.LoadOne(SqlMacros.QueryCommand("select * from t_load where name = 'a'", conn), ref one, new MarkingFactory()));
		Assert.True(one.getBool("made"));
		DBObject into = new DBObject();
		Assert.True(Sql.LoadOne(SqlMacros.QueryCommand("select * from t_load where name = 'a'", conn), into));
		Assert.Equal("a", into.getString("name"));
		// A query with no row makes LoadOne fail. Passing true as the third argument makes that
		// case succeed.
		Assert.False(Sql.LoadOne(SqlMacros.QueryCommand("select * from t_load where id = 0", conn), into));
		Assert.True(Sql.LoadOne(SqlMacros.QueryCommand("select * from t_load where id = 0", conn), into, true));
		// A row holding only id does not load into a DictItem, either by the instance overload or
		// through a factory.
		Assert.False(Sql.LoadOne(SqlMacros.QueryCommand("select id from t_load", conn), new DataModel.DictItem()));
		DataModel.DictItem unread = null;
		Assert.False(Sql.LoadOne(SqlMacros.QueryCommand("select id from t_load", conn), ref unread, new Sql.Factory<DataModel.DictItem>()));
		// None of the loads above changes the table.
		Assert.Equal(2L, TestDb.Scalar("select count(*) from t_load"));

		// A bad table or bad SQL is reported as false, not thrown.
		Assert.False(Sql.LoadList(conn, null, "select * from no_such_table", list));
		Assert.False(Sql.LoadOne(SqlMacros.QueryCommand("select * from no_such_table", conn), ref one));
		Assert.False(DBObject.LoadList(SqlMacros.QueryCommand("select nonsense", conn), new DBObject.List_t()));
	}

	[Fact]
	public void DictItemsLoadAndAreFound()
	{
		IDbConnection conn = TestDb.Open();
		DataModel.DictItem.List_t model = new DataModel.DictItem.List_t();
		Assert.True(DataModel.DictItem.LoadList("select id, name from languages where id <= 3 order by id", model));
		Assert.Equal("German", DataModel.DictItem.FindName(2, model));
		// Ids 1 to 3 are loaded in order, so id 3 is at index 2.
		Assert.Same(model[2], DataModel.DictItem.FindItem(3, model));
		// An unknown id gives an empty name and a null item.
		Assert.Equal("", DataModel.DictItem.FindName(99, model));
		Assert.Null(DataModel.DictItem.FindItem(99, model));
		Assert.Equal("none", DataModel.DictItem.Special(0, "none").Name);

		DictItem.List_t byConn = new DictItem.List_t();
		Assert.True(DictItem.LoadList(conn, "select id, name from languages where id <= 3 order by id", byConn));
		DictItem.List_t byDatabase = new DictItem.List_t();
		// Loading through the shared sql.database must give the same names as loading through an
		// open connection.
		Assert.True(DictItem.LoadList(sql.database.General, "select id, name from languages where id <= 3 order by id", byDatabase));
		Assert.Equal(byConn.Select(i => i.Name), byDatabase.Select(i => i.Name));
		Assert.Equal("English", DictItem.FindName(1, byConn));
		Assert.Same(byConn[1], DictItem.FindItem(2, byConn));
		Assert.Equal("", DictItem.FindName(99, byConn));
		DictItem special = DictItem.Special(5, "five");
		Assert.Equal(5u, special.Id);
		Assert.Equal("five", special.Name);
	}

	[Fact]
	public void LanguagesAreReadAndFoundByCode()
	{
		TestDb.Open();
		Language de = Language.Find("de");
		Assert.Equal("German", de.Name);
		Assert.Equal("de - German", de.FullName);
		// Find by id returns the same instance as Find by code, so items are looked up from one
		// loaded list.
		Assert.Same(de, Language.Find(de.Id));
		Assert.Null(Language.Find("xx"));
		Assert.Null(Language.Find(999u));
		Language.LoadList(Language.Database.Open, null);
		// Items keeps the table's id order after a reload.
		Assert.Equal(new[] { "en", "de", "sl" }, Language.Items.Select(l => l.Code).Take(3));
	}

	[Fact]
	public void IdObjectSavesAndRecordsHistory()
	{
		IDbConnection conn = TestDb.Open();
		TestDb.Table("t_saved", "name VARCHAR(50), num INT");
		TestDb.Exec("delete from history where obj_type = 7");
		CommonUserService.Current.UserId = 42;
		Tracked t = new Tracked();
		// The quote and backslash check escaping through the insert, the update and the history
		// value.
		t.set("name", "a'b\\c");
		t.set("num", 1);
		string err = "";
		// The first DBSave inserts and sets Id from the new row; the second one updates that row.
		Assert.True(t.DBSave(conn, null, ref err));
		Assert.Equal(t.Id, Convert.ToUInt32(TestDb.Scalar("select id from t_saved")));
		t.set("num", 2);
		Assert.True(t.DBSave(conn, null, ref err));
		Assert.True(t.DBUpdate(conn, null, "name", "x", ref err));
		Assert.Equal("x", t.getString("name"));
		Assert.Equal("x2", TestDb.Scalar("select concat(name, num) from t_saved"));
		Assert.True(t.DBDelete(conn, null, ref err));
		Assert.Equal(0L, TestDb.Scalar("select count(*) from t_saved"));

		List<DBObject> rows = Rows("select * from history where obj_type = 7 and obj_id = " + t.Id + " order by id");
		// History values are name<=>value pairs joined by <;>. A single-field DBUpdate records
		// only that field with its value quoted, and the delete records an empty value.
		Assert.Equal(new[] { "name<=>a'b\\c<;>num<=>1", "name<=>a'b\\c<;>num<=>2", "name<=>'x'", "" }, rows.Select(r => r.getString("obj_value")));
		Assert.All(rows, r => Assert.Equal(42u, r.getUInt("userrecord")));

		// DBCreate refuses an object whose Id is already set, and DBUpdate refuses one without an
		// Id.
		Assert.False(new Tracked { Id = 5 }.DBCreate(conn, null, ref err));
		Assert.False(new Tracked().DBUpdate(conn, null, ref err));
	}

	[Fact]
	public void MessageFormsCommitOrRollBackAndShowTheError()
	{
		IDbConnection conn = TestDb.Open();
		TestDb.Table("t_saved", "name VARCHAR(50), num INT");
		DBObject o = new DBObject();
		o.SetDBTable("t_saved");
		o.set("name", "a");
		Assert.True(o.DBSaveMessage(conn));
		Assert.True(o.DBUpdateMessage(conn, "num", 3));
		Assert.True(o.DBUpdateMessage(conn, new[] { "name", "num" }, new object[] { "b", 4 }));
		Assert.Equal("b4", TestDb.Scalar("select concat(name, num) from t_saved"));

		bool result = true;
		// The unknown column fails the whole update. The valid name change is rolled back with it,
		// so the row still reads b4, and the message names the column.
		string shown = Message(() => result = o.DBUpdateMessage(conn, new[] { "name", "nope" }, new object[] { "c", 5 }));
		Assert.False(result);
		Assert.Contains("nope", shown);
		Assert.Equal("b4", TestDb.Scalar("select concat(name, num) from t_saved"));
		Message(() => result = o.DBUpdateMessage(conn, "nope", 1));
		Assert.False(result);

		Assert.True(o.DBDeleteMessage(conn));
		Assert.Equal(0L, TestDb.Scalar("select count(*) from t_saved"));

		DBObject bad = new DBObject();
		bad.SetDBTable("no_such_table");
		bad.set("name", "a");
		// A failed save or delete shows the error and returns false instead of throwing.
		Message(() => result = bad.DBSaveMessage(conn));
		Assert.False(result);
		bad.Id = 1;
		Message(() => result = bad.DBDeleteMessage(conn));
		Assert.False(result);
	}

	/// <summary>
	/// Holds a quote and a backslash, both of which MySQL string literals must escape.
	/// </summary>
	const string Tricky = "it's a \\ path";

	// Calls each of make under a culture that writes a decimal comma.
	static string[] WithDecimalComma(params Func<string>[] make)
	{
		CultureInfo culture = CultureInfo.CurrentCulture;
		// Under de-DE, 1.5 formats as "1,5", so an expected "1.5" proves that invariant formatting
		// is used.
		CultureInfo.CurrentCulture = new CultureInfo("de-DE");
		try
		{
			return make.Select(m => m()).ToArray();
		}
		finally
		{
			// Restoring the culture in finally keeps it from leaking into later tests when an
			// assert throws.
			CultureInfo.CurrentCulture = culture;
		}
	}

	static List<DBObject> Rows(string query)
	{
		DBObject.List_t rows = new DBObject.List_t();
		Assert.True(DBObject.LoadList(SqlMacros.QueryCommand(query, TestDb.Open()), rows));
		return rows;
	}

	[Fact]
	public void SqlMacrosBuildQueriesThatRun()
	{
		IDbConnection conn = TestDb.Open();
		TestDb.Table("t_text", "name VARCHAR(50), num INT, at DATETIME NULL");
		DateTime at = new DateTime(2024, 3, 4, 5, 6, 7);
		Dictionary<string, object> v = new Dictionary<string, object> { { "id", 99 }, { "name", Tricky }, { "num", 5 }, { "at", new DTime(at) } };
		// InsertQuery leaves out the excluded id, so the row gets an auto id, which the query
		// returns as its scalar.
		long id = Convert.ToInt64(SqlMacros.QueryCommand(SqlMacros.InsertQuery("t_text", v, "id"), conn).ExecuteScalar());
		// InsertWithIDQuery keeps id 99 from the values and leaves out num, so that row starts
		// with num NULL.
		SqlMacros.QueryCommand(SqlMacros.InsertWithIDQuery("t_text", v, "num"), conn).ExecuteNonQuery();
		v["name"] = "x";
		v["num"] = 6;
		// Only num, the listed field, is written to row 99, so its name stays Tricky and its num
		// becomes 6.
		SqlMacros.QueryCommand(SqlMacros.UpdateFieldsQuery("t_text", v, 99, "num"), conn).ExecuteNonQuery();
		// Every field except id and at is written to the auto-id row, so it gets name x and num 6
		// and keeps its at.
		SqlMacros.QueryCommand(SqlMacros.UpdateQuery("t_text", v, (uint)id, "id;at"), conn).ExecuteNonQuery();
		// With every field excluded, or no field listed that the values hold, the builder returns
		// an empty string instead of SQL.
		Assert.Equal("", SqlMacros.UpdateQuery("t_text", v, 1, "id,name,num,at"));
		Assert.Equal("", SqlMacros.UpdateFieldsQuery("t_text", v, 1, "other"));

		DBObject.List_t rows = new DBObject.List_t();
		Assert.True(DBObject.LoadList(SqlMacros.LoadListSelect(conn, null, "t_text"), rows));
		Assert.Equal(new[] { "x|6|" + at, Tricky + "|6|" + at }, rows.Select(r => r.getString("name") + "|" + r.getInt("num") + "|" + r.getDate("at").Value));
		Assert.Equal(new uint[] { (uint)id, 99 }, rows.Select(r => r.Id));

		TestDb.Exec("DROP PROCEDURE IF EXISTS p_count");
		TestDb.Exec("CREATE PROCEDURE p_count() SELECT count(*) FROM t_text");
		// The procedure is called by name and its single count comes back as the scalar.
		Assert.Equal(2L, SqlMacros.ProcedureCommand(conn, null, "p_count").ExecuteScalar());
		TestDb.Exec("DROP PROCEDURE IF EXISTS p_none");

		Assert.Equal(Tricky, SqlMacros.QueryCommand("select " + SqlMacros.SqlValue(Tricky), conn).ExecuteScalar());
		Assert.Equal("null", SqlMacros.SqlValue(null));
		Assert.Equal("'2024-03-04 05:06:07'", SqlMacros.SqlValue(at));
		Assert.Equal("2024-03-04 05:06:07", SqlMacros.AsString(new DTime(at)));
		Assert.Equal("2024-03-04 05:06:07", SqlMacros.AsString(at));
		Assert.Equal("", SqlMacros.AsString(null));
		Assert.Equal("1.5", SqlMacros.AsString(1.5m));

		TableFormat format = new TableFormat("t_text", "");
		format.FieldTypes["num"] = TableFormat.Type.Integer;
		format.FieldTypes["name"] = TableFormat.Type.String;
		// The field's declared type decides quoting: an Integer field writes "7" bare even from a
		// string, and a String field quotes the number 7. An unknown field quotes and escapes
		// strings and leaves numbers bare.
		Assert.Equal("7", SqlMacros.SqlValue("7", "num", format));
		Assert.Equal("'7'", SqlMacros.SqlValue(7, "name", format));
		Assert.Equal("'a\\'b'", SqlMacros.SqlValue("a'b", "other", format));
		Assert.Equal("7", SqlMacros.SqlValue(7, "other", format));
		format.FieldTypes["at"] = TableFormat.Type.DateTime;
		Assert.Equal("'2024-03-04 05:06:07'", SqlMacros.SqlValue(new DTime(at), "at", format));
		Assert.Equal("null", SqlMacros.SqlValue(null, "name", format));
		format.FieldTypes["d"] = TableFormat.Type.Double;
		Assert.Equal(new[] { "1.5", "1.5", "1.5" }, WithDecimalComma(() => SqlMacros.SqlValue(1.5), () => SqlMacros.SqlValue(1.5, "d", format), () => SqlMacros.SqlValue(1.5m, "other", format)));
	}

	[Fact]
	public void SqlFormatBuildsQueriesThatRun()
	{
		IDbConnection conn = TestDb.Open();
		TestDb.Table("t_text", "name VARCHAR(50), num INT, UNIQUE KEY (num)");
		SqlFormat f = DB.Format;
		Assert.Equal(Tricky, SqlMacros.QueryCommand("select " + f.Value(Tricky), conn).ExecuteScalar());
		// Each key of the map is replaced by its value, and the backslash is still doubled in the
		// result.
		Assert.Equal("'A-B\\\\'", f.Value("a-b\\", new Dictionary<string, string> { { "a", "A" }, { "b", "B" } }));
		// A byte array is written as quoted Base64.
		Assert.Equal("'AQID'", f.Value(new byte[] { 1, 2, 3 }));
		Assert.Equal("null", f.Value(null));
		Assert.Equal("'2024-03-04 05:06:07'", f.Value(new DTime(new DateTime(2024, 3, 4, 5, 6, 7))));
		TableFormat format = new TableFormat("t_text", "");
		format.FieldTypes["num"] = TableFormat.Type.Integer;
		Assert.Equal("7", f.Value("7", "num", format));
		Assert.Equal("'a\\'b'", f.Value("a'b", "name", format));
		format.FieldTypes["at"] = TableFormat.Type.DateTime;
		Assert.Equal("'2024-03-04 05:06:07'", f.Value(new DTime(new DateTime(2024, 3, 4, 5, 6, 7)), "at", format));
		format.FieldTypes["d"] = TableFormat.Type.Double;
		Assert.Equal(new[] { "1.5", "1.5", "1.5" }, WithDecimalComma(() => f.Value(1.5), () => f.Value(1.5, "d", format), () => f.Value(1.5m, "other", format)));

		// Record.Create takes alternating names and values.
		Record first = Record.Create("id", 1, "name", Tricky, "num", 1);
		long id = Convert.ToInt64(SqlMacros.QueryCommand(f.InsertQuery("t_text", first, "id"), conn).ExecuteScalar());
		Assert.Equal(1, SqlMacros.QueryCommand(f.InsertWithIDQuery("t_text", Record.Create("id", 50, "name", "w", "num", 2), ""), conn).ExecuteNonQuery());
		List<Record> many = Enumerable.Range(10, 5).Select(n => Record.Create("id", 0, "name", "n" + n, "num", n)).ToList();
		// Five records in batches of two give three queries: two, two and one.
		string[] parts = SqlFormat.InsertBulkQueries("t_text", many, "id", 2);
		Assert.Equal(3, parts.Length);
		foreach (string q in parts)
			SqlMacros.QueryCommand(q, conn).ExecuteNonQuery();
		// num carries a unique key, so the record with num 10 updates the existing row to "again",
		// while num 20 is inserted.
		SqlMacros.QueryCommand(SqlFormat.InsertUpdateBulkQuery("t_text", new List<Record> { Record.Create("name", "again", "num", 10), Record.Create("name", "new", "num", 20) }, "", "name, num", ""), conn).ExecuteNonQuery();
		// Only num changes on row 50, so "w" now reads w3.
		SqlMacros.QueryCommand(f.UpdateFieldsQuery("t_text", Record.Create("name", "u", "num", 3), 50, "num"), conn).ExecuteNonQuery();
		// id is excluded, so only the name of the first row changes, to "v'", and it reads v'1.
		SqlMacros.QueryCommand(f.UpdateQuery("t_text", Record.Create("id", 9, "name", "v'"), (uint)id, "id"), conn).ExecuteNonQuery();
		// InsertPlain writes values as given: "'plain'" is already a quoted literal and "30" a
		// bare number.
		SqlMacros.QueryCommand(f.InsertPlain("t_text", Record.Create("name", "'plain'", "num", "30")), conn).ExecuteNonQuery();
		Assert.Equal("", f.UpdateQuery("t_text", Record.Create("id", 1), 1, "id"));

		// Rows are ordered by num; each bulk row was named "n" plus its num, giving, for example,
		// n1111.
		Assert.Equal(new[] { "v'1", "w3", "again10", "n1111", "n1212", "n1313", "n1414", "new20", "plain30" },
			Rows("select * from t_text order by num").Select(r => r.getString("name") + r.getInt("num")));
	}

	[Fact]
	public void RecordsGoToXmlAndBack()
	{
		DBObject o = new DBObject();
		o.Id = 12;
		DateTime at = new DateTime(2024, 3, 4, 5, 6, 7, 8);
		// These values cover each branch of PackRecord: escaped XML text, integer widths, float
		// kinds, decimal, bool, DateTime with milliseconds, DTime, bytes and null.
		object[] values = { "a<b&'c", 7, 7u, -8L, 1.5, 2.5f, 3.25m, true, at, new DTime(at), new byte[] { 1, 2 }, null };
		for (int i = 0; i < values.Length; i++)
			o.set("f" + i, values[i]);

		DBObject back = new DBObject();
		string err = "";
		XmlTextReader r = new XmlTextReader(new StringReader(o.ToXML("item")));
		// Read positions the reader on the element that FromXML expects.
		r.Read();
		Assert.True(back.FromXML(r, ref err));
		Assert.Equal(12u, back.Id);
		for (int i = 0; i < values.Length; i++)
		{
			object v = back.get("f" + i);
			// DTime does not override Equals, so DTime values are compared by their DateTime.
			Assert.Equal(values[i] is DTime ? at : values[i], v is DTime ? ((DTime)v).Value : v);
		}

		DBObject some = new DBObject();
		// The field list mixes ';' and space as separators.
		r = new XmlTextReader(new StringReader(o.ToXML("item", "f0;f1 f9")));
		r.Read();
		Assert.True(some.FromXML(r, ref err));
		Assert.Equal(new[] { "f0", "f1", "f9" }, some.DbValues.Keys);

		r = new XmlTextReader(new StringReader("<item id='3'>not base64!</item>"));
		r.Read();
		// A body that is not Base64 makes FromXML fail with a message in err.
		Assert.False(some.FromXML(r, ref err));
		Assert.NotEqual("", err);
		byte[] packed = CMN.Utils.PackRecord(o.DbValues, null);
		DBObject cut = new DBObject();
		err = "";
		// Cutting the last three bytes makes unpacking throw partway, and DbValues must stay
		// empty.
		r = new XmlTextReader(new StringReader("<item id='3'>" + Convert.ToBase64String(packed, 0, packed.Length - 3) + "</item>"));
		r.Read();
		Assert.False(cut.FromXML(r, ref err));
		Assert.NotEqual("", err);
		Assert.Empty(cut.DbValues);

		TestDb.Table("t_xml", "t TIME, g CHAR(36)");
		// The row holds MySQL's lowest TIME, a negative span longer than a day, and a uuid()
		// string.
		TestDb.Exec("insert into t_xml (t, g) values ('-838:59:59', uuid())");
		DBObject row = null;
		Assert.True(Sql.LoadOne(SqlMacros.QueryCommand("select * from t_xml", TestDb.Open()), ref row));
		DBObject copy = new DBObject();
		copy.SetDBTable("t_xml");
		r = new XmlTextReader(new StringReader(row.ToXML("item")));
		r.Read();
		Assert.True(copy.FromXML(r, ref err));
		Assert.Equal(new[] { row.get("t"), row.get("g") }, new[] { copy.get("t"), copy.get("g") });
		copy.Id = 0;
		Assert.True(copy.DBCreate(TestDb.Open(), null, ref err));
		// One distinct pair means the copy wrote back values equal to the original row.
		Assert.Equal(1L, TestDb.Scalar("select count(distinct t, g) from t_xml where t = '-838:59:59'"));
	}

	[Fact]
	public void HistoryIsSplitJoinedFilteredAndDecoded()
	{
		IDbConnection conn = TestDb.Open();
		TestDb.Exec("delete from history where obj_type in (7, 8, 9)");
		CommonUserService.Current.UserId = 5;
		CommonUserService.Current.UserName = "eve";
		string err = "";
		string longValue = "name<=>" + new string('x', 300) + "<;>num<=>2";
		// A value longer than one history row is split across rows.
		Assert.True(HistoryRecord.UpdateItem(conn, null, ref err, 1, 8, longValue, 3));
		List<string> parts = Rows("select obj_value from history where obj_type = 8 order by id").Select(h => h.getString("obj_value")).ToList();
		Assert.Equal(2, parts.Count);
		// The first part is cut at 248 characters and ends with the "<->" marker; Load joins the
		// parts into one record equal to the original.
		Assert.Equal(248, parts[0].Length);
		Assert.EndsWith("<->", parts[0]);

		HistoryRecord.List_t list = new HistoryRecord.List_t();
		Assert.True(HistoryRecord.Load(conn, 8, 1, DTime.Today, null, "", list));
		HistoryRecord joined = Assert.Single(list);
		Assert.Equal(longValue, joined.getString("obj_value"));
		// The user name comes from CommonUserService.Current, set just above.
		Assert.Equal("eve", joined.UserName);
		Assert.Equal(8u, joined.ObjectType);

		Func<Func<HistoryRecord.List_t, bool>, int> count = load => { HistoryRecord.List_t l = new HistoryRecord.List_t(); Assert.True(load(l)); return l.Count; };
		// These calls vary the optional filters; the counts show which of them select the single
		// record of type 8.
		Assert.Equal(1, count(l => HistoryRecord.Load(conn, 8, 1, 3, null, new DTime(DateTime.Now.AddMinutes(1)), "xxx", l)));
		Assert.Equal(0, count(l => HistoryRecord.Load(conn, 8, 1, 4, null, null, "", l)));
		Assert.Equal(1, count(l => HistoryRecord.Load(conn, 8, 0, null, null, "num<=>2", l)));
		Assert.Equal(0, count(l => HistoryRecord.Load(conn, 8, null, null, l, "num<=>3")));
		// A start of tomorrow finds nothing.
		Assert.Equal(0, count(l => HistoryRecord.Load(conn, 8, new DTime(DateTime.Now.AddDays(1)), null, l, "")));

		// Removing a Tracked writes a history row with an empty value under type 7.
		Assert.True(HistoryRecord.RemoveItem(new Tracked { Id = 1 }, conn, null, ref err));
		Assert.Equal("", Assert.Single(Rows("select * from history where obj_type = 7")).getString("obj_value"));
		Assert.True(HistoryRecord.RemoveItem(new DBObject { Id = 1 }, conn, null, ref err));

		// The pause puts the type 9 record later in time than the type 8 ones, which gives the
		// merged list a fixed order.
		System.Threading.Thread.Sleep(300);
		Assert.True(HistoryRecord.UpdateItem(conn, null, ref err, 1, 9, "name<=>b", 0));
		HistoryRecord.DefaultDecoder decoder = new HistoryRecord.DefaultDecoder(new uint[] { 9, 8 }, "Changes");
		HistoryRecord.List_t merged = new HistoryRecord.List_t();
		Assert.True(decoder.Load(conn, merged, null, null, 1));
		// Merged records are ordered by time, not by the order of the types passed to the decoder.
		Assert.Equal(new uint[] { 8, 9 }, merged.Select(h => h.ObjectType));
		// The text lists the id and each name<=>value pair as "name: value" lines; a null record
		// gives an empty string.
		Assert.Equal("id: 1\nname: b", decoder.Text(merged[1]));
		Assert.Equal("", decoder.Text(null));
		Assert.Equal("Changes", decoder.Title);

		// A later change of the same object is a record of its own.
		Assert.True(HistoryRecord.UpdateItem(conn, null, ref err, 1, 8, "num<=>4", 3));
		HistoryRecord.List_t both = new HistoryRecord.List_t();
		Assert.True(HistoryRecord.Load(conn, 8, 1, null, null, "", both));
		Assert.Equal(new[] { longValue, "num<=>4" }, both.Select(h => h.getString("obj_value")));
	}

	class UserRecord : Record
	{
		public override CMN.Utils.IRecord getIRecord(string member)
		{
			// Dotted keys such as "user.name" resolve through the record returned here, and an
			// unknown prefix gives null.
			return member == "user" ? Record.Create("name", "eve") : null;
		}
	}

	[Fact]
	public void RecordsCopyGetAndKeepCheckLists()
	{
		UserRecord r = new UserRecord();
		Record.copy(Record.Create("a", 1, "b", "x", "c", null, "flags", "010"), r);
		Assert.Equal(new[] { "a", "b", "c", "flags" }, r.keys());
		Record to = new Record();
		// Copying with the names "a b" skips those keys.
		Record.copy(r, to, "a b");
		Assert.Equal(new[] { "c", "flags" }, to.keys());
		Record.copy(r, to, "a,b", false);
		// With false, only the listed keys are copied, and the earlier keys of the target are
		// gone, so the target is cleared first.
		Assert.Equal(new[] { "a", "b" }, to.keys());

		Assert.Equal("eve", r.get("user.name"));
		Assert.Null(r.get("other.name"));
		Assert.Equal(1u, r.getUInt("a"));
		// "c" holds null, so each getter returns the default it is given.
		Assert.Equal(7u, r.getUInt("c", 7));
		Assert.Equal(-1, r.getInt("c", -1));
		Assert.Null(r.getNullInt("c"));
		Assert.Equal(1.0, r.getDouble("a"));
		Assert.Equal(2f, r.getFloat("c", 2f));
		Assert.Equal("", r.getString("c"));
		Assert.True(r.getBool("a"));
		Assert.False(Record.asBool(null));
		Assert.True(r.equals("c", null));
		Assert.True(r.equals("a", 1));
		Assert.False(r.equals("c", 1));

		// In "010", position 1 is set, position 0 is clear, and a position past the end reads
		// false.
		Assert.True(r.getCheckListValue("flags", 1));
		Assert.False(r.getCheckListValue("flags", 0));
		Assert.False(r.getCheckListValue("flags", 9));
		r.setCheckListValue("flags", 0, true);
		r.setCheckListValue("flags", 4, true);
		// Setting position 0 gives "110"; setting position 4 pads with '0' first, giving "11001".
		Assert.Equal("11001", r.getString("flags"));
		Assert.True(Record.asCheckListValue("01", 1));
		// A negative position gives null.
		Assert.Null(Record.addCheckListValue("1", -1, true));
	}

	[Fact]
	public void DBRecordsAndFieldListsReadFromAReader()
	{
		IDbConnection conn = TestDb.Open();
		TestDb.Table("t_load", "name VARCHAR(20), created DATETIME NULL");
		TestDb.Exec("insert into t_load (name, created) values ('a', '2024-01-02 03:04:05')");
		IDataReader reader = SqlMacros.QueryCommand("select * from t_load", conn).ExecuteReader();
		reader.Read();
		// The static get reads one column by name and turns a DATETIME into a DTime.
		Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), ((DTime)DBRecord.get(reader, "created")).Value);
		DBRecord all = new DBRecord();
		Assert.True(all.ReadFields(reader));
		// Without a name list, every column is read in the reader's order.
		Assert.Equal(new[] { "id", "name", "created" }, all.keys());
		DBRecord named = new DBRecord();
		Assert.True(named.ReadFields(reader, new[] { "name" }));
		Assert.Equal("a", Assert.Single(named).Value);
		// A listed name that is not a column makes ReadFields fail.
		Assert.False(named.ReadFields(reader, new[] { "name", "nope" }));
		Assert.True(named.ReadFields(reader, null));

		TableFormat format = new TableFormat("t_load", "");
		Assert.Equal(new[] { "id", "name", "created" }, TableFormat.FieldList(reader, format));
		format.UnUsedFields = new List<string> { "id" };
		Assert.Equal(new[] { "name", "created" }, Sql.FieldList(reader, format));
		format.UsedFields = new List<string> { "id", "created" };
		// UsedFields narrows the list to id and created, and UnUsedFields still removes id,
		// leaving only created.
		Assert.Equal(new[] { "created" }, TableFormat.FieldList(reader, format));
		reader.Close();
	}
}
