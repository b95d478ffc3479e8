/*
 * Builds the SQL text for a grouped, aggregated table or chart query. CreateQuery clusters the
 * aggregate formulas by the set of datasources they and the grouping formulas touch. It builds one
 * QueryGenerator sub-query per cluster, using GetFrom to produce that sub-query's join chain. It
 * then joins the sub-queries on their group columns and picks each aggregate back out of the
 * closest cluster. Filter conditions and numeric filters become parameters appended to the shared
 * expParam list. Callers must therefore run the generated SQL with that list as it stands after
 * the call.
 */
using BLL.Forms;
using BLL.Process.DataSource;
using BLL.Security;
using EDMs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using static BLL.Process.GetTableResult;
using static BLL.Security.UsersProperty;

namespace BLL.Process.DataProvider.TableForm
{
    /// <summary>
    /// Each instance holds one parenthesized sub-query in SqlQuery, exposing columns sortKey,
    /// group_0..n and aggr_0..n, plus the temp-table statements it needs in TempTables.
    /// </summary>
    public class QueryGenerator
    {
        /// <summary>
        /// relateId is the ordered list of datasource ids to join, with the first treated as the
        /// main table. notSelfWhere holds conditions that need datasources outside that list. index
        /// numbers this sub-query within its parent query.
        /// </summary>
        public QueryGenerator(List<HierarchyInfo> group, List<HierarchyInfo> sum, OverAll overAll,
                               List<UsersProperty> selfWhere, List<List<WhereList>> notSelfWhere,
                               tbl_DataSources Datasource, List<int> relateId, DashboardAppDataEntities db, List<string[]> expParam, string sortKey, int index, int overallTop = 0, ChartInfo chartInfo = null)
        {
            // With no datasource list nothing is built, so SqlQuery and TempTables stay null.
            if (relateId == null)
                return;
            var datasources = notSelfWhere.SelectMany(m => m).ToList();
            var innerDatasources = notSelfWhere.SelectMany(m => m).Select(m => m.innerDatasources).SelectMany(m => m).Distinct().ToList();
            var innerJoinList = new List<string[]>();
            if(datasources != null && datasources.Count > 0)
            {
                // All inner datasources of every outside condition are put on the first entry, so
                // a single filter join is generated for the whole list. With index 2 its alias is
                // "filter_02".
                datasources.First().innerDatasources = innerDatasources;
                // The returned array is read by position below: [0] join text, [1] temp-table
                // statements, [2] where text passed to GetFrom, [3] condition appended to the
                // WHERE clause.
                innerJoinList = new List<string[]> { GetFilterInnerJoin(datasources, relateId, db, "filter_" + "0" + index, expParam, chartInfo) }.Where(m => m != null).ToList();
            }
            var innerJoin = innerJoinList.Select(m => m[0]).ToList();
            var where = innerJoinList.Select(m => m[2]).ToList();
            TempTables = innerJoinList.Select(m => m[1]).ToList();

            var tempTablesFrom = GetFrom(relateId, db, overAll, group, sum.Select(m => m.formula).ToList(), sortKey ,where, ref selfWhere, expParam, chartInfo);

            var isNullBuilder = new IsNullBuilder(relateId, db, chartInfo);

            var interDS = group.Select(m => 
            {
                var trimedFormula = TableFromPivot.GetDatasourceAndFieldsInFormulaInt(m.formula);
                if (trimedFormula != null)
                    return trimedFormula.Select(n => n.Item1).ToList();
                return null;
            }).Where(m => m != null).SelectMany(i => i).Distinct().ToList();

            // A group with an empty formula groups on the literal ' ' so column positions still
            // line up with group_i. The overAll part is appended as-is.
            var groupBy = string.Join(", ", group.Select(m => string.IsNullOrEmpty(m.formula) ? "' '" : m.formula).ToList()) 
                + overAll.GroupBy();

            // Column order is sortKey first if given, then group_0..n, then aggr_0..n. For
            // example, two groups and one sum give "g0 AS group_0, g1 AS group_1, s0 AS aggr_0".
            var select = (string.IsNullOrEmpty(sortKey) ? "" : isNullBuilder.getIsNull(sortKey) + " as sortKey, ") 
                + string.Join(", ", group.Select((m, i) => string.Format("{0} AS group_{1}", (string.IsNullOrEmpty(m.formula) ? "' '" : m.formula), i)).ToList()) 
                + (group.Count > 0 ? ", " : "")
                + string.Join(" ,", sum.Select((m, i) => string.Format("{0} AS aggr_{1}", m.formula, i)).ToList());

            // Each condition is rendered as its parts joined by the condition's own operator.
            // Blank results are dropped, and the rest are combined as "(a) AND (b)".
            var selfWhereExpression = string.Join(@") AND (", selfWhere.Select(async m =>
            {
                var cond = await GetUserPropertyCondition(m, expParam, m.Key, "", chartInfo);
                return string.Join(" " + cond.op + " ", cond.list);
            }).Select(m => m.Result).Where(m => !string.IsNullOrEmpty(m?.Trim())).ToList());
            selfWhereExpression = string.IsNullOrEmpty(selfWhereExpression) ? "" : "(" + selfWhereExpression + ")";

            // Sums carrying a numeric filter become HAVING terms. Filters that getNumericFilter
            // cannot parse come back null and are skipped.
            var havingItems = sum.Where(m => !string.IsNullOrEmpty(m.NumericFilter)).Select(m => GetTableResult.getNumericFilter(m.NumericFilter, m.formula, false)).Where(m => m != null).Select(r => 
            {
                // Parameter names are numbered from the current size of expParam, matching the
                // order of the Add calls below. With 3 existing entries and two operands, the text
                // uses @MemberParam3 and @MemberParam4, which are then added at positions 3 and 4
                // as float values.
                var result = string.Join(r.Operand, r.conditionOperand.Select((m, i) => r.Formula + m.operand + "@MemberParam" + (expParam.Count + i)).ToList());

                for (int t = 0; t < r.conditionOperand.Count; t++)
                    expParam.Add(new string[] { "@MemberParam" + expParam.Count, r.conditionOperand[t].parameter, "float" });

                return result;
            }).ToList();
            if (innerJoinList.Count > 0)
            {
                // The filter-join conditions are ANDed after the user conditions, with no leading
                // "and" when there were none.
                var innerWhere = string.Join(" and ", innerJoinList.Select(m => m[3]).ToList());
                selfWhereExpression = selfWhereExpression + (string.IsNullOrEmpty(selfWhereExpression.Trim()) ? "" : " and " )+ innerWhere;
            }
            // Placeholders: {7} DISTINCT, {5} TOP, {0} column list, {1} FROM text, {2} WHERE, {3}
            // GROUP BY, {6} HAVING. DISTINCT is used only when there is no real grouping, so rows
            // still collapse to unique combinations.
            SqlQuery = string.Format("(" +
                " SELECT {7} {5} {0} " +
                " FROM {1} {4} {2} {3} {6})", select, tempTablesFrom, string.IsNullOrEmpty(selfWhereExpression) ? "" : (" WHERE " + selfWhereExpression),
                string.IsNullOrEmpty(groupBy) || groupBy == "' '" ? "" : " Group By " + groupBy, "", overallTop > 0 ? ("TOP " + overallTop) : "", havingItems == null || havingItems.Count == 0 ? "" : "having " + string.Join(" and ", havingItems),
                string.IsNullOrEmpty(groupBy) || groupBy == "' '" ? "DISTINCT" : "");
        }
        /// <summary>
        /// Returns the FROM clause for the datasources in relateId. It joins them along the
        /// relation rules found by GetPath, aliasing each table as [idN] so formulas can refer to
        /// [idN].[column].
        /// </summary>
        public static string GetFrom(List<int> relateId, DashboardAppDataEntities db, OverAll overAll, List<HierarchyInfo> group, List<string> sum, string sortKey, List<string> notSelfWhere, ref List<UsersProperty> selfWhere, List<string[]> expParam, ChartInfo chartInfo = null)
        {
            var mainTable = relateId.First();
            if (sum != null)
                sum.Select(m => TableFromPivot.GetDatasourceAndFieldsInFormulaInt(m)).ToList();
            var sortKeyDatasources = TableFromPivot.GetDatasourceAndFieldsInFormulaInt(sortKey);
            if (group != null)
                group.Select(m => TableFromPivot.GetDatasourceAndFieldsInFormulaInt(m.formula)).ToList();
            var datasourceAndSelfWhere = DatasourceColumnsInterRelation.GetInstance(null);

            var formSources = Tables.getFormRelatedDatasource(mainTable);

            var rules = datasourceAndSelfWhere.GetPath(relateId, formSources, db, chartInfo);

            var tmpSelfWhere = selfWhere.ToList();

            // Each rule is ranked 1 when its conditions mention only its own two tables and 2 when
            // they also mention others. The stable sort puts self-contained joins first, so tables
            // referenced by later conditions are already joined.
            var ruleProcess = rules.Select(m =>
            {
                var cond = new List<int>();
                cond.AddRange(m.Conditions.Select(c =>
                {
                    var left = TableFromPivot.GetDatasourceInFormulaInt(c.LeftFormula).Item2;
                    var right = TableFromPivot.GetDatasourceInFormulaInt(c.RightFormula).Item2;
                    left.AddRange(right);
                    return left;
                }).SelectMany(x => x).Distinct().ToList());
                var index = cond.Except(new List<int> { m.Left.Value, m.Right.Value }).Any() ? 2 : 1;
                return new { m = m, del = cond, order = index };
            }).OrderBy(m => m.order).Select(m => m.m).ToList();

            var added = new List<int>();

            var tableJoin = ruleProcess.Select((m, mIndex) =>
            {
                // Resolves the rule's left or right datasource id to its schema-qualified table
                // name.
                Func<RuleItem<int?>, bool, string, TableSelectInfo> getTable = (rule, isRight, joinType) =>
                {
                    var @select = Helper.schema + ".[" + db.tbl_DataSources.Find((long?)(isRight ? rule.Right : rule.Left)).TableName + "]";
                    var hasWhere = false;

                    return new TableSelectInfo { @select = @select, hasWhere = hasWhere };
                };

                var right = true;
                var joinTypeTmp = m.JoinType;

                // The first rule introduces both tables. The added list then tracks which ids are
                // already in the chain.
                if (mIndex == 0)
                {
                    added.Add(m.Left ?? 0);
                    added.Add(m.Right ?? 0);
                }
                else
                {
                    // If the rule's right table is already joined, its left table is the one
                    // attached instead. LEFT and RIGHT are swapped so the side whose rows must be
                    // kept stays the same. For example, rule 3 LEFT JOIN 2 with table 2 present
                    // becomes "RIGHT JOIN ...[T3] as [id3]".
                    if (added.Contains(m.Right ?? 0))
                    {
                        right = false;

                        added.Add(m.Left ?? 0);

                        joinTypeTmp = joinTypeTmp == "RIGHT JOIN" ? "LEFT JOIN" : (joinTypeTmp == "LEFT JOIN" ? "RIGHT JOIN" : joinTypeTmp);
                    }
                    else
                    {
                        added.Add(m.Right ?? 0);
                    }
                }

                var table = getTable(m, right, joinTypeTmp);

                // Only the first entry carries the leading "Table as [idL]". Later entries are
                // bare join clauses, so joining them with spaces yields one continuous FROM chain.
                return string.Format("{0} {4} {1} as [id{2}] On {3}",
                    mIndex != 0 ? "" : string.Format("{0} as [id{1}]", getTable(m, false, m.JoinType).select, m.Left),
                    table.select,
                    right ? m.Right : m.Left,
                    string.Join(" AND ", m.Conditions.Select(n => string.Format("{0} {1} {2}", n.LeftFormula, n.operand, n.RightFormula))),
                    table.hasWhere ? "INNER JOIN" : joinTypeTmp);
            }).ToList();

            var from = "";

            // A single datasource needs no rules and is used directly as the main table alias.
            if (relateId.Count == 1)
                from = Helper.schema + ".[" + db.tbl_DataSources.Find((long)mainTable).TableName + "] AS [id" + mainTable + "]";
            else
                from = string.Join(" ", tableJoin);

            // The overall-totals part, if any, is appended after the joins.
            if (overAll != null)
                from += overAll.Table();

            return from;
        }

        public string SqlQuery { get; set; }

        /// <summary>
        /// Builds the complete statement: temp tables, an optional WITH block, and a SELECT over
        /// sub-queries sub_0..n. whereMethod 1 puts all conditions inside each sub-query instead of
        /// routing some through filter joins.
        /// </summary>
        public static string CreateQuery(List<HierarchyInfo> groupBy, List<HierarchyInfo> aggrFormula, OverAll overAll, List<UsersProperty> FinalWhereList,
                                        tbl_DataSources Datasource, DashboardAppDataEntities db,
                                        List<string[]> expParam, string sortKey = null,
                                        bool isOverall = false, string sortOrder = "ASC", int overallTop = 0, System.Text.StringBuilder tempQueryRef = null, int rowCount = 0, int whereMethod = 0, ChartInfo chartInfo = null)
        {
            if (groupBy == null)
                groupBy = new List<HierarchyInfo>();

            if (overAll == null)
                overAll = new OverAll();

            // Collects datasources referenced by the group formulas. These are added to every
            // cluster, so each sub-query can produce the group columns.
            var groupByDatasources = new List<int>();
            groupBy.ForEach(m =>
            {
                groupByDatasources.AddRange(TableFromPivot.GetDatasourceInFormulaInt(m.formula).Item2);
            });

            // اگر فقط از ویژگی پایه جدولی استفاده شده است، از داده‌ی گروهی آن ویژگی برای تهیه جدول استفاده می‌شود
            if (groupBy == null || groupBy.Count == 0)
            {
                if (!isOverall)
                    groupByDatasources.Add((int)Datasource.Id);
            }

            // The main datasource is moved to the front because GetFrom treats the first id as the
            // main table.
            if (groupByDatasources.Contains((int)Datasource.Id))
            {
                groupByDatasources.Remove((int)Datasource.Id);
                groupByDatasources.Insert(0, (int)Datasource.Id);
            }

            // اگر روی جدول مرتب سازی انجام شده بود
            if (sortKey != null)
                groupByDatasources.AddRange(TableFromPivot.GetDatasourceInFormulaInt(sortKey).Item2);

            groupByDatasources = groupByDatasources.Distinct().ToList();
            // Aggregates are grouped by the sorted, distinct ids they need, for example key "3,
            // 7". Each distinct key becomes one sub-query.
            var clusters = aggrFormula.Select(m =>
            {
                var formula = m.formula;
                // Formulas that refer to an overall aggregate are clustered by the datasources of
                // the overall select expression.
                if (Regex.IsMatch(m.formula, @"overAll.aggr_\d+"))
                    formula = overAll.overAllSelect;

                var result = TableFromPivot.GetDatasourceInFormulaInt(formula);
                result.Item2.AddRange(groupByDatasources);
                return new { hirerarchy = m, d = result };
            }).GroupBy(m => string.Join(", ", m.d.Item2.Distinct().OrderBy(x => x))).ToList();

            var QueryGenerators = clusters.Select((item, i) =>
            {
                // Each condition is paired with the datasources its key refers to.
                var finalWhere = FinalWhereList.Select(m => new { @where = m, datasources = TableFromPivot.GetDatasourceInFormulaInt(m.Key) }).ToList();
                var subQueryDatasources = new List<int>();

                subQueryDatasources.AddRange(item.Select(m => m.d.Item2).ToList().SelectMany(m => m).Distinct());
                subQueryDatasources.AddRange(groupByDatasources);

                // Conditions whose datasources all lie inside this cluster go straight into the
                // sub-query's WHERE.
                var selfWhere = finalWhere.Where(m => m.datasources.Item2.Except(subQueryDatasources).ToList().Count == 0).Select(m => m.where).ToList();

                var datasources = subQueryDatasources.Distinct().ToList();
                if (datasources.Count == 0)
                    datasources.Add((int)Datasource.Id);

                if (datasources.Contains((int)Datasource.Id))
                {
                    datasources.Remove((int)Datasource.Id);
                    datasources.Insert(0, (int)Datasource.Id);
                }
                // Conditions needing other datasources are grouped by their datasource key into
                // WhereList lists. These become filter joins in the constructor.
                var where = finalWhere.Where(m => m.datasources.Item2.Except(subQueryDatasources).ToList().Count > 0).
                    GroupBy(m => string.Join(", ", m.datasources.Item2)).Select(m => m.Select(n => new WhereList { WhereExpression = n.where, innerDatasources = n.datasources.Item2 }).ToList()).Select(m => m).ToList();

                // In this mode, every condition is applied directly, and its datasources are added
                // to the join list so its columns are available.
                if (whereMethod == 1)
                {
                    where.Clear();
                    selfWhere = finalWhere.Select(m => m.where).ToList();
                    datasources.AddRange(finalWhere.Select(m => m.datasources.Item2).SelectMany(m => m));
                    datasources = datasources.Distinct().ToList();
                }

                var hierarchies = item.Select(m => m.hirerarchy).ToList();
                // The cluster position i becomes the sub-query's index and hence its filter alias.
                return new QueryGenerator(groupBy, hierarchies, overAll, selfWhere, where, Datasource, datasources, db, expParam, sortKey, i, overallTop, chartInfo);
            }).ToList();
            List<string> fromQueries;
            // Sub-queries after the first are FULL JOINed on all group columns, each to the one
            // before it. With three clusters and one group this gives sub_1 ON
            // sub_0.group_0=sub_1.group_0, then sub_2 ON sub_1.group_0=sub_2.group_0. Without
            // groups they are CROSS JOINed.
            if (groupBy.Count > 0)
                fromQueries = QueryGenerators.Skip(1).Select((m, index) => string.Format("  FULL JOIN {0} AS sub_{2} ON {1}", m.SqlQuery,
                        string.Join(" AND ", groupBy.Select((n, i) => string.Format("sub_{0}.group_{2}=sub_{1}.group_{2}", index, index + 1, i)).ToList()), index + 1)).ToList();
            else
                fromQueries = QueryGenerators.Skip(1).Select((m, index) => string.Format("  CROSS JOIN {0} AS sub_{1} ", m.SqlQuery, index + 1)).ToList();

            var selectQuery = new List<string>();
            // Group values are read from sub_0 only.
            selectQuery.AddRange(groupBy.Select((n, i) => string.Format("sub_0.group_{0}", i)).ToList());

            // خوشه بندی سربرگ های فرمت، بر اساس خوشه بندی داده گروه بندی
            var hirarchyClusters = clusters.Select(m => m.First().d.Item2.Distinct().ToList()).ToList();
            var hirarchyClustersIndexCounter = new int[hirarchyClusters.Count];
            // Each aggregate is assigned to the cluster whose datasource set differs least,
            // counted as symmetric difference. On equal distance the later cluster wins because of
            // >=.
            var aggrSelect = aggrFormula.Select((m, i) =>
            {
                var datasources = TableFromPivot.GetDatasourceInFormulaInt(m.formula).Item2;
                datasources.AddRange(groupByDatasources);
                datasources = datasources.Distinct().ToList();

                int whoIndex = 0, diff = int.MaxValue;
                for (int j = 0; j < hirarchyClusters.Count; j++)
                {
                    // پیدا کردن فاصله مجموعه داده‌های سربرگ با مجموعه داده‌ی خوشه مورد بررسی
                    var diffTmp = hirarchyClusters[j].Except(datasources).ToList().Count + datasources.Except(hirarchyClusters[j]).ToList().Count;

                    // اگر فاصله خوشه کمتر از کمترین فاصله‌ بود
                    if (diff >= diffTmp)
                    {
                        // مقدار فاصله را بروز می‌کنیم
                        diff = diffTmp;

                        // شماره خوشه را بروز می‌کنیم
                        whoIndex = j;
                    }
                }

                // The per-cluster counter gives the aggregate's position inside that sub-query.
                // This relies on aggregates arriving in the same order they were clustered.
                return string.Format("sub_{0}.aggr_{1} as aggr_{2}", whoIndex, hirarchyClustersIndexCounter[whoIndex]++, i);
            }).ToList();
            selectQuery.AddRange(aggrSelect);

            // Temp-table statements from all sub-queries are concatenated in order. They are left
            // out of an overall query but still reported through tempQueryRef.
            var tempQuery = isOverall ? "" : (string.Join("", QueryGenerators.Select(m => string.Join("", m.TempTables)).ToList()));

            if (tempQueryRef != null)
                tempQueryRef.Append(string.Join("", QueryGenerators.Select(m => string.Join("", m.TempTables)).ToList()));

            // If the sub-queries produced none, the overall part's temp tables are used instead.
            if (!isOverall && string.IsNullOrEmpty(tempQuery.Trim()) && !string.IsNullOrEmpty(overAll.tempTables))
                tempQuery = overAll.tempTables;
            // The first aggregate flagged as top drives TOP and its ordering. topIndex is taken
            // before top may be cleared and is only read while top is non-null.
            var top = aggrFormula.FirstOrDefault(m => m.Top?.IsTop ?? false);
            var topIndex = aggrFormula.IndexOf(top);
            // TOP is kept when no dimensions are selected for it or when a selected one is among
            // the current groups. Otherwise it is dropped.
            var mustnt = groupBy.Any(m => (top?.Top?.selectedDims?.ContainsKey(m.Name) ?? false) && (top?.Top?.selectedDims?[m.Name] ?? false));
            if (!mustnt && (top?.Top?.selectedDims?.Count(m => m.Value) ?? 0) != 0)
            {
                top = null;
            }

            var width = overAll.With();
            if (!string.IsNullOrEmpty(overAll.With()))
            {
                // Parses the temp-table SELECT lists into "formula as exp_N" pairs. It first marks
                // each alias end with ### and strips from "into #temp" onward, then keeps pieces
                // that split into exactly two parts around " as ".
                var withTable = Regex.Replace(Regex.Replace(tempQuery, @"(as exp_\d+)\s*,?", "$1###"), @"SELECT (.*?)into #temp.*", "$1").Split(new string[] { "###" }, StringSplitOptions.RemoveEmptyEntries).Select(m => m.Trim())
                    .Select(m => m.Split(new string[] { " as " }, StringSplitOptions.RemoveEmptyEntries)).Where(m => m.Length == 2).Select(m => new { expName = m[1], formula = new List<string> { m[0] } }).ToList();
                withTable.ForEach(m =>
                {
                    // Adds, for each formula, the [idN].[column] it is compared with in the
                    // temp-table text, so both spellings can be matched below.
                    var sql = Regex.Replace(tempQuery, @".*" + regexEscap(m.formula[0]) + @" = (\[id\d+\]\.\[.*?\]).*", "$1");
                    m.formula.Add(sql);
                });

                withTable.ForEach(m =>
                {
                    m.formula.ForEach(f =>
                    {
                        // In the WITH text, comparisons and null-pair checks between a filter
                        // column and a known formula are renamed to that formula's exp alias.
                        // Regex.Escape keeps brackets and dots in the formula literal.
                        width = Regex.Replace(width, @"(\[filter_\d+\]\.)exp_\d+ = " + regexEscap(f), @"$1" + m.expName + " = " + f);
                        width = Regex.Replace(width, @"\((\[filter_\d+\]\.)exp_\d+ is null and " + regexEscap(f) + @" is null\)", @"($1" + m.expName + " is null and " + f + " is null)");
                    });
                });
            }

            // Order is temp tables, WITH block, SELECT with optional TOP, FROM sub_0 and its
            // joins, then ORDER BY. TOP defaults to 10 and sorts DESC unless TopOrder is set to
            // something other than DESC, and the sortKey direction comes after it.
            var SqlQuery = tempQuery + (string.IsNullOrEmpty(overAll.With()) ? "" : "WITH ") + width
                            + "   Select " + (top != null ? " TOP " + (aggrFormula[topIndex].Top?.Top ?? 10) + " " + (top.Top?.IsPercent?? false ? " PERCENT " : "") : "")
                            + (string.IsNullOrEmpty(sortKey) ? "" : "sub_0.sortKey, ") + string.Join(", ", selectQuery)
                            + " from "
                            + (QueryGenerators.Count == 0 ? "" : (QueryGenerators[0].SqlQuery + " AS sub_0 "))
                            + string.Join(" ", fromQueries)
                            + (string.IsNullOrEmpty(sortKey) && top == null ? "" : " order by ") + (top != null ? ("aggr_" + topIndex + (top.Top?.TopOrder?.Equals("DESC") ?? true ? " DESC " : "" ) + (string.IsNullOrEmpty(sortKey) ? "" : ",")) : "")
                            + (string.IsNullOrEmpty(sortKey) ? "" : ("sortKey " + NormalizeSortOrder(sortOrder)));
            return SqlQuery;
        }
        /// <summary>
        /// Only the two keywords can reach the SQL text: a trimmed, case-insensitive "DESC" gives
        /// DESC, and anything else, including null, gives ASC.
        /// </summary>
        internal static string NormalizeSortOrder(string sortOrder)
        {
            return string.Equals(sortOrder?.Trim(), "DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";
        }
        /// <summary>
        /// Escapes a formula so it matches literally inside the patterns built in CreateQuery.
        /// </summary>
        public static string regexEscap(string input)
        {
            return Regex.Escape(input);
        }
        /// <summary>
        /// Temp-table statements produced by the filter join, empty when there are no outside
        /// conditions.
        /// </summary>
        public List<string> TempTables { get; set; }
        /// <summary>
        /// A table reference for a join, and whether it forces an INNER JOIN in place of the rule's
        /// join type.
        /// </summary>
        public class TableSelectInfo
        {
            public string select { get; set; }
            public bool hasWhere { get; set; }
        }
    }
}
