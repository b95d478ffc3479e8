/*
 * Builds the JSON result of a table chart. A data preparer is chosen from the chart's detail JSON
 * and its datasource, then run with the drill-down stack, global filters and user variables. For
 * pivot charts whose measures read from different sets of datasources, the measures are split into
 * separate queries and the outputs are merged row by row. Static helpers read settings out of
 * ChartInfo.Detail, turn hierarchies, drill-down levels and global filters into UsersProperty
 * conditions, and render each condition as SQL text whose parameters are numbered from a shared
 * expParam list. The expected call order is construct, setForcedModel if needed, SetChartInfo,
 * then optionally SetGlobalFilters and setTop, then getResult or GetSchema.
 */
using BLL.Forms;
using BLL.Log;
using BLL.Process.Alert;
using BLL.Process.DataProvider;
using BLL.Process.DataProvider.TableForm;
using BLL.Process.DataSource;
using BLL.Process.OLAP;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BLL.Process
{
    /// <summary>
    /// Holds the state of one chart request. PrepareChartData stays null until SetChartInfo runs,
    /// so GetSchema, setTop and getResult all depend on SetChartInfo having been called first.
    /// </summary>
    public class GetTableResult : IData
    {
        ChartInfo ChartInfo;
        CancellationToken cancellationToken;
        TableInfo TableInfo;
        String Username;
        /// <summary>
        /// Rows passed unchanged into the preparer's getData call, both on the normal path and in
        /// every split query.
        /// </summary>
        private BLL.Process.DataProvider.ResultRow[] resultRows;
        /// <summary>
        /// Passed to DataSources.CheckDisableDatasource in getResult, which can stop the request
        /// before any data is read.
        /// </summary>
        private bool notEditMode;

        List<BLL.Security.UsersProperty> globalFilter;
        /// <summary>
        /// Filled from the preparer only after a successful data fetch in getResult or
        /// divideSeries, so it keeps its old value when the fetch throws or a disable check returns
        /// early.
        /// </summary>
        public List<BLL.Security.UsersProperty> FinalWhereList { get; set; }

        /// <summary>
        /// Read only when building a TableFromFlat; the pivot preparers never receive it.
        /// </summary>
        public bool GetQuery { get; }

        /// <summary>
        /// A null TableInfo is replaced by an empty instance, so later getData calls always receive
        /// an object.
        /// </summary>
        public GetTableResult(String Username, TableInfo TableInfo = null, BLL.Process.DataProvider.ResultRow[] resultRows = null, bool notEditMode = true, bool getQuery = false)
        {
            this.TableInfo = TableInfo ?? new TableInfo();
            this.Username = Username;
            this.resultRows = resultRows;
            this.notEditMode = notEditMode;
            this.GetQuery = getQuery;
        }

        /// <summary>
        /// Chooses PrepareChartData from the chart's aggregation mode. IsPivot returning -1 selects
        /// the flat preparer; any other value, including the default 1 used when the detail cannot
        /// be parsed, selects a pivot preparer. The cancellation token is stored so divideSeries
        /// can pass it on to the pivot preparers it creates.
        /// </summary>
        public void SetChartInfo(ChartInfo ChartInfo, CancellationToken cancellationToken)
        {
            this.ChartInfo = ChartInfo;
            this.cancellationToken = cancellationToken;
            int mode = IsPivot(this.ChartInfo);

            using (var db = new DashboardAppDataEntities())
            {
                // The datasource row is fetched in every case but its ModelType is read only on
                // the pivot branch when no model was forced.
                var modelType = db.tbl_DataSources.Find((long?)ChartInfo.DataSourceId);
                if (mode != -1)
                {
                    // The plain pivot preparer is the default. It is replaced below only when the
                    // DAX variant is forced or the datasource's ModelType is 1.
                    PrepareChartData = new TableFromPivot(ChartInfo, cancellationToken);

                    // With forcedModel 1 the DAX variant is used whatever the datasource says.
                    // With -1 the datasource's ModelType decides. Any other forced value keeps the
                    // plain pivot preparer.
                    if (forcedModel == 1 || (forcedModel == -1 && modelType.ModelType == 1))
                        PrepareChartData = new TableFromPivotDax(ChartInfo, cancellationToken);

                }
                else
                {
                    // The flat preparer is the only one that receives GetQuery.
                    PrepareChartData = new TableFromFlat(ChartInfo, cancellationToken, GetQuery);
                }
            }
        }

        /// <summary>
        /// The list is stored by reference and passed on at fetch time, so any changes the caller
        /// makes before getResult runs are still seen.
        /// </summary>
        public void SetGlobalFilters(List<BLL.Security.UsersProperty> list)
        {
            globalFilter = list;
        }

        /// <summary>
        /// Delegates to the preparer; SetChartInfo must have run first or PrepareChartData is still
        /// null.
        /// </summary>
        public System.Data.DataTable GetSchema()
        {
            return PrepareChartData.GetSchema();
        }

        /// <summary>
        /// -1 lets the datasource's ModelType decide in SetChartInfo. It must be set through
        /// setForcedModel before SetChartInfo, because the preparer is chosen there.
        /// </summary>
        private int forcedModel = -1;
        BLL.Process.DataProvider.IPrepareChartData PrepareChartData = null;


        /// <summary>
        /// Words that checkFormula rejects in a formula once the column's own UniqueName has been
        /// removed from it. The match is a case-insensitive substring test.
        /// </summary>
        static List<string> keywords = new List<string>() { "update", "delete" };


        /// <summary>
        /// Returns serialized JSON in every case. A disable-check object, a merged split-series
        /// result, the preparer's own output, or an error object built from a caught exception.
        /// </summary>
        public async Task<string> getResult(Stack<KeyValue> FilterStack, List<UsersProperty> userVariable, BLL.Log.LogManager.RouteInfo routeInfo, ChartDataModel dataModel)
        {
            // A non-null result means the datasource is disabled for this request. It is
            // serialized as the whole response and no query runs.
            var check = DataSources.CheckDisableDatasource(ChartInfo, notEditMode, true, routeInfo);
            if (check != null)
            {
                return new JavaScriptSerializer().Serialize(check);
            }

            // The pivot split is attempted only for the non-DAX pivot preparer. TableFromPivotDax
            // is checked with `is`, so it also enters here only if it derives from TableFromPivot.
            if (PrepareChartData is TableFromPivot)
            {
                // A null return means the series needed no split, and the single-preparer path
                // below handles the request.
                var stackResult = await this.divideSeries(FilterStack, userVariable, routeInfo, dataModel);
                if (stackResult != null)
                    return stackResult;
            }
            try
            {
                // Only this fetch is inside the try. Exceptions from the disable check or from
                // divideSeries are not converted to the error JSON.
                var getDataResult = await PrepareChartData.getData(this.Username, TableInfo, resultRows, FilterStack, globalFilter, userVariable, routeInfo, dataModel);
                FinalWhereList = PrepareChartData.FinalWhereList;
                return getDataResult;
            }
            catch (Exception ex)
            {
                var msg = ex.Message;
                // Replaces one exact database error text with a localized message for the user.
                // Any other message is passed through as it is.
                if (msg== "An expression of non-boolean type specified in a context where a condition is expected, near 'then'.")
                {
                    msg = "ستونی که در شرط قرار داده\u200Cاید یا باید دارای فیلتر باشد یا عبارت درست یا غلط باشد";
                }
                // The failure is reported as JSON with replaceData 1, errmsg and the stack trace,
                // not as a thrown exception.
                return new JavaScriptSerializer().Serialize(new { error = false, replaceData = 1, errmsg = msg, StackTrace = ex.StackTrace });
            }
        }


        /// <summary>
        /// Groups the aggregated series by the exact set of datasource ids their formulas, plus the
        /// active dimension's formulas, refer to. Each group is queried with its own
        /// TableFromPivot, and the results are merged on matching matrix rows. Returns null when
        /// there is at most one group.
        /// </summary>
        private async Task<string> divideSeries(Stack<KeyValue> FilterStack, List<UsersProperty> userVariable, BLL.Log.LogManager.RouteInfo routeInfo, ChartDataModel dataModel)
        {
            // Each entry on the filter stack is one drill-down step, so an empty stack means level
            // 1.
            var currentLevel = FilterStack.Count + 1;
            // A hierarchy's effective level is its applyLevel, or its 1-based position when
            // applyLevel is 0. Example: applyLevels 0,0,2 at currentLevel 2 give effective levels
            // 1,2,2, so the second hierarchy is chosen.
            var activeDimension = this.ChartInfo.Hierarchies?.Where((m, i) => (m.applyLevel == 0 ? i + 1 : m.applyLevel) >= currentLevel).FirstOrDefault();
            // Collects every hierarchy sharing the active one's raw applyLevel, or level 1 when
            // nothing was found. The comparison here does not use the position fallback.
            var consideredDimentions = this.ChartInfo.Hierarchies?.Where(m => m.applyLevel == (activeDimension?.applyLevel ?? 1)).ToList();
            // Union of the datasource ids used by the considered dimensions. It is added to every
            // series' set so that dimension datasources count in the grouping.
            var dsList = consideredDimentions?.Select(m => TableFromPivot.GetDatasourceInFormulaInt(m.formula).Item2).SelectMany(m => m).Distinct().ToList();
            dsList = dsList ?? new List<int>();
            // Series with aggregation NONE take no part in the grouping and are appended to every
            // split query instead.
            var none = this.ChartInfo.SeriesLevel.Where(m => m.aggregation == "NONE").ToList();
            var notNone = this.ChartInfo.SeriesLevel.Where(m => m.aggregation != "NONE").ToList();
            // Item2 of GetDatasourceInFormulaInt is the list of datasource ids referenced by the
            // series formula.
            var sets = notNone.Select(m => new { m, ds = TableFromPivot.GetDatasourceInFormulaInt(m.formula).Item2 })
                .ToList();
            // Each entry pairs a distinct datasource-id set with the series that use exactly that
            // set.
            var splitted = new List<Tuple<List<int>, List<HierarchyInfo>>>();
            sets.ForEach(item =>
            {
                item.ds.AddRange(dsList);
                var distincted = item.ds.Distinct().ToList();
                var add = false;
                splitted.ForEach(set =>
                {
                    // Set equality: every id of the group is present and the counts match, and
                    // both lists hold distinct ids. Example: series A on {1,2} and B on {2,1}
                    // share a group, while C on {3} starts a new one.
                    if (set.Item1.All(distincted.Contains) && set.Item1.Count == distincted.Count)
                    {
                        add = true;
                        set.Item2.Add(item.m);
                    }
                });
                if (!add)
                {
                    splitted.Add(new Tuple<List<int>, List<HierarchyInfo>>(distincted, new List<HierarchyInfo>() { item.m }));
                }
            });
            // Splitting is done only when at least two different datasource sets appear; otherwise
            // null sends getResult to the normal path.
            if (splitted.Count > 1)
            {
                var result = await Task.WhenAll(splitted.Select(async set =>
                {
                    // The JSON round trip makes an independent copy of ChartInfo, so each parallel
                    // query can replace SeriesLevel without touching the shared instance.
                    var chartInfo = JsonConvert.DeserializeObject<ChartInfo>(JsonConvert.SerializeObject(this.ChartInfo));
                    chartInfo.SeriesLevel = set.Item2;
                    // The NONE series are added to every group's series list.
                    chartInfo.SeriesLevel.AddRange(none);
                    var tableFromPivot = new TableFromPivot(chartInfo, cancellationToken);
                    var setResult = await tableFromPivot.getData(this.Username, this.TableInfo, resultRows, FilterStack, globalFilter, userVariable, routeInfo, dataModel);
                    // Each parallel query assigns FinalWhereList, so the value left behind comes
                    // from whichever query assigns last.
                    this.FinalWhereList = tableFromPivot.FinalWhereList;
                    return setResult;
                }));
                // Each split result is parsed as a ChartResult so its matrix, series data and
                // labels can be read.
                var resultsConverted = result.Select(m => JsonConvert.DeserializeObject<ChartResult>(m)).ToList();
                // Each result keeps a row of empty strings, one per label, used as padding when a
                // merged row has no data from that result.
                var sizes = resultsConverted.Select((m, i) => new
                {
                    i = i,
                    labels = m.series.labels,
                    emptyRow = m.series.labels.Select(x => "").ToList()
                }).ToList();
                var allLables = resultsConverted.SelectMany(m => m.series.labels).ToList();
                var seriesLablesCaptions = resultsConverted.Select(m => m.command).ToList();
                var seriesCaptionLabels = resultsConverted.SelectMany(m => m.seriesLablesCaptions).ToList();
                // Every matrix row of every result is paired with its data row and its result
                // index, then grouped by its dimension values joined with "-". Rows with the same
                // dimension values from different results end up together.
                var grouped = resultsConverted.SelectMany((m, i) => m.matrix.Select((row, rIndex) => new
                {
                    row = row,
                    i = i,
                    series = m.series.labels,
                    data = m.series.data[rIndex]
                })).GroupBy(m => string.Join("-", m.row.values));
                // The first occurrence of each key supplies the dimension row of the merged
                // output.
                var rows = grouped.Select(m => m.First().row).ToList();
                // Concatenates each result's data for the key in result order, padding with blanks
                // where a result lacks the key. Example: result 0 has labels a and b, result 1 has
                // label c; a key present only in result 0 gives [a0, b0, "", ].
                var data = grouped.Select(m => sizes.SelectMany(x => m.FirstOrDefault(k => k.i == x.i)?.data ?? x.emptyRow).ToList()).ToList();

                // Captions are reordered to follow the order of the non-NONE series in the
                // original chart. A caption with no matching series name gets index -1 and sorts
                // to the front, and OrderBy keeps ties in their original order.
                var sortedlabel = seriesCaptionLabels.Select((m, i) => new { index = i, label = m }).OrderBy(m => notNone.FindIndex(x => x.Name == m.label)).ToList();
                // Reorder Labels

                data = data.Select(row =>
                {
                    // Applies the same column permutation to every data row, so values stay under
                    // their captions.
                    return sortedlabel.Select(label => row[label.index]).ToList();
                }).ToList();

                seriesCaptionLabels = sortedlabel.Select(m => m.label).ToList();
                // Seialize final data
                var serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                // The first result's JSON is the template, so all fields other than the replaced
                // ones come from the first group's query.
                var final = (Dictionary<string, object>)serializer.DeserializeObject(result[0]);

                // Only a response that has a series field is rewritten. Otherwise the first result
                // is returned as it is.
                if (final.ContainsKey("series"))
                {
                    final.Remove("series");
                    final.Remove("matrix");
                    final.Remove("seriesLablesCaptions");

                    // The command of each split result is collected, in group order, under the new
                    // key commands.
                    final.Add("commands", seriesLablesCaptions);
                    final.Add("seriesLablesCaptions", seriesCaptionLabels);
                    final.Add("matrix", rows);
                    final.Add("series", new
                    {
                        data = data,
                        labels = seriesCaptionLabels.ToArray()
                    });
                }

                // MaxJsonLength is set to its maximum because merged results can exceed the
                // serializer's default limit.
                return serializer.Serialize(final);
            }
            return null;
        }

        /// <summary>
        /// Reads chartProp.calculatedFields from the detail JSON as string arrays. Index 0 is the
        /// unique name, 1 the header and 2 the formula, as GetHeaderByUniquname and
        /// GetSelectExpByUniqename read them. Any parse or cast failure leaves the list empty.
        /// </summary>
        public static List<string[]> GetCalculatedField(ChartInfo ChartInfo)
        {
            var CalculatedFields = new List<string[]>();
            object Chart = null;
            try
            {
                Chart = new JavaScriptSerializer().DeserializeObject(ChartInfo.Detail);
                CalculatedFields = (((Chart as Dictionary<string, object>)["chartProp"] as Dictionary<string, object>)["calculatedFields"] as object[] ?? new object[0]).Select(m => ((object[])m).Select(n => n as String).ToArray()).ToList();
            }
            catch (Exception)
            {
            }
            CalculatedFields.ForEach(m =>
            {
                // Each formula in position 2 is passed through preventSqlInjection before the list
                // is returned.
                m[2] = preventSqlInjection(m[2]);
            });
            return CalculatedFields;
        }
        /// <summary>
        /// Same as GetCalculatedField but reads chartProp.calculatedMeasures, and does not filter
        /// the formulas.
        /// </summary>
        public static List<string[]> GetCalculatedMeasures(ChartInfo ChartInfo)
        {
            object Chart = null;
            List<string[]> CalculatedMeasures = new List<string[]>();
            try
            {
                Chart = new JavaScriptSerializer().DeserializeObject(ChartInfo.Detail);
                CalculatedMeasures = (((Chart as Dictionary<string, object>)["chartProp"] as Dictionary<string, object>)["calculatedMeasures"] as object[] ?? new object[0]).Select(m => ((object[])m).Select(n => n as string).ToArray()).ToList();
            }
            catch (Exception)
            {
            }
            return CalculatedMeasures;
        }
        /// <summary>
        /// Reads chartProp.info.sortMeasures. A missing key, a null value or malformed detail gives
        /// false.
        /// </summary>
        public static bool sortMeasures(ChartInfo ChartInfo)
        {
            try
            {
                var Chart = new JavaScriptSerializer().DeserializeObject(ChartInfo.Detail);
                return (bool?)((((Chart as Dictionary<string, object>)["chartProp"] as Dictionary<string, object>)["info"] as Dictionary<string, object>)["sortMeasures"]) ?? false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Typed view of the detail JSON; returns null when it cannot be deserialized.
        /// </summary>
        public static ChartProp getDetail(ChartInfo ChartInfo)
        {
            try
            {
                var result = JsonConvert.DeserializeObject<ChartProp>(ChartInfo.Detail);
                return result;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Validates the formulas of every hierarchy, series and where entry, plus each entry's
        /// extra formulas. The first offending formula throws a UserErrorException, and null lists
        /// are skipped.
        /// </summary>
        internal static void checkSqlInjection(ChartInfo chartInfo)
        {
            var list = new List<HierarchyInfo>();
            list.AddRange(chartInfo?.Hierarchies ?? new List<HierarchyInfo>());
            list.AddRange(chartInfo?.SeriesLevel ?? new List<HierarchyInfo>());
            list.AddRange(chartInfo?.Where ?? new List<HierarchyInfo>());
            list.ForEach(item =>
            {
                checkFormula(item);
                item.formulas?.ForEach(m =>
                {
                    // Extra formulas are checked under the parent's UniqueName, so references to
                    // that column are also removed before the keyword test.
                    checkFormula(new HierarchyInfo() { UniqueName = item.UniqueName, formula = m?.formula });
                });
            });
        }

        private static void checkFormula(HierarchyInfo item)
        {
            var formula = item.formula;
            if (string.IsNullOrEmpty(formula))
            {
                return;
            }
            if (string.IsNullOrEmpty(item.UniqueName))
            {
                return;
            }
            // Removing the column's own UniqueName first keeps a column whose name contains a
            // keyword from being rejected.
            formula = formula.Replace(item.UniqueName, "");
            // Throws a UserErrorException with a localized message when a keyword remains.
            if (keywords.Any(m => formula.ToLower().Contains(m)))
            {
                throw new UserErrorException("خطا در فرمول ستون");
            }
        }

        /// <summary>
        /// Reads chartProp.info.aggregation, which the JSON holds as a string. SetChartInfo treats
        /// -1 as flat. When the value is missing or is not a string the result is 1, and parse
        /// failures also leave it at 1.
        /// </summary>
        public static int IsPivot(ChartInfo ChartInfo)
        {

            object Chart = null;
            int mode = 1;
            try
            {
                Chart = new JavaScriptSerializer().DeserializeObject(ChartInfo.Detail);
                mode = int.Parse((((Chart as Dictionary<string, object>)["chartProp"] as Dictionary<string, object>)["info"] as Dictionary<string, object>)["aggregation"] as String ?? "1");
            }
            catch (Exception)
            {
            }
            return mode;
        }

        /// <summary>
        /// Typed shape of the detail JSON used by getDetail. Note that info.aggregation is typed
        /// int here, while IsPivot reads it as a string.
        /// </summary>
        public class ChartProp
        {
            public ChartInfo chartProp { get; set; }
            public class ChartInfo
            {
                public Info info { get; set; }
                public Dictionary<string, SeriesInfo> series { get; set; }

                public class SeriesInfo
                {
                    public string seriesColor { get; set; }
                    public TopInfo top { get; set; }
                }

                public class TopInfo
                {
                    public bool IsTop { get; set; }
                    public bool IsPercent { get; set; }
                    public int Top { get; set; }
                    public string TopOrder { get; set; }
                    public Dictionary<string, bool> selectedDims { get; set; }
                }
                public class Info
                {
                    public bool sortMeasures { get; set; }
                    public bool transpose { get; set; }
                    public int aggregation { get; set; }
                }
            }

        }
        /// <summary>
        /// Re-serializes the tableInfo node of the detail JSON and deserializes it as TableInfo;
        /// returns null on any failure.
        /// </summary>
        public static TableInfo getTableInfo(ChartInfo ChartInfo)
        {
            try
            {
                JavaScriptSerializer jsf = new JavaScriptSerializer();
                var Chart = jsf.DeserializeObject(ChartInfo.Detail);
                var TableInfo = jsf.Deserialize<TableInfo>(jsf.Serialize((Chart as Dictionary<string, object>)["tableInfo"]));

                return TableInfo;
            }
            catch (Exception ex)
            {
            }
            return null;
        }

        /// <summary>
        /// Maps a unique name to its display header. calc-N and measure-N are looked up by exact
        /// name in the matching list, and First throws when none matches. index-N reads row N's
        /// ColumnName from the schema, and any other name is returned unchanged. The patterns are
        /// unanchored, so they match anywhere in the name.
        /// </summary>
        public static String GetHeaderByUniquname(String uniquename, List<string[]> calculatedFields = null, System.Data.DataTable Schema = null, List<string[]> calculatedMeasure = null)
        {
            if (Regex.IsMatch(uniquename, @"calc-\d+"))
            {
                return calculatedFields.Where(m => m[0].Equals(uniquename)).Select(m => m[1]).First();
            }
            else if (Regex.IsMatch(uniquename, @"index-\d+"))
            {
                return Schema.Rows[int.Parse(uniquename.Replace("index-", ""))]["ColumnName"].ToString();
            }
            else if (Regex.IsMatch(uniquename, @"measure-\d+"))
            {
                return calculatedMeasure.Where(m => m[0].Equals(uniquename)).Select(m => m[1]).First();
            }
            else
            {
                return uniquename;
            }
        }

        /// <summary>
        /// Builds the full condition list for a query. Entries come from the hierarchies, then the
        /// series, then the where list, then the drill-down stack, then the global filters. Every
        /// entry's Key is set to the SQL formula to filter on, and GetUserPropertyCondition later
        /// turns each into a clause.
        /// </summary>
        public static List<UsersProperty> GetWhereConditionsList(ChartInfo ChartInfo, String Username, System.Collections.Generic.Stack<KeyValue> FilterStack, List<UsersProperty> globalFilter, List<UsersProperty> userVariable, List<int> allDs)
        {
            var where = new List<BLL.Security.UsersProperty>();
            var u = Users.getUserByUsername(Username);
            var props = Users.GetUserProperties(u, true);
            var gvs = Users.UsersDetail.GetUserGlobalVariables(Username);
            // Rewrites the global filters in place for the given datasources before they are
            // appended at the end.
            CalculateColumnHelper.replaceSqlFormula(globalFilter, allDs);
            // Processes each item in order: user properties take precedence, then global
            // variables, then the item's own member, time or numeric filters. Item formulas are
            // rewritten in place on the chart's lists.
            Action<List<HierarchyInfo>, bool> mapping = (list, isWhere) =>
            {
                foreach (var item in list)
                {
                    item.formula = DataSources.ValidateQueryGloabalVariables(item.formula, Username);
                    // One property object per item is shared by all the filters added for that
                    // item in the last branch, so a later filter on the same item also changes the
                    // earlier entry already in the list.
                    var sessionProp = new BLL.Security.UsersProperty();
                    bool usePropertyFound = false;
                    if (item.UserProperties != null && item.UserProperties.Count > 0)
                    {
                        usePropertyFound = true;
                        foreach (var Member in item.UserProperties)
                        {
                            // Looks up the user's own property by exact key; the result is null
                            // when the user lacks it.
                            sessionProp = props.Find(m => m.Key.Equals(Member));
                            if (userVariable != null)
                            {
                                // A caller-supplied user variable overrides the stored property
                                // only when the user also has a property with that key, compared
                                // without case. The variable itself is added, with its Key
                                // replaced by the item formula.
                                var p = userVariable.FirstOrDefault(m => m.Key.Equals(Member));
                                var k = props.Any(m => m.Key.Equals(p?.Key, StringComparison.InvariantCultureIgnoreCase));
                                if (p != null && k)
                                {
                                    p.Key = item.formula;
                                    sessionProp.Caption = item.Name;
                                    where.Add(p);
                                    continue;
                                }
                            }
                            // A property the user does not have throws with a localized message
                            // naming the variable.
                            if (sessionProp == null)
                            {
                                throw new Exception("متغیری با نام  <b>" + Member + "</b> برای شما تعریف نشده است. لطفا موضوع را با مدیر سیستم در میان بگذارید.");
                            }
                            // The stored property's Key is replaced by the column formula, so the
                            // condition applies to this column.
                            sessionProp.Key = item.formula;
                            sessionProp.Caption = item.Name;
                            where.Add(sessionProp);
                        }
                    }
                    else if (item.GlobalViariable != null && item.GlobalViariable.Count > 0)
                    {
                        usePropertyFound = true;
                        // Global variables are looked up in the user's global variable list by
                        // exact key and re-keyed to the item's formula.
                        foreach (var Member in item.GlobalViariable)
                        {
                            sessionProp.Caption = item.Name;
                            sessionProp = gvs.Find(m => m.Key.Equals(Member));
                            sessionProp.Key = item.formula;
                            where.Add(sessionProp);
                        }
                    }
                    else
                    {
                        //in case of where
                        var propFilter = item.filter?.type?.Equals("value") == true || ((!item.IsNumeric && item.filter?.type == null) && item.Members != null && item.Members.Count > 0);
                        // Added as ValuesType 0, which GetUserPropertyCondition renders as an
                        // equality list over the members.
                        if (propFilter && item.Members != null && item.Members.Count > 0)
                        {
                            usePropertyFound = true;
                            sessionProp.Key = item.formula;
                            sessionProp.Caption = item.Name;
                            sessionProp.Value = item.Members;
                            sessionProp.ValuesType = 0;
                            where.Add(sessionProp);
                        }
                        // A time function filter becomes ValuesType 3, carrying six function
                        // settings in a fixed order that GlobalVariable.GetValueFromFunction
                        // receives.
                        if (item.filter?.type?.Equals("function") == true && item.filter?.funcType?.Equals("time") == true)
                        {
                            usePropertyFound = true;
                            sessionProp.Key = item.formula;
                            sessionProp.ValuesType = 3;
                            sessionProp.Caption = item.Name;
                            sessionProp.Value = new List<string>() {
                                item.filter.funcTime.variableDefaultFunction,
                                item.filter.funcTime.functionDateFormat,
                                item.filter.funcTime.functionUnitAgo,
                                item.filter.funcTime.functionUnitAgoTwo,
                                item.filter.funcTime.functionUnitAgoOffset,
                                item.filter.funcTime.functionUnitAgoTwoOffset,
                            };
                            where.Add(sessionProp);
                        }
                        // add number filter
                        if ((!item.IsNumeric || item.filter?.type != null || item.filter?.type?.Equals("number") == true) && !string.IsNullOrEmpty(item.NumericFilter) && item.IsNumeric)
                        {
                            // The condition above reduces to: numeric item, non-null filter type
                            // and a non-empty NumericFilter. It is applied here only to
                            // non-aggregated columns, as ValuesType 6 with the filter JSON as the
                            // single value.
                            if (string.IsNullOrEmpty(item.aggregation) || item.aggregation.Equals("NONE",StringComparison.OrdinalIgnoreCase))
                            {
                                usePropertyFound = true;
                                sessionProp.Caption = item.Name;
                                sessionProp.Key = item.formula;
                                sessionProp.Value = new List<string>() { item.NumericFilter };
                                sessionProp.ValuesType = 6;
                                where.Add(sessionProp);
                            }
                        }
                    }
                }
            };
            // Hierarchies, series and where entries are added in this order, before the drill-down
            // and global filters.
            if (ChartInfo?.Hierarchies != null)
                mapping(ChartInfo.Hierarchies, false);
            if (ChartInfo?.SeriesLevel != null)
                mapping(ChartInfo.SeriesLevel, false);
            if (ChartInfo?.Where != null)
                mapping(ChartInfo.Where, true);
            // Enumerating a Stack yields the newest entry first, so reversing puts drill-down
            // steps in the order they were pushed.
            var arrayFilterStack = FilterStack.ToList();
            arrayFilterStack.Reverse();
            var jsf = new JavaScriptSerializer();
            for (int i = 0; i < arrayFilterStack.Count; i++)
            {
                // Key and value are parallel JSON string arrays. Member j names a hierarchy and
                // value j is the drilled value for it.
                var Members = jsf.Deserialize<List<string>>(arrayFilterStack[i].key);
                var Values = jsf.Deserialize<List<string>>(arrayFilterStack[i].value);
                for (int j = 0; j < Members.Count; j++)
                {
                    var prop = new BLL.Security.UsersProperty();
                    // First throws when a drilled name matches no hierarchy; each match becomes a
                    // single-value equality filter.
                    var Hierarchy = ChartInfo.Hierarchies.First(m => m.Name.Equals(Members[j]));
                    prop.Key = Hierarchy.formula;
                    prop.Value = new List<string>() { Values[j] };
                    prop.ValuesType = 0;
                    prop.Caption = Hierarchy.Name;
                    where.Add(prop);
                }
            }
            // Global filters are appended last and are not changed beyond the earlier
            // replaceSqlFormula call.
            if (globalFilter != null)
            {
                where.AddRange(globalFilter);
            }
            return where;
        }
        /// <summary>
        /// Parses a numeric filter JSON into a NumericFilter. The anonymous object only supplies
        /// the shape for deserialization; its values are not used. Returns null when the type is
        /// not "condition" or when no usable condition remains.
        /// </summary>
        public static NumericFilter getNumericFilter(String numericFilterx, String formula, bool isDax = false)
        {
            var aa = new
            {
                type = "condition",
                conditions = new[] {
  new { condition="gre", parameter= "1"},
new { condition="les", parameter= "5"}
},
                conditionType = "and",
                secondType = "aboveAvg",
            };
            var numericFilter = JsonConvert.DeserializeAnonymousType(numericFilterx, aa);

            var operandMap = new Dictionary<string, string>() {
                    { "eq" , "=" },
                    { "neq" , "!=" },
                    { "gre" , ">" },
                    { "greeq" , ">=" },
                    { "les" , "<" },
                    { "leseq" , "<=" }
            };
            var conditionType = new Dictionary<string, string>() {
                { "or", " OR " },
                { "and", " AND " },
            };
            // The DAX form joins conditions with || and && instead of OR and AND.
            if (isDax)
            {
                conditionType = new Dictionary<string, string>() {
                { "or", " || " },
                { "and", " && " },
            };
            }
            if (numericFilter.type.Equals("condition"))
            {
                // Conditions marked "none" or with an empty parameter are dropped. Example: [gre
                // 10, none, les ""] leaves only gre 10, which maps to ">".
                var filtereContitions = numericFilter.conditions.Where(m => !m.condition.Equals("none") && !string.IsNullOrEmpty(m.parameter)).ToList();
                if (filtereContitions.Count == 0)
                    return null;
                return new NumericFilter()
                {
                    Formula = formula,
                    Operand = conditionType[numericFilter.conditionType],
                    conditionOperand = filtereContitions.Select((m, i) => new NumericFilter.Condition()
                    {
                        operand = operandMap[m.condition],
                        parameter = m.parameter
                    }).ToList()
                };
            }
            return null;
        }
        /// <summary>
        /// Renders one property as SQL clauses plus the operator that joins them. Each parameter is
        /// named "@" + prefix + "MemberParam" + the expParam count at the time it is added, and the
        /// parameter is appended right away, so the names stay unique across calls sharing the
        /// list. The branch is chosen by ValuesType. A null Value or an unknown type yields an
        /// empty list.
        /// </summary>
        public async static Task<whereResult> GetUserPropertyCondition(BLL.Security.UsersProperty prop, List<string[]> expParam, string selectExpression, string prefix = "", ChartInfo chartInfo = null)
        {
            var OrClause = new List<string>();
            var Op = "OR";
            if (prop == null)
            {
                // A null property throws; the message text is built with prop?.Key, which is null
                // here.
                throw new Exception("متغیر " + prop?.Key + " برای کاربری شما تعریف نشده است. برای اطلاعات بیشتر با راهبر سیستم تماس بگیرید.");
            }
            // ValuesType 0: a list of member values. The marker "exclude=1" switches to not-equal
            // comparisons joined with AND.
            if (prop.ValuesType == 0 && prop.Value != null)
            {
                var original = prop.Value.ToList();
                var isExcluded = original.Contains("exclude=1");
                if (isExcluded)
                {
                    original.Remove("exclude=1");
                    Op = "AND";
                }
                var eqOp = isExcluded ? "!=" : "=";
                var isOp = isExcluded ? "is not" : "is";
                original.ForEach(m =>
                {
                    if (m != null)
                    {
                        // A leading [index-N] or [calc-N] tag is stripped from each value before
                        // it is bound.
                        var value = Regex.Replace(m, @"^\[(index|calc)-\d+\]", "");
                        if (string.IsNullOrEmpty(value))
                        {
                            // An empty value also matches NULL. Example: [City] with 4 existing
                            // parameters and no exclusion gives "([City] = @MemberParam4 OR [City]
                            // is null)".
                            OrClause.Add(string.Format("({0} {2} @" + prefix + "MemberParam{1} OR {0} {3} null)", selectExpression, expParam.Count, eqOp, isOp));
                            expParam.Add(new String[] { "@" + prefix + "MemberParam" + expParam.Count.ToString(), value });
                        }
                        else
                        {
                            OrClause.Add(selectExpression + " " + eqOp + " @" + prefix + "MemberParam" + expParam.Count.ToString());
                            expParam.Add(new String[] { "@" + prefix + "MemberParam" + expParam.Count.ToString(), value });
                        }
                    }
                });
            }

            else if (prop.ValuesType == 3 && prop.Value != null)
            {
                // ValuesType 3, the time function, is delegated entirely. The helper receives the
                // current parameter count as text and returns the clause together with any
                // parameters to append.
                var conditionResult = await GlobalVariable.GetValueFromFunction(prop, selectExpression, expParam.Count.ToString() ?? "", null, chartInfo);
                OrClause.Add(conditionResult.ConditionString);
                if (conditionResult.Parameters != null)
                {
                    expParam.AddRange(conditionResult.Parameters);
                }
            }
            else if (prop.ValuesType == 6 && prop.Value != null)
            {
                // ValuesType 6: numeric conditions from the JSON in Value[0]; the anonymous object
                // only gives the shape.
                var aa = new
                {
                    type = "condition",
                    conditions = new[] {
  new { condition="gre", parameter= "1"},
new { condition="les", parameter= "5"}
},
                    conditionType = "and",
                    secondType = "aboveAvg",
                };

                var numericFilter = JsonConvert.DeserializeAnonymousType(prop.Value[0], aa);
                var conditionType = new Dictionary<string, string>() {
                { "or", " OR " },
                { "and", " AND " },
            };
                if (numericFilter.type.Equals("condition"))
                {
                    var filtereContitions = numericFilter.conditions.Where(m => !m.condition.Equals("none") && !string.IsNullOrEmpty(m.parameter)).ToList();
                    // When no condition is usable, returns at once with an empty list.
                    if (filtereContitions.Count == 0)
                        return new whereResult()
                        {
                            list = OrClause,
                            op=Op,
                        };
                    // Uses prop.Key, not selectExpression, and no prefix. Example: gre 1 AND les 5
                    // with 2 existing parameters gives "Key>@MemberParam2 AND Key<@MemberParam3".
                    var numericFilterCondition = string.Join(conditionType[numericFilter.conditionType], filtereContitions.Select((m, i) => prop.Key + equalityOperand[m.condition] + "@MemberParam" + (expParam.Count + i)).ToList());
                    // Replaces the clause list with the single combined condition.
                    OrClause = new List<string>() { numericFilterCondition };
                    for (int i = 0; i < filtereContitions.Count; i++)
                    {
                        // The third element "float" travels with each parameter alongside its name
                        // and value.
                        expParam.Add(new string[] { "@MemberParam" + expParam.Count.ToString(), filtereContitions[i].parameter,"float" });
                    }
                }
            }
            else if (prop.ValuesType == 2 && prop.Value != null)
            {
                // ValuesType 2: BETWEEN on the first two values, after their tags are stripped;
                // fewer than two values throws.
                if (prop.Value.Count < 2)
                {
                    throw new Exception("حداقل دو مقدار باید انتخاب شده باشد");
                }
                var Value = prop.Value.Select(m => Regex.Replace(m, @"^\[(index|calc)-\d+\]", "")).ToList();
                OrClause.Add(selectExpression + " BETWEEN @" + prefix + "MemberParam" + expParam.Count.ToString() + " AND @" + prefix + "MemberParam" + (expParam.Count + 1).ToString());
                expParam.Add(new String[] { "@" + prefix + "MemberParam" + expParam.Count.ToString(), Value[0] });
                expParam.Add(new String[] { "@" + prefix + "MemberParam" + expParam.Count.ToString(), Value[1] });
            }
            else if (prop.ValuesType == 4 && prop.Value != null)
            {
                if (prop.Value.Count < 2)
                {
                    throw new Exception("حداقل دو مقدار باید انتخاب شده باشد");
                }
                var Value = prop.Value.Select(m => Regex.Replace(m, @"^\[(index|calc)-\d+\]", "")).ToList();
                // ValuesType 4: Value[1] is a comparison code, and an unknown code falls back to
                // "=". Value[0] is the operand, so "eqgr" with 5 gives ">= @MemberParam{n}" bound
                // to 5.
                var Comparer = (Value[1].Equals("gr") ? ">" : Value[1].Equals("eqgr") ? ">=" : Value[1].Equals("ls") ? "<" : Value[1].Equals("eqls") ? "<=" : Value[1].Equals("eq") ? "=" : Value[1].Equals("nteq") ? "!=" : "=");
                OrClause.Add(selectExpression + " " + Comparer + " @" + prefix + "MemberParam" + expParam.Count.ToString());
                expParam.Add(new String[] { "@" + prefix + "MemberParam" + expParam.Count.ToString(), Value[0] });
            }
            else if (prop.ValuesType == 1 && prop.Value != null)
            {
                if (prop.Value.Count < 2)
                {
                    throw new Exception("حداقل دو مقدار باید انتخاب شده باشد");
                }
                var BiggerLower = prop.Value[1];
                // ValuesType 1: "max" in Value[1] gives ">=" on Value[0], "min" gives "<=".
                // Anything else makes Value[1] the upper bound of a BETWEEN. All these parameters
                // are tagged "float".
                var Operator = ("max".Equals(BiggerLower) ? 0 : "min".Equals(BiggerLower) ? 1 : 2);
                var Value = prop.Value.Select(m => Regex.Replace(m, @"^\[(index|calc)-\d+\]", "")).ToList();
                if (Operator == 2)
                {
                    OrClause.Add(selectExpression + " BETWEEN @" + prefix + "MemberParam" + expParam.Count.ToString() + " AND @" + prefix + "MemberParam" + (expParam.Count + 1).ToString());
                    expParam.Add(new String[] { "@" + prefix + "MemberParam" + expParam.Count.ToString(), Value[0],"float" });
                    expParam.Add(new String[] { "@" + prefix + "MemberParam" + expParam.Count.ToString(), Value[1], "float" });
                }
                else
                {
                    OrClause.Add(selectExpression + " " + (Operator == 1 ? "<=" : ">=") + " @" + prefix + "MemberParam" + expParam.Count.ToString());
                    expParam.Add(new String[] { "@" + prefix + "MemberParam" + expParam.Count.ToString(), Value[0], "float" });
                }
            }
            else if (prop.ValuesType == 5 && prop.Value != null)
            {
                // ValuesType 5, text search. Value[0] is the search text, Value[1] the join
                // operator or a JSON settings object, Value[2] is skipped, and Value[3] onward are
                // the columns to search.
                if (prop.Value.Count < 3)
                {
                    throw new Exception("در کنترل کاربری جستجو حداقل سه مقدار باید انتخاب شده باشد");
                }
                var textValue = prop.Value[0];
                var words = textValue.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                if (words == null || words.Length == 0)
                {
                    // Whitespace-only text adds no clause.
                    return new whereResult() { list = OrClause, op = Op };
                }
                var orClouse = prop.Value[1];
                var useLike = true;
                var useNormal = true;
                // A Value[1] other than "or" or "and" is read as JSON giving op, useLike and
                // useNormal.
                if (!orClouse.Equals("or", StringComparison.InvariantCultureIgnoreCase) && !orClouse.Equals("and", StringComparison.InvariantCultureIgnoreCase))
                {
                    //try to get metadata of control
                    var controlProperty = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(orClouse, new
                    {
                        op = "",
                        useLike = true,
                        useNormal = false,
                    });
                    orClouse = controlProperty.op ?? "";
                    useLike = controlProperty.useLike;
                    useNormal = controlProperty.useNormal;
                }
                // Any operator other than "and", after trimming, joins the columns with OR.
                var joinOperator = orClouse.Trim().Equals("and", StringComparison.InvariantCultureIgnoreCase) ? " AND " : " OR ";
                // Each column must match every word, and the columns are joined by the chosen
                // operator. Word i uses parameter count+i in every column, so the columns share
                // the same parameters. Example: words "a b", columns X and Y, OR, count 0 gives
                // "((X LIKE @0 AND X LIKE @1) OR (Y LIKE @0 AND Y LIKE @1))" in parameter terms.
                var searchFilter = string.Join(joinOperator, prop.Value.Skip(3).Select(m =>
                {

                    // When useNormal is set, the column is wrapped in REPLACE calls that fold
                    // several Arabic-script letter variants into one form.
                    var normal = useNormal ? "REPLACE(REPLACE(REPLACE(REPLACE(REPLACE({0},N'ي',N'ی'),N'إ',N'ا'),N'ؤ',N'و'),N'أ',N'ا'),N'ک',N'ك')" : "{0}";
                    // useLike wraps each parameter in % for a contains match; otherwise an exact
                    // equality is used.
                    var opr = useLike ? " LIKE '%' + @" + prefix + "MemberParam{1} + '%' " : " = @" + prefix + "MemberParam{1} ";
                    return "(" + string.Join(" AND ", words.Select((n, i) => " " + string.Format(normal + opr, m, expParam.Count + i)).ToList()) + ")";
                }).ToList());
                OrClause.Add("(" + searchFilter + ")");
                for (int i = 0; i < words.Length; i++)
                {
                    // The same folding is applied to each word, so a normalized column is compared
                    // with normalized text.
                    expParam.Add(new String[] { "@" + prefix + "MemberParam" + expParam.Count.ToString(), useNormal ? words[i].Replace('ي', 'ی').Replace('إ', 'ا').Replace('ؤ', 'و').Replace('أ', 'ا').Replace('ي', 'ی').Replace('ک', 'ك') : words[i] });
                }
            }
            return new whereResult() { list = OrClause, op = Op };
        }
        /// <summary>
        /// Replaces every index-N in a formula with the bracketed ColumnName of schema row N,
        /// copying the text between matches unchanged. Example: "index-2 + 1" with row 2 named
        /// Price gives "[Price] + 1". A null or empty formula is returned as is.
        /// </summary>
        public static String replaceIndexByName(String formula, System.Data.DataTable schema)
        {
            if (string.IsNullOrEmpty(formula))
            {
                return formula;
            }
            Regex opReg = new Regex(@"index-(\d+)", RegexOptions.IgnoreCase);
            String result = "";
            Match m = opReg.Match(formula);
            var startIndex = 0;
            while (m.Success)
            {
                Group g = m.Groups[1];
                if (string.IsNullOrEmpty(g.Value))
                {
                    m = m.NextMatch();
                    continue;
                }
                result += formula.Substring(startIndex, m.Index - startIndex);
                result += "[" + schema.Rows[int.Parse(g.Value)]["ColumnName"].ToString() + "]";
                startIndex = m.Index + m.Length;
                m = m.NextMatch();
            }
            result += formula.Substring(startIndex, formula.Length - startIndex);
            return result;
        }

        /// <summary>
        /// Returns each index-N token found in the formula, in order and with duplicates, such as
        /// ["index-3", "index-3"].
        /// </summary>
        public static List<string> getFieldsList(string formula)
        {
            var columns = new List<string>();
            if (string.IsNullOrEmpty(formula))
            {
                return columns;
            }
            Regex opReg = new Regex(@"(index-\d+)", RegexOptions.IgnoreCase);
            Match m = opReg.Match(formula);
            while (m.Success)
            {
                Group g = m.Groups[1];
                if (string.IsNullOrEmpty(g.Value))
                {
                    m = m.NextMatch();
                    continue;
                }
                columns.Add(g.Value);
                m = m.NextMatch();
            }
            return columns;
        }

        /// <summary>
        /// Lists the schema column names of the datasource that appear in the formula outside
        /// single-quoted literals. Matching is a plain unanchored substring test on the escaped
        /// name. An empty stored schema gives an empty list.
        /// </summary>
        public static List<string> getFieldsListFromFormula(string formula, String dimension, int? datasourceId)
        {            
            var columns = new List<string>();
            // Doubled quotes are removed first, so an escaped quote does not end a literal early
            // in the next step.
            formula = formula.Replace("''", "");
            // Drops the quoted literals, so text inside them cannot count as a column reference.
            formula = Regex.Replace(formula, @"'[^']+'", "");
            var db = new DashboardAppDataEntities();
            var ds = db.tbl_DataSources.Find((long?)datasourceId);
            if (string.IsNullOrEmpty(ds.Schema))
            {
                return columns;
            }
            DataSet set = new DataSet();
            set.ReadXml(new System.IO.StringReader(ds.Schema));
            var Schema = set.Tables["SchemaTable"];

            for (int i = 0; i < Schema.Rows.Count; i++)
            {
                var col = Schema.Rows[i]["ColumnName"].ToString();
                if (Regex.IsMatch(formula, Regex.Escape(col)))
                {
                    columns.Add(col);
                }
            }
            return columns;
        }


        /// <summary>
        /// A calc-N name gives its formula with index tokens replaced by column names. Any other
        /// name is treated as index-N and becomes the bracketed column name.
        /// </summary>
        public static String GetSelectExpByUniqename(string uniquename, List<String[]> calculatedFields, System.Data.DataTable Schema)
        {
            if (Regex.IsMatch(uniquename, @"calc-\d+"))
            {
                return replaceIndexByName(calculatedFields.Where(m => m[0].Equals(uniquename)).Select(m => m[2]).First(), Schema);
            }
            else
            {

                return "[" + Schema.Rows[int.Parse(uniquename.Replace("index-", ""))]["ColumnName"].ToString() + "]";
            }
        }

        public static string preventSqlInjection(string QueryExpression)
        {
            return QueryExpression.Replace(";", "").Replace("--", "").Replace("xp_", "").Replace("/*", "").Replace("*/", "");
        }

        /// <summary>
        /// Turns each measure formula into an expression string over the row array it, mapping each
        /// [Label] to it[i] by its position in SeriesLabels. Example: "[Sales]/[Count]" with labels
        /// [Count, Sales] gives
        /// Convert.ToString(Convert.ToDecimal(String.IsNullOrEmpty(it[1])?"0":it[1])/Convert.ToDecimal(String.IsNullOrEmpty(it[0])?"0":it[0])).
        /// </summary>
        public static List<string> ConvertFunctionsMeasuer(List<String[]> calculatedFields, String[] SeriesLabels)
        {
            return calculatedFields.Select(m =>
            {
                var formula = m[2];
                //Remove Converters
                formula = Regex.Replace(formula, @"Convert\.To[U]?Int\d+|Convert\.ToDouble|\[order-\d+\]", "");
                //Add Convert.ToDecimal
                formula = Regex.Replace(formula, @"(\[[^\]]+\])", "Convert.ToDecimal($1)");
                //add null converter
                formula = Regex.Replace(formula, @"\(?(\[[^\]]+\])\)?", "(String.IsNullOrEmpty($1)?\"0\":$1)");

                // Walks the bracketed references left to right, copying the text between them. A
                // label not found in SeriesLabels becomes the literal "0".
                Regex opReg = new Regex(@"(\[[^\]]+\])", RegexOptions.IgnoreCase);
                Match match = opReg.Match(formula);
                var seriesLavelsList = SeriesLabels.ToList();
                var startIndex = 0;
                var result = "";
                while (match.Success)
                {
                    Group g = match.Groups[1];
                    var seriesVal = g.Value;
                    var startIndexOfMatch = g.Index;
                    var seriesValLenght = g.Length;
                    var indexOfSeriesVal = seriesLavelsList.FindIndex(n => n.Equals(Regex.Replace(seriesVal, @"\[([^\]]+)\]", "$1")));
                    result += formula.Substring(startIndex, startIndexOfMatch - startIndex);
                    result += indexOfSeriesVal == -1 ? "\"0\"" : "it[" + indexOfSeriesVal.ToString() + "]";
                    startIndex = startIndexOfMatch + seriesValLenght;
                    match = match.NextMatch();
                }
                result += formula.Substring(startIndex, formula.Length - startIndex);
                return "Convert.ToString(" + result + ")";
            }).ToList();
        }
        /// <summary>
        /// Rewrites each field formula over it[N]. Integer or double conversions of an index-N
        /// become 0 on empty input, and Substring calls become "" on empty input. Example:
        /// "Convert.ToInt32(index-2)" becomes
        /// Convert.ToString((String.IsNullOrEmpty(it[2])?0:Convert.ToInt32(it[2]))).
        /// </summary>
        private static List<string> ConvertFunctions(List<String[]> calculatedFields)
        {
            return calculatedFields.Select(m =>
            {
                var formula = m[2];
                //Remove Converters
                formula = Regex.Replace(formula, @"(Convert\.To[U]?Int\d+|Convert\.ToDouble)\((index-\d+)\)", "(String.IsNullOrEmpty($2)?0:$1($2))");
                formula = Regex.Replace(formula, @"(index-\d+)(\.Substring)(\(\d+,\d+\))", "(String.IsNullOrEmpty($1)?\"\":$1$2$3)");
                return "Convert.ToString(" + Regex.Replace(formula, "index-(\\d+)", "it[$1]") + ")";
            }).ToList();
        }

        /// <summary>
        /// Forwarded to the preparer, so it must follow SetChartInfo.
        /// </summary>
        public void setTop(int v)
        {
            PrepareChartData.setTop(v);
        }
        /// <summary>
        /// Returns the chart's measures and its filter hierarchies as JSON, or an access-denied
        /// JSON without the View permission. It reads this.ChartInfo, so SetChartInfo must have run
        /// on this instance.
        /// </summary>
        public async Task<String> GetChart(int Id, String Username, BLL.Log.LogManager.RouteInfo routeInfo)
        {
            JavaScriptSerializer JavaScriptSerializer = new JavaScriptSerializer();
            bool permission = Security.Permissions.HasPermissionForAction(Security.Permissions.Types.Chart, Id, Security.Permissions.Actions.View, Username);
            Security.Permissions.HasPermissionForAction(Security.Permissions.Types.Chart, Id, Security.Permissions.Actions.Edit, Username);
            if (!permission)
            {
                return JavaScriptSerializer.Serialize(new { result = "false", msg = "Access Denied!" });
            }
            Chart barChart = Chart.GetChart(Id);

            AnalysisHelper dal = new AnalysisHelper(barChart.DataSourceId, Username, routeInfo);
            JavaScriptSerializer js = new JavaScriptSerializer();
            await dal.CubeInfo(barChart.CubeName);
            // Hierarchies, series and provisions are stored as JSON strings on the chart record.
            List<HierarchyInfo> Hierarchies = (List<HierarchyInfo>)js.Deserialize(barChart.Hierarchies, typeof(List<HierarchyInfo>));
            List<HierarchyInfo> Series = (List<HierarchyInfo>)js.Deserialize(barChart.SeriesLevel, typeof(List<HierarchyInfo>));
            List<HierarchyInfo> Where = (List<HierarchyInfo>)js.Deserialize(barChart.Provisions, typeof(List<HierarchyInfo>));
            DataSet set = new DataSet();
            set.ReadXml(new System.IO.StringReader(new DashboardAppDataEntities().tbl_DataSources.Find((long)barChart.DataSourceId).Schema));
            var Schema = set.Tables["SchemaTable"];
            // Reduces each filter hierarchy to its caption, unique name and ShowFilter flag.
            Func<List<FilterHierarchyInfo>, List<object>> someProp = h => h.Select(m => new { m.Caption, m.Uniquename, m.ShowFilter }).ToList<object>();

            // When the current chart supplies a list, its names are looked up in the stored list
            // in the current order, and a missing name adds a null entry. A null stored list then
            // gives null. Without a current list, the whole stored list is returned.
            Func<List<HierarchyInfo>, List<FilterHierarchyInfo>, List<object>> extractDefault = (sessionHierarchy, chartHierarchyList) =>
            {
                if (sessionHierarchy != null)
                {
                    List<FilterHierarchyInfo> f = new List<FilterHierarchyInfo>();
                    foreach (var item in sessionHierarchy)
                    {
                        if (chartHierarchyList == null)
                        {
                            return null;
                        }
                        var found = chartHierarchyList.Where(m => m.Uniquename.Equals(item.Name ?? "")).FirstOrDefault();
                        f.Add(found);
                    }
                    return someProp(f);
                }

                return someProp(chartHierarchyList);
            };

            // ShowFilter is true only for entries with no user properties, no global variables and
            // no aggregation other than NONE. A null input list gives null.
            Func<List<HierarchyInfo>, List<FilterHierarchyInfo>> prepare = l =>
            {
                if (l != null)
                    return l.Select(m => new FilterHierarchyInfo()
                    {
                        Caption = m.Name ?? "",
                        ChartId = Id,
                        CubeName = barChart.CubeName,
                        DataSourceId = barChart.DataSourceId,
                        Uniquename = m.Name ?? "",
                        Top = m.Top,
                        applyLevel = m.applyLevel,
                        ShowFilter = (m.UserProperties == null || m.UserProperties.Count == 0) && (m.GlobalViariable == null || m.GlobalViariable.Count == 0) && (string.IsNullOrEmpty(m.aggregation) || m.aggregation.Equals("NONE")),
                    }).ToList();
                return null;
            };

            var Hierarchys = prepare(Hierarchies);

            var Seriess = prepare(Series);

            var Wheres = prepare(Where);

            object result = new
            {
                name = (barChart.Measurs),
                Hie = extractDefault(ChartInfo.Hierarchies, Hierarchys),
                where = extractDefault(ChartInfo.Where, Wheres),
                series = extractDefault(ChartInfo.SeriesLevel, Seriess)
            };
            JavaScriptSerializer.MaxJsonLength = Int32.MaxValue;
            return JavaScriptSerializer.Serialize(result);
        }
        /// <summary>
        /// Returns the text inside the first bracket pair and drops everything after it. Example:
        /// "[Region].[East]" gives "Region".
        /// </summary>
        public string GetHierarchyByMembername(String Uniquename, BLL.Log.LogManager.RouteInfo routeInfo)
        {
            return Regex.Replace(Uniquename, @"\[([^\]]+)\](.*)", "$1");
        }

        /// <summary>
        /// Reads relatedDatasource from the detail JSON as an int list; returns null on any
        /// failure.
        /// </summary>
        public static List<int> GetRelatedDatasource(ChartInfo ChartInfo)
        {
            object Chart = null;

            try
            {
                Chart = new JavaScriptSerializer().DeserializeObject(ChartInfo.Detail);
                return ((object[])(Chart as Dictionary<string, object>)["relatedDatasource"]).Select(m => (int)m).ToList();
            }
            catch (Exception)
            {
            }
            return null;
        }
        /// <summary>
        /// Builds SQL that joins the base query to a temporary table filtered on related
        /// datasources. Returns four strings: the INNER JOIN to the temp table, the script that
        /// fills and indexes it, the select list, and an EXISTS form of the join. Returns null when
        /// FindNearest fails.
        /// </summary>
        public static String[] GetFilterInnerJoin(List<WhereList> item, List<int> baseDatasource, DashboardAppDataEntities db, String alias, List<string[]> expParam, ChartInfo chartInfo)
        {
            // The inner datasources of the first item stand for the whole group.
            var innerDatasources = item.First().innerDatasources;
            var allDatasources = baseDatasource.ToList();
            allDatasources.AddRange(innerDatasources);
            var formDatasource = Forms.Tables.getFormRelatedDatasource(baseDatasource.First());
            var res = DatasourceColumnsInterRelation.GetInstance();
            var path = res.GetPath(allDatasources, formDatasource, db, chartInfo);

            var lastIndex = 0;
            try
            {
                lastIndex = res.FindNearest(baseDatasource, innerDatasources, formDatasource, chartInfo);
            }
            catch (Exception ex)
            {
                return null;
            }

            innerDatasources.ToList().Add(lastIndex);
            // Keeps only the join rules touching a base datasource; their base-side formulas
            // become the join keys.
            var rules = path.Where(m => baseDatasource.Contains(m.Left ?? 0) || baseDatasource.Contains(m.Right ?? 0)).ToList();

            // Each key is aliased exp_{condition index}{rule index}, so condition 0 of rule 1 is
            // exp_01. The list below repeats the same names without formulas, for the index
            // definition.
            var first = rules.Select((n, nIndex) => n.Conditions.Select((m, i) => String.Format("{0} as exp_{1}{2}", (baseDatasource.Contains(n.Left ?? 0) ? m.LeftFormula : m.RightFormula), i, nIndex)).ToList()).SelectMany(m => m);
            var first2 = rules.Select((n, nIndex) => n.Conditions.Select((m, i) => String.Format("exp_{1}{2}", (baseDatasource.Contains(n.Left ?? 0) ? m.LeftFormula : m.RightFormula), i, nIndex)).ToList()).SelectMany(m => m);

            // The FROM text chains the path. The first element also names its left table as
            // [id{Left}], and each element adds its JoinType text, the right table as [id{Right}]
            // and its ON conditions.
            var second = path.Select((m, mIndex) => String.Format("{0} {4} {1} as [id{2}] On {3}",
                mIndex == 0 ? String.Format("{0} as [id{1}]", getTableNameWithComment(DataSource.Helper.schema,db, m.Left), m.Left) : "",
                getTableNameWithComment(DataSource.Helper.schema, db, m.Right), m.Right, String.Join(" AND ", m.Conditions.Select(n => String.Format("{0} {1} {2}", n.LeftFormula, n.operand, n.RightFormula))), m.JoinType));

            // Matches each temp-table key to the base formula, treating two NULLs as equal.
            var conditions = String.Join(" AND ", rules.Select((n, nIndex) => n.Conditions.Select((m, i) => String.Format( "([{0}].exp_{1}{3} = {2} or ([{0}].exp_{1}{3} is null and {2} is null))", alias, i, baseDatasource.Contains(n.Left ?? 0) ? m.LeftFormula : m.RightFormula, nIndex)).ToList()).SelectMany(m => m));

            var whereResult = item.Select(m =>
            {
                // Every where item is rendered synchronously against the shared expParam list,
                // keyed on its own Key.
                return Task.Run(() => GetUserPropertyCondition(m.WhereExpression, expParam, m.WhereExpression.Key, chartInfo: chartInfo)).Result;
            }).ToList();

            // Each item's clauses are joined by its own operator, and the items are then combined
            // with AND, each in parentheses.
            var whereCondition = String.Join(" ) AND ( ", whereResult.Where(m => m.list.Count > 0).Select(m => String.Join(" " + m.op + " ", m.list)).ToList());
            whereCondition = string.IsNullOrEmpty(whereCondition) ? "" : "( " + whereCondition + " )";
            var tempTable = "#temp_" + alias;
            // Only the alias, the key conditions and the temp table name are placed in this join
            // text.
            var firstConverted = String.Format(" INNER JOIN {5} AS {3} ON {4}", String.Join(", ", first), String.Join(" ", second), whereCondition, alias, conditions, tempTable);
            var firstConvertedFilter = String.Format("exists(select * from {0} as {1} where {2})", tempTable, alias, conditions);
            // Fills #temp_{alias} with the key columns from the joined path, filtered by the where
            // clauses, then creates a nonclustered index on those keys.
            var secondConverted = String.Format("SELECT {0}  into {5} FROM {1} {2}; create nonclustered index idx on {5} ({6});", String.Join(", ", first), String.Join(" ", second), string.IsNullOrEmpty(whereCondition) ? "" : "WHERE " + whereCondition, alias, conditions, tempTable, String.Join(", ", first2));

            return new[] { firstConverted, secondConverted, String.Join(", ", first), firstConvertedFilter };
        }
        public static String getTableNameWithComment(String schema,DashboardAppDataEntities db, int? left)
        {
            var ds = db.tbl_DataSources.Find((long?)left);
            if (!string.IsNullOrEmpty(schema))
            {
                schema = schema + ".";
            }
            return schema + "[" + ds.TableName?.Replace("]", "]]") + "]/*" + ds.Name?.Replace("*/", "") + "*/";
        }

        /// <summary>
        /// Parsed numeric filter: the formula, the text joining the conditions, and each
        /// condition's operator and parameter.
        /// </summary>
        public class NumericFilter
        {
            public String Operand { get; set; }
            public String Formula { get; set; }
            public List<Condition> conditionOperand { get; set; }
            public class Condition
            {
                public String operand { get; set; }
                public String parameter { get; set; }
            }
        }

        /// <summary>
        /// Operator codes used by the ValuesType 6 branch; the DAX table below differs only in
        /// writing not-equal as &lt;&gt;.
        /// </summary>
        public static Dictionary<String, String> equalityOperand = new Dictionary<string, string>() {
                    { "eq" , "=" },
                    { "neq" , "!=" },
                    { "gre" , ">" },
                    { "greeq" , ">=" },
                    { "les" , "<" },
                    { "leseq" , "<=" }
            };
        public static Dictionary<String, String> equalityOperandDax= new Dictionary<string, string>() {
                    { "eq" , "=" },
                    { "neq" , "<>" },
                    { "gre" , ">" },
                    { "greeq" , ">=" },
                    { "les" , "<" },
                    { "leseq" , "<=" }
            };
        /// <summary>
        /// Takes effect only for a SetChartInfo call made after it, since the preparer is chosen
        /// there.
        /// </summary>
        public void setForcedModel(int forcedModel)
        {
            this.forcedModel = forcedModel;
        }

        /// <summary>
        /// SQL clauses for one property and the operator (OR, or AND when excluding) that joins
        /// them.
        /// </summary>
        public class whereResult
        {
            public List<string> list { get; set; }

            public string op { get; set; }
        }
    }
}
