/*
 * Tests the date, data, state, typed and indexed item storages and the two table layout loaders,
 * using small item classes declared here. Each storage is filled in a deliberate order and then
 * queried for dates before, inside and after its items, so the expected arrays check both which
 * items are chosen and their order. Unknown types, null types and missing keys are checked to give
 * empty results, null or a specific exception. The layout tests write XML to GUID-named temporary
 * files, load them, and then prune the loaded rows by version and group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Common;
using Profile;
using Xunit;

// The caller's items of the storages.
class Period : IDateItem
{
	/// <summary>
	/// A null date leaves that end of the period open.
	/// </summary>
	public DTime StartDate { get; set; }
	public DTime EndDate { get; set; }
}

class OtherPeriod : Period
{
}

/// <summary>
/// Carries one date per item, which the CMN storages use.
/// </summary>
class Rate : CMN.IDateItem
{
	public DateTime Date { get; set; }
}

class Setting : DataItem
{
	/// <summary>
	/// A null day leaves the "date" field unset, which makes an undated item.
	/// </summary>
	public Setting(int? day)
	{
		if (day != null)
			set("date", new DTime(new DateTime(2024, 1, day.Value)));
	}
}

class Status : StateDataItem
{
	public Status(int day, uint state)
	{
		set("date", new DTime(new DateTime(2024, 1, day)));
		// The state value that the state lookups compare.
		State = state;
	}
}

class Person : IIdItem, IPropertyIndex, IPropertyUniqueIndex
{
	public uint Id { get; set; }
	public string City { get; set; }
	public string Email { get; set; }
	public string Phone { get; set; }
	/// <summary>
	/// City is a non-unique index, while Phone and Email must be unique within each stored type.
	/// </summary>
	public string[] IndexedProperties { get { return new[] { "City" }; } }
	public string[] UniqueProperties { get { return new[] { "Phone", "Email" }; } }
}

class Employee : Person
{
}

class Expiring : IExpiredValue
{
	/// <summary>
	/// Returns the member name with "!" added, so the test can see which member ExpiredValueStorage
	/// asked for.
	/// </summary>
	public object getValue(string member)
	{
		return member + "!";
	}
}

public class StorageTests
{
	static DateTime Jan(int day)
	{
		return new DateTime(2024, 1, day);
	}

	static Period P(int? start, int? end)
	{
		// A null start or end gives an open-ended period.
		return new Period { StartDate = start == null ? null : new DTime(Jan(start.Value)), EndDate = end == null ? null : new DTime(Jan(end.Value)) };
	}

	[Fact]
	public void DateItemStorageFindsItemsOnDatesAndAfter()
	{
		Period a = P(1, 10), b = P(5, null), open = P(null, 3), c = P(20, 25);
		DateItemStorage s = new DateItemStorage();
		foreach (Period p in new[] { c, a, b, open })
			s.Add(p);
		// Items keep insertion order, and the date queries return their matches in that same
		// order.
		Assert.Equal(new IDateItem[] { c, a, b, open }, s.Items);
		// Jan 2 falls inside a (Jan 1 to 10) and inside open, whose missing start counts as from
		// the beginning; b only starts on Jan 5.
		Assert.Equal(new IDateItem[] { a, open }, s.AllItemsOnDate(Jan(2)));
		Assert.Equal(new IDateItem[] { a, b }, s.AllItemsOnDate(new DTime(Jan(6))));
		// An interval selects every item that overlaps it: c (Jan 20 to 25) and b (open end), but
		// not a, which ends on Jan 10.
		Assert.Equal(new IDateItem[] { c, b }, s.AllItemsOnDate(Jan(12), Jan(30)));
		Assert.Equal(new IDateItem[] { c, a, b, open }, s.AllItemsOnDate(null, null));
		Assert.Equal(new IDateItem[] { a, b }, s.ActiveOnDate(Jan(7)));
		Assert.Equal(new IDateItem[] { b }, s.ActiveOnDate(Jan(15)));
		// ActiveAfterDate gives the items that start on the next start date after the given one:
		// after Jan 1 that is b (Jan 5), after Jan 5 it is c (Jan 20), and after Jan 20 nothing. a
		// starts on Jan 1 itself, so it doesn't count.
		Assert.Equal(new IDateItem[] { b }, s.ActiveAfterDate(Jan(1)));
		Assert.Equal(new IDateItem[] { c }, s.ActiveAfterDate(Jan(5)));
		Assert.Empty(s.ActiveAfterDate(Jan(20)));
		s.Remove(a);
		s.Remove(open);
		Assert.Equal(new IDateItem[] { c, b }, s.Items);
		Assert.Equal(new IDateItem[] { b }, s.ActiveOnDate(Jan(7)));
		s.Remove(b);
		Assert.Equal(new IDateItem[] { c }, s.ActiveAfterDate(Jan(1)));

		DateItemTypedStorage typed = new DateItemTypedStorage();
		OtherPeriod other = new OtherPeriod { StartDate = new DTime(Jan(3)) };
		typed.AddItem(a);
		typed.AddItem(other);
		// A null item is ignored.
		typed.AddItem(null);
		// Items are kept by exact runtime type, so other (an OtherPeriod active from Jan 3) is not
		// returned for typeof(Period).
		Assert.Equal(new IDateItem[] { a }, typed.ActiveOnDate(Jan(4), typeof(Period)));
		Assert.Equal(new IDateItem[] { other }, typed.ActiveAfterDate(Jan(2), typeof(OtherPeriod)));
		// Several types are joined in the order given, and an unknown type adds nothing.
		Assert.Equal(new IDateItem[] { a, other }, typed.GetItems(new[] { typeof(Period), typeof(OtherPeriod), typeof(string) }));
		Assert.Empty(typed.ActiveOnDate(Jan(4), null));
		Assert.Empty(typed.ActiveAfterDate(Jan(4), typeof(string)));
		typed.RemoveItem(a);
		// Removing a value the storage doesn't hold changes nothing.
		typed.RemoveItem(new Rate() as IDateItem);
		Assert.Empty(typed.GetItems(typeof(Period)));
	}

	[Fact]
	public void CmnDateItemStorageKeepsOneItemPerDate()
	{
		Rate r1 = new Rate { Date = Jan(1) }, r10 = new Rate { Date = Jan(10) }, r20 = new Rate { Date = Jan(20) }, r30 = new Rate { Date = Jan(30) };
		CMN.DateItemStorage s = new CMN.DateItemStorage();
		foreach (Rate r in new[] { r20, r1, r30, r10 })
			s.Add(r);
		// A second item on a date already stored throws ArgumentException.
		Assert.Throws<ArgumentException>(() => s.Add(new Rate { Date = Jan(10) }));
		// Items are sorted by date whatever order they were added in.
		Assert.Equal(new CMN.IDateItem[] { r1, r10, r20, r30 }, s.Items);
		// ActiveOnDate returns the latest item dated on or before the date, so Jan 15 gives r10. A
		// date before r1 gives null.
		Assert.Same(r10, s.ActiveOnDate(Jan(15)));
		Assert.Null(s.ActiveOnDate(new DateTime(2023, 12, 31)));
		// An interval yields the item in effect at its start and those dated inside it up to the
		// end, so Jan 15 to 20 gives r10 and r20.
		Assert.Equal(new CMN.IDateItem[] { r10, r20 }, s.ActiveOnInterval(Jan(15), Jan(20)));
		Assert.Equal(new CMN.IDateItem[] { r1, r10 }, s.ActiveOnInterval(Jan(1), Jan(10)));
		Assert.Same(r30, s.Last());
		// Removal matches by date, so a new Rate on Jan 30 removes r30.
		s.Remove(new Rate { Date = Jan(30) });
		Assert.Same(r20, s.Last());

		CMN.DateItemTypedStorage typed = new CMN.DateItemTypedStorage();
		typed.Add(r1);
		typed.Add(r10);
		Assert.Same(r10, typed.Last(typeof(Rate)));
		Assert.Same(r1, typed.ActiveOnDate(Jan(5), typeof(Rate)));
		Assert.Equal(new CMN.IDateItem[] { r1, r10 }, typed.ActiveOnInterval(Jan(1), Jan(12), typeof(Rate)));
		typed.Remove(r1);
		Assert.Equal(new CMN.IDateItem[] { r10 }, typed.Items(typeof(Rate)));
		Assert.Empty(typed.Items(typeof(string)));
		// A null or unknown type gives null from Last, ActiveOnDate and ActiveOnInterval, but an
		// empty list from Items.
		Assert.Null(typed.Last(null));
		Assert.Null(typed.ActiveOnDate(Jan(5), typeof(string)));
		Assert.Null(typed.ActiveOnInterval(Jan(1), Jan(5), typeof(string)));
		Assert.Empty(new CMN.DateItemStorage().ActiveOnInterval(Jan(1), Jan(5)));
		Assert.Null(new CMN.DateItemStorage().Last());
	}

	[Fact]
	public void DataItemStoragesOrderAndFindActiveItems()
	{
		Setting s5 = new Setting(5), s1 = new Setting(1), s9 = new Setting(9), undated = new Setting(null);
		DataItemMultiStorage m = new DataItemMultiStorage();
		m.AddItems(new List<DataItem> { s5, s1, s9 });
		// Items are sorted by their "date" field in ascending order.
		Assert.Equal(new DataItem[] { s1, s5, s9 }, m.GetItems(typeof(Setting)));
		Assert.Equal(new DataItem[] { s9, s5, s1 }, m.ReversedItems(typeof(Setting)));
		// FirstActiveOnDate gives the earliest active item. ActiveOnDate lists every item dated on
		// or before the date, which for Jan 6 is s1 and s5.
		Assert.Same(s1, m.FirstActiveOnDate(Jan(6), typeof(Setting)));
		Assert.Equal(new DataItem[] { s1, s5 }, m.ActiveOnDate(Jan(6), typeof(Setting)));
		Assert.Null(m.FirstActiveOnDate(Jan(6), typeof(string)));
		Assert.Null(m.ActiveOnDate(Jan(6), typeof(string)));
		Assert.Empty(m.ReversedItems(typeof(string)));
		m.AddItem(undated);
		// The undated item sorts after the dated ones in GetItems, yet it counts as active on
		// every date and comes first among active items, as the next two checks show.
		Assert.Equal(new DataItem[] { s1, s5, s9, undated }, m.GetItems(new[] { typeof(Setting), typeof(Status) }));
		Assert.Same(undated, m.FirstActiveOnDate(Jan(1), typeof(Setting)));
		Assert.Equal(new DataItem[] { undated, s1 }, m.ActiveOnDate(Jan(2), typeof(Setting)));
		m.RemoveItem(undated);
		m.RemoveItem(s5);
		Assert.Equal(new DataItem[] { s1, s9 }, m.GetItems(typeof(Setting)));
		Assert.Equal(new DataItem[] { s9, s1 }, DataItemMultiStorage.Sort(new List<DataItem> { s1, s9 }, true));
		Assert.Equal(new DataItem[] { s1, s9 }, DataItemMultiStorage.Sort(new List<DataItem> { s9, s1 }));
		Setting s1Too = new Setting(1);
		// Sort keeps items with equal dates in their input order, and passing true reverses the
		// order.
		Assert.Equal(new DataItem[] { s1, s1Too, s9 }, DataItemMultiStorage.Sort(new List<DataItem> { s1, s9, s1Too }));
		m.AddType(new DataItemDescription { Type = typeof(Setting) });
		Assert.Equal(typeof(Setting), m.Type(typeof(Setting)).Type);
		Assert.Null(m.Type(typeof(Status)));
		// ClearItems empties the stored list of that type.
		m.ClearItems(typeof(Setting));
		Assert.Empty(m.GetItems(typeof(Setting)));
		// An undated item is active on any date, and a dated one only from its date on.
		Assert.True(undated.ActiveOnDate(Jan(1)));
		Assert.False(s9.ActiveOnDate(Jan(8)));
	}

	[Fact]
	public void StateItemsAreFoundOnDatesAndIntervals()
	{
		// Two items of state 1 (Jan 2 and 4), then two of state 2 (Jan 6 and 8), then state 1
		// again on Jan 10.
		Status a2 = new Status(2, 1), a4 = new Status(4, 1), b6 = new Status(6, 2), b8 = new Status(8, 2), a10 = new Status(10, 1);
		DataItemMultiStorage m = new DataItemMultiStorage();
		m.AddItems(new List<DataItem> { a2, a4, b6, b8, a10 });
		Type t = typeof(Status);
		// DistinctItemOnDate takes the item in effect on the date and goes back to the first item
		// of its unbroken run of one state. Jan 9 has b8, whose run began with b6; Jan 5 has a4,
		// whose run began with a2. Before any item it gives null, unless the last argument is
		// true, which takes the first item after the date.
		Assert.Same(b6, StateDataItem.DistinctItemOnDate(Jan(9), m, t, false));
		Assert.Same(a2, StateDataItem.DistinctItemOnDate(Jan(5), m, t, false));
		Assert.Null(StateDataItem.DistinctItemOnDate(Jan(1), m, t, false));
		Assert.Same(a2, StateDataItem.DistinctItemOnDate(Jan(1), m, t, true));
		// ItemOnDate returns the latest item on or before the date, with the same fallback to the
		// next item when asked.
		Assert.Same(b8, StateDataItem.ItemOnDate(Jan(9), m, t));
		Assert.Null(StateDataItem.ItemOnDate(Jan(1), m, t));
		Assert.Same(a2, StateDataItem.ItemOnDate(Jan(1), m, t, true));
		// With a state given, only items of that state count. The latest state-1 item by Jan 9 is
		// a4. No state-2 item exists by Jan 5, so the result is null, or b6 with the fallback.
		Assert.Same(a4, StateDataItem.ItemOnDate(1, Jan(9), m, t, false));
		Assert.Null(StateDataItem.ItemOnDate(2, Jan(5), m, t, false));
		Assert.Same(b6, StateDataItem.ItemOnDate(2, Jan(5), m, t, true));
		// An interval gives the item in effect at its start plus the items dated after it, but an
		// item dated on the end day (a10 on Jan 10) is left out. With no item in effect on Jan 1,
		// the second list starts with a2.
		Assert.Equal(new StateDataItem[] { a4, b6, b8 }, StateDataItem.ItemsInInterval(Jan(5), Jan(10), m, t));
		Assert.Equal(new StateDataItem[] { a2, a4 }, StateDataItem.ItemsInInterval(Jan(1), Jan(5), m, t));
	}

	[Fact]
	public void ItemTypedStorageKeepsIdsUniqueValuesAndIndexes()
	{
		ItemTypedStorage typed = new ItemTypedStorage();
		Person ann = new Person { Id = 1, City = "Paris", Email = "ann@x" };
		Person bob = new Person { Id = 2, City = "Paris", Email = "bob@x" };
		typed.AddItem(ann);
		typed.AddItem(bob);
		// Ids and unique values are checked within each exact type, so an Employee may repeat
		// ann's Id and Email.
		typed.AddItem(new Employee { Id = 1, City = "Paris", Email = "ann@x" });
		// Keys lists the types in the order they were first added.
		Assert.Equal(new[] { typeof(Person), typeof(Employee) }, typed.Keys);
		// A repeated Id throws ArgumentException, and so does a repeated unique value (bob's
		// Email) even with a new Id. Items with no Phone don't clash over it.
		Assert.Throws<ArgumentException>(() => typed.AddItem(new Person { Id = 1, Email = "new@x" }));
		Assert.Throws<ArgumentException>(() => typed.AddItem(new Person { Id = 3, Phone = "555", Email = "bob@x" }));
		typed.AddItem(new Person { Id = 3, Phone = "555", Email = "cat@x" });
		Assert.Throws<ArgumentException>(() => typed.AddItem(new Person { Id = 4, Email = "bob@x" }));
		// Removing ann frees her Id and Email, so adding her again succeeds.
		typed.RemoveItem(ann);
		typed.AddItem(ann);
		// A value of a type that was never stored is ignored.
		typed.RemoveItem("not indexed");
		// Get looks up each type through the indexer, including types that were never stored.
		Assert.Equal(new[] { typed[typeof(Person)], typed[typeof(string)] }, typed.Get(new[] { typeof(Person), typeof(string) }));

		PropertyIndexStorage index = new PropertyIndexStorage();
		index.Add(ann);
		index.Add(bob);
		// An item with no City is not added under "Paris".
		index.Add(new Person { Id = 3 });
		// Reads the private index map, keyed by property name and then by value, through
		// reflection.
		PropertyIndexStorage.Dict_t items = (PropertyIndexStorage.Dict_t)typeof(PropertyIndexStorage).GetField("items_", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(index);
		Assert.Equal(new IPropertyIndex[] { ann, bob }, items["City"]["Paris"]);
		index.Remove(ann);
		// Remove takes the item out of its value's list.
		Assert.Equal(new IPropertyIndex[] { bob }, items["City"]["Paris"]);
	}

	[Fact]
	public void ExpiredValueStorageReachesItemValues()
	{
		ExpiredValueStorage s = new ExpiredValueStorage();
		Expiring e = new Expiring();
		s[3] = e;
		Assert.Same(e, s.getItem(3));
		Assert.Null(s.getItem(4));
		// A key of the form value_<n>_<member> asks item n for that member. An unknown n, or a key
		// without the member part, gives null.
		Assert.Equal("rate!", s.getValue("value_3_rate"));
		Assert.Null(s.getValue("value_4_rate"));
		Assert.Null(s.getValue("value_3"));
	}

	/// <summary>
	/// The nested table, the versioned rows ('1, 3' lists two versions) and the g1 group are what
	/// the version and group pruning checks rely on.
	/// </summary>
	const string Layout = @"<root><table>
  <tr>
    <td type='label' name='title' align='center' colspan='2'>Title</td>
    <td type='text' member='name' name='nameBox' length='20' width='100' height='30' style='multi' group='g1' rowspan='2'/>
    <td type='checkbox' member='active'>Active</td>
  </tr>
  <tr version='1, 3'>
    <td type='Table' name='inner' mask='Inner'>
      <table>
        <tr><td type='radio' member='kind:2'>Two</td><td type='text' member='inner.name' name='title'/></tr>
        <tr version='3'><td type='mask' member='inner.code' name='code' mask='000' group='g1'/></tr>
      </table>
    </td>
  </tr>
  <tr version='2'><td type='combo' member='lang' items='query:select id, name from languages' key='id' display='name' source='langs' autosize='shrink'/></tr>
</table></root>";

	static string LayoutFile(string xml)
	{
		string path = Path.Combine(Path.GetTempPath(), "layout_" + Guid.NewGuid() + ".xml");
		File.WriteAllText(path, xml);
		return path;
	}

	[Fact]
	public void TableLayoutFormatLoadsAndPrunesLayouts()
	{
		TableLayoutFormat f = new TableLayoutFormat();
		Assert.True(f.Load(LayoutFile(Layout)));
		// Nested tables are not flattened into Rows, so the second row holds only the table cell.
		Assert.Equal(new[] { 3, 1, 1 }, f.Rows.Select(r => r.Cells.Count));
		// Members walks into nested tables in document order. AllCells yields the same six cells,
		// so cells without a member, such as the label and the table cell, are not among them.
		Assert.Equal(new[] { "name", "active", "kind:2", "inner.name", "inner.code", "lang" }, f.Members);
		Assert.Equal(f.Members, f.AllCells.Select(c => c.Member));
		// "title" names both the outer label and an inner text box, and GetCell returns the outer
		// label, which comes first in the document.
		CellLayoutFormat title = f.GetCell("title");
		Assert.Equal(new object[] { "label", "Title", "center", 2 }, new object[] { title.Type, title.Text, title.Align, title.ColSpan });
		CellLayoutFormat name = f.GetCell("nameBox");
		Assert.Equal(new object[] { 20, 100, 30, "multi", "g1", 2 }, new object[] { name.Length, name.Width, name.Height, name.Style, name.Group, name.RowSpan });
		Assert.Equal("Active", f.Rows[0].Cells[2].Text);
		Assert.Equal("Inner", f.GetCell("inner").Mask);
		Assert.Equal("Two", f.GetCell("inner").Table.Rows[0].Cells[0].Text);
		CellLayoutFormat combo = f.Rows[2].Cells[0];
		Assert.Equal(new[] { "query:select id, name from languages", "id", "name", "langs", "shrink" }, new[] { combo.Items, combo.Key, combo.Display, combo.Source, combo.Autosize });
		Assert.Null(f.GetCell("none"));
		// An empty name finds nothing, even though most cells have no name.
		Assert.Null(f.GetCell(""));

		f.AdjustColumnCount();
		// The widest row has 4 columns (title spans 2, plus two more cells), and each single-cell
		// row is widened by giving its cell a span of 4.
		Assert.Equal(new[] { 4, 4, 4 }, f.Rows.Select(r => r.ColumnCount));
		Assert.Equal(new[] { 4, 4 }, f.Rows.Skip(1).Select(r => r.Cells[0].ColSpan));
		// ApplyVersion(1) keeps rows that list version 1 and rows with no version, and drops the
		// inner version-3 row and the version-2 row.
		f.ApplyVersion(1);
		Assert.Equal(new[] { "name", "active", "kind:2", "inner.name" }, f.Members);
		f.RemoveGroup("");
		// An empty group removes nothing, and "g1" removes nameBox, the only g1 cell still left.
		f.RemoveGroup("g1");
		Assert.Equal(new[] { "active", "kind:2", "inner.name" }, f.Members);

		// XML without a table gives false, as does a missing file, while a version or width that
		// doesn't parse throws FormatException.
		Assert.False(new TableLayoutFormat().Load(LayoutFile("<root/>")));
		Assert.False(new TableLayoutFormat().Load(Path.Combine(Path.GetTempPath(), "missing.xml")));
		Assert.Throws<FormatException>(() => new TableLayoutFormat().Load(LayoutFile("<table><tr version='x'/></table>")));
		Assert.Throws<FormatException>(() => new TableLayoutFormat().Load(LayoutFile("<table><tr><td width='wide'/></tr></table>")));
		TableLayoutFormat empty = new TableLayoutFormat();
		Assert.True(empty.Load(LayoutFile("<table><tr></tr><tr><td/><td/></tr></table>")));
		empty.AdjustColumnCount();
		// An empty row keeps 0 columns rather than being widened.
		Assert.Equal(new[] { 0, 2 }, empty.Rows.Select(r => r.ColumnCount));
	}

	[Fact]
	public void CmnTableLayoutFormatLoadsAndWidensRows()
	{
		CMN.TableLayoutFormat f = new CMN.TableLayoutFormat();
		// The same layout loads in the CMN variant, whose GetCell also reaches cells inside the
		// nested table.
		Assert.True(f.Load(LayoutFile(Layout)));
		Assert.Equal(new[] { "name", "active", "kind:2", "inner.name", "inner.code", "lang" }, f.Members);
		Assert.Equal("label", f.GetCell("title").Type);
		Assert.Equal("inner.code", f.GetCell("code").Member);
		CMN.TableLayoutFormat spans = new CMN.TableLayoutFormat();
		Assert.True(spans.Load(LayoutFile("<table><tr><td/><td/><td/><td/></tr><tr><td colspan='2'/><td/></tr></table>")));
		spans.AdjustColumnCount();
		// A row one column short gets the extra span on its last cell: spans 2 + 1 become 2 + 2,
		// matching the 4-column row.
		Assert.Equal(new[] { 2, 2 }, spans.Rows[1].Cells.Select(c => c.ColSpan));
		CMN.TableLayoutFormat empty = new CMN.TableLayoutFormat();
		Assert.True(empty.Load(LayoutFile("<table><tr></tr><tr><td/><td/></tr></table>")));
		empty.AdjustColumnCount();
		Assert.Equal(new[] { 0, 2 }, empty.Rows.Select(r => r.ColumnCount));
		Assert.Null(f.GetCell("none"));
		Assert.False(f.Load(Path.Combine(Path.GetTempPath(), "missing.xml")));
	}
}
