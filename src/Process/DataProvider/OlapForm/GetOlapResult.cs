/*
 * Runs a chart's MDX query against an Analysis Services cube and turns the returned cell set into
 * one JSON document for the client. It also serves chart metadata and member-to-hierarchy lookups.
 * A caller builds the object for a user and must call SetChartInfo before getResult, GetChart or
 * GetHierarchyByMembername, because all three read ChartInfo; SetGlobalFilters supplies the list
 * that is handed to MdxEngine. getResult opens a connection, has MdxEngine build the query, loads
 * cube metadata from CubeCacher, runs the query and splits the column tuples into plain measures
 * and KPI parts. The rows then yield per-row measure values, per-row KPI quadruples, optional
 * column summaries and labels, all serialized together in one anonymous object.
 */
using static BLL.Process.AnalysisHelper;
using BLL.Security;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.AnalysisServices.AdomdClient;
using System.Text.RegularExpressions;
using static BLL.Log.LogManager;
using BLL.Process.DataSource;
using System.Threading;
using System.Threading.Tasks;
using CubeInfo = BLL.Process.AnalysisHelper.DataObjects.CubeInfo;

namespace BLL.Process.DataProvider.OlapForm
{
    public class GetOlapResult : IData
    {
        /// <summary>
        /// Set by SetChartInfo. It supplies the data source id, cube name and hierarchy lists that
        /// every query method reads, so it must be set before any of them runs.
        /// </summary>
        public ChartInfo ChartInfo;
        private string Username;
        private ResultRow[] resultRows;
        private EDMs.security_Users user;
        private Security.Users.EditUserModel userDetail;
        /// <summary>
        /// Passed unchanged to MdxEngine in getResult, and stays null unless SetGlobalFilters is
        /// called.
        /// </summary>
        private List<Security.UsersProperty> globalFilter;
        CancellationToken cancellationToken;
        /// <summary>
        /// Filled by getResult with one entry per MdxEngine Where group, each holding that group's
        /// members sorted ascending and an empty Key, and returned in the JSON.
        /// </summary>
        public List<UsersProperty> FinalWhereList { get; set; }

        /// <summary>
        /// Looks up the user once by name; that user's language later picks the connection string
        /// for each query. When resultRows is given, getResult computes column summaries for it.
        /// </summary>
        public GetOlapResult(string Username, ResultRow[] resultRows = null)
        {
            this.Username = Username;
            this.resultRows = resultRows;
            user = Security.Users.getUserByUsername(Username);
            userDetail = new Security.Users.EditUserModel(user);
        }


        public void SetChartInfo(ChartInfo ChartInfo, CancellationToken cancellationToken)
        {
            this.cancellationToken = cancellationToken;
            this.ChartInfo = ChartInfo;
        }

        public void SetGlobalFilters(List<UsersProperty> list)
        {
            this.globalFilter = list;
        }


        /// <summary>
        /// Builds and runs the chart's MDX and returns the JSON result. FilterStack and
        /// userVariable go to MdxEngine.GetMdx, and FilterStack is read again at the end to produce
        /// readable filter labels. Timings are taken in DateTime ticks and reported in milliseconds
        /// by dividing by 10000, since one tick is 100 nanoseconds.
        /// </summary>
        public async Task<string> getResult(Stack<KeyValue> FilterStack, List<UsersProperty> userVariable, RouteInfo routeInfo, ChartDataModel dataModel)
        {
            var startMdx = DateTime.Now.Ticks;
            var mdxCommand = "";
            var JavaScriptSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            DataSourceAddMsOlap datasource = new DataSourceAddMsOlap(ChartInfo.DataSourceId, routeInfo);
            DataSources.GetImpersonateConnection(datasource.Username, datasource.Password);
            var conn = new Microsoft.AnalysisServices.AdomdClient.AdomdConnection(datasource.GetConnectionString(userDetail.Lang));

            conn.Open();

            // The engine needs the open connection and must be initialised with init before GetMdx
            // is called.
            var mdx = new MdxEngine(conn, ChartInfo, Username, globalFilter);
            await mdx.init(routeInfo);
            var alg = (CubeCacher.Instance);
            // Cube metadata (KPIs, hierarchies, levels, named sets) comes from the shared
            // CubeCacher; a null DataSourceId is passed as 0.
            CubeInfo ci = (await alg.getCube(conn, ChartInfo.DataSourceId??0,  ChartInfo.CubeName, Username, routeInfo));

            bool hasDrilldown = false;
            var doShowNulls = false;
            // GetMdx reports through the ref flags whether the query is a drilldown; hasDrilldown
            // later sets canDrill to false on every row.
            mdxCommand = mdx.GetMdx(FilterStack, ref hasDrilldown , ref doShowNulls , userVariable);
            var endMdx = DateTime.Now.Ticks - startMdx;
            
            var startQuery = DateTime.Now.Ticks;
            

            #region create list of filters
            
            // Sorting makes each member list independent of the order in which the filter members
            // were picked.
            FinalWhereList = mdx.Where.Select(m =>
            {
                var selectedMembers = m.OrderBy(n => n).ToList();
                return new UsersProperty()
                {
                    Key = "",
                    Value = selectedMembers.ToList()
                };
            }).ToList();

            // Reopens the connection if the engine or cube cache calls above left it closed, so
            // the command below runs on an open connection.
            if (conn.State == ConnectionState.Closed)
            {
                conn.Open();
            }

            Microsoft.AnalysisServices.AdomdClient.AdomdCommand comm = conn.CreateCommand();
            comm.CommandText = mdxCommand;

            Microsoft.AnalysisServices.AdomdClient.CellSet st;

            try
            {
                // Axis 0 of the cell set holds the column tuples (measures and KPI parts) and axis
                // 1 holds the row tuples; cells are addressed as Cells[column, row].
                st = comm.ExecuteCellSet();
            }
            catch (Exception  ex)
            {
                // A failed execution surfaces as an exception whose message carries the generated
                // MDX text.
                throw new Exception("Command = " + mdxCommand);
            }
                
            
            var endQuery = DateTime.Now.Ticks - startQuery;
            

            var columns = st.Axes[0].Set.Tuples;
            var rows = st.Axes[1].Set.Tuples;
            #endregion
            var finalResult = new List<string>();
            // With no rows, a result of the same shape is returned with empty captions, data and
            // indicators, but with the real column count, MDX text and timings, so the client can
            // parse it the same way.
            if (rows.Count == 0)
            {
                conn.Close(false);
                return JavaScriptSerializer.Serialize(new
                {
                    columnsDimensionCount = 1,
                    hasValue = true,
                    columns = new
                    {
                        startIndex = 0,
                        defaultlenght = columns.Count,
                        columnParentMember = new string[] { },
                        columnCaptions = new string[] { },
                    },
                    rowsDimensions = new List<DimensionInfo>() { },
                    rows = finalResult,
                    mdxStr = mdxCommand,
                    mdxStrClear = new string[] { },
                    allSelected = true,
                    mdxTime = (endMdx / 10000),
                    queryTime = (endQuery / 10000),
                    dataNew = new
                    {
                        data = new string[][] { new string[] { } },
                        indicators = new string[] { },
                    },
                    data = new
                    {
                        data = new string[][] { new string[] { } },
                        indicators = new string[] { }
                    },
                    jlt = "",// just like titles 
                    mjlt = new string[] { },// member just like titles
                    allIndicatorTitle = new string[] { },
                    allIndicatorNames = new string[] { },

                });
            }
            
            // myMeasures keeps the column positions of plain measures. kpis maps each KPI name to
            // four column positions in the order value, goal, status, trend, with -1 for any part
            // the query did not return.
            var myMeasures = new List<int>();
            var kpis = new Dictionary<string, int[]>();
            for (int i = 0; i < columns.Count; i++)
            {
                string uniqueName = columns[i].Members[0].UniqueName;
                // A column counts as a KPI part only when its unique name ends with a space, then
                // value, trend, status or goal in any case, then a closing bracket.
                var KpiRegex = new Regex(@" (value|trend|status|goal)\]$", RegexOptions.IgnoreCase);
                if (!KpiRegex.IsMatch(uniqueName))
                {
                    myMeasures.Add(i);
                    continue;
                }

                // Example: "[Measures].[Sales Goal]" becomes "Sales Goal]", and the suffix maps to
                // index 1. The name left for lookup is "Sales " with its trailing space, and it
                // must equal a KPI's UniqueName exactly.
                var name = uniqueName.Replace("[Measures].[", "");
                var Index = Regex.Replace(name, ".* (Value|Goal|Trend|status)]", "$1", RegexOptions.IgnoreCase).ToLower().Replace("value", "0").Replace("goal", "1").Replace("status", "2").Replace("trend", "3");
                name = Regex.Replace(name, @"(Value|Goal|Trend|status)\]", "", RegexOptions.IgnoreCase);
                var correctKpi = ci.Kpis.FirstOrDefault(m => m.UniqueName.Equals(name));
                // A column that looks like a KPI part but matches no KPI of the cube is treated as
                // a plain measure.
                if (correctKpi == null)
                {
                    myMeasures.Add(i);
                    continue;
                }

                var myIndex = int.Parse(Index);
                int[] insertPosition;
                // The first part seen for a KPI creates its slot array; later parts of the same
                // KPI fill the same array.
                if (!kpis.ContainsKey(name))
                {
                    insertPosition = new int[] { -1, -1, -1, -1 };
                    kpis[name] = insertPosition;
                }
                else
                {
                    insertPosition = kpis[name];
                }
                insertPosition[myIndex] = i;
            }
            
            var rowDims = new List<DimensionInfo>();
            var data = new List<List<string>>();
            var dataNew = new List<string[][]>();
            var allIndic = new List<string>();
            // The hierarchy of the first row's member gives the single title used for jlt and
            // mjlt; rows is non-empty here because of the early return.
            var sUniqueName = AnalysisHelper.GetHierarchyUniquenameMyMemberUniquename(rows[0].Members[0].UniqueName);
            allIndic.Add(ci.getHierarchy(sUniqueName).Name);
            for (int i = 0; i < rows.Count; i++)
            {
                var dim = new DimensionInfo();
                dim.captions = new List<string>() { rows[i].Members[0].Caption ?? "" };
                dim.values = new List<string>() { rows[i].Members[0].UniqueName ?? "" };
                dim.canDrill = !hasDrilldown;
                var cultureInfo = System.Globalization.CultureInfo.GetCultureInfo("en-US");
                rowDims.Add(dim);
                // Values are formatted with the en-US culture, so decimals use a dot whatever the
                // server culture. There is one string per plain measure, in myMeasures order.
                var rowCells = new string[myMeasures.Count];
                for (int j = 0; j < myMeasures.Count; j++)
                {
                    rowCells[j] = string.Format(cultureInfo, "{0}", st.Cells[myMeasures[j], i].Value);
                }
                data.Add(rowCells.ToList());

                // One four-slot string array per KPI, in the dictionary's enumeration order, which
                // kpiNames below follows as well. Missing parts and null cells become empty
                // strings.
                var rrr = new string[kpis.Count][];
                int index = 0;
                foreach (var item in kpis)
                {
                    rrr[index] = new string[4];
                    rrr[index][0] = item.Value[0] < 0 ? "" : st.Cells[item.Value[0], i].Value?.ToString() ?? "";
                    rrr[index][1] = item.Value[1] < 0 ? "" : st.Cells[item.Value[1], i].Value?.ToString() ?? "";
                    rrr[index][2] = item.Value[2] < 0 ? "" : st.Cells[item.Value[2], i].Value?.ToString() ?? "";
                    rrr[index][3] = item.Value[3] < 0 ? "" : st.Cells[item.Value[3], i].Value?.ToString() ?? "";
                    index++;
                }
                dataNew.Add(rrr);
            }
            // Starts empty; one entry is added for each requested summary whose column name is
            // found.
            List<dv<string,double?, string>> ExtraValues  = (new[] { new dv<string, double?, string>("", 0, "") }).ToList();
            ExtraValues.Clear();
            // Each column is keyed by its members' unique names joined with "-", the form a
            // ResultRow.Name must match.
            var columnsParentName = new string[columns.Count];
            for (int i = 0; i < columns.Count; i++)
            {
                var temp = new List<string>();
                foreach (Member item in columns[i].Members)
                {
                    temp.Add(item.UniqueName);
                }
                columnsParentName[i] = string.Join("-", temp);
            }


            if (resultRows != null)
            {
                foreach (var item in resultRows)
                {
                    // Requests naming a column that is not in this result are skipped and add no
                    // entry.
                    int index = Array.FindIndex(columnsParentName, r => r.Equals(item.Name));
                    if (index != -1)
                    {

                        double? value = null;
                        try
                        {
                            // Type picks the summary: 1 sum, 2 average, 3 row count, 4 minimum, 5
                            // maximum. Example for column values 4, 9, 2: sum 15, average 5, count
                            // 3, minimum 2, maximum 9. Any other type leaves the value null.
                            switch (item.Type)
                            {
                                case 1:
                                    value = 0;
                                    for (int i = 0; i < rows.Count; i++)
                                    {
                                        value += Convert.ToDouble(st.Cells[index, i].Value);
                                    }
                                    break;
                                case 2:
                                    value = 0;
                                    for (int i = 0; i < rows.Count; i++)
                                    {
                                        value += Convert.ToDouble(st.Cells[index, i].Value);
                                    }
                                    // rows.Count is at least one here because of the early return.
                                    value /= rows.Count;
                                    break;
                                case 3:
                                    value = rows.Count;
                                    break;
                                case 4:
                                    // Minimum and maximum start from the first row's value and
                                    // compare against every row, the first one included.
                                    value = Convert.ToDouble(st.Cells[index, 0].Value);
                                    for (int i = 0; i < rows.Count; i++)
                                    {
                                        value = value > Convert.ToDouble(st.Cells[index, i].Value) ? Convert.ToDouble(st.Cells[index, i].Value) : value;
                                    }
                                    break;
                                case 5:
                                    value = Convert.ToDouble(st.Cells[index, 0].Value);
                                    for (int i = 0; i < rows.Count; i++)
                                    {
                                        value = value < Convert.ToDouble(st.Cells[index, i].Value) ? Convert.ToDouble(st.Cells[index, i].Value) : value;
                                    }
                                    break;
                            }
                        }
                        catch (Exception)
                        {
                            // A cell that cannot be converted to a double makes this summary null
                            // instead of failing the whole result; the entry is still added.
                            value = null;
                        }

                        ExtraValues.Add(new dv<string, double?, string>(item.Name, value, item.Type.ToString()));
                    }
                }
            }






            var hierarchyLabels = new List<string>();

            // Builds one label list for the chart's hierarchies. A named set adds its caption and
            // a level adds its name. When getLevel throws, the name is treated as a hierarchy, and
            // each of its levels whose unique name is not "(All)" is added.
            ChartInfo.Hierarchies.ForEach(m =>
            {
                if(conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }

                if (m.IsNamedSet)
                {
                    hierarchyLabels.Add(ci.getNamedSet(m.Name).Caption);
                }
                else
                {
                    try
                    {
                        var level = (ci.getLevel(m.UniqueName));
                        hierarchyLabels.Add(level.Name);
                    }
                    catch (Exception)
                    {


                        var hierarchy = (ci.getHierarchy(m.UniqueName));
                        foreach (var level in hierarchy.Levels)
                        {
                            if (!"(All)".Equals(level.UniqueName))
                            {
                                hierarchyLabels.Add(level.Name);
                            }
                        }



                    }
                }

        });
            // For each plain measure, the unique names and the captions of its column's members
            // are each joined with "-", in the same order as the data cells.
            var allIndicatorNames = new string[myMeasures.Count];
            var allIndicatorTitle = new string[myMeasures.Count];
            for (int j = 0; j < myMeasures.Count; j++)
            {
                var temp = new List<string>();
                var jlt = new List<string>();
                foreach (Member item in columns[myMeasures[j]].Members)
                {
                    jlt.Add(item.UniqueName);
                    temp.Add(item.Caption);
                }
                allIndicatorNames[j] = string.Join("-", jlt);
                allIndicatorTitle[j] = string.Join("-", temp);
            }
            var kpiNames = new List<string>();
            var kpiCaption = new List<string>();
            foreach (var item in kpis)
            {
                // Every key in kpis was matched against ci.Kpis when it was added, so this lookup
                // finds it.
                var temp = ci.Kpis.FirstOrDefault(m => m.UniqueName.Equals(item.Key));
                kpiNames.Add(temp.UniqueName);
                kpiCaption.Add(temp.Name);
            }

            var filterNames = new List<string>();
            // Each filter value is JSON for a list of strings; only the first string is used, and
            // its last bracketed part becomes the label. Example: "[Product].[Color].&[Red]"
            // splits into Product, Color and Red, giving "Red".
            foreach (var item in FilterStack)
            {
                var temp = JavaScriptSerializer.Deserialize<List<string>>(item.value).First();
                var tt = temp.Split(new string[] { "[", "].[", "].&[", "]" }, StringSplitOptions.RemoveEmptyEntries).ToList().Last();
                filterNames.Add(tt);
            }
            // A Stack enumerates the most recent item first, so reversing puts the labels in push
            // order.
            filterNames.Reverse();
            conn.Close(false);
            // Same shape as the empty result, now filled with row dimensions, measure data, KPI
            // quadruples, labels, summaries and the filter list.
            return JavaScriptSerializer.Serialize(new
            {
                columnsDimensionCount = 1,
                hasValue = true,
                columns = new
                {
                    startIndex = 0,
                    defaultlenght = columns.Count,
                    columnParentMember = allIndicatorNames,
                    columnCaptions = hierarchyLabels,
                },
                rowsDimensions = rowDims,
                rows = finalResult,
                mdxStr = mdxCommand,
                mdxStrClear = filterNames,
                allSelected = true,
                mdxTime = (endMdx / 10000),
                queryTime = (endQuery / 10000),
                dataNew = new
                {
                    data = dataNew,
                    indicators = kpiNames,
                },
                data = new
                {
                    data = data,
                    indicators = allIndicatorNames
                },
                jlt = allIndic,// just like titles 
                mjlt = allIndic,// member just like titles
                allIndicatorTitle = kpiCaption,
                allIndicatorNames = allIndicatorTitle,

                ExtraValues = ExtraValues,
                
                FinalWhereList = FinalWhereList

            });
        }
        
        /// <summary>
        /// Returns a chart's definition as JSON, or an "Access Denied!" object when the user lacks
        /// view permission. The chart's saved hierarchy, series and filter lists are stored as JSON
        /// strings. They are rebuilt as FilterHierarchyInfo lists and then reordered by the lists
        /// in ChartInfo, so SetChartInfo must have run first.
        /// </summary>
        public async Task<string> GetChart(int Id, string Username, RouteInfo routeInfo)
        {
            var JavaScriptSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            var access = Permissions.HasPermissionForAction(EDMs.FunctionalArea.Charts, Id, (int)EDMs.ActionType.view, Username);
            var access2 = Permissions.HasPermissionForAction(EDMs.FunctionalArea.Charts, Id, (int)EDMs.ActionType.execute, Username);
            
            if (!access)
            {
                return (JavaScriptSerializer.Serialize(new { error = "false", ExceptionMessage = "Access Denied!" }));
            }
            var barChart = Chart.GetChart(Id);
            var olapHelper = new AnalysisHelper(barChart.DataSourceId,username: Username , routeInfo:routeInfo);
            var JavaScriptSerializer2 = new System.Web.Script.Serialization.JavaScriptSerializer();
            var hierarchiesInLevel = (List<HierarchyInfo>)JavaScriptSerializer2.Deserialize(barChart.Hierarchies, typeof(List<HierarchyInfo>));
            var membersInSeries = (List<HierarchyInfo>)JavaScriptSerializer2.Deserialize(barChart.SeriesLevel, typeof(List<HierarchyInfo>));
            var membersInFilter = (List<HierarchyInfo>)JavaScriptSerializer2.Deserialize(barChart.Provisions, typeof(List<HierarchyInfo>));

            // Orders the chart's entries by the session list: for each session hierarchy it takes
            // the chart entry with the same unique name, adding null when none matches. Without a
            // session list the chart list is returned as it is; a non-empty session list with no
            // chart list gives null.
            Func<List<HierarchyInfo>, List<FilterHierarchyInfo>, List<FilterHierarchyInfo>> fff =
                 delegate (List<HierarchyInfo> sessionHierarchy, List<FilterHierarchyInfo> chartHierarchyList)
                 {
                     if (sessionHierarchy != null)
                     {
                         var mList = new List<FilterHierarchyInfo>();
                         foreach (var item in sessionHierarchy)
                         {
                             if (chartHierarchyList == null)
                             {
                                 return null;
                             }
                             var ccc = chartHierarchyList.Where(m => m.Uniquename.Equals(item.Name)).FirstOrDefault();
                             mList.Add(ccc);
                         }
                         return mList;
                     }
                     else
                     {
                         return chartHierarchyList;
                     }
                 };


            // Converts a saved list into filter entries tied to this chart; a null list gives
            // null.
            Func<List<HierarchyInfo>, List<FilterHierarchyInfo>> fffChartHierarchies =
                delegate (List<HierarchyInfo> sessionHierarchy)
                {
                    if (sessionHierarchy != null)
                    {
                        // ShowFilter is true only when the hierarchy has neither user properties
                        // nor global variables bound to it; for example, a hierarchy with one user
                        // property gets false.
                        return sessionHierarchy.Select(m =>
                          new FilterHierarchyInfo()
                          {
                              Caption = m.Name,
                              ChartId = Id,
                              CubeName = barChart.CubeName,
                              DataSourceId = barChart.DataSourceId,
                              Uniquename = m.Name,
                              ShowFilter = (m.UserProperties == null || m.UserProperties.Count == 0) &&
                                           (m.GlobalViariable == null || m.GlobalViariable.Count == 0)
                          }).ToList();
                    }
                    else
                    {
                        return null;
                    }
                };
            var hierarchiesFast = fffChartHierarchies(hierarchiesInLevel);
            var memberSeries = fffChartHierarchies(membersInSeries);
            var memberFilter = fffChartHierarchies(membersInFilter);


            var ttt2 = new
            {
                title = barChart.Name,
                cubeName = barChart.CubeName,
                description = barChart.Description,
                measures = barChart.Measurs,
                kpis = barChart.Kpis,
                hierarchies = fff(ChartInfo.Hierarchies, hierarchiesFast),
                memberFilter = fff(ChartInfo.Where, memberFilter),
                series = fff(ChartInfo.SeriesLevel, memberSeries),
                dataSourceId =  barChart.DataSourceId
            };           
            return JavaScriptSerializer.Serialize(ttt2);
        }

        /// <summary>
        /// Resolves a member unique name to the unique name of its hierarchy through the cube
        /// cache. It uses ChartInfo's data source and cube, on its own connection that is closed
        /// before returning.
        /// </summary>
        public string GetHierarchyByMembername(string Uniquename, RouteInfo routeInfo)
        {
            var datasource = new DataSourceAddMsOlap(ChartInfo.DataSourceId, routeInfo);
            DataSources.GetImpersonateConnection(datasource.Username, datasource.Password);
            var conn = new Microsoft.AnalysisServices.AdomdClient.AdomdConnection(datasource.GetConnectionString(userDetail.Lang));


            conn.Open();
            var member = (Microsoft.AnalysisServices.AdomdClient.Member)CubeCacher.Instance.GetSchemaObject(
                Microsoft.AnalysisServices.AdomdClient.SchemaObjectType.ObjectTypeMember, Uniquename, conn, ChartInfo.DataSourceId ?? 0,
                ChartInfo.CubeName);


            var hierarchyUniqueName = member.ParentLevel.ParentHierarchy.UniqueName;
            conn.Close(false);
            return hierarchyUniqueName;
        }
    }

    /// <summary>
    /// A summary value of a result column: column name, value and summary type.
    /// </summary>
    public class dv<T1, T2, T3>
    {
        public T1 Item1 { get; set; }
        public T2 Item2 { get; set; }
        public T3 Item3 { get; set; }

        /// <summary>
        /// getResult fills it with the column name, the computed summary (null when the computation
        /// failed or the type is unknown) and the summary type code as text.
        /// </summary>
        public dv(T1 item1, T2 item2, T3 item3)
        {
            Item1 = item1;
            Item2 = item2;
            Item3 = item3;
        }
    }

}
