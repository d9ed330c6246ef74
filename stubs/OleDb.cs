// Stand-in for the OLE DB provider, which Mono does not implement. It hands on to SQLite through
// Mono's own provider; the connection string's Data Source names the SQLite file.
using System.Data.Common;

namespace System.Data.OleDb
{
	public class OleDbConnection
	{
		internal DbConnection connection = DbProviderFactories.GetFactory("Mono.Data.Sqlite").CreateConnection();

		public string ConnectionString { get; set; }

		public void Open()
		{
			DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
			builder.ConnectionString = ConnectionString;
			connection.ConnectionString = "Data Source=" + builder["Data Source"];
			connection.Open();
		}

		public void Close()
		{
			connection.Close();
		}
	}

	public class OleDbCommand
	{
		internal DbCommand command;

		public OleDbCommand(string sql, OleDbConnection connection)
		{
			command = connection.connection.CreateCommand();
			command.CommandText = sql;
		}

		public OleDbDataReader ExecuteReader()
		{
			return new OleDbDataReader(command.ExecuteReader());
		}
	}

	public class OleDbDataReader
	{
		DbDataReader reader;

		internal OleDbDataReader(DbDataReader reader)
		{
			this.reader = reader;
		}

		public bool Read()
		{
			return reader.Read();
		}

		public void Close()
		{
			reader.Close();
		}

		public object this[string name]
		{
			get { return reader[name]; }
		}
	}

	public class OleDbDataAdapter : DbDataAdapter
	{
		public OleDbDataAdapter(string sql, OleDbConnection connection)
		{
			SelectCommand = new OleDbCommand(sql, connection).command;
		}
	}
}
