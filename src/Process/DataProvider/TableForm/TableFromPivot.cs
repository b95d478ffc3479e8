using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using BLL.Log;
using BLL.Process.OLAP;
using BLL.Security;
using EDMs;

namespace BLL.Process.DataProvider.TableForm
{
    /// <summary>
    /// The pivot engine of relational charts. The dimensions of the current drill level
    /// (Hierarchies) are grouped, the series (SeriesLevel) are aggregated with the SQL that
    /// QueryGenerator and OverAll build on the app database, and the rows are turned into the chart
    /// matrix. A series with aggregation "NONE" is a series dimension: it is grouped too and its
    /// values are spread over the series labels, as the OLAP engine does with members on axis 0.
    /// </summary>
    public class TableFromPivot : IPrepareChartData
    {
        private readonly ChartInfo ChartInfo;
        private readonly tbl_DataSources Datasource;
        private readonly DashboardAppDataEntities db;
        private readonly DataTable Schema;
        private readonly SqlConnectionStringBuilder ConnectionStringBuilder;
        private readonly CancellationToken cancellationToken;
        public int top = 0;

        private static readonly Regex datasourcePattern = new Regex(@"\[id(\d+)\]");
        private static readonly Regex fieldPattern = new Regex(@"\[id(\d+)\]\.\[([^\]]*)\]");

        public List<UsersProperty> FinalWhereList { get; set; }

        public TableFromPivot(ChartInfo ChartInfo, CancellationToken cancellationToken)
        {
            this.ChartInfo = ChartInfo;
            this.cancellationToken = cancellationToken;
            db = new DashboardAppDataEntities();
            Datasource = db.tbl_DataSources.Find((long)ChartInfo.DataSourceId);
            var ds = new DataSet();
            ds.ReadXml(new System.IO.StringReader(Datasource.Schema));
            Schema = ds.Tables["SchemaTable"];
            ConnectionStringBuilder = new SqlConnectionStringBuilder(db.Database.Connection.ConnectionString);
            ConnectionStringBuilder.Remove("app");
            ConnectionStringBuilder.Add("app", "PivotTable");
        }

        public DataTable GetSchema()
        {
            return Schema;
        }

        public void setTop(int top)
        {
            this.top = top;
        }

        public async Task<string> getData(string Username, TableInfo TableInfo, ResultRow[] resultRows, Stack<KeyValue> FilterStack, List<UsersProperty> globalFilter, List<UsersProperty> userVariable, LogManager.RouteInfo routeInfo, ChartDataModel dataModel)
        {
            var expParam = new List<string[]>();
            var (dimensions, seriesDimensions, measures, canDrill, allDs, whereList) = prepare(ChartInfo, Username, FilterStack, globalFilter, userVariable);
            FinalWhereList = whereList;
            var user = Users.getUserByUsername(Username);
            var userProps = Users.GetUserProperties(user, true);
            var userGvs = Users.UsersDetail.GetUserGlobalVariables(user);
            FinalWhereList.ForEach(m => m.Key = DataSources.ValidateQueryGloabalVariablesImp(CalculateColumnHelper.replaceSqlFormula(m.Key, db, allDs), userProps, userGvs));
            CalculateColumnHelper.replaceSqlFormula(ChartInfo.GetAllHierarchyInfo(), db, allDs, Username);

            var overAll = new OverAll(ChartInfo, Datasource.TableName, FinalWhereList, db, Datasource, expParam, ChartInfo);
            var groupBy = dimensions.Concat(seriesDimensions).ToList();
            var first = dimensions.FirstOrDefault();
            var sortKey = getSortKey(first);
            var sqlQuery = QueryGenerator.CreateQuery(groupBy, measures, overAll, FinalWhereList, Datasource, db, expParam, sortKey, false, first?.sortOrder ?? "ASC", top, null, dataModel?.rowCount ?? 0, 0, ChartInfo);

            var rows = new List<List<string>>();
            var culture = CultureInfo.GetCultureInfo("en-US");
            using (var conn = new SqlConnection(ConnectionStringBuilder.ConnectionString))
            {
                await conn.OpenAsync(cancellationToken);
                var cmd = new SqlCommand(sqlQuery, conn);
                expParam.ForEach(item => cmd.Parameters.Add(new SqlParameter(item[0], item.Length == 3 && item[2].Equals("float") ? SqlDbType.Float : SqlDbType.NVarChar) { Value = item[1] }));
                using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
                {
                    var skip = string.IsNullOrEmpty(sortKey) ? 0 : 1;
                    while (await reader.ReadAsync(cancellationToken))
                        rows.Add(Enumerable.Range(skip, reader.FieldCount - skip).Select(i => string.Format(culture, "{0}", reader[i])).ToList());
                }
            }

            return toChartResult(rows, dimensions, seriesDimensions, measures, canDrill, GetTableResult.IsPivot(ChartInfo), FinalWhereList, CommonUtils.AppSettings.isReleaseMode() ? "Not in DEBUG mode." : sqlQuery);
        }

        /// <summary>
        /// The key the chart's rows are ordered by: the first dimension's formula, or the smallest
        /// value of its own sort formula in each group, since that formula is not grouped.
        /// </summary>
        public static string getSortKey(HierarchyInfo first)
        {
            if (string.IsNullOrEmpty(first?.sortFormula) || first.sortFormula == first.formula)
                return first?.formula;
            return "MIN(" + first.sortFormula + ")";
        }

        /// <summary>
        /// What both pivot engines do before they query: drop empty formulas, pick the dimensions of
        /// the current drill level, split the series into series dimensions (aggregation "NONE") and
        /// measures, and build the WHERE list from the filters whose data sources relate to the chart's.
        /// </summary>
        public static (List<HierarchyInfo> dimensions, List<HierarchyInfo> seriesDimensions, List<HierarchyInfo> measures, bool canDrill, List<int> allDs, List<UsersProperty> whereList) prepare(ChartInfo ChartInfo, string Username, Stack<KeyValue> FilterStack, List<UsersProperty> globalFilter, List<UsersProperty> userVariable)
        {
            GetTableResult.checkSqlInjection(ChartInfo);
            ChartInfo.Hierarchies = (ChartInfo.Hierarchies ?? new List<HierarchyInfo>()).Where(m => !string.IsNullOrEmpty(m.formula)).ToList();
            ChartInfo.SeriesLevel = (ChartInfo.SeriesLevel ?? new List<HierarchyInfo>()).Where(m => !string.IsNullOrEmpty(m.formula)).ToList();
            ChartInfo.Where = ChartInfo.Where?.Where(m => !string.IsNullOrEmpty(m.formula)).ToList();

            var dimensions = getActiveDimensions(ChartInfo.Hierarchies, FilterStack.Count + 1, out var canDrill);
            var seriesDimensions = ChartInfo.SeriesLevel.Where(m => "NONE".Equals(m.aggregation, StringComparison.OrdinalIgnoreCase)).ToList();
            var measures = ChartInfo.SeriesLevel.Except(seriesDimensions).ToList();
            if (measures.Count == 0)
                throw new UserErrorException("زمانی که از ویژگی تجمیع استفاده می\u200Cکنید محور عمودی نمی\u200Cتواند خالی باشد");

            var allDs = ChartInfo.Hierarchies.Concat(ChartInfo.SeriesLevel).SelectMany(m => GetDatasourceInFormulaInt(m.formula).Item2).Distinct().ToList();
            var allRelated = new List<int>();
            allDs.ForEach(m => allRelated.AddRange(DatasourceColumnsInterRelation.GetInstance(null).GetRelatedDatasourceNew(m)));
            globalFilter = (globalFilter ?? new List<UsersProperty>()).Where(m => !GetDatasourceInFormulaInt(m.Key).Item2.Except(allRelated).Any()).ToList();

            var whereList = GetTableResult.GetWhereConditionsList(ChartInfo, Username, FilterStack, globalFilter, userVariable, allDs);
            return (dimensions, seriesDimensions, measures, canDrill, allDs, whereList);
        }

        /// <summary>
        /// The hierarchies of the first drill level at or below currentLevel. A zero applyLevel
        /// counts as the hierarchy's position plus one. canDrill tells whether a deeper level is left.
        /// </summary>
        public static List<HierarchyInfo> getActiveDimensions(List<HierarchyInfo> hierarchies, int currentLevel, out bool canDrill)
        {
            var levels = hierarchies.Select((m, i) => new { m, level = m.applyLevel == 0 ? i + 1 : m.applyLevel }).ToList();
            var active = levels.FirstOrDefault(m => m.level >= currentLevel);
            canDrill = active != null && levels.Any(m => m.level > active.level);
            return levels.Where(m => m.level == active?.level).Select(m => m.m).ToList();
        }

        /// <summary>
        /// Shapes the query rows (dimension values, series dimension values, then one value per
        /// measure) as chart JSON: one matrix entry per distinct dimension combination, and one
        /// series label per measure, or per measure and series dimension combination joined with "-".
        /// </summary>
        public static string toChartResult(List<List<string>> rows, List<HierarchyInfo> dimensions, List<HierarchyInfo> seriesDimensions, List<HierarchyInfo> measures, bool canDrill, int isPivot, List<UsersProperty> finalWhereList, string command)
        {
            var dimCount = dimensions.Count;
            var groupCount = dimCount + seriesDimensions.Count;
            var rowKeys = rows.Select(r => r.Take(dimCount).ToList()).GroupBy(r => string.Join("\u0001", r)).Select(g => g.First()).ToList();
            var seriesKeys = rows.Select(r => r.Skip(dimCount).Take(seriesDimensions.Count).ToList()).GroupBy(r => string.Join("\u0001", r)).Select(g => g.First()).ToList();
            if (seriesDimensions.Count == 0)
                seriesKeys = new List<List<string>> { new List<string>() };
            var labels = measures.SelectMany(m => seriesKeys.Select(s => string.Join("-", new[] { m.Name }.Concat(s)))).ToList();
            var data = rowKeys.Select(r => labels.Select(l => "").ToList()).ToList();
            rows.ForEach(r =>
            {
                var rowIndex = rowKeys.FindIndex(k => k.SequenceEqual(r.Take(dimCount)));
                var seriesIndex = seriesKeys.FindIndex(k => k.SequenceEqual(r.Skip(dimCount).Take(seriesDimensions.Count)));
                for (var i = 0; i < measures.Count; i++)
                    data[rowIndex][i * seriesKeys.Count + seriesIndex] = r[groupCount + i];
            });
            var currentDimName = dimensions.Select(m => m.Name).ToList();
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(new
            {
                result = true,
                isPivot,
                matrix = rowKeys.Select(k => new DimensionInfo { canDrill = canDrill, captions = k, values = k }).ToList(),
                CurrentDimName = currentDimName,
                series = new { data, labels },
                seriesLablesCaptions = labels,
                headers = currentDimName.Concat(labels).ToList(),
                nonPivotMatrix = rows,
                resultRows = new List<ResultRow>(),
                FinalWhereList = finalWhereList,
                command
            });
        }

        /// <summary>
        /// The data sources a formula uses: Item1 the [idN] references, Item2 their ids, each once
        /// in order of appearance (a new list on every call).
        /// </summary>
        public static Tuple<List<string>, List<int>> GetDatasourceInFormulaInt(string formula)
        {
            var matches = string.IsNullOrEmpty(formula) ? new List<Match>() : datasourcePattern.Matches(formula).Cast<Match>().ToList();
            return new Tuple<List<string>, List<int>>(matches.Select(m => m.Value).Distinct().ToList(), matches.Select(m => int.Parse(m.Groups[1].Value)).Distinct().ToList());
        }

        /// <summary>
        /// The [idN].[field] references of a formula as (data source id, field name), or null for an
        /// empty formula.
        /// </summary>
        public static List<Tuple<int, string>> GetDatasourceAndFieldsInFormulaInt(string formula)
        {
            if (string.IsNullOrEmpty(formula))
                return null;
            return fieldPattern.Matches(formula).Cast<Match>().Select(m => new Tuple<int, string>(int.Parse(m.Groups[1].Value), m.Groups[2].Value.Replace("\u200E", ""))).Distinct().ToList();
        }

        /// <summary>
        /// The smallest and largest value of prop.Key, with the variables of username filled in, over
        /// its data sources (or the chart's), under the filters that use only those data sources:
        /// { min, max }.
        /// </summary>
        public static async Task<string[]> getMinMax(UsersProperty prop, List<UsersProperty> filters, ChartInfo chartInfo, string username = null)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var formula = CalculateColumnHelper.replaceSqlFormula(new List<HierarchyInfo> { new HierarchyInfo { formula = prop.Key } }, db, null, username)[0].formula;
                formula = Regex.Replace(formula, @"\{selection\}", "", RegexOptions.IgnoreCase);
                var datasources = GetDatasourceInFormulaInt(formula).Item2;
                if (datasources.Count == 0 && chartInfo?.DataSourceId != null)
                    datasources.Add(chartInfo.DataSourceId.Value);
                var expParam = new List<string[]>();
                var where = new List<string>();
                foreach (var filter in filters ?? new List<UsersProperty>())
                {
                    var key = CalculateColumnHelper.replaceSqlFormula(filter.Key, db, datasources);
                    if (string.IsNullOrEmpty(key) || GetDatasourceInFormulaInt(key).Item2.Except(datasources).Any())
                        continue;
                    var condition = await GetTableResult.GetUserPropertyCondition(new UsersProperty { Key = key, Caption = filter.Caption, Value = filter.Value, ValuesType = filter.ValuesType }, expParam, key, "", chartInfo);
                    if (condition.list.Count > 0)
                        where.Add("(" + string.Join(" " + condition.op + " ", condition.list) + ")");
                }
                var selfWhere = new List<UsersProperty>();
                var from = QueryGenerator.GetFrom(datasources, db, null, null, null, null, null, ref selfWhere, expParam, chartInfo);
                var sql = $"SELECT MIN({formula}), MAX({formula}) FROM {from}" + (where.Count == 0 ? "" : " WHERE " + string.Join(" AND ", where));
                using (var conn = new SqlConnection(db.Database.Connection.ConnectionString))
                {
                    await conn.OpenAsync();
                    var cmd = new SqlCommand(sql, conn);
                    expParam.ForEach(item => cmd.Parameters.Add(new SqlParameter(item[0], item.Length == 3 && item[2].Equals("float") ? SqlDbType.Float : SqlDbType.NVarChar) { Value = item[1] }));
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        var culture = CultureInfo.GetCultureInfo("en-US");
                        if (!await reader.ReadAsync())
                            return new[] { "", "" };
                        return new[] { string.Format(culture, "{0}", reader[0]), string.Format(culture, "{0}", reader[1]) };
                    }
                }
            }
        }
    }
}
