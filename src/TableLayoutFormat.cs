/*
 * Parses an XML layout of nested table, tr and td elements, with case-insensitive names, into a
 * tree of tables, rows and cells, where a cell of type table owns a whole nested table. Each
 * LoadXml reads forward on one shared XmlTextReader and returns once it reaches its own end
 * element, so the parent loop resumes just after the child. After loading, callers can prune the
 * tree with ApplyVersion and RemoveGroup, balance row widths with AdjustColumnCount, and query it
 * through GetCell, AllCells and Members. Every query and edit recurses into nested tables.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Linq;
/// <summary>
/// 帳票形式
/// </summary>
public class TableLayoutFormat
{
	/// <summary>
	/// Filled only by LoadXml; a failed load leaves whatever rows were added before the failure.
	/// </summary>
	private List<RowLayoutFormat> rows_ = new List<RowLayoutFormat>();

	/// <summary>
	/// グループ解除(Name除く)
	/// </summary>
	/// <param name="group"></param>
	public void RemoveGroup(string group)
	{
        // Each row removes its own matching cells and then recurses into the nested tables of the
        // cells that remain.
        foreach (RowLayoutFormat r in Rows)
        {
            r.RemoveGroup(group);
        }
	}

    /// <summary>
    /// 表示しないグループリスト
    /// </summary>
    public List<string> ExcludedGroups { get; set; }

	/// <summary>
	/// nameからセルを検索
	/// </summary>
	/// <param name="name"></param>
	/// <returns></returns>
	public CellLayoutFormat GetCell(string name)
	{
		// Depth-first search in document order: a nested table is searched before the cells that
		// follow it, so the first match wins when names repeat.
		foreach(RowLayoutFormat r in rows_)
		{
			foreach(CellLayoutFormat c in r.Cells)
			{
				// A cell with an empty Name never matches, even when name is empty.
				if (c.Name.Length > 0 && c.Name == name)
					return c;

				if (c.Table != null)
				{
					CellLayoutFormat cc = c.Table.GetCell(name);
					if (cc != null)
						return cc;
				}
			}
		}

		return null;
	}

    /// <summary>
    /// 読み込み
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public bool Load(string path)
	{
		// A missing file gives false rather than an exception.
		if (!File.Exists(path))
			return false;

        string txt = System.IO.File.ReadAllText(path);

        // This constructor parses the string itself as XML content, not as a path or URL.
        XmlTextReader xr = new XmlTextReader(txt, XmlNodeType.Document, null);
        // With no resolver, DTDs and external entities referenced by the file are not fetched.
        xr.XmlResolver = null;
        while (xr.Read())
		{
			// Only the first table element that loads successfully is used, and parsing stops
			// there.
			if (xr.Name.ToUpper() == "TABLE" && xr.NodeType == XmlNodeType.Element)
				if (LoadXml(xr))
					return true;
		}

		return false;
	}

	/// <summary>
	/// XmlTextReader読み込み
	/// </summary>
	/// <param name="r"></param>
	/// <returns></returns>
	public bool LoadXml(XmlTextReader r)
	{
		// The reader must already be positioned on the table start element.
		if (r.Name.ToUpper() == "TABLE")
		{
			while (r.Read())
			{
				// A nested table's end element is consumed by the inner LoadXml, so the first end
				// table seen here belongs to this table.
				if (r.Name.ToUpper() == "TABLE" && r.NodeType == XmlNodeType.EndElement)
					break;

				// Elements other than tr are skipped. A tr whose load fails aborts the whole
				// table.
				if (r.Name.ToUpper() == "TR" && r.NodeType == XmlNodeType.Element)
				{
					RowLayoutFormat row = new RowLayoutFormat();
					if (!row.LoadXml(r))
						return false;

					rows_.Add(row);
				}

			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// 行
	/// </summary>
	public List<RowLayoutFormat> Rows
	{
		get { return rows_; }
	}

    /// <summary>
    /// version指定
    /// </summary>
    public void ApplyVersion(int version)
    {
		// A row without a version attribute stays in every version. For example, a row with
		// version="1,3" is removed by ApplyVersion(2) and kept by ApplyVersion(3).
		Rows.RemoveAll(x => x.Versions != null && !x.Versions.Contains(version));
        // Only rows that survived the filter are recursed into.
        foreach (var cell in Rows.SelectMany(x => x.Cells))
        {
            if (cell.Table != null)
                cell.Table.ApplyVersion(version);
        }
    }

    /// <summary>
    /// 全セル　何階層もネストされたTableも含む
    /// </summary>
    public List<CellLayoutFormat> AllCells
	{
		// Builds a new list on each call. A cell is included only when Member is non-empty, but
		// the nested table of every cell is included either way, after the cell itself.
		get
		{
			List<CellLayoutFormat> list = new List<CellLayoutFormat>();

			foreach (RowLayoutFormat r in rows_)
			{
				foreach (CellLayoutFormat c in r.Cells)
				{
					if (c.Member.Length > 0)
						list.Add(c);

					list.AddRange(c.AllCells);
				}
			}

			return list;

		}
	}

    /// <summary>
    /// 全メンバ
    /// </summary>
    public List<string> Members
    {
        // Same traversal as AllCells but yields Member strings. Duplicates are kept.
        get
        {
            List<string> list = new List<string>();

            foreach (RowLayoutFormat r in rows_)
            {
                foreach (CellLayoutFormat c in r.Cells)
                {
                    if (c.Member.Length > 0)
                        list.Add(c.Member);

                    list.AddRange(c.Members);
                }
            }

            return list;
        }
    }

    /// <summary>
    /// 最終列のcolspanを調整して列数を揃える
    /// </summary>
    public void AdjustColumnCount()
    {
        // ColumnCount sums ColSpan and ignores RowSpan, so a cell spanning rows from above is not
        // counted in the rows below it.
        int max_num = 0;
        foreach (RowLayoutFormat row in rows_)
        {
            max_num = max_num < row.ColumnCount ? row.ColumnCount : max_num;
        }
        foreach (RowLayoutFormat row in rows_)
        {
            // For example, rows summing to 4 and 2, with cells of colspan 1 and 1: the second
            // row's last cell becomes colspan 3. A row without cells stays empty. Nested tables are
            // not adjusted.
            if (row.ColumnCount < max_num && row.Cells.Count > 0)
            {
                row.Cells[row.Cells.Count - 1].ColSpan += max_num - row.ColumnCount;
            }
        }
    }
}

/// <summary>
/// 行情報
/// </summary>
public class RowLayoutFormat
{
	private List<CellLayoutFormat> cells_ = new List<CellLayoutFormat>();

	/// <summary>
	/// グループ解除(Name除く)
	/// </summary>
	/// <param name="group"></param>
	public void RemoveGroup(string group)
	{
		// A null or empty group removes nothing, and the nested tables ignore it the same way. The
		// match is exact and case-sensitive, and it does not look at Name.
		if (!string.IsNullOrEmpty(group))
		{
			cells_.RemoveAll(c => c.Group == group);
		}

        foreach (CellLayoutFormat c in cells_)
        {
            if (c.Table != null)
                c.Table.RemoveGroup(group);
        }
	}

    public int ColumnCount
    {
        get { int cnt = 0;foreach (CellLayoutFormat c in cells_)cnt += c.ColSpan;return cnt; }
    }
    /// <summary>
    /// Null means the row belongs to every version. It is set only from a non-empty version
    /// attribute.
    /// </summary>
    public int[] Versions
    {
        get; set;
    }
    /// <summary>
    /// XmlTextReader読み込み
    /// </summary>
    /// <param name="r"></param>
    /// <returns></returns>
    public bool LoadXml(XmlTextReader r)
	{
		if (r.Name.ToUpper() == "TR")
		{
            // For example, "1, 3" becomes [1, 3]. Empty entries are dropped, and a non-numeric
            // entry makes Convert.ToInt32 throw.
            var vs = (r.GetAttribute("version") ?? "").Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(x => Convert.ToInt32(x.Trim())).ToList();
            if (vs.Any())
                Versions = vs.ToArray();

			while (r.Read())
			{
				// A nested table inside a cell is consumed by that cell's LoadXml, so its rows
				// never reach this loop.
				if (r.Name.ToUpper() == "TR" && r.NodeType == XmlNodeType.EndElement)
					break;

                if (r.Name.ToUpper() == "TD" && r.NodeType == XmlNodeType.Element)
				{
					CellLayoutFormat c = new CellLayoutFormat();
					if (!c.LoadXml(r))
						return false;

					cells_.Add(c);
				}
			}

			return true;
		}
		return false;
	}

	/// <summary>
	/// セル
	/// </summary>
	public List<CellLayoutFormat> Cells
	{
		get { return cells_; }
	}
}

/// <summary>
/// セル情報
/// </summary>
public class CellLayoutFormat
{
	/// <summary>
	/// Defaults apply when an attribute is absent: span 1, type label, and empty strings or 0
	/// elsewhere.
	/// </summary>
	private int colspan_ = 1;
	private int rowspan_ = 1;
	private string type_ = "label";
	private string member_ = "";
	private string text_ = "";
	private string key_ = "";
	private string source_ = "";
	private string display_ = "";
    private string style_ = "";
	private string items_ = "";
	private string mask_ = "";
    private string name_ = "";
    private string autosize_ = "";
    private int length_ = 0;
    private int width_ = 0;
    private int height_ = 0;
    private string align_ = "";

    private TableLayoutFormat table_;
	private string group_ = "";

	public int ColSpan
	{
		get { return colspan_; }
		set { colspan_ = value; }
	}

	public int RowSpan
	{
		get { return rowspan_; }
		set { rowspan_ = value; }
	}

	public string Type
	{
		get { return type_; }
		set { type_ = value; }
	}

	public string Member
	{
		get { return member_; }
		set { member_ = value; }
	}

	public string Group
	{
		get { return group_; }
		set { group_ = value; }
	}

	public string Text
	{
		get { return text_; }
		set { text_ = value; }
	}
    public int Length
    {
        get { return length_; }
        set { length_ = value; }
    }
    public int Width
    {
        get { return width_; }
        set { width_ = value; }
    }
    public int Height
    {
        get { return height_; }
        set { height_ = value; }
    }
    public string Name
    {
        get { return name_; }
        set { name_ = value; }
    }
    /// <summary>
    /// Autosize and Source have no setters and take their values only from the XML attributes.
    /// </summary>
    public string Autosize
    {
        get { return autosize_; }
    }
    public string Align
    {
        get { return align_; }
        set { align_ = value; }
    }

    public string Style
    {
        get { return style_; }
        set { style_ = value; }
    }

	public string Source
	{
		get { return source_; }
	}

	public string Display
	{
		get { return display_; }
		set { display_ = value; }
	}

	public string Key
	{
		get { return key_; }
		set { key_ = value; }
	}

	public string Items
	{
		get { return items_; }
		set { items_ = value; }
	}

	public string Mask
	{
		get { return mask_; }
		set { mask_ = value; }
	}

	/// <summary>
	/// ネストされたTable
	/// </summary>
	public TableLayoutFormat Table
	{
		get { return table_; }
		set { table_ = value; }
	}
    /// <summary>
    /// ネストされたTable
    /// </summary>
    public List<CellLayoutFormat> AllCells
    {
        // Returns the nested table's cells with a non-empty Member, or an empty list when the cell
        // has no nested table.
        get {
            if (table_ != null)
                return table_.AllCells;
            else
                return new List<CellLayoutFormat>();
        }
    }/// <summary>
     /// ネストされたTable
     /// </summary>
    public List<string> Members
    {
        // Returns the nested table's Members list, or a new empty list.
        get
        {
            List<string> ls = new List<string>();
            if (table_ != null)
                ls = table_.Members;
            return ls;
        }
    }

    /// <summary>
    /// XmlTextReader読み込み
    /// </summary>
    /// <param name="r"></param>
    /// <returns></returns>
    public bool LoadXml(XmlTextReader r)
	{
		// The reader must be positioned on the td start element. Numeric attributes throw on
		// non-numeric text.
		if (r.Name.ToUpper() == "TD")
		{
			string v = r.GetAttribute("colspan");
			if (v != null)
				colspan_ = Convert.ToInt32(v);

			v = r.GetAttribute("rowspan");
			if (v != null)
				rowspan_ = Convert.ToInt32(v);

			v = r.GetAttribute("type");
			if (v != null)
				type_ = v;

			v = r.GetAttribute("member");
			if (v != null)
				member_ = v;

			v = r.GetAttribute("source");
			if (v != null)
				source_ = v;

            v = r.GetAttribute("style");
            if (v != null)
                style_ = v;

			v = r.GetAttribute("key");
			if (v != null)
				key_ = v;

			v = r.GetAttribute("display");
			if (v != null)
				display_ = v;

            v = r.GetAttribute("name");
            if (v != null)
                name_ = v;

            v = r.GetAttribute("autosize");
            if (v != null)
                autosize_ = v;

            v = r.GetAttribute("align");
            if (v != null)
                align_ = v;

            v = r.GetAttribute("items");
			if (v != null)
				items_ = v;

            v = r.GetAttribute("length");
            if (v != null)
                length_ = Convert.ToInt32(v);

            v = r.GetAttribute("width");
            if (v != null)
                width_ = Convert.ToInt32(v);

            v = r.GetAttribute("height");
            if (v != null)
                height_ = Convert.ToInt32(v);

            v = r.GetAttribute("mask");
			if (v != null)
				mask_ = v;

			v = r.GetAttribute("group");
			if (v != null)
				group_ = v;

			// Type is compared case-insensitively, so "Table" and "TABLE" behave alike.
			if (type_.ToUpper() == "TABLE")
			{
				// Skips ahead to the first node named table. If the td closes before one appears,
				// Table stays null and the load still succeeds.
				while (r.Read())
				{
					if (r.Name.ToUpper() == "TABLE")
					{
						table_ = new TableLayoutFormat();
						if (table_.LoadXml(r))
							break;

						// A nested table that fails to load makes this cell, and in turn its row
						// and table, fail.
						return false;
					}

					if (r.Name.ToUpper() == "TD" && r.NodeType == XmlNodeType.EndElement)
						break;
				}
			}
			else if (type_.ToUpper() == "LABEL")
			{
				// The element's text content becomes the label text.
				text_ = r.ReadString();
			}
			else if (type_.ToUpper() == "CHECKBOX" || type_.ToUpper() == "RADIO")
			{
				text_ = r.ReadString();

				// ReadString stops on the td itself when the cell is empty or holds text alone; only
				// markup after the text is skipped up to the cell's end.
				if (r.Name.ToUpper() != "TD")
				while (r.Read())
				{
					if (r.Name.ToUpper() == "TD" && r.NodeType == XmlNodeType.EndElement)
						break;
				}
			}
			return true;
		}
		return false;
	}
}
