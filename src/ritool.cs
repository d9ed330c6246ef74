#define MERCHANDISELEVEL
#define DESIGNERXMLA
#define SCRIPT

using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;
using System.Data.OleDb;
using System.Windows.Forms;
using Microsoft.AnalysisServices;
using System.Data.SqlClient;
using System.Threading;

namespace ritool
{
	static partial class Program
	{
		static void UpdatePartitions(bool reset)
		{
			MeasureGroup mg;
			Cube cube = db.Cubes.Find("Logistics");

			connection?.Close();
			connection = new OleDbConnection();
			connection.ConnectionString = db.DataSourceViews[0].DataSource.ConnectionString;
			connection.Open();

			// With reset, every measure group loses all partitions, even groups the mapping table
			// has no row for.
			if (reset)
				foreach (MeasureGroup cube_mg in cube.MeasureGroups)
					cube_mg.Partitions.Clear();

			OleDbCommand cmd = new OleDbCommand("select distinct [Measuregroup] from [anaMeasuregroups]", connection);
			cmd = new OleDbCommand("select [Measuregroup], [Table] from [anaMeasuregroups]", connection);
			OleDbDataReader reader = cmd.ExecuteReader();

			while (reader.Read())
			{
				string measureGroup = (string)reader["Measuregroup"];
				string table = (string)reader["Table"];

				// Names without a mapping are looked up as given; rows whose group is not found
				// are skipped.
				mg = cube.MeasureGroups.Find(MapToID(measureGroup ));

				if (mg != null)
				{
					// Partition names swap '$', '+' and '!' for spaces, while the binding keeps
					// the raw table name, so "Sales$2020" becomes partition "Sales 2020" bound to
					// table "Sales$2020".
					string partition = table.Replace('$', ' ');
					partition = partition.Replace('+', ' ');
					partition = partition.Replace('!', ' ');

					// Rows naming a table that already has a partition add nothing, including
					// partitions kept when reset is false.
					if (!mg.Partitions.Contains( partition))
					{
						Partition p = mg.Partitions.Add( partition );
						// Always binds to the first data source under schema dbo.
						p.Source = new TableBinding(db.DataSources[0].ID, "dbo", table);
						p.StorageMode = mg.StorageMode;
					}
				}
			}
			reader.Close();
		}

		static string MapToID(string measureGroup)
		{
			// Matching ignores case; each returned value must equal a measure group ID in the
			// cube.
			switch (measureGroup.ToUpper())
			{
				case "PURCHASE": return "Nav Purchase Line";
				case "PURCHASE ILE": return "Vw Purchase Ile 2";
				case "TRANS LINE": return "Vw Trans Line Hour";
				case "TRANS HEAD": return "Vw Trans Head Hour";
				case "TRANS HEAD TALLIED": return "Fact Trans Head Hour Tallied";
				case "LOCATION GROUPING": return "Nav Location Group Member";
				case "BUDGET ENTRY": return "Nav Ret Merchandise Budget Entry";
				case "MERCHANDISE ANCESTOR": return "Vw Merchandise Ancestor";
				case "LTS": return "Fact LTS";
				case "CUSTOMER COUNTER": return "Fact Customer Counter";
				case "LOCATION": return "Dim Location";
			}
			return measureGroup;
		}
		static Properties.Settings settings = new ritool.Properties.Settings();

		public static Server server = new Server();
		static string xmlfile = "ritool.xml";
		static XmlDocument xmldoc = null;
		public static string server_name = "";
		public static string db_name = "";
		static int result = 0;
		public static bool arguments = false;

		public static Thread thread = null;
		static WaitHandle[] waitHandles = { new AutoResetEvent(false) };
		public static Wait wait = null;

		public delegate void DelegateCreateWait();

		static bool update = false;

		static int lcid = -1;

		static string lastfriendlyname = "";
		static string lastcolumnname = "";

		static Database db = null;
		static DataSourceView view = null;
		static OleDbConnection connection = null;
		static Collection<MerchandiseLevel> MerchandiseLevels = null;

		static void CreateWait()
		{
			wait = new Wait();
			wait.HandleCreated += delegate { ((AutoResetEvent)waitHandles[0]).Set(); };
			Application.Run(wait);
		}

		[STAThread]
		static int Main(string[] args)
		{
			arguments = args.Length > 0;
			server_name = arguments ? args[0] : settings.Server;
			db_name = arguments ? args[1] : settings.Database;
			thread = new Thread(new DelegateCreateWait(CreateWait).Invoke);
			thread.Start();
			WaitHandle.WaitAny(waitHandles);
			try
			{
				wait.Message("Connecting to " + server_name);
				server.Connect(server_name);
				db = server.Databases.GetByName(db_name);
#if MERCHANDISELEVEL
				wait.Message("Loading merchandise levels");
				if (!(arguments ? LoadMerchandiseLevels() : LoadMerchandiseLevelsEdit()))
					return result;
#endif
				UpdateDataSourceView();
				if (File.Exists(xmlfile))
				{
					xmldoc = new XmlDocument();
					xmldoc.Load(xmlfile);
					foreach (XmlElement table in xmldoc.DocumentElement.SelectNodes("table"))
					{
						wait.Message("Updating " + table.GetAttribute("name"));
						UpdateDataTable(table.GetAttribute("name"), table.InnerText);
					}
				}
				wait.Message("Updating partitions");
				UpdatePartitions(args.Length > 2 && args[2] == "reset");
				db.Update();
			}
			catch (Exception e)
			{
				result = 1;
				if (arguments)
					Console.Error.WriteLine(e.Message);
				else
					MessageBox.Show(e.Message, "ritool");
			}
			finally
			{
				wait.Invoke(new MethodInvoker(wait.Close));
			}
			return result;
		}

	}

	public class MerchandiseLevel
	{
		public int no;
		public string description;
		public decimal size;

		public MerchandiseLevel()
		{
			no = 0;
			description = "";
			size = 0;
		}
		public MerchandiseLevel(object no, object des, object size)
		{
			// These casts unbox, so values must be exactly int and decimal; other numeric types
			// throw.
			this.no = (int)no;
			this.description = des as string;
			// An empty array makes TrimEnd strip trailing whitespace.
			this.description = this.description.TrimEnd(new char[]{});
			this.size = (decimal)size;
		}
	}

}
