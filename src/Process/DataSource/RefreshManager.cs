/*
 * Decides whether datasources are due for a refresh and runs refreshes one at a time per
 * datasource. NeedRefresh compares the stored last-refresh time with the auto-refresh minutes. It
 * returns one NeedUpdate per scheduled partition, or a single entry with Index -1 for a whole
 * datasource, and a join datasource is due when any of its members is. Refresh runs on the shared
 * singleton and takes a per-datasource async lock. It then reloads the datasource and asks
 * NeedRefresh or the join provider whether it is due. Unless the call is skipped, it fetches data
 * through the provider, requests an OLAP refresh and writes the outcome onto the passed Request.
 */
using BLL.Log;
using EDMs;
using Newtonsoft.Json;
using Nito.AsyncEx;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Remoting.Contexts;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Management;

namespace BLL.Process.DataSource
{
    public class RefreshManager
    {
        /// <summary>
        /// One refresh decision. Index -1 stands for the whole datasource; any other value is a
        /// position in the partition schedule list.
        /// </summary>
        public class NeedUpdate
        {
            public int Index { get; set; }
            public Boolean Update { get; set; }
            public override string ToString()
            {
                return $"{Index}:{Update}";
            }
        }
        private static readonly object syncRoot = new object();
        /// <summary>
        /// The field is volatile so that the double-checked read in GetInstance sees a fully built
        /// instance.
        /// </summary>
        private static volatile RefreshManager instance;

        /// <summary>
        /// count rises before each fetch attempt in Refresh. time holds the milliseconds of the
        /// last fetch that did not throw.
        /// </summary>
        private int count;
        long time;
        List<Request> Requests = new List<Request>();
        Dictionary<string, Request> Map = new Dictionary<string, Request>();
        /// <summary>
        /// Holds one AsyncLock per datasource id, created on first use and kept afterwards. Access
        /// to the dictionary itself is guarded with lock(lockMap).
        /// </summary>
        Dictionary<long, AsyncLock> lockMap = new Dictionary<long, AsyncLock>(); 
        
        RefreshManager()
        {
        }
        
        /// <summary>
        /// Carries the input of a refresh call and, after Refresh, its result. On success Times
        /// gains the fetch duration in milliseconds; after a failure Times is null and
        /// ExceptionMessage is set.
        /// </summary>
        public class Request
        {
            public long DatasourceId { get; set; }
            public string SessionUsername { get; set; }
            public string Query { get; set; }
            public string ExceptionMessage { get; set; }
            public bool IsNeedRetry;
            public bool IsProccesed;
            public int? PartitionIndex { get; set; }
            public CancellationToken cancellationToken { get; set; }
            public bool IsFresh = true;
            public string[] Times;
            public EDMs.tbl_DataSources Datasource { get; set; }
            public override string ToString()
            {
                return $"[Request] DatasourceId: {DatasourceId}, PartitionIndex: {PartitionIndex}, SessionUsername: {SessionUsername}, IsProccesed: {IsProccesed}";
            }
        }

        /// <summary>
        /// Double-checked locking. The outer check skips taking syncRoot once the instance exists,
        /// and the inner check stops two threads that both saw null from creating two instances.
        /// </summary>
        public static RefreshManager GetInstance()
        {
            if (instance == null)
            {
                lock (syncRoot)
                {
                    if (instance == null)
                        instance = new RefreshManager();
                }
            }

            return instance;
        }

        public static async Task<List<NeedUpdate>> NeedRefresh(int id, DashboardAppDataEntities db, List<int> partitionsList = null)
        {
            // The int id is widened to long for the key lookup. A missing row becomes a null ds,
            // which the overload answers with Update false.
            return await NeedRefresh(db.tbl_DataSources.Find((long)id), db, partitionsList);
        }

        /// <summary>
        /// .برای هر پارتیشن به صورت جداگانه نیاز به بروزرسانی بررسی می‌شود
        /// </summary>
        /// <returns></returns>
        public static async Task<List<NeedUpdate>> NeedRefresh(tbl_DataSources ds, DashboardAppDataEntities db, List<int> partitionsList = null, LogManager.RouteInfo info = null)
        {
            var result = new List<NeedUpdate>();
            bool b = false;
            // A missing datasource yields a single Index -1 entry with Update false.
            if (ds == null)
            {
                result.Add(new NeedUpdate() { Index = -1, Update = b });
                return result;
            }
            else if (ds.Type == DataSources.Types.JoinDatasource && ds.AutoReresh == 0)
            {
                JoinDatasourseModel model = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<JoinDatasourseModel>(ds.Detail);
                // Each selected entry has a trailing "-number" removed, so "12-3" becomes 12.
                // Duplicate ids are then dropped.
                var listOfDs = model.selectedDs.Select(m => long.Parse(System.Text.RegularExpressions.Regex.Replace(m, @"(\d+)-\d+", "$1"))).ToList().Distinct();
                // Non-join members are checked recursively and in parallel. The join is due if any
                // member returns at least one entry with Update true.
                b = (await Task.WhenAll(db.tbl_DataSources.Where(m => listOfDs.Contains(m.Id) && m.Type != DataSources.Types.JoinDatasource).ToList().Select(m => NeedRefresh(m, db)).ToList())).Where(m =>  m.Count(n=> n.Update) > 0).Count() > 0;
                if (!b)
                {
                    // Nested joins are asked through their providers only when no plain member is
                    // due. The loop stops at the first one that needs a refresh.
                    var lstDisJoined = db.tbl_DataSources.Where(m => listOfDs.Contains(m.Id) && m.Type == DataSources.Types.JoinDatasource).ToList();
                    foreach (var item in lstDisJoined)
                    {
                        var pro = (JoinDatasourceSchema)Helper.GetProvider(db, item, null, false, null, info: info);
                        b |= await pro.NeedRefresh(info);
                        if (b)
                            break;
                    }
                }
                result.Add(new NeedUpdate() { Index = -1, Update = b });
                return result;
            }
            // For AutoReresh -2 this is always false, because checkAutoRefresh rejects negative
            // values. The partition loop below then decides for each partition.
            b = checkAutoRefresh(ds.LastRefresh, ds.AutoReresh);
            if (ds.AutoReresh == -2)
            {
                var p = new DataSourceAddMsOlap(ds, info);
                var la = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<List<PartitionMetaData>>(p.schedulePartition);
                // A null list means every scheduled partition is checked.
                if (partitionsList == null)
                {
                    partitionsList = new List<int>();
                    for (int i = 0; i < la.Count; i++)
                        partitionsList.Add(i);
                }
                for (int i = 0; i < la.Count; i++)
                {
                    // Partitions left out of the list are still reported, with Update false, so
                    // the result has one entry per scheduled partition.
                    if (!partitionsList.Contains(i))
                        result.Add(new NeedUpdate() { Index = i, Update = false });
                    else
                    {
                        var item = la[i];
                        // Each partition uses its own tbl_Partitions row, keyed by datasource id
                        // and index. A missing row gives a null time and so counts as never
                        // refreshed.
                        b = checkAutoRefresh(db.tbl_Partitions.Find(ds.Id, i)?.LastRefresh, item.autoRefresh);
                        result.Add(new NeedUpdate() { Index = i, Update = b });
                    }
                }
            }
            else
            {
                result.Add(new NeedUpdate() { Index = -1, Update = b });
            }
            return result;
        }


        /// <summary>
        /// autoRefresh is in minutes, and a negative value disables it. Example: a last refresh at
        /// 10:00 with autoRefresh 30 gives 10:30, so the source is due at 10:31. With 0 it is due
        /// one second after the last refresh. A null last refresh makes it due at once.
        /// </summary>
        private static bool checkAutoRefresh(DateTime? lastRefresh, int autoRefresh)
        {
            if (autoRefresh < 0)
                return false;
            var nextDateTime = (lastRefresh ?? DateTime.MinValue).AddMinutes(autoRefresh);
            if (autoRefresh == 0)
                nextDateTime = (lastRefresh ?? DateTime.MinValue).AddSeconds(1);
            return autoRefresh >= 0 && DateTime.Now > nextDateTime;
        }

        public async Task<Request> Refresh(Request r, bool forceRefresh = false, LogManager.RouteInfo routeInfo = null)
        {
            Stopwatch timer = Stopwatch.StartNew();
            List<string> times = new List<string>();
            times.Add($"R1={timer.ElapsedMilliseconds:0000}");
            AsyncLock lockDatasource;
            // Dictionary is not thread-safe, so the lookup and insert happen under the monitor.
            // The async lock is awaited outside it, because await is not allowed inside a lock
            // block.
            lock (lockMap)
            {
                if (!lockMap.ContainsKey(r.DatasourceId))
                    lockMap.Add(r.DatasourceId, new AsyncLock());
                lockDatasource = lockMap[r.DatasourceId];
            }
            times.Add($"R2={timer.ElapsedMilliseconds:0000}");
            // Refreshes of the same datasource queue here and run one after another, while
            // different ids proceed in parallel. Waiting ends early if r's token is cancelled.
            using (await lockDatasource.LockAsync(r.cancellationToken))
            {
                times.Add($"R3={timer.ElapsedMilliseconds:0000}");
                // A new context is created after the lock is obtained, so the datasource row is
                // read after any earlier refresh of the same id has finished.
                DashboardAppDataEntities db = new DashboardAppDataEntities();
                var ds = db.tbl_DataSources.Find(r.DatasourceId);
                times.Add($"R4={timer.ElapsedMilliseconds:0000}");
                if (ds == null)
                    return new Request { Times = new string[0], ExceptionMessage = $"منبع داده {r.DatasourceId} وجود ندارد"};

                IGetSchema pro = null;

                bool needRefresh = false;
                // For joins the provider is built first because its own NeedRefresh decides. It is
                // kept and reused below instead of being created again.
                if (ds.Type == DataSources.Types.JoinDatasource)
                {
                    pro = Helper.GetProvider(db, ds, r.SessionUsername, forceRefresh, r.PartitionIndex, info: routeInfo);
                    needRefresh = await ((JoinDatasourceSchema)pro).NeedRefresh(routeInfo);
                }
                else
                {
                    // A single due entry, whole-source or partition, is enough.
                    needRefresh = (await NeedRefresh(ds, db)).Where(m => m.Update).Count() > 0;
                }
                times.Add($"R5={timer.ElapsedMilliseconds:0000}");
                // forceRefresh bypasses the timer check but not the system-type exclusion below.
                if (!needRefresh && !forceRefresh)
                {
                    return new Request { Times = new string[0] };
                }

                // Workflow, system and form datasources are never fetched here, even when the
                // refresh is forced.
                if (ds.SystemType == DataSources.SystemType.TYPE_WORKFLOW || ds.SystemType == DataSources.SystemType.TYPE_SYSTEM || ds.SystemType == DataSources.SystemType.TYPE_FORM)
                {
                    return new Request { Times = new string[0] };
                }

                if (pro == null)
                {
                    pro = Helper.GetProvider(db, ds, r.SessionUsername, forceRefresh, r.PartitionIndex, info: routeInfo);
                }
                var query = "";
                // Only these three types get a resolved query. For any other type r.Query becomes
                // empty.
                if (ds.Type == DataSources.Types.MsOlap || ds.Type == DataSources.Types.MSSQL || ds.Type == DataSources.Types.MySQL)
                {
                    var D = new DataSourceAddMsOlap(ds, routeInfo);
                    query = DataSources.ValidateQueryGloabalVariables(D.Query ?? "", r.SessionUsername);
                }
                r.Query = query;
                times.Add($"R6={timer.ElapsedMilliseconds:0000}");
                // Each comparison sets a value against itself, so the condition reduces to
                // !r.IsProccesed. A Request that is already processed is returned unchanged.
                if (!((r.IsProccesed && r.PartitionIndex == null && r.Query == r.Query) || (r.IsProccesed && r.PartitionIndex == r.PartitionIndex && r.Query == r.Query)))
                {
                    var sw = Stopwatch.StartNew();
                    try
                    {
                        count++;
                        times.Add("R6=" + timer.ElapsedMilliseconds);
                        // The caller's token is handed to the provider before the fetch starts.
                        pro.setCancellationToken(r.cancellationToken);
                        await Helper.FetchData(pro, ds, db, routeInfo);
                        times.Add("R7=" + timer.ElapsedMilliseconds);
                        // The OLAP refresh is requested only after the fetch completes without
                        // throwing.
                        OLAP.OlapHelper.RequestRefresh(db, new List<tbl_DataSources> { ds }, routeInfo);
                        time = sw.ElapsedMilliseconds;
                        // The duration is appended to any Times the caller already set.
                        if (r.Times == null)
                            r.Times = new string[0];
                        var list = r.Times.ToList();
                        list.Add(time.ToString());
                        r.Times = list.ToArray();
                        LogManager.Instance.Log(routeInfo, "RefreshManager", "Refresh", "Ok", ds.Name, JsonConvert.SerializeObject(new { rtime = sw.Elapsed, dsname = r.Datasource.Name, id = r.Datasource.Id }));
                    }
                    catch (Exception e)
                    {
                        LogManager.Instance.Log(routeInfo, "RefreshManager", "Refresh", "Failed", ds.Name, JsonConvert.SerializeObject(new { rtime = sw.Elapsed, e = e.Message }));
                        r.Times = null;
                        r.ExceptionMessage = e.Message + " - " + e.StackTrace;
                    }
                    r.PartitionIndex = r.PartitionIndex;
                    // r is marked processed whether the fetch succeeded or not.
                    r.IsProccesed = true;
                }
                times.Add("R8=" + timer.ElapsedMilliseconds);
                return r;
            }
        }
    }

}
