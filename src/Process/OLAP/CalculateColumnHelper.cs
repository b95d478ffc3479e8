using BLL.Security;
using EDMs;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BLL.Process.OLAP
{
    /// <summary>
    /// Calculated columns of data sources (tbl_OlapCalculatedColumn). A chart formula refers to one
    /// like any column, as [idN].[Name]; the SQL engines put its SQL formula in its place, because
    /// the table in the app database has no such column.
    /// </summary>
    public class CalculateColumnHelper
    {
        /// <summary>
        /// Language of tbl_OlapCalculatedColumn.Formula: DAX (a column or measure of the tabular
        /// model) or T-SQL.
        /// </summary>
        public enum FormulaType
        {
            Measure = 0,
            Sql = 1
        }

        private static readonly Regex columnPattern = new Regex(@"\[id(\d+)\]\.\[([^\]]*)\]");

        /// <summary>
        /// A calculated column may use another one, so replacing runs again until nothing is left,
        /// at most this many times.
        /// </summary>
        private const int maxDepth = 10;

        /// <summary>
        /// Replaces every [idN].[Name] of a SQL calculated column of data source N with its formula
        /// in parentheses. The calculated columns of the data sources named in the formula and of
        /// datasources (when given) are read.
        /// </summary>
        public static string replaceSqlFormula(string formula, DashboardAppDataEntities db, List<int> datasources)
        {
            return replace(formula, load(db, new List<string> { formula }, datasources));
        }

        /// <summary>
        /// Replaces the calculated columns in the formulas of the list, in place, then the user and
        /// global variables ({{name}}, @v{id}) of username that their formulas may hold.
        /// </summary>
        public static List<HierarchyInfo> replaceSqlFormula(List<HierarchyInfo> list, DashboardAppDataEntities db, List<int> datasources, string username)
        {
            if (list == null)
                return null;
            var columns = load(db, list.SelectMany(m => new[] { m.formula, m.sortFormula }).ToList(), datasources);
            list.ForEach(m =>
            {
                m.formula = DataSources.ValidateQueryGloabalVariables(replace(m.formula, columns), username);
                m.sortFormula = DataSources.ValidateQueryGloabalVariables(replace(m.sortFormula, columns), username);
            });
            return list;
        }

        /// <summary>
        /// Replaces the calculated columns in the keys (formulas) of filters, in place.
        /// </summary>
        public static void replaceSqlFormula(List<UsersProperty> filters, List<int> datasources)
        {
            if (filters == null || filters.Count == 0)
                return;
            using (var db = new DashboardAppDataEntities())
            {
                var columns = load(db, filters.Select(m => m.Key).ToList(), datasources);
                filters.ForEach(m => m.Key = replace(m.Key, columns));
            }
        }

        private static List<tbl_OlapCalculatedColumn> load(DashboardAppDataEntities db, List<string> formulas, List<int> datasources)
        {
            var ids = formulas.Where(m => !string.IsNullOrEmpty(m))
                .SelectMany(m => columnPattern.Matches(m).Cast<Match>().Select(x => long.Parse(x.Groups[1].Value)))
                .Concat((datasources ?? new List<int>()).Select(m => (long)m))
                .Distinct().ToList();
            if (ids.Count == 0)
                return new List<tbl_OlapCalculatedColumn>();
            var sql = (int)FormulaType.Sql;
            return db.tbl_OlapCalculatedColumn.Where(m => ids.Contains(m.DatasourceId) && m.FormulaType == sql).ToList();
        }

        private static string replace(string formula, List<tbl_OlapCalculatedColumn> columns)
        {
            if (string.IsNullOrEmpty(formula) || columns.Count == 0)
                return formula;
            for (var i = 0; i < maxDepth; i++)
            {
                var found = false;
                formula = columnPattern.Replace(formula, m =>
                {
                    var id = long.Parse(m.Groups[1].Value);
                    var name = m.Groups[2].Value.Replace("\u200E", "");
                    var column = columns.FirstOrDefault(c => c.DatasourceId == id && c.Name == name);
                    if (column == null)
                        return m.Value;
                    found = true;
                    return "(" + column.Formula + ")";
                });
                if (!found)
                    break;
            }
            return formula;
        }
    }
}
