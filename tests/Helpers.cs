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
	// Points DBUtils at this machine's enterprise database and opens its connection.
	public static IDbConnection Open()
	{
		DBUtils.Server = "127.0.0.1";
		DBUtils.DataBase = "enterprise";
		DBUtils.UserId = "enterprise";
		DBUtils.Password = "enterprise";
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
