using System;
using System.Linq;
using System.Windows.Forms;
using CMN;
using UI;
using Xunit;

public class FormsTests
{
	static DataGridView Grid(DictionaryForm form)
	{
		return (DataGridView)form.TableLayout.Controls[0];
	}

	[Fact]
	public void DictionaryFormShowsRowsWithIdsInHeaders()
	{
		TableFormat format = new TableFormat("languages", "Languages");
		format.AddFieldLabel("id", "id");
		format.SetNotNullField("code");
		using (DictionaryForm form = new DictionaryForm(format, TestDb.Open()))
		{
			Assert.True(form.RefreshDictionary());
			DataGridView grid = Grid(form);
			Assert.Equal(new[] { "code*", "name" }, grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText));
			DataGridViewRow en = grid.Rows[0];
			Assert.Equal("1", en.HeaderCell.Value);
			Assert.Equal("en", en.Cells["code"].Value);
			Assert.Equal("English", en.Cells["name"].Value);
		}
	}
}
