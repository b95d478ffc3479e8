/*
 * Debounces refresh requests for sets of data sources. Each call cancels any pending request for
 * the same ID set and starts a background task that waits twelve seconds. If no newer call for
 * that set arrives in that time, the task loads the matching data sources and, when justRefresh is
 * set, asks OlapHelper to refresh them.
 */
using EDMs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BLL.Log;
using BLL.Process.OLAP;

namespace BLL.Process.OLAP
{
    public class ProcessScheduler
    {
        private static volatile ProcessScheduler instance;
        private static object syncRoot = new object();

        /// <summary>
        /// Double-checked locking: the volatile field lets the unlocked check skip the lock once
        /// the instance exists.
        /// </summary>
        public static ProcessScheduler GetInstance()
        {
            if (instance == null)
            {
                lock (syncRoot)
                {
                    if (instance == null)
                        instance = new ProcessScheduler();
                }
            }
            return instance;
        }

        private System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();

        /// <summary>
        /// Maps each ID-set key to the token source of its latest pending request; accessed under
        /// lock.
        /// </summary>
        private Dictionary<string, System.Threading.CancellationTokenSource> dic = new Dictionary<string, System.Threading.CancellationTokenSource>();
        public void scheduleCreate(List<long> list, DashboardAppDataEntities db, LogManager.RouteInfo routeInfo, bool justRefresh = false)
        {
            // Sorting makes the key independent of order, so [3,1,2] and [1,2,3] both become
            // "1-2-3". This also reorders the caller's list.
            list.Sort();
            var key = string.Join("-", list);
            System.Threading.CancellationToken ct;
            lock (dic)
            {
                if (!dic.ContainsKey(key))
                {
                    dic[key] = new System.Threading.CancellationTokenSource();
                }
                cts = dic[key];
                // Cancelling marks the earlier delayed task for this key as stale, so it returns
                // after its sleep.
                cts.Cancel();
                cts = new System.Threading.CancellationTokenSource();
                dic[key] = cts;
                ct = cts.Token;
            }
            Debugger.LogString("### schedute " + DateTime.Now.ToString());

            Task.Factory.StartNew(() =>
            {
                // This sleep is the debounce window.
                System.Threading.Thread.Sleep(12000);
                if (ct.IsCancellationRequested)
                {
                    return;
                }
                if (list != null)
                {
                    var ddDataSources = db.tbl_DataSources.Where(x => list.Contains(x.Id)).ToList();
                    if (justRefresh)
                    {
                        OlapHelper.RequestRefresh(db, ddDataSources, routeInfo);

                        Debugger.LogString("### [ProcessScheduler] Refresh All DAX Datasource " + string.Join("-", ddDataSources?.Select(x => x.Name).ToList()));
                        return;
                    }
                }
            });

        }

    }
}
