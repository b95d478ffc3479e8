/*
 * Fetches every page of a paged web resource and merges the pages into one DataTable. getAll reads
 * the paging settings and builds a queue of loop values from one of four sources: array lines, a
 * number range, distinct column values from a stored data source, or page numbers derived from a
 * total read from the first page. It then runs getLoop for each value under a semaphore, requeuing
 * failed values with growing delays until an error threshold is reached. getLoop substitutes the
 * value's placeholders into a copy of the model through replace and fetches one table. The
 * collected tables are finally appended into the first one, with each row tagged by its key.
 */
using BLL.Process.DataSource;
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static BLL.Log.LogManager;

namespace BLL.WebResource
{

    public class MultiPageHandle
    {
        public int pageSize { get; set; }
        public int pageIndex { get; set; }
        /// <summary>
        /// Column whose first-row value handleTotal reads as the record total; getAll resets it
        /// from the settings, using "" when none is set.
        /// </summary>
        public string totalColumnName { get; set; }

        public int startIndex { get; private set; }
        public int total { get; set; }
        /// <summary>
        /// Number of pages to fetch; it stays 1 unless handleTotal finds a positive total.
        /// </summary>
        public int loop { get; set; } = 1;

        public MultiPageHandle()
        {
            pageSize = 50;
            pageIndex = 1;
            totalColumnName = "TotalRecords";
        }
        public string replace(string input, int size, List<string> vals)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }
            if (vals == null || vals.Count == 0)
            {
                return input;
            }
            // Indexed tokens go first, because replacing bare @loop earlier would turn "@loop[1]"
            // into vals[0] followed by "[1]".
            for (int i = 0; i < vals.Count; i++)
            {
                input = input.Replace($"@loop[{i}]", vals[i]);
            }
            input = input.Replace("@loop", vals[0]);
            input = input.Replace("@size", size.ToString());
            try
            {
                // Offset of the page's first record: with vals[0]="3", startIndex 1 and size 50
                // this is (3-1)*50 = 100. A non-numeric vals[0] makes int.Parse throw, which is
                // logged, and @skip is left in place.
                var val = (int.Parse(vals[0]) - startIndex) * size;
                input = input.Replace("@skip", val.ToString());
            }
            catch (Exception e)
            {
                Process.Debugger.LogException(e);
            }

            return input;
        }
        /// <summary>
        /// Fetches one page: it rewrites the password, body, URL and every parameter string of the
        /// model in place, then asks WebSchemaV2 for a DataTable; callers pass a copy for each page
        /// because the model is changed.
        /// </summary>
        public async Task<DataTable> getLoop(WebResourceModel model, RouteInfo routeInfo, List<string> pageIndex)
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var interval = IntervalFetchHelper.getRequest(model.id.Value, model.intervalFetch, routeInfo);
                model.password = Helper.GetPasswordWep(model.password, model.id, routeInfo);
                model.rawBody = replace(model.rawBody, pageSize, pageIndex);
                model.url = replace(model.url, pageSize, pageIndex);
                for (int i = 0; i < model.parameters.Count; i++)
                {
                    model.parameters[i] = model.parameters[i].Select(m =>
                    {
                        return replace(m, pageSize, pageIndex);
                    }).ToArray();
                }
                var web = new WebSchemaV2(model, interval, routeInfo.username, routeInfo);
                var data = await web.GetDataTable(true, false);
                // Elapsed milliseconds are integer-divided by 1000, so the log shows whole
                // seconds.
                Process.Debugger.LogString($"### [getLoop] Success time={timer.ElapsedMilliseconds / 1000} index={string.Join("-", pageIndex)}");
                return data;
            }
            catch (Exception e)
            {
                Process.Debugger.LogString($"### [getLoop] Exception time={timer.ElapsedMilliseconds / 1000} index={string.Join("-", pageIndex)} {e.Message}");
                // Failures are logged with the page values and passed on to the caller, where
                // getAll's retry logic handles them.
                throw e;
            }
        }
        /// <summary>
        /// Sets total from the first row's value in totalColumnName and derives loop = ceil(total /
        /// pageSize). For example, 230 with pageSize 50 gives 5. An empty table or missing column
        /// throws, and a non-numeric value gives total 0 and leaves loop unchanged.
        /// </summary>
        public void handleTotal(DataTable dt)
        {
            var cols = dt.Columns.Cast<DataColumn>().Select(m => m.ColumnName).ToList();
            var ind = cols.IndexOf(totalColumnName);
            var val = dt.Rows[0][totalColumnName].ToString();
            int v = 0;
            int.TryParse(val, out v);
            total = v;
            if (total > 0)
            {
                loop = (int)Math.Ceiling((double)total / pageSize);
            }

        }

        /// <summary>
        /// Builds the work queue, fetches all entries with bounded concurrency and merges the
        /// results; with isTest only the first queued entry is fetched.
        /// </summary>
        public async Task<DataTable> getAll(WebResourceModel model, RouteInfo routeInfo, bool isTest = false)
        {
            var timer2 = System.Diagnostics.Stopwatch.StartNew();
            Process.Debugger.LogString($"### [start Fetch] ");
            Dictionary<string, DataTable> dic = new Dictionary<string, DataTable>();
            pageSize = model.paging?.loop?.pageSize ?? 100;
            int connections = model.paging?.loop?.concurrentConnections ?? 10;
            totalColumnName = model.paging?.loop?.totalName ?? "";
            startIndex = model.paging?.loop?.startIndex ?? 1;
            // Deep copy through JSON round-trip so the synchronous first-page fetch below does not
            // rewrite the caller's model.
            var modelClone = JsonConvert.DeserializeObject<WebResourceModel>(JsonConvert.SerializeObject(model));

            var cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = cancellationTokenSource.Token;
            // The semaphore allows at most this many getLoop calls in flight; each task releases
            // its slot in finally.
            var semaphore = new SemaphoreSlim(connections);
            List<Task> Tasks = new List<Task>();

            Queue<List<string>> loops = new Queue<List<string>>();
            if (model.paging.type == "array")
                foreach (var group in model.paging.array.Split(new[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Each non-empty line is one entry, split on "-" or ","; for example "a,b"
                    // becomes ["a","b"], filling @loop[0] and @loop[1].
                    var row = group.Trim().Split(new[] { "-", "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    loops.Enqueue(row);
                }
            if (model.paging.type == "numbers" && model.paging.from <= model.paging.to)
            {
                for (int i = model.paging.from; i <= model.paging.to; i++)
                {
                    loops.Enqueue(new List<string>() { i.ToString() });
                }
            }
            if (model.paging.type == "datasource")
            {
                using (var db = new EDMs.DashboardAppDataEntities())
                {
                    var dataSource = db.tbl_DataSources.FirstOrDefault(m => m.Id == model.paging.datasource);
                    // Closing brackets are doubled so the names stay inside the [..] quoted
                    // identifiers of the raw SQL.
                    var columnName = (model.paging.datasourceColumn ?? "").Replace("]", "]]");
                    var tableName = (dataSource.TableName ?? "").Replace("]", "]]");
                    var data = db.Database.SqlQuery<string>($"select distinct [{columnName}] from [{tableName}]").ToList();
                    foreach (var d in data)
                    {
                        loops.Enqueue(new List<string>() { d });
                    }
                }
            }



            if (model.paging.type == "paging")
            {
                // In paging mode, the first page is fetched before the others to learn the total;
                // its table is stored under the startIndex key. The remaining pages are queued:
                // with startIndex 1 and loop 5, pages 2 through 5.
                var data = await getLoop(modelClone, routeInfo, new List<string>() { startIndex.ToString() });
                handleTotal(data);
                Process.Debugger.LogString($"### Datasource={model.name} Total={total}");
                if (total == 0)
                {
                    return new DataTable();
                }
                dic.Add(startIndex.ToString(), data);
                for (int i = startIndex + 1; i < loop + startIndex; i++)
                {
                    loops.Enqueue(new List<string>() { i.ToString() });
                }
            }
            if (isTest)
            {
                if (loops.Count > 0)
                {
                    var l = loops.Dequeue();
                    loops = new Queue<List<string>>();
                    loops.Enqueue(l);
                }
            }

            connections = Math.Min(connections, loops.Count - 2);
            if (connections < 1)
            {
                connections = 1;
            }
            int ErrorCount = 0;
            // A threshold of 0 is raised to 1, so at least one failure can be retried.
            int ErrorThreshhold = model.paging?.loop?.errorThreshhold ?? 10;

            ErrorThreshhold = ErrorThreshhold == 0 ? 1 : ErrorThreshhold;
            // Delay before a failed entry is requeued; it grows by 20% after each failure: 3000,
            // 3600, 4320 ms.
            int ErrorSleep = 3000;

            int maxLoop = loops.Count;
            // The loop stops once the error count reaches the threshold, even if pages are still
            // queued. While tasks are running it waits for them, so a page queued again after a
            // failure is taken up.
            while (ErrorCount < ErrorThreshhold)
            {
                List<string> index = null;
                // The queue is locked because running tasks requeue failed entries into it at the
                // same time.
                lock (loops)
                {
                    if (loops.Count > 0)
                    {
                        index = loops.Dequeue();
                    }
                }
                if (index == null)
                {
                    var running = Tasks.Where(m => !m.IsCompleted).ToArray();
                    if (running.Length > 0)
                    {
                        await Task.WhenAny(running);
                    }
                    else if (loops.Count == 0)
                    {
                        break;
                    }
                    continue;
                }
                // After cancellation has been requested, each dequeued entry is dropped without
                // starting a task.
                if (!cancellationToken.IsCancellationRequested)
                {
                    await semaphore.WaitAsync();
                    // Local copy so each task's closure keeps its own entry.
                    var idx = index;
                    Process.Debugger.LogString($"### Datasource={model.name} Exe Task {string.Join("-", idx)}/{maxLoop}");
                    // start task
                    var t = Task.Run(async () =>
                    {
                        try
                        {
                            // Each task fetches with its own deep copy, because getLoop rewrites
                            // the model it is given.
                            var mc = JsonConvert.DeserializeObject<WebResourceModel>(JsonConvert.SerializeObject(model));
                            var d = await getLoop(mc, routeInfo, idx);
                            if (d != null)
                            {
                                lock (dic)
                                {
                                    // The key is the entry's values joined with "-"; Add throws if
                                    // that key is already present, and that exception is handled
                                    // by the catch below like a failed fetch.
                                    dic.Add(string.Join("-", idx), d);
                                }
                                Process.Debugger.LogString($"### Datasource={model.name} Add DIC index={string.Join("-", idx)} size={loops.Count}");
                            }
                        }
                        catch (Exception e)
                        {
                            Process.Debugger.LogString($"### Datasource={model.name} Error " + e.Message + " index=" + string.Join("-", idx) + " ");
                            Process.Debugger.LogException(e);
                            bool retry = false;
                            int sleep = 0;
                            // ErrorCount and ErrorSleep are shared by all tasks, so they are
                            // updated under the same lock that guards the queue.
                            lock (loops)
                            {
                                if (ErrorCount < ErrorThreshhold)
                                {
                                    ErrorCount++;
                                    sleep = ErrorSleep;
                                    ErrorSleep = (int)(ErrorSleep * 1.2);
                                    retry = true;
                                }
                            }
                            if (retry)
                            {
                                // The sleep runs before finally, so this task keeps its semaphore
                                // slot while it waits.
                                Thread.Sleep(sleep);
                                lock (loops)
                                {
                                    loops.Enqueue(idx);
                                    Process.Debugger.LogString($"### Datasource={model.name} Error {e.Message} ErrorCount={ErrorCount} ErrorThreshhold={ErrorThreshhold} ErrorSleep={ErrorSleep} idx={string.Join("-", idx)} loops={string.Join(", ", loops.Select(m => string.Join("-", m)).ToList())}");
                                }
                            }
                            else
                            {
                                // Once the threshold is used up, a further failure cancels the
                                // remaining work and rethrows; the exception surfaces from
                                // Task.WhenAll below.
                                if (!cancellationTokenSource.IsCancellationRequested)
                                {
                                    cancellationTokenSource.Cancel();

                                }
                                throw e;

                            }
                        }
                        finally
                        {
                            semaphore.Release();
                        }
                    });


                    Tasks.Add(t);
                }


            }

            await Task.WhenAll(Tasks);
            // Entries still queued here were left behind when the loop stopped at the error
            // threshold, so the fetch as a whole fails.
            if (loops.Count > 0)
            {
                throw new Exception($"Datasource={model.name} {loops.Count} queued pages were not fetched");
            }
            Process.Debugger.LogString($"### [Finish Fetch] Datasource={model.name} time={timer2.ElapsedMilliseconds / 1000} sec");

            var dicList = dic.ToList();
            Process.Debugger.LogString("### dic keys Datasource=" + model.name + " " + string.Join("-", dicList.Select(m => m.Key).ToList()));
            if (dicList.Count == 0)
            {
                return new DataTable();
            }
            // The first table is copied with its rows and schema and becomes the output; every
            // other table is appended to it by column position.
            var output = dicList[0].Value.Copy();
            var loopColumnName = "_loop";
            output.Columns.Add(loopColumnName, typeof(string));
            if (dicList[0].Value.Rows?.Count > 0)
            {
                Process.Debugger.LogString(string.Join(", ", dicList[0].Value.Columns.Cast<DataColumn>().ToList().Select((m, k) => string.Format("{0}={1}", m.ColumnName, dicList[0].Value.Rows[0].ItemArray[k])).ToList()));
            }

            foreach (DataRow row in output.Rows)
            {
                // The _loop column records which key each row came from.
                row[loopColumnName] = dicList[0].Key;

            }
            for (int i = 1; i < dicList.Count; i++)
            {
                int l = 0;
                Process.Debugger.LogString($"### Datasource={model.name} ADD Key to dic {i} key=" + dicList[i].Key);
                if (dicList[i].Value.Rows?.Count > 0)
                {
                    Process.Debugger.LogString(string.Join(", ", dicList[i].Value.Columns.Cast<DataColumn>().ToList().Select((m, k) => string.Format("{0}={1}", m.ColumnName, dicList[i].Value.Rows[0].ItemArray[k])).ToList()));
                }

                var dt2 = dicList[i];

                foreach (var row2 in dt2.Value.AsEnumerable().ToList())
                {
                    // Values are taken by position, plus the key for _loop, so every table must
                    // have the first table's column count and order; empty or null values are
                    // stored as DBNull.
                    var t1 = row2.ItemArray.Select(x => !string.IsNullOrEmpty(x?.ToString()) ? x : DBNull.Value).ToArray();
                    t1 = t1.Concat(new object[] { dicList[i].Key }).ToArray();
                    try
                    {
                        output.Rows.Add(t1);
                        l++;
                    }
                    catch (Exception)
                    {
                        // If a row cannot be added, its position and the values of the row that
                        // failed are logged before the exception is rethrown.
                        Process.Debugger.LogString($"### Datasource={model.name} {i}/{dicList.Count} row-index={l} ");

                        Process.Debugger.LogString(string.Join(", ", dicList[i].Value.Columns.Cast<DataColumn>().ToList().Select((m, k) => string.Format("{0}={1}", m.ColumnName, t1[k])).ToList()));
                        throw;
                    }
                }
            }



            return output;
        }
    }
}
