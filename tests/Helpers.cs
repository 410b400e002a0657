using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Static connection settings, TimeProfile's totals and Windows Forms under Mono are shared, so
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class TestDb
{
	// Points DBUtils at this machine's enterprise database and opens its connection. Setting
	// DataBase closes the connection, so it is set only when it changes.
	public static IDbConnection Open()
	{
		if (DBUtils.DataBase != "enterprise")
		{
			DBUtils.Server = "127.0.0.1";
			DBUtils.UserId = "enterprise";
			DBUtils.Password = "enterprise";
			DBUtils.DataBase = "enterprise";
		}
		return DBUtils.OpenConnection;
	}

	public static void Exec(string query)
	{
		SqlMacros.QueryCommand(query, Open()).ExecuteNonQuery();
	}

	public static object Scalar(string query)
	{
		return SqlMacros.QueryCommand(query, Open()).ExecuteScalar();
	}

	// A fresh scratch table of the given columns after an auto-increment id.
	public static void Table(string name, string columns)
	{
		Exec("DROP TABLE IF EXISTS " + name);
		Exec("CREATE TABLE " + name + " (id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY, " + columns + ")");
	}
}

static class Ui
{
	// Runs action and answers each modal form it opens with the next of answers.
	public static void Answer(Action action, params Action<Form>[] answers)
	{
		int next = 0;
		HashSet<Form> answered = new HashSet<Form>();
		Timer timer = new Timer { Interval = 50 };
		timer.Tick += (s, e) =>
		{
			Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && !answered.Contains(x));
			if (f != null && next < answers.Length)
			{
				answered.Add(f);
				answers[next++](f);
			}
		};
		timer.Start();
		try
		{
			action();
		}
		finally
		{
			timer.Stop();
			timer.Dispose();
		}
		Assert.Equal(answers.Length, next);
	}

	public static Action<Form> Click(string text)
	{
		return f => All<Button>(f).First(b => b.Text == text).PerformClick();
	}

	// The text of a message box (Mono keeps it in the form's msgbox_text).
	public static string MessageText(Form f)
	{
		return (string)f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(f);
	}

	public static IEnumerable<T> All<T>(Control c) where T : Control
	{
		foreach (Control child in c.Controls)
		{
			if (child is T)
				yield return (T)child;
			foreach (T t in All<T>(child))
				yield return t;
		}
	}
}
