// Stand-in for SQL Server, which can't be had here: it speaks just enough TDS for
// System.Data.SqlClient (no TLS, no login check, sp_executesql only) and runs every statement on
// SQLite in one database file. Start: dotnet run --project stubs/SqlServer -- PORT DBFILE
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

/// <summary>
/// Accepts TCP clients on the loopback address, giving each its own thread and its own SQLite
/// connection to the one shared file, then reads TDS packets until a message is complete and
/// answers it. Reply picks the answer by packet type: prelogin, login, SQL batch or RPC. Value
/// decodes RPC parameters. Run turns SQLite result sets into column metadata, rows and done tokens.
/// Serve cuts each reply into packets.
/// </summary>
public static class SqlServer
{
	static readonly byte[] Collation = { 9, 4, 0xD0, 0, 0x34 };

	static void Main(string[] args)
	{
		Console.WriteLine("Listening on 127.0.0.1," + Start(int.Parse(args[0]), args[1]));
		Thread.Sleep(Timeout.Infinite);
	}

	/// <summary>Listens on 127.0.0.1 at port (0 takes a free one), a thread a client; returns the port.</summary>
	public static int Start(int port, string file)
	{
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		var listener = new TcpListener(IPAddress.Loopback, port);
		listener.Start();
		new Thread(() => {
			while (true) {
				var client = listener.AcceptTcpClient();
				new Thread(() => Serve(client.GetStream(), file)) { IsBackground = true }.Start();
			}
		}) { IsBackground = true }.Start();
		return ((IPEndPoint)listener.LocalEndpoint).Port;
	}

	static void Serve(NetworkStream net, string file)
	{
		using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file }.ToString());
		db.Open();
		var head = new byte[8];
		try {
			while (true) {
				// A message may span several packets; the last has status bit 0x01.
				var message = new MemoryStream();
				do {
					net.ReadExactly(head);
					var body = new byte[(head[2] << 8 | head[3]) - 8];
					net.ReadExactly(body);
					message.Write(body);
				} while ((head[1] & 1) == 0);
				message.Position = 0;
				var reply = Reply(head[0], new BinaryReader(message), db);
				for (int at = 0, id = 1; at < reply.Length; id++) {
					int n = Math.Min(4088, reply.Length - at);
					at += n;
					net.Write([4, (byte)(at == reply.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0]);
					net.Write(reply, at - n, n);
				}
			}
		}
		catch (IOException) { }
	}

	static byte[] Reply(int type, BinaryReader r, SqliteConnection db)
	{
		var w = new BinaryWriter(new MemoryStream());
		if (type == 0x12) // PRELOGIN: VERSION, ENCRYPTION not supported
			w.Write([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2]);
		else if (type == 0x10) { // LOGIN7
			Token(w, 0xE3, t => { t.Write([7, 5]); t.Write(Collation); t.Write((byte)0); });
			Token(w, 0xAD, t => { t.Write([1, 0x74, 0, 0, 4]); BVarChar(t, "SQLite"); t.Write(0); });
			Done(w, 0, 0);
		}
		else
			try {
				r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
				using var cmd = new SqliteCommand(null, db);
				if (type == 1)
					cmd.CommandText = Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position)));
				else {
					r.ReadBytes(6); // 0xFFFF, proc id of sp_executesql, options
					// The statement, the declarations, then the values @1, @2 …
					for (int i = 0; r.BaseStream.Position < r.BaseStream.Length; i++) {
						string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
						r.ReadByte();
						object value = Value(r);
						if (i == 0) cmd.CommandText = (string)value;
						else if (i > 1) cmd.Parameters.AddWithValue(name, value);
					}
				}
				Run(w, cmd);
			}
			catch (Exception e) {
				// Every failure goes back as error number 50000, severity 16, with the exception's
				// text, where SQL Server would send the error's own number and class.
				Token(w, 0xAA, t => {
					t.Write(50000);
					t.Write([1, 16]);
					t.Write((short)e.Message.Length);
					t.Write(Encoding.Unicode.GetBytes(e.Message));
					t.Write([0, 0, 1, 0, 0, 0]);
				});
				Done(w, 2, 0);
			}
		return ((MemoryStream)w.BaseStream).ToArray();
	}

	static object Value(BinaryReader r)
	{
		int type = r.ReadByte();
		if (type is 0xE7 or 0xA7 or 0xA5) {
			bool plp = r.ReadUInt16() == 0xFFFF;
			if (type != 0xA5) r.ReadBytes(5);
			long length = plp ? r.ReadInt64() : r.ReadUInt16();
			if (length == (plp ? -1 : 0xFFFF)) return DBNull.Value;
			var b = new MemoryStream();
			if (!plp) b.Write(r.ReadBytes((int)length));
			else for (int n; (n = r.ReadInt32()) > 0; ) b.Write(r.ReadBytes(n));
			return type == 0xA5 ? b.ToArray() : (type == 0xE7 ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(b.ToArray());
		}
		r.ReadByte();
		int size = r.ReadByte();
		if (size == 0) return DBNull.Value;
		return type switch {
			0x26 => size == 8 ? r.ReadInt64() : size == 4 ? r.ReadInt32() : size == 2 ? r.ReadInt16() : r.ReadByte(),
			0x68 => r.ReadByte() != 0,
			0x6D => size == 8 ? r.ReadDouble() : r.ReadSingle(),
			0x6F => new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddMilliseconds(r.ReadInt32() * 10 / 3.0),
			_ => throw new NotSupportedException("TDS type " + type)
		};
	}

	static void Run(BinaryWriter w, SqliteCommand cmd)
	{
		using var reader = cmd.ExecuteReader();
		do {
			if (reader.FieldCount == 0) continue;
			var rows = new List<object[]>();
			while (reader.Read()) {
				var row = new object[reader.FieldCount];
				reader.GetValues(row);
				rows.Add(row);
			}
			// SQLite types each value, so a column's TDS type comes from its values: integers,
			// reals (integers and reals together too), blobs, else text.
			var types = new int[reader.FieldCount];
			w.Write((byte)0x81);
			w.Write((short)types.Length);
			for (int c = 0; c < types.Length; c++) {
				var seen = rows.Select(row => row[c]).Where(v => v is not DBNull)
					.Select(v => v is long ? 0x26 : v is double ? 0x6D : v is byte[] ? 0xA5 : 0xE7).Distinct().ToList();
				types[c] = seen.Count == 1 || seen.Count == 2 && seen.Max() == 0x6D ? seen.Max() : 0xE7;
				w.Write(0);
				// Every column is declared nullable whatever its table says, unlike SQL Server,
				// which reports each column's own nullability.
				w.Write((short)1); // nullable
				w.Write((byte)types[c]);
				if (types[c] < 0xA5) w.Write((byte)8);
				else w.Write((ushort)0xFFFF);
				if (types[c] == 0xE7) w.Write(Collation);
				BVarChar(w, reader.GetName(c));
			}
			foreach (var row in rows) {
				w.Write((byte)0xD1);
				for (int c = 0; c < row.Length; c++) {
					if (types[c] < 0xA5) {
						w.Write((byte)(row[c] is DBNull ? 0 : 8));
						if (row[c] is DBNull) continue;
						if (types[c] == 0x26) w.Write((long)row[c]);
						else w.Write(Convert.ToDouble(row[c]));
					}
					else if (row[c] is DBNull) w.Write(-1L);
					else {
						var b = types[c] == 0xA5 ? (byte[])row[c] : Encoding.Unicode.GetBytes(Convert.ToString(row[c], CultureInfo.InvariantCulture));
						w.Write((long)b.Length);
						if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
						w.Write(0);
					}
				}
			}
			Done(w, 1, 0);
		} while (reader.NextResult());
		Done(w, reader.RecordsAffected < 0 ? 0 : 0x10, reader.RecordsAffected);
	}

	static void Token(BinaryWriter w, byte type, Action<BinaryWriter> write)
	{
		var body = new MemoryStream();
		write(new BinaryWriter(body));
		w.Write(type);
		w.Write((ushort)body.Length);
		w.Write(body.ToArray());
	}

	static void BVarChar(BinaryWriter w, string s)
	{
		w.Write((byte)s.Length);
		w.Write(Encoding.Unicode.GetBytes(s));
	}

	static void Done(BinaryWriter w, int status, long count)
	{
		w.Write((byte)0xFD);
		w.Write((short)status);
		w.Write((short)0);
		w.Write(count);
	}
}
