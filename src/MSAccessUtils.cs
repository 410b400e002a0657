/*
 * Creates OLE DB connections to an Access database file through the Jet 4.0 provider, and commands
 * bound to such a connection.
 */
using System.Data.OleDb;
using System.Windows.Forms;


public class MSAccessUtils
{
  public static OleDbConnection MSAccessConnection(string path)
  {
    return new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + path);
  }

  public static OleDbCommand MSAccessCommand(OleDbConnection conn, string query)
  {
    return new OleDbCommand(query, conn);
  }

}
