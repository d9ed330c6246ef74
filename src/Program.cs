/*
 * Keeps an Analysis Services database's first data source view in line with its relational source,
 * and builds `DataItem` bindings against that view. `LoadMerchandiseLevels` or
 * `LoadMerchandiseLevelsEdit` opens the shared static `connection` and loads the merchandise
 * levels. `UpdateDataSourceView` then uses that open connection to reload column schemas.
 * `ExistsDataItem`, `CreateDataItem` and `CreateDataItemString` resolve tables in the shared
 * `view` by table name first and by `FriendlyName` second. `UpdateDataTable` replaces a named
 * query table only when its SQL differs.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Windows.Forms;
using Microsoft.AnalysisServices;
using Microsoft.AnalysisServices.AdomdClient;
using Microsoft.AnalysisServices.Xmla;
using MSDASC;
using ADODB;

namespace ritool {
    internal static partial class Program {
        /// <summary>
        /// Checks whether a column can be bound, using the same two lookups as `CreateDataItem`:
        /// the table by name or friendly name, and the column as given or with "Pfs" replaced by
        /// "ACA". For example, "Pfs Code" is missing, so "ACA Code" is tried. Returns false when
        /// the table is absent rather than throwing.
        /// </summary>
        private static bool ExistsDataItem(DataSourceView dsv, string FriendlyName, string columnName) {
            DataTable dt = view.Schema.Tables[FriendlyName];
            if (dt == null) {
                dt = FindByFriendlyName(FriendlyName);
            }
            if (dt == null) {
                return false;
            }
            if (dt.Columns.Contains(columnName)) {
                return true;
            } else {
                columnName = columnName.Replace("Pfs", "ACA");
                if (dt.Columns.Contains(columnName)) {
                    return true;
                } else {
                    return false;
                }
            }
        }

        private static DataItem CreateDataItem(DataSourceView dsv, string FriendlyName, string columnName) {
            // These are set before any lookup, so they still hold the names being resolved if a
            // later step throws.
            lastfriendlyname = FriendlyName;
            lastcolumnname = columnName;
            DataTable dt = view.Schema.Tables[FriendlyName];
            if (dt == null) {
                dt = FindByFriendlyName(FriendlyName);
            }
            // The caller must make sure the table and one of the two column spellings exist, as
            // `ExistsDataItem` checks. Otherwise `dt` or `dtcol` is null when it is dereferenced.
            DataColumn dtcol = dt.Columns[columnName];
            if (dtcol == null) {
                columnName = columnName.Replace("Pfs", "ACA");
                dtcol = dt.Columns[columnName];
            }
            // The binding uses the schema table's real `TableName`, not the friendly name passed
            // in. It also uses the column name as finally matched, so after the fallback it
            // carries "ACA" instead of "Pfs".
            return new DataItem(dt.TableName, columnName, OleDbTypeConverter.GetRestrictedOleDbType(dtcol.DataType));
        }
        /// <summary>
        /// Resolves the table and column exactly like `CreateDataItem`. The difference is that the
        /// binding type is always derived from `System.String`, whatever the column's own data type
        /// is.
        /// </summary>
        private static DataItem CreateDataItemString(DataSourceView dsv, string FriendlyName, string columnName) {
            lastfriendlyname = FriendlyName;
            lastcolumnname = columnName;

            DataTable dt = view.Schema.Tables[FriendlyName];
            if (dt == null) {
                dt = FindByFriendlyName(FriendlyName);
            }
            DataColumn dtcol = dt.Columns[columnName];
            if (dtcol == null) {
                columnName = columnName.Replace("Pfs", "ACA");
                dtcol = dt.Columns[columnName];
            }
            return new DataItem(dt.TableName, columnName, OleDbTypeConverter.GetRestrictedOleDbType(Type.GetType("System.String")));

        }

        /// <summary>
        /// Returns false when a table matched by friendly name or table name (ignoring case)
        /// already has the same `QueryDefinition`. Otherwise it drops that table and rebuilds it
        /// from the query. If nothing matches, it adds a new table, and in that case it also
        /// returns true.
        /// </summary>
        private static bool UpdateDataTable(string tablename, string query) {
            var dsv = db.DataSourceViews[0];
            foreach (DataTable dt in dsv.Schema.Tables) {
                // When a table has no `FriendlyName` property, the cast below yields null.
                // `string.Equals` then simply returns false, so the `TableName` comparison
                // decides.
                if (dt.ExtendedProperties.Contains("FriendlyName") || dt.TableName.Equals(tablename, StringComparison.CurrentCultureIgnoreCase)) {
                    if (string.Equals((string)dt.ExtendedProperties["FriendlyName"], tablename, StringComparison.CurrentCultureIgnoreCase)
                            || dt.TableName.Equals(tablename, StringComparison.CurrentCultureIgnoreCase)) {
                        if ((string)dt.ExtendedProperties["QueryDefinition"] == query) {
                            return false;
                        } else {
                            // Relations are cleared first so that removing the table is not
                            // blocked by relations still referencing it. The break is required
                            // because the `Tables` collection is being enumerated and has just
                            // been modified.
                            dt.ChildRelations.Clear();
                            dt.ParentRelations.Clear();
                            dsv.Schema.Tables.Remove(dt);
                            break;
                        }
                    }
                }
            }
            OleDbConnection conn = new OleDbConnection();
            conn.ConnectionString = db.DataSourceViews[0].DataSource.ConnectionString;
            conn.Open();
            // The new table gets its name and query properties before `FillSchema`. The "Table"
            // mapping then directs the schema of the query result into this same table instead of
            // a new one.
            var dt2 = dsv.Schema.Tables.Add(tablename);
            dt2.ExtendedProperties["QueryDefinition"] = query;
            dt2.ExtendedProperties["QueryBuilder"] = "GenericQueryBuilder";
            dt2.ExtendedProperties["FriendlyName"] = tablename;
            OleDbDataAdapter da = new OleDbDataAdapter(query, conn);
            da.TableMappings.Add("Table", tablename);
            da.FillSchema(dsv.Schema, SchemaType.Mapped);
            conn.Close();
            // `AcceptChanges` marks the schema as unchanged locally, and `dsv.Update` sends the
            // altered view to the server.
            dt2.AcceptChanges();
            dsv.Update();
            return true;
        }

        /// <summary>
        /// For each of five source views that exist in the data source view as "dbo_" plus the
        /// name, it strips every non-key column. It then re-reads the columns from the view's
        /// current definition through the open shared `connection`. `view` is reassigned here,
        /// which the lookup methods also rely on.
        /// </summary>
        private static void UpdateDataSourceView() {
            wait.Message("Updating DataSourceView");
            view = db.DataSourceViews[0];
            string name;
            string sql;
            DataTable del;
            bool delete;
            name = "dim Company Attributes";
            if (view.Schema.Tables.Contains("dbo_" + name)) {
                del = view.Schema.Tables["dbo_" + name];
                // Removing a column inside `foreach` invalidates the enumerator, so after each
                // removal the goto restarts the scan. For example, with key `ID` and columns `A`,
                // `B`: pass one removes `A`, pass two removes `B`, and pass three finds only `ID`
                // and reaches the break.
                while (true) {
                    foreach (DataColumn column in del.Columns) {
                        delete = true;
                        // Primary key columns are kept so the key and any relations built on it
                        // survive the reload.
                        for (int i = 0; i < del.PrimaryKey.Length; i++) {
                            if (del.PrimaryKey[i].ColumnName == column.ColumnName) {
                                delete = false;
                                break;
                            }
                        }
                        if (delete) {
                            del.Columns.Remove(column);
                            goto repeat;
                        }
                    }
                    break;
                    repeat: ;
                }
                // Selecting all columns lets `FillSchema` add back every column the source view
                // now has. The mapping targets the existing "dbo_" table, so the columns are
                // merged into it with their current types.
                sql = "select * from [" + name + "]";
                OleDbDataAdapter da2 = new OleDbDataAdapter(sql, connection);
                da2.TableMappings.Add("Table", "dbo_" + name);
                da2.FillSchema(view.Schema, SchemaType.Mapped);
                del.AcceptChanges();
            }
            name = "dim Item Attributes";
            if (view.Schema.Tables.Contains("dbo_" + name)) {
                del = view.Schema.Tables["dbo_" + name];
                while (true) {
                    foreach (DataColumn column in del.Columns) {
                        delete = true;
                        for (int i = 0; i < del.PrimaryKey.Length; i++) {
                            if (del.PrimaryKey[i].ColumnName == column.ColumnName) {
                                delete = false;
                                break;
                            }
                        }
                        if (delete) {
                            del.Columns.Remove(column);
                            goto repeat;
                        }
                    }
                    break;
                    repeat: ;
                }
                sql = "select * from [" + name + "]";
                OleDbDataAdapter da3 = new OleDbDataAdapter(sql, connection);
                da3.TableMappings.Add("Table", "dbo_" + name);
                da3.FillSchema(view.Schema, SchemaType.Mapped);
                del.AcceptChanges();
            }
            name = "dim Artikel";
            if (view.Schema.Tables.Contains("dbo_" + name)) {
                del = view.Schema.Tables["dbo_" + name];
                while (true) {
                    foreach (DataColumn column in del.Columns) {
                        delete = true;
                        for (int i = 0; i < del.PrimaryKey.Length; i++) {
                            if (del.PrimaryKey[i].ColumnName == column.ColumnName) {
                                delete = false;
                                break;
                            }
                        }
                        if (delete) {
                            del.Columns.Remove(column);
                            goto repeat;
                        }
                    }
                    break;
                    repeat: ;
                }
                sql = "select * from [" + name + "]";
                OleDbDataAdapter da4 = new OleDbDataAdapter(sql, connection);
                da4.TableMappings.Add("Table", "dbo_" + name);
                da4.FillSchema(view.Schema, SchemaType.Mapped);
                del.AcceptChanges();
            }
            name = "dim Artikel Kleur";
            if (view.Schema.Tables.Contains("dbo_" + name)) {
                del = view.Schema.Tables["dbo_" + name];
                while (true) {
                    foreach (DataColumn column in del.Columns) {
                        delete = true;
                        for (int i = 0; i < del.PrimaryKey.Length; i++) {
                            if (del.PrimaryKey[i].ColumnName == column.ColumnName) {
                                delete = false;
                                break;
                            }
                        }
                        if (delete) {
                            del.Columns.Remove(column);
                            goto repeat;
                        }
                    }
                    break;
                    repeat: ;
                }
                sql = "select * from [" + name + "]";
                OleDbDataAdapter da4 = new OleDbDataAdapter(sql, connection);
                da4.TableMappings.Add("Table", "dbo_" + name);
                da4.FillSchema(view.Schema, SchemaType.Mapped);
                del.AcceptChanges();
            }
            name = "dim Sales Attributes";
            if (view.Schema.Tables.Contains("dbo_" + name)) {
                del = view.Schema.Tables["dbo_" + name];
                while (true) {
                    foreach (DataColumn column in del.Columns) {
                        delete = true;
                        for (int i = 0; i < del.PrimaryKey.Length; i++) {
                            if (del.PrimaryKey[i].ColumnName == column.ColumnName) {
                                delete = false;
                                break;
                            }
                        }
                        if (delete) {
                            del.Columns.Remove(column);
                            goto repeat;
                        }
                    }
                    break;
                    repeat: ;
                }
                sql = "select * from [" + name + "]";
                OleDbDataAdapter da5 = new OleDbDataAdapter(sql, connection);
                da5.TableMappings.Add("Table", "dbo_" + name);
                da5.FillSchema(view.Schema, SchemaType.Mapped);
                del.AcceptChanges();
            }
            // A single `Update` at the end pushes all five reloaded tables to the server together.
            view.Update();
        }

        private static bool LoadMerchandiseLevels() {
            // The static connection is closed, replaced and left open here. UpdateDataSourceView
            // reads through the same field.
            connection?.Close();
            connection = new OleDbConnection();
            connection.ConnectionString = db.DataSourceViews[0].DataSource.ConnectionString;
            connection.Open();
            // The `group by` over all three selected columns returns each distinct level once, and
            // the `No_ > 0` filter leaves out levels numbered zero or below. The connection string
            // is taken unchanged from the view's data source.
            OleDbCommand cmd = new OleDbCommand("select [No_], [Description], [Size] from [All$RetMerchandise Level] where [No_] > 0 group by [No_], [Description], [Size]", connection);
            OleDbDataReader dr = cmd.ExecuteReader();

            // The list is replaced, not appended to, so each call reflects only the current table
            // contents.
            MerchandiseLevels = new Collection<MerchandiseLevel>();
            int records = 0;
            while (dr.Read()) {
                records++;
                MerchandiseLevels.Add(new MerchandiseLevel(dr["No_"], dr["Description"], dr["Size"]));
            }
            dr.Close();
            // An empty table is treated as fatal. The exception message tells the user the table
            // must be filled first, so callers get an exception rather than a false return.
            if (records == 0) {
                throw new Exception("[All$RetMerchandise Level] is leeg !\nZorg ervoor dat deze gevuld is met de benodigde \"Merchandise Level\" gegevens vooraleer je verder kan.");
            }
            return true;
        }

        /// <summary>
        /// Same load as `LoadMerchandiseLevels`, but first shows the OLE DB Data Link dialog,
        /// prefilled through an ADODB connection with the view's connection string. The string the
        /// user confirms is used only for the shared `connection`. The data source itself is not
        /// modified here.
        /// </summary>
        private static bool LoadMerchandiseLevelsEdit() {
            // By the time the dialog can be cancelled, `connection` has already been replaced. A
            // false return therefore leaves a new, unopened connection in the shared field.
            connection?.Close();
            connection = new OleDbConnection();
            var dl = new DataLinksClass();
            var oConn = new ConnectionClass();
            oConn.ConnectionString = db.DataSourceViews[0].DataSource.ConnectionString;
            object CurrentConnection = oConn;
            // `PromptEdit` works on the object passed by reference, so the edited connection is
            // read back from `CurrentConnection` below.
            if (dl.PromptEdit(ref CurrentConnection) == false) {
                return false;
            }
            oConn = ((ConnectionClass)CurrentConnection);

            connection.ConnectionString = oConn.ConnectionString;
            connection.Open();
            OleDbCommand cmd = new OleDbCommand("select [No_], [Description], [Size] from [All$RetMerchandise Level] where [No_] > 0 group by [No_], [Description], [Size]", connection);
            OleDbDataReader dr = cmd.ExecuteReader();

            MerchandiseLevels = new Collection<MerchandiseLevel>();
            int records = 0;
            while (dr.Read()) {
                records++;
                MerchandiseLevels.Add(new MerchandiseLevel(dr["No_"], dr["Description"], dr["Size"]));
            }
            dr.Close();
            if (records == 0) {
                throw new Exception("[All$RetMerchandise Level] is leeg !\nZorg ervoor dat deze gevuld is met de benodigde \"Merchandise Level\" gegevens vooraleer je verder kan.");
            }
            return true;
        }

        /// <summary>
        /// A linear scan of the shared view that returns the first table whose `FriendlyName`
        /// matches exactly (case-sensitive), or null when none does. Tables without the property
        /// compare as null and are skipped.
        /// </summary>
        private static DataTable FindByFriendlyName(string friendly) {
            foreach (DataTable tab in view.Schema.Tables) {
                if (((string)tab.ExtendedProperties["FriendlyName"]) == friendly) {
                    return tab;
                }
            }
            return null;
        }
    }
}
