using System;
using System.Windows.Forms;
using CMN;
using UI;

// Opens the table editor on the languages table.
// Arguments: [server] [database] [user] [password], by default this machine's enterprise database.
static class Program
{
	[STAThread]
	static void Main(string[] args)
	{
		DBUtils.Server = args.Length > 0 ? args[0] : "127.0.0.1";
		DBUtils.DataBase = args.Length > 1 ? args[1] : "enterprise";
		DBUtils.UserId = args.Length > 2 ? args[2] : "enterprise";
		DBUtils.Password = args.Length > 3 ? args[3] : "enterprise";

		TableFormat format = new TableFormat("languages", "Languages");
		format.AddFieldLabel("id", "id");
		format.SetNotNullField("code");

		DictionaryForm form = new DictionaryForm(format, DBUtils.OpenConnection);
		form.RefreshDictionary();
		Application.Run(form);
	}
}
