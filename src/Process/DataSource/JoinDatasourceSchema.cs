/*
 * Keeps a joined data source up to date. Its definition comes from the data source's Detail text,
 * which lists the source data sources and optional partition groups. NeedRefresh asks
 * RefreshManager which sources or partitions are stale, refreshes them in parallel, and caches the
 * answer in RefreshNeededDatasources. CreateTableAndSaveData reads that cache to rebuild the whole
 * join table or only the affected partitions. GetSchema and CreateTableAndSaveData both run the
 * join script through SqlServerSchema as an MSSQL query against the database behind the entity
 * context. The force flag switches saving to a full rebuild.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BLL.Log;
using EDMs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static BLL.Process.DataSources;
using static BLL.Process.DataSource.SqlServerSchema;

namespace BLL.Process.DataSource
{
    /// <summary>
    /// Implements IGetSchema for a join. NeedRefresh should run before CreateTableAndSaveData,
    /// although CreateTableAndSaveData calls it itself when the cache is empty.
    /// </summary>
    public class JoinDatasourceSchema : IGetSchema,IDisposable
    {
        private readonly JoinDatasourseModel model;
        /// <summary>
        /// Source data source ids taken from model.selectedDs, in the same order, so other lists
        /// can be matched to them by position.
        /// </summary>
        private readonly List<int> listOfDs;
        private readonly string SessionUsername;
        /// <summary>
        /// Null until NeedRefresh gets past its schedule check. After that it holds one entry per
        /// refresh group.
        /// </summary>
        private List<JoinDatasourceRefreshRequest> RefreshNeededDatasources;
        private readonly tbl_DataSources Datasource;
        private readonly DashboardAppDataEntities db;

        /// <summary>
        /// Set by the constructor, or by NeedRefresh when the script uses global variables. When
        /// true, CreateTableAndSaveData rebuilds the full table.
        /// </summary>
        private bool force;

        public JoinDatasourceSchema(tbl_DataSources ds, string SessionUsername, bool force = false)
        {
            this.force = force;
            model = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<JoinDatasourseModel>(ds.Detail);
            this.SessionUsername = SessionUsername;
            Datasource = ds;
            db = new DashboardAppDataEntities();
            // An entry such as "12-3" becomes 12. An entry without the digits-dash-digits form is
            // left as it is, so it must already be a plain integer or int.Parse throws.
            listOfDs = model.selectedDs.Select(m => int.Parse(Regex.Replace(m, @"(\d+)-\d+", "$1"))).ToList();
        }

        private System.Threading.CancellationToken cancellationToken;
        public void setCancellationToken(System.Threading.CancellationToken cancellationToken)
        {
            this.cancellationToken = cancellationToken;
        }

        public async Task<bool> NeedRefresh(LogManager.RouteInfo routeInfo)
        {
            // A scheduled join reports no refresh unless forced. This returns before the cache is
            // filled.
            if (model.isSchedule && !force)
                return false;
            RefreshNeededDatasources = await GetRefreshNeededDatasources();
            var result = false;
            // True when any group has any source with at least one NeedUpdate flagged Update.
            if (RefreshNeededDatasources.Where(m => m.DatasourcePartition.Count(n => n.Item2.Count(k => k.Update) > 0) > 0).Count() > 0)
            {
                result = true;
            }

            if (result)
            {
                var taskList = new List<Task>();
                for (var index = 0; index < RefreshNeededDatasources.Count; index++)
                {
                    var item = RefreshNeededDatasources[index];
                    for (var index1 = 0; index1 < item.DatasourcePartition.Count; index1++)
                    {
                        var valueTuple = item.DatasourcePartition[index1];
                        int datasourceId = valueTuple.Item1;
                        var needUpdates = valueTuple.Item2;
                        if (needUpdates != null)
                        {
                            for (int i = 0; i < needUpdates.Count; i++)
                            {
                                var needUpdate = needUpdates[i];
                                if (needUpdate.Update)
                                {
                                    // Starts one refresh per flagged source or partition.
                                    // datasourceId and needUpdate are declared inside the loops,
                                    // so each task captures its own values. Index -1 stands for
                                    // the whole data source and is sent as a null PartitionIndex.
                                    taskList.Add(Task.Run(async () =>
                                    {
                                        await RefreshManager.GetInstance().Refresh(new RefreshManager.Request
                                        { DatasourceId = datasourceId, SessionUsername = SessionUsername, PartitionIndex = needUpdate.Index != -1 ? needUpdate.Index : (int?)null }, false, routeInfo);

                                    }));
                                }
                            }
                        }
                    }
                }

                // All source refreshes finish before this method returns true, so the join is
                // built from refreshed data.
                await Task.WhenAll(taskList);
            }
            if (!result)
            {
                // Reached only when no source is stale. A script that references global variables
                // always forces a full rebuild. Setting force makes CreateTableAndSaveData take
                // that path.
                var globalVariable = GetGloabalVariablesInQuery(string.IsNullOrEmpty(model.script) ? model.GetScript() : model.script);
                if (globalVariable != null && globalVariable.Count > 0)
                {
                    force = true;
                    return true;
                }
                else
                {
                    // Turns true when a source's data is at least as new as the join's own last
                    // refresh.
                    var request = false;
                    for (var index = 0; index < RefreshNeededDatasources.Count; index++)
                    {
                        var item = RefreshNeededDatasources[index];
                        for (var index1 = 0; index1 < item.DatasourcePartition.Count; index1++)
                        {
                            var valueTuple = item.DatasourcePartition[index1];
                            int datasourceId = valueTuple.Item1;
                            var needUpdates = valueTuple.Item2;
                            for (var index2 = 0; index2 < needUpdates.Count; index2++)
                            {
                                var needUpdate = needUpdates[index2];
                                if (!needUpdate.Update)
                                {
                                    DateTime? d = null;
                                    if (needUpdate.Index == -1)
                                        d = db.tbl_DataSources.Find((long)datasourceId)?.LastRefresh;
                                    else
                                        d = db.tbl_DataSources.Find((long)datasourceId)?.tbl_Partitions.FirstOrDefault(m => m.PartitionIndex == needUpdate.Index)?.LastRefresh;

                                    // Example: source refreshed at 10:05 and join at 10:00, so the
                                    // entry is flagged Update. No source refresh starts here, but
                                    // CreateTableAndSaveData now treats the group as changed.
                                    if (d != null && Datasource.LastRefresh != null && d >= Datasource.LastRefresh)
                                    {
                                        needUpdate.Update = true;
                                        request = true;
                                    }
                                }
                            }
                        }
                    }

                    if (request)
                    {
                        return true;
                    }

                }
            }

            return result;
        }

        private async Task<List<JoinDatasourceRefreshRequest>> GetRefreshNeededDatasources()
        {
            // A staleness check starts at once for every listed source. The no-partition branch
            // and any -4 group reuse these tasks.
            var tList = listOfDs.Select(m =>
                    RefreshManager.NeedRefresh(m, db))
                .ToList();
            if (model.partitions == null || model.partitions.Count == 0)
            {
                // Task.WhenAll keeps input order, so result index matches listOfDs index.
                List<Tuple<int, List<RefreshManager.NeedUpdate>>> result = (await Task.WhenAll(tList)).Select((m, index) => new Tuple<int, List<RefreshManager.NeedUpdate>>(listOfDs[index], m)).ToList();
                return new List<JoinDatasourceRefreshRequest>
                {
                    new JoinDatasourceRefreshRequest()
                    {
                        // -1 marks a single group that covers the whole join.
                        PartitionIndex =  - 1,
                        DatasourcePartition = result
                    }
                };
            }
            var tasks = model.partitions.Select((m,index) =>
            {

                var result = new List<Tuple<int, Task<List<RefreshManager.NeedUpdate>>>>();
                // A -3 group checks only its own sources, and for partitioned sources only the
                // partitions marked check. A -4 group reuses the all-source checks. Any other
                // value gives an empty list, so that group is never flagged.
                if (m.autoRefresh == -3)
                {
                    m.datasources.ForEach(n =>
                    {
                        int datasourceId = int.Parse(Regex.Replace(n.id, @"(\d+)-\d+", "$1"));
                        if (n.partitions == null || n.partitions.Count == 0)
                        {
                            result.Add(new Tuple<int, Task<List<RefreshManager.NeedUpdate>>>(datasourceId, RefreshManager.NeedRefresh(datasourceId, db)));
                        }
                        else
                        {
                            var selectedPartition = n.partitions.Where(k => k.check).Select(k => k.index).ToList();
                            result.Add(new Tuple<int, Task<List<RefreshManager.NeedUpdate>>>(datasourceId, RefreshManager.NeedRefresh(datasourceId, db, selectedPartition)));

                        }
                    });
                }
                else if (m.autoRefresh == -4)
                    result = tList.Select((t, f) => new Tuple<int, Task<List<RefreshManager.NeedUpdate>>>(listOfDs[f], t)).ToList();

                return result;
            }).ToList();

            var result1List = new List<JoinDatasourceRefreshRequest>();

            int i = 0;
            // Groups are awaited one after another. PartitionIndex records the group's position in
            // model.partitions.
            while (i < tasks.Count)
            {
                var teskResult = await Task.WhenAll(tasks[i].Select(m => m.Item2).ToList());
                var datasourcesResult = tasks[i].Select((t, index) => new Tuple<int, List<RefreshManager.NeedUpdate>>(t.Item1, teskResult[index])).ToList();
                result1List.Add(new JoinDatasourceRefreshRequest()
                {
                    DatasourcePartition = datasourcesResult,
                    PartitionIndex = i
                });
                i++;
            }

            return result1List;
        }


        public async Task<DataTable> GetSchema()
        {
            // The query runs with the connection details of the application's own entity context.
            var builder = new System.Data.SqlClient.SqlConnectionStringBuilder(db.Database.Connection.ConnectionString);
            // With no partition groups, AutoRefresh "0" asks for a single table. Otherwise "-2" is
            // used, and the groups travel serialized in schedulePartition.
            var MsOlapModel = new DataSourceAddMsOlap()
            {
                Query = string.IsNullOrEmpty(model.script) ? model.GetScript() : model.script,
                Host = builder.DataSource,
                Database = builder.InitialCatalog,
                Username = builder.UserID,
                Password = builder.Password,
                Authentication = 0,
                schedulePartition = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(model.partitions),
                AutoRefresh = model.partitions == null || model.partitions.Count == 0 ? "0" : "-2",
                CollationDefault = 1,
                Id = Datasource.Id,
                Type = Types.MSSQL
            };

            var sqlDs = new SqlServerSchema(MsOlapModel, SessionUsername, force);
            var result = await sqlDs.GetSchema();
            sqlDs.Dispose();

            return result;
        }
        public async Task CreateTableAndSaveData(string TableName, LogManager.RouteInfo routeInfo)
        {
            // Fills the cache on demand. For a scheduled, unforced join it stays null and nothing
            // is saved below.
            if (RefreshNeededDatasources == null)
                await this.NeedRefresh(routeInfo);
            var builder = new System.Data.SqlClient.SqlConnectionStringBuilder(db.Database.Connection.ConnectionString);
            var MsOlapModel = new DataSourceAddMsOlap()
            {
                Query = string.IsNullOrEmpty(model.script) ? model.GetScript() : model.script,
                Host = builder.DataSource,
                Database = builder.InitialCatalog,
                Username = builder.UserID,
                Password = builder.Password,
                Authentication = 0,
                schedulePartition = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(model.partitions),
                AutoRefresh = model.partitions == null || model.partitions.Count == 0 ? "0" : "-2",
                CollationDefault = 1,
                Type = Types.MSSQL,
                Id = Datasource.Id
            };
            // The forced path builds the whole table in one pass, whatever is in the cache.
            if (force)
            {
                var sqlDs0 = new SqlServerSchema(MsOlapModel, SessionUsername, true);
                await sqlDs0.GetSchema();
                await sqlDs0.CreateTableAndSaveData(TableName, routeInfo);
            }
            else
            {
                for (int i = 0; i < (RefreshNeededDatasources?.Count ?? 0); i++)
                {
                        var item1 = RefreshNeededDatasources[i];
                        // Skips groups in which no source or partition is flagged Update.
                        if (item1.DatasourcePartition.Count(m => m.Item2.Count(n => n.Update) > 0) > 0)
                        {
                            if (item1.PartitionIndex == -1)
                            {
                                // A -1 group means no partition groups exist, so the whole table
                                // is rebuilt.
                                var sqlDs = new SqlServerSchema(MsOlapModel, SessionUsername, false);
                                await sqlDs.GetSchema();
                                await sqlDs.CreateTableAndSaveData(TableName, routeInfo);
                            }
                            else
                            {
                                // This is set on the shared model, so it carries over to every
                                // later iteration.
                                MsOlapModel.AutoRefresh = "-2";
                                // Only the partition matching this group's position is rebuilt.
                                var sqlDs = new SqlServerSchema(MsOlapModel, SessionUsername, false, item1.PartitionIndex);
                                await sqlDs.GetSchema();
                                await sqlDs.CreateTableAndSaveData(TableName, routeInfo);
                            }
                        }
                }
            }
        }

        public void Dispose()
        {
        }
        /// <summary>
        /// One refresh group: PartitionIndex is -1 for the whole join or the group's position.
        /// DatasourcePartition pairs each source id with its NeedUpdate list.
        /// </summary>
        public class JoinDatasourceRefreshRequest
        {
            public int PartitionIndex { get; set; }
            public List<Tuple<int, List<RefreshManager.NeedUpdate>>> DatasourcePartition { get; set; }
        }
    }
}
