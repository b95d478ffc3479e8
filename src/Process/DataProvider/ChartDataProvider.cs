/*
 * Rewrites chart formulas that contain OVERALL{...} blocks so that each block becomes a reference
 * to a column of a cross-joined OverAll subquery. It also builds the pieces a query builder
 * splices in: the CTE body, the select list, the join text, the group-by suffix and any temp
 * tables. The OverAll constructor does all the work up front and rewrites the formulas of the
 * chart's series, hierarchy and where items in place. Its accessor methods then only return the
 * stored strings. The file also holds a small stopwatch logger and the shapes used to return chart
 * results.
 */
using static BLL.Process.Filter;
using BLL.Process.OLAP;
using BLL.Security;
using DocumentFormat.OpenXml;
using EDMs;
using Microsoft.AnalysisServices.AdomdClient;
using Microsoft.AnalysisServices.Tabular;
using MD.PersianDateTime;
using MySql.Data.MySqlClient;
using Nito.AsyncEx;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Linq.Expressions;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace BLL.Process.DataProvider
{
    public class OverAll : BLL.Process.DataProvider.TableForm.QueryBuilder
    {
        string tableName;

        public string overAllSelect;
        string groupByString;
        string with;

        List<HierarchyInfo> GroupByList;
        public string tempTables { get; set; }

        public OverAll()
        {
            groupByString = "";
            overAllSelect = "";
            tableName = "";
            with = "";
        }

        public OverAll(ChartInfo ChartInfo, string TableName, List<UsersProperty> FinalWhere, DashboardAppDataEntities db, tbl_DataSources Datasource, List<string[]> expParam)
        {

            List<HierarchyInfo> OverAllHierarchy = new List<HierarchyInfo>();

            // Only items whose formula contains an OVERALL{...} block are collected, and null
            // lists are skipped.
            if (ChartInfo.SeriesLevel != null)
                OverAllHierarchy.AddRange(ChartInfo.SeriesLevel.Where(m => Regex.IsMatch(m.formula, @"OVERALL\{.*\}", RegexOptions.IgnoreCase)).ToList());

            if (ChartInfo.Hierarchies != null)
                OverAllHierarchy.AddRange(ChartInfo.Hierarchies.Where(m => Regex.IsMatch(m.formula, @"OVERALL\{.*\}", RegexOptions.IgnoreCase)).ToList());

            if (ChartInfo.Where != null)
                OverAllHierarchy.AddRange(ChartInfo.Where.Where(m => Regex.IsMatch(m.formula, @"OVERALL\{.*\}", RegexOptions.IgnoreCase)).ToList());

            GroupByList = new List<HierarchyInfo>();
            // overAllIndex runs across all collected formulas, not per formula, and each match
            // adds one entry to GroupByList, so aggr_N always names GroupByList[N], which is what
            // the index i in groupByString relies on.
            int overAllIndex = 0;
            OverAllHierarchy.ForEach(k =>
            {
                // [^}]* ends each block at the first closing brace, so a block cannot contain
                // braces of its own.
                Regex regexOverAll = new Regex("OVERALL{([^}]*)}", RegexOptions.IgnoreCase);
                Match oaMatch = regexOverAll.Match(k.formula);
                string overAllReplacedFormula = "";
                int indexStart = 0;
                // Example: "OVERALL{SUM(a)} / OVERALL{COUNT(b)}" becomes " overAll.aggr_0 /
                // overAll.aggr_1", and GroupByList gains SUM(a) and COUNT(b); the text between
                // blocks is copied from indexStart up to each match.
                while (oaMatch.Success)
                {
                    GroupByList.Add(new HierarchyInfo { formula = oaMatch.Groups[1].Value });
                    overAllReplacedFormula += k.formula.Substring(indexStart, oaMatch.Index - indexStart) + " overAll.aggr_" + overAllIndex++;
                    indexStart = oaMatch.Index + oaMatch.Length;
                    oaMatch = oaMatch.NextMatch();
                }
                // Text after the last block is appended, and the result is written back to the
                // same HierarchyInfo object, so the ChartInfo passed in sees the rewritten
                // formulas.
                overAllReplacedFormula += k.formula.Substring(indexStart, k.formula.Length - indexStart);
                k.formula = overAllReplacedFormula;
            });




            List<HierarchyInfo> overAllHList = GroupByList.Select((m, i) => new HierarchyInfo { formula = Regex.Replace(m.formula, @"OVERALL\{(.*)\}", "$1", RegexOptions.IgnoreCase | RegexOptions.Multiline) }).ToList();
            overAllSelect = string.Join(", ", overAllHList.Select(m => m.formula).ToList());
            // Both strings are empty when no blocks were found, so callers can append them
            // unconditionally; the leading comma lets groupByString follow an existing group-by
            // list.
            tableName = GroupByList.Count == 0 ? "" : " CROSS JOIN OverAll";
            groupByString = GroupByList.Count == 0 ? "" : "," + string.Join(", ", GroupByList.Select((m, i) => "OverAll.aggr_" + i)); ;

            StringBuilder TempTables = new StringBuilder();

            // The extracted block contents become the hierarchies of a separate query over the
            // same filters and datasource; temp tables it needs are collected into TempTables and
            // kept in tempTables even when no blocks exist.
            string query = QueryGenerator.CreateQuery(null, overAllHList, null, FinalWhere, Datasource, db, expParam, null, true, "ASC", 0, TempTables);
            tempTables = TempTables.ToString();
            // Only the named CTE body is stored; the string carries no WITH keyword of its own.
            with = GroupByList.Count == 0 ? "" : string.Format("OverAll AS ({0})", query);
        }

        public List<string> GetGroupByList()
        {
            // One name per collected block, in GroupByList order: OverAll.f0, OverAll.f1, and so
            // on.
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

    /// <summary>
    /// Records cumulative elapsed milliseconds since construction at each step, not the duration of
    /// each step.
    /// </summary>
    public class Timer
    {
        Stopwatch timer;
        List<string> list;
        private int _step;

        public Timer()
        {
            timer = Stopwatch.StartNew();
            list = new List<string>();
        }

        /// <summary>
        /// The counter advances on every call, even titled ones, so an untitled third call records
        /// "3=&lt;elapsed ms&gt;".
        /// </summary>
        public void step(string title = null)
        {
            _step++;
            list.Add($"{title ?? _step.ToString()}={timer.ElapsedMilliseconds}");
        }

        public override string ToString()
        {
            return string.Join(", ", list);
        }
    }

    public class ChartDataFormat
    {
        public List<List<string>> DataTable { get; set; }
        public List<string> Headers { get; set; }
        public List<string> BackLevel { get; set; }
        public int DataCount { get; set; }
        public TableInfo TabaleInfo { get; set; }
        public List<ResultRow> ResultRows { get; set; }
        public string CurrentDimName { get; set; }
        public string Command { get; set; }
        public List<List<string>> RowsOnClickValue { get; set; }

        public IEnumerable<string> HierarchyLabels { get; set; }

    }

    public class ResultRow
    {
        public string Name { get; set; }
        public int Type { get; set; }
        public string Value { get; set; }
    }

}
