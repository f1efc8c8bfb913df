// Stand-in for Microsoft SQL Server, which cannot be installed here; it is not the server.
// It speaks the part of TDS 7.4 that System.Data.SqlClient sends for RADBBase's calls and runs every
// statement on SQLite, one file per database name in the data folder.
// Start: dotnet run --project stubs/SqlServer -- <port> <data folder> <user> <password>
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Stubs
{
	public class SqlServer
	{
		static readonly DateTime Base = new DateTime(1900, 1, 1);
		readonly string sDir, sUser, sPass;
		string sLoginDb, sDb;
		SqliteConnection db;
		bool lInTran;
		long nTran;

		SqlServer(string dir, string user, string pass) { sDir = dir; sUser = user; sPass = pass; }

		/// <summary>Listens on 127.0.0.1 at port (0 picks a free one) and returns the port.</summary>
		public static int Start(int port, string dir, string user, string pass)
		{
			Directory.CreateDirectory(dir);
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			new Thread(() =>
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					new Thread(() => new SqlServer(dir, user, pass).Serve(client)) { IsBackground = true }.Start();
				}
			}) { IsBackground = true }.Start();
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		static void Main(string[] args)
		{
			Console.WriteLine("SQL Server stand-in on 127.0.0.1," + Start(int.Parse(args[0]), args[1], args[2], args[3]));
			Thread.Sleep(Timeout.Infinite);
		}

		void Serve(TcpClient client)
		{
			using (client)
			try
			{
				NetworkStream s = client.GetStream();
				for (bool lOpen = true; lOpen; )
				{
					byte[] hdr = new byte[8];
					MemoryStream msg = new MemoryStream();
					do
					{
						s.ReadExactly(hdr);
						byte[] part = new byte[(hdr[2] << 8 | hdr[3]) - 8];
						s.ReadExactly(part);
						if (msg.Length == 0 && (hdr[1] & 0x08) != 0)
							Reset();
						msg.Write(part);
					} while ((hdr[1] & 0x01) == 0);
					MemoryStream reply = new MemoryStream();
					try
					{
						lOpen = Handle(hdr[0], msg.ToArray(), new BinaryWriter(reply));
					}
					catch (Exception err)
					{
						reply = new MemoryStream();
						// Every failure goes back as error 50000 with SQLite's message, where SQL
						// Server would send its own error number and text.
						Error(new BinaryWriter(reply), 50000, err.Message);
					}
					Send(s, reply.ToArray());
				}
			}
			catch (Exception) { }
			finally
			{
				db?.Dispose(); // which also ends its transaction
			}
		}

		static void Send(Stream s, byte[] data)
		{
			for (int i = 0; ; i += 4088)
			{
				int n = Math.Min(4088, data.Length - i);
				bool lLast = i + n >= data.Length;
				s.Write(new byte[] { 4, (byte)(lLast ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0 });
				s.Write(data, i, n);
				if (lLast)
					return;
			}
		}

		bool Handle(byte type, byte[] d, BinaryWriter w)
		{
			int h = type == 1 || type == 3 || type == 14 ? BitConverter.ToInt32(d, 0) : 0; // ALL_HEADERS
			switch (type)
			{
				case 18: // PRELOGIN: version, encryption not supported
					w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 7, 208, 0, 0, 2 });
					return true;
				case 16:
					return Login(d, w);
				case 1:
					Batch(Encoding.Unicode.GetString(d, h, d.Length - h), w);
					return true;
				case 3:
					Rpc(d, h + 6, w);
					return true;
				case 14: // transaction manager: 5 begin, 7 commit, 8 rollback
					int req = BitConverter.ToUInt16(d, h);
					Exec(req == 5 ? "BEGIN" : req == 7 ? "COMMIT" : "ROLLBACK");
					lInTran = req == 5;
					byte[] desc = new byte[9];
					desc[0] = 8;
					BitConverter.GetBytes(lInTran ? ++nTran : nTran).CopyTo(desc, 1);
					if (lInTran)
						Env(w, 8, desc, new byte[1]);
					else
						Env(w, (byte)(req == 7 ? 9 : 10), new byte[1], desc);
					Done(w, 0, 0, 0);
					return true;
				default: // attention
					Done(w, 0x20, 0, 0);
					return true;
			}
		}

		bool Login(byte[] d, BinaryWriter w)
		{
			string Field(int at) => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, at), BitConverter.ToUInt16(d, at + 2) * 2);
			byte[] pass = Encoding.Unicode.GetBytes(Field(44));
			for (int i = 0; i < pass.Length; i++)
			{
				int x = pass[i] ^ 0xA5;
				pass[i] = (byte)((x << 4) | (x >> 4));
			}
			if (Field(40) != sUser || Encoding.Unicode.GetString(pass) != sPass)
			{
				Error(w, 18456, "Login failed for user '" + Field(40) + "'.", 14);
				return false;
			}
			sLoginDb = Field(68) == "" ? "master" : Field(68);
			Open(sLoginDb);
			Env(w, 1, BVar(sDb), new byte[1]);
			Env(w, 7, new byte[] { 5, 9, 4, 208, 0, 52 }, new byte[1]);
			// The version in the login reply is the SQLite library's version, not a SQL Server
			// version, and the program name sent is SQLite.
			Version v = new Version(db.ServerVersion);
			Token(w, 0xAD, b =>
			{
				b.Write(new byte[] { 1, 0x74, 0, 0, 4 });
				b.Write(BVar("SQLite"));
				b.Write(new byte[] { (byte)v.Major, (byte)v.Minor, (byte)(v.Build >> 8), (byte)v.Build });
			});
			Done(w, 0, 0, 0);
			return true;
		}

		void Reset()
		{
			if (lInTran)
				Exec("ROLLBACK");
			lInTran = false;
			if (sDb != sLoginDb)
				Open(sLoginDb);
		}

		void Open(string name)
		{
			db?.Dispose(); // which also ends its transaction
			lInTran = false;
			// SQL Server refuses a login or USE that names a database that does not exist. This
			// stub instead opens a SQLite file of that name, which creates an empty database.
			db = new SqliteConnection("Pooling=False;Data Source=" + Path.Combine(sDir, name + ".db"));
			db.Open();
			sDb = name;
		}

		void Exec(string sql)
		{
			using SqliteCommand cmd = new SqliteCommand(sql, db);
			cmd.ExecuteNonQuery();
		}

		void Batch(string sql, BinaryWriter w)
		{
			Match use = Regex.Match(sql, @"^\s*use\s+\[?([^\]]*?)\]?\s*;?\s*$", RegexOptions.IgnoreCase);
			if (use.Success)
			{
				string old = sDb;
				Open(use.Groups[1].Value);
				Env(w, 1, BVar(sDb), BVar(old));
				Done(w, 0, 0, 0);
				return;
			}
			bool lBrowse = Regex.IsMatch(sql, @"NO_BROWSETABLE\s+ON", RegexOptions.IgnoreCase);
			// The batch runs as SQLite SQL, not T-SQL. SET FMTONLY and NO_BROWSETABLE are removed
			// rather than applied, so even with FMTONLY ON the statement still runs and returns
			// rows.
			Run(Regex.Replace(sql, @"SET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)\s*;?", "", RegexOptions.IgnoreCase), new List<SqliteParameter>(), lBrowse, w);
		}

		/// <summary>sp_executesql: the statement, its declarations, then the named values.</summary>
		void Rpc(byte[] d, int p, BinaryWriter w)
		{
			List<SqliteParameter> values = new List<SqliteParameter>();
			string sql = null;
			for (; p < d.Length; )
			{
				string name = Encoding.Unicode.GetString(d, p + 1, d[p] * 2);
				p += d[p] * 2 + 2;
				byte type = d[p++];
				object value;
				int n;
				if (type == 0xE7) // NVARCHAR: max length, collation, u16 byte length
				{
					n = BitConverter.ToUInt16(d, p + 7);
					p += 9;
					value = n == 0xFFFF ? null : Encoding.Unicode.GetString(d, p, n);
					n = n == 0xFFFF ? 0 : n;
				}
				else // INTN, FLTN, DATETIMN: max length, then length and value
				{
					n = d[p + 1];
					p += 2;
					if (n == 0)
						value = null;
					else if (type == 0x26)
						value = n == 8 ? BitConverter.ToInt64(d, p) : BitConverter.ToInt32(d, p);
					else if (type == 0x6D)
						value = n == 8 ? BitConverter.ToDouble(d, p) : BitConverter.ToSingle(d, p);
					else if (type == 0x6F)
						value = Base.AddDays(BitConverter.ToInt32(d, p)).AddTicks(BitConverter.ToUInt32(d, p + 4) * 100000L / 3);
					else
						throw new NotSupportedException("parameter type " + type);
				}
				p += n;
				if (sql == null)
					sql = (string)value;
				else if (name != "")
					values.Add(new SqliteParameter(name, value ?? DBNull.Value));
			}
			Run(sql, values, false, w);
		}

		/// <summary>Runs the SQL on SQLite and writes each result set, then the rows affected.</summary>
		void Run(string sql, List<SqliteParameter> values, bool lBrowse, BinaryWriter w)
		{
			if (sql.Trim() == "")
			{
				Done(w, 0, 0, 0);
				return;
			}
			using SqliteCommand cmd = new SqliteCommand(sql, db);
			cmd.Parameters.AddRange(values);
			using SqliteDataReader r = cmd.ExecuteReader();
			do
			{
				if (r.FieldCount == 0)
					continue;
				DataTable schema = r.GetSchemaTable();
				char[] kind = new char[r.FieldCount];
				bool[] nullable = new bool[r.FieldCount];
				w.Write((byte)0x81);
				w.Write((ushort)r.FieldCount);
				for (int i = 0; i < r.FieldCount; i++)
				{
					string t = r.GetDataTypeName(i).ToUpperInvariant();
					// Every column is sent as int, float, datetime or nvarchar(max), chosen from
					// SQLite's declared type name, and integers are cut to 4 bytes. SQL Server
					// types such as bigint or bit therefore do not come back as themselves.
					kind[i] = t.Contains("INT") ? 'i' : Regex.IsMatch(t, "REAL|FLOA|DOUB|DEC|NUM|MONEY") ? 'f' : Regex.IsMatch(t, "DATE|TIME") ? 'd' : 's';
					nullable[i] = !(schema.Rows[i]["IsKey"] is true) && !(schema.Rows[i]["AllowDBNull"] is false);
					w.Write(0);
					w.Write((ushort)(nullable[i] ? 5 : 4));
					w.Write(kind[i] == 's' ? new byte[] { 0xE7, 0xFF, 0xFF, 9, 4, 208, 0, 52 }
						: nullable[i] ? new byte[] { kind[i] == 'i' ? (byte)0x26 : kind[i] == 'f' ? (byte)0x6D : (byte)0x6F, (byte)(kind[i] == 'i' ? 4 : 8) }
						: new byte[] { kind[i] == 'i' ? (byte)0x38 : kind[i] == 'f' ? (byte)0x3E : (byte)0x3D });
					w.Write(BVar(r.GetName(i)));
				}
				if (lBrowse)
					BrowseInfo(r, schema, w);
				long nRows = 0;
				for (; r.Read(); nRows++)
				{
					w.Write((byte)0xD1);
					for (int i = 0; i < r.FieldCount; i++)
						Value(w, kind[i], nullable[i], r, i);
				}
				Done(w, 0x11, 0xC1, nRows);
			} while (r.NextResult());
			Done(w, r.RecordsAffected < 0 ? 0 : 0x10, 0, Math.Max(r.RecordsAffected, 0));
		}

		/// <summary>TABNAME and COLINFO, from which the client learns base tables and key columns.</summary>
		static void BrowseInfo(SqliteDataReader r, DataTable schema, BinaryWriter w)
		{
			List<string> tables = new List<string>();
			foreach (DataRow row in schema.Rows)
				if (row["BaseTableName"] is string t && t != "" && !tables.Contains(t))
					tables.Add(t);
			Token(w, 0xA4, b => tables.ForEach(t => { b.Write((byte)1); b.Write((ushort)t.Length); b.Write(Encoding.Unicode.GetBytes(t)); }));
			Token(w, 0xA5, b =>
			{
				for (int i = 0; i < r.FieldCount; i++)
				{
					DataRow row = schema.Rows[i];
					int table = tables.IndexOf(row["BaseTableName"] as string) + 1;
					string col = row["BaseColumnName"] as string;
					bool lRenamed = table > 0 && col != r.GetName(i);
					b.Write(new byte[] { (byte)(i + 1), (byte)table, (byte)((table == 0 ? 0x04 : 0) | (row["IsKey"] is true ? 0x08 : 0) | (lRenamed ? 0x20 : 0)) });
					if (lRenamed)
						b.Write(BVar(col));
				}
			});
		}

		static void Value(BinaryWriter w, char kind, bool nullable, SqliteDataReader r, int i)
		{
			bool lNull = r.IsDBNull(i);
			if (kind == 's')
			{
				byte[] text = lNull ? new byte[0] : Encoding.Unicode.GetBytes(r.GetString(i));
				w.Write(lNull ? ulong.MaxValue : (ulong)text.Length);
				if (text.Length > 0)
				{
					w.Write(text.Length);
					w.Write(text);
				}
				if (!lNull)
					w.Write(0);
				return;
			}
			if (nullable)
				w.Write((byte)(lNull ? 0 : kind == 'i' ? 4 : 8));
			if (lNull)
				return;
			if (kind == 'i')
				w.Write((int)r.GetInt64(i));
			else if (kind == 'f')
				w.Write(r.GetDouble(i));
			else
			{
				DateTime dt = r.GetDateTime(i);
				w.Write((dt.Date - Base).Days);
				w.Write((uint)(dt.TimeOfDay.Ticks * 3 / 100000));
			}
		}

		static byte[] BVar(string s)
		{
			byte[] b = new byte[1 + s.Length * 2];
			b[0] = (byte)s.Length;
			Encoding.Unicode.GetBytes(s).CopyTo(b, 1);
			return b;
		}

		static void Token(BinaryWriter w, byte type, Action<BinaryWriter> body)
		{
			MemoryStream ms = new MemoryStream();
			body(new BinaryWriter(ms));
			w.Write(type);
			w.Write((ushort)ms.Length);
			w.Write(ms.ToArray());
		}

		static void Env(BinaryWriter w, byte type, byte[] value, byte[] old) => Token(w, 0xE3, b => { b.Write(type); b.Write(value); b.Write(old); });

		static void Done(BinaryWriter w, int status, int cmd, long rows)
		{
			w.Write((byte)0xFD);
			w.Write((ushort)status);
			w.Write((ushort)cmd);
			w.Write(rows);
		}

		static void Error(BinaryWriter w, int number, string msg, byte cls = 16)
		{
			Token(w, 0xAA, b =>
			{
				b.Write(number);
				b.Write((byte)1);
				b.Write(cls);
				b.Write((ushort)msg.Length);
				b.Write(Encoding.Unicode.GetBytes(msg));
				b.Write(BVar("SqlServer stand-in"));
				b.Write((byte)0);
				b.Write(0);
			});
			Done(w, 2, 0, 0);
		}
	}
}
