/*
 * Tests both DateFieldTable and CMN.DateFieldTable against one XML layout. The layout is written
 * to a temp file and loaded into a TableLayoutFormat, and each table builds its controls into a
 * TableLayoutPanel on a form. Every Get and Set event is wired to a shared values dictionary and a
 * changes list. Make runs before the form is shown and FillMembers after it, then changes is
 * cleared so only simulated user actions are counted. Shared helpers check the built and filled
 * controls, then drive user edits and compare the change strings in the order they were reported.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class DateFieldTableTests
{
	// Mono lays out a multi-column checklist wrongly, so the checklist is one column.
	const string Query = "query:select id, name from languages where id &lt;= 3 order by id";

	/// <summary>
	/// Six rows of three cells, one cell per kind the table builds. Radio members carry a
	/// "kind:value" suffix. The checklist and lang combo draw items from Query, and the color
	/// combo's "colors" items come from GetLookupValues in the tests. The inner cell nests a second
	/// table holding the date and read-only text cells.
	/// </summary>
	static readonly string Layout = @"<table>
 <tr><td type='label' align='right' name='lbl'>Name</td><td type='text' member='name' length='10'/><td type='text' member='notes' style='multi'/></tr>
 <tr><td type='list' name='list'/><td type='hinttext' member='city'/><td type='mask' member='phone' mask='000-000'/></tr>
 <tr><td type='checkbox' member='active'>Active</td><td type='radio' member='kind:1'>One</td><td type='radio' member='kind:2'>Two</td></tr>
 <tr><td type='checklist' member='langs' style='onecol' items='" + Query + @"'/><td type='combo' member='lang' items='" + Query + @"'/><td type='combo' member='color' items='colors'/></tr>
 <tr><td type='listbox' member='tags'/><td type='table' name='inner' mask='Inner' style='color:red'><table><tr><td type='date' member='born'/><td type='text' member='ro' style='readonly'/></tr></table></td><td type='linkbutton' member='open' mask='Open'/></tr>
 <tr><td type='button' member='pick' width='60' height='40'/><td type='charbutton' member='grade' items='ABC'/><td type='text' member='secret' style='hidden'/></tr>
</table>";

	static TableLayoutFormat Format()
	{
		// A GUID in the file name gives each call its own layout file.
		string path = Path.Combine(Path.GetTempPath(), "form_" + Guid.NewGuid() + ".xml");
		File.WriteAllText(path, Layout);
		TableLayoutFormat format = new TableLayoutFormat();
		// Load reports failure by returning false, so a bad layout fails here rather than later
		// inside Make.
		Assert.True(format.Load(path));
		return format;
	}

	static Dictionary<string, object> Values()
	{
		// Keys match the layout members, and the radio pair is keyed by "kind" without its suffix,
		// so 2u selects kind:2. Choice fields hold uint ids. langs holds ids 1 and 3, which become
		// checked indices 0 and 2.
		return new Dictionary<string, object>
		{
			{ "name", "Ann" }, { "notes", "n" }, { "city", "Paris" }, { "phone", "123-456" }, { "active", 1u }, { "kind", 2u },
			{ "langs", new List<uint> { 1, 3 } }, { "lang", 2u }, { "color", 11u }, { "tags", new List<string> { "a", "b" } },
			{ "born", new DTime(new DateTime(2024, 2, 3)) }, { "ro", "r" }, { "pick", "P" }, { "grade", "B" }, { "secret", "s" }
		};
	}

	static Control Find(List<Control> controls, string member)
	{
		// Every built control keeps its CellLayoutFormat in Tag. First throws when no control has
		// the member.
		return controls.First(c => ((CellLayoutFormat)c.Tag).Member == member);
	}

	static void Raise(Control c, string method, EventArgs e)
	{
		// Raises an event without real input by invoking Control's protected On* method by name,
		// passing e as its one argument.
		typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
	}

	// Answers the date dialog with a date, or with its Empty or Cancel choice.
	static Action<Form> PickDate(DateTime? date, string button = "OK")
	{
		// With a null date the picker is left as it is, which is how the Empty answer is given.
		return f =>
		{
			if (date != null)
				Ui.All<DateTimePicker>(f).Single().Value = date.Value;
			Ui.Click(button)(f);
		};
	}

	// Types into the text, mask and hint controls, clicks the others and checks what the table reports.
	static void ChangeAsTheUser(Func<string, Control> m, List<string> changes)
	{
		// Three name events below produce two "name=Bob" entries in the expected list.
		m("name").Text = "Bob";
		Raise(m("name"), "OnLeave", EventArgs.Empty);
		Raise(m("name"), "OnLeave", EventArgs.Empty);
		Raise(m("name"), "OnKeyUp", new KeyEventArgs(Keys.Enter));
		// Phone is committed by the Enter key-up alone, and city only by leaving the control.
		m("phone").Text = "999-888";
		Raise(m("phone"), "OnKeyUp", new KeyEventArgs(Keys.Enter));
		m("city").Text = "Rome";
		Raise(m("city"), "OnLeave", EventArgs.Empty);
		((CheckBox)m("active")).Checked = false;
		((RadioButton)m("kind:1")).PerformClick();
		((ComboBox)m("lang")).SelectedIndex = 1;
		((CheckedListBox)m("langs")).SetItemChecked(1, true);
		// The grade button cycles through its items 'ABC' plus a blank step. From B, three clicks
		// report C, then a single space, then A.
		for (int i = 0; i < 3; i++)
			((Button)m("grade")).PerformClick();
		Assert.Equal("A", m("grade").Text);
		// Index 1 of lang is English with id 1. Checking index 1 of langs adds id 2 to the filled
		// 1 and 3, reported as "1,2,3".
		Assert.Equal(new[] { "name=Bob", "name=Bob", "phone=999-888", "city=Rome", "active=0", "kind=1", "lang=1", "langs=1,2,3", "grade=C", "grade= ", "grade=A" }, changes);
		changes.Clear();

		Button born = (Button)m("born");
		// Ui.Answer clicks the button and answers the modal date dialog. The text shows
		// MM/dd/yyyy, so 8 July 2024 appears as 07/08/2024.
		Ui.Answer(born.PerformClick, PickDate(new DateTime(2024, 7, 8)));
		Assert.Equal("07/08/2024", born.Text);
		// Cancel leaves the text as it was and reports nothing, so only two born entries are
		// expected.
		Ui.Answer(born.PerformClick, PickDate(new DateTime(2025, 1, 1), "Cancel"));
		Assert.Equal("07/08/2024", born.Text);
		// Empty clears the text and is reported as "born=".
		Ui.Answer(born.PerformClick, PickDate(null, "Empty"));
		Assert.Equal("", born.Text);
		Assert.Equal(new[] { "born=07/08/2024", "born=" }, changes);
		changes.Clear();

		((Button)m("pick")).PerformClick();
		Assert.Equal("Q", m("pick").Text);
		// Double-click on the list box raises ClickButtonMember for tags. The handler's string
		// array replaces the items and is reported through SetValueMember by its ToString.
		Raise(m("tags"), "OnDoubleClick", EventArgs.Empty);
		Assert.Equal(new[] { "x", "y" }, ((ListBox)m("tags")).Items.Cast<string>());
		// Each click is reported before the value it returns.
		Assert.Equal(new[] { "click pick", "pick=Q", "click tags", "tags=System.String[]" }, changes);
		changes.Clear();
	}

	// Checks the controls Make built and FillMembers filled from Values().
	static void CheckMadeAndFilled(Func<string, Control> m, Func<string, Control> named, IEnumerable<string> comboNames)
	{
		// named looks a control up by the cell's name attribute, and m by its member.
		Assert.Equal(ContentAlignment.MiddleRight, ((Label)named("lbl")).TextAlign);
		Assert.IsType<ListBox>(named("list"));
		Assert.Equal(10, ((TextBox)m("name")).MaxLength);
		Assert.True(((TextBox)m("notes")).Multiline);
		// The hinttext cell is built as an editable DropDown combo.
		Assert.Equal(ComboBoxStyle.DropDown, ((ComboBox)m("city")).DropDownStyle);
		Assert.Equal("000-000", ((MaskedTextBox)m("phone")).Mask);
		Assert.Equal(new[] { "Active", "One", "Two" }, new[] { m("active").Text, m("kind:1").Text, m("kind:2").Text });
		// Items of lang and then color, each list opening with a blank item before the query rows
		// or lookup values.
		Assert.Equal(new[] { "", "English", "German", "Slovenian", "", "red", "blue" }, comboNames);
		// The nested table sits in a container that takes the cell's mask attribute as its Text.
		Assert.Equal("Inner", named("inner").Parent.Text);
		Assert.True(((TextBox)m("ro")).ReadOnly);
		// The width attribute becomes MinimumSize.Width and the height attribute sets Height.
		Assert.Equal(60, m("pick").MinimumSize.Width);
		Assert.Equal(40, m("pick").Height);
		Assert.False(m("secret").Visible);
		Assert.True(m("name").Visible);

		Assert.Equal(new[] { "Ann", "n", "Paris", "123-456", "02/03/2024", "P", "B" },
			new[] { m("name").Text, m("notes").Text, m("city").Text, m("phone").Text, m("born").Text, m("pick").Text, m("grade").Text });
		Assert.True(((CheckBox)m("active")).Checked);
		Assert.Equal(new[] { false, true }, new[] { ((RadioButton)m("kind:1")).Checked, ((RadioButton)m("kind:2")).Checked });
		Assert.Equal(new[] { 0, 2 }, ((CheckedListBox)m("langs")).CheckedIndices.Cast<int>());
		// lang 2u is index 2, after the blank and English. color 11u is index 1, since red follows
		// the blank.
		Assert.Equal(new[] { 2, 1 }, new[] { ((ComboBox)m("lang")).SelectedIndex, ((ComboBox)m("color")).SelectedIndex });
		Assert.Equal(new[] { "a", "b" }, ((ListBox)m("tags")).Items.Cast<string>());
	}

	[Fact]
	public void DateFieldTableMakesFillsAndReportsChanges()
	{
		using (Form form = new Form())
		{
			TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill };
			form.Controls.Add(panel);
			Dictionary<string, object> values = Values();
			List<string> changes = new List<string>();
			int updated = 0;
			DateFieldTable t = new DateFieldTable();
			// Members absent from values read as null.
			t.GetValueMember += (s, e) => e.Value = values.ContainsKey(e.Member) ? values[e.Member] : null;
			t.GetItemsMember += (s, e) => e.Items = new List<object> { "Paris", "Rome" };
			t.GetIdListMember += (s, e) => e.Value = (List<uint>)values[e.Member];
			t.GetDateMember += (s, e) => { e.date = (DTime)values[e.Member]; e.type = typeof(DTime); };
			// Setting Cancel to false accepts the value. It is written back so later reads see it.
			t.SetValueMember += (s, e) => { values[e.Member] = e.NewValue; changes.Add(e.Member + "=" + e.NewValue); e.Cancel = false; };
			t.SetIdListMember += (s, e) => { changes.Add(e.Member + "=" + string.Join(",", e.NewValue)); e.Cancel = false; };
			t.SetDateMember += (s, e) => { changes.Add(e.Member + "=" + DTime.ToMMddyyyy(e.NewValue, "/")); e.Cancel = false; };
			// RefreshValue is set only for pick, whose text the test then expects to show Q.
			t.ClickButtonMember += (s, e) => { changes.Add("click " + e.Member); e.NewValue = e.Member == "tags" ? (object)new[] { "x", "y" } : "Q"; e.CancelFieldUpdate = false; e.RefreshValue = e.Member == "pick"; };
			t.GetLookupValues = name => new List<DataModel.DictItem> { DataModel.DictItem.Special(11, "red"), DataModel.DictItem.Special(12, "blue") };
			t.Updated += () => updated++;
			Assert.True(t.Make(Format(), panel, TestDb.Open()));
			form.Show();
			Assert.True(t.FillMembers());
			// Drops anything reported while filling.
			changes.Clear();

			Func<string, Control> m = member => t.MemberIndex[member];
			CheckMadeAndFilled(m, t.get, new[] { "lang", "color" }.SelectMany(c => ((ComboBox)m(c)).Items.Cast<DataModel.DictItem>().Select(i => i.Name)));
			Assert.Equal("Open", ((LinkLabel)m("open")).Text);
			Assert.Equal(Color.Red.ToArgb(), t.get("inner").Parent.ForeColor.ToArgb());
			// GetControls("") returns every control, and "kind" returns both radio controls.
			Assert.Same(m("phone"), Find(t.GetControls(""), "phone"));
			Assert.Equal(new[] { "kind:1", "kind:2" }, t.GetControls("kind").Select(c => ((CellLayoutFormat)c.Tag).Member));

			ChangeAsTheUser(m, changes);
			Raise(m("open"), "OnClick", EventArgs.Empty);
			// CaptureText reports the notes text even though it is unchanged.
			t.CaptureText((TextBox)m("notes"));
			Assert.Equal(new[] { "click open", "open=Q", "notes=n" }, changes);
			// 20 matches the change strings recorded after the fill: 11 + 2 + 4 from
			// ChangeAsTheUser plus the 3 above.
			Assert.Equal(20, updated);

			// "kind" covers both radios, which are disabled and tinted LightYellow. active is left
			// enabled.
			t.MakeReadonly(new[] { "name", "kind" }, true);
			Assert.True(((TextBox)m("name")).ReadOnly);
			Assert.Equal(new[] { false, false, true }, new[] { m("kind:1").Enabled, m("kind:2").Enabled, m("active").Enabled });
			Assert.Equal(Color.LightYellow, m("kind:2").BackColor);
			int rows = panel.RowCount;
			// AddLastRow appends one percent-sized row after the existing ones.
			DateFieldTable.AddLastRow(panel);
			Assert.Equal(rows + 1, panel.RowCount);
			Assert.Equal(SizeType.Percent, panel.RowStyles[rows].SizeType);
		}
	}

	[Fact]
	public void ReadOnlyDateFieldTableTakesNoInput()
	{
		using (Form form = new Form())
		{
			TableLayoutPanel panel = new TableLayoutPanel();
			form.Controls.Add(panel);
			DateFieldTable t = new DateFieldTable { ReadOnly = true };
			Assert.True(t.Make(Format(), panel, TestDb.Open()));
			form.Show();
			Assert.True(((TextBox)t.MemberIndex["name"]).ReadOnly);
			Assert.False(t.MemberIndex["active"].Enabled);
			Ui.Answer(((Button)t.MemberIndex["born"]).PerformClick);
		}
	}

	[Fact]
	public void CmnDateFieldTableMakesFillsAndReportsChanges()
	{
		using (Form form = new Form())
		{
			TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill };
			form.Controls.Add(panel);
			Dictionary<string, object> values = Values();
			List<string> changes = new List<string>();
			CMN.DateFieldTable t = new CMN.DateFieldTable();
			t.GetValueMember += (s, e) => e.Value = values.ContainsKey(e.Member) ? values[e.Member] : null;
			t.GetItemsMember += (s, e) => e.Items = new List<object> { "Paris", "Rome" };
			t.GetIdListMember += (s, e) => e.Value = (List<uint>)values[e.Member];
			t.GetDateMember += (s, e) => { e.date = (DTime)values[e.Member]; e.type = typeof(DTime); };
			t.SetValueMember += (s, e) => { values[e.Member] = e.NewValue; changes.Add(e.Member + "=" + e.NewValue); e.Cancel = false; };
			t.SetIdListMember += (s, e) => { changes.Add(e.Member + "=" + string.Join(",", e.NewValue)); e.Cancel = false; };
			t.SetDateMember += (s, e) => { changes.Add(e.Member + "=" + DTime.ToMMddyyyy(e.NewValue, "/")); e.Cancel = false; };
			// CMN event args carry Cancel instead of CancelFieldUpdate and RefreshValue.
			t.ClickButtonMember += (s, e) => { changes.Add("click " + e.Member); e.NewValue = e.Member == "tags" ? (object)new[] { "x", "y" } : "Q"; e.Cancel = false; };
			t.GetLookupValues = name => new List<CMN.DictItem> { CMN.DictItem.Special(11, "red"), CMN.DictItem.Special(12, "blue") };
			Assert.True(t.Make(Format(), panel, TestDb.Open()));
			form.Show();
			Assert.True(t.FillMembers());
			changes.Clear();

			// Controls are looked up through GetControls("") here rather than MemberIndex.
			List<Control> all = t.GetControls("");
			Func<string, Control> m = member => Find(all, member);
			CheckMadeAndFilled(m, t.get, new[] { "lang", "color" }.SelectMany(c => ((ComboBox)m(c)).Items.Cast<CMN.DictItem>().Select(i => i.Name)));
			// The CMN table builds no control for the linkbutton cell.
			Assert.DoesNotContain(all, c => ((CellLayoutFormat)c.Tag).Member == "open");
			ChangeAsTheUser(m, changes);
		}
	}
}
