/*
 * Computes KPI values from the database and keeps the KPI tree and its links consistent. A leaf
 * KPI is reduced with a SQL aggregate over its rows in kpi_Values. A parent KPI combines its
 * children's recursively computed values, each scaled by the child's weight. A linked KPI takes
 * its value from its target. Before a link is set, getChilds and getParents walk the tree with
 * recursive CTEs to reject cycles. getDateValue moves a Persian date to the last day of the KPI's
 * period, and the nested model classes carry KPI data.
 */
using System;
using System.CodeDom;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using BLL.Process;
using BLL.Process.Alert;
using static BLL.Process.Packages;
using EDMs;
using MD.PersianDateTime;
using static BLL.Process.Alert.JobManager;
using System.Data.SqlClient;

namespace BLL.KPI
{
	public class KpiHelper
	{
		private static readonly string[] SqlAggregates = { "SUM", "MAX", "MIN", "AVG", "COUNT", "STDEV", "STDEVP", "VAR", "VARP" };

		public static decimal? GetKpiDbValue(DashboardAppDataEntities db, KpiModels.KpiModel kpi)
		{
			// An empty or null aggregation falls back to SUM, both for leaf SQL and for combining
			// children.
			var aggregation = kpi.aggregation;
			if (String.IsNullOrEmpty(aggregation))
				aggregation = "SUM";

			// A linked KPI is evaluated as its target, using the target's own aggregation,
			// children and rows.
			if (kpi.dataMode == "link")
			{
				if (kpi.link <= 0)
					throw new Exception("شناسه شاخص لینک شده اشتباه است");

				var linkedKpi = db.kpi_Kpis.FirstOrDefault(m => m.Id == kpi.link);

				return GetKpiDbValue(db, new KpiModels.KpiModel(linkedKpi));
			}
			else
			{
				var childs = db.kpi_Kpis.Where(m => m.Parent == kpi.id).ToList();
				if (childs.Count == 0)
				{
					// The check ignores case and keeps the aggregation to a fixed set of names,
					// because the name is formatted directly into the SQL text below.
					if (!SqlAggregates.Contains(aggregation.ToUpperInvariant()))
						throw new Exception("Invalid aggregation");

					// COUNT is cast to decimal so that SqlQuery<decimal?> can read every aggregate
					// as the same type.
					var sqlSelectSum = String.Format(aggregation.ToUpperInvariant() == "COUNT"
						? "Select CAST({0}(value) AS decimal(10,0)) from [dbo].[kpi_Values] where KpiId={1}"
						: "Select {0}(value) from [dbo].[kpi_Values] where KpiId={1}", aggregation, kpi.id);

					// With no rows, most SQL aggregates give NULL, so this returns null, while
					// COUNT gives 0.
					return db.Database.SqlQuery<decimal?>(sqlSelectSum).FirstOrDefault();
				}
				else
				{
					// Each child is evaluated recursively, so the whole subtree is read before
					// this node combines it.
					var cModels = childs.Select(m =>
					{
						var cModel = new KpiModels.KpiModel(m);
						var val = GetKpiDbValue(db, cModel);
						cModel.value = val;
						return cModel;
					}).ToList();

					// A null child value counts as 0. For example, children 10 and 20 with weights
					// 1 and 0.5 give sum 20, max 10, min 10 and avg 15.
					switch (aggregation.ToLower())
					{
						case "sum":
							return cModels.Sum(m => (m.value ?? 0) * (decimal)m.weight);
						case "max":
							return cModels.Max(m => (m.value ?? 0) * (decimal)m.weight);
						case "min":
							return cModels.Min(m => (m.value ?? 0) * (decimal)m.weight);
						case "avg":
							return cModels.Average(m => (m.value ?? 0) * (decimal)m.weight);
						case "count":
							// Counts the children and ignores their values and weights.
							return cModels.Count();
						case "stdev":
						case "stdevp":
						case "var":
						case "varp":
							// As in SQL: the sample forms divide by n - 1 and give null for a single child.
							var weighted = cModels.Select(m => (double)((m.value ?? 0) * (decimal)m.weight)).ToList();
							// For example, weighted values 2 and 4 have mean 3 and squared
							// deviations totalling 2, so var gives 2, varp gives 1 and stdev gives
							// about 1.414.
							var n = weighted.Count - (aggregation.ToLower().EndsWith("p") ? 0 : 1);
							if (n <= 0)
								return null;
							var mean = weighted.Average();
							var variance = weighted.Sum(v => (v - mean) * (v - mean)) / n;
							return (decimal)(aggregation.ToLower().StartsWith("var") ? variance : Math.Sqrt(variance));
						default:
							// Any other aggregation name on a parent gives 0 instead of throwing.
							return 0;
					}
				}
			}
		}

		/// <summary>
		/// Checks the ids, stops a target that is itself linked, stops a self-link and stops
		/// cycles, then sets kpi.Link. It does not call SaveChanges, so the caller must save
		/// through the same context.
		/// </summary>
		public static void link(DashboardAppDataEntities db, int kpiId, int linkId)
		{
			var kpi = db.kpi_Kpis.FirstOrDefault(m => m.Id == kpiId);
			var link = db.kpi_Kpis.FirstOrDefault(m => m.Id == linkId);
			if (kpi == null || link == null)
				throw new Exception("شناسه\u200cی شاخص اشتباه است");

			if (link.Link != null)
				throw new Exception("شاخصی که به آن لینک شده\u200cاید خود به شاخص دیگری لینک شده است و لینک شدن به آن امکان پذیر نیست.");


			if (link.Id == kpi.Id)
				throw new Exception("شاخص به خودش نمی\u200cتواند لینک شود");

			// Gathers the target and all of its descendants, and follows links inside that subtree
			// into the linked KPIs' subtrees as well.
			var allChilds = new List<int>();
			Action<List<int>> getLinkedChilds = null;
			int loop = 0;

			getLinkedChilds = ids =>
			{
				// Recursion stops after about 30 levels, which bounds the walk if links form a
				// loop.
				if (loop++ > 30)
					return;

				var childRels = getChilds(db, ids);
				allChilds.AddRange(ids);
				allChilds.AddRange(childRels.Select(m => m.ChiledId).ToList());

				var childIds = childRels.Select(m => m.ChiledId).ToList();

				var linkeds = db.kpi_Kpis.Where(m => childIds.Contains(m.Id) && m.DataMode == "link" && m.Link != null).Select(m => (int)m.Link).ToList();
				if (linkeds.Count > 0)
					getLinkedChilds(linkeds);
			};
			getLinkedChilds(new List<int>() { link.Id });

			// Linked descendants are replaced by their targets, which gives the ids this KPI would
			// depend on.
			var allchild_v2 = db.kpi_Kpis.Where(m => allChilds.Contains(m.Id)).Select(m => (m.DataMode == "link" ? m.Link : m.Id)).ToList();
			// getParents includes the KPI itself along with its ancestors. If any of them appears
			// in that set, the new link would close a cycle.
			if (getParents(db, new List<int> { kpiId }).Any(m => allchild_v2.Contains(m.parent)))
			{
				throw new Exception("لینک ایجاد شده دارای دور است");
			}

			kpi.Link = link.Id;
		}

		/// <summary>
		/// Blank or whitespace-only input becomes DBNull. Any other input is returned untrimmed.
		/// </summary>
		public static object getKpiValue(string value)
		{
			if (string.IsNullOrEmpty(value?.Trim()))
				return DBNull.Value;
			return value;
		}

		public static string getDateValue(kpi_Kpis kpi, string value)
		{
			// Takes the first four characters as the Persian year and returns the day before 1/1
			// of the next year, so "1400/05/10" becomes the last day of 1400.
			if (kpi.Period == (int)KpiModels.KPI_PERIOD.YEARLY)
			{
				value = value.Substring(0, 4);
				var dt = new PersianCalendar().ToDateTime(int.Parse(value) + 1, 1, 1, 12, 0, 0, 0);
				dt = dt.AddDays(-1);
				return CommonUtils.PersianDateString(dt);
			}
			else if (kpi.Period == (int)KpiModels.KPI_PERIOD.MONTHLY)
			{
				// A year/month value such as "1400/05" is padded to a full date before parsing.
				if (value.Length == 7)
					value = value + "/01";
				var pDate = PersianDateTime.Parse(value, "\\/|-");
				var pDate2 = pDate.GetPersianDateOfLastDayOfMonth();
				return CommonUtils.PersianDateString(pDate2.ToDateTime());
			}
			else if (kpi.Period == (int)KpiModels.KPI_PERIOD.WEEKLY)
			{
				var pDate = PersianDateTime.Parse(value, "\\/|-");
				// Moves forward to the day whose PersianDayOfWeek index is 6.
				return CommonUtils.PersianDateString(pDate.AddDays(6 - (int)pDate.PersianDayOfWeek).ToDateTime());
			}

			// Values for every other period are returned unchanged.
			return value;
		}

		/// <summary>
		/// Walks up through Parent. Each row pairs a starting id with one of its ancestors,
		/// beginning with the starting row itself, and numbers the rows per starting id with
		/// ROW_NUMBER. An empty or null id list returns an empty list without a query.
		/// </summary>
		public static List<ParentModel> getParents(DashboardAppDataEntities db, List<int> ids)
		{
			if (ids == null || ids.Count == 0)
				return new List<ParentModel>();

			var sql = @"WITH CTE
                         AS (SELECT id AS x, *
                             FROM dbo.kpi_kpis
                             WHERE id IN(" + string.Join(", ", ids) + @")

                             UNION ALL

                             SELECT b.x, a.*
                             FROM dbo.kpi_kpis a
                                 INNER JOIN cte b ON b.Parent = a.id)
                         
                         SELECT r.x AS id, r.Id as parent, r.Name, cast(ROW_NUMBER()over(partition by r.x order by r.x) as int)as [level]
                         FROM cte r";
			return db.Database.SqlQuery<ParentModel>(sql).ToList();
		}

		/// <summary>
		/// Walks down through Parent and returns one (starting id, descendant id) pair for each
		/// descendant. The starting rows themselves are filtered out.
		/// </summary>
		public static List<ParentInfo> getChilds(DashboardAppDataEntities db, List<int> ids)
		{
			if (ids == null || ids.Count == 0)
				return new List<ParentInfo>();

			return db.Database.SqlQuery<ParentInfo>(@"
                                                     WITH CTE
                                                     AS (SELECT id AS x, *
                                                         FROM dbo.kpi_kpis
                                                         WHERE id IN(" + string.Join(", ", ids) + @")

                                                         UNION ALL

                                                         SELECT b.x, a.*
                                                         FROM dbo.kpi_kpis a INNER JOIN cte b ON b.id = a.Parent)

                                                     SELECT r.x AS Id, r.Id AS ChiledId FROM cte r
                                                     WHERE r.id != r.x;").ToList();
		}
	}

	public class KpiModels
	{
		public class AreaModel
		{
			public long id { get; set; }
			public string name { get; set; }
			public string desc { get; set; }
		}

		public class ExtendedKpiModel
		{
			public KpiModel model { get; set; }
			public KpiDetail detail { get; set; }
		}

		public class KpiDetail
		{
			public int chartId { get; set; }
			public string chartName { get; set; }
			public ColumnMap columnMap { get; set; }
			public ScheduleInfo schedule { get; set; }
		}

		public enum KPI_PERIOD
		{
			YEARLY=1,
			/// <summary>
			/// YEARLY is 1, and the remaining values follow in order from 2 to 7.
			/// </summary>
			SEASION, THREE_MONTH, MONTHLY, TWO_WEEK, WEEKLY, DAILY
		}

		public class ColumnMap
		{
			public string valueColumn { get; set; }
			public bool addDateDim { get; set; }
			public List<DimInfo> dims { get; set; }
		}

		public class DimInfo
		{
			public string name { get; set; }
			public int dim { get; set; }
		}

		public class KpiModel
		{
			public int id { get; set; }
			public int period { get; set; }
			public int order { get; set; }
			public int project { get; set; }
			public int parent { get; set; }
			public string name { get; set; }
			public string desc { get; set; }
			public string start { get; set; }
			public string end { get; set; }
			public int? link { get; set; }
			public string dataMode { get; set; }
			public string aggregation { get; set; }
			public double weight { get; set; }
			public List<KpiModel> kpis { get; set; }

			public List<DimentionModel> dims { get; set; }
			public decimal? value { get; set; }

			public KpiModel()
			{
			}

			/// <summary>
			/// A null Period defaults to 1 (YEARLY) and a null Weight defaults to 1.0. The value,
			/// kpis and dims fields are left unset.
			/// </summary>
			public KpiModel(kpi_Kpis m)
			{
				this.id = m.Id;
				this.name = m.Name;
				this.desc = m.Desc;
				this.parent = m.Parent;
				this.order = m.rowOrder;
				this.period = m.Period ?? 1;
				this.weight = m.Weight ?? 1.0;
				this.aggregation = m.Aggregation;
				this.start = CommonUtils.PersianDateString(m.Start);
				this.end = CommonUtils.PersianDateString(m.End);
				this.link = m.Link;
				this.dataMode = m.DataMode;
			}
		}

		public class DimentionModel
		{
			public DimentionModel()
			{
			}

			public DimentionModel(kpi_Dimentions item)
			{
				this.id = item.Id;
				this.name = item.Name;
				this.desc = item.Desc;
			}

			public int id { get; set; }
			public string name { get; set; }
			public string desc { get; set; }
		}
	}
}
