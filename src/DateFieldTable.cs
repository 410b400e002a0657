/*
 * Builds a Windows Forms data-entry table from a row and cell layout description, and keeps its
 * controls in step with a data model that it reaches only through events. Make walks the rows and
 * cells and creates one control per cell type. It stores each cell's CellLayoutFormat in the
 * control's Tag, recurses into nested tables, and records controls by name and by member.
 * FillMembers then reads model values through the Get events and writes them into the controls,
 * raising a flag so that change handlers stay quiet. User edits flow back through the Set,
 * ClickButton and Updated events; a handler that clears Cancel lets the table redisplay the
 * control or refill the members that depend on it. Make has to run before FillMembers, because
 * filling only visits controls registered through set, and Make calls set for every control it
 * builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using DataModel;
using static Sql;
using List_t = Sql.BaseObject<DataModel.DictItem>.List_t;

using System.Data;

/// <summary>
/// Holds the controls of one table and routes values between them and the model. Make recurses on
/// this same object, so one instance serves the whole nested layout, and every list and index below
/// spans all nested tables.
/// </summary>
public class DateFieldTable
{
    #region Fields Initialization

    /// <summary>
    /// Last text each TextBox was filled with or reported from. TextField_Changed compares against
    /// it, so leaving a box unchanged raises no SetValueMember.
    /// </summary>
    private Dictionary<TextBox, string> textboxValues_ = new Dictionary<TextBox, string>();
    private Dictionary<ComboBox, object> comboValues_ = new Dictionary<ComboBox, object>();
    /// <summary>
    /// Maps a member name to its control and is written in Make. A later cell with the same member
    /// replaces the earlier one. Radio cells keyed 'sex:1' and 'sex:2' stay distinct, because the
    /// whole member string, suffix included, is the key.
    /// </summary>
    private Dictionary<string, Control> memberIndex_ = new Dictionary<string, Control>();
    /// <summary>
    /// Maps a name to a control. set keeps the first control registered under a name and ignores
    /// later ones with that name.
    /// </summary>
    private Dictionary<string, Control> namedControls_ = new Dictionary<string, Control>();
    /// <summary>
    /// Every registered control in creation order, across nested tables. FillMembers, GetControls
    /// and MakeReadonly walk this list and act only on entries whose Tag is a CellLayoutFormat.
    /// </summary>
    private List<Control> controls_ = new List<Control>();

    #endregion

    #region Public properties

    /// <summary>
    /// Returns the text last recorded for the box, either by FillText or by a Leave that changed
    /// it. Returns an empty string when the box was never recorded.
    /// </summary>
    public string OldTextValue(TextBox te)
    {
        if (!textboxValues_.ContainsKey(te))
            return "";
        return textboxValues_[te];
    }

    public Dictionary<string, Control> MemberIndex
    {
        get { return memberIndex_; }
    }

    private bool readOnly_ = false;

    /// <summary>
    /// Raised after a handler of a model-changing event has run, so listeners can react to any
    /// edit. It fires only when that Set or ClickButton event has a subscriber.
    /// </summary>
    public delegate void UpdatedEventType();
    public event UpdatedEventType Updated;

    /// <summary>
    /// Table-wide read-only switch. Make reads it while building each cell, so it must be set
    /// before Make to lock every cell. The date, button and char-button click handlers also check
    /// it at click time; the checkbox, radio, combo and text handlers do not.
    /// </summary>
    public bool ReadOnly
    {
        get { return readOnly_; }
        set { readOnly_ = value; }
    }

    #endregion

    #region Events - SetDate

    /// <summary>
    /// Sent by DateButton_Click once the user confirms the dialog. If Cancel is left true, the
    /// button keeps showing the old date.
    /// </summary>
    public class SetDateArgs : EventArgs
    {
        public string Member; // e.g. "birthdate"
        public DTime NewValue; // new value to set
        public bool Cancel = true; // must set this to false to make the data layer honor the new value properly.
    }

    public delegate void SetDateEvent(object sender, SetDateArgs e);

    public event SetDateEvent SetDateMember;

    #endregion

    #region  Events - GetDate

    /// <summary>
    /// Raised to read a date member, both while filling and before the date dialog opens. A handler
    /// that leaves date null yields a blank button and a dialog starting at the current time. The
    /// type field decides whether the dialog offers an empty choice.
    /// </summary>
    public class GetDateArgs : EventArgs
    {
        public string Member = ""; // e.g. "birthdate"
        public DTime date; // current value in the model
        public Type type; // type of the underlying model column: e.g. DateTime, DTime, DateTime?(Nullable<DateTime>), DTime?, etc.
    }

    public delegate void GetDateEvent(object sender, GetDateArgs e);

    public event GetDateEvent GetDateMember;


    #endregion

    #region Events - GetTextHandler (NOT USED)

    public class GetTextArgs : EventArgs
    {
        public string Member = ""; // e.g. "birthdate"
        public string Text = ""; // current value in the model
    }

    public delegate void GetTextEvent(object sender, GetTextArgs e);

    public event GetTextEvent GetTextMember;


    #endregion

    #region Events - GetValue (generic get field from the data model)

    /// <summary>
    /// Generic read used by most cell types. If no handler answers, Value stays null, and each fill
    /// path turns null into empty or blank text, an empty list, an unchecked state, or id 0.
    /// </summary>
    public class GetValueArgs : EventArgs
    {
        public string Member = ""; // e.g. "sex"
        public object Value = null; // value here is a list of selected radio options separated by space, e.g. "A B C"
    }

    public delegate void GetValueEvent(object sender, GetValueArgs e);

    public event GetValueEvent GetValueMember;


    #endregion

    #region Events - GetIdList (get check-list selection)

    /// <summary>
    /// Value starts as an empty list, so without a handler every checklist item ends up unchecked.
    /// </summary>
    public class GetIdListArgs : EventArgs
    {
        public string Member = ""; // e.g. "keywords"
        public List<uint> Value = new List<uint>(); // array of selected IDs: e.g. {8738, 89832}
    }

    public delegate void GetIdListEvent(object sender, GetIdListArgs e);

    public event GetIdListEvent GetIdListMember;


    #endregion

    #region Events - GetItems (for check list full item list)

    /// <summary>
    /// Items starts empty. For hinttext cells an empty string is then put in front, so the combo
    /// always has a blank first choice.
    /// </summary>
    public class GetItemsArgs : EventArgs
    {
        public string Member = ""; // e.g. "keywords"
        public List<object> Items = new List<object>(); // full set of possible choices
    }

    public delegate void GetItemsEvent(object sender, GetItemsArgs e);

    public event GetItemsEvent GetItemsMember;


    #endregion
    
    #region Events - SetValue

    /// <summary>
    /// Resolves a named lookup list for checklist and combo cells whose items are not a 'query:'
    /// string. When this delegate is unset, those lists stay empty, and combos keep only their
    /// blank entry.
    /// </summary>
    public delegate List<DictItem> GetLookupValuesDelegate(string lookupName);
    public GetLookupValuesDelegate GetLookupValues;

    /// <summary>
    /// Cancel starts true. CharButton_Click, Combo_SelectedIndexChanged and Button_Click read it
    /// after raising the event, and act on the control or dependent members only when a handler set
    /// it false. The checkbox, radio and text paths ignore it.
    /// </summary>
    public class SetValueArgs : EventArgs
    {
        public string Member; // also used to refer to the underlying part of the data 'model' that the user interface presents. 
        // In case of radio, value can contain choice ID, e.g. "A"
        public Object NewValue;
        public bool Cancel = true; // must set this to undo
    }

    public delegate void SetValueEvent(object sender, SetValueArgs e);

    public event SetValueEvent SetValueMember;

    #endregion

    #region Events - SetIdList

    /// <summary>
    /// Sent by CheckList_ItemCheck with the ids of all items that are checked after the pending
    /// change. Clearing Cancel makes the table refill the members prefixed with this member and a
    /// dot.
    /// </summary>
    public class SetIdListArgs : EventArgs
    {
        public string Member; // also used to refer to the underlying part of the data 'model' that the user interface presents. 
        // In case of radio, value can contain choice ID, e.g. "A"
        public List<uint> NewValue = new List<uint>();
        public bool Cancel = true; // must set this to undo
    }

    public delegate void SetIdListEvent(object sender, SetIdListArgs e);

    public event SetIdListEvent SetIdListMember;

    #endregion

    #region Events - ComboIndex

    public event GetValueEvent GetComboIndex;

    #endregion

    #region Events - ClickButton (generic routine when special button clicked)

    /// <summary>
    /// Round trip for button, link, list and titled group cells. The ClickButton handler may supply
    /// NewValue, may clear CancelFieldUpdate so that NewValue is sent through SetValueMember, and
    /// may set RefreshValue so the control shows the model's stored value rather than NewValue.
    /// </summary>
    public class ClickButtonArgs : EventArgs
    {
        public string Member; // also used to refer to the underlying part of the data 'model' that the user interface presents. 
        // In case of radio, value can contain choice ID, e.g. "A"
        public object NewValue; // in case of listbox, this is a stringlist to display, for others it's a text override in button
        public bool RefreshValue = false; // apply new value
        public bool CancelFieldUpdate = true; // cancel the model update call
    }

    public delegate void ClickButton(object sender, ClickButtonArgs e);

    public event ClickButton ClickButtonMember;


    #endregion

    #region Get Events

    /// <summary>
    /// Called when Date button clicked
    /// </summary>
    /// <param name="date"></param>
    /// <param name="b"></param>
    private void FillDateButton(DTime date, Button b)
    {
        // A null date shows as an empty button. Any other date shows as month, day and four-digit
        // year separated by slashes.
        b.Text = (date == null) ? "" : date.Date.ToString("MM/dd/yyyy");
    }

    /// <summary>
    /// Called when ClickButton routine events on ListBox
    /// </summary>
    /// <param name="value"></param>
    /// <param name="b"></param>
    private void FillListBox(object value, ListBox b)
    {
        // Replaces all rows with the strings from ObjectToList, so a value it cannot convert
        // leaves the list empty.
        b.Items.Clear();
        b.Items.AddRange(ObjectToList(value).ToArray());
    }

    /// <summary>
    /// Called when model calls back with current member list
    /// </summary>
    private void FillCheckedListBox(List<uint> value, CheckedListBox b)
    {
        // Checks an item when its BaseIdObject id is in value. For example, value {5, 9} checks
        // the items with ids 5 and 9 and unchecks the rest. A null value unchecks every id item,
        // and items that are not BaseIdObject keep their state. SetItemChecked raises ItemCheck,
        // which is why filling_ must be set during a fill.
        for (int i = 0; i < b.Items.Count; i++)
        {
            BaseIdObject boi = b.Items[i] as BaseIdObject;
            if (boi != null)
                b.SetItemChecked(i, value != null && value.Contains(boi.GetId()));
        }
    }

    /// <summary>
    /// Called when ClickButton routine fires where only the  button text is affected
    /// </summary>
    /// <param name="value"></param>
    /// <param name="b"></param>
    private void FillButtonText(object value, Button b)
    {
        // Text follows ObjectToText, so a uint id of 0 shows as a blank button.
        b.Text = ObjectToText(value);
    }

    /// <summary>
    /// Called when model calls back with current member value
    /// </summary>
    private void FillText(object value, TextBox te)
    {
        te.Text = ObjectToText(value);
        
        // Recording the filled text keeps the next Leave from reporting a value the model already
        // holds.
        textboxValues_[te] = te.Text;
    }

    /// <summary>
    /// Called when model calls back with current member value
    /// </summary>
    private void FillText(object value, ComboBox te)
    {
        // Clearing the selection first lets Text show a value that is not among the items, as free
        // text.
        te.SelectedItem = null;
        te.Text = ObjectToText(value);
    }

    #endregion

    #region Conversion functions

    /// <summary>
    /// Convert from object possibly containing list of strings
    /// </summary>
    private List<string> ObjectToList(object value)
    {
        // listbox
        List<string> lb = new List<string>();
        if (value != null)
        {
            // Only these exact runtime types are recognised; anything else, such as another
            // collection type, yields an empty list. A List<string> is returned as the same
            // instance. A string is split on commas with empty parts dropped, so 'a,,b' gives a
            // and b.
            if (value.GetType() == typeof(List<string>))
                lb = value as List<string>;
            else if (value.GetType() == typeof(string[]))
                lb = new List<string>(value as string[]);
            else if (value.GetType() == typeof(string))
                lb = new List<string>((value as string).Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries));
        }
        return lb;
    }

    /// <summary>
    /// Convert from object containing number, string, DTime to text string
    /// </summary>
    private string ObjectToText(object value)
    {
        // Types are checked exactly, so a long or a DTime subclass falls through to
        // Convert.ToString. A uint 0 becomes empty text and is treated as no id, while 42u gives
        // '42'. An int 0 still prints '0'.
        string text = "";
        if (value == null)
            text = "";
        else if (value.GetType() == typeof(DTime))
            text = DTime.ToMMddyyyy(value as DTime, "/");
        else if (value.GetType() == typeof(int))
            text = Convert.ToInt32(value).ToString();
        else if (value.GetType() == typeof(uint))
        {
            uint id = Convert.ToUInt32(value);
            text = id > 0 ? id.ToString() : "";
        }
        else
            text = Convert.ToString(value);
        return text;
    }

    /// <summary>
    /// Generic date button handling
    /// </summary>
    private void DateButton_Click(object sender, EventArgs e)
    {
        // Read-only is checked at click time, so switching ReadOnly on after Make also blocks the
        // dialog.
        if (ReadOnly) return;
        Button b = sender as Button;
        if (b != null)
        {
            CellLayoutFormat format = b.Tag as CellLayoutFormat;
            // Only a control whose Tag holds a date-typed layout with a member opens the dialog.
            if (format != null && format.Member.Length > 0 && format.Type == "date")
            {
                GetDateArgs args1 = new GetDateArgs();
                args1.Member = format.Member;
                if (GetDateMember != null)
                    GetDateMember(this, args1);
                Utils.Dialog.AskDate dlg = new Utils.Dialog.AskDate();
                // The dialog allows an empty date only when the model column is DTime or the
                // handler reported no type.
                if (args1.type == typeof(DTime) || args1.type == null)
                    dlg.UseEmpty = true;
                // The dialog starts at the model's date, or at the current time when the model has
                // none.
                dlg.Date = (args1.date == null) ? DTime.Now : args1.date;
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    SetDateArgs args2 = new SetDateArgs();
                    args2.Member = format.Member;
                    args2.NewValue = dlg.Date;

                    // Updated is raised only when a SetDateMember handler exists, right after that
                    // handler runs.
                    if (SetDateMember != null)
                    {
                        SetDateMember(this, args2);
                        if (Updated != null)
                            Updated();
                    }
                    // If Cancel is still true, the handler did not accept the value, so the button
                    // keeps its old text.
                    if (!args2.Cancel)
                        FillDateButton(args2.NewValue, b);
                }
                // Reached whether or not the dialog was confirmed, so the dialog is released on
                // both outcomes.
                dlg.Dispose();
            }
        }
    }
    #endregion

    #region Manage Named Controls

    /// <summary>
    /// Adds any non-null control to the list that FillMembers walks. A control added twice appears
    /// twice.
    /// </summary>
    public void set(Control c)
    {
        if (c != null)
            controls_.Add(c);
    }

    public void set(string name, Control c)
    {
        // An empty name, or a name already taken, skips the name map, but the control is still
        // listed. For a nested table, Make registers the inner panel under the cell name first, so
        // get returns that panel rather than its group box.
        if (name.Length > 0 && c != null && !namedControls_.ContainsKey(name))
            namedControls_.Add(name, c);

        set(c);
    }

    /// <summary>
    /// Returns null for unknown names instead of throwing.
    /// </summary>
    public Control get(string key)
    {
        if (namedControls_.ContainsKey(key))
            return namedControls_[key];
        return null;
    }

    public List<Control> GetControls(string startWith)
    {
        List<Control> ret = new List<Control>();
        foreach (Control c in controls_)
        {
            CellLayoutFormat format = c.Tag as CellLayoutFormat;
            if (format != null)
            {
                // An empty prefix returns every tagged control. Otherwise a prefix such as 'addr.'
                // returns the controls bound to 'addr.city' and 'addr.zip'.
                if (startWith == "" || format.Member.StartsWith(startWith))
                    ret.Add(c);
            }
        }
        return ret;
    }
    #endregion

    #region Fill Table


    /// <summary>
    /// Fill table with member info via GetValueMember event
    /// </summary>
    public bool FillMembers()
    {
        return FillMembers("");
    }


    /// <summary>
    /// Locks or unlocks the controls bound to any listed member. A member matches
    /// case-insensitively, either in whole or by the part before a ':' option suffix, so 'sex'
    /// matches 'SEX' and 'sex:2'.
    /// </summary>
    public void MakeReadonly(string[] members, bool readOnly)
    {
        foreach (Control c in controls_)
        {
            CellLayoutFormat format = c.Tag as CellLayoutFormat;
            if (format != null && !string.IsNullOrEmpty(format.Member))
            {
                if (members.Any(m => m.ToUpper()==format.Member.ToUpper() || format.Member.ToUpper().StartsWith(m.ToUpper()+":")))
                {
                    switch (format.Type)
                    {
                        // Text and masked boxes stay enabled but become read-only; every other
                        // kind is disabled. The yellow or white background replaces whatever
                        // colour Make set, such as AliceBlue.
                        case "text" : (c as TextBox).ReadOnly = readOnly; break;
                        case "mask" : (c as MaskedTextBox).ReadOnly = readOnly; break;
                        default: c.Enabled = !readOnly; break;
                    }
                    c.BackColor = readOnly ? Color.LightYellow : Color.White;
                }
            }
        }
    }

    // Set while FillMembers fills the controls, so that their change events report nothing.
    private bool filling_ = false;

    /// <summary>
    /// Fill table with member info via GetValueMember event
    /// </summary>
    public bool FillMembers(string startWith)
    {
        // filling_ stops CheckList_ItemCheck, Checkbox_Changed and Combo_SelectedIndexChanged from
        // writing values back while controls are set in code. ok turns false if any control's fill
        // throws, but the loop goes on with the rest.
        bool ok = true;
        filling_ = true;
        // pass through all controls
        foreach (Control c in controls_)
        {
            CellLayoutFormat format = c.Tag as CellLayoutFormat;
            if (format != null)
            {
                try
                {
                    // check if control has a data binding (Member), since some controls are purely for presentation
                    if (format.Member.Length > 0)
                    {
                        // A prefix limits the fill to dependent members. The change handlers pass
                        // the member plus a dot, so after 'keywords' changes only members such as
                        // 'keywords.count' are refreshed.
                        if (startWith.Length>0 && !format.Member.StartsWith(startWith))
                            continue;

                        // Type is compared exactly here, while Make lowercases it. Label, list,
                        // table and linkbutton cells have no case here and are left alone.
                        switch (format.Type)
                        {
                            case "checklist":
                                {
                                    CheckedListBox ch = c as CheckedListBox;
                                    if (format.Items == "") // SqlEnumList.Translate only works with <data> list, not <query> list
                                    {
                                        // With no items in the layout, the full item list comes
                                        // from GetItemsMember and is bound as DataSource, and Mask
                                        // names the display property.
                                        GetItemsArgs args1 = new GetItemsArgs();
                                        args1.Member = format.Member;
                                        if (GetItemsMember != null)
                                            GetItemsMember(this, args1);
                                        ch.DataSource = args1.Items;
                                        if (format.Mask.Length > 0)
                                            ch.DisplayMember = format.Mask;
                                    }

                                    // Checked state is applied after the items exist, using the id
                                    // list the model returns.
                                    GetIdListArgs args2 = new GetIdListArgs();
                                    args2.Member = format.Member;
                                    if (GetIdListMember != null)
                                        GetIdListMember(this, args2);
                                    FillCheckedListBox(args2.Value, ch);

                                    break;
                                }

                            case "listbox":
                                {
                                    GetValueArgs args1 = new GetValueArgs();
                                    args1.Member = format.Member;
                                    if (GetValueMember != null)
                                        GetValueMember(this, args1);
                                    ListBox lb = c as ListBox;
                                    FillListBox(args1.Value, lb);
                                    break;
                                }

                            case "date":
                                {
                                    GetDateArgs args1 = new GetDateArgs();
                                    args1.Member = format.Member;
                                    if (GetDateMember != null)
                                        GetDateMember(this, args1);
                                    // A date cell's control is a Button; a null date leaves it
                                    // blank.
                                    FillDateButton(args1.date, c as Button);
                                    break;
                                }

                            case "charbutton":
                                {
                                    // The value must be a string or null. Null shows a single
                                    // space, the same marker CharButton_Click treats as no choice.
                                    // Any other type throws and marks the fill as failed.
                                    GetValueArgs args1 = new GetValueArgs();
                                    args1.Member = format.Member;
                                    if (GetValueMember != null)
                                        GetValueMember(this, args1);
                                    (c as Button).Text = (args1.Value == null ? " " : (string)args1.Value);
                                    break;
                                }

                            case "button":
                                {
                                    object value = format.Mask; // take default internal field 'right' attribute as default for button 'text'
                                    // The model is asked for a value only when the layout gives no
                                    // fixed text.
                                    if (string.IsNullOrEmpty(format.Mask))
                                    {
                                        GetValueArgs args1 = new GetValueArgs();
                                        args1.Member = format.Member;
                                        if (GetValueMember != null)
                                            GetValueMember(this, args1);
                                        value = args1.Value;
                                    }
                                    Button b = c as Button;
                                    FillButtonText(value, b);
                                    break;
                                }

                            case "hinttext":
                                {
                                    ComboBox co = c as ComboBox;

                                    // fill the combo box with the full list of available items by either name or query
                                    GetItemsArgs args1 = new GetItemsArgs();
                                    args1.Member = format.Member;
                                    if (GetItemsMember != null)
                                        GetItemsMember(this, args1);
                                    // Adds a blank first choice unless the handler already
                                    // supplied one. For example, {A, B} becomes {'', A, B}, and an
                                    // empty list becomes {''}.
                                    if (args1.Items.Count == 0 || !"".Equals(args1.Items[0]))
                                        args1.Items.Insert(0, "");
                                    // DataSource is replaced on every fill, so the item list
                                    // follows the model each time.
                                    co.DataSource = args1.Items;

                                    GetValueArgs args2 = new GetValueArgs();
                                    args2.Member = format.Member;
                                    if (GetValueMember != null)
                                        GetValueMember(this, args2);
                                    // Shows the model value as text, which may or may not match an
                                    // item.
                                    FillText(args2.Value, co);
                                    break;
                                }

                            case "text":
                                {
                                    GetValueArgs args1 = new GetValueArgs();
                                    args1.Member = format.Member;
                                    if (GetValueMember != null)
                                        GetValueMember(this, args1);
                                    TextBox te = c as TextBox;
                                    // Also records the text, which TextField_Changed later
                                    // compares against.
                                    FillText(args1.Value, te);
                                    break;
                                }

                            case "mask":
                                {
                                    // As with charbutton, a value that is not a string throws, and
                                    // the control is counted as failed.
                                    GetValueArgs args1 = new GetValueArgs();
                                    args1.Member = format.Member;
                                    if (GetValueMember != null)
                                        GetValueMember(this, args1);
                                    (c as MaskedTextBox).Text = args1.Value == null ? "" : (string)args1.Value;
                                    break;
                                }

                            // single item from a dropdown list box
                            case "combo":
                                {
                                    GetValueArgs args1 = new GetValueArgs();
                                    args1.Member = format.Member;
                                    if (GetValueMember != null)
                                        GetValueMember(this, args1);
                                    ComboBox co = c as ComboBox;
                                    // A null model value is looked up as id 0, the id Make gives
                                    // the blank entry it puts first in combo item lists. The index
                                    // that comes back is applied directly as the selection.
                                    int index = DictItem.IndexOf(args1.Value == null ? 0 : Convert.ToUInt32(args1.Value), co);
                                    co.SelectedIndex = index;
                                    break;
                                }

                            case "radio":
                                {
                                    GetValueArgs args = new GetValueArgs();
                                    string name = format.Member;
                                    // A member 'status:2' reads model member 'status' and checks
                                    // this button only when the value is 2. Without a suffix the
                                    // option is 1. The suffix must be numeric, or Convert.ToUInt32
                                    // throws and the fill is marked as failed.
                                    uint option = 1;
                                    if (name.Contains(":"))
                                    {
                                        option = Convert.ToUInt32(name.Substring(name.IndexOf(":") + 1));
                                        name = name.Substring(0, name.IndexOf(":"));
                                    }
                                    args.Member = name;
                                    // The radio control, not the table, is passed as sender here.
                                    if (GetValueMember != null)
                                        GetValueMember(c, args);
                                    RadioButton r = c as RadioButton;
                                    // A bool value sets the button directly. Any other value is
                                    // converted and compared with this button's option number.
                                    if (args.Value == null)
                                        r.Checked = false;
                                    else if (args.Value.GetType() == typeof(bool))
                                        r.Checked = (bool)args.Value;
                                    else
                                        r.Checked = (Convert.ToUInt32(args.Value) == option);
                                    break;
                                }

                            case "checkbox":
                                {
                                    GetValueArgs args = new GetValueArgs();
                                    args.Member = format.Member;
                                    if (GetValueMember != null)
                                        GetValueMember(this, args);
                                    CheckBox cb = c as CheckBox;
                                    // Only the value 1 checks the box, whatever integer type
                                    // carries it; 2 or -1 leave it unchecked. Other types go
                                    // through Convert.ToInt64, which throws for text that is not a
                                    // number.
                                    if (args.Value == null)
                                        cb.Checked = false;
                                    else if (args.Value.GetType() == typeof(bool))
                                        cb.Checked = (bool)args.Value;
                                    else if (args.Value.GetType() == typeof(uint))
                                        cb.Checked = ((uint)args.Value == 1);
                                    else if (args.Value.GetType() == typeof(int))
                                        cb.Checked = Convert.ToInt32(args.Value) == 1;
                                    else
                                        cb.Checked = Convert.ToInt64(args.Value) == 1;
                                    break;
                                }
                        }
                    }
                }
                catch (Exception)
                {
                    // A failure in one control only marks the result false; the remaining controls
                    // are still filled.
                    ok = false;
                }
            }
        }
        // Reset before returning, so user edits reach the model again.
        filling_ = false;
        return ok;
    }

    #endregion

    #region Make Layout

    /// <summary>
    /// Lays out the rows in order and places each cell at the next column of its row. Returns false
    /// only when a nested table's Make does.
    /// </summary>
    public bool Make(TableLayoutFormat format, TableLayoutPanel layout, IDbConnection conn)
    {
        // pass through all <row> elements within <table> 
        int row = 0;
        layout.Padding = new Padding(0);
        foreach (RowLayoutFormat rowLayoutFormat in format.Rows)
        {
            // col advances by ColSpan for every cell, even for types that build no control, so
            // later cells keep their positions. Cells spanning down from earlier rows are not
            // skipped here.
            int col = 0;
            // The panel grows to fit each cell's span. A row whose cells have ColSpan 1 and 2
            // makes ColumnCount at least 3, and a RowSpan of 2 on row 4 makes RowCount at least 6.
            // Row styles are added as AutoSize to match, so the style index used next exists.
            foreach (CellLayoutFormat cell in rowLayoutFormat.Cells)
            {
                // grow the columns
                if (layout.ColumnCount < col + cell.ColSpan)
                    layout.ColumnCount = col + cell.ColSpan;

                // grow the rows
                if (layout.RowCount < row + cell.RowSpan)
                    layout.RowCount = row + cell.RowSpan;

                // if user row heights to make new rows, these need to change with the dynamic growth of new row count
                while (layout.RowStyles.Count < layout.RowCount)
                    layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                // Even a row style that existed before Make is switched to AutoSize.
                layout.RowStyles[row].SizeType = SizeType.AutoSize;

                // handle <cell>
                Control c = null;

                // readonly is style if directive or override
                bool readOnly = cell.Style.Contains("readonly") || ReadOnly;

                // readOnly holds when the cell's style contains 'readonly' anywhere or the whole
                // table is ReadOnly. Types are matched in lower case; an unknown type leaves c
                // null and its grid position empty.
                switch (cell.Type.ToLower())
                {
                    case "label":
                        {
                            Label lb = new Label();
                            lb.Text = cell.Text;
                            lb.Dock = DockStyle.Fill;
                            lb.AutoSize = true; // we still allow fixed width dims
                            lb.TextAlign = ContentAlignment.MiddleLeft;
                            c = lb;

                            // Align values other than center and right keep the left alignment.
                            if (cell.Align == "center")
                                lb.TextAlign = ContentAlignment.MiddleCenter;
                            else if (cell.Align == "right")
                                lb.TextAlign = ContentAlignment.MiddleRight;
                        }
                        break;

                    case "list":
                        {
                            ListBox lb = new ListBox();
                            lb.Dock = DockStyle.Fill;
                            c = lb;
                            if (readOnly)
                                lb.BackColor = Color.AliceBlue;
                        }
                        break;

                    // combo box where you can manually enter any text as well
                    case "hinttext":
                        {
                            // DropDown style lets the user type text that is not in the list. As
                            // with a text box, the text is committed on Leave or when Enter is
                            // released, and read-only disables the combo.
                            ComboBox cb = new ComboBox();
                            cb.DropDownStyle = ComboBoxStyle.DropDown;
                            cb.Dock = DockStyle.Fill;
                            c = cb;
                            if (cell.Length > 0)
                                cb.MaxLength = cell.Length;
                            if (readOnly) // gray color only
                            {
                                cb.Enabled = false;
                                cb.BackColor = Color.AliceBlue;
                            }
                            else if (cell.Member.Length > 0 && !readOnly) // enable use
                            {
                                cb.Leave += new EventHandler(TextField_Changed);
                                cb.KeyUp += new KeyEventHandler(TextField_KeyUp);
                            }
                        }
                        break;

                    case "text":
                        {
                            TextBox te = new TextBox();
                            te.Dock = DockStyle.Fill;
                            c = te;
                            if (cell.Length > 0)
                                te.MaxLength = cell.Length;
                            // 'multi' anywhere in the style makes the box multiline.
                            if (cell.Style.Contains("multi"))
                                te.Multiline = true;
                            if (readOnly) // gray color only
                            {
                                te.ReadOnly = true;
                                te.BackColor = Color.AliceBlue;
                            }
                            else if (cell.Member.Length > 0 && !readOnly) // enable use
                            {
                                // Changes are committed when focus leaves or Enter is released,
                                // not on each keystroke.
                                te.Leave += new EventHandler(TextField_Changed);
                                te.KeyUp += new KeyEventHandler(TextField_KeyUp);
                            }
                        }
                        break;

                    case "mask":
                        {
                            // The cell's Mask string becomes the input mask.
                            MaskedTextBox te = new MaskedTextBox();
                            te.Mask = cell.Mask;
                            te.Dock = DockStyle.Fill;
                            c = te;
                            if (cell.Length > 0)
                                te.MaxLength = cell.Length;
                            if (readOnly) // gray color only
                            {
                                te.ReadOnly = true;
                                te.BackColor = Color.AliceBlue;
                            }
                            else if (cell.Member.Length > 0 && !readOnly) // enable use
                            {
                                // The masked box reports on every Leave, even when nothing
                                // changed.
                                te.Leave += new EventHandler(MaskedTextField_Changed);
                                te.KeyUp += new KeyEventHandler(MaskedTextField_KeyUp);
                            }
                        }
                        break;

                    case "checkbox":
                        {
                            CheckBox c1 = new CheckBox();
                            c1.Dock = DockStyle.Fill;
                            c1.Text =  cell.Text;
                            c1.AutoSize = true;
                            c = c1;
                            // A writable checkbox reports each change through Checkbox_Changed, as
                            // 1u or 0u.
                            if (readOnly)
                            {
                                c1.Enabled = false;
                                c1.BackColor = Color.AliceBlue;
                            }
                            else 
                                c1.CheckedChanged += new EventHandler(Checkbox_Changed);
                        }
                        break;

                    case "radio":
                        {
                            RadioButton rb = new RadioButton();
                            rb.Dock = DockStyle.Fill;
                            rb.Text = cell.Text;
                            rb.AutoSize = true;
                            c = rb;
                            // A writable radio button reports its option number through
                            // RadioButton_Changed when clicked.
                            if (readOnly)
                            {
                                rb.Enabled = false;
                                rb.BackColor = Color.AliceBlue;
                            }
                            else 
                                rb.Click += new EventHandler(RadioButton_Changed);
                        }
                        break;

                    case "checklist":
                        {
                            CheckedListBox ch = new CheckedListBox();
                            // Multi-column by default; the 'onecol' style turns it off. Key and
                            // Mask name the value and display properties of the items.
                            ch.MultiColumn = true;
                            ch.Dock = DockStyle.Fill;
                            c = ch;
                            if (cell.Style.Contains("onecol"))
                                ch.MultiColumn = false;
                            if (cell.Key.Length > 0)
                                ch.ValueMember = cell.Key;
                            if (cell.Mask.Length > 0)
                                ch.DisplayMember = cell.Mask;

                            // Create a member value binding if the element also specifies a member attribute.
                            if (cell.Member.Length > 0)
                            {
                                // ItemCheck is wired only for bound, writable lists; bound
                                // read-only lists are disabled.
                                if (!readOnly)
                                    ch.ItemCheck += new ItemCheckEventHandler(CheckList_ItemCheck);
                                else
                                {
                                    ch.Enabled = false;
                                    ch.BackColor = Color.AliceBlue;
                                }
                            }

                            // fill the list box with the full check list of available items by either name or query
                            if (cell.Items.Length > 0)
                            {
                                // Items starting with 'query:' run the rest of the string as SQL
                                // on conn and load each row as a DictItem. Any other value is a
                                // lookup name passed to GetLookupValues.
                                if (cell.Items.StartsWith("query:"))
                                {
                                    string query = cell.Items.Substring("query:".Length);
                                    List_t list1 = new List_t();
                                    BaseObject<DictItem>.LoadList(SqlMacros.QueryCommand(query, conn), list1);
                                    ch.Items.AddRange(list1.ToArray());
                                }
                                else if (GetLookupValues != null)
                                {
                                    List_t list1 = new List_t();
                                    list1.AddRange(GetLookupValues(cell.Items));
                                    ch.Items.AddRange(list1.ToArray());
                                }
                            }
                        }
                        break;

                    case "combo":
                        {
                            ComboBox cb = new ComboBox();
                            cb.DropDownStyle = ComboBoxStyle.DropDownList;
                            cb.Dock = DockStyle.Fill;
                            c = cb;
                            if (cell.Key.Length > 0)
                                cb.ValueMember = cell.Key;
                            if (cell.Mask.Length > 0)
                                cb.DisplayMember = cell.Mask;

                            // Create a member value binding if the element also specifies a member attribute.
                            if (cell.Member.Length > 0)
                            {
                                if (!readOnly)
                                    cb.SelectedIndexChanged += new EventHandler(Combo_SelectedIndexChanged);
                                else
                                {
                                    cb.Enabled = false;
                                    cb.BackColor = Color.AliceBlue;
                                }
                            }

                            // fill the combo box with the full list of available items by either name or query
                            if (cell.Items.Length > 0)
                            {
                                if (cell.Items.StartsWith("query:"))
                                {
                                    string query = cell.Items.Substring("query:".Length);
                                    List_t list1 = new List_t();
                                    // Each combo list begins with an entry built by
                                    // DictItem.Special(0, ""), which gives id 0 an entry with
                                    // empty text.
                                    list1.Add(DictItem.Special(0, "")); // null choice
                                    BaseObject<DictItem>.LoadList(SqlMacros.QueryCommand(query, conn), list1);
                                    cb.Items.AddRange(list1.ToArray());
                                }
                                else if (GetLookupValues != null)
                                {
                                    List_t list1 = new List_t();
                                    list1.Add(DictItem.Special(0, "")); // null choice
                                    list1.AddRange(GetLookupValues(cell.Items));
                                    cb.Items.AddRange(list1.ToArray());
                                }
                            }
                        }
                        break;
                    case "listbox":
                        {
                            ListBox lb = new ListBox();
                            lb.Dock = DockStyle.Fill;
                            c = lb;
                            if (cell.Key.Length > 0)
                                lb.ValueMember = cell.Key;
                            if (cell.Mask.Length > 0)
                                lb.DisplayMember = cell.Mask;
                            if (cell.Member.Length > 0)
                            {
                                // Double-clicking a bound list runs the same round trip as a
                                // button, and Button_Click then refreshes the list from the
                                // result.
                                if (!readOnly)
                                    lb.DoubleClick += new EventHandler(Button_Click);
                                else
                                    lb.BackColor = Color.AliceBlue;
                            }
                        }
                        break;

                    case "table":
                        {
                            // A nested table becomes a group box holding its own layout panel.
                            // Both autosize, so the group fits the nested cells.
                            GroupBox group = new GroupBox();
                            group.Dock = DockStyle.Fill;
                            group.AutoSize = true;
                            group.Padding = new System.Windows.Forms.Padding(5, 0, 5, 5);
                            TableLayoutPanel layout1 = new TableLayoutPanel();
                            group.Controls.Add(layout1);
                            layout1.Dock = DockStyle.Fill;
                            layout1.AutoSize = true;

                            if (cell.Mask.Length > 0)
                            {
                                // Mask is the group title. With a member, the title looks like a
                                // link and a click runs Button_Click. The inner panel resets font,
                                // colour and cursor, so its controls do not inherit the underline,
                                // the blue and the hand cursor.
                                group.Text = cell.Mask;
                                // Create a member button.
                                if (!string.IsNullOrEmpty(cell.Member))
                                {
                                    layout1.Font = new Font(group.Font, FontStyle.Regular);
                                    layout1.ForeColor = Color.Black;
                                    layout1.Cursor = System.Windows.Forms.Cursors.Default ;

                                    group.ForeColor = Color.Blue;
                                    group.Font = new Font(group.Font, FontStyle.Underline);
                                    group.Cursor = System.Windows.Forms.Cursors.Hand;
                                    group.Click += new EventHandler(Button_Click);
                                }
                                else if (cell.Style.Contains("color:"))
                                {
                                    // from style="width:200px;color:yellow;autosize:grow"; 
                                    // produce [[color,yellow],[width,200px],[autosize,grow]]
                                    string color = cell.Style
                                        .Split(new char[] { ';',' ',','})
                                        .Select(x => x.Split(new char[]{':'}))
                                        .Where(x => x[0] == "color")
                                        .Select(x => x[1])
                                        .FirstOrDefault();

                                    // Only the first 'color' entry is used, and its value goes to
                                    // Color.FromName. The inner panel stays black.
                                    layout1.ForeColor = Color.Black;
                                    group.ForeColor = Color.FromName(color);
                                }
                            }

                            set(cell.Name, layout1);

                            // The inner panel was registered under the cell's name before the
                            // group box gets the same name at the end of the loop, so get(name)
                            // returns the panel.
                            c = group;
                            // Any Autosize value lets the group grow, and 'shrink' also lets it
                            // shrink to its contents.
                            if (cell.Autosize.Length > 0)
                            {
                                group.AutoSize = true;
                                if (cell.Autosize == "shrink")
                                    group.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                            }

                            // Recursing on this same object puts the nested controls into the same
                            // lists and member index. A failed nested build stops this one too.
                            if (!Make(cell.Table, layout1, conn))
                                return false;
                        }
                        break;

                    case "date":
                        {
                            Button b = new Button();
                            b.Dock = DockStyle.Fill;
                            b.Tag = cell.Member;
                            c = b;
                            if (cell.Autosize.Length > 0)
                            {
                                b.AutoSize = true;
                                if (cell.Autosize == "shrink")
                                    b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                            }
                            // A bound date button opens the date dialog on click. A read-only one
                            // only gets the tinted background and no handler.
                            if (cell.Member.Length > 0)
                            {
                                if (!readOnly)
                                    b.Click += new EventHandler(DateButton_Click);
                                else
                                    b.BackColor = Color.AliceBlue;
                            }
                            break;
                        }

                    case "linkbutton":
                        {
                            LinkLabel b = new LinkLabel();
                            b.Dock = DockStyle.Fill;
                            b.TextAlign = ContentAlignment.BottomCenter;
                            // Shows Mask when given, otherwise Text. Clicks go to Button_Click,
                            // which raises the click event but redisplays only button and listbox
                            // cells.
                            b.Text =  string.IsNullOrEmpty(cell.Mask) ? cell.Text : cell.Mask;
                            if (!readOnly)
                                b.Click += new EventHandler(Button_Click);
                              c = b;
                        }
                        break;

                    case "button":
                        {
                            Button b = new Button();
                            b.Dock = DockStyle.Fill;
                            // Mask gives fixed text, and FillMembers then keeps that text instead
                            // of reading the model.
                            if (cell.Mask.Length > 0)
                                b.Text = cell.Mask;
                            c = b;
                            if (cell.Autosize.Length>0)
                            {
                                b.AutoSize = true;
                                if (cell.Autosize == "shrink")
                                    b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                            }
                            if (cell.Member.Length > 0)
                            {
                                if (!readOnly)
                                    b.Click += new EventHandler(Button_Click);
                                else
                                    b.BackColor = Color.AliceBlue;
                            }
                            break;
                        }

                    case "charbutton":
                        {
                            Button b = new Button();
                            b.Dock = DockStyle.Fill;
                            c = b;
                            if (cell.Autosize.Length > 0)
                            {
                                b.AutoSize = true;
                                if (cell.Autosize == "shrink")
                                    b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                            }
                            // A char button cycles on click even without a member; it updates the
                            // model only when a member is set.
                            if (!readOnly)
                                b.Click += new EventHandler(CharButton_Click);
                        }
                        break;
                }

                // if we made a UI element, format and add to layout
                if (c != null)
                {
                    // Every handler and FillMembers find the layout through Tag, so Tag must stay
                    // the CellLayoutFormat. This assignment replaces the member string the date
                    // case stored.
                    c.Tag = cell; // pointer to the layout format

                    // each member must be unique to avoid duplicate type of user control (such as two radio groups)
                    if (cell.Member.Length > 0)
                        memberIndex_[cell.Member] = c; // write dictionary here

                    set(cell.Name, c);

                    // add to UI overall design
                    layout.Controls.Add(c, col, row);
                    // Spans are applied after the control is placed at its column and row.
                    layout.SetColumnSpan(c, cell.ColSpan);
                    layout.SetRowSpan(c, cell.RowSpan);

                    if (cell.Width > 0)
                    {
                        // Equal minimum and maximum widths pin the control. The column is made
                        // Absolute here, but AutoSizeColumns below switches every column back to
                        // AutoSize, so the pinned control width is what sizes the column.
                        c.MaximumSize = new Size(cell.Width, c.MaximumSize.Height);
                        c.MinimumSize = new Size(cell.Width, c.MinimumSize.Height);
                        while (layout.ColumnStyles.Count < layout.ColumnCount)
                            layout.ColumnStyles.Add(new ColumnStyle());
                        layout.ColumnStyles[col].SizeType = SizeType.Absolute;
                        layout.ColumnStyles[col].Width = cell.Width;
                    }

                    // A positive Height sets the control's starting height; zero keeps the
                    // default.
                    if (cell.Height > 0)
                        c.Height = cell.Height;

                    // Hidden cells are still registered and filled.
                    if (cell.Style.Contains("hidden"))
                        c.Visible = false;
                }

                col += cell.ColSpan;
            }
            // row moves on by one per row element, whatever the cells' RowSpan.
            row += 1;
        }

        AutoSizeColumns(layout);

        // attempt to fill layout evenly on all rows
        for (int r = 0; r < layout.RowCount; r++)
        {
            // Clears any height carried by the row styles; with AutoSize rows, the contents decide
            // each row's height.
            layout.RowStyles[r].Height = 0;
        }

        return true;
    }

    /// <summary>
    /// Sets every row to AutoSize and appends one more row, sized by percent, that holds a hidden
    /// group box spanning all columns. This gives any space left below the autosized rows to that
    /// last row.
    /// </summary>
    public static void AddLastRow(TableLayoutPanel layout)
    {
        AutoSizeRows(layout);
        int r = layout.RowCount;
        layout.RowCount += 1;
        GroupBox gb = new GroupBox();
        gb.Dock = DockStyle.Fill;
        gb.Visible = false;
        layout.Controls.Add(gb, 0, r);
        if (layout.ColumnCount > 0)
            layout.SetColumnSpan(gb, layout.ColumnCount);
        // Only the new row gets a style here, since AutoSizeRows has already given every existing
        // row one.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent));
    }

    #endregion

    #region  Copy Control Events to Member Events

    private void CheckList_ItemCheck(object sender, ItemCheckEventArgs e)
    {
        CheckedListBox ch = sender as CheckedListBox;
        if (ch != null)
        {
            CellLayoutFormat format = ch.Tag as CellLayoutFormat;
            // filling_ keeps FillCheckedListBox from echoing the model's own ids back to it.
            if (format != null && format.Member != null && !filling_)
            {
                SetIdListArgs args = new SetIdListArgs();
                args.Member = format.Member;
                List<uint> bits = new List<uint>();
                for (int j = 0; j < ch.Items.Count; j++)
                {
                    // ItemCheck fires before the list records the change, so the item being
                    // toggled uses e.NewValue and the others use their current state. For example,
                    // with items of ids 3, 7 and 9, where 3 is checked and 9 is being checked, the
                    // result is {3, 9}.
                    if (e.Index == j ? (e.NewValue == CheckState.Checked) : ch.GetItemChecked(j))
                    {
                        BaseIdObject boi = ch.Items[j] as BaseIdObject;
                        if (boi != null)
                            bits.Add(boi.GetId());
                    }
                }
                args.NewValue = bits;
                if (SetIdListMember != null)
                {
                    SetIdListMember(this, args);
                    if (Updated != null)
                        Updated();
                    // Once the change is accepted, members named with this member plus a dot are
                    // refilled, for example 'keywords.count' after 'keywords'.
                    if (!args.Cancel)
                        FillMembers(args.Member + ".");
                }
            }
        }
    }

    private void Button_Click(object sender, EventArgs e)
    {
        Control c = sender as Control;
        // Checked at click time, so a table made read-only after Make ignores clicks.
        if (ReadOnly) return;
        if (c != null)
        {
            CellLayoutFormat format = c.Tag as CellLayoutFormat;
            if (format != null && format.Member.Length > 0)
            {
                ClickButtonArgs argsb = new ClickButtonArgs();
                argsb.Member = format.Member;
                if (ClickButtonMember != null)
                {
                    // The click event runs first. Its handler decides whether anything is written,
                    // and with what value.
                    ClickButtonMember(this, argsb);
                    if (Updated != null)
                        Updated();
                }
                // Unless the handler clears CancelFieldUpdate, nothing is written and the control
                // stays as it is. Updated can therefore fire once after the click handler and
                // again after SetValueMember.
                if (!argsb.CancelFieldUpdate)
                {
                    // normally the returned NewValue goes to update the model but in some cases we want to just change the button text
                    SetValueArgs args2 = new SetValueArgs();
                    args2.Member = format.Member;
                    args2.NewValue = argsb.NewValue;

                    if (SetValueMember != null)
                    {
                        SetValueMember(this, args2);
                        if (Updated != null)
                            Updated();
                    }

                    if (!args2.Cancel)
                    {
                        object updval = args2.NewValue;
                        // With RefreshValue the model is read back, so the control shows what the
                        // model stored rather than what the handler proposed.
                        if (argsb.RefreshValue)
                        {
                            // reload new value forced by button handler
                            GetValueArgs args3 = new GetValueArgs();
                            args3.Member = format.Member;
                            if (GetValueMember != null)
                                GetValueMember(this, args3);
                            updval = args3.Value;
                        }

                        // Only button and listbox cells are redisplayed; link labels and group
                        // titles keep their text.
                        if (format.Type == "button")
                        {
                            FillButtonText(updval, c as Button);
                        }
                        else if (format.Type == "listbox")
                        {
                            FillListBox(updval, c as ListBox);
                        }
                    }
                }
            }
        }
    }

    private void CharButton_Click(object sender, EventArgs e)
    {
        if (ReadOnly) return;

        Button b = sender as Button;
        if (b != null)
        {
            CellLayoutFormat format = b.Tag as CellLayoutFormat;
            if (format != null)
            {
                // Items lists the characters to step through, and ' ' or empty text means no
                // choice. With Items 'ABC', a blank gives 'A', 'A' gives 'B', 'B' gives 'C', and
                // the last character 'C' goes back to ' '. Text not found in Items is kept.
                string newval = b.Text; // default is to preserve current value and not create an update
                if (format.Items.Length > 0)
                {
                    if (b.Text.Length == 0 || b.Text == " ")
                        newval = format.Items.Substring(0, 1);
                    else
                    {
                        if (b.Text == format.Items.Substring(format.Items.Length - 1, 1))
                            newval = " ";
                        else
                        {
                            int pos = format.Items.IndexOf(b.Text);
                            if (pos >= 0)
                                newval = format.Items.Substring(pos + 1, 1);
                        }
                    }
                }

                // With a member, the new text is shown only after a handler clears Cancel; without
                // any handler, the text is unchanged. An unbound button just cycles.
                if (format.Member.Length > 0)
                {
                    SetValueArgs argsb = new SetValueArgs();
                    argsb.Member = format.Member;
                    argsb.NewValue = newval;
                    if (SetValueMember != null)
                    {
                        SetValueMember(this, argsb);
                        if (Updated != null)
                            Updated();
                        if (!argsb.Cancel)
                            b.Text = newval;
                    }
                }
                else
                    b.Text = newval;
            }
        }
    }

    /// <summary>
    /// Generic value setter with member keyword
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Checkbox_Changed(object sender, EventArgs e)
    {
        CheckBox cb = sender as CheckBox;
        if (cb != null)
        {
            CellLayoutFormat format = cb.Tag as CellLayoutFormat;
            if (format != null && format.Member != null && !filling_)
            {
                SetValueArgs args1 = new SetValueArgs();
                args1.Member = format.Member;
                // Writes 1u or 0u, the uint values FillMembers reads as checked and unchecked.
                // filling_ keeps programmatic fills from reporting.
                args1.NewValue = cb.Checked ? 1u : 0u;
                if (SetValueMember != null)
                {
                    SetValueMember(this, args1);
                    if (Updated != null)
                        Updated();
                }
            }
        }
    }

    private void RadioButton_Changed(object sender, EventArgs e)
    {
        RadioButton rb = sender as RadioButton;
        if (rb != null)
        {
            CellLayoutFormat format = rb.Tag as CellLayoutFormat;
            // Only a button that is checked reports. It sends its option number under the base
            // member, so 'status:2' sends 2u as 'status'.
            if (format != null && format.Member != null && rb.Checked)
            {
                // see if there is a postfix 'option' attribute - this allows us to make multiple radio 
                // groups for the same underlying model column but with different underlying values 'A' or 'B'.
                string name = format.Member;
                uint option = 1;
                if (name.Contains(":"))
                {
                    option = Convert.ToUInt32(name.Substring(name.IndexOf(":") + 1));
                    name = name.Substring(0, name.IndexOf(":"));
                }
                SetValueArgs args1 = new SetValueArgs();
                args1.Member = name; // key on the member name
                // rb.Checked is true in this branch, so NewValue is always the option, as a uint.
                args1.NewValue = rb.Checked ? option : 0;
                if (SetValueMember != null)
                {
                    SetValueMember(this, args1);
                    if (Updated != null)
                        Updated();
                }
            }
        }
    }


    private void Combo_SelectedIndexChanged(object sender, EventArgs e)
    {
        ComboBox c = sender as ComboBox;
        if (c != null)
        {
            CellLayoutFormat format = c.Tag as CellLayoutFormat;
            if (format != null && format.Member != null && !filling_)
            {
                SetValueArgs args1 = new SetValueArgs();
                args1.Member = format.Member;
                // Sends the DictItem id of the selected entry. Accepted changes refill the members
                // nested under this one.
                args1.NewValue = DictItem.IdOf(c.SelectedIndex, c);
                if (SetValueMember != null)
                {
                    SetValueMember(this, args1);
                    if (Updated != null)
                        Updated();
                    if (!args1.Cancel)
                        FillMembers(args1.Member + ".");
                }
            }
        }
    }

    /// <summary>
    /// Called from Name form when LastName or FirstName processed to make sure changes are captured for Name keywords
    /// </summary>
    /// <param name="te"></param>
    public void CaptureText(TextBox te)
    {
        if (te != null)
        {
            // Pushes the box's text to the model at once without updating the recorded text, so a
            // later Leave still compares against the earlier value.
            ValueChanged(te.Text, te.Tag);
        }
    }

    /// <summary>
    /// Called from TextChanged to update the model whenever the data entry control changes
    /// </summary>
    /// <param name="value"></param>
    /// <param name="tag"></param>
    private void ValueChanged(object value, object tag)
    {
        // Sends the text as it stands, with no comparison and no Cancel check. Text, masked and
        // hinttext commits all pass through here.
        CellLayoutFormat format = tag as CellLayoutFormat;
        if (format != null && format.Member != null)
        {
            SetValueArgs args1 = new SetValueArgs();
            args1.Member = format.Member;
            args1.NewValue = value;
            if (SetValueMember != null)
            {
                SetValueMember(this, args1);
                if (Updated != null)
                    Updated();
            }
        }
    }

    /// <summary>
    /// Called to capture enter key to update the model 
    /// </summary>
    private void TextField_KeyUp(object sender, KeyEventArgs e)
    {
        // Only the Enter (Return) key commits. The recorded text is not updated here, so leaving
        // the box afterwards reports the same text again when it differs from the last recorded
        // value.
        if (e.KeyCode == Keys.Return)
        {
            TextBox te = sender as TextBox;
            if (te != null)
                ValueChanged(te.Text, te.Tag);
            else
            {
                ComboBox co = sender as ComboBox;
                if (co != null)
                    ValueChanged(co.Text, co.Tag);
            }
        }
    }

    private void MaskedTextField_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Return)
        {
            MaskedTextBox te = sender as MaskedTextBox;
            // Masked boxes also commit on Enter, with no recorded-text check.
            ValueChanged(te.Text, te.Tag);
        }
    }

    /// <summary>
    /// Called to update the model when TEXT loses focus
    /// </summary>
    private void TextField_Changed(object sender, EventArgs e)
    {
        TextBox te = sender as TextBox;
        if (te != null)
        {
            // A TextBox reports only when its text differs from the recorded value, and then
            // records it. A hinttext combo has no record, so it reports on every Leave.
            if (!textboxValues_.ContainsKey(te) || textboxValues_[te] != te.Text)
            {
                ValueChanged(te.Text, te.Tag);
                textboxValues_[te] = te.Text;
            }
        }
        else
        {
            ComboBox co = sender as ComboBox;
            if (co != null)
            {
                ValueChanged(co.Text, co.Tag);
            }
        }
    }

    private void MaskedTextField_Changed(object sender, EventArgs e)
    {
        // wait for event to fire from base class assuming clicked or moved off
        MaskedTextBox te = sender as MaskedTextBox;
        // Reports on every Leave, whether or not the text changed.
        ValueChanged(te.Text, te.Tag);
    }

    #endregion

    #region Utility

    /// <summary>
    /// Call on every column
    /// </summary>
    /// <param name="table"></param>
    public static void AutoSizeColumns(TableLayoutPanel table)
    {
        // ColumnStyles can be shorter than ColumnCount, so missing styles are added before every
        // column is made AutoSize.
        while (table.ColumnStyles.Count < table.ColumnCount)
            table.ColumnStyles.Add(new ColumnStyle());
        for (int i = 0; i < table.ColumnCount; i++)
            table.ColumnStyles[i].SizeType = SizeType.AutoSize;
    }

    /// <summary>
    /// Call on every row
    /// </summary>
    /// <param name="table"></param>
    public static void AutoSizeRows(TableLayoutPanel table)
    {
        // Pads RowStyles up to RowCount, then makes every row AutoSize; rows beyond RowCount keep
        // their styles.
        while (table.RowStyles.Count < table.RowCount)
            table.RowStyles.Add(new RowStyle());
        for (int i = 0; i < table.RowCount; i++)
            table.RowStyles[i].SizeType = SizeType.AutoSize;
    }

    public static Label CreateLabel(TableLayoutPanel p, string text, int col, int row)
    {
        Label lb = new Label();
        lb.Text = text;
        lb.Dock = DockStyle.Fill;
        // The label is added to the panel at the given column and row, filling that cell.
        p.Controls.Add(lb, col, row);
        return lb;
    }

    #endregion
}
