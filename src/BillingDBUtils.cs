/*
 * Builds connections to the billing database by copying the main DBUtils connection string and
 * replacing its database and server. The builder is made once and cached, so later changes to
 * DBUtils settings do not reach billing connections.
 */
using System;
using MySql.Data.MySqlClient;
using System.Data;
using System.Windows.Forms;
using static Sql;

public class BillingDBUtils
{
	static MySqlConnectionStringBuilder billingBuilder_ = null;
	static string BillingConnectionString
	{
		get 
		{
			if (billingBuilder_ == null)
			{
				billingBuilder_ = new MySqlConnectionStringBuilder(DBUtils.ConnectionString);
				billingBuilder_.Database = "billing";
				billingBuilder_.Server = "billing-db.example";
			}
			return billingBuilder_.ConnectionString;
		}
	}

	public static IDbConnection BillingConnection
	{
		get
		{
			return new MySqlConnection(BillingConnectionString);
		}
	}

	public static void CloseBillingConnection(IDbConnection conn)
	{
		conn.Close();
	}

	public static IDbConnection OpenBillingConnection
	{
		get 
		{
			IDbConnection bill_conn = BillingConnection;
			try
			{
				// If opening fails, the error is shown in a message box and the unopened
				// connection is still returned, so callers must check its state.
				bill_conn.Open();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
			return bill_conn;
		}
	}
}
