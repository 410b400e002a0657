/*
 * Keeps one shared MySQL connection and one shared transaction in static fields, built from the
 * static server, user, password, port and database settings. Callers set those settings, get or
 * reopen the connection through OpenConnection, may call BeginTransaction, and finish with Commit
 * or Rollback. Commit and Rollback both clear the stored transaction.
 */
using System;
using MySql.Data.MySqlClient;
using System.Data;
using System.Windows.Forms;
using static Sql;

public class DBUtils
{
	public static string Password = "";
	public static string Server = null;
	public static string UserId = "root";
	public static uint? Port = null;


	public static void AddParameter(IDbCommand cmd, string name, object value)
	{
		MySqlCommand mySqlCmd = cmd as MySqlCommand;
		if(mySqlCmd != null)
		{
			// A DTime value is bound as its Date property. For a command that is not a
			// MySqlCommand, nothing is added.
			if (value != null && value.GetType() == typeof(DTime))
			{
				mySqlCmd.Parameters.AddWithValue(name, (value as DTime).Date);
			}else
				mySqlCmd.Parameters.AddWithValue(name, value);
		}
	}


	static IDbTransaction tran_ = null;
	public static IDbTransaction Transaction
	{
		get
		{
			return tran_;
		}
	}

	public static void Commit()
	{
		if (tran_ != null)
			tran_.Commit();
		tran_ = null;
	}

	public static void Rollback()
	{
		if (tran_ != null)
			tran_.Rollback();
		tran_ = null;
	}

	public static IDbTransaction BeginTransaction(IDbConnection conn, IsolationLevel? level = null)
	{
		// Returns null without starting anything when there is no usable connection. Otherwise the
		// new transaction also replaces the stored one.
		if (conn == null || conn.State == ConnectionState.Broken || conn.State == ConnectionState.Closed)
		{
			return null;
		}
		return tran_ = level.HasValue ? conn.BeginTransaction(level.Value) : conn.BeginTransaction();
	}

	public static IDbConnection conn_ = null;
	
	public static bool Disconnected
	{
		get
		{
			return conn_ == null || 
				conn_.State == ConnectionState.Broken || 
				conn_.State == ConnectionState.Closed;
		}
	}
	
	public static bool Connecting
	{
		get
		{
			return (conn_ != null && conn_.State == ConnectionState.Connecting);
		}
	}

	public static void Close()
	{
		if (conn_ != null)
		{
			conn_.Close();
			conn_ = null;
			tran_ = null;
		}
	}

	public static IDbConnection OpenConnection
	{
		get 
		{
			// Waits in 100 ms steps while the shared connection is still connecting. It then
			// creates and opens a new connection only if the current one is missing, broken or
			// closed.
			while (Connecting)
				System.Threading.Thread.Sleep(100);
			if (Disconnected)
			{
				conn_ = Connection;
				try
				{
					conn_.Open();
				}
				catch (Exception ex)
				{
					// On failure the error is shown, and the unopened connection is still stored
					// and returned.
					MessageBox.Show(ex.Message);
				}
			}
			return conn_;
		}
	}

  static MySqlConnectionStringBuilder builder_=null;

  static string db_ = null;

  public static string DataBase
  {
    get
    {
      return db_;
    }
    set
    {
      db_ = value;
      // Closing makes Disconnected true, so the next OpenConnection reconnects using the new
      // database name.
      if (conn_ != null)
				conn_.Close();
    }
  }

	public static string ConnectionString
	{
		get
		{
			// The builder is rebuilt only when the database name differs from the cached one, so
			// changing only Server, UserId, Password or Port is not picked up. Until both Server
			// and DataBase are set, the rebuilt builder holds no settings.
			if (builder_ == null || builder_.Database != DataBase)
			{
				builder_ = new MySqlConnectionStringBuilder();
				if (Server != null && DataBase != null)
				{
					builder_.UserID = UserId;
					builder_.Database = DataBase;
					builder_.Server = Server;
					builder_.Password = Password;
					if (Port.HasValue)
						builder_.Port = Port.Value;
				}
			}
			return builder_.ConnectionString;
		}
	}

  public static IDbConnection Connection
  {
    get
    {
      return new MySqlConnection(ConnectionString);
    }
  }

}
