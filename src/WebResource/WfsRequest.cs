/*
 * Fetches every record of a remote feature service into one DataTable, passing each request
 * through WebSchemaV2 as JSON. The one WebResourceModel is reused for every request: its url, type
 * and jsonPostProcess are rewritten before each call, and each url is built from the base url
 * saved by the constructor. In test mode only the first batch of ids is fetched.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BLL.Log;
using static BLL.Log.LogManager;
using BLL.Process.DataSource;
using BLL.WebResource.Parser;

namespace BLL.WebResource
{
    public class WfsRequest
    {
        private readonly string url;
        private WebResourceModel model;
        private string baseUrl;

        private readonly RouteInfo routeInfo;
        private readonly bool isTest;

        public WfsRequest(WebResourceModel model, RouteInfo routeInfo, bool isTest)
        {
            this.model = model;
            this.routeInfo = routeInfo;
            this.isTest = isTest;
            // The model's url is overwritten by each request, so the original is kept here as the
            // base for all query urls.
            baseUrl = model.url;
        }

        /// <summary>
        /// Fetches every record id first, then the records in batches of 100 ids, one
        /// request at a time, and merges the batches into one table.
        /// </summary>
        public async Task<DataTable> GetTable()
        {
            // Clears the post-process set by an earlier getData call on this model, so the id
            // query does not carry it.
            model.jsonPostProcess = "";

            var ids = await getIdsAsync(model);
            int chunkSize = 100;

            // Numbers the ids and groups them by index / 100. For example, 250 ids give batches of
            // 100, 100 and 50.
            var chunks = ids.Select((x, i) => new {Index = i, Value = x})
                .GroupBy(x => x.Index / chunkSize)
                .Select(x => x.Select(v => v.Value).ToList())
                .ToList();

            if (isTest)
            {
                chunks = new List<List<string>>() {chunks[0]};
            }

            var dtList = new List<DataTable>();
            var cts = new CancellationTokenSource();
            CancellationToken token = cts.Token;
            // With a count of one, the semaphore lets only one batch run at a time, since every
            // batch writes the shared model.
            var semaphore = new SemaphoreSlim(1);

            await Task.WhenAll(chunks.Select(m => Task.Run(async () =>
            {
                // Once a batch has failed, tasks that have not yet reached this check return
                // without fetching; tasks already waiting on the semaphore still run.
                if (token.IsCancellationRequested) return;
                await semaphore.WaitAsync();
                try
                {
                    var data = await getData(model, m);
                    lock (dtList)
                    {
                        dtList.Add(data);
                    }
                }
                catch (Exception e)
                {
                    // Cancels the remaining batches and rethrows, so Task.WhenAll fails with the
                    // error.
                    if (!cts.IsCancellationRequested) cts.Cancel();
                    throw e;
                }
                finally
                {
                    semaphore.Release();
                }
            })).ToList());
            if (dtList.Count == 0) return new DataTable();
            var first = dtList.First();
            dtList.RemoveAt(0);

            IEnumerable<DataRow> all = null;
            // DataRow uses reference equality, so Union over rows from separate tables acts as
            // concatenation. CopyToDataTable takes its schema from the first row's table.
            dtList.ForEach(item =>
            {
                if (all == null) all = first.AsEnumerable().Union(item.AsEnumerable());
                else all = all.Union(item.AsEnumerable());
            });
            var result = all?.CopyToDataTable();

            // With a single batch, no union is built, and that batch's table is returned as is.
            return result ?? first;
        }

        private async Task<List<string>> getIdsAsync(WebResourceModel model)
        {
            // The where clause is 1=1, URL-encoded, which selects every record; the query returns
            // only their object ids.
            model.url = baseUrl + @"/query?f=json&where=1%3D1&returnIdsOnly=true";
            model.type = "JSON";
            var wsv = new WebSchemaV2(this.model, null, routeInfo.username,
                routeInfo);
            var data = await wsv.GetDataTable();
            // Each row's objectIds_Text value is taken as one id.
            return data.AsEnumerable().Select(m => m["objectIds_Text"].ToString()).ToList();
        }

        private async Task<DataTable> getData(WebResourceModel model, List<string> ids)
        {
            // Writes to the shared model, so batches are fetched one at a time.
            model.url = baseUrl +
                        @"/query?f=json&objectIds=" + string.Join(",", ids) +
                        @"&returnGeometry=false&outFields=*&returnM=false&returnZ=false";
            model.type = "JSON";
            // Sets the post-process script body to return the response's features, so each batch's
            // table holds feature rows.
            model.jsonPostProcess = "return data.features;";
            var wsv = new WebSchemaV2(this.model, null, routeInfo.username,
                routeInfo);
            var data = await wsv.GetDataTable();
            return data;
        }
    }
}
