/*
 * Adapts the static DBUtils helpers to DBMapper.Service.IConnector, so DBMapper can work on the
 * DBUtils connection. Each member forwards directly. CreateConnection and Connection both return
 * DBUtils.OpenConnection, and BeginTransaction starts the transaction on that connection.
 */
using System.Data;

namespace CMN
{
    public class DBUtilsConnector : DBMapper.Service.IConnector
    {
        public IDbConnection CreateConnection => DBUtils.OpenConnection;

        public IDbTransaction Transaction => DBUtils.Transaction;

        public IDbConnection Connection => DBUtils.OpenConnection;

        public void BeginTransaction(IsolationLevel? level = null)
        {
            DBUtils.BeginTransaction(Connection, level);
        }

        public void Close()
        {
            DBUtils.Close();
        }

        public void Commit()
        {
            DBUtils.Commit();
        }

        public void Rollback()
        {
            DBUtils.Rollback();
        }

        public bool IsDisconnected => DBUtils.Disconnected;

        public bool IsConnecting => DBUtils.Connecting;
    }
}
