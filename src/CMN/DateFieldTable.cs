/*
 * Builds a Windows Forms entry panel from a TableLayoutFormat description and binds each generated
 * control to a named member through events, so the hosting code holds the data and this class only
 * moves values between it and the controls. Make walks rows and cells, creates one control per
 * cell type, tags it with its CellLayoutFormat and registers it; FillMembers then asks the host
 * for each member's value through the Get… events and writes it into the control. User edits flow
 * back through the control handlers, which raise the Set… events and then Updated; where a handler
 * clears Cancel, some controls are redrawn or members whose names start with the member plus a dot
 * are refilled. The filling_ flag mutes change reports while FillMembers writes values, and
 * ReadOnly should be set before Make because Make reads it to decide which handlers to wire.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Data;
using MySql.Data.MySqlClient;
using System.Collections.Generic;
using Utils;
using DBMapper;
using TELBELIA.Persistence;

namespace CMN {
	/// <summary>
	/// One instance serves a whole panel tree: nested "table" cells call Make on this same
	/// instance, so their controls land in the same lists and are reached by FillMembers and the
	/// handlers at every depth.
	/// </summary>
	public class DateFieldTable 
	{
		#region EVENT FUNCTION PARAMETERS
		public class SetDateArgs : EventArgs
		{
			public string Member;
			public DTime NewValue;
			/// <summary>
			/// Cancel starts true; DateButton_Click redraws the button with NewValue only after a
			/// SetDateMember handler sets it to false, and that handler may also replace NewValue
			/// first.
			/// </summary>
			public bool Cancel = true;
		}
		public class GetDateArgs : EventArgs
		{
			public DTime date;
			/// <summary>
			/// When the host leaves type null or sets it to DTime, the date dialog offers an empty
			/// choice; any other type leaves that choice off.
			/// </summary>
			public System.Type type;
			public string Member = "";
		}
		public class GetTextArgs : EventArgs
		{
			public string Member = "";
			public string Text = "";
		}
		public class SetValueArgs : EventArgs
		{
			public string Member;
			public object NewValue;
			/// <summary>
			/// Button_Click, CharButton_Click and Combo_SelectedIndexChanged act on the host
			/// clearing Cancel; Checkbox_Changed, RadioButton_Changed and ValueChanged do not read
			/// it.
			/// </summary>
			public bool Cancel = true;
		}
		public class SetIdListArgs : EventArgs
		{
			public string Member;
			/// <summary>
			/// Filled by CheckList_ItemCheck with the Id of every checked IIdItem, in list order.
			/// </summary>
			public List<uint> NewValue = new List<uint>();
			public bool Cancel = true;
		}
		public class GetItemsArgs : EventArgs
		{
			/// <summary>
			/// For a checklist this list becomes the DataSource; for a hinttext combo a blank
			/// string is put in front of it before it is bound.
			/// </summary>
			public List<Object> Items = new List<Object>();
			public string Member = "";
		}
		public class GetValueArgs : EventArgs
		{
			/// <summary>
			/// How Value is read depends on the cell type: text for buttons and text boxes, an id
			/// for combos, a bool or number for checkboxes and radios, a string list or array for
			/// list boxes.
			/// </summary>
			public object Value;
			public string Member = "";
		}
		public class GetIdListArgs : EventArgs
		{
			public string Member = "";
			public List<uint> Value = new List<uint>();
		}
		public class ClickButtonArgs : EventArgs {
			public string Member;
			public object NewValue;
			/// <summary>
			/// When a ClickButtonMember handler clears Cancel, Button_Click passes NewValue on to
			/// SetValueMember as the member's new value.
			/// </summary>
			public bool Cancel = true;
		}
        #endregion

        #region DELEGATES
        public delegate void UpdatedEventType();
		public delegate void SetDateEvent(object sender, SetDateArgs e);
		public delegate void SetValueEvent(object sender, SetValueArgs e);
		public delegate void SetIdListEvent(object sender, SetIdListArgs e);
		public delegate void GetDateEvent(object sender, GetDateArgs e);
		public delegate void GetTextEvent(object sender, GetTextArgs e);
		public delegate void GetItemsEvent(object sender, GetItemsArgs e);
		public delegate void GetValueEvent(object sender, GetValueArgs e);
		public delegate void GetIdListEvent(object sender, GetIdListArgs e);
		public delegate void ClickButton(object sender, ClickButtonArgs e);
        /// <summary>
        /// Make calls this for checklist and combo cells whose Items text does not start with
        /// "query:", passing that text as the lookup name.
        /// </summary>
        public delegate List<DictItem> GetLookupValuesDelegate(string lookupName);
        #endregion

        #region EVENTS
        private bool readOnly_ = false;
		/// <summary>
		/// Make reads this while wiring change handlers, so setting it later does not unwire them;
		/// the click handlers read it again at each click.
		/// </summary>
		public bool ReadOnly { get { return readOnly_; } set { readOnly_ = value; } }

		/// <summary>
		/// Fires only after a Set… or ClickButtonMember handler has run; with none attached, edits
		/// raise no Updated.
		/// </summary>
		public event UpdatedEventType Updated;

		public event SetDateEvent SetDateMember;
		public event GetDateEvent GetDateMember;
		public event GetTextEvent GetTextMember;
		public event GetValueEvent GetValueMember;
		public event GetIdListEvent GetIdListMember;
		public event GetItemsEvent GetItemsMember;
		public event SetValueEvent SetValueMember;
		public event SetIdListEvent SetIdListMember;
		public event GetValueEvent GetComboIndex;
		public event ClickButton ClickButtonMember;

		public GetLookupValuesDelegate GetLookupValues;
        #endregion

        #region MANAGE CONTROLS
        void FillDateButton(DTime date, Button b) {
			// A null date gives a blank button; otherwise the text is month, day and four-digit
			// year with two-digit month and day, split by slashes.
			b.Text = date == null ? "" : date.Date.ToString("MM/dd/yyyy");
		}
		void FillListBox(Object value, ListBox b) {
			// The list is rebuilt on each call, so earlier items never linger.
			b.Items.Clear();
			b.Items.AddRange(ObjectToList(value).ToArray());
		}
		/// <summary>
		/// Only items that are IIdItem are touched; a null id list unchecks all of them, and items
		/// without an Id keep their state.
		/// </summary>
		void FillCheckedListBox(List<uint> value, CheckedListBox b) {
			for (int i = 0; i < b.Items.Count; i++) {
				IIdItem di = b.Items[i] as IIdItem;
				if (di != null) {
					b.SetItemChecked(i, value != null && value.Contains(di.Id));
				}
			}
		}
		void FillButtonText(Object value, Button b) {
			b.Text = ObjectToText(value);
		}
		void FillText(Object value, TextBox te) {
			te.Text = ObjectToText(value);
			// Recording the filled text lets TextField_Changed tell on Leave whether the user
			// really changed it.
			textboxValues_[te] = te.Text;
		}
		void FillText(Object value, ComboBox te) {
			te.Text = ObjectToText(value);
		}
		/// <summary>
		/// Only an exact List&lt;String&gt; or String[] is read; any other type, and null, gives an
		/// empty list, and a List&lt;String&gt; is returned as the same instance.
		/// </summary>
		List<String> ObjectToList(object value) {
			List<String> ret = new List<String>();
			if (value != null) {
				if (value.GetType() == typeof(List<String>)) {
					ret = value as List<String>;
				}
				else if (value.GetType() == typeof(String[])) {
					ret = new List<String>(value as String[]);
				}
			}
			return ret;
		}
		/// <summary>
		/// Types are matched exactly: a uint 5 shows "5" but a uint 0 shows blank, while an int 0
		/// shows "0"; DTime values go through DTime.ToMMddyyyy with slashes.
		/// </summary>
		string ObjectToText(Object value) {
			string ret = "";
			if (value == null) {
				ret = "";
			}
			else if (value.GetType() == typeof(DTime)) {
				ret = DTime.ToMMddyyyy(value as DTime, "/");
			}
			else if (value.GetType() == typeof(int)) {
				ret = Convert.ToInt32(value).ToString();
			}
			else if (value.GetType() == typeof(uint)) {
				uint uv = Convert.ToUInt32(value);
				ret = uv > 0 ? uv.ToString() : "";
			}
			else {
				ret = Convert.ToString(value);
			}
			return ret;
		}
		/// <summary>
		/// Asks the host for the current date, shows AskDate starting from it or from now, and on
		/// OK offers the picked date through SetDateMember; the dialog is disposed whether or not
		/// OK was chosen.
		/// </summary>
		void DateButton_Click(object sender, EventArgs e) {
			if (ReadOnly)
				return;
			Button b = sender as Button;
			if (b != null) {
				CellLayoutFormat cell = b.Tag as CellLayoutFormat;
				// Relies on the Tag holding the CellLayoutFormat, which Make sets after building
				// every control.
				if (cell != null && cell.Member.Length > 0 && cell.Type == "date") {
					GetDateArgs go = new GetDateArgs();
					go.Member = cell.Member;
					if (GetDateMember != null) {
						GetDateMember(this, go);
					}

					Dialog.AskDate d = new Dialog.AskDate();
					if (go.type == typeof(DTime) || go.type == null) {
						d.UseEmpty = true;
					}
					d.Date = go.date == null ? DTime.Now : go.date;
					if (d.ShowDialog() == DialogResult.OK) {
						SetDateArgs so = new SetDateArgs();
						so.Member = cell.Member;
						so.NewValue = d.Date;
						if (SetDateMember != null) {
							SetDateMember(this, so);
							if (Updated != null) {
								Updated();
							}
						}
						if (!so.Cancel) {
							FillDateButton(so.NewValue, b);
						}
					}
					d.Dispose();
				}
			}
		}
		# endregion

		#region CONTROL ACCESS
		List<Control> controls_ = new List<Control>();
		/// <summary>
		/// Duplicates are kept; list order is the order in which FillMembers visits controls.
		/// </summary>
		public void set(Control c) {
			if (c != null) {
				controls_.Add(c);
			}
		}
		Dictionary<string, Control> namedControls_ = new Dictionary<string, Control>();
		/// <summary>
		/// The first control registered under a name keeps it and later ones are only added to the
		/// list; an empty name skips the map, and a null name throws on Length.
		/// </summary>
		public void set(string name, Control c) {
			if (name.Length > 0 && c != null && !namedControls_.ContainsKey(name)) {
				namedControls_.Add(name, c);
			}
			set(c);
		}
		/// <summary>
		/// Returns null for a name that was never registered.
		/// </summary>
		public Control get(string key) {
			if (namedControls_.ContainsKey(key)) {
				return namedControls_[key];
			}
			return null;
		}

		/// <summary>
		/// An empty prefix returns every tagged control; controls without a CellLayoutFormat tag,
		/// such as the inner panels of table cells, are never returned.
		/// </summary>
		public List<Control> GetControls(string startWith) {
			List<Control> ret = new List<Control>();
			foreach (Control c in controls_) {
				CellLayoutFormat cell = c.Tag as CellLayoutFormat;
				if (cell != null) {
					if (startWith == "" || cell.Member.StartsWith(startWith)) {
						ret.Add(c);
					}
				}
			}
			return ret;
		}
		#endregion

		#region FILL CONTROLS
		public bool FillMembers() 
		{
			return FillMembers("");
		}
		// Set while FillMembers fills the controls, so that their change events report nothing.
		bool filling_ = false;
		/// <summary>
		/// A prefix limits the fill to matching members: "addr." fills "addr.city" but not
		/// "address". Each control asks its matching Get… event, so a host with no handler gets
		/// empty or default values.
		/// </summary>
		public bool FillMembers(string startWith) {
			try {
				filling_ = true;
				foreach (Control c in controls_) {
					CellLayoutFormat cell = c.Tag as CellLayoutFormat;
					if (cell != null && cell.Member.Length > 0) {
						if (startWith.Length > 0 && !cell.Member.StartsWith(startWith)) {
							continue;
						}
						// Items are pulled from the host only when the cell lists no Items of its
						// own; otherwise Make already loaded them and only the checked ids are
						// refreshed here.
						if (cell.Type == "checklist") {
							CheckedListBox clb = c as CheckedListBox;

							if (cell.Items == "") {
								GetItemsArgs g = new GetItemsArgs();
								g.Member = cell.Member;
								if (GetItemsMember != null) {
									GetItemsMember(this, g);
								}
								// Setting DataSource replaces whatever items the list held before.
								clb.DataSource = g.Items;
								if (cell.Mask.Length > 0) {
									clb.DisplayMember = cell.Mask;
								}
							}

							GetIdListArgs gg = new GetIdListArgs();
							gg.Member = cell.Member;
							if (GetIdListMember != null) {
								GetIdListMember(this, gg);
							}
							FillCheckedListBox(gg.Value, clb);
						}
						else if (cell.Type == "listbox") {
							GetValueArgs go = new DateFieldTable.GetValueArgs();
							go.Member = cell.Member;
							if (GetValueMember != null) {
								GetValueMember(this, go);
							}
							ListBox lb = c as ListBox;
							FillListBox(go.Value, lb);
						}
						else if (cell.Type == "date") {
							GetDateArgs go = new DateFieldTable.GetDateArgs();
							go.Member = cell.Member;
							if (GetDateMember != null) {
								GetDateMember(this, go);
							}
							FillDateButton(go.date, c as Button);
						}
						else if (cell.Type == "charbutton") {
							GetValueArgs go = new DateFieldTable.GetValueArgs();
							go.Member = cell.Member;
							if (GetValueMember != null) {
								GetValueMember(this, go);
							}
							(c as Button).Text = (go.Value==null) ? " ": (string)go.Value;

						}
						else if (cell.Type == "button") {
							GetValueArgs go = new GetValueArgs();
							go.Member = cell.Member;
							if (GetValueMember != null) {
								GetValueMember(this, go);
							}
							Button b = c as Button;
							FillButtonText(go.Value, b);
						}
						else if (cell.Type == "hinttext") {
							ComboBox t = c as ComboBox;
							GetItemsArgs g = new GetItemsArgs();
							g.Member = cell.Member;
							if (GetItemsMember != null) {
								GetItemsMember(this, g);
							}
							// Makes sure the first entry is blank: items {"a","b"} become
							// {"","a","b"}, while {"","a"} stay as they are.
							if (g.Items.Count == 0 || !"".Equals(g.Items[0])) {
								g.Items.Insert(0, "");
							}
							t.DataSource = g.Items;
							GetValueArgs go = new GetValueArgs();
							go.Member = cell.Member;
							if (GetValueMember != null) {
								GetValueMember(this, go);
							}
							// Sets the combo's text rather than picking an entry, so a value not
							// in the list still shows.
							FillText(go.Value, t);
						}
						else if (cell.Type == "text") {
							GetValueArgs go = new GetValueArgs();
							go.Member = cell.Member;
							if (GetValueMember != null) {
								GetValueMember(this, go);
							}
							TextBox t = c as TextBox;
							FillText(go.Value, t);
						}
						else if (cell.Type == "mask") {
							GetValueArgs go = new GetValueArgs();
							go.Member = cell.Member;
							if (GetValueMember != null) {
								GetValueMember(this, go);
							}
							(c as MaskedTextBox).Text = (go.Value == null) ? "" : (string)go.Value;
						}
						else if (cell.Type == "combo") {
							GetValueArgs go = new GetValueArgs();
							go.Member = cell.Member;
							if (GetValueMember != null) {
								GetValueMember(this, go);
							}
							ComboBox t = c as ComboBox;
							// A null value is looked up as id 0, the id Make gives the leading
							// blank entry of combos it fills from Items.
							t.SelectedIndex = DictItem.IndexOf(go.Value==null?0:Convert.ToUInt32(go.Value), t);
						}
						else if (cell.Type == "radio") {
							GetValueArgs go = new GetValueArgs();
							string name = cell.Member;
							// A member such as "status:3" asks for "status" and checks this button
							// only when the value is 3; with no colon the button stands for option
							// 1. Unlike most cases the control, not this table, is the sender.
							uint option = 1;
							if (name.Contains(":")) {
								option = Convert.ToUInt32(name.Substring(name.IndexOf(":") + 1));
								name = name.Substring(0, name.IndexOf(":"));
							}

							go.Member = name;
							if (GetValueMember != null) {
								GetValueMember(c, go);
							}
							RadioButton t = c as RadioButton;
							if (go.Value == null) {
								t.Checked = false;
							}
							else if (go.Value.GetType() == typeof(bool)) {
								t.Checked = (bool)go.Value;
							}
							else {
								t.Checked = Convert.ToUInt32(go.Value) == option;
							}
						}
						else if (cell.Type == "checkbox") {
							// Numbers count as checked only when equal to 1, so 2 leaves the box
							// unchecked; a bool is used as it is.
							GetValueArgs go = new GetValueArgs();
							go.Member = cell.Member;
							if (GetValueMember != null) {
								GetValueMember(c, go);
							}
							CheckBox t = c as CheckBox;
							if (go.Value == null) {
								t.Checked = false;
							}
							else if (go.Value.GetType() == typeof(bool)) {
								t.Checked = (bool)go.Value;
							}
							else if (go.Value.GetType() == typeof(uint)) {
								t.Checked = ((uint)go.Value) == 1;
							}
							else if (go.Value.GetType() == typeof(int)) {
								t.Checked = ((int)go.Value) == 1;
							}
							else {
								// A value that Convert.ToInt64 cannot read throws, which ends the
								// fill with false.
								t.Checked = Convert.ToInt64(go.Value) == 1;
							}
						}
					}
				}
				return true;
			}
			catch (Exception) {
			}
			finally {
				// Cleared on every exit, so a failed fill does not leave the change handlers
				// muted.
				filling_ = false;
			}
			// Reached only when an exception stopped the loop; controls filled before it keep
			// their new values.
			return false;
		}
        #endregion

        #region MAKE CONTROLS
        /// <summary>
        /// Last text per TextBox, written by FillText and by TextField_Changed when it reports a
        /// change.
        /// </summary>
        Dictionary<TextBox, string> textboxValues_ = new Dictionary<TextBox, string>();
		Dictionary<ComboBox, Object> comboValues_ = new Dictionary<ComboBox, object>();

		/// <summary>
		/// Places each cell at the running column, which advances by ColSpan, and moves one row per
		/// RowFormat; a row with cells of span 2 and 1 puts them at columns 0 and 2 and grows the
		/// grid to 3 columns. The connection is used only for "query:" item lists, and false comes
		/// only from a nested table that failed.
		/// </summary>
		public bool Make(global::TableLayoutFormat format, TableLayoutPanel layout, IDbConnection conn) {
			
			int row = 0;
			layout.Padding = new Padding(0);
			DBItem<DictItem>.List_t list;
			foreach (global::RowLayoutFormat rowFormat in format.Rows) {
				int col = 0;
				foreach (CellLayoutFormat cell in rowFormat.Cells) {
					// The grid only grows: a cell at column 2 with ColSpan 2 needs at least 4
					// columns.
					while (layout.ColumnCount < col + cell.ColSpan) {
						layout.ColumnCount = col + cell.ColSpan;
					}
					while (layout.RowCount < row + cell.RowSpan) {
						layout.RowCount = row + cell.RowSpan;
					}
					// RowStyles are kept in step with RowCount so RowStyles[row] exists before it
					// is set to AutoSize.
					while (layout.RowStyles.Count < layout.RowCount) {
						layout.RowStyles.Add(new RowStyle());
					}
					layout.RowStyles[row].SizeType = System.Windows.Forms.SizeType.AutoSize;
					Control c = null;
					// Types match here in any case, but FillMembers and the handlers compare them
					// exactly, so only lower-case type names are both built and filled; "list"
					// builds a ListBox that FillMembers has no case for.
					switch (cell.Type.ToLower()) {
						
						case "label":
							Label l = new Label();
							l.Text = cell.Text;
							l.Dock = DockStyle.Fill;
							l.AutoSize = true;
							l.TextAlign = ContentAlignment.MiddleLeft;
							c = l;
							if (cell.Align == "center") {
								l.TextAlign = ContentAlignment.MiddleCenter;
							}
							else if (cell.Align == "right") {
								l.TextAlign = ContentAlignment.MiddleRight;
							}
							
							break;
						case "list":
							ListBox lb = new ListBox();
							lb.Dock = DockStyle.Fill;
							c = lb;
							break;
						case "hinttext":
							ComboBox h = new ComboBox();
							h.DropDownStyle = ComboBoxStyle.DropDown;
							h.Dock = DockStyle.Fill;
							c = h;
							if (cell.Length > 0) {
								h.MaxLength = cell.Length;
							}
							// A read-only hint box is disabled; an editable one with a member
							// reports its text on leaving and on Enter.
							if (cell.Style.Contains("readonly") || ReadOnly) {
								h.Enabled = false;
							}
							else if (cell.Member.Length > 0 && !ReadOnly) {
								h.Leave += new EventHandler(TextField_Changed);
								h.KeyUp += new KeyEventHandler(this.TextField_KeyUp);
							}
							break;
						case "text":
							TextBox t = new TextBox();
							t.Dock = DockStyle.Fill;
							c = t;
							if (cell.Length > 0) {
								t.MaxLength = cell.Length;
							}
							if (cell.Style.Contains("multi")) {
								t.Multiline = true;
							}
							// Read-only text boxes get no change handlers, so they only show what
							// FillMembers writes.
							if (cell.Style.Contains("readonly") || ReadOnly) {
								t.ReadOnly = true;
							}
							else if (cell.Member.Length > 0 && !ReadOnly) {
								t.Leave += new EventHandler(TextField_Changed);
								t.KeyUp += new KeyEventHandler(this.TextField_KeyUp);
							}
							break;
						case "mask":
							MaskedTextBox m = new MaskedTextBox();
							m.Mask = cell.Mask;
							m.Dock = DockStyle.Fill;
							c = m;
							if (cell.Length > 0) {
								m.MaxLength = cell.Length;
							}
							if (cell.Style.Contains("readonly") || ReadOnly) {
								m.ReadOnly = true;
							}
							else if (cell.Member.Length > 0 && !ReadOnly) {
								// Masked boxes report on every Leave, with no comparison against
								// the last filled text.
								m.Leave += new EventHandler(this.MaskedTextField_Changed);
								m.KeyUp += new KeyEventHandler(this.MaskedTextField_KeyUp);
							}
							break;
						case "checkbox":
							CheckBox cb = new CheckBox();
							cb.Dock = DockStyle.Fill;
							cb.Text = cell.Text;
							cb.AutoSize = true;
							c = cb;
							// The handler is wired only when editable, and the box is disabled
							// otherwise.
							if (!ReadOnly && !cell.Style.Contains("readonly"))
								cb.CheckedChanged += new EventHandler(Checkbox_Changed);
							cb.Enabled = !ReadOnly && !cell.Style.Contains("readonly");
							break;
						case "radio":
							RadioButton r = new RadioButton();
							r.Dock = DockStyle.Fill;
							r.Text = cell.Text;
							r.AutoSize = true;
							c = r;
							// Wired even for cells with no member; the handler reads the member
							// when the button becomes checked.
							if (!ReadOnly)
								r.CheckedChanged += new EventHandler(this.RadioButton_Changed);
							break;
						case "checklist":
							CheckedListBox clb = new CheckedListBox();
							clb.MultiColumn = true;
							clb.Dock = DockStyle.Fill;
							c = clb;
							if (cell.Style.Contains("onecol")) {
								clb.MultiColumn = false;
							}
							if (cell.Key.Length > 0) {
								clb.ValueMember = cell.Key;
							}
							if (cell.Mask.Length > 0) {
								clb.DisplayMember = cell.Mask;
							}
							if (cell.Member.Length > 0 && !ReadOnly) {
								clb.ItemCheck += new ItemCheckEventHandler(CheckList_ItemCheck);
							}
							// Text after "query:" is run on the connection and its rows loaded as
							// DictItems; any other text is a lookup name for GetLookupValues. With
							// neither, the list stays empty, since FillMembers reloads items only
							// when Items is empty.
							if (cell.Items.Length > 0) {
								if (cell.Items.StartsWith("query:")) {
									string query = cell.Items.Substring(6);
									list = new DBItem<DictItem>.List_t();
									DBItem<DictItem>.LoadList(DB.QueryCommand(query, conn, null), list);
									clb.Items.AddRange(list.ToArray());
								}
								else if (GetLookupValues != null) {
									clb.Items.AddRange(GetLookupValues(cell.Items).ToArray());
								}
							}
							break;
						case "combo":
							ComboBox cbo = new ComboBox();
							cbo.DropDownStyle = ComboBoxStyle.DropDownList;
							cbo.Dock = DockStyle.Fill;
							c = cbo;
							if (cell.Key.Length > 0) {
								cbo.ValueMember = cell.Key;
							}
							if (cell.Mask.Length > 0) {
								cbo.DisplayMember = cell.Mask;
							}
							if (cell.Member.Length > 0 && !ReadOnly) {
								cbo.SelectedIndexChanged += new EventHandler(Combo_SelectedIndexChanged);
							}
							if (cell.Items.Length > 0) {
								if (cell.Items.StartsWith("query:")) {
									string query = cell.Items.Substring(6);
									list = new DBItem<DictItem>.List_t();
									// Combo lists start with a blank entry of id 0, so a member
									// with no choice still has an entry to select.
									list.Add(DictItem.Special(0, ""));
									DBItem<DictItem>.LoadList(DB.QueryCommand(query, conn, null), list);
									cbo.Items.AddRange(list.ToArray());
								}
								else if (GetLookupValues != null) {
									list = new DBItem<DictItem>.List_t();
									list.Add(DictItem.Special(0, ""));
									list.AddRange(GetLookupValues(cell.Items));
									cbo.Items.AddRange(list.ToArray());
								}
							}
							break;
						case "listbox":
							ListBox lbx = new ListBox();
							lbx.Dock = DockStyle.Fill;
							c = lbx;
							if (cell.Key.Length > 0) {
								lbx.ValueMember = cell.Key;
							}
							if (cell.Mask.Length > 0) {
								lbx.DisplayMember = cell.Mask;
							}
							if (cell.Member.Length > 0 && !cell.Style.Contains("readonly") && !ReadOnly) {
								// Double-clicking runs Button_Click, which asks the host for a new
								// value and refills the list with it.
								lbx.DoubleClick += new EventHandler(this.Button_Click);
							}
							break;
						// A nested GroupBox holds a panel built by a recursive Make on this
						// instance; the inner panel is registered under the cell name before the
						// GroupBox, so get returns the inner panel.
						case "table":
							GroupBox table = new GroupBox();
							table.Dock = DockStyle.Fill;
							table.AutoSize = true;
							table.Padding = new Padding(5, 0, 5, 5);
							TableLayoutPanel t2 = new TableLayoutPanel();
							table.Controls.Add(t2);
							t2.Dock = DockStyle.Fill;
							t2.AutoSize = true;
							if (cell.Mask.Length > 0) {
								table.Text = cell.Mask;
							}
							set(cell.Name, t2);
							c = table;
							if (cell.Autosize.Length > 0) {
								table.AutoSize = true;
								if (cell.Autosize == "shrink") {
									table.AutoSizeMode = AutoSizeMode.GrowAndShrink;
								}
							}
							if (!Make(cell.Table, t2, conn)) {
								return false;
							}
							break;
						case "date":
							Button b = new Button();
							b.Dock = DockStyle.Fill;
							// Replaced by the CellLayoutFormat once the switch ends, which is the
							// tag DateButton_Click and FillMembers read.
							b.Tag = cell.Member;
							c = b;
							if (cell.Autosize.Length > 0) {
								b.AutoSize = true;
								if (cell.Autosize == "shrink") {
									b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
								}
							}
							if (cell.Member.Length > 0 && !cell.Style.Contains("readonly") && !ReadOnly) {
								b.Click += new EventHandler(this.DateButton_Click);
							}
							break;
						case "button":
							Button b2 = new Button();
							b2.Dock = DockStyle.Fill;
							if (cell.Mask.Length > 0) {
								b2.Text = cell.Mask;
							}
							c = b2;
							if (cell.Autosize.Length > 0) {
								b2.AutoSize = true;
								if (cell.Autosize == "shrink") {
									b2.AutoSizeMode = AutoSizeMode.GrowAndShrink;
								}
							}
							if (cell.Member.Length > 0 && !cell.Style.Contains("readonly") && !ReadOnly) {
								b2.Click += new EventHandler(this.Button_Click);
							}
							break;
						case "charbutton":
							Button cbtn = new Button();
							cbtn.Dock = DockStyle.Fill;
							c = cbtn;
							if (cell.Autosize.Length > 0) {
								cbtn.AutoSize = true;
								if (cell.Autosize == "shrink") {
									cbtn.AutoSizeMode = AutoSizeMode.GrowAndShrink;
								}
							}
							// Wired even without a member; CharButton_Click then only cycles the
							// text on the button itself.
							if (!ReadOnly) { 
								cbtn.Click += new EventHandler(this.CharButton_Click);
							}
							break;
					}
					if (c != null) {
						// The tag links every control to its cell, which FillMembers and all
						// handlers read to find the member and type.
						c.Tag = cell;
						set(cell.Name, c);
						layout.Controls.Add(c, col, row);
						layout.SetColumnSpan(c, cell.ColSpan);
						layout.SetRowSpan(c, cell.RowSpan);
						// A width pins both minimum and maximum width and makes the column
						// absolute; AutoSizeColumns at the end of Make sets every column of this
						// layout back to AutoSize, while the control's size limits stay.
						if (cell.Width > 0) {
							c.MaximumSize = new Size(cell.Width, c.MaximumSize.Height);
							c.MinimumSize = new Size(cell.Width, c.MinimumSize.Height);
							while (layout.ColumnStyles.Count < layout.ColumnCount) {
								layout.ColumnStyles.Add(new ColumnStyle());
							}
							layout.ColumnStyles[col].SizeType = System.Windows.Forms.SizeType.Absolute;
							layout.ColumnStyles[col].Width = cell.Width;
						}
						if (cell.Height > 0) {
							c.MaximumSize = new Size(c.MaximumSize.Width, cell.Height);
							c.MinimumSize = new Size(c.MinimumSize.Width, cell.Height);
						}
						// Hidden controls are still registered and filled.
						if (cell.Style.Contains("hidden")) {
							c.Visible = false;
						}
					}
					col += cell.ColSpan;
				}
				row++;
			}
			AutoSizeColumns(layout);
			return true;

		}

        /// <summary>
        /// Adds any missing ColumnStyles first, because ColumnCount can exceed the styles present
        /// and indexing would fail.
        /// </summary>
        public static void AutoSizeColumns(TableLayoutPanel table) {
			while (table.ColumnStyles.Count < table.ColumnCount) {
				table.ColumnStyles.Add(new ColumnStyle());
			}
			for (int col = 0; col < table.ColumnCount; col++) {
				table.ColumnStyles[col].SizeType = SizeType.AutoSize;
			}
		}

		#endregion 

		#region EVENT HANDLERS
		/// <summary>
		/// ItemCheck fires before the state changes, so the clicked item's state comes from
		/// e.NewValue and the others from GetItemChecked: with ids 4, 7 and 9 where 4 is checked,
		/// checking 9 reports {4, 9}. On acceptance members under "member." are refilled.
		/// </summary>
		void CheckList_ItemCheck(object sender, ItemCheckEventArgs e) {

			CheckedListBox c = sender as CheckedListBox;
			if (c != null) {
				CellLayoutFormat cell = c.Tag as CellLayoutFormat;
				if (cell != null && cell.Member != null && !filling_) {

					SetIdListArgs so = new SetIdListArgs();
					so.Member = cell.Member;
					List<uint> n = new List<uint>();
					for (int i = 0; i < c.Items.Count; i++) {
						if (i == e.Index ? e.NewValue == CheckState.Checked : c.GetItemChecked(i)) {
							IIdItem di = c.Items[i] as IIdItem;
							if (di != null) {
								n.Add(di.Id);
							}
						}
					}
					so.NewValue = n;
					if (SetIdListMember != null) {
						SetIdListMember(this, so);
						if (Updated != null) {
							Updated();
						}
						if (!so.Cancel) {
							FillMembers(so.Member + ".");
						}
					}
				}
			}
		}
		/// <summary>
		/// Two steps: ClickButtonMember lets the host produce a value, and only if it clears Cancel
		/// is that value offered through SetValueMember; Updated can fire after each step. With no
		/// ClickButtonMember handler nothing changes.
		/// </summary>
		void Button_Click(object sender, EventArgs e) {
			Control b = sender as Control;
			if (ReadOnly)
				return;
			if (b != null) {
				CellLayoutFormat cell = b.Tag as CellLayoutFormat;
				if (cell != null && cell.Member.Length > 0) {
					ClickButtonArgs co = new ClickButtonArgs();
					co.Member = cell.Member;
					if (ClickButtonMember != null) {
						ClickButtonMember(this, co);
						if (Updated != null) {
							Updated();
						}
					}
					if (!co.Cancel) {
						SetValueArgs so = new SetValueArgs();
						so.Member = cell.Member;
						so.NewValue = co.NewValue;
						if (SetValueMember != null) {
							SetValueMember(this, so);
							if (Updated != null) {
								Updated();
							}
						}
						if (!so.Cancel) {
							if (cell.Type == "button") {
								FillButtonText(so.NewValue, b as Button);
							}
							else if (cell.Type == "listbox") {
								FillListBox(so.NewValue, b as ListBox);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Cycles the button text through the characters of Items: with "ABC", blank becomes "A",
		/// "A" becomes "B", "C" becomes a space, and text not found in Items stays as it is.
		/// </summary>
		void CharButton_Click(object sender, EventArgs e) {
			if (ReadOnly) {
				return;
			}
			Button b = sender as Button;
			if (b != null) {
				CellLayoutFormat cell = b.Tag as CellLayoutFormat;
				if (cell != null){
					string newVal = b.Text;
					if (cell.Items.Length > 0) {
						if (b.Text.Length == 0 || b.Text == " ")
							newVal = cell.Items.Substring(0, 1);
						else if (b.Text == cell.Items.Substring(cell.Items.Length - 1, 1))
							newVal = " ";
						else {
							int i = cell.Items.IndexOf(b.Text);
							if (i>=0)
								newVal = cell.Items.Substring(i + 1, 1);
						}
					}

					// With a member the new text shows only when a SetValueMember handler clears
					// Cancel; with no handler the text stays. Without a member the button just
					// shows it.
					if (cell.Member.Length > 0) {
						SetValueArgs so = new SetValueArgs();
						so.Member = cell.Member;
						so.NewValue = newVal;
						if (SetValueMember != null) {
							SetValueMember(this, so);
							if (Updated != null) {
								Updated();
							}
							if (!so.Cancel) {
								b.Text = newVal;
							}
						}
					}
					else {
						b.Text = newVal;
					}
				}
			}
		}

		/// <summary>
		/// Reports a uint 1 or 0 whatever the host does with Cancel; filling_ stops FillMembers'
		/// own writes from being reported.
		/// </summary>
		void Checkbox_Changed(object sender, EventArgs e) {
			CheckBox cb = sender as CheckBox;
			if (cb != null) {
				CellLayoutFormat cell = cb.Tag as CellLayoutFormat;
				if (cell != null && cell.Member != null && !filling_) {
					SetValueArgs so = new SetValueArgs();
					so.Member = cell.Member;
					so.NewValue = cb.Checked ? (uint)1 : 0;
					if (SetValueMember != null) {
						SetValueMember(this, so);
						if (Updated != null) {
							Updated();
						}
					}
				}
			}
		}
		/// <summary>
		/// Only the button becoming checked reports, so the one unchecked in the same group sends
		/// nothing; "status:3" sends 3 as the value of "status".
		/// </summary>
		void RadioButton_Changed(object sender, EventArgs e) {
			RadioButton cb = sender as RadioButton;
			if (cb != null) {
				CellLayoutFormat cell = cb.Tag as CellLayoutFormat;
				if (cell != null && cell.Member != null && cb.Checked && !filling_) {
					string name = cell.Member;
					uint option = 1;
					if (name.Contains(":")) {
						option = Convert.ToUInt32(name.Substring(name.IndexOf(":") + 1));
						name = name.Substring(0, name.IndexOf(":"));
					}

					SetValueArgs so = new SetValueArgs();
					so.Member = name;
					so.NewValue = cb.Checked?option:0;
					if (SetValueMember != null) {
						SetValueMember(this, so);
						if (Updated != null) {
							Updated();
						}
					}
				}
			}
		}
		/// <summary>
		/// The selected index is turned into an id by DictItem.IdOf; on acceptance dependent
		/// members under "member." are refilled, and filling_ keeps that refill from reporting
		/// again.
		/// </summary>
		void Combo_SelectedIndexChanged(object sender, EventArgs e) {
			ComboBox cb = sender as ComboBox;
			if (cb != null) {
				CellLayoutFormat cell = cb.Tag as CellLayoutFormat;
				if (cell != null && cell.Member != null && !filling_) {
					SetValueArgs so = new SetValueArgs();
					so.Member = cell.Member;
					so.NewValue = DictItem.IdOf(cb.SelectedIndex, cb);
					if (SetValueMember != null) {
						SetValueMember(this, so);
						if (Updated != null) {
							Updated();
						}
						if (!so.Cancel) {
							FillMembers(so.Member + ".");
						}
					}
				}
			}
		}
		/// <summary>
		/// Shared by the text handlers; Cancel is not read and the control is not redrawn.
		/// </summary>
		void ValueChanged(object value, object tag) {
			CellLayoutFormat cell = tag as CellLayoutFormat;
			if (cell != null && cell.Member != null) {
				SetValueArgs so = new SetValueArgs();
				so.Member = cell.Member;
				so.NewValue = value;
				if (SetValueMember != null) {
					SetValueMember(this, so);
					if (Updated != null) {
						Updated();
					}
				}
			}
		}
		/// <summary>
		/// Enter reports at once without updating textboxValues_, so leaving a changed TextBox
		/// afterwards reports the same text again.
		/// </summary>
		void TextField_KeyUp(object sender, KeyEventArgs e) {
			if (e.KeyCode == Keys.Enter) {
				TextBox tb = sender as TextBox;
				if (tb != null) {
					ValueChanged(tb.Text, tb.Tag);
				}
				else {
					ComboBox cb = sender as ComboBox;
					if (cb != null) {
						ValueChanged(cb.Text, cb.Tag);
					}
				}
			}
		}
		/// <summary>
		/// Assumes the sender is a MaskedTextBox, as Make wires this only to those.
		/// </summary>
		void MaskedTextField_KeyUp(object sender, KeyEventArgs e) {
			if (e.KeyCode == Keys.Enter) {
				MaskedTextBox tb = sender as MaskedTextBox;
				ValueChanged(tb.Text, tb.Tag);
			}
		}
		/// <summary>
		/// A TextBox reports only when its text differs from the last recorded one: filled with
		/// "abc" and left unchanged it sends nothing, changed to "abd" it sends and records "abd".
		/// A hint combo reports on every Leave.
		/// </summary>
		void TextField_Changed(object sender, EventArgs e) {
			TextBox tb = sender as TextBox;
			if (tb != null) {
				if (!textboxValues_.ContainsKey(tb) || textboxValues_[tb] != tb.Text) {
					ValueChanged(tb.Text, tb.Tag);
					textboxValues_[tb] = tb.Text;
				}
			}
			else {
				ComboBox cb = sender as ComboBox;
				if (cb != null) {
					ValueChanged(cb.Text, cb.Tag);
				}
			}
		}
		/// <summary>
		/// Reports on every Leave, even when the text has not changed.
		/// </summary>
		void MaskedTextField_Changed(object sender, EventArgs e) {
			MaskedTextBox tb = sender as MaskedTextBox;
			ValueChanged(tb.Text, tb.Tag);

		}

		#endregion
        
        /// <summary>
        /// The label is neither tagged nor registered, so FillMembers and GetControls never see it.
        /// </summary>
        public static Label CreateLabel(TableLayoutPanel p, string text, int col, int row) {
			Label l = new Label();
			l.Text = text;
			l.Dock = DockStyle.Fill;
			p.Controls.Add(l, col, row);
			return l;
		}
	}
}
