/*
 * A record type whose Read fills every member from the data reader and whose InitMembers does
 * nothing and reports success.
 */
using static Sql;
using System.Data;

public class DBObject  : IdObject<DBObject>
{
	public override bool InitMembers(IDbConnection conn, IDbTransaction tran)
	{
		return true;
	}

	public override bool Read(IDataReader r)
	{
		return ReadAllMembers(r);
	}

}
