/*
 * Tests of the chart pipeline: the SQL where builder and its Persian-date functions, pivot rows
 * made into chart results, sorting, top-N and transpose, calculated columns, merging charts, and
 * MDX and DAX generation. Results that come back as JSON text are read through Js and Parse into
 * nested dictionaries and arrays, then compared as strings made by S. Any difference in order or
 * in values therefore fails the assertion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using BLL.Process;
using BLL.Process.DataProvider;
using BLL.Process.DataProvider.TableForm;
using BLL.Security;
using EDMs;
using Microsoft.AnalysisServices.Tabular;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BLL.Tests
{
    public class ChartTests
    {
        // The shape JavaScriptSerializer gives: objects as dictionaries, arrays as object[].
        private static object Js(JToken t) => t is JObject o ? o.Properties().ToDictionary(p => p.Name, p => Js(p.Value)) : t is JArray a ? a.Select(Js).ToArray() : ((JValue)t).Value;
        private static Dictionary<string, object> Parse(string json) => (Dictionary<string, object>)Js(JToken.Parse(json));
        private static string S(object o) => JsonConvert.SerializeObject(o);

        /// <summary>
        /// Today's date as yyyy/MM/dd in the Persian calendar, the form that the "yyyy/mm/dd"
        /// argument asks of the where builder.
        /// </summary>
        private static string P(DateTime d)
        {
            var pc = new PersianCalendar();
            return $"{pc.GetYear(d):0000}/{pc.GetMonth(d):00}/{pc.GetDayOfMonth(d):00}";
        }

        private static async Task<List<string>> Where(int type, params string[] value)
        {
            var expParam = new List<string[]>();
            var r = await GetTableResult.GetUserPropertyCondition(new UsersProperty { Key = "[id1].[d]", ValuesType = type, Value = value.ToList() }, expParam, "[id1].[d]");
            // The first item is the condition, its parts joined by r.op; the parameter values
            // follow in the order they were added.
            return new[] { string.Join(" " + r.op + " ", r.list) }.Concat(expParam.Select(p => p[1])).ToList();
        }

        [Fact]
        public async Task DateFunctionsOfTheWhereBuilderUseTodaysPersianDate()
        {
            var pc = new PersianCalendar();
            var now = DateTime.Now;
            int y = pc.GetYear(now), m = pc.GetMonth(now);
            var between = "[id1].[d] BETWEEN @MTDParam0_1 AND @MTDParam0_2";
            // Type 3 with GetDate gives one equality parameter holding today's Persian date.
            Assert.Equal(new[] { "[id1].[d] = @GetDateParam0", P(now) }, await Where(3, "GetDate", "yyyy/mm/dd"));
            // MonthToDate runs from the first of the current Persian month to today.
            Assert.Equal(new[] { between, $"{y:0000}/{m:00}/01", P(now) }, await Where(3, "MonthToDate", "yyyy/mm/dd"));
            // YearToDate starts on day 1 of month 1 of the Persian year.
            Assert.Equal(new[] { between, $"{y:0000}/01/01", P(now) }, await Where(3, "YearToDate", "yyyy/mm/dd"));
            // DaysAgo with "7" and "0" runs from seven days before today to today.
            Assert.Equal(new[] { between, P(now.AddDays(-7)), P(now) }, await Where(3, "DaysAgo", "yyyy/mm/dd", "7", "0"));
            // With these arguments, MonthAgo runs from the first day of the previous Persian month
            // to the last day of the current one.
            var last = pc.AddMonths(now, -1);
            Assert.Equal(new[] { between, $"{pc.GetYear(last):0000}/{pc.GetMonth(last):00}/01", $"{y:0000}/{m:00}/{pc.GetDaysInMonth(y, m):00}" },
                await Where(3, "MonthAgo", "yyyy/mm/dd", "1", "0", "1", "-1"));
        }

        [Fact]
        public async Task WhereBuilderTurnsValuesIntoParameterisedConditions()
        {
            // Type 0: the "[index-2]" prefix is not part of the value, and an empty value matches
            // an empty string or NULL, OR-ed together.
            Assert.Equal(new[] { "[id1].[d] = @MemberParam0 OR ([id1].[d] = @MemberParam1 OR [id1].[d] is null)", "a", "" }, await Where(0, "[index-2]a", ""));
            // "exclude=1" is not a value; it turns each equality into != and joins them with AND.
            Assert.Equal(new[] { "[id1].[d] != @MemberParam0 AND [id1].[d] != @MemberParam1", "a", "b" }, await Where(0, "a", "exclude=1", "b"));
            // Type 2 uses the two values as the ends of a BETWEEN.
            Assert.Equal(new[] { "[id1].[d] BETWEEN @MemberParam0 AND @MemberParam1", "1", "9" }, await Where(2, "1", "9"));
            // Type 6 reads a JSON condition list: "gre" gives >, "leseq" gives <=, and
            // conditionType "or" joins them.
            Assert.Equal(new[] { "[id1].[d]>@MemberParam0 OR [id1].[d]<=@MemberParam1", "5", "2" },
                await Where(6, "{\"type\":\"condition\",\"conditions\":[{\"condition\":\"gre\",\"parameter\":\"5\"},{\"condition\":\"leseq\",\"parameter\":\"2\"}],\"conditionType\":\"or\"}"));
        }

        /// <summary>
        /// A hierarchy on the column of that name, with SUM and apply level 0 unless other values
        /// are given.
        /// </summary>
        private static HierarchyInfo H(string name, string aggregation = "SUM", int level = 0)
        {
            return new HierarchyInfo { Name = name, formula = "[id1].[" + name + "]", aggregation = aggregation, applyLevel = level };
        }

        [Fact]
        public void PivotResultSpreadsSeriesDimensionOverTheLabelsOfTwoMeasures()
        {
            var hierarchies = new List<HierarchyInfo> { H("City"), H("Region"), H("Zone", level: 2) };
            // City and Region have level 0 and Zone level 2; at level 2 the active dimensions are
            // Region and Zone, and no further drill is offered.
            var dims = TableFromPivot.getActiveDimensions(hierarchies, 2, out var canDrill);
            Assert.Equal(new[] { "Region", "Zone" }, dims.Select(m => m.Name));
            Assert.False(canDrill);
            // At level 1 only City is active, and drilling further is allowed.
            dims = TableFromPivot.getActiveDimensions(hierarchies, 1, out canDrill);
            Assert.Equal(new[] { "City" }, dims.Select(m => m.Name));
            Assert.True(canDrill);

            var rows = new List<List<string>> { new List<string> { "Tehran", "2019", "10", "1" }, new List<string> { "Tehran", "2020", "20", "2" }, new List<string> { "Shiraz", "2019", "5", "" } };
            // Each row is City, Year, Sales, Count; Year is the series dimension, and Sales and
            // Count are the measures.
            var json = TableFromPivot.toChartResult(rows, dims, new List<HierarchyInfo> { H("Year", "NONE") }, new List<HierarchyInfo> { H("Sales"), H("Count") }, canDrill, 1, null, "");
            var r = JsonConvert.DeserializeObject<BLL.Process.Alert.ChartResult>(json);
            // Labels run measure by measure, each over every Year seen, in first-seen order.
            Assert.Equal(new[] { "Sales-2019", "Sales-2020", "Count-2019", "Count-2020" }, r.series.labels);
            Assert.Equal(new[] { "10", "20", "1", "2" }, r.series.data[0]);
            // Shiraz has only a 2019 row: Sales-2019 is 5, its empty Count stays empty, and the
            // missing 2020 cells are empty too.
            Assert.Equal(new[] { "5", "", "", "" }, r.series.data[1]);
            // There is one matrix entry per City, in the order the cities first appear.
            Assert.Equal(new[] { "Tehran", "Shiraz" }, r.matrix.Select(m => m.values.Single()));
            Assert.True(r.matrix[0].canDrill);
            Assert.Equal(new[] { "City" }, r.CurrentDimName);
        }

        [Fact]
        public void SortTopAndTransposeOfAChartResult()
        {
            // The detail asks for sorted measures, the top 2 rows by series b descending, a
            // transposed result and aggregation 1.
            var chart = new ChartInfo { Detail = "{\"chartProp\":{\"info\":{\"sortMeasures\":true,\"transpose\":true,\"aggregation\":1},\"series\":{\"b\":{\"top\":{\"IsTop\":true,\"Top\":2,\"TopOrder\":\"DESC\"}}}}}" };
            var input = "{\"matrix\":[{\"captions\":[\"x\"],\"values\":[\"x\"]},{\"captions\":[\"y\"],\"values\":[\"y\"]},{\"captions\":[\"z\"],\"values\":[\"z\"]}],\"CurrentDimName\":[\"d\"],"
                + "\"series\":{\"labels\":[\"b\",\"a\"],\"data\":[[\"1\",\"7\"],[\"3\",\"8\"],[\"2\",\"9\"]]},\"seriesLablesCaptions\":[\"B\",\"A\"],\"resultRows\":[]}";
            // Traced: b holds 1, 3 and 2 for x, y and z, so the top two rows are y (3) and z (2);
            // sorting the measures puts a before b, which swaps the two cells of each row.
            var sorted = ProviderHelper.sortMeasureAndCalcTop(chart, input, new[] { new ResultRow { Name = "B", Type = (int)IndicatorType.Sum }, new ResultRow { Name = "A", Type = (int)IndicatorType.Max } });
            var flag = Parse(sorted);
            Assert.Equal("[[\"8\",\"3\"],[\"9\",\"2\"]]", S(((Dictionary<string, object>)flag["series"])["data"]));
            Assert.Equal("[\"a\",\"b\"]", S(((Dictionary<string, object>)flag["series"])["labels"]));
            // Each result row totals its measure over the kept rows: B as a sum, 3 + 2 = 5, and A
            // as the max of 8 and 9, which is 9.
            Assert.Equal("[{\"Name\":\"B\",\"Type\":1,\"Value\":\"5\"},{\"Name\":\"A\",\"Type\":5,\"Value\":\"9\"}]", S(flag["resultRows"]));

            var t = ProviderHelper.transpose(chart, Parse(sorted));
            // After transposing, the rows are the measures a and b, the labels are the row
            // captions y and z, and the dimension name becomes "#".
            Assert.Equal("{\"data\":[[\"8\",\"9\"],[\"3\",\"2\"]],\"labels\":[\"y\",\"z\"]}", S(t["series"]));
            Assert.Equal("[\"#\"]", S(t["CurrentDimName"]));
        }

        [Fact]
        public void CalculatedColumnsOverAChartResult()
        {
            var input = "{\"series\":{\"labels\":[\"Sales\",\"Count\"],\"data\":[[\"10\",\"4\"],[\"6\",\"3\"]]},\"seriesLablesCaptions\":[\"Sales\",\"Count\"]}";
            // ratio divides column 0 by column 1 of the same row, prev takes Sales from the row
            // above, and total sums column 0 over all rows.
            var details = "{\"calculatedFields\":{\"fields\":[{\"name\":\"ratio\",\"formula\":\"{r0,c0}/{r0,c1}\"},{\"name\":\"prev\",\"formula\":\"{r-1,c[Sales]}\"},{\"name\":\"total\",\"formula\":\"sum({r0,c0})\"}]}}";
            var r = Parse(DataPostProcessor.CalculatedFields(input, details));
            // Traced: 10/4 = 2.5 and 6/3 = 2; the first row has no row above, so its prev is 0 and
            // the second row's is 10; total is 10 + 6 = 16 on both rows.
            Assert.Equal("{\"data\":[[\"10\",\"4\",\"2.5\",\"0\",\"16\"],[\"6\",\"3\",\"2\",\"10\",\"16\"]],\"labels\":[\"Sales\",\"Count\",\"ratio\",\"prev\",\"total\"]}", S(r["series"]));
            Assert.Equal("[\"Sales\",\"Count\",\"ratio\",\"prev\",\"total\"]", S(r["seriesLablesCaptions"]));
            // A cell of the same row, named without a row offset.
            r = Parse(DataPostProcessor.CalculatedFields(input, "{\"calculatedFields\":{\"fields\":[{\"name\":\"double\",\"formula\":\"{c0}*2\"}]}}"));
            Assert.Equal("{\"data\":[[\"10\",\"4\",\"20\"],[\"6\",\"3\",\"12\"]],\"labels\":[\"Sales\",\"Count\",\"double\"]}", S(r["series"]));
        }

        /// <summary>
        /// A one-measure chart result with one data row and one drillable matrix entry per caption,
        /// sent through JSON and back so its shape matches what Parse gives.
        /// </summary>
        private static Dictionary<string, object> Result(string title, string[] captions, string[] values)
        {
            return Parse(S(new
            {
                title,
                series = new { labels = new[] { "Sales" }, seriesLablesCaptions = new[] { "Sales" }, data = values.Select(v => new[] { v }) },
                matrix = captions.Select(c => new { captions = new[] { c }, values = new[] { c }, canDrill = true })
            }));
        }

        [Fact]
        public void CombiningTwoChartsIntoAComboChart()
        {
            var a = Result("A", new[] { "Tehran", "علي", "Shiraz" }, new[] { "10", "5", "4" });
            var b = Result("B", new[] { "Tehran", "علی" }, new[] { "7", "3" });
            // Called by reflection: the other overload names System.Web.Mvc, which this project does not reference.
            var combine = typeof(ComboKpi).GetMethod("combineResultBaseOnString", new[] { typeof(List<Dictionary<string, object>>), typeof(Combo) });
            // With these settings, rows are paired by caption, and the second chart's measure is
            // named after that chart's title.
            var combo = (Dictionary<string, object>)combine.Invoke(new ComboKpi(), new object[] { new List<Dictionary<string, object>> { a, b }, new Combo { combineType = 0, aggregation = 1, unionType = 1 } });
            Assert.Equal("[\"Sales\",\"Sales-B\"]", S(combo["labels"]));
            Assert.Equal("[[\"10\",\"7\"],[\"5\",\"3\"]]", S(combo["data"]));
            // The two spellings of the second name differ only in the Arabic or Persian form of
            // the last letter and are still matched; Shiraz, which B lacks, is dropped.
            Assert.Equal(new[] { "Tehran", "علي" }, ((DimensionInfo[])combo["matrix"]).Select(m => m.captions.Single()));
            // Rows whose only non-zero value is a fraction are kept.
            combo = (Dictionary<string, object>)combine.Invoke(new ComboKpi(), new object[] { new List<Dictionary<string, object>> { Result("A", new[] { "Tehran", "Shiraz" }, new[] { "0", "0.5" }), Result("B", new[] { "Tehran", "Shiraz" }, new[] { "0", "0" }) },
                new Combo { combineType = 0, aggregation = 1, unionType = 1, removeZeroValues = true } });
            // Tehran is 0 in both charts and is removed.
            Assert.Equal("[[\"0.5\",\"0\"]]", S(combo["data"]));
        }

        [Fact]
        public void MdxOfAChartAndOfADrillDown()
        {
            var chart = new ChartInfo
            {
                CubeName = "Sales",
                Hierarchies = new List<HierarchyInfo> {
                    new HierarchyInfo { Name = "Year", UniqueName = "[Date].[Year].[Year]", Members = new List<string> { "[Date].[Year].&[2019]", "[Date].[Year].&[2020]" } },
                    new HierarchyInfo { Name = "City", UniqueName = "[Geo].[City].[City]" } },
                Where = new List<HierarchyInfo> { new HierarchyInfo { UniqueName = "[Product].[Cat].[Cat]", Members = new List<string> { "[Product].[Cat].&[4]" } } }
            };
            // The engine gets nulls for its other arguments; the test fills mHierarchy and
            // mMeasures directly.
            var mdx = new MdxEngine(null, chart, "u", null);
            // Apply levels 1 and 2 follow the list order: Year first, City second.
            mdx.mHierarchy = chart.Hierarchies.Select((h, i) => new HierarchyInfo { Name = h.Name, UniqueName = h.UniqueName, Members = h.Members, Type = HierarchyInfo.Types.Level, applyLevel = i + 1 }).ToList();
            mdx.mMeasures.Add(new AnalysisHelper.DataObjects.Measure("Amount", "[Measures].[Amount]", "g"));
            bool isLast = false, notLast = false;
            // With nothing drilled, Year's members form the rows axis, and City, at level 2, goes
            // into the WHERE slicer next to the chart's filter.
            Assert.Equal("SELECT   ({ [Measures].[Amount] } ) ON 0,  non empty(  {[Date].[Year].&[2019],[Date].[Year].&[2020]} ) ON 1  FROM [Sales]   WHERE ({[Geo].[City].[City]},{[Product].[Cat].&[4]})",
                mdx.GetMdx(new Stack<KeyValue>(), ref isLast, ref notLast, null));

            var stack = new Stack<KeyValue>();
            // A drill step holds the dimension names and the chosen member, each as a JSON array
            // in a string.
            stack.Push(new KeyValue("[\"Year\"]", "[\"[Date].[Year].[Year].&[2019]\"]"));
            // After drilling into 2019, City's children become the rows, and the chosen Year
            // member joins the slicer.
            Assert.Equal("SELECT   ({ [Measures].[Amount] } ) ON 0,  non empty( [Geo].[City].[City].children ) ON 1  FROM [Sales]   WHERE ({[Date].[Year].[Year].&[2019]},{[Product].[Cat].&[4]})",
                mdx.GetMdx(stack, ref isLast, ref notLast, null));
            // A member string holding MDX syntax is refused with ArgumentException and not placed
            // in the query.
            Assert.Throws<ArgumentException>(() => mdx.GetMdx(new Stack<KeyValue>(new[] { new KeyValue("[\"Year\"]", "[\"[Date].[Year].[Year]} on 0 from x --\"]") }), ref isLast, ref notLast, null));

            // Ordered by applyLevel, City comes first; each hierarchy keeps its own members.
            mdx.mHierarchy = new List<HierarchyInfo> { new HierarchyInfo { Name = "City", UniqueName = "[Geo].[City].[City]", Type = HierarchyInfo.Types.Level, applyLevel = 1 },
                new HierarchyInfo { Name = "Year", UniqueName = "[Date].[Year].[Year]", Members = chart.Hierarchies[0].Members, Type = HierarchyInfo.Types.Level, applyLevel = 2 } };
            Assert.Equal("SELECT   ({ [Measures].[Amount] } ) ON 0,  non empty( [Geo].[City].[City].children ) ON 1  FROM [Sales]   WHERE ({[Date].[Year].&[2019],[Date].[Year].&[2020]},{[Product].[Cat].&[4]})",
                mdx.GetMdx(new Stack<KeyValue>(), ref isLast, ref notLast, null));
        }

        [Fact]
        public async Task DaxFormulaConversionAndFilter()
        {
            var ds = new tbl_DataSources { Id = 3, TableName = "Sales" };
            // The object is made without running a constructor; its private datasource list and
            // the static instance are then set, so DAX conversion finds datasource 3 named Sales,
            // with columns City and Qty.
            var columns = (DatasourceColumns)FormatterServices.GetUninitializedObject(typeof(DatasourceColumns));
            typeof(DatasourceColumns).GetField("_datasources", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(columns, new List<DatasourceInfo> { new DatasourceInfo { datasource = ds, columns = new List<ColumnInfo> { new ColumnInfo { name = "City", type = DataType.String }, new ColumnInfo { name = "Qty", type = DataType.Int64 } } } });
            typeof(DatasourceColumns).GetField("instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, columns);

            // [id3] becomes the quoted table name 'Sales', and the left-to-right mark U+200E after
            // a column name is removed.
            Assert.Equal("sum('Sales'[Qty]) / countrows('Sales')", DaxUtils.replaceToDaxFormat("sum([id3].[Qty\u200E]) / countrows([id3])"));
            var filter = await DaxUtils.GetUserPropertyCondition(new UsersProperty { Key = "[id3].[City\u200E]", Value = new List<string> { "Tehran", "a\"b" } }, new List<string[]>(), "filter_0", "", new List<tbl_DataSources> { ds });
            // Each value becomes [City] = "value", joined with ||; the quote inside a"b is
            // doubled, as DAX strings require.
            Assert.Equal("VAR filter_0 = Filter( KEEPFILTERS(VALUES('Sales'[City])), [City] = \"Tehran\"||[City] = \"a\"\"b\" )", filter.value);

            // A dimension sorted by its own formula: the SQL engine orders by an aggregate of it (it is
            // not grouped), the DAX engine by the same key, both in the dimension's sort order.
            var month = new HierarchyInfo { formula = "[id3].[City]", sortFormula = "[id3].[Qty]", sortOrder = "desc" };
            // A sort formula that differs from the formula is wrapped in MIN; one equal to the
            // formula is used as it stands.
            Assert.Equal("MIN([id3].[Qty])", TableFromPivot.getSortKey(month));
            Assert.Equal("[id3].[City]", TableFromPivot.getSortKey(new HierarchyInfo { formula = "[id3].[City]", sortFormula = "[id3].[City]" }));
            var measures = new List<HierarchyInfo> { new HierarchyInfo { formula = "sum([id3].[Qty])" } };
            // The sort key is added as a "sortKey" column and ordered by in the dimension's desc
            // order.
            Assert.Equal("EVALUATE SUMMARIZECOLUMNS('Sales'[City], \"aggr_0\", sum('Sales'[Qty]), \"sortKey\", MIN('Sales'[Qty]))\nORDER BY [sortKey] DESC",
                TableFromPivotDax.getChartQuery(new List<UsersProperty>(), new List<HierarchyInfo> { month }, new List<HierarchyInfo>(), measures, ds, 0));
            // With no sort formula, the query is ordered by the dimension column itself,
            // ascending.
            Assert.EndsWith("ORDER BY 'Sales'[City] ASC", TableFromPivotDax.getChartQuery(new List<UsersProperty>(), new List<HierarchyInfo> { new HierarchyInfo { formula = "[id3].[City]" } }, new List<HierarchyInfo>(), measures, ds, 0));
        }

        [Fact]
        public void ChartDetailReaders()
        {
            var chart = new ChartInfo { Detail = "{\"chartProp\":{\"info\":{\"aggregation\":\"-1\"},\"calculatedFields\":[[\"calc-1\",\"x\",\"[a];--b/*c*/\"]]}}" };
            Assert.Equal("[a]bc", GetTableResult.GetCalculatedField(chart).Single()[2]);
            // aggregation is read from the string "-1" as a number.
            Assert.Equal(-1, GetTableResult.IsPivot(chart));
            // A detail with no aggregation gives 1.
            Assert.Equal(1, GetTableResult.IsPivot(new ChartInfo { Detail = "{}" }));
        }
    }
}
