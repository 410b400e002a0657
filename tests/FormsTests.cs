/*
 * Tests DictionaryForm against a t_dict table created through TestDb. Grid edits are driven
 * through the DataGridView's own edit cycle and the results are read back with SQL. Further tests
 * cover the masked text box column and its editing control, the AskDate dialog, TextDrawUnit cell
 * painting, TreeViewMS multiple selection and a flag helper. Modal message boxes and dialogs are
 * answered through Ui.Answer with a callback that inspects the form and clicks a button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CMN;
using UI;
using Xunit;

public class FormsTests
{
	static DataGridView Grid(DictionaryForm form)
	{
		// The form's grid is the first control in its TableLayout.
		return (DataGridView)form.TableLayout.Controls[0];
	}

	// Types text into a cell as the user does and leaves it.
	static void Edit(DataGridView grid, int row, string column, string text)
	{
		grid.CurrentCell = grid.Rows[row].Cells[column];
		// Editing with select-all lets the new Text replace the whole value. EndEdit then commits
		// it as a user edit would.
		Assert.True(grid.BeginEdit(true));
		grid.EditingControl.Text = text;
		grid.EndEdit();
	}

	static TableFormat DictFormat()
	{
		// code allows five characters and cannot be null, which the too-long and insert checks
		// below rely on.
		TestDb.Table("t_dict", "code VARCHAR(5) NOT NULL, name VARCHAR(20), pin VARCHAR(64), note VARCHAR(20), zip INT, ro VARCHAR(5)");
		TestDb.Exec("insert into t_dict (code, name, pin, zip, ro) values ('en', 'English', 'stored=', 1000, 'r')");
		TableFormat format = new TableFormat("t_dict", "Dictionary");
		// Labelling id as "id" makes it the row header field rather than a column.
		format.AddFieldLabel("id", "id");
		format.SetFieldTitle("code", "Code");
		// A not-null column shows its title with a trailing "*", so code appears as "Code*".
		format.SetNotNullField("code");
		// With the "SHA256" label, pin text is painted in its back color. A value typed with a
		// "--" prefix is stored as EncodeUserPasswordBase64 of the rest, and any other value is
		// stored as typed.
		format.AddFieldLabel("pin", "SHA256");
		// The "hidden" label keeps note out of view.
		format.AddFieldLabel("note", "hidden");
		format.FieldMasks["zip"] = "00000";
		format.SetReadOnlyField("ro");
		return format;
	}

	[Fact]
	public void DictionaryFormShowsRowsWithIdsInHeaders()
	{
		using (DictionaryForm form = new DictionaryForm(DictFormat(), TestDb.Open()))
		{
			Assert.True(form.RefreshDictionary());
			form.Show();
			DataGridView grid = Grid(form);
			Assert.Equal("id", form.RowHeaderField);
			Assert.Equal(new[] { "Code*", "name", "pin", "note", "zip", "ro" }, grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText));
			Assert.False(grid.Columns["note"].Visible);
			Assert.True(grid.Columns["ro"].ReadOnly);
			Assert.Equal("00000", Assert.IsType<DataGridViewMaskedTextBoxColumn>(grid.Columns["zip"]).Mask);
			DataGridViewRow en = grid.Rows[0];
			// Each row header shows that row's id as a string.
			Assert.Equal(TestDb.Scalar("select id from t_dict").ToString(), en.HeaderCell.Value);
			Assert.Equal(new object[] { "en", "English", 1000 }, new[] { en.Cells["code"].Value, en.Cells["name"].Value, en.Cells["zip"].Value });
			Assert.Equal(en.Cells["pin"].InheritedStyle.BackColor, en.Cells["pin"].InheritedStyle.ForeColor);
			Assert.NotEqual(en.Cells["name"].InheritedStyle.BackColor, en.Cells["name"].InheritedStyle.ForeColor);
		}
	}

	static bool DeleteRow(DataGridView grid, int row, string answer)
	{
		DataGridViewRowCancelEventArgs e = new DataGridViewRowCancelEventArgs(grid.Rows[row]);
		// OnUserDeletingRow is invoked by reflection so the form's confirmation appears and is
		// answered. The helper returns true when the delete was not cancelled.
		Ui.Answer(() => typeof(DataGridView).GetMethod("OnUserDeletingRow", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { e }), Ui.Click(answer));
		return !e.Cancel;
	}

	[Fact]
	public void DictionaryFormWritesEditsInsertsAndDeletes()
	{
		using (DictionaryForm form = new DictionaryForm(DictFormat(), TestDb.Open()))
		{
			form.RefreshDictionary();
			form.Show();
			DataGridView grid = Grid(form);
			Edit(grid, 0, "name", "Eng");
			Assert.Equal("Eng", TestDb.Scalar("select name from t_dict"));
			Edit(grid, 0, "pin", "--secret");
			Assert.Equal(Utils.text.EncodeUserPasswordBase64("secret"), TestDb.Scalar("select pin from t_dict"));
			Edit(grid, 0, "pin", "stored=");
			Assert.Equal("stored=", TestDb.Scalar("select pin from t_dict"));

			string shown = null;
			// "toolong" exceeds VARCHAR(5). The form shows a message naming the column, and both
			// the cell and the database keep "en".
			Ui.Answer(() => Edit(grid, 0, "code", "toolong"), f => { shown = Ui.MessageText(f); Ui.Click("OK")(f); });
			Assert.Contains("code", shown);
			Assert.Equal("en", grid.Rows[0].Cells["code"].Value);
			Assert.Equal("en", TestDb.Scalar("select code from t_dict"));

			// The last row is the grid's new-row line.
			int added = grid.Rows.Count - 1;
			// A name alone inserts nothing because code is NOT NULL, so the header stays empty and
			// the count stays 1.
			Edit(grid, added, "name", "German");
			Assert.Null(grid.Rows[added].HeaderCell.Value);
			Assert.Equal(1L, TestDb.Scalar("select count(*) from t_dict"));
			// Supplying code inserts the row, and the header then shows its new id.
			Edit(grid, added, "code", "de");
			Assert.Equal(TestDb.Scalar("select id from t_dict where code = 'de' and name = 'German'").ToString(), grid.Rows[added].HeaderCell.Value);
			// A later edit updates that row instead of inserting again, so the count is 2.
			Edit(grid, added, "name", "Deutsch");
			Assert.Equal(2L, TestDb.Scalar("select count(*) from t_dict"));
			Assert.Equal("Deutsch", TestDb.Scalar("select name from t_dict where code = 'de'"));

			// Answering No cancels the delete and keeps the database row.
			Assert.False(DeleteRow(grid, added, "No"));
			Assert.Equal(2L, TestDb.Scalar("select count(*) from t_dict"));
			Assert.True(DeleteRow(grid, added, "Yes"));
			Assert.Equal(0L, TestDb.Scalar("select count(*) from t_dict where code = 'de'"));
		}
	}

	[Fact]
	public void MaskedColumnCellsCarryTheirMaskToTheEditingControl()
	{
		using (Form form = new Form())
		{
			DataGridView grid = new DataGridView();
			form.Controls.Add(grid);
			grid.Columns.Add(new DataGridViewMaskedTextBoxColumn { Name = "zip", Mask = "00000" });
			grid.Rows.Add(1234);
			form.Show();
			DataGridViewMaskedTextBoxCell cell = Assert.IsType<DataGridViewMaskedTextBoxCell>(grid.Rows[0].Cells[0]);
			Assert.Equal("00000", cell.Mask);
			// Clone carries the mask over to the copy.
			Assert.Equal("00000", ((DataGridViewMaskedTextBoxCell)cell.Clone()).Mask);
			Assert.Equal(typeof(DataGridViewMaskedTextBoxControl), cell.EditType);
			// A cell not in a grid has no editing control to detach and throws.
			Assert.Throws<InvalidOperationException>(() => new DataGridViewMaskedTextBoxCell().DetachEditingControl());

			grid.CurrentCell = cell;
			// The control is attached to the grid by hand. Preparing it for edit copies the mask
			// from the grid's current cell.
			DataGridViewMaskedTextBoxControl control = new DataGridViewMaskedTextBoxControl { EditingControlDataGridView = grid };
			control.PrepareEditingControlForEdit(true);
			Assert.Equal("00000", control.Mask);
			// Setting an int yields its digits as formatted text and marks the value as changed.
			control.EditingControlFormattedValue = 98765;
			Assert.Equal("98765", control.GetEditingControlFormattedValue(DataGridViewDataErrorContexts.Formatting));
			Assert.True(control.EditingControlValueChanged);
		}
	}

	[Fact]
	public void AskDateReturnsThePickedDateOrNone()
	{
		using (Utils.Dialog.AskDate dialog = new Utils.Dialog.AskDate())
		{
			dialog.Date = new DTime(new DateTime(2024, 5, 6));
			DialogResult result = DialogResult.None;
			Ui.Answer(() => result = dialog.ShowDialog(), f =>
			{
				// The Empty button stays hidden until UseEmpty is set.
				Assert.DoesNotContain("Empty", Ui.All<Button>(f).Where(b => b.Visible).Select(b => b.Text));
				Assert.Equal(new DateTime(2024, 5, 6), Ui.All<DateTimePicker>(f).Single().Value.Date);
				Ui.All<DateTimePicker>(f).Single().Value = new DateTime(2024, 7, 8);
				Ui.Click("OK")(f);
			});
			Assert.Equal(DialogResult.OK, result);
			Assert.Equal(new DateTime(2024, 7, 8), dialog.Date.Value);

			Ui.Answer(() => result = dialog.ShowDialog(), f =>
			{
				Ui.All<DateTimePicker>(f).Single().Value = new DateTime(2024, 9, 9);
				Ui.Click("Cancel")(f);
			});
			Assert.Equal(DialogResult.Cancel, result);
			// Cancel keeps the earlier date even though the picker was moved to 9 September.
			Assert.Equal(new DateTime(2024, 7, 8), dialog.Date.Value);

			dialog.UseEmpty = true;
			// Empty closes with OK and sets Date to null.
			Ui.Answer(() => result = dialog.ShowDialog(), Ui.Click("Empty"));
			Assert.Equal(DialogResult.OK, result);
			Assert.Null(dialog.Date);
			// OK afterwards returns 9 September, the picker value left from the cancelled showing.
			Ui.Answer(() => result = dialog.ShowDialog(), Ui.Click("OK"));
			Assert.Equal(new DateTime(2024, 9, 9), dialog.Date.Value);
		}
	}

	[Fact]
	public void TextDrawUnitPaintsSegmentsBordersAndSelection()
	{
		using (Form form = new Form { ClientSize = new Size(300, 120) })
		{
			DataGridView grid = new DataGridView { Dock = DockStyle.Fill, RowHeadersVisible = false, ColumnHeadersVisible = false, AllowUserToAddRows = false };
			form.Controls.Add(grid);
			grid.Columns.Add("c", "c");
			grid.Columns[0].Width = 200;
			grid.Rows.Add("hidden text");
			grid.Rows[0].Height = 40;
			// The 200-pixel cell is split evenly, so the second unit starts at x+100. Its 6-pixel
			// side borders cover x+100..105 (lime at 102) and x+194..199 (black at 197). The first
			// unit's 4-pixel yellow border covers top+0..3.
			TextDrawUnit[] units =
			{
				new TextDrawUnit { BackColor = Color.Red, Text = "A", Border = new DrawBorder { Color = Color.Yellow, Width = 4 } },
				new TextDrawUnit { BackColor = Color.Blue, ForeColor = Color.White, Text = "B", LeftBorder = new DrawBorder { Color = Color.Lime, Width = 6 }, RightBorder = new DrawBorder { Color = Color.Black, Width = 6 } }
			};
			bool handled = false;
			grid.CellPainting += (s, e) =>
			{
				if (e.RowIndex == 0 && e.ColumnIndex == 0)
				{
					TextDrawUnit.Draw(e, units, grid.Font);
					handled = e.Handled;
				}
			};
			form.Show();
			// Clears selection so the first image shows unselected colors.
			grid.ClearSelection();
			Rectangle cell = grid.GetCellDisplayRectangle(0, 0, false);
			using (Bitmap bmp = new Bitmap(grid.Width, grid.Height))
			{
				grid.DrawToBitmap(bmp, new Rectangle(0, 0, grid.Width, grid.Height));
				Assert.True(handled);
				int mid = cell.Top + cell.Height / 2;
				Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(cell.Left + 10, cell.Top + 8).ToArgb());
				Assert.Equal(Color.Yellow.ToArgb(), bmp.GetPixel(cell.Left + 10, cell.Top + 1).ToArgb());
				// The second unit has only side borders, so top+3 shows its blue back.
				Assert.Equal(Color.Blue.ToArgb(), bmp.GetPixel(cell.Left + 120, cell.Top + 3).ToArgb());
				Assert.Equal(Color.Lime.ToArgb(), bmp.GetPixel(cell.Left + 102, mid).ToArgb());
				Assert.Equal(Color.Black.ToArgb(), bmp.GetPixel(cell.Left + 197, mid).ToArgb());
				IEnumerable<Color> text = Enumerable.Range(cell.Left + 140, 20).SelectMany(x => Enumerable.Range(mid - 5, 10).Select(y => bmp.GetPixel(x, y)));
				// Within the blue unit, some pixel near the middle must be light, from its white
				// "B".
				Assert.Contains(text, c => c.R > 128 && c.G > 128);
			}
			grid.Rows[0].Cells[0].Selected = true;
			using (Bitmap bmp = new Bitmap(grid.Width, grid.Height))
			{
				grid.DrawToBitmap(bmp, new Rectangle(0, 0, grid.Width, grid.Height));
				// Selected, the first unit's top border band at top+2 shows the highlight color
				// instead of yellow.
				Assert.Equal(SystemColors.Highlight.ToArgb(), bmp.GetPixel(cell.Left + 10, cell.Top + 2).ToArgb());
			}
		}
	}

	[Fact]
	public void TreeViewMSKeepsAMultipleSelection()
	{
		using (Form form = new Form())
		{
			TreeViewMS tree = new TreeViewMS();
			form.Controls.Add(tree);
			TreeNode a = tree.Nodes.Add("a"), b = tree.Nodes.Add("b");
			int raised = 0;
			tree.AfterMultiSelect += () => raised++;
			form.Show();
			tree.SelectedNode = a;
			Assert.Equal(new[] { a }, tree.SelectedNodes);
			Assert.Equal(SystemColors.Highlight, a.BackColor);
			tree.SelectedNode = b;
			Assert.Equal(new[] { b }, tree.SelectedNodes);
			Assert.Equal(tree.BackColor, a.BackColor);
			int before = raised;
			// The private Click(node, true) toggles a node in or out of the multiple selection.
			// Adding a puts it after b, and clicking b removes it.
			MethodInfo click = typeof(TreeViewMS).GetMethod("Click", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(TreeNode), typeof(bool) }, null);
			click.Invoke(tree, new object[] { a, true });
			Assert.Equal(new[] { b, a }, tree.SelectedNodes);
			click.Invoke(tree, new object[] { b, true });
			Assert.Equal(new[] { a }, tree.SelectedNodes);
			Assert.Equal(SystemColors.HighlightText, a.ForeColor);
			Assert.Equal(tree.ForeColor, b.ForeColor);
			// Each toggle raised AfterMultiSelect once.
			Assert.Equal(before + 2, raised);
		}
	}

	[Fact]
	public void HasFlagIsTrueForAnyBitOfTheFlag()
	{
		DataGridViewElementStates states = DataGridViewElementStates.Selected | DataGridViewElementStates.Visible;
		Assert.True(DataGridViewElementStatesExt.HasFlag(states, DataGridViewElementStates.Selected));
		Assert.True(DataGridViewElementStatesExt.HasFlag(states, DataGridViewElementStates.Selected | DataGridViewElementStates.Frozen));
		Assert.False(DataGridViewElementStatesExt.HasFlag(states, DataGridViewElementStates.Frozen));
	}
}
