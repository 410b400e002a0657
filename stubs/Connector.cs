// Stand-in for the DBMapper service library, which cannot be had here: only the members that
// CMN.DBUtilsConnector implements and CMN.Adapt calls. The caller registers its connector in Current.
using System.Data;

namespace DBMapper.Service
{
    public interface IConnector
    {
        IDbConnection CreateConnection { get; }
        IDbTransaction Transaction { get; }
        IDbConnection Connection { get; }
        void BeginTransaction(IsolationLevel? level = null);
        void Close();
        void Commit();
        void Rollback();
        bool IsDisconnected { get; }
        bool IsConnecting { get; }
    }

    public static class Connector
    {
        public static IConnector Current;
    }
}
