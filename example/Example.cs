#:project ../src/CL_DbConnect.csproj
#:property PublishAot=false
// Uses both classes as a caller would. Start the SQL Server stand-in first (see the README), then
// run `dotnet run Example.cs` in this folder. Both stand-ins run the statements on SQLite.
using System.Data;
using CL_DbConnect;

// OleDbConnect puts the path before the Data Source of OleDb.ini; SqlConnect() reads DbConnectStr.ini.
foreach (dynamic db in new object[] { new OleDbConnect("./", "OleDb.ini"), new SqlConnect() }) {
	db.Connect();
	db.ExecComNonQuery("CREATE TABLE IF NOT EXISTS people(name nvarchar(20), age int)");
	db.ExecComNonQuery("INSERT INTO people VALUES(@1,@2)", new object[] { "Li Lei", 12 });
	db.ExecComNonQuery("INSERT INTO people VALUES(@1,@2)", new object[] { "Han Meimei", 11 });
	foreach (DataRow row in ((DataTable)db.GetDataSet("SELECT * FROM people")).Rows)
		Console.WriteLine(row["name"] + ", " + row["age"]);
	Console.WriteLine(db.GetType().Name + ": " + db.GetRedCount("SELECT * FROM people") + " rows");
	db.DisConnect();
}
