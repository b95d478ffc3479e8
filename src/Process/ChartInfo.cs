/*
 * Builds an in-memory description of a chart from a tbl_Charts row. Scalar columns are copied
 * straight across, and the Hierarchies, Measurs, Kpis, SeriesLevel and Provisions columns are
 * parsed from JSON text into lists. The int overload loads the row by id, takes its first linked
 * data source id (0 when there is none) and hands both to the row overload. GetFormulaOfDimention
 * and GetAllHierarchyInfo then treat Hierarchies, SeriesLevel and Where as one pool of
 * HierarchyInfo entries, visited in that fixed order. A list whose column is null stays null
 * rather than empty, so readers of these properties must check for null.
 */
using EDMs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace BLL.Process
{

    public class ChartInfo
    {
        public int Id { get; set; }
        public string Title { get; set; }

        public string Detail { get; set; }
        public string CubeName { get; set; }

        public string Description {
            get;set;
        }
        public List<string> Measurs { get; set; }
        public List<string> Kpis { get; set; }
        public List<HierarchyInfo> Hierarchies { get; set; }
        public List<HierarchyInfo> Where { get; set; }
        public List<HierarchyInfo> SeriesLevel { get; set; }
        public int? DataSourceId { get; set; }
        public int Version { get; set; }

        /// <summary>
        /// apiKey and ExportApi have private setters, so outside this class they are only filled by
        /// GetChartInfo.
        /// </summary>
        public Guid apiKey { get; private set; }

        public bool ExportApi { get; private set; }
        public int Type
        {
            get; set;
        }

        /// <summary>
        /// dsId is used as given and is not checked against the chart. A null barChart throws
        /// SolmerioException.
        /// </summary>
        public static ChartInfo GetChartInfo(EDMs.tbl_Charts barChart, int dsId)
        {
            ChartInfo res = new ChartInfo();
            if (barChart == null)
            {
                throw new SolmerioException("Chart Not Found", "Chart Id dosnt exist.");
            }
            else
            {
                var den = new DashboardAppDataEntities();
                var chart = den.tbl_Charts.Find(barChart.Id);
                res.DataSourceId = dsId;
                res.CubeName = barChart.CubeName;
                res.Id = barChart.Id;
                res.Detail = barChart.Detail;
                res.Title = barChart.Name;
                res.Description = barChart.Description;
                res.Version = barChart.Version;
                res.apiKey = barChart.ApiKey;
                res.ExportApi = barChart.ExportApi;
                res.Type = barChart.Type;
                // The serializer maps each JSON object onto the public settable properties of
                // HierarchyInfo; for example [{"Name":"Year","formula":"f"}] becomes one entry
                // with Name "Year" and formula "f".
                System.Web.Script.Serialization.JavaScriptSerializer jsonHelper = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Each column is parsed only when it is non-null; a null column leaves the
                // matching list null, not empty.
                if (barChart.Hierarchies != null)
                {
                    res.Hierarchies = (List<HierarchyInfo>)jsonHelper.Deserialize(barChart.Hierarchies, typeof(List<HierarchyInfo>));
                }
                if (barChart.Measurs != null)
                {
                    res.Measurs = (List<string>)jsonHelper.Deserialize(barChart.Measurs, typeof(List<string>));
                }
                if (barChart.Kpis != null)
                {
                    res.Kpis = (List<string>)jsonHelper.Deserialize(barChart.Kpis, typeof(List<string>));
                }

                if (barChart.SeriesLevel != null)
                {
                    res.SeriesLevel = (List<HierarchyInfo>)jsonHelper.Deserialize(barChart.SeriesLevel, typeof(List<HierarchyInfo>));
                }

                // The Provisions column feeds the Where property, so the column and property names
                // differ.
                if (barChart.Provisions != null)
                {
                    res.Where = (List<HierarchyInfo>)jsonHelper.Deserialize(barChart.Provisions, typeof(List<HierarchyInfo>));
                }
                return res;
            }
        }
        /// <summary>
        /// If no chart has this id, barChart is null and the next line throws
        /// NullReferenceException before the SolmerioException check can run.
        /// </summary>
        public static ChartInfo GetChartInfo(int chartId)
        {
            // The call below stays inside the using block, so the row and its tbl_DataSources are
            // read while the context is still open.
            using (var den = new DashboardAppDataEntities())
            {
                var barChart = den.tbl_Charts.Where(m => m.Id == chartId).FirstOrDefault();
                // The cast to int? lets ?. yield null when the chart has no data sources, and ??
                // turns that into 0. Only the first linked source is used; a chart with no sources
                // gets dsId 0.
                var dsId = (int?)barChart.tbl_DataSources.FirstOrDefault()?.Id ?? 0;
                return GetChartInfo(barChart, dsId);
            }
        }

        /// <summary>
        /// Searches Hierarchies, then SeriesLevel, then Where, and returns the formula of the first
        /// entry whose Name equals dim by case-sensitive string Equals; "" means no list holds a
        /// match. If "Year" is in both Hierarchies and Where, the Hierarchies formula wins. A match
        /// whose formula is null returns null and ends the search.
        /// </summary>
        public string GetFormulaOfDimention(string dim)
        {
            HierarchyInfo h = null;
            if (this.Hierarchies != null)
            {
                h = this.Hierarchies.FirstOrDefault(m => m.Name.Equals(dim));
            }
            if (h != null)
            {
                return h.formula;
            }

            // h is still null here, because a match in Hierarchies has already returned, so the
            // check below only passes on a match in SeriesLevel.
            if (this.SeriesLevel != null)
            {
                h = this.SeriesLevel.FirstOrDefault(m => m.Name.Equals(dim));
            }
            if (h != null)
            {
                return h.formula;
            }

            if (this.Where != null)
            {
                h = this.Where.FirstOrDefault(m => m.Name.Equals(dim));
            }
            if (h != null)
            {
                return h.formula;
            }

            return "";
        }

        /// <summary>
        /// Returns a new list, never null, holding Hierarchies, then SeriesLevel, then Where; null
        /// lists are skipped and duplicates are kept. The elements are the chart's own objects, so
        /// editing them changes the chart's entries.
        /// </summary>
        public List<HierarchyInfo> GetAllHierarchyInfo()
        {
            List<HierarchyInfo> hierarchyInfos = new List<HierarchyInfo>();
            if (this.Hierarchies != null)
            {
                hierarchyInfos.AddRange(this.Hierarchies);
            }
            if (this.SeriesLevel != null)
            {
                hierarchyInfos.AddRange(this.SeriesLevel);
            }
            if (this.Where != null)
            {
                hierarchyInfos.AddRange(this.Where);
            }
            return hierarchyInfos;
        }
    }
}
