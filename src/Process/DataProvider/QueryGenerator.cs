/*
 * Builds SQL Server query text for grouped aggregates over related data sources. CreateQuery sorts
 * the aggregate formulas into clusters by the set of data sources each one touches. It builds one
 * QueryGenerator subquery per cluster, then joins the subqueries as sub_0, sub_1, and so on, using
 * FULL JOIN on the group columns or CROSS JOIN when there is no grouping. Each constructor gets
 * its FROM clause from GetFrom, aliases its columns as group_N and aggr_N, and adds WHERE and
 * HAVING clauses. The shared expParam list gains entries as parameters are named, so parameter
 * numbers depend on the order in which subqueries are built.
 */
using BLL.Process.DataProvider.TableForm;
using BLL.Process.DataSource;
using BLL.Security;
using EDMs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using static BLL.Process.GetTableResult;

namespace BLL.Process.DataProvider
{
    /// <summary>
    /// Each instance holds one parenthesized subquery in SqlQuery, plus the temp-table statements
    /// its filter joins need in TempTables.
    /// </summary>
    public class QueryGenerator
    {
        /// <summary>
        /// The first id in relateId is the root table of the FROM clause, and index keeps this
        /// subquery's filter table name distinct from those of the others.
        /// </summary>
        public QueryGenerator(List<HierarchyInfo> group,
                               List<HierarchyInfo> sum,
                               OverAll overAll,
                               List<UsersProperty> selfWhere,
                               List<List<WhereList>> notSelfWhere,
                               tbl_DataSources Datasource,
                               List<int> relateId,
                               DashboardAppDataEntities db,
                               List<string[]> expParam,
                               string sortKey,
                               int index,
                               int overallTop = 0
                               )
        {
            // With a null relateId the constructor returns early, leaving SqlQuery and TempTables
            // null.
            if (relateId == null)
                return;
            // Flattens the groups of outer filter conditions into one list.
            var whereList = notSelfWhere.SelectMany(m => m).ToList();
            var innerDatasources = notSelfWhere.SelectMany(m => m).Select(m => m.innerDatasources).SelectMany(m => m).Distinct().ToList();
            List<string[]> filters = new List<string[]>();
            if (whereList != null && whereList.Count > 0)
            {
                // The distinct inner data sources from all groups are stored on the first entry
                // before the whole list goes to GetFilterInnerJoin.
                whereList.First().innerDatasources = innerDatasources;
                // The filter name joins "filter_0" and the index, so index 3 gives "filter_03". A
                // null result is dropped. Elements 1, 2 and 3 of the result are used below as
                // temp-table text, join text and condition.
                filters = new List<string[]> { GetTableResult.GetFilterInnerJoin(whereList, relateId, db, "filter_" + 0.ToString() + index.ToString(), expParam, null) }.Where(m => m != null).ToList();
            }

            var joinQueries = filters.Select(m => m[2]).ToList();
            TempTables = filters.Select(m => m[1]).ToList();

            // selfWhere is passed by ref, so GetFrom can replace the list that is read below.
            string joinQuery = GetFrom(relateId, db, overAll, group, sum.Select(m => m.formula).ToList(), sortKey, joinQueries, ref selfWhere, expParam);
            var IsNullBuilder = new IsNullBuilder(relateId, db);

            // An empty group formula becomes the literal ' ', so each group still gets a column
            // and the group_N numbering stays aligned.
            string groupByquery = string.Join(", ", group.Select(m => string.IsNullOrEmpty(m.formula) ? "' '" : m.formula).ToList()) + overAll.GroupBy();
            // With two groups and one sum, this gives "g0 AS group_0, g1 AS group_1, s0 AS
            // aggr_0". A sortKey is wrapped by getIsNull and placed first as "sortKey".
            string selectQuery = ((string.IsNullOrEmpty(sortKey) ? "" : IsNullBuilder.getIsNull(sortKey) + " as sortKey, ") +
                                  string.Join(", ", group.Select((m, i) => string.Format("{0} AS group_{1}", string.IsNullOrEmpty(m.formula) ? "' '" : m.formula, i)).ToList()) +
                                  (group.Count > 0 ? ", " : "") +
                                  string.Join(" ,", sum.Select((m, i) => string.Format("{0} AS aggr_{1}", m.formula, i)).ToList()));

            // Each condition's async lambda is waited on synchronously through Result. Blank
            // conditions are dropped, and the rest are joined so that "a" and "b" become "(a) AND
            // (b)" once wrapped below.
            var where = string.Join(") AND (", selfWhere.Select(async m =>
            {
                var res = await GetUserPropertyCondition(m, expParam, m.Key);
                return string.Join(" " + res.op + " ", res.list);
            }).Select(m => m.Result).Where(m => !string.IsNullOrEmpty(m?.Trim())).ToList());


            where = string.IsNullOrEmpty(where) ? "" : "(" + where + ")";
            // Only sums that have a NumericFilter produce a HAVING term, and unparsable filters
            // (null results) are skipped.
            var having = sum
            .Where(m => !string.IsNullOrEmpty(m.NumericFilter))
            .Select(m => getNumericFilter(m.NumericFilter, m.formula))
            .Where(m => m != null)
            .Select(r =>
            {
                // Names are numbered from the current expParam count, so a count of 5 with two
                // operands gives @MemberParam5 and @MemberParam6.
                var result = string.Join(r.Operand, r.conditionOperand.Select((m, i) => r.Formula + m.operand + "@MemberParam" + (expParam.Count + i).ToString()).ToList());
                // Each Add raises expParam.Count by one, which keeps the added names in step with
                // the numbers used in the line above.
                for (int i = 0; i < r.conditionOperand.Count; i++)
                    expParam.Add(new string[] { "@MemberParam" + expParam.Count.ToString(), r.conditionOperand[i].parameter, "float" });
                return result;
            }).ToList();

            // The filter-join conditions are ANDed after the subquery's own conditions, or become
            // the whole WHERE clause when there are none.
            if (filters.Count > 0)
            {
                var cte = string.Join(" and ", filters.Select(m => m[3]).ToList());
                where = where + ((string.IsNullOrEmpty(where.Trim()) ? "" : " and ") + cte);
            }
            // Placeholder 7 adds DISTINCT and placeholder 5 adds TOP. Placeholder 4 is always
            // empty. The outer parentheses let the text be used as a derived table, and GROUP BY
            // is left out when the grouping text is empty or only ' '.
            SqlQuery = string.Format(@"(  SELECT {7} {5} {0}  FROM {1} {4} {2} {3} {6})",
                selectQuery, joinQuery,
                string.IsNullOrEmpty(where) ? "" : " WHERE " + where,
                string.IsNullOrEmpty(groupByquery) || groupByquery == "' '" ? "" : " Group By " + groupByquery,
                "",
                overallTop > 0 ? "TOP " + overallTop.ToString() : "", having == null || having.Count == 0 ? "" : "having " + string.Join(" and ", having), string.IsNullOrEmpty(groupByquery) || groupByquery == "' '" ? "DISTINCT" : "");

        }
        /// <summary>
        /// Builds the FROM clause that links the data sources in relateId along the join path
        /// returned by GetPath, aliasing each table as [id&lt;N&gt;].
        /// </summary>
        public static string GetFrom(List<int> relateId, DashboardAppDataEntities db, OverAll overAll, List<HierarchyInfo> group,
                                     List<string> sum, string sortKey, List<string> notSelfWhere, ref List<UsersProperty> selfWhere, List<string[]> expParam)
        {
            var datasourceId = relateId.First();
            DatasourceColumnsInterRelation DInterRel = DatasourceColumnsInterRelation.GetInstance(null);
            var EnddatasourceIds = Forms.Tables.getFormRelatedDatasource(datasourceId);
            var resultRules = DInterRel.GetPath(relateId, EnddatasourceIds, db, null);

            var rules = resultRules.Select((m, mIndex) =>
            {
                Func<RuleItem<int?>, bool, string, TableSelectInfo> GetTable = (rule, isRight, joinType) =>
                {
                    // The table name is looked up by data source id through Find. The [id<N>]
                    // alias is the form column references take, such as [id12].[col].
                    var select = Helper.schema + ".[" + db.tbl_DataSources.Find((long?)(isRight ? rule.Right : rule.Left)).TableName + "]";
                    // hasWhere stays false here, so the join keyword below is always the rule's
                    // own JoinType.
                    var hasWhere = false;

                    return new TableSelectInfo
                    {
                        select = select,
                        hasWhere = hasWhere
                    };
                };

                var rightTable = GetTable(m, true, m.JoinType);
                // Only the first rule writes its left table, so rules 1→2 then 2→3 yield "T1 as
                // [id1] JOIN T2 as [id2] On ... JOIN T3 as [id3] On ...".
                return string.Format("{0} {4} {1} as [id{2}] On {3}", mIndex != 0 ? "" : string.Format("{0} as [id{1}]", GetTable(m, false, m.JoinType).select, m.Left), rightTable.select, m.Right,
                     string.Join(" AND ", m.Conditions.Select(n => string.Format("{0} {1} {2}", n.LeftFormula, n.operand, n.RightFormula))),
                     rightTable.hasWhere ? "INNER JOIN" : m.JoinType);
            }).ToList();
            var rules2 = "";

            // A single data source needs no joins, so the rules are ignored and only its table
            // with its alias is used.
            if (relateId.Count == 1)
                rules2 = Helper.schema + ".[" + db.tbl_DataSources.Find((long)datasourceId).TableName + "] AS [id" + datasourceId + "]";
            else
                rules2 = string.Join(" ", rules);

            // Any overall-section text is appended after the joins.
            if (overAll != null)
                rules2 += overAll.Table();
            return rules2;
        }

        /// <summary>
        /// A parenthesized SELECT meant to be aliased as sub_N by CreateQuery.
        /// </summary>
        public string SqlQuery { get; set; }

        public class TableSelectInfo
        {
            public string select { get; set; }
            public bool hasWhere { get; set; }
        }

        /// <summary>
        /// Returns the full statement: temp-table text, an optional WITH section, and then an outer
        /// SELECT over the joined cluster subqueries.
        /// </summary>
        internal static string CreateQuery(List<HierarchyInfo> groupBy, List<HierarchyInfo> aggrFormula,
                                OverAll overAll, List<UsersProperty> FinalWhereList,
                                EDMs.tbl_DataSources Datasource,
                                DashboardAppDataEntities db,
                                List<string[]> expParam,
                                string sortKey = null,
                                bool isOverall = false,
                                string sortOrder = "ASC",
                                int overallTop = 0,
                                StringBuilder tempQueryRef = null,
                                int rowCount = 0)
        {
            // Null grouping and overall inputs are replaced with empty ones so the code below
            // needs no null checks.
            if (groupBy == null) groupBy = new List<HierarchyInfo>();
            if (overAll == null) overAll = new OverAll();
            List<int> groupByDatasources = new List<int>();

            groupBy.ForEach(m => groupByDatasources.AddRange(TableFromPivot.GetDatasourceInFormulaInt(m.formula).Item2));
            if (groupBy == null || groupBy.Count == 0)
            {
                // With no grouping and outside an overall query, the main data source is added so
                // the subqueries still have a base table.
                if (!isOverall)
                    groupByDatasources.Add((int)Datasource.Id);
            }
            // The main data source is moved to the front because GetFrom uses the first id as its
            // root table.
            if (groupByDatasources.Contains((int)Datasource.Id))
            {
                groupByDatasources.Remove((int)Datasource.Id);
                groupByDatasources.Insert(0, (int)Datasource.Id);
            }



            if (sortKey != null)
                groupByDatasources.AddRange(TableFromPivot.GetDatasourceInFormulaInt(sortKey).Item2);
            groupByDatasources = groupByDatasources.Distinct().ToList();
            // Each aggregate's data sources are merged with the group sources and keyed by the
            // sorted distinct ids. With group source {3}, aggregates on {3} and {3,5} give the
            // keys "3" and "3, 5", which makes two clusters. Formulas that refer to overAll.aggr_N
            // take their sources from overAllSelect.
            var aggClusters = aggrFormula.Select(m =>
            {
                var datasourceName = m.formula;
                if (Regex.IsMatch(m.formula, @"overAll.aggr_\d+"))
                {
                    datasourceName = overAll.overAllSelect;
                }
                var item = TableFromPivot.GetDatasourceInFormulaInt(datasourceName);
                item.Item2.AddRange(groupByDatasources);
                return new { hirerarchy = m, d = item };
            }).GroupBy(m => string.Join(", ", m.d.Item2.Distinct().OrderBy(x => x))).ToList();
            List<QueryGenerator> lastQueries = aggClusters.Select((item, i) =>
            {

                // A condition whose data sources all lie within this subquery goes into its own
                // WHERE clause. Every other condition becomes an outer filter group, keyed by its
                // data sources.
                var whereClusters = FinalWhereList.Select(m => new { where = m, datasources = TableFromPivot.GetDatasourceInFormulaInt(m.Key) }).ToList();
                var subQueryDatasources = new List<int>();
                subQueryDatasources.AddRange(item.Select(m => m.d.Item2).ToList().SelectMany(m => m).Distinct());

                //where داخل خود سابکوئری
                subQueryDatasources.AddRange(groupByDatasources);
                var nestedWhere = whereClusters.Where(m => m.datasources.Item2.Except(subQueryDatasources).ToList().Count() == 0).Select(m => m.where).ToList(); //where های داخل سابکوئری
                var relatedDsToSubQuery = subQueryDatasources.Distinct().ToList();

                // With no related data sources, the subquery falls back to the main data source,
                // which is also moved to the front as the root.
                if (relatedDsToSubQuery.Count == 0)
                    relatedDsToSubQuery.Add((int)Datasource.Id);
                if (relatedDsToSubQuery.Contains((int)Datasource.Id))
                {
                    relatedDsToSubQuery.Remove((int)Datasource.Id);
                    relatedDsToSubQuery.Insert(0, (int)Datasource.Id);
                }



                var ouputWhere = whereClusters.Where(m => m.datasources.Item2.Except(subQueryDatasources).ToList().Count() > 0).GroupBy(m => string.Join(", ", m.datasources.Item2)).Select(m =>
                  m.Select(n => new WhereList { WhereExpression = n.where, innerDatasources = n.datasources.Item2 }).ToList()
                ).ToList();


                var aggs = item.Select(m => m.hirerarchy).ToList();
                // The cluster position i becomes the subquery's index and part of its filter table
                // name.
                return new QueryGenerator(groupBy, aggs, overAll, nestedWhere, ouputWhere, Datasource, relatedDsToSubQuery, db, expParam, sortKey, i, overallTop);
            }).ToList();
            // Each later subquery is joined to the one just before it. With three subqueries and
            // one group, this gives "FULL JOIN (...) AS sub_1 ON sub_0.group_0=sub_1.group_0 FULL
            // JOIN (...) AS sub_2 ON sub_1.group_0=sub_2.group_0".
            var joinQuery = groupBy.Count > 0
                ? lastQueries.Skip(1).Select((m, index) => string.Format("  FULL JOIN {0} AS sub_{2} ON {1}", m.SqlQuery, string.Join(" AND ",
                    groupBy.Select((n, i) => string.Format("sub_{0}.group_{2}=sub_{1}.group_{2}", index, index + 1, i)).ToList()), index + 1)).ToList()
                : lastQueries.Skip(1).Select((m, index) => string.Format("  CROSS JOIN {0} AS sub_{1} ", m.SqlQuery, index + 1)).ToList();

            var columnsFormulas = new List<string>();
            // The group values are always read from sub_0.
            columnsFormulas.AddRange(groupBy.Select((n, i) => string.Format("sub_0.group_{0}", i)).ToList());

            // Every member of a cluster shares the same key, so the first member's data sources
            // stand for the whole cluster.
            var clusterDs = aggClusters.Select(m => m.First().d.Item2.Distinct().ToList()).ToList();
            int[] clusterIndexCounter = new int[clusterDs.Count];
            // Each aggregate is mapped back to the cluster whose data sources differ least from
            // its own. Because the test uses >=, a tie goes to the later cluster. For clusters {1}
            // and {1,2}, an aggregate on {1,2} scores 1 and 0, so it picks sub_1 and takes that
            // subquery's next aggr number from clusterIndexCounter.
            var aggrSelectColumns = aggrFormula.Select((m, i) =>
            {
                var subQueryDatasources = TableFromPivot.GetDatasourceInFormulaInt(m.formula).Item2;
                subQueryDatasources.AddRange(groupByDatasources);
                subQueryDatasources = subQueryDatasources.Distinct().ToList();
                int index = 0;
                int prevDisjoins = int.MaxValue;
                for (int o = 0; o < clusterDs.Count; o++)
                {
                    var currentDisjoins = clusterDs[o].Except(subQueryDatasources).Count() +
                                          subQueryDatasources.Except(clusterDs[o]).Count();
                    if (prevDisjoins >= currentDisjoins)
                    {
                        prevDisjoins = currentDisjoins;
                        index = o;
                    }
                }
                return string.Format("sub_{0}.aggr_{1} as aggr_{2}", index, clusterIndexCounter[index]++, i);
            }).ToList();

            columnsFormulas.AddRange(aggrSelectColumns.ToList());

            // For an overall query the temp text is left out of the result, but tempQueryRef
            // receives it either way.
            var tempQuery = !isOverall ? string.Join("", lastQueries.Select(m => string.Join("", m.TempTables)).ToList()) : "";
            if (tempQueryRef != null)
                tempQueryRef.Append(string.Join("", lastQueries.Select(m => string.Join("", m.TempTables)).ToList()));
            // When the subqueries produce no temp text, the overall section's temp tables are used
            // instead.
            if (!isOverall && string.IsNullOrEmpty(tempQuery.Trim()) && !string.IsNullOrEmpty(overAll.tempTables))
            {
                tempQuery = overAll.tempTables;
            }

            // Only the first aggregate marked IsTop counts. It is dropped when some dimensions are
            // selected but none of them matches a group column's Name.
            var top = aggrFormula.FirstOrDefault(m => m.Top?.IsTop ?? false);
            int selectedTop = aggrFormula.IndexOf(top);
            var isGroupSelected = groupBy.Any(m => (top?.Top?.selectedDims?.ContainsKey(m.Name) ?? false) && top.Top.selectedDims[m.Name]);
            if (!isGroupSelected && (top?.Top?.selectedDims?.Count(m => m.Value) ?? 0) != 0)
                top = null;

            var width = overAll.With();

            if (!string.IsNullOrEmpty(overAll.With()))
            {
                // Reads "formula as name" pairs from the SELECT list of the temp-table statement.
                // Pairs that do not split into exactly two parts are skipped.
                var sectionFormulas = Regex.Replace(tempQuery, "SELECT (.*?)into #temp.*", "$1").Split(',')
                    .Select(m => m.Trim()).ToList()
                    .Select(m => m.Split(new string[] { " as " }, StringSplitOptions.RemoveEmptyEntries))
                    .Where(m => m.Length == 2)
                    .Select(m => new { expName = m[1], formula = new List<string> { m[0] } }).ToList();
                sectionFormulas.ForEach(m =>
                {
                    // Also records the [idN].[col] reference that follows "formula = " in the temp
                    // text, so either form can be matched in the WITH text.
                    var withoutWhere = Regex.Replace(tempQuery, ".*" + regexEscap(m.formula[0]) + " = (\\[id\\d+\\]\\.\\[.*?\\]).*", "$1");
                    m.formula.Add(withoutWhere);
                });

                sectionFormulas.ForEach(m =>
                {
                    m.formula.ForEach(f =>
                    {
                        // In the WITH text, comparisons of the form [filter_N].exp_M = formula are
                        // rewritten to use the parsed column name, and the paired null checks are
                        // rewritten the same way.
                        var filter = Regex.Replace(width, @"(\[filter_\d+\]\.)exp_\d+ = " + regexEscap(f), "$1" + m.expName + " = " + f);
                        width = filter;
                        width = Regex.Replace(width, @"\((\[filter_\d+\]\.)exp_\d+ is null and " + regexEscap(f) + @" is null\)", "($1" + m.expName + " is null and " + f + @" is null)");
                    });
                });
            }

            // TOP defaults to 10 and can be PERCENT. ORDER BY lists the top aggregate first, in
            // DESC order unless TopOrder is set to something other than "DESC", and then sortKey,
            // which is DESC only when sortOrder trims to "DESC" in any letter case.
            string result = tempQuery + (string.IsNullOrEmpty(overAll.With()) ? "" : "WITH ") +
                width + "   Select " + (top != null ? " TOP " + (aggrFormula[selectedTop].Top?.Top ?? 10) + " " + ((top.Top?.IsPercent ?? false) ? " PERCENT " : "") : "") + (string.IsNullOrEmpty(sortKey) ? "" : "sub_0.sortKey, ") +
                string.Join(", ", columnsFormulas) + " from " + (lastQueries.Count == 0 ? "" : lastQueries[0].SqlQuery + " AS sub_0 ") + string.Join(" ", joinQuery) + (string.IsNullOrEmpty(sortKey) && top == null ? "" : " order by ")
                + (top != null ? "aggr_" + selectedTop + ((top.Top?.TopOrder?.Equals("DESC") ?? true) ? " DESC " : "") + (string.IsNullOrEmpty(sortKey) ? "" : ",") : "") + (string.IsNullOrEmpty(sortKey) ? "" : "sortKey " + (string.Equals(sortOrder?.Trim(), "DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC"));
            return result;
        }

        /// <summary>
        /// Escapes formula text so that brackets and dots in column references match literally
        /// inside the patterns above.
        /// </summary>
        public static string regexEscap(string input)
        {
            return Regex.Escape(input);
        }

        /// <summary>
        /// Temp-table statements taken from element 1 of each filter-join result.
        /// </summary>
        public List<string> TempTables { get; set; }
    }
}
