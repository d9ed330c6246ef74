/*
 * Tests ritool.Program both end to end and through reflection, against the stub Analysis Services
 * folder and a SQLite file. Example builds a fresh temp folder with the stub database XML,
 * ritool.xml and nav.db. Run starts the built program under mono in that folder and returns its
 * exit code and standard error, and Read reloads the saved database from disk so the checks see
 * what was written. Other tests set Program's non-public static fields such as db, view and
 * MerchandiseLevels and call its non-public static methods through Field and Call. Because every
 * test shares those static fields, test parallelization is switched off for the assembly.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.AnalysisServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ritool.Tests
{
	public class ProgramTests
	{
		/// <summary>
		/// Four folders above the test output folder; it holds localhost/RI.xml, ritool.xml and
		/// nav.sql.
		/// </summary>
		static readonly string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
		/// <summary>
		/// Program is fetched by name from the assembly that defines MerchandiseLevel, and its
		/// members are reached only by reflection.
		/// </summary>
		static readonly Type program = typeof(MerchandiseLevel).Assembly.GetType("ritool.Program");
		/// <summary>
		/// Partitions expected after a run, in the form Partitions returns: measure group
		/// ID/partition ID: data source.schema.table storage mode.
		/// </summary>
		static readonly string[] mapped =
		{
			"Vw Trans Line Hour/Trans Line 2025: Nav.dbo.Trans Line$2025 Molap",
			"Vw Trans Line Hour/Trans Line 2026 : Nav.dbo.Trans Line+2026! Molap",
			"Nav Purchase Line/Purchase Line 2026: Nav.dbo.Purchase Line$2026 Rolap"
		};

		// A fresh folder holding localhost/RI.xml, ritool.xml and nav.db built from nav.sql and extraSql.
		static string Example(string extraSql = "")
		{
			// A random folder name gives each test its own files, so no run sees another's
			// changes.
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(Path.Combine(dir, "localhost"));
			File.Copy(Path.Combine(stubs, "localhost/RI.xml"), Path.Combine(dir, "localhost/RI.xml"));
			File.Copy(Path.Combine(stubs, "ritool.xml"), Path.Combine(dir, "ritool.xml"));
			// extraSql runs after nav.sql, so a test can alter the seed data, as the failing test
			// does by deleting every merchandise level.
			Sqlite(Path.Combine(dir, "nav.db"), File.ReadAllText(Path.Combine(stubs, "nav.sql")) + extraSql);
			return dir;
		}

		static void Sqlite(string file, string sql)
		{
			using (DbConnection connection = DbProviderFactories.GetFactory("Mono.Data.Sqlite").CreateConnection())
			{
				connection.ConnectionString = "Data Source=" + file;
				connection.Open();
				DbCommand command = connection.CreateCommand();
				command.CommandText = sql;
				// The whole script goes through one ExecuteNonQuery call on Mono's SQLite
				// provider.
				command.ExecuteNonQuery();
			}
		}

		static int Run(string dir, string arguments, out string error)
		{
			// The assembly path is quoted in case it holds spaces; the arguments follow as given,
			// e.g. "localhost RI reset".
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + program.Assembly.Location + "\" " + arguments);
			// The program runs in the example folder, where localhost/RI.xml and ritool.xml were
			// copied.
			info.WorkingDirectory = dir;
			info.UseShellExecute = false;
			info.RedirectStandardError = true;
			using (Process process = Process.Start(info))
			{
				// Standard error is read to the end before WaitForExit; waiting first could hang
				// if the program fills the pipe and blocks.
				error = process.StandardError.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		static Database Read(string dir)
		{
			Server server = new Server();
			// A new Server reads the files from disk, so the result reflects what the run saved,
			// not objects in memory.
			server.Connect(Path.Combine(dir, "localhost"));
			return server.Databases.GetByName("RI");
		}

		// Sets ritool's db to the folder's database, its source pointed at the folder's nav.db.
		static Database Open(string dir)
		{
			Database db = Read(dir);
			// Points the first data source at this folder's nav.db; the stub OleDb connection uses
			// only the Data Source part.
			db.DataSources[0].ConnectionString = "Data Source=" + Path.Combine(dir, "nav.db");
			Field("db").SetValue(null, db);
			return db;
		}

		static FieldInfo Field(string name)
		{
			// Non-public static fields only; null is passed as the target when reading or setting
			// them.
			return program.GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
		}

		static object Call(string method, params object[] arguments)
		{
			try
			{
				return program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
			}
			catch (TargetInvocationException e)
			{
				// Unwraps the reflection wrapper so callers and Assert.Throws see the method's own
				// exception, such as the NullReferenceException from CreateDataItem.
				throw e.InnerException;
			}
		}

		static string[] Columns(DataTable table)
		{
			return table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
		}

		static string[] Partitions(Database db)
		{
			return db.Cubes.Find("Logistics").MeasureGroups.SelectMany(mg => mg.Partitions.Select(p => mg.ID + "/" + p.ID + ": "
				+ p.Source.DataSourceID + "." + p.Source.DbSchemaName + "." + p.Source.DbTableName + " " + p.StorageMode)).ToArray();
		}

		[Fact]
		public void BatchRunRefreshesViewAddsNamedQueryAndBuildsPartitions()
		{
			string dir = Example();
			string error;
			Assert.Equal(0, Run(dir, "localhost RI", out error));
			Database db = Read(dir);
			DataTableCollection tables = db.DataSourceViews[0].Schema.Tables;
			Assert.Equal(new[] { "Company Key", "Name", "Country" }, Columns(tables["dbo_dim Company Attributes"]));
			Assert.Equal("Company Key", tables["dbo_dim Company Attributes"].PrimaryKey.Single().ColumnName);
			Assert.Equal(new[] { "Item Key", "Description", "Brand" }, Columns(tables["dbo_dim Item Attributes"]));
			Assert.Equal(new[] { "Sales Key", "Channel" }, Columns(tables["dbo_dim Sales Attributes"]));
			Assert.Equal("Stores", tables["Stores"].ExtendedProperties["FriendlyName"]);
			Assert.Equal("select [No_], [Name] from [All$Store]", tables["Stores"].ExtendedProperties["QueryDefinition"]);
			Assert.Equal(new[] { "No_", "Name" }, Columns(tables["Stores"]));
			Assert.Equal(mapped.Take(2).Concat(new[] { "Nav Purchase Line/Purchase Line 2024: Nav.dbo.Purchase Line$2024 Rolap", mapped[2] }), Partitions(db));
		}

		[Fact]
		public void ResetRunClearsOlderPartitions()
		{
			string dir = Example();
			string error;
			// With reset, only the mapped partitions remain.
			Assert.Equal(0, Run(dir, "localhost RI reset", out error));
			Assert.Equal(mapped, Partitions(Read(dir)));
		}

		[Fact]
		public void FailingRunExitsOneWithMessageAndLeavesDatabase()
		{
			string dir = Example("delete from [All$RetMerchandise Level];");
			string before = File.ReadAllText(Path.Combine(dir, "localhost/RI.xml"));
			string error;
			// Exit code 1, the error names the empty table, and RI.xml is left byte for byte as
			// before.
			Assert.Equal(1, Run(dir, "localhost RI", out error));
			Assert.Contains("[All$RetMerchandise Level] is leeg !", error);
			Assert.Equal(before, File.ReadAllText(Path.Combine(dir, "localhost/RI.xml")));
			Assert.Equal(1, Run(dir, "localhost Unknown", out error));
			// An unknown database name also exits with 1, and the error quotes that name.
			Assert.Contains("'Unknown'", error);
		}

		[Fact]
		public void LoadMerchandiseLevelsGroupsDuplicatesDropsLevelZeroAndTrims()
		{
			Open(Example());
			Assert.True((bool)Call("LoadMerchandiseLevels"));
			Collection<MerchandiseLevel> levels = (Collection<MerchandiseLevel>)Field("MerchandiseLevels").GetValue(null);
			// Invariant formatting keeps the decimal point a dot whatever the machine's culture,
			// e.g. 1.5 rather than 1,5.
			Assert.Equal(new[] { "1 Groep 1.5", "2 Afdeling 2", "3 Artikelgroep 3.25" },
				levels.Select(l => FormattableString.Invariant($"{l.no} {l.description} {l.size}")));
		}

		// Runs LoadMerchandiseLevelsEdit while a timer finds the data link dialog, sets its text when
		// connection is given and presses the button.
		static bool Dialog(string button, string connection)
		{
			// A Windows Forms timer ticks on the UI thread, and the modal dialog's message loop
			// keeps it ticking, so every 100 ms the tick looks for the open dialog.
			using (Timer timer = new Timer { Interval = 100 })
			{
				timer.Tick += delegate
				{
					Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Data Link Properties");
					if (form == null)
						return;
					// Stopped first so a later tick cannot press a button a second time.
					timer.Stop();
					if (connection != null)
						form.Controls.OfType<TextBox>().Single().Text = connection;
					form.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
				};
				timer.Start();
				return (bool)Call("LoadMerchandiseLevelsEdit");
			}
		}

		[Fact]
		public void DataLinkDialogCancelStopsAndOkLoadsEditedConnection()
		{
			string dir = Example();
			Open(dir);
			string other = Path.Combine(dir, "other.db");
			Sqlite(other, "create table [All$RetMerchandise Level] ([No_] int, [Description] nvarchar(50), [Size] decimal); insert into [All$RetMerchandise Level] values (7, 'Ander', 1);");
			// Cleared so the test can see that Cancel loads nothing.
			Field("MerchandiseLevels").SetValue(null, null);
			Assert.False(Dialog("Cancel", null));
			Assert.Null(Field("MerchandiseLevels").GetValue(null));
			// The Provider part is passed along but the stub reads only Data Source, so the levels
			// come from other.db, whose single row is level 7.
			Assert.True(Dialog("OK", "Provider=SQLOLEDB.1;Data Source=" + other));
			Assert.Equal(7, ((Collection<MerchandiseLevel>)Field("MerchandiseLevels").GetValue(null)).Single().no);
		}

		// Sets ritool's view to one table "dbo_Item", FriendlyName "Item", with columns No (int),
		// ACA Code (int) and ACA Group ACA (string).
		static void ItemView()
		{
			DataSourceView view = new DataSourceView();
			DataTable table = view.Schema.Tables.Add("dbo_Item");
			table.ExtendedProperties["FriendlyName"] = "Item";
			table.Columns.Add("No", typeof(int));
			table.Columns.Add("ACA Code", typeof(int));
			table.Columns.Add("ACA Group ACA", typeof(string));
			// The view is set directly, without a database, so the data item tests need no example
			// folder.
			Field("view").SetValue(null, view);
		}

		static bool Exists(string table, string column)
		{
			return (bool)Call("ExistsDataItem", null, table, column);
		}

		static string Item(string method, string table, string column)
		{
			DataItem item = (DataItem)Call(method, null, table, column);
			return item.TableID + "." + item.ColumnID + " " + item.DataType;
		}

		[Fact]
		public void ExistsDataItemFindsTableByNameOrFriendlyNameAndColumnWithPfsAsAca()
		{
			ItemView();
			Assert.True(Exists("dbo_Item", "No"));
			// A "Pfs" column name is matched as "ACA": "Pfs Code" finds "ACA Code", and the table
			// is found by its FriendlyName, Item.
			Assert.True(Exists("Item", "Pfs Code"));
			Assert.True(Exists("Item", "Pfs Group Pfs"));
			Assert.False(Exists("Unknown", "No"));
			Assert.False(Exists("Item", "Pfs Unknown"));
		}

		[Fact]
		public void CreateDataItemNamesTableAndTypesByColumnOrAsString()
		{
			ItemView();
			Assert.Equal("dbo_Item.No " + OleDbType.Integer, Item("CreateDataItem", "dbo_Item", "No"));
			Assert.Equal("dbo_Item.ACA Code " + OleDbType.Integer, Item("CreateDataItem", "Item", "Pfs Code"));
			// CreateDataItemString always gives WChar, even for the int column No.
			Assert.Equal("dbo_Item.No " + OleDbType.WChar, Item("CreateDataItemString", "dbo_Item", "No"));
			Assert.Equal("dbo_Item.ACA Group ACA " + OleDbType.WChar, Item("CreateDataItemString", "Item", "Pfs Group Pfs"));
			Assert.Throws<NullReferenceException>(() => Call("CreateDataItem", null, "Unknown", "Pfs Code"));
			// After the failure, the table and column names asked for are still recorded in these
			// fields.
			Assert.Equal("Unknown", Field("lastfriendlyname").GetValue(null));
			Assert.Equal("Pfs Code", Field("lastcolumnname").GetValue(null));
		}

		[Fact]
		public void UpdateDataTableReplacesOnlyChangedQueries()
		{
			string dir = Example();
			DataTableCollection tables = Open(dir).DataSourceViews[0].Schema.Tables;
			string query = "select [No_], [Name] from [All$Store]";
			Assert.True((bool)Call("UpdateDataTable", "Stores", query));
			DataTable stores = tables["Stores"];
			tables["dbo_dim Company Attributes"].ExtendedProperties.Remove("FriendlyName");
			// With FriendlyName removed, the table is still found by its own name.
			Assert.True((bool)Call("UpdateDataTable", "dbo_dim Company Attributes", "select [Company Key] from [dim Company Attributes]"));
			// The same query a second time returns false and leaves the very same DataTable object
			// in place.
			Assert.False((bool)Call("UpdateDataTable", "Stores", query));
			Assert.Same(stores, tables["Stores"]);
			Assert.True((bool)Call("UpdateDataTable", "Stores", "select [No_], [City] from [All$Store]"));
			Assert.True((bool)Call("UpdateDataTable", "dim Sales Attributes", "select [Sales Key] from [dim Sales Attributes]"));
			// Reloaded from disk, which shows each change was saved; the new name "dim Sales
			// Attributes" leaves no "dbo_dim Sales Attributes" table.
			tables = Read(dir).DataSourceViews[0].Schema.Tables;
			Assert.Equal(new[] { "No_", "City" }, Columns(tables["Stores"]));
			Assert.Equal(new[] { "Company Key" }, Columns(tables["dbo_dim Company Attributes"]));
			Assert.False(tables.Contains("dbo_dim Sales Attributes"));
			Assert.Equal(new[] { "Sales Key" }, Columns(tables["dim Sales Attributes"]));
		}
	}
}
