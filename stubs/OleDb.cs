// Stand-in for System.Data.OleDb, built in on Mono only: Mono does not implement OleDb and the
// Jet engine is Windows-only. It opens the connection string's Data Source as an SQLite database
// through Mono.Data.Sqlite and turns Jet's "string" and #MM/dd/yyyy# literals into SQLite's.
// Dates and times in such a database are ISO text ('yyyy-MM-dd HH:mm:ss').
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	public class OleDbConnection
	{
		internal SqliteConnection sqlite;
		internal List<IDisposable> opened = new List<IDisposable>();
		
		public OleDbConnection(string connectionString)
		{
			DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
			builder.ConnectionString = connectionString;
			sqlite = new SqliteConnection("Data Source=" + builder["Data Source"].ToString().Replace('\\', '/'));
		}
		
		public void Open()
		{
			sqlite.Open();
		}
		
		// Like OleDb's, it ends the connection's readers and commands too: SQLite keeps the file
		// open while any of them is left.
		public void Close()
		{
			for (int i = opened.Count - 1; i >= 0; i--) opened[i].Dispose();
			sqlite.Close();
		}
	}
	
	public class OleDbCommand
	{
		SqliteCommand sqlite;
		OleDbConnection connection;
		
		public OleDbCommand(string sql, OleDbConnection connection)
		{
			this.connection = connection;
			sql = Regex.Replace(sql, "\"([^\"]*)\"", m => "'" + m.Groups[1].Value.Replace("'", "''") + "'");
			sql = Regex.Replace(sql, @"#(\d\d)/(\d\d)/(\d{4})#", "'$3-$1-$2 00:00:00'");
			sqlite = new SqliteCommand(sql, connection.sqlite);
			connection.opened.Add(sqlite);
		}
		
		public OleDbDataReader ExecuteReader()
		{
			SqliteDataReader reader = sqlite.ExecuteReader();
			connection.opened.Add(reader);
			return new OleDbDataReader(reader);
		}
	}
	
	public class OleDbDataReader
	{
		SqliteDataReader sqlite;
		
		internal OleDbDataReader(SqliteDataReader reader)
		{
			sqlite = reader;
		}
		
		public bool Read() { return sqlite.Read(); }
		public short GetInt16(int i) { return sqlite.GetInt16(i); }
		public string GetString(int i) { return sqlite.GetString(i); }
		public object GetValue(int i) { return sqlite.GetValue(i); }
		public DateTime GetDateTime(int i) { return sqlite.GetDateTime(i); }
		public void Close() { sqlite.Close(); }
	}
}
