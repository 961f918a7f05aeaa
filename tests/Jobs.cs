using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using CL_DbConnect;
using Xunit;

// One class, so that the tests writing DbConnectStr.ini in the current folder never run at once.
public class Jobs
{
	/// <summary>
	/// xUnit builds a new instance for each test, so each test gets its own folder and freshly
	/// seeded tables.
	/// </summary>
	readonly string dir = Directory.CreateTempSubdirectory().FullName + "/";
	readonly string oleDbStr, sqlStr;

	public Jobs()
	{
		oleDbStr = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + dir + "t.db";
		// Port 0 lets the listener pick a free port. Its threads are background threads, so they
		// end with the test run.
		sqlStr = "Data Source=127.0.0.1," + SqlServer.Start(0, dir + "s.db");
		foreach (dynamic db in new object[] { new OleDbConnect(oleDbStr), new SqlConnect(sqlStr) }) {
			db.Connect();
			db.ExecComNonQuery("CREATE TABLE t(id int, name nvarchar(9))");
			db.ExecComNonQuery("INSERT INTO t VALUES(1,'a'),(2,'b')");
			db.DisConnect();
		}
	}

	/// <summary>
	/// Activator picks the constructor that fits the arguments, so the same helper reaches the
	/// one-, two- and three-argument forms.
	/// </summary>
	static dynamic New(string kind, params object[] args) => Activator.CreateInstance(kind == "OleDb" ? typeof(OleDbConnect) : typeof(SqlConnect), args);

	dynamic Open(string kind)
	{
		var db = New(kind, kind == "OleDb" ? oleDbStr : sqlStr);
		db.Connect();
		return db;
	}

	[Theory, InlineData("OleDb"), InlineData("Sql")]
	public void ConnectAndDisConnect(string kind)
	{
		var db = Open(kind);
		db.DisConnect();
		// After DisConnect the connection is closed, so a query must fail instead of reopening it.
		Assert.ThrowsAny<InvalidOperationException>(() => db.GetRedCount("SELECT * FROM t"));
	}

	[Theory, InlineData("OleDb"), InlineData("Sql")]
	public void FromSettingsFile(string kind)
	{
		Directory.CreateDirectory(dir + "ini");
		// Data Source is the relative t.db, so this passes only if the folder argument is put
		// before it and resolves to the seeded file. The second line checks that only the first
		// line is read.
		File.WriteAllText(dir + "o.ini", "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=t.db\nignored");
		File.Copy(dir + "o.ini", dir + "ini/o.ini");
		File.WriteAllText(dir + "s.ini", sqlStr + "\nignored");
		// The parameterless constructors read DbConnectStr.ini from the current folder.
		File.WriteAllText("DbConnectStr.ini", kind == "OleDb" ? oleDbStr : sqlStr);
		dynamic[] forms = kind == "OleDb" ? [new OleDbConnect(dir, "o.ini"), new OleDbConnect(dir + "ini/", dir, "o.ini"), new OleDbConnect()]
			: [new SqlConnect("", dir + "s.ini"), new SqlConnect()];
		foreach (var db in forms) {
			db.Connect();
			Assert.Equal(2, db.GetRedCount("SELECT * FROM t"));
			db.DisConnect();
		}
		File.Delete("DbConnectStr.ini");
	}

	[Theory, InlineData("OleDb"), InlineData("Sql")]
	public void GetDataSet(string kind)
	{
		DataTable t = Open(kind).GetDataSet("SELECT * FROM t ORDER BY id");
		Assert.Equal(2, t.Rows.Count);
		Assert.Equal("b", t.Rows[1]["name"]);
	}

	[Theory, InlineData("OleDb"), InlineData("Sql")]
	public void GetRecSet(string kind)
	{
		var r = Open(kind).GetRecSet("SELECT name FROM t ORDER BY id");
		Assert.True(r.Read());
		Assert.Equal("a", (object)r["name"]);
		Assert.True(r.Read());
		Assert.Equal("b", (object)r[0]);
		Assert.False(r.Read());
		r.Close();
	}

	[Theory, InlineData("OleDb"), InlineData("Sql")]
	public void GetRedCount(string kind) => Assert.Equal(2, Open(kind).GetRedCount("SELECT * FROM t"));

	[Theory, InlineData("OleDb"), InlineData("Sql")]
	public void GetFieldValue(string kind) => Assert.Equal("b", (object)Open(kind).GetFieldValue("SELECT name FROM t ORDER BY id DESC"));

	[Theory, InlineData("OleDb"), InlineData("Sql")]
	public void ExecComNonQuery(string kind) => Assert.Equal(2, Open(kind).ExecComNonQuery("UPDATE t SET name='c'"));

	[Theory, InlineData("OleDb"), InlineData("Sql")]
	public void ExecComNonQueryWithValues(string kind)
	{
		var db = Open(kind);
		Assert.Equal(1, db.ExecComNonQuery("INSERT INTO t VALUES(@1,@2)", new object[] { 3, "c" }));
		Assert.Equal("c", (object)db.GetFieldValue("SELECT name FROM t WHERE id=3"));
	}

	[Theory, InlineData("OleDb"), InlineData("Sql")]
	public void ExecComNonQueryWithTypes(string kind)
	{
		var db = Open(kind);
		object types = kind == "OleDb" ? new[] { OleDbType.Integer, OleDbType.VarWChar } : new[] { SqlDbType.Int, SqlDbType.VarChar };
		// The test expects "cd" to be stored as "c", so the last array must limit the second value
		// to one character.
		Assert.Equal(1, db.ExecComNonQuery("INSERT INTO t VALUES(@1,@2)", new object[] { 3, "cd" }, (dynamic)types, new[] { 0, 1 }));
		Assert.Equal("c", (object)db.GetFieldValue("SELECT name FROM t WHERE id=3"));
	}

	[Theory, InlineData("OleDb", "空的或不正确的连接串输入！"), InlineData("Sql", "空的连接串输入！")]
	public void Errors(string kind, string emptyStringMessage)
	{
		// Each expected message begins with the class's full name and version on a line of its
		// own.
		string name = kind == "OleDb" ? "CL_DbConnect.OleDbConnect 1.4.4\n" : "CL_DbConnect.SqlConnect 1.4.3\n";
		void Fails(string message, Action act)
		{
			var e = Assert.ThrowsAny<Exception>(act);
			// Activator wraps constructor exceptions in TargetInvocationException, so the inner
			// exception's message is the one checked.
			Assert.StartsWith(name + message, (e.InnerException ?? e).Message);
		}
		File.WriteAllText(dir + "empty.ini", "");
		Fails("没有找到" + dir + "none.ini文件！", () => New(kind, dir, "none.ini"));
		Fails("空文件！", () => New(kind, dir, "empty.ini"));
		Fails("错误的连接串！", () => New(kind, "abc"));
		Fails(emptyStringMessage, () => New(kind, "").Connect());
		// Starting and stopping a listener yields a port nothing listens on, and Connect Timeout=2
		// keeps the failed attempt short.
		var closed = new TcpListener(IPAddress.Loopback, 0);
		closed.Start();
		string noServer = "Data Source=127.0.0.1," + ((IPEndPoint)closed.LocalEndpoint).Port + ";Connect Timeout=2";
		closed.Stop();
		// For OleDb the folder "no" does not exist, so the database file cannot be opened.
		Fails("数据库连接失败！", () => New(kind, kind == "OleDb" ? "Data Source=" + dir + "no/t.db" : noServer).Connect());
	}
}
