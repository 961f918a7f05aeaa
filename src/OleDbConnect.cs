/*
 * Wraps one OleDbConnection and runs SQL text against it. The connection string is given directly
 * or read from the first line of a text file. Callers construct the object, call Connect before
 * running queries, and call DisConnect when done. Every query method creates its own command on
 * the shared connection field. Construction and Connect rethrow failures as a plain Exception
 * whose message starts with ClassName, while errors from executing SQL pass through unchanged.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.IO;

namespace CL_DbConnect
{
	public class OleDbConnect
	{
		private OleDbConnection OleDbConn;
		private string ClassName="CL_DbConnect.OleDbConnect 1.4.4";
		//---------------------------------公開的建構函數

		public OleDbConnect(string SqlStr){
			CntDB(SqlStr);
		}
		/// <summary>
		/// path is both the folder of the file and the prefix put in front of every Data Source
		/// value, so it must end with a separator. For example, path "C:\app\" and a first line
		/// "Data Source=db.mdb" give "Data Source=C:\app\db.mdb".
		/// </summary>
		public OleDbConnect(string path,string StrFile){
			string FILE_NAME=path +StrFile;
			string StrConn=this.FileRead(FILE_NAME);
			StrConn=StrConn.Replace("Data Source=","Data Source="+path);			
			CntDB(StrConn);
		}				
		/// <summary>
		/// Works like the two-argument constructor, except the file is read from SFpath while
		/// DFpath is the prefix put into every Data Source value.
		/// </summary>
		public OleDbConnect(string SFpath,string DFpath,string StrFile){
			string FILE_NAME=SFpath +StrFile;
			string StrConn=this.FileRead(FILE_NAME);
			StrConn=StrConn.Replace("Data Source=","Data Source="+DFpath);			
			CntDB(StrConn);
		}			

		//------------------------------------------
		public OleDbConnect(){
			//另外爲了兼容上面的類定義内容
			string FILE_NAME="DbConnectStr.ini";
			CntDB(FileRead(FILE_NAME));
		}

		/// <summary>
		/// Only the first line is used. A missing file or a file with no lines throws, but a blank
		/// first line comes back as an empty string.
		/// </summary>
		public string FileRead(string FILE_NAME){		///讀入文件
			string StrConn="";
			if(!System.IO.File.Exists(FILE_NAME)){
				throw new Exception(ClassName +"\n没有找到"+ FILE_NAME + "文件！");
			}
			StreamReader SR_file=new StreamReader(FILE_NAME);
			StrConn=SR_file.ReadLine();
			SR_file.Close();
			if(StrConn==null){
				throw new Exception(ClassName +"\n空文件！");
			}
			return StrConn;
		}

		//--------------------------------------自定义方法

		///数据库联接
		private void CntDB(string SqlStr)
		{
			try
			{				
				// This only builds the connection object; nothing is opened until Connect is
				// called.
				OleDbConn =new OleDbConnection(SqlStr);
			}
			catch(ArgumentException e)
			{	
				throw new Exception(ClassName +"\n错误的连接串！\n"+ e.Message);
			}
			catch(Exception e)
			{
				throw new Exception(ClassName +"\n?\n"+ e.Message);
			}
		}
		public void Connect(){
			try
			{				
				OleDbConn.Open();
			}
			catch(NullReferenceException e)
			{
				throw new Exception(ClassName +"\n空的连接！\n"+ e.Message);
			}
			catch(InvalidOperationException e)
			{
				// Splits the provider's InvalidOperationException by its message text: one marker
				// substring gives an install hint, and anything else is reported as an empty or
				// incorrect connection string.
				if(e.Message.IndexOf("MDAC")>=0)
					throw new Exception(ClassName +"\n请安装新版本的MDAC！请参考以下网站:http://www.microsoft.com/downloads/search.aspx?displaylang=zh-cn\n"+ e.Message);
				else
					throw new Exception(ClassName +"\n空的或不正确的连接串输入！\n"+ e.Message);
			}
			catch(OleDbException e)
			{
				throw new Exception(ClassName +"\n数据库连接失败！\n"+ e.Message);
			}
			catch(Exception e)
			{
				throw new Exception(ClassName +"\n?\n"+ e.Message);
			}
		}
		public void DisConnect(){
			try
			{
				OleDbConn.Close();
			}
			catch(Exception e)
			{
				throw new Exception(ClassName +"\n?\n"+ e.Message);
			}
		}

		public DataTable GetDataSet(string SQLstr){
			DataTable ds=new DataTable();
			// Fill opens and closes the connection itself when it is closed, so this works with or
			// without Connect.
			OleDbDataAdapter OleDA=new OleDbDataAdapter(SQLstr,OleDbConn);
			OleDA.Fill(ds);
			return ds;
		}

		public OleDbDataReader GetRecSet(string SQLstr){
			OleDbCommand OleQuery = new OleDbCommand(SQLstr, OleDbConn);
			// The reader stays open and belongs to the caller, who must close it before running
			// another command on this connection.
			return OleQuery.ExecuteReader();
		}

		/// <summary>
		/// Counts rows by reading every one, so the cost grows with the result size; a query
		/// returning 3 rows gives 3.
		/// </summary>
		public int GetRedCount(string SQLstr){
			OleDbCommand OleQuery = new OleDbCommand(SQLstr, OleDbConn);
			OleDbDataReader OleDR = OleQuery.ExecuteReader();
			int count=0;
			while(OleDR.Read()){
				count++;
			}
			OleDR.Close();
			return count;						
		}

		/// <summary>
		/// Returns the first column of the first row, or null when the query returns no rows.
		/// </summary>
		public object GetFieldValue(string SQLstr){
			OleDbCommand OleQuery = new OleDbCommand(SQLstr, OleDbConn);
			return OleQuery.ExecuteScalar();
		}

		public int ExecComNonQuery(string SQLstr){
			OleDbCommand OleQuery = new OleDbCommand(SQLstr, OleDbConn);
			return OleQuery.ExecuteNonQuery();
		}

		public int ExecComNonQuery(string SQLstr,object[] d){
			OleDbCommand OleQuery = new OleDbCommand(SQLstr, OleDbConn);
			try{
				for(int i=1;i<=d.Length;i++){
					OleQuery.Parameters.Add("@"+i,d[i-1]);
				}
			}
			catch(NullReferenceException e)
			{
				throw new Exception(ClassName +"\nobject数组有空\n"+ e.Message);
			}
			catch(Exception e)
			{
				throw new Exception(ClassName +"\n?\n"+ e.Message);
			}
			return OleQuery.ExecuteNonQuery();
		}

		/// <summary>
		/// dl and dc give the type and size for the value at the same index. If either array is
		/// shorter than d, the index error is wrapped by the general catch.
		/// </summary>
		public int ExecComNonQuery(string SQLstr,object[] d,OleDbType[] dl,int[] dc){
			OleDbCommand OleQuery = new OleDbCommand(SQLstr, OleDbConn);
			try{
				for(int i=1;i<=d.Length;i++){
					OleQuery.Parameters.Add("@"+i,dl[i-1],dc[i-1]).Value=d[i-1];
				}
			}
			catch(NullReferenceException e)
			{
				throw new Exception(ClassName +"\nobject数组有空\n"+ e.Message);
			}
			catch(Exception e)
			{
				throw new Exception(ClassName +"\n?\n"+ e.Message);
			}
			return OleQuery.ExecuteNonQuery();
		}


	}
}
