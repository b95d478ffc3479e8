/*
 * Rewrites chart formulas so that each OVERALL{expr} refers to a column of a CTE named OverAll,
 * and builds that CTE through QueryGenerator.CreateQuery. The constructor gathers matching items
 * from series levels, hierarchies and where items, edits their formulas in place, and records each
 * inner expr. The accessors then hand the outer query its fragments: the CTE body, a CROSS JOIN,
 * extra group-by columns and the select list. When nothing matches, every fragment is an empty
 * string. CacheResult only pairs two strings.
 */
using BLL.Security;
using EDMs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BLL.Process.DataProvider.TableForm
{
    public class OverAll : QueryBuilder
    {
        public string overAllSelect;
        private string tableName;
        private string groupByString;
        private string with;
        public string tempTables { get; set; }
        /// <summary>
        /// Only the second constructor sets this list; after the parameterless one it stays null.
        /// </summary>
        private List<HierarchyInfo> GroupByList;

        public OverAll()
        {
            this.groupByString = "";
            this.overAllSelect = "";
            this.tableName = "";
            this.with = "";
        }

        /// <summary>
        /// Formulas are read from, and rewritten on, ChartInfo's items; chartInfo is only passed on
        /// to CreateQuery.
        /// </summary>
        public OverAll(ChartInfo ChartInfo, string TableName, List<UsersProperty> FinalWhere,
            DashboardAppDataEntities db, tbl_DataSources Datasource, List<string[]> expParam, ChartInfo chartInfo)
        {
            List<HierarchyInfo> listCols = new List<HierarchyInfo>();
            if (ChartInfo.SeriesLevel != null)
                listCols.AddRange(ChartInfo.SeriesLevel.Where(m => Regex.IsMatch(m.formula, @"OVERALL\{.*\}", RegexOptions.IgnoreCase)).ToList());
            if (ChartInfo.Hierarchies != null)
                listCols.AddRange(ChartInfo.Hierarchies.Where(m => Regex.IsMatch(m.formula, @"OVERALL\{.*\}", RegexOptions.IgnoreCase)).ToList());
            if (ChartInfo.Where != null)
                listCols.AddRange(ChartInfo.Where.Where(m => Regex.IsMatch(m.formula, @"OVERALL\{.*\}", RegexOptions.IgnoreCase)).ToList());

            this.GroupByList = new List<HierarchyInfo>();
            var overAllIndex = 0;
            listCols.ForEach(k =>
            {
                // [^}]* stops at the first closing brace, so an inner expression cannot itself
                // contain '}'.
                Regex r = new Regex(@"OVERALL{([^}]*)}", RegexOptions.IgnoreCase);
                Match m = r.Match(k.formula);
                String updatedFomula = "";
                int lastIndex = 0;
                while (m.Success)
                {
                    GroupByList.Add(new HierarchyInfo { formula = m.Groups[1].Value });
                    // Example: with overAllIndex 0, "a / OVERALL{SUM(x)}" becomes "a /
                    // overAll.aggr_0" and SUM(x) is added to GroupByList. The counter runs across
                    // all items, so N matches the expression's position in GroupByList.
                    updatedFomula += k.formula.Substring(lastIndex, m.Index - lastIndex) + " overAll.aggr_" + overAllIndex++;
                    lastIndex = m.Index + m.Length;
                    m = m.NextMatch();
                }
                // Appends the text after the last match, or the whole formula if nothing matched.
                updatedFomula += k.formula.Substring(lastIndex, k.formula.Length - lastIndex);
                k.formula = updatedFomula;
            });
            List<HierarchyInfo> _GroupByList = GroupByList
                                    .Select((m, i) => new HierarchyInfo { formula = Regex.Replace(m.formula, "OVERALL\\{(.*)\\}", "$1", RegexOptions.Multiline | RegexOptions.IgnoreCase) })
                                    .ToList();

            this.overAllSelect = String.Join(", ", _GroupByList.Select(m => m.formula).ToList());
            // The leading space lets the caller append this directly after its table name.
            this.tableName = GroupByList.Count == 0 ? "" : " CROSS JOIN OverAll";
            // Two expressions give ",OverAll.aggr_0, OverAll.aggr_1"; the leading comma lets it
            // follow an existing group-by list.
            this.groupByString = GroupByList.Count == 0 ? "" : "," + String.Join(", ", GroupByList.Select((m, i) => "OverAll.aggr_" + i).ToList());
            StringBuilder sb = new StringBuilder();
            // CreateQuery writes extra text into sb, which is exposed as tempTables.
            string query = QueryGenerator.CreateQuery(null,
                                                    _GroupByList,
                                                    null,
                                                    FinalWhere,
                                                    Datasource,
                                                    db,
                                                    expParam, null, true, "ASC",0, sb,0,0,chartInfo);

            this.tempTables = sb.ToString();
            // Holds only "OverAll AS (query)" without the WITH keyword, so the caller can combine
            // it with other CTEs.
            this.with = GroupByList.Count == 0 ? "" : string.Format("OverAll AS ({0})", query);
        }

        public List<string> GetGroupByList() 
        {
            // Yields "OverAll.f0", "OverAll.f1" and so on, one name per recorded expression.
            return GroupByList.Select((m, i) => "OverAll.f" + i).ToList();
        }

        public string GroupBy()
        {
            return groupByString;
        }

        public string Select()
        {
            return overAllSelect;
        }

        public string Where()
        {
            return "";
        }

        public string Table()
        {
            return tableName;
        }

        public string With()
        {
            return with;
        }
    }

    public class CacheResult 
    {
        public string Result { set; get; }
        public string Detail { set; get; }
    }
}
