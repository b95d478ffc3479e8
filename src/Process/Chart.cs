/*
 * Reads, lists, creates, versions, deletes, clones and signs chart rows in tbl_Charts, and doubles
 * as an in-memory chart descriptor built from a row. The permission query keeps only current
 * charts (LastVersionChartId null) and pairs each with one permission record. Update snapshots the
 * old state: when series levels, hierarchies or provisions differ under isEqual, a copy pointing
 * back through LastVersionChartId is added and the live row's Version goes up, and a JSON copy is
 * always written to tbl_Versions. Each method opens its own context, and changes persist only at
 * its SaveChanges calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using EDMs;
using System.Web.Script.Serialization;
using System.Collections;
using System.Text.RegularExpressions;
using BLL.Security;
using BLL.Process.NotificationMnagaer;
using Newtonsoft.Json;

namespace BLL.Process
{
    public class Chart
    {
        /// <summary>
        /// Pairs a chart row with the single permission record chosen for it by
        /// GetChartWithPermission.
        /// </summary>
        public class ChartPermission
        {
            public tbl_Charts chart { get; set; }
            public Permissions.ObjectPemission permissions { get; set; }
        }
        /// <summary>
        /// Forwards to GetChartWithPermission with a permission value of 2, passing the search text
        /// and parent role through unchanged.
        /// </summary>
        public static List<ChartPermission> GetChartWithEditPermission(int? packageId, string username,string query = null , int parentRole = 0)
        {
            return GetChartWithPermission(packageId, username, 2, query , parentRole);
        }

        /// <summary>
        /// Loads candidate charts, fetches object-type-1 permissions for their ids, then joins them
        /// back. A chart with no permission record in the result is left out of the returned list.
        /// </summary>
        private static List<ChartPermission> GetChartWithPermission(int? packageId, string username, int permission, string query = null , int parentRole = 0)
        {
            var dbApp = new EDMs.DashboardAppDataEntities();
            IEnumerable<tbl_Charts> charts;

            if (string.IsNullOrEmpty(query))
            {
                // Without a search text the package filter applies: a null packageId selects
                // charts whose PackageId is null or 0, otherwise only that package's charts, and
                // trashed charts are excluded.
                charts = dbApp.tbl_Charts.Where(m => m.LastVersionChartId == null ).Where(m => (packageId == null ? (m.PackageId == null || m.PackageId == 0) : m.PackageId == packageId) && !m.Trash)
                    .ToList();
            }
            else
            {
                // With a search text the package is ignored; names match case-insensitively by
                // substring, and the text "*" matches every non-trashed current chart.
                charts = dbApp.tbl_Charts.Where(m => m.LastVersionChartId == null).Where(m => !m.Trash && (m.Name.ToLower().Contains(query.ToLower()) || query == "*"))
                     .ToList();
            }
            List<Permissions.ObjectPemission> pechartPermission2;
            // A nonzero parentRole looks up that role's permissions instead of the user's.
            if(parentRole != 0)
            {
                pechartPermission2 = BLL.Security.Permissions.getObjectPemissions(
                    1,
                    charts.Select(m => m.Id).ToList(),
                    new List<int>() { parentRole });
            }
            else
            {
                pechartPermission2 = BLL.Security.Permissions.getObjectPemissions(
                    1,
                    charts.Select(m => m.Id).ToList(),
                    username);
            }
                

            // Grouping by Id keeps the first permission record per chart, so duplicate records for
            // one chart yield one entry.
            return pechartPermission2.GroupBy(m => m.Id)
                        .Select(m => m.FirstOrDefault())
                        .Select(m => new ChartPermission()
                        {
                            chart = charts.First(c => c.Id == m.Id),
                            permissions = m
                        })
                        .ToList();

        }
        public int Id { get; set; }
        public string Name { get; set; }
        public string CubeName { get; set; }
        public string Measurs { get; set; }
        public string Kpis { get; set; }
        public string Hierarchies { get; set; }
        public string Provisions { get; set; }
        public string SeriesLevel { get; set; }
        public int Type { get; set; }
        public int DataSourceId { get; set; }
        public string Detail { get; set; }
        public string Description { get; set; }
        public int Version { get; set; }
        /// <summary>
        /// Set only by the full constructor; a null key from the row becomes Guid.Empty.
        /// </summary>
        public Guid ApiKey { get; }
        public bool isCustom { get; set; }
        /// <summary>
        /// x_ becomes Id and xTitleFarsi becomes Name; DataSourceId is not set here and is filled
        /// by the caller, as GetChart does.
        /// </summary>
        public Chart(int x_, string xTitleFarsi, string xCubeName,
            string xMeasurs, string xSeriesLevel, string xKpis, string xHierarchies, string xProvisions, int xType, bool isCustom, string xDetail, string Description, int version ,Guid? apiKey)
        {
            Id = x_;
            Name = xTitleFarsi;
            CubeName = xCubeName;
            Measurs = xMeasurs;
            Kpis = xKpis;
            Hierarchies = xHierarchies;
            Provisions = xProvisions;
            Type = xType;
            Detail = xDetail;
            SeriesLevel = xSeriesLevel;
            this.Description = Description;
            this.Version = version;
            this.ApiKey = apiKey??Guid.Empty;
            this.isCustom = isCustom;
        }


        /// <summary>
        /// Sets only Id and Type; every string property stays null and ApiKey stays Guid.Empty.
        /// </summary>
        public Chart(int x_, int xType)
        {
            Id = x_;
            Type = xType;
        }
        /// <summary>
        /// Values compared with tbl_Charts.Type, for example GetChartList(TYPE_PIE) returns charts
        /// whose Type is 2.
        /// </summary>
        public const int TYPE_BAR = 1;
        public const int TYPE_PIE = 2;
        public const int TYPE_LINE = 3;
        public const int TYPE_GAUGE = 4;
        public const int TYPE_TABLE = 5;
        public const int TYPE_MAP = 6;
        public const int TYPE_USER_CONTROL = 7;
        public const int TYPE_RADAR = 8;
        public const int TYPE_TREE = 9;


        /// <summary>
        /// Returns null when the chart is missing or trashed. DataSourceId takes the Id of the
        /// first linked datasource, or -1 when the chart has none.
        /// </summary>
        public static Chart GetChart(int? chartId)
        {
            var dbApp = new _Manager().DashboardManager;
            var dd = dbApp.tbl_Charts
                 .FirstOrDefault(c => c.Id == chartId && !c.Trash);

            return dd == null ? null : new Chart(dd.Id, dd.Name, dd.CubeName, dd.Measurs, dd.SeriesLevel, dd.Kpis,
                dd.Hierarchies, dd.Provisions, dd.Type, dd.IsCustom, dd.Detail, dd.Description, dd.Version, dd.ApiKey)
            { DataSourceId = (int)(dd.tbl_DataSources.FirstOrDefault()?.Id ?? -1) };
        }

        /// <summary>
        /// A type of -1 returns every row; AsEnumerable makes the type filter run in memory after
        /// all rows load, and trashed and older-version rows are not filtered out.
        /// </summary>
        public static List<Chart> GetChartList(int type = -1)
        {
            var charts = new _Manager().DashboardManager.tbl_Charts.AsEnumerable()
                .Where(r => type == -1 || r.Type == type)
                .Select(r => new Chart(r.Id, r.Name, r.CubeName, r.Measurs, r.SeriesLevel, r.Kpis, r.Hierarchies, r.Provisions, r.Type, r.IsCustom, r.Detail,
                 r.Description, r.Version, r.ApiKey)).ToList();
            return charts == null ? null : charts;
        }

        /// <summary>
        /// Builds a new row with a fresh ApiKey, both UserId and OwnerUser set to userId, and
        /// LastModifiedTime set to now.
        /// </summary>
        public static tbl_Charts Insert(int xType, bool isCustom, string xTitleFarsi, string xMeasurs, string xSeriesLevel, string xKpis,
            string xHierarchies, string xProvisions, string xCubeName, string xDetail, int DataSourceId, string Desc, int? userId, string chartUniquename, int? PackageId = null, bool apiExport = false)
        {
            
            var dbApp = new _Manager().DashboardManager;

            var c = new tbl_Charts()
            {
                CubeName = xCubeName,
                Detail = xDetail,
                Hierarchies = xHierarchies,
                Measurs = xMeasurs,
                Provisions = xProvisions,
                Kpis = xKpis,
                Name = xTitleFarsi,
                Type = xType,
                IsCustom = isCustom,
                SeriesLevel = xSeriesLevel,
                Description = Desc,
                UserId = userId,
                OwnerUser = userId,
                LastModifiedTime = DateTime.Now,
                Uniquename = chartUniquename,
                ExportApi = apiExport,
                ApiKey = Guid.NewGuid(),
                PackageId = PackageId
            };
            dbApp.SaveChanges();
            dbApp.tbl_Charts.Add(c);
            // A datasource link is added only for a positive id; it is looked up by its long key.
            if (DataSourceId >0)
            {
                c.tbl_DataSources.Add(dbApp.tbl_DataSources.Find((long)DataSourceId));
            }
            // This save writes the chart row together with its datasource link.
            dbApp.SaveChanges();

            return c;
        }

        /// <summary>
        /// Compares two JSON lists of HierarchyInfo regardless of element order, by UniqueName for
        /// OLAP sources and by formula otherwise. For example, ["a","b"] and ["b","a"] by key
        /// compare equal.
        /// </summary>
        private static bool isEqual(string o, string n, bool isOlap)
        {
            var oo = JsonConvert.DeserializeObject<List<HierarchyInfo>>(o);
            var nn = JsonConvert.DeserializeObject<List<HierarchyInfo>>(n);

            if (oo == null && nn == null)
            {
                return true;
            }

            // Also separates null from empty: JSON null against "[]" gives null versus 0, so the
            // result is false.
            if (oo?.Count != nn?.Count)
            {
                return false;
            }

            // Sorting both lists by the same key lets the loop compare them position by position.
            oo = oo?.OrderBy(m => isOlap ? m.UniqueName : m.formula).ToList() ?? new List<HierarchyInfo>();
            nn = nn?.OrderBy(m => isOlap ? m.UniqueName : m.formula).ToList() ?? new List<HierarchyInfo>();

            for (int i = 0; i < oo.Count; i++)
            {
                var mm = oo[i];
                var mn = nn[i];
                bool b = true;
                if (isOlap)
                {

                    b= mm.UniqueName.Equals(mn.UniqueName) ;
                }
                else
                {
                    b= mm.formula.Equals(mn.formula);
                }
                if (!b)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns null when no chart has this id. Otherwise it may add a snapshot row, always adds
        /// a tbl_Versions entry, overwrites the chart's fields and saves everything in one
        /// SaveChanges.
        /// </summary>
        public static tbl_Charts Update(int id,
            string name,
            string desc,
            int type,
            bool isCustom,
            string measurs,
            string seriesLevel,
            string kpis,
            string hierarchies,
            string provisions,
            string cubeName,
            string detail,
            int? userId,
            int? datasourceId, 
            bool apiExport)
        {
            var dbApp = new _Manager().DashboardManager;
            var c = dbApp.tbl_Charts.Find(id);



            if (c == null) return null;
            // The first linked datasource decides whether hierarchies are compared by UniqueName
            // (MsOlap) or by formula.
            var isOlap= (c.tbl_DataSources?.FirstOrDefault()?.Type == DataSources.Types.MsOlap);

            // A change in any of series levels, hierarchies or provisions counts as a change of
            // order and triggers the snapshot.
            bool changeingOrder = !isEqual(c.SeriesLevel, seriesLevel,isOlap) || !isEqual(c.Hierarchies, hierarchies,isOlap) || !isEqual(c.Provisions, provisions,isOlap);

            if (changeingOrder)
            {
                // The snapshot copies the pre-edit fields and points back to the live chart
                // through LastVersionChartId, which keeps it out of GetChartWithPermission's
                // results.
                var cc = new tbl_Charts()
                {
                    LastVersionChartId = id,
                    CubeName = c.CubeName,
                    Description = c.Description,
                    Detail = c.Detail,
                    Hierarchies = c.Hierarchies,
                    Kpis = c.Kpis,
                    LastModifiedTime = c.LastModifiedTime,
                    Measurs = c.Measurs,
                    Name = c.Name,
                    OwnerUser = c.OwnerUser,
                    PackageId = c.PackageId,
                    Provisions = c.Provisions,
                    SeriesLevel = c.SeriesLevel,
                    Trash = c.Trash,
                    Type = c.Type,
                    IsCustom = c.IsCustom,
                    Uniquename = c.Uniquename,
                    UserId = c.UserId,
                    Version = c.Version,
                    ExportApi = c.ExportApi,
                };

                var lastDataSource = c.tbl_DataSources.FirstOrDefault();
                if (lastDataSource != null)
                {
                    // The snapshot shares the live chart's first datasource, so it keeps pointing
                    // at the same data after the live chart's links are replaced.
                    cc.tbl_DataSources.Add(lastDataSource);
                }

                dbApp.tbl_Charts.Add(cc);
                
                // The live row keeps its Id and gets the next Version, so references to the chart
                // follow the newest state.
                c.Version = c.Version + 1;
            }
            // Written on every update, whether or not a snapshot was made, with Action 0 and Type
            // 1.
            var je = new tbl_Versions()
            {
                Action = 0,
                date = DateTime.Now,
                ObjectId = c.Id,
                Type = 1,
                user = userId,
            };

            // Serialized before the new values are assigned, so it holds the pre-edit fields; when
            // a snapshot was made, Version is already the incremented value.
            je.Content = JsonConvert.SerializeObject(new
            {
                c.ApiKey,
                c.CubeName,
                c.Description,
                c.ExportApi,
                c.Hierarchies,
                c.Id,
                c.IsCustom,
                c.Kpis,
                c.LastModifiedTime,
                c.LastVersionChartId,
                c.Measurs,
                c.Name,
                c.OwnerUser,
                c.PackageId,
                c.Provisions,
                c.SeriesLevel,
                c.Trash,
                c.Type,
                c.Uniquename,
                c.UserId,
                c.Version,
                c.Detail,
            });

            dbApp.tbl_Versions.Add(je);

            c.Name = name;
            c.Description = desc;
            c.CubeName = cubeName;
            c.Detail = detail;
            c.Hierarchies = hierarchies;
            c.Measurs = measurs;
            c.Provisions = provisions;
            c.Kpis = kpis;
            c.Type = type;
            c.IsCustom = isCustom;
            c.SeriesLevel = seriesLevel;
            c.UserId = userId;
            c.LastModifiedTime = DateTime.Now;
            c.ExportApi = apiExport;

            // Datasource links are replaced, not merged: a null, zero or negative datasourceId
            // leaves the chart with none.
            c.tbl_DataSources.Clear();
            if (datasourceId > 0)
            {
                c.tbl_DataSources.Add(dbApp.tbl_DataSources.Find((long?)datasourceId));
            }


            dbApp.SaveChanges();
            return c;
        }

        /// <summary>
        /// Saves the page link first, then sends two notifications for the page: event 2 with IsAdd
        /// set, then event 0, both naming the chart.
        /// </summary>
        public static tbl_Menu_Chart addChartToPage(int chartId, int pageId , Log.LogManager.RouteInfo routeInfo)
        {
            var dbApp = new _Manager().DashboardManager;

            var tmd = new tbl_Menu_Chart() { tbl_Menus = dbApp.tbl_Menus.Find(pageId), tbl_Charts = dbApp.tbl_Charts.Find(chartId), ChartId = chartId , MenuId =  pageId};

            dbApp.tbl_Menu_Chart.Add(tmd);

            dbApp.SaveChanges();

            NotificationEventManager.Instance.notifyEvent(pageId, 2, new NotificationEventManager.GetDashboardMessage(pageId,chartId) { IsAdd = true },routeInfo);
            NotificationEventManager.Instance.notifyEvent(pageId, 0, new NotificationEventManager.GetDashboardMessage(pageId ,chartId),routeInfo);

            return tmd;
        }

        /// <summary>
        /// Removes the link by its own id and returns the chart id it pointed to, or 0 when no link
        /// has that id.
        /// </summary>
        public static int removeChartToPage(int ChartInPageId, int pageId)
        {
            var dbApp = new _Manager().DashboardManager;

            var tmd = dbApp.tbl_Menu_Chart.Find(ChartInPageId);

            if (tmd != null)
            {
                dbApp.tbl_Menu_Chart.Remove(tmd);
                dbApp.SaveChanges();

            }

            return tmd?.ChartId ?? 0;
        }
        /// <summary>
        /// A permanent delete removes the row and its role-permission rows for the chart; otherwise
        /// the row is only flagged as trashed.
        /// </summary>
        public static void Delete(int Id , string username , bool permanent = false , Log.LogManager.RouteInfo routeInfo = null)
        {
            var dbApp = new EDMs.DashboardAppDataEntities();
            var c = dbApp.tbl_Charts.Find(Id);
            if (c == null) return;
            // The check runs only after the chart is found, so a missing Id returns silently.
            if (!Permissions.HasPermissionForAction(Permissions.Types.Chart, Id, Permissions.Actions.Delete, username, null))
            {
                throw new Exception(string.Format("شما مجوز پاک کردن نمودار <b>{0}</b> را ندارید", c.Name));
            }
            if (permanent)
            {
                dbApp.tbl_Charts.Remove(c);
                var perList = dbApp.security_PermissionsInRoles.Where(r => r.ObjectId == Id && r.ObjectType == Permissions.Types.Chart).ToList();
                if (perList != null)
                {
                    dbApp.security_PermissionsInRoles.RemoveRange(perList);
                }
            }
            else
            {
                c.Trash = true;
            }
            // The log entry records the chart's fields before SaveChanges and receives the same
            // context.
            BLL.Log.LogManager.Instance.Log(routeInfo, "Charts", "Delete", "Ok", c.Id.ToString(), new
            {
                c.Id,
                c.Name,
                c.Detail,
                c.SeriesLevel,
                c.Hierarchies,
                c.Measurs,
                c.Provisions,
                c.PackageId,
                c.OwnerUser,
                c.Type
            }, dbApp);
            dbApp.SaveChanges();
        }

        /// <summary>
        /// Copies a chart under a new unique name with a new ApiKey. Depending on setInPages it
        /// also places the copy on the source's pages, and it always duplicates the source's role
        /// permissions. Version, ExportApi, UserId and LastModifiedTime are not copied.
        /// </summary>
        public static tbl_Charts Clone(int id ,bool setInPages= true)
        {
            var dbApp = new EDMs.DashboardAppDataEntities();
            var c = dbApp.tbl_Charts.Find(id);
            var perList = dbApp.security_PermissionsInRoles.Where(r => r.ObjectId == id && r.ObjectType == Permissions.Types.Chart).ToList();

            tbl_Charts newChart = new tbl_Charts();
            // Strips an existing copy suffix, with any trailing number, and then re-appends the
            // suffix, so copying a copy does not stack suffixes.
            var name = (Regex.Replace(c.Name, " - تکرار\\s*\\d*\\s*$", "") + " - تکرار");


            var framename = name;
            int j = 1;

            // Appends " 1", " 2" and so on until no chart has the name: if the base name and " 1"
            // exist, the copy gets " 2". Trashed charts count too.
            while (dbApp.tbl_Charts.Any(m => m.Name.Equals(name)))
            {
                name = framename + " " + j;
                j++;
            }
            newChart.Name = name;
            newChart.Uniquename = c.Uniquename;
            newChart.Provisions = c.Provisions;
            newChart.SeriesLevel = c.SeriesLevel;
            newChart.Type = c.Type;
            newChart.IsCustom = c.IsCustom;
            newChart.Measurs = c.Measurs;
            newChart.Kpis = c.Kpis;
            newChart.Hierarchies = c.Hierarchies;
            newChart.Detail = c.Detail;
            newChart.Description = c.Description;
            newChart.CubeName = c.CubeName;
            newChart.PackageId = c.PackageId;
            newChart.OwnerUser = c.OwnerUser;
            newChart.Trash = c.Trash;
            newChart.ApiKey = Guid.NewGuid();

            dbApp.tbl_Charts.Add(newChart);

            // The alerts inside chartProp in the Detail JSON have their Id reset to 0 in the copy;
            // without chartProp the Detail stays as copied.
            JavaScriptSerializer jsLib = new JavaScriptSerializer();
            var chartdata = (IDictionary)jsLib.DeserializeObject(c.Detail);
            if (chartdata.Contains("chartProp"))
            {
                if (((Dictionary<string, object>)chartdata["chartProp"]).ContainsKey("alerts"))
                {
                    foreach (var item in ((Dictionary<string, object>)chartdata["chartProp"])["alerts"] as object[])
                    {
                        if (((Dictionary<string, object>)item).ContainsKey("Id"))
                            ((Dictionary<string, object>)item)["Id"] = 0;
                    }
                }
                newChart.Detail = jsLib.Serialize(chartdata);
            }
            try
            {
                // The first save gives the copy its database Id, which the page links and
                // permission rows below need; the Sign is computed after that.
                dbApp.SaveChanges();
                newChart.Sign = Integrity.Instance.CalcSign(newChart);

            }
            catch (Exception)
            {
                throw;
            }
            // The copy links to the same datasource entities as the source.
            foreach (var dc in c.tbl_DataSources)
                newChart.tbl_DataSources.Add(dc);

            if (setInPages)
            {
                // One new page link is added for each page the source chart appears on.
                foreach (var page in c.tbl_Menu_Chart)
                {
                    tbl_Menu_Chart newP = new tbl_Menu_Chart();
                    newP.ChartId = newChart.Id;
                    newP.MenuId = page.MenuId;
                    dbApp.tbl_Menu_Chart.Add(newP);

                }
            }

            if (perList != null && perList.Count > 0)
            {
                // Each permission row is duplicated with the same action, role and type, pointing
                // at the copy's Id.
                foreach (var p in perList)
                {
                    var np = new security_PermissionsInRoles();
                    np.Action = p.Action;
                    np.RoleId = p.RoleId;
                    np.ObjectType = p.ObjectType;
                    np.ObjectId = newChart.Id;
                    dbApp.security_PermissionsInRoles.Add(np);
                }
            }
            // Persists the Sign, datasource links, page links and permissions.
            dbApp.SaveChanges();
            return newChart;
        }

        public static void setSign(int id)
        {
            using (var dbApp = new EDMs.DashboardAppDataEntities())
            {

                var newChart = dbApp.tbl_Charts.Find(id);
                newChart.Detail = newChart.Detail.Replace("<", @"\u003c").Replace(">", @"\u003e");
                newChart.Sign = Integrity.Instance.CalcSign(newChart);
                dbApp.SaveChanges();
            }
        }

        
    }
}
