using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using SolvoRio.StdLib.DBBaseHelper;
using Xunit;

// Tests of RADBBase, against the SQL Server stand-in started in this process.
public class RADBBaseTests
{
	static readonly string Server = "127.0.0.1," + Stubs.SqlServer.Start(0, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), "sa", "secret");

	static RADBBase Open(string database)
	{
		RADBBase db = new RADBBase(Server, database, "sa", "secret");
		// Passing GetErrorMsg as the assertion message shows RADBBase's reason when the connection
		// fails.
		Assert.True(db.OpenSqlConnection(), db.GetErrorMsg);
		return db;
	}

	// Table items with three rows put in through parameters on the class's connection
	static RADBBase Items(RADBBase db)
	{
		Assert.True(db.ExecuteNonQuery("CREATE TABLE items (id INT PRIMARY KEY, name NVARCHAR(50), qty INT, price FLOAT, made DATETIME)"), db.GetErrorMsg);
		// Rows get ids 1 to 3, names with a space on each side, qty 10, 20, 30, price 1.5, 3.0,
		// 4.5, and made set to 1 to 3 January at 8:30; later sums (qty 60, price 9.0) depend on
		// these values.
		for(int i = 1; i <= 3; i++)
			Add(db, i, " item" + i + " ", i * 10, i * 1.5, new DateTime(2026, 1, i, 8, 30, 0));
		return db;
	}

	static void Add(RADBBase db, params object[] values)
	{
		// Parameters are named @p0 to @p4 in the order of values, so the five values fill id,
		// name, qty, price and made.
		SqlCommand cmd = new SqlCommand("INSERT INTO items VALUES (@p0, @p1, @p2, @p3, @p4)", db.GetConnection);
		for(int i = 0; i < values.Length; i++)
			cmd.Parameters.AddWithValue("@p" + i, values[i]);
		cmd.ExecuteNonQuery();
	}

	[Fact]
	public void ConnectAndDisconnect()
	{
		RADBBase db = new RADBBase { SqlServerName = Server, SqlDatabaseName = "connect", SqlUserName = "sa", SqlUserPass = "secret" };
		Assert.True(db.OpenSqlConnection());
		Assert.Equal(ConnectionState.Open, db.GetConnection.State);
		Assert.True(db.CloseConnection());
		Assert.True(db.OpenSqlConnection());
		SqlConnection con = db.GetConnection;
		// Dispose closes the connection that the class opened itself.
		db.Dispose();
		Assert.Equal(ConnectionState.Closed, con.State);

		RADBBase wrong = new RADBBase(Server, "connect", "sa", "wrong");
		Assert.False(wrong.OpenSqlConnection());
		Assert.StartsWith("10001 - Login failed for user 'sa'.", wrong.GetErrorMsg);
	}

	[Fact]
	public void CallersConnection()
	{
		SqlConnection con = new SqlConnection("Data Source=" + Server + ";Initial Catalog=caller;User ID=sa;Password=secret");
		con.Open();
		// A connection set from outside is used as it is and is not reopened.
		RADBBase db = new RADBBase(Server, "caller", "sa", "secret") { SetConnection = con };
		Assert.Same(con, db.GetConnection);
		int nCount = 0;
		Items(db);
		Assert.True(db.ExecuteScalarNumRec("SELECT COUNT(*) FROM items", ref nCount));
		Assert.Equal(3, nCount);
		// CloseConnection refuses a connection it did not open: it fails with code 1029 and leaves
		// that connection open.
		Assert.False(db.CloseConnection());
		Assert.StartsWith("1029 - ", db.GetErrorMsg);
		Assert.Equal(ConnectionState.Open, con.State);

		Assert.True(db.OpenSqlConnection());
		Assert.True(db.CloseConnection());
		// Even after RADBBase has opened and closed a connection of its own, disposing it leaves a
		// caller's connection open again.
		db.SetConnection = con;
		db.Dispose();
		Assert.Equal(ConnectionState.Open, con.State);
	}

	[Fact]
	public void LoadTable()
	{
		RADBBase db = Items(Open("load"));
		DataSet ds = new DataSet();
		SqlDataAdapter ad = new SqlDataAdapter();
		Assert.True(db.OpenTable("items", "SELECT * FROM items", ref ds));
		Assert.Equal(3, ds.Tables["items"].Rows.Count);
		Assert.Equal("id", Assert.Single(ds.Tables["items"].PrimaryKey).ColumnName);
		// The adapter overload refills the same table. A count of 2 shows that the three rows
		// loaded earlier are not kept, and the primary key is still set.
		Assert.True(db.OpenTable("items", "SELECT * FROM items WHERE id > (SELECT MIN(id) FROM items)", ref ds, ref ad));
		Assert.Equal(2, ds.Tables["items"].Rows.Count);
		Assert.Single(ds.Tables["items"].PrimaryKey);

		// The same rows load into another table, but PrimaryKey stays empty.
		Assert.True(db.OpenTableWithMissKey("plain", "SELECT * FROM items", ref ds));
		Assert.Equal(3, ds.Tables["plain"].Rows.Count);
		Assert.Empty(ds.Tables["plain"].PrimaryKey);

		// A failing query returns false with code 1026, and the SQL text comes at the end of the
		// message.
		Assert.False(db.OpenTable("bad", "SELECT * FROM nowhere", ref ds));
		Assert.StartsWith("1026 - ", db.GetErrorMsg);
		Assert.EndsWith("SELECT * FROM nowhere", db.GetErrorMsg);
	}

	[Fact]
	public void AppendTable()
	{
		RADBBase db = Items(Open("append"));
		DataSet ds = new DataSet();
		SqlDataAdapter ad = new SqlDataAdapter();
		Assert.True(db.OpenTable("items", "SELECT * FROM items", ref ds));
		Assert.True(db.ExecuteNonQuery("DELETE FROM items WHERE id = (SELECT MIN(id) FROM items)"));
		Assert.True(db.ExecuteNonQuery("UPDATE items SET qty = qty * 2"));
		Add(db, 4, "item4", 40, 6.0, DateTime.Today);
		// Between the two loads, id 1 was deleted, qty doubled and id 4 added. Appending keeps row
		// 1 with its old qty 10, overwrites rows 2 and 3 by key with 40 and 60, and adds row 4.
		Assert.True(db.OpenTableAppend("items", "SELECT * FROM items", ref ds));
		DataTable t = ds.Tables["items"];
		Assert.Equal(new[] { 10, 40, 60, 40 }, new[] { 1, 2, 3, 4 }.Select(id => (int)t.Rows.Find(id)["qty"]));

		Assert.True(db.ExecuteNonQuery("UPDATE items SET qty = qty * 2"));
		// A second doubling, loaded through the adapter overload, gives 80, 120 and 80 for rows 2
		// to 4, while row 1 stays at 10.
		Assert.True(db.OpenTableAppend("items", "SELECT * FROM items", ref ds, ref ad));
		Assert.Equal(new[] { 10, 80, 120, 80 }, new[] { 1, 2, 3, 4 }.Select(id => (int)t.Rows.Find(id)["qty"]));
	}

	[Fact]
	public void SaveChanges()
	{
		RADBBase db = Items(Open("save"));
		DataSet ds = new DataSet();
		SqlDataAdapter ad = new SqlDataAdapter();
		Assert.True(db.OpenTable("items", "SELECT * FROM items", ref ds, ref ad));
		// The command builder gives the adapter the insert, update and delete commands that
		// UpdateTable relies on.
		new SqlCommandBuilder(ad);
		DataTable t = ds.Tables["items"];
		t.Rows.Find(1)["name"] = "changed";
		t.Rows.Find(2).Delete();
		t.Rows.Add(4, "added", 40, 6.0, DateTime.Today);
		Assert.True(db.UpdateTable("items", ref ad, ref ds));
		DataSet fresh = new DataSet();
		Assert.True(db.OpenTable("items", "SELECT * FROM items ORDER BY id", ref fresh));
		// Row 1 is renamed, row 2 deleted and row 4 added. Row 3 keeps the spaces from Items, so
		// names are stored untrimmed.
		Assert.Equal(new[] { "changed", " item3 ", "added" }, fresh.Tables["items"].Rows.Cast<DataRow>().Select(r => (string)r["name"]));

		Add(db, 5, "taken", 50, 7.5, DateTime.Today);
		t.Rows.Add(5, "again", 50, 7.5, DateTime.Today);
		// Id 5 already exists in the database, so adding it again in the DataSet makes the update
		// fail with code 1010 followed by the table name.
		Assert.False(db.UpdateTable("items", ref ad, ref ds));
		Assert.StartsWith("1010 - items ", db.GetErrorMsg);
	}

	[Fact]
	public void RunStatements()
	{
		RADBBase db = Items(Open("statements"));
		int nCount = 0;
		Assert.True(db.ExecuteNonQuery("UPDATE items SET qty = qty * 2"));
		Assert.True(db.ExecuteNonQueryNumRec("UPDATE items SET qty = qty + 1", ref nCount));
		Assert.Equal(3, nCount);
		Assert.True(db.ExecuteScalarNumRec("SELECT SUM(qty) FROM items", ref nCount));
		// qty goes from 10, 20, 30 to 20, 40, 60 and then to 21, 41, 61. The second update reports
		// 3 rows, and the sum of 123 confirms that both updates ran.
		Assert.Equal(123, nCount);
		Assert.False(db.ExecuteNonQuery("DELETE FROM nowhere"));
		Assert.StartsWith("1004 - ", db.GetErrorMsg);
	}

	[Fact]
	public void ReadOneValue()
	{
		RADBBase db = Items(Open("scalar"));
		int nCount = 0;
		double dSum = -1;
		Assert.True(db.ExecuteScalarNumRec("SELECT COUNT(*) FROM items", ref nCount));
		Assert.Equal(3, nCount);
		Assert.True(db.ExecuteScalar("SELECT SUM(price) FROM items", ref dSum));
		// The price sum is 1.5 + 3.0 + 4.5 = 9.0, and the integer qty sum of 60 is read into the
		// double as 60.0.
		Assert.Equal(9.0, dSum);
		Assert.True(db.ExecuteScalar("SELECT SUM(qty) FROM items", ref dSum));
		Assert.Equal(60.0, dSum);
		Assert.True(db.ExecuteScalar("SELECT SUM(price) FROM items WHERE name IS NULL", ref dSum));
		// SUM over no rows is NULL, which sets dSum to 0 rather than leaving it at 60.
		Assert.Equal(0, dSum);
	}

	[Fact]
	public void CheckRecords()
	{
		RADBBase db = Items(Open("checks"));
		bool bExist = false;
		// ChkPrimary is true when the count is 0 and false when rows exist. RecordExist below sets
		// its flag the other way round, true when rows are found.
		Assert.True(db.ChkPrimary("SELECT COUNT(*) FROM items WHERE name IS NULL"));
		Assert.False(db.ChkPrimary("SELECT COUNT(*) FROM items"));
		Assert.True(db.RecordExist("SELECT id FROM items", ref bExist));
		Assert.True(bExist);
		Assert.True(db.RecordExist("SELECT id FROM items WHERE name IS NULL", ref bExist));
		Assert.False(bExist);
	}

	[Fact]
	public void Transactions()
	{
		RADBBase db = Items(Open("trans"));
		int nCount = 0;
		// Rolling back without a started transaction fails with code 1026.
		Assert.False(db.RollbackTrans());
		Assert.StartsWith("1026 - ", db.GetErrorMsg);

		Assert.True(db.BeginTrans());
		Assert.NotNull(db.GetTransaction);
		Assert.True(db.ExecuteNonQuery("DELETE FROM items"));
		Assert.True(db.ExecuteScalarNumRec("SELECT COUNT(*) FROM items", ref nCount));
		Assert.Equal(0, nCount);
		Assert.True(db.RollbackTrans());
		// The delete is visible inside the transaction on the same connection, and the rollback
		// brings back all three rows.
		Assert.True(db.ExecuteScalarNumRec("SELECT COUNT(*) FROM items", ref nCount));
		Assert.Equal(3, nCount);

		Assert.True(db.BeginTrans());
		Assert.True(db.ExecuteNonQuery("UPDATE items SET qty = qty * 2"));
		Assert.True(db.CommitTrans());
		Assert.True(db.ExecuteScalarNumRec("SELECT SUM(qty) FROM items", ref nCount));
		// Commit keeps the doubled qty, 20 + 40 + 60 = 120.
		Assert.Equal(120, nCount);
	}

	[Fact]
	public void SwitchDatabase()
	{
		RADBBase db = Open("first");
		int nCount = 0;
		db.ChangeDatabaseName("second");
		Items(db);
		Assert.True(db.ExecuteScalarNumRec("SELECT COUNT(*) FROM items", ref nCount));
		Assert.Equal(3, nCount);
		db.ChangeDatabaseName("first");
		Assert.False(db.ExecuteScalarNumRec("SELECT COUNT(*) FROM items", ref nCount));
	}

	[Fact]
	public void StateAndVersion()
	{
		RADBBase db = Open("version");
		Version v = new Version(new Microsoft.Data.Sqlite.SqliteConnection().ServerVersion);
		Assert.Equal("Open", db.GetSqlStatet());
		Assert.Equal($"{v.Major:00}.{v.Minor:00}.{v.Build:0000}", db.GetSqlServerVersion());
	}

	[Fact]
	public void ReadTypedFields()
	{
		RADBBase db = Items(Open("reader"));
		// Row 4 has NULL in every column but id, and the descending order reads it first.
		Add(db, 4, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value);
		SqlDataReader dr = new SqlCommand("SELECT * FROM items ORDER BY id DESC", db.GetConnection).ExecuteReader();
		Assert.True(dr.Read());
		// NULL fields give "", 0, 0 and a default DateTime instead of failing.
		Assert.Equal("", db.GetReaderString(ref dr, "name"));
		Assert.Equal(0, db.GetReaderInt(ref dr, "qty"));
		Assert.Equal(0, db.GetReaderDouble(ref dr, "price"));
		Assert.Equal(new DateTime(), db.GetReaderDateTime(ref dr, "made"));
		Assert.True(dr.Read());
		// The stored name is " item3 " but it is read back as "item3", so GetReaderString trims.
		Assert.Equal("item3", db.GetReaderString(ref dr, "name"));
		Assert.Equal(30, db.GetReaderInt(ref dr, "qty"));
		Assert.Equal(4.5, db.GetReaderDouble(ref dr, "price"));
		Assert.Equal(new DateTime(2026, 1, 3, 8, 30, 0), db.GetReaderDateTime(ref dr, "made"));
		// An unknown column gives 0 and an error message that starts with the method's name.
		Assert.Equal(0, db.GetReaderInt(ref dr, "nowhere"));
		Assert.StartsWith("GetReaderInt :", db.GetErrorMsg);
		dr.Close();
	}
}
