/*
 * Does the same work as the OLE DB wrapper, but over a SqlConnection. It builds the connection
 * from a string or from the first line of a file, opens and closes it on request, and runs SQL
 * text through commands on that one shared field. Construction and Connect wrap failures in an
 * Exception prefixed with ClassName, while errors from executing SQL pass through unchanged.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace CL_DbConnect
{
	public class SqlConnect
	{
		private SqlConnection SqlConn;
		private string ClassName="CL_DbConnect.SqlConnect 1.4.3";
		//-------------------------------------公開的建構函數
		//根據字符串連接 可以用此函數
		public SqlConnect(string SqlStr){
			CntDB(SqlStr);
		}
		//從指定文件中讀取連接字符串連接 可以用此函數
		public SqlConnect(string path,string StrFile){
			string FILE_NAME=path +StrFile;
			//讀入連接文件
			string StrConn=FileRead(FILE_NAME);
			// path is put in front of every "Data Source=" occurrence and is also the prefix of
			// StrFile, so it must end with a separator.
			StrConn=StrConn.Replace("Data Source=","Data Source="+path);			
			CntDB(StrConn);
		}				

		//--------------------------------------
		public SqlConnect(){
			//另外爲了兼容上面的類定義内容
			string FILE_NAME="DbConnectStr.ini";
			CntDB(FileRead(FILE_NAME));			
		}
		//讀入文件
		public string FileRead(string FILE_NAME){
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
		//連接數據庫
		private void CntDB(string SqlStr)
		{
			try
			{				
				SqlConn =new SqlConnection(SqlStr);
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
				// Open throws InvalidOperationException when no connection string is set or the
				// connection is already open; both cases land in the second catch below.
				SqlConn.Open();
			}
			catch(NullReferenceException e)
			{
				throw new Exception(ClassName +"\n空的连接！\n"+ e.Message);
			}
			catch(InvalidOperationException e)
			{
				throw new Exception(ClassName +"\n空的连接串输入！\n"+ e.Message);
			}
			catch(SqlException e)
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
				SqlConn.Close();
			}
			catch(Exception e)
			{
				throw new Exception(ClassName +"\n?\n"+ e.Message);
			}
		}

		public DataTable GetDataSet(string SQLstr){
			DataTable ds=new DataTable();
			// Fill opens and closes the connection itself if it is closed.
			SqlDataAdapter SqlDA=new SqlDataAdapter(SQLstr,SqlConn);
			SqlDA.Fill(ds);
			return ds;
		}

		public SqlDataReader GetRecSet(string SQLstr){
			SqlCommand SqlQuery = new SqlCommand(SQLstr, SqlConn);
			// The caller owns the returned reader and must close it. Without multiple active
			// result sets, the connection cannot run another command while the reader is open.
			return SqlQuery.ExecuteReader();
		}

		/// <summary>
		/// Reads through every row to count them, then closes the reader so the connection is free
		/// for the next command.
		/// </summary>
		public int GetRedCount(string SQLstr){
			SqlCommand SqlQuery = new SqlCommand(SQLstr, SqlConn);
			SqlDataReader SqlDR = SqlQuery.ExecuteReader();
			int count=0;
			while(SqlDR.Read()){
				count++;
			}
			SqlDR.Close();
			return count;						
		}

		public object GetFieldValue(string SQLstr){
			SqlCommand SqlQuery = new SqlCommand(SQLstr, SqlConn);
			// Yields the first column of the first row, null for no rows, or DBNull.Value for a
			// SQL NULL.
			return SqlQuery.ExecuteScalar();
		}

		public int ExecComNonQuery(string SQLstr){
			SqlCommand SqlQuery = new SqlCommand(SQLstr, SqlConn);
			return SqlQuery.ExecuteNonQuery();
		}

		public int ExecComNonQuery(string SQLstr,object[] d){
			SqlCommand SqlQuery = new SqlCommand(SQLstr, SqlConn);
			try{
				for(int i=1;i<=d.Length;i++){
					SqlQuery.Parameters.AddWithValue("@"+i,d[i-1]);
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
			return SqlQuery.ExecuteNonQuery();
		}

		/// <summary>
		/// dl and dc set the type and size for the value at the same index. Arrays shorter than d
		/// end up in the general catch.
		/// </summary>
		public int ExecComNonQuery(string SQLstr,object[] d,SqlDbType[] dl,int[] dc){
			SqlCommand SqlQuery = new SqlCommand(SQLstr, SqlConn);
			try{
				for(int i=1;i<=d.Length;i++){
					SqlQuery.Parameters.Add("@"+i,dl[i-1],dc[i-1]).Value=d[i-1];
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
			return SqlQuery.ExecuteNonQuery();
		}


	}
}
