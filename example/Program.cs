using System;
using System.Data;
using System.Data.SqlClient;
using SolvoRio.StdLib.DBBaseHelper;

// Adds the items given on the command line to table items and lists the table:
// dotnet run --project example -- <server> <database> <user> <password> <item> [<item> ...]
class Program
{
	static int Main(string[] args)
	{
		RADBBase db = new RADBBase(args[0], args[1], args[2], args[3]);
		DataSet ds = new DataSet();
		SqlDataAdapter ad = new SqlDataAdapter();
		int nCount = 0;

		if(!db.OpenSqlConnection())
			return Fail(db);
		// The table is made when its rows cannot be counted
		if(!db.ExecuteScalarNumRec("SELECT COUNT(*) FROM items", ref nCount)
			&& !db.ExecuteNonQuery("CREATE TABLE items (id INT PRIMARY KEY, name NVARCHAR(100))"))
			return Fail(db);
		if(!db.OpenTable("items", "SELECT id, name FROM items", ref ds, ref ad))
			return Fail(db);

		new SqlCommandBuilder(ad);
		for(int i = 4; i < args.Length; i++)
			ds.Tables["items"].Rows.Add(nCount + i - 3, args[i]);
		if(!db.UpdateTable("items", ref ad, ref ds)
			|| !db.OpenTable("items", "SELECT id, name FROM items ORDER BY id", ref ds)
			|| !db.ExecuteScalarNumRec("SELECT COUNT(*) FROM items", ref nCount))
			return Fail(db);

		foreach(DataRow row in ds.Tables["items"].Rows)
			Console.WriteLine(row["id"] + " " + row["name"]);
		Console.WriteLine("count: " + nCount);
		db.CloseConnection();
		return 0;
	}

	static int Fail(RADBBase db)
	{
		Console.WriteLine(db.GetErrorMsg);
		return 1;
	}
}
