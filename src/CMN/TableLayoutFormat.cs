/*
 * Holds a table layout read from XML as rows of cells, where a cell may carry its own nested
 * table. Load finds the first TABLE element in a file that loads, and LoadXml walks its TR
 * elements; each RowLayoutFormat walks its TD elements into CellLayoutFormat objects. Tag names
 * are matched case-insensitively. After loading, GetCell and Members search the tree, and
 * AdjustColumnCount widens short non-empty rows to the widest row.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace CMN
{
    public class TableLayoutFormat
    {
        /// <summary>
        /// Depth-first search in row and cell order that descends into a cell's nested table before
        /// moving on. Cells with empty names never match directly.
        /// </summary>
        public CellLayoutFormat GetCell(string name)
        {
            foreach (RowLayoutFormat row in rows_)
            {
                foreach (CellLayoutFormat cell in row.Cells)
                {
                    if (cell.Name.Length > 0 && cell.Name == name)
                        return cell;
                    if (cell.Table != null)
                    {
                        CellLayoutFormat cell2 = cell.Table.GetCell(name);
                        if (cell2 != null)
                            return cell2;
                    }
                }
            }
            return null;
        }

        public bool Load(string path)
        {
            if (!File.Exists(path))
                return false;
            // The string constructor parses the file text as document content; clearing
            // XmlResolver keeps external DTDs and entities from being fetched.
            XmlTextReader r = new XmlTextReader(File.ReadAllText(path), XmlNodeType.Document, null);
            r.XmlResolver = null;
            // If one TABLE fails to load, scanning continues and a later TABLE may still succeed.
            while (r.Read())
            {
                if (r.Name.ToUpper() == "TABLE" && r.NodeType == XmlNodeType.Element && LoadXml(r))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Expects the reader on a TABLE start tag and reads up to the matching end tag, returning
        /// false as soon as a row fails.
        /// </summary>
        public bool LoadXml(XmlTextReader r)
        {
            if (r.Name.ToUpper() == "TABLE")
            {
                while (r.Read())
                {
                    if (r.Name.ToUpper() == "TABLE" && r.NodeType == XmlNodeType.EndElement)
                        break;
                    if (r.Name.ToUpper() == "TR" && r.NodeType == XmlNodeType.Element)
                    {
                        RowLayoutFormat row = new RowLayoutFormat();
                        if (!row.LoadXml(r)) return false;
                        rows_.Add(row);
                    }
                }
                return true;
            }
            return false;
        }

        public List<RowLayoutFormat> Rows
        {
            get { return rows_; }
        }
        /// <summary>
        /// Collects each cell's own Member when it is not empty, followed by its Members list,
        /// across this table's rows in order.
        /// </summary>
        public List<string> Members
        {
            get
            {
                var ret = new List<string>();
                foreach (var row in rows_)
                    foreach (var cell in row.Cells)
                    {
                        if (cell.Member.Length > 0)
                            ret.Add(cell.Member);
                        ret.AddRange(cell.Members);
                    }
                return ret;
            }
        }

        private List<RowLayoutFormat> rows_ = new List<RowLayoutFormat>();

        /// <summary>
        /// Finds the widest row by summed ColSpan, then adds the shortfall to the last cell of each
        /// narrower row. Example: rows spanning 3 and 5 columns give the first row's last cell 2
        /// more columns. Rows without cells stay as they are.
        /// </summary>
        public void AdjustColumnCount()
        {
            int n = 0;
            foreach (RowLayoutFormat row in rows_)
                n = n < row.ColumnCount ? row.ColumnCount : n;
            foreach (RowLayoutFormat row in rows_)
                if (row.ColumnCount < n && row.Cells.Count > 0)
                    row.Cells[row.Cells.Count - 1].ColSpan += n - row.ColumnCount;
        }
    }

    public class RowLayoutFormat
    {
        /// <summary>
        /// Sum of the cells' ColSpan values, the width that AdjustColumnCount compares.
        /// </summary>
        public int ColumnCount
        {
            get
            {
                int n = 0;
                foreach (CellLayoutFormat cell in cells_)
                    n += cell.ColSpan;
                return n;
            }
        }

        /// <summary>
        /// Follows the table loader's pattern one level down: it expects a TR start tag, collects
        /// TD cells up to the TR end tag and fails as soon as a cell fails.
        /// </summary>
        public bool LoadXml(XmlTextReader r)
        {
            if (r.Name.ToUpper() == "TR")
            {
                while (r.Read())
                {
                    if (r.Name.ToUpper() == "TR" && r.NodeType == XmlNodeType.EndElement)
                        break;
                    if (r.Name.ToUpper() == "TD" && r.NodeType == XmlNodeType.Element)
                    {
                        CellLayoutFormat cell = new CellLayoutFormat();
                        if (!cell.LoadXml(r)) return false;
                        cells_.Add(cell);
                    }
                }
                return true;
            }
            return false;
        }

        public List<CellLayoutFormat> Cells
        {
            get { return cells_; }
        }
        private List<CellLayoutFormat> cells_ = new List<CellLayoutFormat>();

    }
}
