/*
 * Keeps one lazily opened MySQL connection per instance, with General as a shared instance.
 * Connect opens a new connection when there is none or the last one is closed or broken, and
 * reports an open failure through err. Open shows that error in a message box. The Connection
 * property builds a new, unopened connection on every read from DBUtils.ConnectionString, so the
 * DBUtils settings must be set first.
 */
using System;
using System.Data;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace sql
{
    /// <summary>
    /// A connection of its own on DBUtils' connection settings.
    /// </summary>
    public class database
    {
        public static database General = new database();

        IDbConnection conn_ = null;

        public IDbConnection Connection
        {
            get { return new MySqlConnection(DBUtils.ConnectionString); }
        }

        public bool Disconnected
        {
            get { return conn_ == null || conn_.State == ConnectionState.Broken || conn_.State == ConnectionState.Closed; }
        }

        public IDbConnection Connect(ref string err)
        {
            if (Disconnected)
            {
                // The old closed or broken object is replaced. On a failed open the unopened
                // connection is still returned, so callers must check err.
                conn_ = Connection;
                try
                {
                    conn_.Open();
                }
                catch (Exception ex)
                {
                    err = ex.Message;
                }
            }
            return conn_;
        }

        public IDbConnection Open
        {
            get
            {
                string err = "";
                IDbConnection conn = Connect(ref err);
                // Connect writes err only on failure, so an empty err here means the open
                // succeeded or the connection was reused.
                if (err.Length > 0)
                    MessageBox.Show(err);
                return conn;
            }
        }

        public void Close()
        {
            if (conn_ != null)
            {
                conn_.Close();
                // Clearing the field makes Disconnected true, so the next Connect creates a new
                // connection.
                conn_ = null;
            }
        }
    }
}
