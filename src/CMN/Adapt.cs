/*
 * Routes database access through whichever backend the static Connector field selects, so callers
 * use one set of members whatever the backend. Every member switches on Connector and forwards to
 * DBUtils, sql.database.General or DBMapper.Service.Connector.Current. With Connectors.None, the
 * connection members return null, Close does nothing and Disconnected reports true. Connector must
 * therefore be set before any query, and Select builds its command on the connection obtained
 * through Open.
 */
using System.Linq;

namespace CMN
{
    public static class Adapt
    {
        /// <summary>
        /// Process-wide selection that every member reads; it starts as None, so nothing connects
        /// until it is assigned.
        /// </summary>
        public static Connectors Connector = Connectors.None;

        public enum Connectors
        {
            None,
            DBUtils,
            DBGeneral,
            DBMapper
        }

        /// <summary>
        /// The connection argument is whatever Open yields, which is null while Connector is None.
        /// </summary>
        public static System.Data.IDbCommand Select(string q)
        {
            return DB.Select(q, Open);
        }

        public static bool Disconnected
        {
            get
            {
                switch (Connector)
                {
                    case Connectors.DBUtils:
                        return DBUtils.Disconnected;
                    case Connectors.DBGeneral:
                        return sql.database.General.Disconnected;
                    case Connectors.DBMapper:
                        return DBMapper.Service.Connector.Current.IsDisconnected;
                    // An unset backend counts as disconnected.
                    default:
                        return true;
                }
            }
        }

        /// <summary>
        /// Only the DBGeneral branch reports through err; the other branches leave it untouched.
        /// For DBUtils and DBMapper this returns the same object as Open.
        /// </summary>
        public static System.Data.IDbConnection Connect(ref string err)
        {
            switch (Connector)
            {
                case Connectors.DBUtils:
                    return DBUtils.OpenConnection;
                case Connectors.DBGeneral:
                    return sql.database.General.Connect(ref err);
                case Connectors.DBMapper:
                    return DBMapper.Service.Connector.Current.Connection;
                default:
                    return null;
            }
        }

        public static System.Data.IDbConnection CreateConnection
        {
            get
            {
                switch (Connector)
                {
                    // For DBUtils this returns DBUtils.Connection, while Open and Connect return
                    // DBUtils.OpenConnection.
                    case Connectors.DBUtils:
                        return DBUtils.Connection;
                    case Connectors.DBGeneral:
                        return sql.database.General.Connection;
                    case Connectors.DBMapper:
                        return DBMapper.Service.Connector.Current.CreateConnection;
                    default:
                        return null;
                }
            }
        }

        public static System.Data.IDbConnection Open
        {
            get
            {
                switch (Connector)
                {
                    case Connectors.DBUtils:
                        return DBUtils.OpenConnection;
                    case Connectors.DBGeneral:
                        return sql.database.General.Open;
                    case Connectors.DBMapper:
                        return DBMapper.Service.Connector.Current.Connection;
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Does nothing when Connector is None.
        /// </summary>
        public static void Close()
        {
            switch (Connector)
            {
                case Connectors.DBUtils:
                    DBUtils.Close();
                    break;
                case Connectors.DBGeneral:
                    sql.database.General.Close();
                    break;
                case Connectors.DBMapper:
                    DBMapper.Service.Connector.Current.Close();
                    break;
            }
        }
    }
}
