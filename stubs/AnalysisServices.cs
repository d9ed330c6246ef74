// Stand-in for Analysis Management Objects and the Analysis Services server, which cannot run here.
// A server is a folder named by the server name given to Connect; each database is one XML file in
// it, read on Connect and written by Database.Update() and DataSourceView.Update().
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Xml.Serialization;

namespace Microsoft.AnalysisServices.Xmla
{
}

namespace Microsoft.AnalysisServices
{
	public enum StorageMode
	{
		Molap,
		Rolap,
		Holap
	}

	public class NamedComponent
	{
		[XmlAttribute]
		public string ID;
		[XmlAttribute]
		public string Name;
	}

	public class NamedComponentCollection<T> : List<T> where T : NamedComponent, new()
	{
		public T Find(string id)
		{
			return base.Find(item => item.ID == id);
		}

		public bool Contains(string id)
		{
			return Find(id) != null;
		}

		public T Add(string name)
		{
			T item = new T { ID = name, Name = name };
			Add(item);
			return item;
		}

		public T GetByName(string name)
		{
			T item = base.Find(i => i.Name == name);
			if (item == null)
				throw new ArgumentException(typeof(T).Name + " '" + name + "' is not found.");
			return item;
		}
	}

	public class Server
	{
		public NamedComponentCollection<Database> Databases = new NamedComponentCollection<Database>();

		public void Connect(string name)
		{
			foreach (string file in Directory.GetFiles(name, "*.xml"))
			{
				Database db;
				using (Stream stream = File.OpenRead(file))
					db = (Database)Database.serializer.Deserialize(stream);
				db.file = file;
				foreach (DataSourceView dsv in db.DataSourceViews)
					dsv.database = db;
				Databases.Add(db);
			}
		}
	}

	public class Database : NamedComponent
	{
		public NamedComponentCollection<DataSource> DataSources = new NamedComponentCollection<DataSource>();
		public NamedComponentCollection<DataSourceView> DataSourceViews = new NamedComponentCollection<DataSourceView>();
		public NamedComponentCollection<Cube> Cubes = new NamedComponentCollection<Cube>();
		internal static readonly XmlSerializer serializer = new XmlSerializer(typeof(Database));
		internal string file;

		public void Update()
		{
			using (Stream stream = File.Create(file))
				serializer.Serialize(stream, this);
		}
	}

	public class DataSource : NamedComponent
	{
		public string ConnectionString;
	}

	public class DataSourceView : NamedComponent
	{
		public string DataSourceID;
		public DataSet Schema = new DataSet();
		internal Database database;

		public DataSource DataSource
		{
			get { return database.DataSources.Find(DataSourceID); }
		}

		/// <summary>
		/// This stub writes the whole database file, so other in-memory changes to the database are
		/// saved too; in AMO, Update on a view sends only the view.
		/// </summary>
		public void Update()
		{
			database.Update();
		}
	}

	public class Cube : NamedComponent
	{
		public NamedComponentCollection<MeasureGroup> MeasureGroups = new NamedComponentCollection<MeasureGroup>();
	}

	public class MeasureGroup : NamedComponent
	{
		public StorageMode StorageMode;
		public NamedComponentCollection<Partition> Partitions = new NamedComponentCollection<Partition>();
	}

	public class Partition : NamedComponent
	{
		public StorageMode StorageMode;
		public TableBinding Source;
	}

	public class TableBinding
	{
		[XmlAttribute]
		public string DataSourceID;
		[XmlAttribute]
		public string DbSchemaName;
		[XmlAttribute]
		public string DbTableName;

		public TableBinding()
		{
		}

		public TableBinding(string dataSourceID, string dbSchemaName, string dbTableName)
		{
			DataSourceID = dataSourceID;
			DbSchemaName = dbSchemaName;
			DbTableName = dbTableName;
		}
	}

	public class DataItem
	{
		public string TableID;
		public string ColumnID;
		public OleDbType DataType;

		public DataItem(string tableID, string columnID, OleDbType dataType)
		{
			TableID = tableID;
			ColumnID = columnID;
			DataType = dataType;
		}
	}

	public static class OleDbTypeConverter
	{
		public static OleDbType GetRestrictedOleDbType(Type type)
		{
			switch (Type.GetTypeCode(type))
			{
				case TypeCode.Boolean: return OleDbType.Boolean;
				case TypeCode.Byte: return OleDbType.UnsignedTinyInt;
				case TypeCode.Int16: return OleDbType.SmallInt;
				case TypeCode.Int32: return OleDbType.Integer;
				case TypeCode.Int64: return OleDbType.BigInt;
				case TypeCode.Single: return OleDbType.Single;
				case TypeCode.Double: return OleDbType.Double;
				case TypeCode.Decimal: return OleDbType.Decimal;
				case TypeCode.DateTime: return OleDbType.Date;
				case TypeCode.String: return OleDbType.WChar;
			}
			if (type == typeof(byte[]))
				return OleDbType.Binary;
			throw new NotSupportedException(type + " has no OLE DB type.");
		}
	}
}
