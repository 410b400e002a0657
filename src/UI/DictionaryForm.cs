/*
 * Shows one database table in a grid and writes each cell edit straight back to it.
 * RefreshDictionary loads the rows, and MakeColumns builds the columns and sets aside the
 * id-labelled field, whose value goes into each row header. That header value decides what happens
 * later: CellEndEdit updates a row that has one and inserts a row that does not, and
 * UserDeletingRow deletes only rows that have one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using CMN;
using Utils;

namespace UI
{
    public partial class DictionaryForm : Form
    {
		private TableFormat format_;
		/// <summary>
		/// Name of the field labelled "id". It gets no grid column, and its values live only in the
		/// row headers.
		/// </summary>
		private string rowHeaderField = "";
        public TableFormat Format
        {
            get { return format_; }
        }
        public string RowHeaderField 
        {
            get { return rowHeaderField; }
        }
        /// <summary>
        /// Value captured in CellBeginEdit. CellEndEdit compares it by reference and puts it back
        /// into the cell when an update fails.
        /// </summary>
        object editedValue;

        IDbConnection conn_;
        public DictionaryForm(TableFormat format, IDbConnection conn)
		{
            conn_ = conn;
            InitializeComponent();
            format_ = format;
			gvTable.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

            Text = format.Title;
           
		}
		/// <summary>
		/// A not-null field gets "*" after its title. A "hidden" field still gets a column, only
		/// invisible, so its value still goes into inserts. If several fields are labelled "id",
		/// the last one becomes rowHeaderField.
		/// </summary>
		public virtual void MakeColumns(IDataReader r, TableFormat format)
		{
			gvTable.Columns.Clear();
			foreach (string fld in TableFormat.FieldList(  r, format))
			{
				bool isHideID = format_.ContainFieldLabel(fld, "id");
				string  hdrText = format.FieldTitle(fld) == null?fld:format.FieldTitle(fld);
				if (format_.IsNotNull(fld))
				{
					hdrText = hdrText + "*";
				}
				if (!isHideID)
				{

					if (format.FieldMasks.ContainsKey(fld))
					{
						DataGridViewMaskedTextBoxColumn fldCol =new DataGridViewMaskedTextBoxColumn();
						fldCol.Name = fld;
						fldCol.HeaderText = hdrText;
						fldCol.Mask = format.FieldMasks[fld];
						gvTable.Columns.Add(fldCol);
					}
					else
					{
						gvTable.Columns.Add(fld, hdrText);
                    }
					gvTable.Columns[fld].ReadOnly = format.IsReadOnly(fld);
					if (format.ContainFieldLabel(fld, "hidden"))
						gvTable.Columns[fld].Visible = false;
                  
				}
				else
				{
					rowHeaderField = fld;
				}
			}
			gvTable.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.AutoSizeToDisplayedHeaders;
            for (int i = 0; i < gvTable.ColumnCount; i++)
			{
				gvTable.Columns[i].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
			}
		}

		public virtual bool RefreshDictionary()
		{
			if (Format != null)
			{
				IDataReader rdr = null;
				try
				{
                    rdr = DB.QueryCommand(LoadQuery(Format), conn_).ExecuteReader();
					MakeColumns(rdr, Format);
					while (rdr.Read())
					{
						int row = gvTable.Rows.Add();
						if (rowHeaderField.Length > 0)
							gvTable.Rows[row].HeaderCell.Value = string.Format("{0}",  rdr[rowHeaderField]);
						for (int i = 0; i < gvTable.ColumnCount; i++)
						{
						    // Setting the text to the background colour keeps a stored hash out of
						    // sight while leaving it in the cell value.
						    if (format_.ContainFieldLabel(gvTable.Columns[i].Name, "SHA256"))
						    {
						        gvTable.Rows[row].Cells[i].Style.ForeColor = gvTable.Rows[row].Cells[i].InheritedStyle.BackColor;
						    }

						    gvTable.Rows[row].Cells[i].Value = rdr[gvTable.Columns[i].Name];
						}
					}
					rdr.Close();
					return true;
				}
				catch (Exception e)
				{
					if (rdr != null)
						rdr.Close();
					MessageBox.Show(e.Message);
				}
			}
			return false;
		}

        protected virtual string UpdateCellQuery(int col, int row, object value, string valName, object id)
		{
            return string.Format("update {0} set {1}={2} where {3}={4}", Format.Name, valName, DB.Format.Value(value, valName, Format), rowHeaderField, DB.Format.Value(id, rowHeaderField, Format));
            
		}
        protected virtual string DeleteRowQuery(object id)
		{
			return string.Format("delete from {0} where {1}={2}", Format.Name, rowHeaderField, DB.Format.Value(id, rowHeaderField, Format));
		}

		protected virtual string LoadQuery(TableFormat format)
		{
			return string.Format("select * from {0}", format.Name);
		}

		public TableLayoutPanel TableLayout
		{
			get { return layout_; }
		}
        /// <summary>
        /// In a "SHA256" column, only text starting with "--" counts as newly typed: "--abc"
        /// becomes EncodeUserPasswordBase64("abc"), while a hash loaded from the table is saved
        /// unchanged. A null value there throws on StartsWith; the exception is swallowed and null
        /// is returned.
        /// </summary>
        private string EncodeValue(object value, string name)
        {
            string sVal = "";
            try
            {
                sVal = value == null ? null : value.ToString();
                if (format_.ContainFieldLabel(name, "SHA256") && sVal.StartsWith("--"))
                {
                    sVal = sVal.Substring(2);
                    sVal = Utils.text.EncodeUserPasswordBase64(sVal);
                }
            }
            catch (Exception)
            {
            }
            return sVal;

        }
		/// <summary>
		/// Lists every column, hidden ones included, but never the id field. The trailing SELECT
		/// LAST_INSERT_ID() makes the scalar result of the batch the new key.
		/// </summary>
		protected virtual string InsertCellQuery(int row)
		{
			List<string> names = new List<string>();
			List<string> values = new List<string>();
			for (int col = 0; col < gvTable.ColumnCount; col++)
			{
				names.Add(gvTable.Columns[col].Name);
				values.Add(DB.Format.Value(EncodeValue(gvTable.Rows[row].Cells[col].Value, gvTable.Columns[col].Name), gvTable.Columns[col].Name, Format));
			}
			return string.Format("INSERT INTO {0} ({1}) VALUES({2});SELECT LAST_INSERT_ID();", Format.Name, string.Join(",", names.ToArray()), string.Join(",", values.ToArray()));
		}

		/// <summary>
		/// Commits only when the returned key is above zero. Any other result or an exception rolls
		/// back, and error then starts with the query.
		/// </summary>
		private bool Insert(string query, int row, ref long  id, ref string error)
		{
			error = "";
			IDbTransaction txn = DB.BeginTransaction(conn_);
			try
			{
                long last_id = Convert.ToInt64(DB.QueryCommand(query, conn_, txn).ExecuteScalar());
				if (last_id > 0)
				{
					txn.Commit();
					id = last_id;
					return true;
				}
			}
			catch (Exception e)
			{
				error = e.Message;
			}
			txn.Rollback();
			error = query + "\nerror: " + error;
			return false;
		}
		protected DataGridView Grid
		{
			get { return gvTable; }
		}
		/// <summary>
		/// Joins non-empty cells outside "SHA256" columns as "name&lt;=&gt;value" pairs separated
		/// by "&lt;;&gt;", with val standing in for the cell of column name. Split with a null
		/// separator breaks on white space into at most length / 250 + 1 pieces, so 600 characters
		/// give at most 3.
		/// </summary>
		private string[] RowToString(int row, object val, string name)
		{
            DataGridViewRow rowT = Grid.Rows[row];
			string data = "";
			for (int j = 0; j < this.Grid.ColumnCount; ++j)
			{
				if (! Format.ContainFieldLabel(Grid.Columns[j].Name, "SHA256"))
				{
					if (name == Grid.Columns[j].Name )
					{
						if (data.Length > 0) data += "<;>";
						data += name + "<=>" + (val == null ? "" : val.ToString());

					}
					else if (rowT.Cells[j].Value != null && rowT.Cells[j].Value.ToString() != "")
					{
						if (data.Length > 0) data += "<;>";
						data += Grid.Columns[j].Name + "<=>" + rowT.Cells[j].Value;
					}
				}
			}
			return data.Split(null, data.Length / 250 + 1);
		}

        

		private void gvTable_CellEndEdit(object sender, DataGridViewCellEventArgs e)
		{
			int col = e.ColumnIndex, row = e.RowIndex;
			object currentValue = Grid.Rows[row].Cells[col].Value;
			string valName = Grid.Columns[col].Name;
			object id = Grid.Rows[row].HeaderCell.Value;
            if (editedValue == currentValue)
			{
				return;
			}

			// A row without an id is new and is inserted only once every not-null column has a
			// value. Until then its edits stay in the grid only.
			if (id != null)
			{
                string query = UpdateCellQuery(col, row, EncodeValue(currentValue, valName), valName, id);
                string error = "";
				IDbTransaction txn = DB.BeginTransaction(conn_);
				if (!DB.ExecuteOnRow(conn_, txn, query, ref error))
				{
					txn.Rollback();
					MessageBox.Show(error);
					Grid.Rows[row].Cells[col].Value = editedValue;
					return;
				}
				txn.Commit();
           }
			else if (CheckNotNull(row))
			{
				string query = InsertCellQuery(row);
				string error = "";
				long lastval = 0;
				if (!Insert(query, row, ref lastval, ref error))
				{
					MessageBox.Show(error);
                    return;
				}
				// Storing the new key turns the row into a saved one, so later edits update it.
				Grid.Rows[row].HeaderCell.Value = string.Format("{0}", lastval);
                
            } 

        }
		/// <summary>
		/// Only null counts as missing; an empty string passes.
		/// </summary>
		protected virtual bool CheckNotNull(int row)
		{
            for (int i=0; i < Grid.ColumnCount; i++)
			{
				if (Grid.Rows[row].Cells[i].Value == null && Format.IsNotNull(Grid.Columns[i].Name))
				{
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Runs before the first edit of a row that has no id, so subclasses can fill in defaults.
		/// </summary>
		public virtual void InitValues(int row)
		{

		}

		private void gvTable_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
		{
			int col = e.ColumnIndex, row = e.RowIndex;
			editedValue = Grid.Rows[row].Cells[col].Value;
			if (Grid.Rows[row].HeaderCell.Value == null)
			{
				InitValues(row);
			}
		}

		/// <summary>
		/// An unsaved row leaves the grid without any query. For a saved row, answering No or a
		/// failed delete sets Cancel, which keeps the row.
		/// </summary>
		private void gvTable_UserDeletingRow(object sender, DataGridViewRowCancelEventArgs e)
		{
			object id =e.Row.HeaderCell.Value;
			if ( id != null)
			{
				if (MessageBox.Show(string.Format("Do you want delete record №{0}?", id), "Delete", MessageBoxButtons.YesNo) == DialogResult.Yes)
				{
					string error = "";
					string query = DeleteRowQuery(id);
					IDbTransaction txn = DB.BeginTransaction(conn_);
					if (!DB.ExecuteOnRow(conn_, txn, query, ref  error))
					{
						txn.Rollback();
						MessageBox.Show(error);
						e.Cancel = true;
						return;
					}
					txn.Commit();
				}
				else
				{
					e.Cancel = true;
				}
			}
		}

		private void DictionaryForm_Load(object sender, EventArgs e)
		{

		}
	}
}
