using System.Data;

namespace CMN
{
    /// <summary>
    /// The CMN name of Sql.IdObject.
    /// </summary>
    public class DBItem<T> : Sql.IdObject<T>, IIdItem where T : DBItem<T>, new()
    {
        public static bool LoadList(IDbConnection conn, string query, List_t results)
        {
            return LoadList(DB.QueryCommand(query, conn), results);
        }
    }
}
