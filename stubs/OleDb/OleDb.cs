// Stand-in for System.Data.OleDb, whose providers work on Windows only: just the members that
// CL_DbConnect calls, handing the work on to SQLite. Data Source names the SQLite database file;
// other keywords such as Provider are dropped. Parameters bind by name, as SQLite does.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb
{
	public enum OleDbType { Integer = 3, VarWChar = 202 }

	public class OleDbException : DbException
	{
		internal OleDbException(string message) : base(message) { }
	}

	public class OleDbConnection : SqliteConnection
	{
		public OleDbConnection(string connectionString) : base(connectionString == "" ? "" : new SqliteConnectionStringBuilder {
			DataSource = (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"] }.ToString()) { }

		public override void Open()
		{
			if (ConnectionString == "")
				throw new InvalidOperationException("The ConnectionString property has not been initialized.");
			try { base.Open(); }
			catch (SqliteException e) { throw new OleDbException(e.Message); }
		}
	}

	public class OleDbCommand : SqliteCommand
	{
		public OleDbCommand(string commandText, OleDbConnection connection) : base(commandText, connection) { }

		public new OleDbDataReader ExecuteReader() => new OleDbDataReader(base.ExecuteReader());
	}

	public class OleDbDataReader
	{
		private readonly SqliteDataReader reader;
		internal OleDbDataReader(SqliteDataReader reader) { this.reader = reader; }

		public bool Read() => reader.Read();
		public void Close() => reader.Close();
		public object this[int ordinal] => reader[ordinal];
		public object this[string name] => reader[name];
	}

	public class OleDbDataAdapter : DbDataAdapter
	{
		public OleDbDataAdapter(string selectCommandText, OleDbConnection connection)
		{
			SelectCommand = new OleDbCommand(selectCommandText, connection);
		}
	}

	public static class OleDbParameterCollection
	{
		public static SqliteParameter Add(this SqliteParameterCollection parameters, string name, object value) => parameters.AddWithValue(name, value);

		public static SqliteParameter Add(this SqliteParameterCollection parameters, string name, OleDbType type, int size) =>
			parameters.Add(name, type == OleDbType.Integer ? SqliteType.Integer : SqliteType.Text, size);
	}
}
