/*
 * Turns formulas that refer to data source columns as [idN].[column] into DAX, runs DAX queries
 * against the OLAP server, and builds per-user filter variables. runDax executes a query and
 * returns every row as strings. GetUserPropertyCondition turns one user property into a "VAR name
 * = FILTER(...)" line, choosing the comparison form from its ValuesType. Several of its branches
 * rewrite the property and call themselves again. Column types and table names come from the
 * shared TableForm.DatasourceColumns.Instance cache, which must already hold the referenced data
 * source except where replaceToDaxFormat reloads it.
 */
using BLL.Log;
using BLL.Process.DataProvider.TableForm;
using BLL.Process.OLAP;
using BLL.Security;
using static BLL.Process.CommonUtils;
using EDMs;
using Microsoft.AnalysisServices.AdomdClient;
using Microsoft.AnalysisServices.Tabular;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BLL.Process.DataProvider
{
    public class DaxUtils
    {
        /// <summary>
        /// Returns one list per result row, each holding the row's cells converted to strings in
        /// column order. With keepFirstColumn false, column 0 is skipped in every row.
        /// </summary>
        public static List<List<string>> runDax(string queryString, bool keepFirstColumn = true, LogManager.RouteInfo routeInfo = null, string logInfo = null)
        {
            var result = new List<List<string>>();
            // Removes byte-order-mark and left-to-right-mark characters, which can reach the text
            // through copy and paste and would otherwise end up in the DAX sent to the server.
            queryString = Regex.Replace(queryString, @"[\uFEFF\u200E]", string.Empty);
            var db = OlapHelper.getDatabaseName();
            // The catalog comes from OlapHelper and the rest of the connection settings from the
            // application settings, so both must be configured before any query runs.
            var cs = "Provider=MSOLAP;Catalog=" + db + ";" + CommonUtils.AppSettings.getOlapConnection();
            // Timing checkpoints 1 to 5 mark connect, command creation, execution and reading;
            // they only appear in the failure log entry.
            Timer t = new Timer();
            using (AdomdConnection con = new AdomdConnection())
            {
                t.step("1");
                con.ConnectionString = cs;
                con.Open();
                t.step("2");
                AdomdCommand com = new AdomdCommand(queryString);
                com.Connection = con;
                t.step("3");
                // A three-minute limit on query execution.
                com.CommandTimeout = 180;
                try
                {
                    using (AdomdDataReader dr = com.ExecuteReader())
                    {
                        t.step("4");
                        while (dr.Read())
                        {
                            List<string> row = new List<string>();
                            // Starting at 1 drops the first column, so a three-column result
                            // yields two-element rows.
                            for (var i = keepFirstColumn ? 0 : 1; i < dr.FieldCount; i++)
                            {
                                // Null cells become null list entries rather than empty strings.
                                row.Add(dr[i]?.ToString());
                            }
                            result.Add(row);
                        }
                        t.step("5");
                    }
                }
                catch (Exception ex)
                {
                    // Only failures during execution and reading are logged here, with the query
                    // text and timing; errors from Open propagate without this entry.
                    LogManager.Instance.Log(routeInfo, "OlapHelper", "runDax", "Failed", "", new { logInfo, timing = t.ToString(), queryString, ex.Message });
                    // Only the message survives, passed through replaceErrorDatasource; the
                    // original exception type and stack are not kept.
                    throw new Exception(OlapHelper.replaceErrorDatasource(ex.Message));
                }
            }
            return result;
        }

        /// <summary>
        /// Finds the cached column description for the last [idN].[column] reference in mFormula.
        /// Example: "SUM([id12].[Amount])" gives id 12 and column "Amount". Text with no reference
        /// stays unchanged, so int.Parse throws, and First throws if the data source or column is
        /// not cached.
        /// </summary>
        public static TableForm.ColumnInfo getColumnInfo(string mFormula)
        {
            // The greedy leading .* makes the match land on the last reference on the line, and
            // without Singleline it cannot span line breaks.
            var dsFormula = Regex.Replace(mFormula, @".*(\[id\d+\]\.\[.*?\]).*", "$1");
            var inx = Regex.Replace(dsFormula, @".*\[id(\d+)\]\.\[.*?\].*", "$1");
            var column = Regex.Replace(dsFormula, @".*\[id\d+\]\.\[(.*?)\].*", "$1");
            column = column.Replace("\u200E", "");
            var id = int.Parse(inx);
            return TableForm.DatasourceColumns.Instance.datasources.First(cm => cm.datasource.Id == id).columns.First(m => m.name == column);
        }

        private static string escapeDaxString(string value)
        {
            // DAX escapes a double quote inside a string literal by doubling it; null stays null.
            return value?.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Numbers are written in invariant form, "true" or "false" in any case becomes TRUE() or
        /// FALSE(), and anything else becomes a quoted string. Example: "1e3" becomes 1000 and
        /// "abc" becomes "abc" in quotes; null becomes an empty quoted string.
        /// </summary>
        private static string formatDaxLiteral(string value)
        {
            decimal number;
            if (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return number.ToString(CultureInfo.InvariantCulture);
            }
            bool flag;
            if (bool.TryParse(value?.Trim(), out flag))
            {
                return flag ? "TRUE()" : "FALSE()";
            }
            return "\"" + escapeDaxString(value) + "\"";
        }

        /// <summary>
        /// Returns a KeyValue whose key is filterName and whose value is the VAR definition; null
        /// means no filter applies. The column and data source id are taken from the last
        /// [idN].[column] in prop.Key, and datasources must contain that id.
        /// </summary>
        public static async Task<KeyValue> GetUserPropertyCondition(UsersProperty prop, List<string[]> expParam, string filterName, string prefix = "", List<tbl_DataSources> datasources = null)
        {
            var dsFormula = Regex.Replace(prop.Key, @".*(\[id\d+\]\.\[.*?\]).*", "$1");
            var inx = Regex.Replace(dsFormula, @".*\[id(\d+)\]\.\[.*?\].*", "$1");
            var column = Regex.Replace(dsFormula, @".*\[id\d+\]\.\[(.*?)\].*", "$1");
            column = column.Replace("\u200E", "");
            var id = int.Parse(inx);
            var ds = datasources.First(cm => cm.Id == id);
            var OrClause = new List<string>();
            // The default join is OR, so any listed value passes the filter.
            string Op = "||";
            if (prop == null)
            {
                throw new Exception("متغیر " + prop.Key + " برای کاربری شما تعریف نشده است. برای اطلاعات بیشتر با راهبر سیستم تماس بگیرید.");
            }
            // Type 0 is a value list. Each value becomes an equality test on the column, and the
            // tests are joined with Op.
            if (prop.ValuesType == 0 && prop.Value != null)
            {
                var words = prop.Value;
                // An "exclude=1" entry in the list inverts the filter into a list of inequalities
                // joined with AND.
                var exclude = prop.Value.Contains(@"exclude=1");
                if (exclude)
                {
                    prop.Value.Remove(@"exclude=1");
                    Op = "&&";
                }
                var eqOp = exclude ? "<>" : "=";
                var isOp = exclude ? "!" : "";

                var datasource = TableForm.DatasourceColumns.Instance.datasources.First(m => m.datasource.Id == id);
                var column_ = datasource.columns.FirstOrDefault(m => m.name == column);
                // A column missing from the cache means the cached schema is older than the data
                // source, so the error names the data source and asks for a refresh.
                if (column_ == null)
                {
                    using (var con = new DashboardAppDataEntities())
                    {
                        var udatasource = con.tbl_DataSources.FirstOrDefault(m => m.Id == id);
                        throw new Exception($"منبع داده {udatasource.Name} را رفرش کنید (id={id})");
                    }
                }
                words = words.Select(m =>
                {
                    var row = m;
                    if (string.IsNullOrEmpty(row))
                    {
                        // An empty value matches blanks; for string columns it also matches empty
                        // text. Example, not excluded: "( [col] = "" ||  isblank([col]))".
                        // Excluded: "<>" and "!isblank".
                        var isBlank = column_.type == DataType.String ? $"[{column}] {eqOp} \"\" {Op} " : "";
                        return $"({isBlank} {isOp}isblank([{column}]))";
                    }
                    // String values are quoted, DateTime values are wrapped in datevalue, and
                    // other types go through formatDaxLiteral.
                    return $"[{column}] {eqOp} {(column_.type == DataType.String ? $"\"{escapeDaxString(row)}\"" : column_.type == DataType.DateTime ? $"datevalue(\"{escapeDaxString(row)}\")" : formatDaxLiteral(row))}";
                }).ToList();
                var filterString = string.Join(Op, words);
                // VALUES wrapped in KEEPFILTERS keeps any existing filters on the column, and the
                // variable holds only the column values that pass filterString.
                var queryLine = $@"VAR {filterName} = Filter( KEEPFILTERS(VALUES('{OlapHelper.getOlapTableName(ds)}'[{column}])), {filterString} )";
                return new KeyValue { key = filterName, value = queryLine };
            }
            else if (prop.ValuesType == 3 && prop.Value != null)
            {
                // Type 3 gets its values from a global-variable function. Two parameters become a
                // range (type 2) and one becomes an equality (type 4), each using the second
                // element of the parameter arrays.
                var gln = await GlobalVariable.GetValueFromFunction(prop, prop.Key, expParam.Count.ToString() ?? "");
                if (gln.Parameters.Count == 2)
                {
                    return await GetUserPropertyCondition(new UsersProperty
                    {
                        Caption = prop.Caption,
                        Key = prop.Key,
                        ValuesType = 2,
                        Value = gln.Parameters.Select(m => m[1]).ToList()
                    }, expParam, filterName, prefix, datasources);
                }
                else if (gln.Parameters.Count == 1)
                {
                    return await GetUserPropertyCondition(new UsersProperty
                    {
                        Caption = prop.Caption,
                        Key = prop.Key,
                        ValuesType = 4,
                        Value = new List<string>
                        {
                            gln.Parameters[0][1],
                            "eq"
                        }
                    }, expParam, filterName, prefix, datasources);
                }
                else
                {
                    // With any other parameter count, no VAR is produced; the parameters are added
                    // to the caller's expParam list and null is returned.
                    OrClause.Add(gln.ConditionString);
                    if (gln.Parameters != null)
                    {
                        expParam.AddRange(gln.Parameters);
                    }
                    return null;
                }
            }
            else if (prop.ValuesType == 6 && prop.Value != null)
            {
                // The anonymous object only gives the JSON shape: type, a list of condition and
                // parameter pairs, conditionType and dynamicState. Its sample values are not used
                // as defaults by the filter.
                var searchCondition = JsonConvert.DeserializeAnonymousType(prop.Value[0], new
                {
                    type = "condition",
                    conditions = new[] {
                        new {
                            condition="gre",
                            parameter="1"
                        },
                        new {
                            condition="les",
                            parameter="5"
                        }
                    },
                    conditionType = "and",
                    dynamicState = "aboveAvg"
                });

                var operand = new Dictionary<string, string>
                {
                    { "or", " || " },
                    { "and", " && " }
                };
                if (searchCondition.type.Equals("condition"))
                {
                    // Conditions marked "none" or with an empty parameter are ignored; if none
                    // remain, no filter is produced.
                    var searchItems = searchCondition.conditions.Where(m => !m.condition.Equals("none") && !string.IsNullOrEmpty(m.parameter)).ToList();
                    if (searchItems.Count == 0)
                    {
                        return null;
                    }

                    var datasource = TableForm.DatasourceColumns.Instance.datasources.First(m => m.datasource.Id == id);
                    var column_ = datasource.columns.First(m => m.name == column);
                    var words = searchItems.Select(m =>
                    {
                        var row = m.parameter;
                        // The operator comes from GetTableResult.equalityOperandDax, keyed by the
                        // condition code, so an unknown code throws KeyNotFoundException.
                        return $"[{column}] {GetTableResult.equalityOperandDax[m.condition]} {(column_.type == DataType.String ? $"\"{escapeDaxString(row)}\"" : formatDaxLiteral(row))}";
                    }).ToList();
                    // conditionType must be "or" or "and"; any other value throws from the
                    // dictionary lookup.
                    var filterString = string.Join(operand[searchCondition.conditionType], words);
                    var queryLine = $@"VAR {filterName} = Filter( KEEPFILTERS(VALUES('{OlapHelper.getOlapTableName(ds)}'[{column}])), {filterString} )";
                    return new KeyValue { key = filterName, value = queryLine };
                }
                return null;
            }
            else if (prop.ValuesType == 2 && prop.Value != null)
            {
                // Type 2 is an inclusive range from the first value to the second. Example:
                // ["10","20"] gives "[col] >= 10 && [col] <= 20".
                if (prop.Value.Count < 2)
                {
                    throw new Exception("حداقل دو مقدار باید انتخاب شده باشد");
                }
                var datasource = TableForm.DatasourceColumns.Instance.datasources.First(m => m.datasource.Id == id);
                var column_ = datasource.columns.First(m => m.name == column);
                var words = (List<string>)prop.Value;
                var filterString = $"[{column}] >= {(column_.type == DataType.String ? "\"" + escapeDaxString(words[0]) + "\"" : formatDaxLiteral(words[0]))} && [{column}] <= {(column_.type == DataType.String ? "\"" + escapeDaxString(words[1]) + "\"" : formatDaxLiteral(words[1]))}";
                var queryLine = new KeyValue();
                queryLine.key = filterName;
                queryLine.value = $@"VAR {filterName} = filter(KEEPFILTERS(VALUES('{OlapHelper.getOlapTableName(ds)}'[{column}])), {filterString})";
                return queryLine;
            }
            else if (prop.ValuesType == 4 && prop.Value != null)
            {
                if (prop.Value.Count < 2)
                {
                    throw new Exception("حداقل دو مقدار باید انتخاب شده باشد");
                }
                var words = (List<string>)prop.Value;
                // Type 4 compares against the first value using the operator code in the second;
                // an unrecognized code falls back to equality.
                var op = words[1].Equals("gr") ? ">" :
                    words[1].Equals("eqgr") ? ">=" :
                    words[1].Equals("ls") ? "<" :
                    words[1].Equals("eqls") ? "<=" :
                    words[1].Equals("eq") ? "=" :
                    words[1].Equals("nteq") ? "<>" : "=";

                var datasource = TableForm.DatasourceColumns.Instance.datasources.First(m => m.datasource.Id == id);
                var column_ = datasource.columns.First(m => m.name == column);
                var filterString = $"[{column}] {op} {(column_.type == DataType.String ? "\"" + escapeDaxString(words[0]) + "\"" : formatDaxLiteral(words[0]))}";
                var queryLine = new KeyValue();
                queryLine.key = filterName;
                queryLine.value = $@"VAR {filterName} = filter(KEEPFILTERS(VALUES('{OlapHelper.getOlapTableName(ds)}'[{column}])), {filterString})";
                return queryLine;
            }
            else if (prop.ValuesType == 1 && prop.Value != null) // مقدار ماکزیمم، مینیمم، میانگین
            {
                if (prop.Value.Count < 2)
                {
                    throw new Exception("حداقل دو مقدار باید انتخاب شده باشد");
                }
                // Type 1 reads a mode from the second value: "max" becomes a lower bound (eqgr),
                // "min" an upper bound (eqls), and anything else a range of the first two values.
                var t = prop.Value[1];
                int mode = "max".Equals(t) ? 0 : ("min".Equals(t) ? 1 : 2);
                // An "[index-N]" or "[calc-N]" prefix is stripped before the values are reused.
                // Example: ["[calc-3]500","max"] becomes type 4 ["500","eqgr"], giving "[col] >=
                // 500".
                var words = prop.Value.Select(m => Regex.Replace(m, @"^\[(index|calc)-\d+\]", "")).ToList();
                if (mode == 2)
                {
                    return await GetUserPropertyCondition(new UsersProperty
                    {
                        Caption = prop.Caption,
                        Key = prop.Key,
                        ValuesType = 2,
                        Value = new List<string> {
                            words[0],
                            words[1],
                        }
                    }, expParam, filterName, prefix, datasources);
                }
                else
                {
                    return await GetUserPropertyCondition(new UsersProperty
                    {
                        Caption = prop.Caption,
                        Key = prop.Key,
                        ValuesType = 4,
                        Value = new List<string> {
                            words[0],
                            mode==1? "eqls" : "eqgr",
                        }
                    }, expParam, filterName, prefix, datasources);
                }
            }
            else if (prop.ValuesType == 5 && prop.Value != null)
            {
                // Type 5 is a text search. Value[0] is the search text and Value[1] the operator
                // setting; each entry after the third produces one search variable.
                if (prop.Value.Count < 3)
                {
                    throw new Exception("در کنترل کاربری جستجو حداقل سه مقدار باید انتخاب شده باشد");
                }
                var query = prop.Value[0];
                // The split only checks that the text contains a non-space character; the whole
                // text, not each word, is searched.
                var queryList = query.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                if (queryList == null || queryList.Length == 0)
                {
                    return null;
                }

                var op = prop.Value[1];
                var useNormal = true;
                // A Value[1] other than "or" or "and" is read as JSON holding op and useNormal;
                // useNormal then controls character normalization.
                if (!op.Equals("or", StringComparison.InvariantCultureIgnoreCase) && !op.Equals("and", StringComparison.InvariantCultureIgnoreCase))
                {
                    var c = JsonConvert.DeserializeAnonymousType(op, new
                    {
                        op = "",
                        useLike = true,
                        useNormal = false
                    });
                    op = c.op;
                    useNormal = c.useNormal;
                }

                // Normalization maps several Arabic letter variants to one common form in the
                // search text; the same SUBSTITUTE chain below applies it to the column, so both
                // sides compare alike.
                query = !useNormal ? query : query
                        .Replace('ي', 'ی')
                        .Replace('إ', 'ا')
                        .Replace('ؤ', 'و')
                        .Replace('أ', 'ا')
                        .Replace('ك', 'ک');


                // Variables are named filterName_0, filterName_1 and so on. SEARCH is
                // case-insensitive and returns 0 when the text is not found, so "> 0" means it was
                // found.
                var orClauseInfo = prop.Value.Skip(3).Select((m, i) => new
                {
                    name = useNormal ? $@"VAR {filterName + "_" + i.ToString()} = filter(KEEPFILTERS(VALUES('{ds.TableName}'[{column}])), SEARCH(""{escapeDaxString(query)}"", SUBSTITUTE(SUBSTITUTE(SUBSTITUTE(SUBSTITUTE(SUBSTITUTE('{ds.TableName}'[{column}], ""ي"",""ی""), ""إ"",""ا""), ""ؤ"",""و""), ""أ"",""ا""), ""ك"",""ک""), 1, 0) > 0)"
                    : $@"VAR {filterName + "_" + i.ToString()} = filter(KEEPFILTERS(VALUES('{OlapHelper.getOlapTableName(ds)}'[{column}])), SEARCH(""{escapeDaxString(query)}"", '{OlapHelper.getOlapTableName(ds)}'[{column}], 1, 0) > 0)",
                    q = filterName + "_" + i.ToString(),
                }).ToList();

                var andClause = string.Join(", ", orClauseInfo.Select(m => m.name).ToList());
                var orClause = string.Join("\n", orClauseInfo.Select(m => m.q).ToList());

                // Unlike the other branches, key holds the comma-joined VAR definitions and value
                // holds the newline-joined variable names.
                return new KeyValue { key = andClause, value = orClause };
            }
            return null;
        }

        /// <summary>
        /// Builds one filter per property that has at least one value, named filter_0, filter_1 and
        /// so on by position after empty properties are removed. A null input gives null, and
        /// properties that yield no filter are left out.
        /// </summary>
        public static List<KeyValue> GetFilters(List<UsersProperty> finalWhereList, List<tbl_DataSources> datasources)
        {
            if (finalWhereList == null)
            {
                return null;
            }
            // Each asynchronous call is waited on in turn through Result, so the filters are built
            // in list order.
            return finalWhereList.Where(m => m.Value.Count > 0).Select(async (m, i) =>
            {
                return await GetUserPropertyCondition(m, new List<string[]>(), "filter_" + i.ToString(), "", datasources);
            }).Select(m => m.Result).Where(m => m != null).ToList();
        }

        /// <summary>
        /// Splits the first [idN].[column] reference into key = N as text and value = the column
        /// name, after removing left-to-right marks. With no reference, both parts return the whole
        /// formula unchanged.
        /// </summary>
        public static KeyValue getColumnName(string formula)
        {
            formula = formula.Replace("\u200E", "");
            // The lazy .*? and Singleline take the first reference, even across line breaks,
            // unlike the greedy patterns above.
            var inx = Regex.Replace(formula, ".*?\\[id(\\d+)\\]\\.\\[.*?\\].*", "$1", RegexOptions.Singleline);
            var column = Regex.Replace(formula, @".*?\[id\d+\]\.\[(.*?)\].*", "$1", RegexOptions.Singleline);
            return new KeyValue { key = inx, value = column };
        }

        /// <summary>
        /// Rewrites every column reference to 'table'[column], then every bare data source
        /// reference to 'table', then removes BOM and left-to-right marks. Column references must
        /// be handled first, or the bare pass would turn [id5].[Sales] into 'T'.[Sales]. Example:
        /// "[id5].[Sales] + COUNTROWS([id5])" becomes "'T'[Sales] + COUNTROWS('T')" if data source
        /// 5 maps to table T.
        /// </summary>
        public static string replaceToDaxFormat(string xformula, tbl_DataSources sourceDs = null)
        {
            return Regex.Replace(
                Regex.Replace(
                    Regex.Replace(xformula,
            @"\[id(\d+)[^\]]*?\]\.\[([^\]]*?)\]",
            (x) =>
            {
                try
                {
                    // The [^\]]*? after the digits accepts text following the id inside the
                    // brackets, such as [id5_x]; only the digits select the data source.
                    var ds = TableForm.DatasourceColumns.Instance.datasources.FirstOrDefault(d => (d.datasource.Id.ToString() ?? "") == x.Groups[1].Value);
                    if (ds == null)
                    {
                        // A data source missing from the cache is reloaded once by id before the
                        // reference is treated as pointing to a deleted source.
                        TableForm.DatasourceColumns.Instance.Reset(long.Parse(x.Groups[1].Value));
                        ds = TableForm.DatasourceColumns.Instance.datasources.FirstOrDefault(d => (d.datasource.Id.ToString() ?? "") == x.Groups[1].Value);
                        if (ds == null)
                        {
                            throw new Exception("منبع داده استفاده شده در فرمول پاک شده است. منبع داده=" + sourceDs?.Name + " فرمول=" + xformula);
                        }
                    }
                    var column = x.Groups[2].Value;
                    var tableName = OlapHelper.getOlapTableName(ds.datasource);
                    return $"'{tableName}'[{column}]";
                }
                catch (Exception e)
                {
                    Debugger.LogString(new object[]
                    {
                            $"### [replaceToDaxFormat] Error {e.Message} formla={xformula} x.Groups[1].count={x?.Groups.Count}"
                    });
                    throw e;
                }
            }),
                    @"\[id(\d+)[^\]]*?\]",
                    (x) =>
                    {
                        // The bare-reference pass does not reload the cache, so an id not already
                        // cached throws from First.
                        var n = OlapHelper.getOlapTableName(TableForm.DatasourceColumns.Instance.datasources.First(d => (d.datasource.Id.ToString() ?? "") == x.Groups[1].Value).datasource);
                        return $@"'{n}'";
                    })
                    , @"[\uFEFF" + @"\u200E]",
                    string.Empty);
        }
    }
}
