using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BLL.Log;
using BLL.Security;
using EDMs;

namespace BLL.Process.DataProvider.TableForm
{
    /// <summary>
    /// The pivot engine of charts on tabular data sources (ModelType 1): the same chart as
    /// TableFromPivot, queried in DAX on the app's tabular model through DaxUtils, with the same
    /// result shape.
    /// </summary>
    public class TableFromPivotDax : IPrepareChartData
    {
        private readonly ChartInfo ChartInfo;
        private readonly tbl_DataSources Datasource;
        private readonly DataTable Schema;
        private readonly CancellationToken cancellationToken;
        public int top = 0;

        public List<UsersProperty> FinalWhereList { get; set; }

        public TableFromPivotDax(ChartInfo ChartInfo, CancellationToken cancellationToken)
        {
            this.ChartInfo = ChartInfo;
            this.cancellationToken = cancellationToken;
            using (var db = new DashboardAppDataEntities())
                Datasource = db.tbl_DataSources.Find((long)ChartInfo.DataSourceId);
            var ds = new DataSet();
            ds.ReadXml(new System.IO.StringReader(Datasource.Schema));
            Schema = ds.Tables["SchemaTable"];
        }

        public DataTable GetSchema()
        {
            return Schema;
        }

        public void setTop(int top)
        {
            this.top = top;
        }

        public Task<string> getData(string Username, TableInfo TableInfo, ResultRow[] resultRows, Stack<KeyValue> FilterStack, List<UsersProperty> globalFilter, List<UsersProperty> userVariable, LogManager.RouteInfo routeInfo, ChartDataModel dataModel)
        {
            var (dimensions, seriesDimensions, measures, canDrill, _, whereList) = TableFromPivot.prepare(ChartInfo, Username, FilterStack, globalFilter, userVariable);
            FinalWhereList = whereList;

            var query = getChartQuery(FinalWhereList, dimensions, seriesDimensions, measures, Datasource, top);
            var width = dimensions.Count + seriesDimensions.Count + measures.Count;
            var rows = DaxUtils.runDax(query, true, routeInfo, "TableFromPivotDax chart=" + ChartInfo.Id).Select(r => r.Take(width).Select(v => v ?? "").ToList()).ToList();
            return Task.FromResult(TableFromPivot.toChartResult(rows, dimensions, seriesDimensions, measures, canDrill, GetTableResult.IsPivot(ChartInfo), FinalWhereList, CommonUtils.AppSettings.isReleaseMode() ? "Not in DEBUG mode." : query));
        }

        /// <summary>
        /// The DAX of a chart: its dimensions and series dimensions grouped, one "aggr_i" per measure
        /// kept by the measures' numeric filters, ordered as the SQL engine orders: by the first
        /// dimension, or by a "sortKey" of its own sort formula, in its sort order.
        /// </summary>
        public static string getChartQuery(List<UsersProperty> filters, List<HierarchyInfo> dimensions, List<HierarchyInfo> seriesDimensions, List<HierarchyInfo> measures, tbl_DataSources datasource, int top)
        {
            var columns = dimensions.Concat(seriesDimensions).Select(m => DaxUtils.replaceToDaxFormat(m.formula, datasource)).ToList();
            var having = measures.Select((m, i) => string.IsNullOrEmpty(m.NumericFilter) ? null : GetTableResult.getNumericFilter(m.NumericFilter, "[aggr_" + i + "]", true))
                .Where(m => m != null)
                .Select(r => "(" + string.Join(r.Operand, r.conditionOperand.Select(c => r.Formula + (c.operand == "!=" ? "<>" : c.operand) + double.Parse(c.parameter, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture))) + ")")
                .ToList();
            var expressions = measures.Select((m, i) => "\"aggr_" + i + "\", " + DaxUtils.replaceToDaxFormat(m.formula, datasource)).ToList();
            var first = dimensions.FirstOrDefault();
            var sortKey = TableFromPivot.getSortKey(first);
            var ownSortFormula = sortKey != null && sortKey != first.formula;
            if (ownSortFormula)
                expressions.Add("\"sortKey\", " + DaxUtils.replaceToDaxFormat(sortKey, datasource));
            var order = sortKey == null ? null : (ownSortFormula ? "[sortKey]" : columns[0]) + " " + QueryGenerator.NormalizeSortOrder(first.sortOrder);
            return getQuery(filters, columns, expressions, having, top, order);
        }

        /// <summary>
        /// DEFINE the filter VARs of DaxUtils, then EVALUATE SUMMARIZECOLUMNS over the columns with
        /// the filters and the named expressions, kept by the having conditions, cut to top rows
        /// and ordered by order, when given.
        /// </summary>
        private static string getQuery(List<UsersProperty> filters, List<string> columns, List<string> expressions, List<string> having, int top, string order)
        {
            var ids = filters.SelectMany(m => TableFromPivot.GetDatasourceInFormulaInt(m.Key).Item2).Select(m => (long)m).Distinct().ToList();
            var datasources = new List<tbl_DataSources>();
            if (ids.Count > 0)
                using (var db = new DashboardAppDataEntities())
                    datasources = db.tbl_DataSources.Where(m => ids.Contains(m.Id)).ToList();
            var daxFilters = DaxUtils.GetFilters(filters.Where(m => m.Key != null).ToList(), datasources);
            // A text search (ValuesType 5) comes back with its VAR lines in key and their names in
            // value; every other filter has its name in key and its VAR line in value.
            var defines = daxFilters.Select(m => m.key.StartsWith("VAR ") ? m.key.Replace(", VAR ", "\nVAR ") : m.value).ToList();
            var names = daxFilters.Select(m => m.key.StartsWith("VAR ") ? m.value.Replace("\n", ", ") : m.key).ToList();

            var table = "SUMMARIZECOLUMNS(" + string.Join(", ", columns.Concat(names).Concat(expressions)) + ")";
            if (having.Count > 0)
                table = "FILTER(" + table + ", " + string.Join(" && ", having) + ")";
            if (top > 0)
                table = "TOPN(" + top + ", " + table + ")";
            return (defines.Count == 0 ? "" : "DEFINE\n" + string.Join("\n", defines) + "\n")
                + "EVALUATE " + table
                + (order == null ? "" : "\nORDER BY " + order);
        }

        /// <summary>
        /// The smallest and largest value of prop.Key on the tabular model under the filters:
        /// { min, max }.
        /// </summary>
        public static Task<string[]> getMinMax(UsersProperty prop, List<UsersProperty> filters)
        {
            var column = DaxUtils.replaceToDaxFormat(prop.Key);
            var query = getQuery(filters ?? new List<UsersProperty>(), new List<string>(), new List<string> { "\"min\", MIN(" + column + ")", "\"max\", MAX(" + column + ")" }, new List<string>(), 0, null);
            var row = DaxUtils.runDax(query).FirstOrDefault();
            return Task.FromResult(new[] { row?[0] ?? "", row?[1] ?? "" });
        }
    }
}
