using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using SolvoRio.StdLib.DBBaseHelper;
using Xunit;

// One test a job of RADBBase, against the SQL Server stand-in started in this process.
public class RADBBaseTests
{
	static readonly string Server = "127.0.0.1," + Stubs.SqlServer.Start(0, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), "sa", "secret");

	static RADBBase Open(string database)
	{
		RADBBase db = new RADBBase(Server, database, "sa", "secret");
		Assert.True(db.OpenSqlConnection(), db.GetErrorMsg);
		return db;
	}

	[Fact]
	public void ConnectAndDisconnect()
	{
		RADBBase db = new RADBBase { SqlServerName = Server, SqlDatabaseName = "connect", SqlUserName = "sa", SqlUserPass = "secret" };
		Assert.True(db.OpenSqlConnection(), db.GetErrorMsg);
		Assert.Equal(ConnectionState.Open, db.GetConnection.State);
		Assert.True(db.CloseConnection());
		Assert.True(db.OpenSqlConnection(), db.GetErrorMsg);
		SqlConnection con = db.GetConnection;
		db.Dispose();
		Assert.Equal(ConnectionState.Closed, con.State);

		RADBBase wrong = new RADBBase(Server, "connect", "sa", "wrong");
		Assert.False(wrong.OpenSqlConnection());
		Assert.StartsWith("10001 - Login failed for user 'sa'.", wrong.GetErrorMsg);
	}
}
