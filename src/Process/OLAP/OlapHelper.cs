/*
 * Keeps a tabular Analysis Services model in step with the application's SQL data sources.
 * getDatabase connects to the server and finds the model database, or builds one with a single
 * provider data source that points at the application database, and most operations here start
 * from it. addTable and GetTableResult turn a data source's stored XML schema into a table whose
 * partition queries the SQL table, then attach stored calculated columns, measures and
 * relationships. Relationships are named relation_<id> so they can be matched back to
 * tbl_DatasourceInterRelation rows, pruned by deleteMissedRelation and translated in error
 * messages. Changes are made on the local Database object and reach the server only when
 * odb.Update is called, usually after RequestRefresh marks what to reprocess.
 */
using static BLL.Process.CommonUtils;
using Microsoft.AnalysisServices;
using Microsoft.AnalysisServices.Tabular;
using Newtonsoft.Json;
using BLL.Process.DataProvider;
using BLL.Process.DataSource;
using EDMs;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Database = Microsoft.AnalysisServices.Tabular.Database;
using BLL.Log;

namespace BLL.Process.OLAP
{
    public class OlapHelper
    {
        /// <summary>
        /// Default model database name, used when the "daxModelBbName" setting is missing or empty.
        /// </summary>
        static string database = "solmerio";
        static string modelName = "solmerio-model";
        /// <summary>
        /// Name of the provider data source. Partitions look it up by this name in
        /// odb.Model.DataSources, so it must match the one that getDatabase adds.
        /// </summary>
        public static string dataSourceName = "solmerio-datasources";

        /// <summary>
        /// Connects the given server, then returns the database named by getDatabaseName, building
        /// it if it is absent. The caller owns the Server, disposes it, and must call Update to
        /// send any change.
        /// </summary>
        public static Microsoft.AnalysisServices.Tabular.Database getDatabase(Server server,DashboardAppDataEntities db)
        {
            connect(server);

            var dbname = getDatabaseName();
            Database odb = server.Databases.FindByName(dbname);
            if (odb == null)
            {
                // GetNewName yields a name not already used on the server, and it serves as both
                // the Name and the ID of the new database.
                string failoverName = server.Databases.GetNewName(dbname);
                var dbm = new Database()
                {
                    Name = failoverName,
                    ID = failoverName,
                    CompatibilityLevel = 1200,
                    StorageEngineUsed = StorageEngineUsed.TabularMetadata,
                    Model = new Model
                    {
                        Name = modelName,
                        Description = "مدل داده‌ای مربوط به داشبورد مدیریت صدف",
                    },
                };
                odb = dbm;

                var builder = new SqlConnectionStringBuilder(db.Database.Connection.ConnectionString);
                // Impersonation credentials come from app settings. A missing key becomes an empty
                // string, not null.
                var user = ConfigurationManager.AppSettings["olap-user"]?.ToString() ?? "";
                var pass = ConfigurationManager.AppSettings["olap-pass"]?.ToString() ?? "";
                var dataSourceDesc = odb.Model.DataSources;
                dataSourceDesc.Add(new ProviderDataSource
                {
                    Name = dataSourceName,
                    Timeout = 7200000,
                    Description = "اتصال به پایگاه داده داشبورد صدف",
                    ConnectionString = "Provider=SQLNCLI11;" + db.Database.Connection.ConnectionString,
                    ImpersonationMode = ImpersonationMode.ImpersonateAccount,
                    Account = user,
                    Password = pass
                });
                // Nothing here calls Update, so the new database is created on the server by the
                // caller's later odb.Update.
                server.Databases.Add(odb);

            }

            return odb;
        }

        /// <summary>
        /// Returns the configured model database name, or the default when the setting is missing
        /// or empty.
        /// </summary>
        public static string getDatabaseName()
        {
            var dbname = ConfigurationManager.AppSettings["daxModelBbName"]?.ToString() ?? "";
            if (string.IsNullOrEmpty(dbname))
            {
                dbname = database;
            }

            return dbname;
        }

        private static void connect(Server server)
        {
            // Without an "olap-connection" setting, the connection goes to a local server.
            var conn = ConfigurationManager.AppSettings["olap-connection"]?.ToString() ?? "DataSource=localhost";
            server.Connect(conn);
        }

        /// <summary>
        /// Relation id 42 gives "relation_42". deleteMissedRelation and replaceErrorDatasource
        /// parse this pattern back into the id.
        /// </summary>
        public static string GetRelationName(long relId)
        {
            return "relation_" + relId;
        }
        /// <summary>
        /// Turns one tbl_DatasourceInterRelation row into a SingleColumnRelationship on
        /// dbWithTable, replacing any relationship with the same name. It throws if either data
        /// source is missing, is not in DAX mode, or has no table in the model. The change stays
        /// local until the caller calls Update.
        /// </summary>
        public static void addRelationshipImpl(tbl_DatasourceInterRelation info,Database dbWithTable,DashboardAppDataEntities db)
        {
            var fromds = BLL.Process.DataProvider.TableForm.DatasourceColumns.Instance.datasources.FirstOrDefault(d => d.datasource.Id == info.LeftDatasourceId)?.datasource;
            var toDs = BLL.Process.DataProvider.TableForm.DatasourceColumns.Instance.datasources.FirstOrDefault(d => d.datasource.Id == info.RightDatasourceId)?.datasource;
            // The data sources used from here on are the ones read from db.
            fromds = db.tbl_DataSources.FirstOrDefault(m => m.Id == info.LeftDatasourceId);
            toDs = db.tbl_DataSources.FirstOrDefault(m => m.Id == info.RightDatasourceId);

            var fromtableName = getOlapTableName(fromds);
            var totableName = getOlapTableName(toDs);

            var fromTable = dbWithTable.Model.Tables.FirstOrDefault(m => m.Name == fromtableName);
            var toTable = dbWithTable.Model.Tables.FirstOrDefault(m => m.Name == totableName);

            // Both lookups run before any check, so the error message can name the side that is
            // missing.
            if (toDs == null)
            {
                throw new Exception(string.Format("منبع داده {0} وجود ندارد", info.RightDatasourceId));
            }
            if (fromds == null)
            {
                throw new Exception(string.Format("منبع داده {0} وجود ندارد", info.LeftDatasourceId));
            }
            //check if it is DAX data model
            if (toDs.ModelType != 1)
            {
                throw new Exception("منبع داده "+toDs.Name+"  باید در حالت DAX باشد");
            }
            //check if it is DAX data model
            if (fromds.ModelType != 1)
            {
                throw new Exception("منبع داده "+fromds.Name+"  باید در حالت DAX باشد");
            }
            //check if it is exist in DAX data model
            if (toTable == null)
            {
                throw new Exception("منبع داده " + toDs.Name + " در مدل DAX وجود ندارد");
            }
            //check if it is exist in DAX data model
            if (fromTable == null)
            {
                throw new Exception("منبع داده "+fromds.Name+" در مدل DAX وجود ندارد");
            }
            
            
                // Both column names must have the form "[id<digits>].[column]". If either does
                // not, no relationship is added and no error is raised.
                var m1 = Regex.IsMatch(info.LeftColumnName, @"^\[id\d+\]\.\[.*?\]$");
                var m2 = Regex.IsMatch(info.RightColumnName, @"^\[id\d+\]\.\[.*?\]$");
                if (m1 && m2)
                {
                    // Strips the qualifier, so "[id12].[Amount]" becomes "Amount", which is then
                    // looked up by name in the table's Columns.
                    var column1 = Regex.Replace(info.LeftColumnName, @"\[id\d+\]\.\[(.*?)\]", "$1");
                    var column2 = Regex.Replace(info.RightColumnName, @"\[id\d+\]\.\[(.*?)\]", "$1");

                    var r = new SingleColumnRelationship
                    {
                        Name = GetRelationName(info.Id),
                        FromColumn = info.Cardinality == 0 ? toTable.Columns[column2] : fromTable.Columns[column1],
                        ToColumn = info.Cardinality == 0 ? fromTable.Columns[column1] : toTable.Columns[column2],
                        FromCardinality = (info.Cardinality == 2 ? RelationshipEndCardinality.One : RelationshipEndCardinality.Many),
                        ToCardinality = RelationshipEndCardinality.One,
                        CrossFilteringBehavior = info.Direction == 0 ? CrossFilteringBehavior.BothDirections : CrossFilteringBehavior.OneDirection,
                        IsActive = info.IsActive,
                    };
                    // Removing the old relationship by name first lets an edited relation be
                    // applied again without a duplicate-name error.
                    if (dbWithTable.Model.Relationships.ContainsName(r.Name))
                    {
                        var oldRelation = dbWithTable.Model.Relationships[r.Name];
                        dbWithTable.Model.Relationships.Remove(oldRelation);
                    }
                    dbWithTable.Model.Relationships.Add(r);
                }
           
        }
        /// <summary>
        /// Marks each listed DAX data source whose TableName exists in the model for full refresh
        /// and logs it, then sends one ExpandFull update that processes them together. A null list
        /// still sends the update.
        /// </summary>
        public static void RequestRefresh(DashboardAppDataEntities db,List<tbl_DataSources> dsList,LogManager.RouteInfo routeInfo)
        {
            Timer timer = new Timer();
            using (Server srv = new Server())
            {
                var odb = getDatabase(srv, db);
                timer.step();

                if (dsList != null)
                {
                    dsList.Where(m => m.ModelType == 1).ToList().ForEach(delegate(tbl_DataSources ds)
                    {
                        if (odb.Model.Tables.Any(t => t.Name == ds.TableName))
                        {
                            odb.Model.Tables[ds.TableName].RequestRefresh(RefreshType.Full);
                            LogManager.Instance.Log(routeInfo, "OlapHelper", "RequestRefresh", "Ok",ds.Name,
                            new
                            {
                                ds.Id,
                                ds.ModelType,
                                ds.Name,
                                time = timer.ToString()
                            },db);
                            timer.step();
                        }
                    });
                }
                timer.step();
                odb.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);
                timer.step();
            }
        }

        /// <summary>
        /// Fully refreshes one interval's partition, falling back to the "P1" partition that
        /// GetTableResult creates, then updates the database. Non-DAX data sources and tables not
        /// present in the model are ignored.
        /// </summary>
        public static void RequestRefreshPartition(tbl_DataSources ds,int intervalFrtchId)
        {
            if (ds.ModelType != 1)
            {
                return;
            }
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            using (Server srv = new Server())
            {
                var odb = getDatabase(srv, db);
                var tableName = getOlapTableName(ds);
                Table table = odb.Model.Tables.FirstOrDefault(t => t.Name == tableName);
                if (table != null)
                {
                    // Partition names follow AddPartition's pattern, so interval 7 is
                    // "P-interval-7".
                    var par = table.Partitions.FirstOrDefault(m => m.Name == "P-interval-" + intervalFrtchId);
                    if (par == null)
                    {
                        par = table.Partitions.Find("P1");
                    }
                    par.RequestRefresh(RefreshType.Full);
                    odb.Update(UpdateOptions.Default);
                }
            }
        }
        /// <summary>
        /// Does nothing unless the DAX module is enabled. Otherwise it adds or replaces the
        /// relationship, requests an automatic refresh and updates the server, wrapping server
        /// errors in UserErrorException.
        /// </summary>
        public static void AddRelationWithProcess(tbl_DatasourceInterRelation info)
        {
            if (!CommonUtils.AppSettings.DaxModel())
            {
                return;
            }
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            using (Server srv = new Server())
            {
                var odb = getDatabase(srv, db);
                addRelationshipImpl(info, odb, db);
                // Automatic refresh lets the engine process only the objects that the relationship
                // change leaves unprocessed.
                odb.Model.RequestRefresh(RefreshType.Automatic);
                try
                {
                    odb.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);
                }
                catch (Exception ex)
                {
                    throw new UserErrorException(ex);
                }
            }
        }

        /// <summary>
        /// Sends the script text to the server through Server.Execute, then fully refreshes and
        /// updates the model. Calling getDatabase first connects srv and makes sure the model
        /// database object exists.
        /// </summary>
        public static Microsoft.AnalysisServices.XmlaResultCollection ExecScript(string json)
        {
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            using (Server srv = new Server())
            {
                var odb = getDatabase(srv, db);
                var result = srv.Execute(json);
                odb.Model.RequestRefresh(RefreshType.Full);
                odb.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);
                return result;
            }
        }

        /// <summary>
        /// Removes a data source's table from the model when the DAX module is enabled.
        /// </summary>
        public static void DeleteTableWithProcess(DashboardAppDataEntities db, tbl_DataSources ds)
        {
            if (!CommonUtils.AppSettings.DaxModel())
            {
                return;
            }
            using (Server srv = new Server())
            {
                var odb = getDatabase(srv, db);
                // deleteMissedRelation sends its own update first, so stale relationships and
                // tables are removed even when ds.TableName is not in the model.
                deleteMissedRelation(db, odb);
                if (odb.Model.Tables.Any(t => t.Name == ds.TableName))
                {
                    odb.Model.Tables.Remove(odb.Model.Tables[ds.TableName]);
                    
                    odb.Model.RequestRefresh(RefreshType.Full);
                    odb.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);

                }
            }

        }

        /// <summary>
        /// Rewrites server error text in user terms. "relation_&lt;id&gt;" becomes "&lt;left
        /// name&gt; - &lt;right name&gt;", and quoted table names that start with dsc_ become the
        /// data source's Name in quotes. A token with no matching row is left as it is.
        /// </summary>
        public static string replaceErrorDatasource(string message)
        {
            message = Regex.Replace(message, @"relation_(\d+)", (match) =>
            {
                if (string.IsNullOrEmpty(match.Groups[1]?.ToString()))
                {
                    return match.Groups[0].ToString();
                }
                // Opens a new context for each match. For example, "relation_15" with left source
                // "Sales" and right source "Customers" becomes "Sales - Customers".
                using (DashboardAppDataEntities dd = new DashboardAppDataEntities())
                {
                    var cid = int.Parse(match.Groups[1]?.ToString());
                    var relation = dd.tbl_DatasourceInterRelation.FirstOrDefault(x => x.Id == cid);
                    if (relation == null)
                    {
                        return match.Groups[0].ToString();
                    }
                    var c1 = dd.tbl_DataSources.FirstOrDefault(x => x.Id == relation.LeftDatasourceId)?.Name;
                    var c2 = dd.tbl_DataSources.FirstOrDefault(x => x.Id == relation.RightDatasourceId)?.Name;
                    return $"{c1} - {c2}";
                }
            });

            // Matches single-quoted names that start with dsc_, ignoring case. The lazy .*? stops
            // at the first closing quote, so "'dsc_a' and 'dsc_b'" gives two matches.
            Regex regex = new Regex("'(dsc_.*?)'", RegexOptions.IgnoreCase);
            string res = "";
            Match m = regex.Match(message);
            // lastPos marks the end of the text already copied into res. Each replaced match
            // appends the gap before it plus the new name. A skipped match stays in the gap and is
            // copied later, unchanged.
            int lastPos = 0;
            while (m.Success)
            {
                Group g = m.Groups[1];
                if (string.IsNullOrEmpty(g.Value))
                {
                    m = m.NextMatch();
                    continue;
                }
                using (DashboardAppDataEntities dd = new DashboardAppDataEntities())
                {
                    var ds = dd.tbl_DataSources.Where(n => n.TableName == g.Value).FirstOrDefault();
                    if (ds == null)
                    {
                        m = m.NextMatch();
                        continue;
                    }
                    res += message.Substring(lastPos, m.Index - lastPos);
                    
                    res += "'"+ds.Name+"'";
                }
                

                lastPos = m.Index + m.Length;
                m = m.NextMatch();
            }
            // Appends the tail after the last replacement. With no replacements, this is the whole
            // message.
            res += message.Substring(lastPos, message.Length - lastPos);

            return res;
           
        }
        /// <summary>
        /// Brings the model in line with db and sends an ExpandFull update, wrapping failures as
        /// UserErrorException. It drops relationships whose id no longer exists in
        /// tbl_DatasourceInterRelation, and tables whose name does not come out of getOlapTableName
        /// for any data source that has a TableName.
        /// </summary>
        private static void deleteMissedRelation(DashboardAppDataEntities db, Database odb)
        {
            // Expects every model relationship to follow GetRelationName's pattern; "relation_42"
            // becomes 42 here.
            var lr = odb.Model.Relationships.Select(m => int.Parse(m.Name.Replace("relation_", ""))).ToList();
            var rr = db.tbl_DatasourceInterRelation.Select(m => (int)m.Id).ToList();
            // Except keeps ids that are in the model but not in db. With model {1,2,3} and db
            // {2,3}, only relation_1 is removed.
            lr.Except(rr).ToList().ForEach(delegate(int item)
            {
                if (odb.Model.Relationships.Contains("relation_" + item))
                {
                    var r = odb.Model.Relationships["relation_" + item];
                    odb.Model.Relationships.Remove(r);
                }
            });

            // Loads only the three fields that getOlapTableName reads, then copies them into
            // detached tbl_DataSources objects so that names can be computed in memory.
            var tableLr = db.tbl_DataSources.Where(m => !string.IsNullOrEmpty(m.TableName))
                .Select(m => new { m.SystemType ,m.TableName,m.Id}).ToList().Select(m => new tbl_DataSources
                {
                    SystemType = m.SystemType,
                    TableName = m.TableName,
                    Id = m.Id
                });
            var tables = tableLr.Select(m => getOlapTableName(m)).ToList();
            // Calculated tables survive this step because CreateDatasourceFromForm stores their
            // "<id>_<name>" model name as a data source TableName.
            var lt = odb.Model.Tables.Select(m => m.Name).ToList().Where(m => !tables.Contains(m)).ToList();

            lt.ForEach(delegate(string item)
            {
                if (odb.Model.Tables.Any(t => t.Name == item))
                {
                    odb.Model.Tables.Remove(odb.Model.Tables[item]);
                }

            });
            try
            {
                odb.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);
            }
            catch (Exception ex)
            {
                throw new UserErrorException(ex);
            }

        }
        /// <summary>
        /// Drops the whole model database, then rebuilds it on a second connection. Regular DAX
        /// sources are added first, then calculated tables (SystemType 5) through
        /// addCalculatedTableImpl, with a log entry at each stage.
        /// </summary>
        public static void RebuildModel(LogManager.RouteInfo routeInfo)
        {
            using (Server srv = new Server())
            {
                connect(srv);
                Database odb = srv.Databases.FindByName(getDatabaseName());
                if (odb != null)
                {
                    // The drop is sent to the server by srv.Update.
                    odb.Drop(Microsoft.AnalysisServices.DropOptions.AlterOrDeleteDependents);
                    srv.Update();
                }
                LogManager.Instance.Log(routeInfo, "OlapHelper[RebuildModel]", "Drop Model", "Ok", "",
                JsonConvert.SerializeObject(new
                {
                }),null);
            }

            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            using (Server srv = new Server())
            {
                var odb = getDatabase(srv, db);
                // On the freshly built database, the ExpandFull update inside deleteMissedRelation
                // creates the database on the server before any tables are added.
                deleteMissedRelation(db, odb);
                db.tbl_DataSources.Where(m => m.ModelType == 1 && m.SystemType != 5).ToList().ForEach(delegate (tbl_DataSources ds)
                {


                // The data source with this Id is left out of the rebuild.
                if (ds.Id != 20637)
                {

                    // addTable returns early for MSSQL sources with interval fetch enabled, so
                    // those tables are not rebuilt here.
                    addTable(odb, db, ds);
                        LogManager.Instance.Log(routeInfo, "OlapHelper[RebuildModel]", "Add Table", "Ok", ds.Name,
                        JsonConvert.SerializeObject(new
                        {
                            ds.Id,
                            ds.ModelType,
                            ds.Name
                        }),null);
                }
                });


                // Regular tables are processed before calculated tables are built, because
                // calculated tables are built from DAX formulas.
                odb.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);

                //calculated tables
                db.tbl_DataSources.Where(m => m.SystemType == 5).ToList().ForEach(delegate (tbl_DataSources ds)
                {
                    // Only the first calculated-table row for each data source is used, and
                    // sources without such a row are skipped.
                    var item = db.tbl_OlapCalculatedTables.FirstOrDefault(x => x.DatasourceId == ds.Id);
                    if (item != null)
                    {
                        var model = new AddColumnModel()
                        {
                            id = item.Id,
                            datasourceId = (int)item.DatasourceId.Value,
                            formula = item.Formula,
                            name = item.Name
                        };
                        Debugger.LogString( $"### [addCalculatedTableImpl] {item.Name} {item.DatasourceId} {JsonConvert.SerializeObject(model)}");
                        // addCalculatedTableImpl opens its own context, server connection and
                        // transaction, and checks the module and the permissions again for
                        // routeInfo's user.
                        addCalculatedTableImpl(model, routeInfo.username, routeInfo);
                        LogManager.Instance.Log(routeInfo, "OlapHelper[RebuildModel]", "Add Table", "Ok", ds.Name,
                        JsonConvert.SerializeObject(new
                        {
                            ds.Id,
                            ds.ModelType,
                            ds.Name
                        }),null);
                    }



                });

                odb.Update(Microsoft.AnalysisServices.UpdateOptions.AlterDependents);
                LogManager.Instance.Log(routeInfo, "OlapHelper[RebuildModel]", "Process All", "Ok","", 
                JsonConvert.SerializeObject(new
                {
                }),null);

            }
        }

        /// <summary>
        /// Maps a tabular data type to the SQL type name stored in the schema XML. Any other type,
        /// String included, becomes "nvarchar". In a round trip, Decimal becomes "decimal", which
        /// TypeMap maps to Double.
        /// </summary>
        private static string GetType(DataType dataType)
        {
            if(dataType==DataType.Int64)
            {
                return "bigint";
            }
            if(dataType==DataType.Decimal)
            {
                return "decimal";
            }
            if(dataType==DataType.Boolean)
            {
                return "bit";
            }
            if(dataType==DataType.DateTime)
            {
                return "datetime";
            }
            if(dataType==DataType.Double)
            {
                return "float";
            }
            return "nvarchar";
        }
        /// <summary>
        /// Creates or updates the tbl_DataSources row for a model table. It builds a SchemaTable of
        /// the visible columns, serialises it as XML into Schema, and marks the row DAX (ModelType
        /// 1) with SystemType 5. Returns the row's Id.
        /// </summary>
        public static long CreateDatasourceFromForm(DashboardAppDataEntities db, ColumnCollection controls, string tableName, string datasourceName)
        {
            List<Microsoft.AnalysisServices.Tabular.Column> result =controls.ToList();

            DataTable schemaTable = new DataTable("SchemaTable");
            schemaTable.Columns.Add("ColumnName", typeof(string));
            schemaTable.Columns.Add("DataTypeName", typeof(string));
            schemaTable.Columns.Add("NumericPrecision", typeof(string));
            schemaTable.Columns.Add("NumericScale", typeof(string));
            schemaTable.Columns.Add("IsIdentity", typeof(string));
            schemaTable.Columns.Add("AllowDBNull", typeof(string));
            schemaTable.Columns.Add("ColumnSize", typeof(string));

            schemaTable.Columns.Add("Caption", typeof(string));

            var ds = db.tbl_DataSources.FirstOrDefault(m => m.TableName == tableName);
            var calculatedItems = new List<string>();
            if (ds != null)
            {
                // Hidden columns are skipped, and so are columns whose names match stored
                // calculated columns of this data source.
                calculatedItems = db.tbl_OlapCalculatedColumn.Where(m => m.DatasourceId == ds.Id).Select(m => m.Name).ToList();
            }

            foreach (var item in result)
            {
                if (item.IsHidden||calculatedItems.Any(m=>m==item.Name))
                {
                    continue;
                }
                DataRow row = schemaTable.NewRow();
                row["ColumnName"] = item.Name;
                row["DataTypeName"] = GetType(item.DataType);
                
                // Non-string columns get fixed precision 53, scale 1 and size 17. String columns
                // override these with 255, 255 and 4000 below.
                row["NumericPrecision"] = "53";
                row["NumericScale"] = "1";
                row["ColumnSize"] = "17";
                row["IsIdentity"] = "false";
                row["AllowDBNull"] = "true";

                row["Caption"] = item.Name;


                if (item.DataType == DataType.String)
                {
                    row["NumericPrecision"] = "255";
                    row["NumericScale"] = "255";
                    row["ColumnSize"] = "4000";

                }
                

                schemaTable.Rows.Add(row);
            }


            if (ds == null)
            {
                ds = new tbl_DataSources();
                db.tbl_DataSources.Add(ds);
            }
            // Falls back to the table name when no display name is given.
            ds.Name = datasourceName ?? tableName;
            ds.AutoReresh = int.MaxValue;
            ds.Owner = 0;
            ds.TableName = tableName;

            var writer = new StringWriter();
            schemaTable.WriteXml(writer);
            ds.Schema = writer.GetStringBuilder().ToString();
            ds.Type = 2;
            ds.ModelType = 1;
            ds.LastRefresh = DateTime.Now;
            ds.SystemType = 5;
            // The first SaveChanges gives a new row its Id before CalcSign computes the signature
            // from the row. The second SaveChanges stores that signature.
            db.SaveChanges();
            ds.Sign = BLL.Security.Integrity.Instance.CalcSign(ds);
            db.SaveChanges();
            return ds.Id;
        }

        /// <summary>
        /// Request for a calculated table: name, formula, data source id and row id, where an id of
        /// 0 means create a new row.
        /// </summary>
        public class AddColumnModel
        {
            public string name { get; set; }
            public string formula { get; set; }
            public bool isMeasure { get; set; }
            public int datasourceId { get; set; }
            public int id {  get; set; }
        }
        /// <summary>
        /// Throws a user-facing error when the DAX model module is not enabled in settings.
        /// </summary>
        public static void checkModule()
        {
            if (!CommonUtils.AppSettings.DaxModel())
            {
                throw new UserErrorException("ماژول مدل داده DAX باید به برنامه اضافه شود");
            }
        }
        /// <summary>
        /// Creates or updates a calculated table. The steps run in this order: check module and
        /// permissions, open a db transaction, get or create the row, build a table
        /// "&lt;id&gt;_&lt;name&gt;" with a calculated partition, process it so its columns exist,
        /// register a data source from those columns, rebuild relations, process again, then save
        /// and commit. Returns the model, the partition error message and the converted expression.
        /// </summary>
        public static object addCalculatedTableImpl(AddColumnModel model,string username,LogManager.RouteInfo routeInfo)
        {
            checkModule();
            Security.Permissions.HasPermissionForActionWithException(Security.Permissions.Types.DataSource, model.datasourceId, Security.Permissions.Actions.View,routeInfo?.username, routeInfo);
            Security.Permissions.HasFunctionalPermissionWithException(Security.Permissions.Permission.DataSourceAdd, routeInfo?.username, routeInfo);

            Debugger.LogString("### [addCalculatedTableImpl] "+JsonConvert.SerializeObject( model));
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                // The transaction covers the db writes, including the early SaveChanges and those
                // inside CreateDatasourceFromForm. Changes already sent to the Analysis Services
                // model are not undone by a rollback.
                var transation = db.Database.BeginTransaction();
                try
                {
                    var expression = BLL.Process.DataProvider.DaxUtils.replaceToDaxFormat(model.formula,null);
                    tbl_OlapCalculatedTables item = null;
                    if (model.id == 0)
                    {
                        item = new tbl_OlapCalculatedTables();
                        db.tbl_OlapCalculatedTables.Add(item);
                        item.Owner = Security.Users.getUserByUsername(username).Id;
                        item.Date = DateTime.Now;
                        // Saved at once so that item.Id is available for the table name.
                        db.SaveChanges();
                    }
                    else
                    {
                        item = db.tbl_OlapCalculatedTables.Find(model.id);
                    }
                    item.Name = model.name;
                    item.Formula = model.formula;
                    //tableName does always relates to a single datasource
                    using (Server srv = new Server())
                    {
                        var odb = getDatabase(srv, db);
                        // Item 8 named "Totals" gives table "8_Totals". A new name produces a new
                        // table rather than renaming the old one.
                        var tableName = item.Id + "_" + model.name;
                        var table = odb.Model.Tables.FirstOrDefault(m => m.Name == tableName);
                        if(table==null)
                        {
                            odb.Model.Tables.Add(table=new Table
                            {
                                Name = tableName,
                                Description = tableName,
                                Partitions = { new Microsoft.AnalysisServices.Tabular.Partition
                                {
                                    Name = "P1",
                                    Source = new Microsoft.AnalysisServices.Tabular.CalculatedPartitionSource(),
                                } },

                            });
                        }

                        ((CalculatedPartitionSource)table.Partitions[0].Source).Expression = expression;
                        table.RequestRefresh(RefreshType.Full);
                        // This first processing lets the engine infer the table's columns, which
                        // CreateDatasourceFromForm then reads from table.Columns.
                        odb.Update(UpdateOptions.ExpandFull);

                        var datasourceId = CreateDatasourceFromForm(db, table.Columns, tableName, model.name);
                        // Relations that touch this data source are removed before reprocessing
                        // and added back from db rows by DeleteAndAddRelations, which ignores
                        // failures for individual relations.
                        DeleteRelationsWithoutProcess(db, odb, datasourceId);
                        table.RequestRefresh(RefreshType.Full);
                        odb.Update(UpdateOptions.ExpandFull);
                        #region relations
                        DeleteAndAddRelations(db, odb, datasourceId);
                        #endregion
                        #region partition error
                        table.RequestRefresh(RefreshType.Full);
                        odb.Update(UpdateOptions.ExpandFull);
                        // The partition's error message after the last processing is returned to
                        // the caller instead of being thrown.
                        var message = table.Partitions.FirstOrDefault().ErrorMessage;
                        item.DatasourceId = datasourceId;
                        model.datasourceId=(int)datasourceId;
                        db.SaveChanges();
                        transation.Commit();
                        #endregion

                        // Clears the cached column data for this data source after the commit.
                        BLL.Process.DataProvider.TableForm.DatasourceColumns.Instance.Reset(datasourceId);

                        LogManager.Instance.Log(routeInfo, "OlapHelper", "addCalculatedTable", "Ok", null,
                        new
                        {
                            model = model,
                        },db);
                        return new
                        {
                            model = model,
                            message,
                            expression,
                        };

                    }

                }
                catch (Exception ex)
                {
                    // On any failure, the db transaction is rolled back and the exception is
                    // rethrown.
                    Debugger.LogException(ex);
                    transation.Rollback();
                    throw ex;
                }

            }

        }

        /// <summary>
        /// Syncs one data source with the model. For a non-DAX source, its table is removed, and a
        /// failure is logged but not thrown. For a DAX source, stale objects are pruned, the table
        /// is rebuilt through addTable and an ExpandFull update is sent.
        /// </summary>
        public static void AddTableWithProcess(DashboardAppDataEntities db,tbl_DataSources ds, LogManager.RouteInfo routeInfo)
        {
            if (ds.ModelType != 1)
            {
                //remove table if not dax
                try
                {
                    DeleteTableWithProcess(db, ds);
                    LogManager.Instance.Log(routeInfo, "OlapHelper", "AddTableWithProcess[DeleteTableWithProcess]", "Ok", ds.Name,
                    JsonConvert.SerializeObject(new
                    {

                        ds.Id,
                        ds.ModelType,
                        ds.Name
                    }),db);
                }
                catch(Exception ex)
                {
                    Debugger.LogException(ex);
                    LogManager.Instance.Log(routeInfo,"OlapHelper","AddTableWithProcess[DeleteTableWithProcess]","Failed",ds.Name,
                        JsonConvert.SerializeObject(new
                        {
                            
                            ds.Id,
                            ex.Message,
                            ds.ModelType,
                            ds.Name
                        }),db);
                }
                return;
            }
            Stopwatch s;s=Stopwatch.StartNew();
            // Holds cumulative milliseconds after each stage, logged as text such as "120, 340,
            // 360, 2100".
            List<long> counters;counters=new List<long>();
            using (Server srv = new Server())
            {
                var odb = getDatabase(srv,db);
                counters.Add(s.ElapsedMilliseconds);
                deleteMissedRelation(db, odb);
                counters.Add(s.ElapsedMilliseconds);
                addTable(odb, db, ds);
                counters.Add(s.ElapsedMilliseconds);
                odb.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);
                counters.Add(s.ElapsedMilliseconds);
                LogManager.Instance.Log(routeInfo, "OlapHelper", "AddTableWithProcess", "Ok", ds.Name,
                JsonConvert.SerializeObject(new
                {
                    ds.Id,
                    ds.ModelType,
                    ds.Name,
                    counters = string.Join(", ", counters)
                }),db);
            }
        }
        /// <summary>
        /// Adds a partition for one interval fetch, filtering SQL rows by _IntervalId. If the table
        /// does not exist yet, addTable creates it with this filter on its only partition "P1", and
        /// no interval partition is added.
        /// </summary>
        public static void AddPartition(tbl_DataSources ds, LogManager.RouteInfo routeInfo,int intervalFrtchId)
        {

            if (ds.ModelType != 1)
            {
                return;
            }

            LogManager.Instance.Log(routeInfo, "OlapHelper", "AddPartition [call]", "Ok", ds.Name,
                new
                {

                    ds.Id,
                    ds.ModelType,
                    ds.Name,
                },null);

            Timer timer = new Timer();
            // Interval 7 gives "WHERE _IntervalId = 7", which is appended to the partition query.
            var where = "WHERE _IntervalId = "+ intervalFrtchId;
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            using (Server srv = new Server())
            {
                var odb = getDatabase(srv, db);
                timer.step();

                var tableName = getOlapTableName(ds);
                var table = odb.Model.Tables.FirstOrDefault(t => t.Name == tableName);
                //subtable not support in table partition
                if (table == null)
                {
                    //create table
                    addTable(odb, db, ds, true, where);
                    timer.step();
                    odb.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);
                    timer.step();
                    LogManager.Instance.Log(routeInfo, "OlapHelper", "AddPartition [add table first time]", "Ok", ds.Name,
                    new
                    {
                        ds.Id,
                        ds.ModelType,
                        ds.Name,
                        where = where,
                        intervalFrtchId,
                        time=timer.ToString()
                    },null);
                    return;
                }
                var getColumns = getCoulmnNames(db, ds);
                // Each column name is bracket-quoted with any ] doubled, so a]b becomes [a]]b].
                var columns = string.Join(", ", getColumns.Select(m => "[" + m.value?.Replace("]", "]]") + "]").ToList());


                // Unlike the query in GetTableResult, this one has no NOLOCK hint.
                var tquery = $"select {columns} from [{"dbo"}].[{ds.TableName?.Replace("]", "]]")}] {where}";
                var partition = new Microsoft.AnalysisServices.Tabular.Partition()
                {
                    Name = "P-interval-" + intervalFrtchId,
                    Source = new Microsoft.AnalysisServices.Tabular.QueryPartitionSource()
                    {
                        DataSource = odb.Model.DataSources[dataSourceName],
                        Query = tquery,
                    }
                };
                timer.step();
                table.Partitions.Add(partition);
                timer.step();
                partition.RequestRefresh(RefreshType.Full);
                timer.step();
                odb.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);
                timer.step();
                LogManager.Instance.Log(routeInfo, "OlapHelper", "AddPartition", "Ok", ds.Name,
                new
                {
                    ds.Id,
                    ds.ModelType,
                    ds.Name,
                    where = where,
                    intervalFrtchId,
                    time=timer.ToString()
                },null);
            }
        }

        /// <summary>
        /// Removes one interval's partition and updates the model. Does nothing for non-DAX
        /// sources, a missing table or a missing partition.
        /// </summary>
        public static void DeletePartition(tbl_DataSources ds, LogManager.RouteInfo routeInfo, int intervalFrtchId)
        {

            if (ds.ModelType != 1)
            {
                return;
            }

            Timer timer = new Timer();
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            using (Server srv = new Server())
            {
                timer.step();
                var odb = getDatabase(srv, db);
                timer.step();

                var tableName = getOlapTableName(ds);
                var table = odb.Model.Tables.FirstOrDefault(t => t.Name == tableName);
                //subtable not support in table partition
                if (table == null)
                {
                    return;
                }
                var par = table.Partitions.FirstOrDefault(m => m.Name == "P-interval-"+ intervalFrtchId);
                if (par != null)
                {
                    par?.RequestRefresh(RefreshType.Full);
                    table.Partitions.Remove(par);
                    odb.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);
                    timer.step();
                    LogManager.Instance.Log(routeInfo, "OlapHelper", "DeletePartition", "Ok", ds.Name,
                        new
                        {
                            ds.Id,
                            ds.ModelType,
                            ds.Name,
                            intervalFrtchId,
                            time = timer.ToString()
                        },null);
                }

            }
        }

        /// <summary>
        /// Rebuilds one data source's table in the model. It removes any table with the same name,
        /// adds a new one from GetTableResult, attaches calculated columns and measures, re-adds
        /// relations and marks the table for full refresh. It does not call Update.
        /// </summary>
        private static void addTable(Database odb,DashboardAppDataEntities db, tbl_DataSources ds, bool ignoreIntervalFetchCheck = false, string where = "")
        {

            var tableName = getOlapTableName(ds);
            var tableExist = odb.Model.Tables.Any(t => t.Name == tableName);
            // MSSQL sources with interval fetch enabled are left alone unless
            // ignoreIntervalFetchCheck is set.
            if (ds.Type == DataSources.Types.MSSQL && !ignoreIntervalFetchCheck)
            {
                if (new DataSourceAddMsOlap(ds, null)?.intervalFetch?.enable == true)
                {
                    return;
                }
            }

            if (tableExist)
            {
                // Removing the old table first frees the name, so GetNewName in GetTableResult can
                // reuse tableName.
                odb.Model.Tables.Remove(odb.Model.Tables[tableName]);
            }

            var table = GetTableResult(db,ds, odb, where,tableName);
            odb.Model.Tables.Add(table);

            db.tbl_OlapCalculatedColumn.Where(m => m.DatasourceId == ds.Id).ToList().ForEach(delegate (tbl_OlapCalculatedColumn item)
            {
                // ColumnType 0 makes a calculated column whose formula is converted with ds as
                // context. ColumnType 1 makes a measure converted without a data source.
                if (item.ColumnType == 0)
                {
                    table.Columns.Add(new CalculatedColumn
                    {
                        Name = item.Name,
                        Expression = DaxUtils.replaceToDaxFormat(item.Formula,ds),
                    });
                }
                if (item.ColumnType == 1)
                {
                    table.Measures.Add(new Measure
                    {
                        Name = item.Name,
                        Expression = DaxUtils.replaceToDaxFormat(item.Formula,null),
                    });
                }
            });
            // Must run after Tables.Add, because addRelationshipImpl looks up both tables in the
            // model. Relations whose other table is absent fail silently.
            DeleteAndAddRelations(db, odb, ds.Id);      
            
            table.RequestRefresh(RefreshType.Full);

        }
        /// <summary>
        /// Usually returns the SQL table name. For SystemType 6 or 8 sources on
        /// "dsc_Time_Datasource", the id is appended, so id 31 gives "dsc_Time_Datasource_31" and
        /// each such source gets its own model table.
        /// </summary>
        public static string getOlapTableName(tbl_DataSources ds)
        {
            var isSubtable = (ds.SystemType == 6 || ds.SystemType == 8) && ds.TableName == "dsc_Time_Datasource";
            var tableName = ds.TableName;
            if (isSubtable)
            {
                tableName = ds.TableName + "_" + ds.Id;

            }

            return tableName;      
        }
        /// <summary>
        /// Adds or replaces every relation that touches data source id, ignoring failures such as a
        /// missing table or a non-DAX side. All relation rows are loaded and then filtered in
        /// memory.
        /// </summary>
        public static void DeleteAndAddRelations(DashboardAppDataEntities db, Database odb, long id)
        {
            var relations = db.tbl_DatasourceInterRelation.ToList().Where(m=>id==m.LeftDatasourceId||id==m.RightDatasourceId).ToList();
            relations.ForEach(delegate (tbl_DatasourceInterRelation info)
            {
                try
                {
                    addRelationshipImpl(info, odb, db);
                }
                catch(Exception)
                {
                }
            });
        }
        
        /// <summary>
        /// Removes from the model each relationship row that references the data source, without
        /// updating the server.
        /// </summary>
        public static void DeleteRelationsWithoutProcess(DashboardAppDataEntities db, Database odb,long datasourceId)
        {
            db.tbl_DatasourceInterRelation.Where(m => m.LeftDatasourceId == datasourceId || m.RightDatasourceId == datasourceId).ToList().ForEach(delegate (tbl_DatasourceInterRelation m)
            {
                DeleteRelationWithoutProcess(m, db, odb);
            });
        }
        /// <summary>
        /// Builds a Table without adding it. It has one "P1" partition that reads from
        /// dbo.&lt;TableName&gt; WITH (NOLOCK) plus the optional where clause, and one data column
        /// per schema column, typed by TypeMap.
        /// </summary>
        public static Table GetTableResult(DashboardAppDataEntities db, tbl_DataSources ds, Database dbWithTable, string where, string tableName)
        {
            var getColumns = getCoulmnNames(db, ds);

             var columns = string.Join(", ", getColumns.Select(m => "[" + m.value?.Replace("]", "]]") + "]").ToList());

            string query;
            query = $"select {columns} from [{"dbo"}].[{ds.TableName?.Replace("]", "]]")}] WITH (NOLOCK) {where}";
            Debugger.LogString("### addTable name=" + ds.Name + " query=" + query);
            var table = new Table
            {
                Name = dbWithTable.Model.Tables.GetNewName(tableName),
                Description = ds.Name,
                Partitions = { new Microsoft.AnalysisServices.Tabular.Partition
                {
                    Name = "P1",
                    Source = new Microsoft.AnalysisServices.Tabular.QueryPartitionSource()
                    {
                        DataSource = dbWithTable.Model.DataSources[dataSourceName],
                        Query = query,
                    }
                } },

            };
            getColumns.ToList().ForEach(delegate (KeyValue m)
            {

                table.Columns.Add(new Microsoft.AnalysisServices.Tabular.DataColumn
                {
                    Name = m.value,
                    DataType = TypeMap(m.key),
                    SourceColumn = m.value,
                });
            });
            return table;
        }
        /// <summary>
        /// Reads the stored schema XML and returns (SQL type, column name) pairs, leaving out
        /// varbinary columns. For SystemType 1 or 2, the form model is loaded; Caption is computed
        /// from it, but the returned value is always ColumnName.
        /// </summary>
        private static List<KeyValue> getCoulmnNames(DashboardAppDataEntities db, tbl_DataSources ds)
        {
            DataSet dset = new DataSet();
            Debugger.LogString(ds.Name);
            dset.ReadXml(new StringReader(ds.Schema));
            DataTable schemaTable = dset.Tables["SchemaTable"];

            Forms.Model formModel = null;
            if (ds.SystemType == 1 || ds.SystemType == 2)
            {
                //get form model
                var tName = Forms.Tables.GetRootTableNameFromChildTableName(ds.TableName);
                var form =db.tbl_Forms.FirstOrDefault(m => m.TableName.Equals(tName));
                if (form != null)
                {
                    formModel = Newtonsoft.Json.JsonConvert.DeserializeObject<Forms.Model>(form?.Detail);
                }
            }

            var items = schemaTable.AsEnumerable().Select(m =>
            {
                var name = m["ColumnName"]?.ToString();
                if (formModel!=null)
                {
                    name = m["Caption"]?.ToString()??name;
                }
                return new
                {
                    
                    name = m["ColumnName"]?.ToString(),
                    type = m["DataTypeName"]?.ToString(),
                    size = m["ColumnSize"]?.ToString(),
                    Caption= name,
                };
            }).ToList()
                //skip binary types
                .Where(m=>m.type!="varbinary")
                .Select(m => new KeyValue()
                {
                    key = m.type,
                    value = m.name,
                }).ToList();
            return items;
        }
        /// <summary>
        /// Int64, Double and Decimal count as numeric; every other type does not.
        /// </summary>
        public static bool IsNumber(DataType t)
        {
            switch (t)
            {
                case DataType.Int64:
                case DataType.Double:
                case DataType.Decimal:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps SQL type names to tabular types. decimal, numeric, float and real become Double,
        /// money becomes Decimal, and image, varbinary and sql_variant become Variant.
        /// </summary>
        private static Dictionary<string, DataType> dataTypes = new Dictionary<string, DataType>() {
            { "bigint",  DataType.Int64},
            { "binary",  DataType.Int64},
            { "bit",  DataType.Boolean},

            { "char",  DataType.String},
            { "date",  DataType.DateTime},
            { "datetime", DataType.DateTime},
            { "datetime2",  DataType.DateTime},
            { "datetimeoffset",  DataType.DateTime},

            { "decimal",  DataType.Double},
            { "float", DataType.Double},
            { "geography",  DataType.Int64},
            { "geometry", DataType.Int64},
            { "hierarchyid",  DataType.Int64},


            { "image",  DataType.Variant},
            { "int",  DataType.Int64},
            { "money",  DataType.Decimal},
            { "nchar",  DataType.String},

            { "ntext",  DataType.String},
            { "numeric",  DataType.Double},
            { "nvarchar", DataType.String},
            { "real", DataType.Double},

            { "smalldatetime",  DataType.DateTime},
            { "smallint",  DataType.Int64},
            { "smallmoney",  DataType.Decimal},
            { "sql_variant", DataType.Variant},

            { "sysname", DataType.String},
            { "text",  DataType.String},
            { "time",  DataType.DateTime},
            { "timestamp", DataType.Int64},

            { "tinyint", DataType.Int64},
            { "uniqueidentifier", DataType.String},
            { "varbinary", DataType.Variant},
            { "varchar",  DataType.String},

            { "xml",  DataType.String},
        };

        public static DataType TypeMap(string sqlType)
        {
            // Strips size suffixes, so "nvarchar(50)" becomes "nvarchar" and "decimal(18,2)"
            // becomes "decimal". Other suffixed names such as "varchar(50)" are not in the
            // dictionary and map to Unknown.
            sqlType = Regex.Replace(sqlType, @"(nvarchar).*", "$1");
            sqlType = Regex.Replace(sqlType, @"(decimal).*", "$1");
            sqlType = Regex.Replace(sqlType, @"(float).*", "$1");

            if (dataTypes.ContainsKey(sqlType))
            {
                return dataTypes[sqlType];
            }
            else
            {
                return DataType.Unknown;
            }
        }
        /// <summary>
        /// Removes the relationship and refreshes and updates the model only when something was
        /// actually removed, wrapping server errors in UserErrorException.
        /// </summary>
        public static void DeleteRelationWithProcess(tbl_DatasourceInterRelation info)
        {
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            using (Server srv = new Server())
            {
                var odb = getDatabase(srv,db);
                if (DeleteRelationWithoutProcess(info, db, odb))
                {
                    odb.Model.RequestRefresh(RefreshType.Automatic);
                    try
                    {
                        odb.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);
                    }
                    catch (Exception ex)
                    {
                        throw new UserErrorException(ex);
                    }
                }

            }
        }
        /// <summary>
        /// Returns true and removes the relationship locally only when the DAX module is enabled,
        /// both data sources exist in DAX mode, and relation_&lt;id&gt; exists in the model.
        /// </summary>
        public static bool DeleteRelationWithoutProcess(tbl_DatasourceInterRelation info,DashboardAppDataEntities db,Database odb) {
            if (!CommonUtils.AppSettings.DaxModel())
            {
                return false;
            }
            var el = db.tbl_DataSources.Find((long)info.LeftDatasourceId) ?.ModelType == 1;
            var er = db.tbl_DataSources.Find((long)info.RightDatasourceId) ?.ModelType == 1;
            if (!el || !er)
            {
                return false;
            }
            if (!odb.Model.Relationships.Contains(GetRelationName(info.Id)))
            {
                return false;
            }
            var r = odb.Model.Relationships[GetRelationName(info.Id)];
            odb.Model.Relationships.Remove(r);
            return true;
        }
    }
}
