/*
 * Builds the list of members for the first dimension of a chart, as used by filter widgets, and
 * returns it with metadata about the chart. GetColumnMembers_impl checks permissions and the data
 * source state. It then gathers filters from three places: other charts on the page (getFilters
 * and addToGlobalFilter), a typed search query, and role-based page variables (getPageVariables).
 * With these it runs an OLAP or table query whose row count is capped. GetGlobalVariableInChart
 * supplies the global variable names the chart depends on. When a chart asks to show every
 * dimension, the method calls itself once for each extra hierarchy and appends those members to
 * the result.
 */
using BLL.Forms;
using BLL.Log;
using BLL.Process.DataProvider;
using BLL.Process.DataProvider.OlapForm;
using BLL.Process.DataProvider.TableForm;
using BLL.Process.DataSource;
using BLL.Security;
using EDMs;
using Jint;
using MD.PersianDateTime;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Policy;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Hosting;
using System.Web.Script.Serialization;

namespace BLL.Process.DataProvider
{
    /// <summary>
    /// Static helpers only; no state is shared between calls except what each method loads from the
    /// database.
    /// </summary>
    public class ColumnMemberHelper
    {
        /// <summary>
        /// Returns an anonymous object rather than throwing on most failures. It exits early on
        /// denied view access, on a non-null data source check, when the chart needs no server data
        /// (metadata only), when the query result reports failure, and when the result is not in
        /// pivot form. With chartId -1 the caller must supply ChartInfo; the permission checks are
        /// then skipped.
        /// </summary>
        public static async Task<object> GetColumnMembers_impl(UserControlModel data, CancellationToken cancellationToken, string username, BLL.Log.LogManager.RouteInfo routeInfo)
        {
            // For a saved chart the stored definition replaces any ChartInfo passed in by the
            // caller.
            if (data.chartId != -1) {
                data.ChartInfo = ChartInfo.GetChartInfo(data.chartId);
            }
            
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Raised so that large chart Detail strings and large query results can be
            // deserialized.
            serializer.MaxJsonLength = int.MaxValue;
            // Holds edit permission and is returned as canEdit. It stays false for ad hoc charts
            // (chartId -1), including the recursive calls below.
            bool isIronARS = false;
            if (data.chartId != -1)
            {
                bool access = BLL.Security.Permissions.HasPermissionForAction(Permissions.Types.Chart, data.chartId, Permissions.Actions.View, username);
                if (!access) return new
                {
                    result = "false",
                    msg = "Access Denied!"
                };
                // Checked only after view access passed, so canEdit implies the chart was
                // viewable.
                isIronARS = BLL.Security.Permissions.HasPermissionForAction(Permissions.Types.Chart, data.chartId, Permissions.Actions.Edit, username);
            }

            // Any non-null result from the data source check is returned to the client unchanged.
            var returnDatasourceCheck = DataSources.CheckDisableDatasource(data.ChartInfo, data.notEditMode,isIronARS,routeInfo);
            if (returnDatasourceCheck != null)
            {
                return returnDatasourceCheck;
            }

            List<string> variables = new List<string>();
            bool isRun = true;
            int variableId = -1;

            // Supplies the source type, custom query, ModelType and the global variables used
            // inside the source query.
            DataSourceAddMsOlap datasourceInfo = new DataSourceAddMsOlap(data.ChartInfo.DataSourceId,routeInfo);
            List<string> GlobalVariableInChart = GetGlobalVariableInChart(data.ChartInfo, datasourceInfo);
            // Hierarchies must hold at least one entry. The first hierarchy's name is echoed back
            // as keepfilteringUnivesal.
            string keepfilteringUnivesal = data.ChartInfo.Hierarchies[0].Name;
            // Only an MsOlap source without a custom query counts as OLAP; a query-based MsOlap
            // source takes the table path.
            bool isOlap = (datasourceInfo.Type == DataSources.Types.MsOlap) && datasourceInfo.Query == null;
            bool disbaleFilter = false;
            List<UsersProperty> gf = new List<UsersProperty>();
            // A chart's Detail may opt out of page filtering entirely or exclude specific fields
            // from it.
            var filterException = serializer.Deserialize<FilterException>(data.ChartInfo.Detail);

            // When disableFilter is true, gf stays empty, so filters from other charts and
            // controls are ignored. The search query and page variables are still added further
            // down.
            if (!(filterException?.filterException?.disableFilter ?? false)) {

                List<string> fields = filterException?.filterException?.fields?.Select(m => m.UniqueName).ToList();

                gf = ColumnMemberHelper.getFilters(data.otherFilters, data.userControlFilter, isOlap, data.ChartInfo.CubeName);
                // For example, excluded field "[Date].[Year]" removes a gf entry keyed
                // "[date].[year]", since the match ignores case. Only the first match per field is
                // removed.
                fields?.ForEach((m) =>
                {
                    var item = gf.FirstOrDefault(g => g.Key.Equals(m, StringComparison.InvariantCultureIgnoreCase));
                    if (item != null)
                        gf.Remove(item);
                });
            }
            string detailJson = "";

            // Saved charts read Detail straight from tbl_Charts; ad hoc charts use the Detail
            // carried in ChartInfo.
            if(data.chartId != -1)
            {
                var db = new DashboardAppDataEntities();
                var chart = db.tbl_Charts.Find(data.chartId);
                detailJson = chart.Detail;
            }
            else
            {
                detailJson = data.ChartInfo.Detail;

            }
            // A null Detail becomes an empty object. Lookups of missing keys then throw and are
            // swallowed, so each setting keeps its default.
            dynamic detail = serializer.DeserializeObject(detailJson ?? "{}");
            var jsDisableNormalize = false;
            try
            {
                // Decides the normalize flag sent with the search filter below.
                if (detail["chartProp"]["info"]["disableNormalize"].ToString().ToLower() == "true")
                {
                    jsDisableNormalize = true;
                }
            }catch(Exception ex){ }

            // A search query becomes a searchData filter on the first hierarchy. Its values are:
            // the query, an options JSON, all hierarchy names concatenated, then each hierarchy's
            // formula. For example, query "teh" on hierarchies City and Region gives ["teh",
            // options, "CityRegion", cityFormula, regionFormula].
            if (!String.IsNullOrEmpty(data.query))
            {
                List<string> vals = new List<string> { data.query , JsonConvert.SerializeObject(new{
                    type="or",
                    order = true,
                    normalize = !jsDisableNormalize

                } ), String.Join("",data.ChartInfo.Hierarchies.Select(m=> m.Name).ToList()) };
                data.ChartInfo.Hierarchies.ForEach(m =>
                {
                    vals.Add(m.formula);
                });
                gf.Add(new UsersProperty
                {
                    ValuesType = (byte)UsersProperty.valuesType.searchData,
                    Key = data.ChartInfo.Hierarchies.FirstOrDefault().UniqueName,
                    Value = vals
                });
            }









            // Page variables are appended after the filter exclusion step, so filterException
            // never removes them.
            List<UsersProperty> PageVariable = getPageVariables(data.chartInPageId, username);
            gf.AddRange(PageVariable);
            // Default range returned when no min/max is computed or computing it fails.
            var minMax = new { key = "", value = "" };
            try
            {

                // chartProp.info is round-tripped through the serializer to obtain typed
                // properties. If it is missing, this throws into the outer catch. In that case
                // variableId, isRun, the bar and showAll checks and the user variables are all
                // skipped, leaving isRun true and variables empty.
                UserControlProperties props = serializer.Deserialize<UserControlProperties>(serializer.Serialize(detail["chartProp"]["info"]));

                bool useDataMinMax = props.dateLimit?.enable == true && props.dateLimit?.useDataMinMax == true;
                var isSlider = props.type == "slider";
                // A data range is fetched only for non-OLAP sources, and only when the widget is a
                // slider or its date limit uses data min/max.
                if ((isSlider || useDataMinMax) && !isOlap)

                {
                    try
                    {
                        // ModelType 1 uses the DAX helper; any other type uses the pivot helper,
                        // which also receives chart info and username. Both receive gf, so the
                        // range reflects the active filters. Errors leave minMax at its empty
                        // default.
                        if (datasourceInfo.ModelType == 1)
                        {
                            var tmp = await TableFromPivotDax.getMinMax(new BLL.Security.UsersProperty()
                            {
                                Key = data.ChartInfo.Hierarchies.FirstOrDefault().formula
                            }, gf);
                            minMax = new { key = tmp[0], value = tmp[1] };
                        }
                        else
                        {
                            var tmp = await BLL.Process.DataProvider.TableForm.TableFromPivot.getMinMax(new BLL.Security.UsersProperty()
                            {
                                Key = data.ChartInfo.Hierarchies.FirstOrDefault().formula
                            }, gf, data.ChartInfo, username);
                            minMax = new { key = tmp[0], value = tmp[1] };
                        }


                    }
                    catch (Exception e) { }

                }

                // Selects which of the user's global variable lists is returned as variables.
                variableId = props?.variableId ?? -1;

                try
                {
                    // needServerData false means only metadata is returned. A missing key leaves
                    // isRun true.
                    isRun = (bool)detail["needServerData"];
                }
                catch (Exception ex)
                {
                }
                try
                {
                    // Evaluated after needServerData, so a bar chart always runs its query even
                    // when needServerData is false.
                    if (detail["chartProp"]["info"]["type"]["text"] == "bar")
                    {
                        isRun = true;
                    }
                    // This flag, not a filter switch, triggers the separate per-hierarchy queries
                    // further down.
                    if (detail["chartProp"]["info"]["showAllDimentionData"].ToString().ToLower() == "true")
                    {
                        disbaleFilter = true;
                    }
                }
                catch (Exception ex)
                {
                }

                var userMenuDetails = Users.UsersDetail.GetUserGlobalVariables(username);
                if (userMenuDetails != null && userMenuDetails.Count > 0)
                {
                    foreach (var variable in userMenuDetails)
                    {
                        // Keys are compared exactly with the id's text, so variableId -1 matches
                        // only a key "-1".
                        if (variable.Key.Equals(variableId.ToString() ?? ""))
                        {
                            variables = variable.Value;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
            // Each hierarchy's formula gives its first referenced data source id. When there is
            // none, FirstOrDefault yields 0 and the chart's own DataSourceId is used. The list is
            // returned as parameters.
            var datasources = data.ChartInfo.Hierarchies.Select(m => {
                var datasource = TableFromPivot.GetDatasourceInFormulaInt(m.formula).Item2.FirstOrDefault();
                if (datasource == 0) datasource = data.ChartInfo.DataSourceId.Value;
                return new { name = m.Name, datasourceId = datasource };

                }).ToList();

            var relatedDatasource = new List<int>();
            // Related data sources of every hierarchy's source are pooled and then de-duplicated.
            datasources.ForEach(m =>

                relatedDatasource.AddRange(DatasourceColumnsInterRelation.GetInstance(null).GetRelatedDatasourceNew(m.datasourceId))
            );
            relatedDatasource = relatedDatasource.Distinct().ToList();
            var needAio = data.ChartInfo.DataSourceId;


            // Metadata-only response: the user's variable list travels under data here, not under
            // variables as in the full response.
            if (!isRun)
            {
                return new
                {
                    result = true,
                    formTitle = data.ChartInfo.Title,
                    canEdit = isIronARS,
                    data = variables,
                    globalFilters = GlobalVariableInChart,
                    needAio = needAio,
                    relatedDatasources = relatedDatasource.ToList(),
                    keepfilteringUnivesal = keepfilteringUnivesal,
                    ID = data.chartId,
                    fields = data.ChartInfo.Hierarchies.Select((m) => m.Name).ToList(),
                    fieldsKeepUnivesal = data.ChartInfo.Hierarchies.Select((m) => JsonConvert.DeserializeObject<HierarchyInfo.Detail>(m?.detail ?? "{}")?.keepFilterUniversal).ToList(),
                    parameters = datasources,

                    minMax = minMax
                };
            }


            IData model = null;
            if (isOlap)
            {
                model = new OlapForm.GetOlapResult(username);
            }
            else
            {
                model = new GetTableResult(username, null, null, data.notEditMode);
                // A table query needs a measure. When the chart has no series, a synthetic one
                // counts the first hierarchy. For example, UniqueName "[Customer].[City]" yields
                // formula "count([Customer].[City])".
                if (data.ChartInfo.SeriesLevel == null || data.ChartInfo.SeriesLevel.Count == 0)
                {
                    var item = data.ChartInfo.Hierarchies.FirstOrDefault();
                    data.ChartInfo.SeriesLevel = new List<HierarchyInfo>(){
                                                new HierarchyInfo(){
                                                    Name = "fake",
                                                    formula = "count("+item.UniqueName+")",
                                                    aggregation = "SUM"
                                                }
                                            };
                }


                try
                {
                    // The useSql flag forces the table model to model 0; a missing flag is
                    // ignored.
                    if (detail["chartProp"]["info"]["useSql"].ToString().ToLower() == "true")
                    {
                        ((GetTableResult)model).setForcedModel(0);
                    }
                }
                catch (Exception) { }
            }

            // A top of 0 means a default of 100. The same number caps the member list after the
            // query.
            int topNumber = data.top == 0 ? 100 : data.top;
            // The model is given chart info, the row cap and the filters before getResult runs;
            // top applies only to the table model.
            model.SetChartInfo(data.ChartInfo, cancellationToken);
            if (model is GetTableResult)
            {
                ((GetTableResult)model).setTop(topNumber);
            }


            model.SetGlobalFilters(gf);
            // Called with an empty drill-down stack, so the query runs at the chart's top level.
            string resultData = await model.getResult(new Stack<KeyValue>(), data.userVariable, routeInfo, null);

            // Holds the single result string; the parsing loop below iterates over it.
            List<string> jsonData = new List<string>();
            jsonData.Add(resultData);

            var matrixOther = new List<List<KeyValueUpper>>();
            // Runs only when the chart has several hierarchies and showAllDimentionData is set.
            // Each hierarchy from index 1 is queried alone by a recursive call with chartId -1 and
            // Detail "{}". That call carries no page filters or search query, and its flag stays
            // off, so it does not recurse further.
            if (data.ChartInfo.Hierarchies.Count > 1 && disbaleFilter)
            {

                for (var i = 1; i < data.ChartInfo.Hierarchies.Count; i++)
                {
                    var datasourceId = BLL.Process.DataProvider.TableForm.TableFromPivot.GetDatasourceInFormulaInt(data.ChartInfo.Hierarchies[i].formula)?.Item2?.FirstOrDefault();
                    // Same fallback as the parameters list: no data source found in the formula
                    // means the chart's own source.
                    if (datasourceId == null || datasourceId == 0) datasourceId = data.ChartInfo.DataSourceId;
                    var tmp = await GetColumnMembers_impl(new UserControlModel()
                    {
                        chartId = -1,
                        ChartInfo = new ChartInfo()
                        {
                            Hierarchies = new List<HierarchyInfo>() { data.ChartInfo.Hierarchies[i] },
                            DataSourceId = datasourceId,
                            Detail = "{}"
                        },
                        userVariable = data.userVariable,
                        top = data.top,
                        notEditMode = data.notEditMode

                    }, cancellationToken, username, routeInfo);

                    // The recursive result is an anonymous object, so it is serialized and read
                    // back to get its data list as KeyValueUpper items.
                    var tmp2 = JsonConvert.SerializeObject(tmp);

                    var matrixOtherHierarchies = JsonConvert.DeserializeAnonymousType(tmp2, new
                    {
                        data = new List<KeyValueUpper>()
                    });
                    matrixOther.Add(matrixOtherHierarchies.data);
                }

            }

            var resultDataDeserialize = (Dictionary<string, object>)serializer.DeserializeObject(resultData);
            // A result without an isPivot key counts as pivot (1). A key whose value is not an int
            // becomes -1 and is rejected below.
            int isPivot = resultDataDeserialize.ContainsKey("isPivot") ? (resultDataDeserialize["isPivot"] as int?) ?? -1 : 1;

            // Failure dictionaries from the model are returned to the client as they are.
            if (resultDataDeserialize.ContainsKey("result") && !(bool)resultDataDeserialize["result"])
            {
                return resultDataDeserialize;
            }

            if (isPivot <= -1)
            {
                return new
                {
                    result = false,
                    msg = "Error! Use Pivot Mode"
                };
            }

            List<List<KeyValue>> matrixUpper = new List<List<KeyValue>>();
            foreach (string jsonObj in jsonData)
            {
                try
                {
                    var tmp = JsonConvert.DeserializeAnonymousType(jsonObj, new
                    {
                        matrix = new List<DimensionInfo>()
                    });

                    // Each matrix entry contributes only its first caption as key and its first
                    // value as value. A parse failure is swallowed, leaving no members.
                    var tmp2 = tmp.matrix.Select(m => new KeyValue { key = m.captions.First(), value = m.values.First() }).ToList();
                    matrixUpper.Add(tmp2);

                }
                catch (Exception c) { }


            }
            var matrix = matrixUpper.SelectMany(m => m).Select(m => new { Key = m.key, Value = m.value }).ToList();
            // Results are also narrowed locally. A key is kept if its lower-cased,
            // Persian-normalized text contains the normalized query.
            if (!String.IsNullOrEmpty(data.query))
                matrix = matrix.Where(m => CommonUtils.NormilizePersian(m.Key?.ToLower())?.IndexOf(CommonUtils.NormilizePersian(data.query.ToLower())) != -1).ToList();

            // The cap applies here. For non-OLAP results a leading bracketed segment is removed
            // from each value, so "[Table]abc" becomes "abc".
            matrix = matrix?.Take(topNumber)?.Select(m => new { m.Key, Value = (isOlap || m.Value == null) ? m.Value : Regex.Replace(m?.Value, @"^\[[^\]]*\]", "") }).ToList();

            // Members from the extra hierarchies are appended after the cap, so the list can
            // exceed topNumber.
            matrixOther.ForEach(f => matrix.AddRange(f.Select(m => new { Key = m.Key, Value = m.Value }).ToList()));
            var user = Users.getUserByUsername(username);
            // The user's language selects a translated chart title; the stored title is the
            // fallback.
            var UserExtraDetails = Users.UsersDetail.Decode(user.Detail);

            return new
            {
                command = resultDataDeserialize["command"],
                result = true,
                data = matrix,
                formTitle = Language.Messages.GetTraslate(UserExtraDetails.GetLanguage(), Language.Messages.TYPE_CHART, data.chartId) ?? data.ChartInfo.Title,
                canEdit = isIronARS,
                variables = variables,
                globalFilters = GlobalVariableInChart,
                needAio = needAio,
                relatedDatasources = relatedDatasource.ToList(),
                keepfilteringUnivesal = keepfilteringUnivesal,
                ID = data.chartId,
                fields = data.ChartInfo.Hierarchies.Select((m) => m.Name).ToList(),
                fieldsKeepUnivesal = data.ChartInfo.Hierarchies.Select((m) => JsonConvert.DeserializeObject<HierarchyInfo.Detail>(m?.detail ?? "{}")?.keepFilterUniversal).ToList(),
                parameters = datasources,


                minMax = minMax


            };

        }

        /// <summary>
        /// Returns an empty list when chartInPageId is not positive. Otherwise it reads the page
        /// (menu) that holds this chart placement and collects, from all of the user's roles, the
        /// dashboard variables attached to that menu. Each variable whose name matches one of the
        /// user's properties becomes a noData filter. It is keyed by the variable's formula and
        /// carries the property's values. Variables without a matching property are skipped.
        /// </summary>
        public static List<UsersProperty> getPageVariables(int chartInPageId, string username)
        {
            List<UsersProperty> PageVariable = new List<UsersProperty>();
            if (chartInPageId > 0)
            {
                using (var db = new DashboardAppDataEntities())
                {

                    security_Users user = Users.getUserByUsername(username);
                    tbl_Menu_Chart chartInPage = db.tbl_Menu_Chart.Find(chartInPageId);

                    // Roles with an empty Detail are skipped; so are role details without
                    // dashboard variables and variables whose dashboards list lacks this menu id.
                    var variables = user.security_Roles.Where(m => !string.IsNullOrEmpty(m.Detail)).ToList()
                        .Select(m => JsonConvert.DeserializeObject<RoleDetail>(m.Detail))
                        .Where(m => m.dashboardVariables != null)
                        .SelectMany(m => m.dashboardVariables)
                        .Where(m => m.dashboards?.Contains(chartInPage.tbl_Menus.Id) ?? false)
                        .SelectMany(m => m.userVariables).ToList();

                    // No variables found means the user properties are never loaded.
                    if (variables.Count == 0) return PageVariable;

                    var props = Users.GetUserProperties(user);
                    variables.ForEach(variable =>
                    {
                        // Names are matched exactly, case included.
                        UsersProperty r = props.FirstOrDefault(m => m.Key.Equals(variable.name));
                        if (r != null)
                        {

                            var newProp = new UsersProperty
                            {
                                Key = variable.formula,
                                ValuesType = (byte)UsersProperty.valuesType.noData,
                                Value = r.Value,
                                Caption = variable.name
                            };
                            PageVariable.Add(newProp);
                        }
                    });
                }
            }
            return PageVariable;
        }

        /// <summary>
        /// Collects the global variable names used by the chart's hierarchies, series and where
        /// fields, followed by those in the data source query. Order is first-seen and duplicates
        /// are dropped by exact, case-sensitive comparison. Null lists are skipped.
        /// </summary>
        public static List<string> GetGlobalVariableInChart(ChartInfo ChartInfo, DataSourceAddMsOlap model)
        {
            List<HierarchyInfo> fields = new List<HierarchyInfo>();

            if (ChartInfo.Hierarchies != null) fields.AddRange(ChartInfo.Hierarchies);

            if (ChartInfo.SeriesLevel != null) fields.AddRange(ChartInfo.SeriesLevel);
            if (ChartInfo.Where != null) fields.AddRange(ChartInfo.Where);




            List<string> GlobalVariableInChart = new List<string>();
            fields.Select(m => m.GlobalViariable).ToList().ForEach(m =>
            {
                if (m != null)
                    m.ForEach(n =>
                    {
                        int index = GlobalVariableInChart.FindIndex((k) => k.Equals(n));
                        if (index == -1)
                            GlobalVariableInChart.Add(n);
                    });
            });


            if (model.GlobalVariableInQuery != null)
                foreach (var item in model.GlobalVariableInQuery)
                {
                    int index = GlobalVariableInChart.FindIndex((k) => k.Equals(item.ToString()));
                    if (index == -1)
                        GlobalVariableInChart.Add(item.ToString());
                }

            return GlobalVariableInChart;
        }
        /// <summary>
        /// Turns page state into filters from three sources: drill-down selections on other charts,
        /// values chosen in user controls, and form-control filters. All charts placed at any
        /// referenced chartInPageId are loaded in one query and then matched per filter.
        /// </summary>
        public static List<UsersProperty> getFilters(List<Filter> otherFilters, List<UserControlFilter> userControlFilter, bool isOlap, string cubeName = "", List<EtcFilter> etcFilters = null)
        {
            List<UsersProperty> gf = new List<UsersProperty>(); // global variable filters

            var ids = otherFilters?.Select(n => n.chartInPageId)?.ToList() ?? new List<int>();
            ids.AddRange(userControlFilter?.Select(m => m.chartInPageId)?.ToList() ?? new List<int>());
            var db = new DashboardAppDataEntities();
            var charts = db.tbl_Charts.Where(m => m.tbl_Menu_Chart.Any(mc => ids.Contains(mc.Id))).ToList();

            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();

            otherFilters?.ForEach((other) =>
            {
                // A placement is resolved to its chart through tbl_Menu_Chart; the match is
                // expected to exist.
                var item = charts.FirstOrDefault(c => c.tbl_Menu_Chart.Any(mc => mc.Id == other.chartInPageId));


                // A combo-kpi chart is expanded into its selected charts, each loaded by id, so
                // the drill-down applies to every member chart.
                var menuDetail = JsonConvert.DeserializeAnonymousType(item.Detail, new { dataType = "", combo = new { selectedChart = new[] { new { Id = 0 } } } });


                {
                    List<tbl_Charts> its = new List<tbl_Charts>() { item };
                    if (menuDetail?.dataType?.Equals("combo-kpi") ?? false)
                    {
                        its = menuDetail?.combo?.selectedChart?.Select(s => db.tbl_Charts.Find(s.Id))?.ToList();
                    }
                    its?.ForEach(cc =>
                    {
                        // Drill-down keys are resolved against each chart's own hierarchy names in
                        // addToGlobalFilter.
                        List<HierarchyInfo> Hierarchies = (List<HierarchyInfo>)serializer.Deserialize(cc.Hierarchies, typeof(List<HierarchyInfo>));

                        addToGlobalFilter(other, gf, Hierarchies, cc, isOlap, cubeName);
                    });
                }
            });



            userControlFilter?.ForEach((userControl) =>
            {

                // Controls whose values are null add nothing.
                if (userControl.values != null)
                {

                    var chart = charts.FirstOrDefault(c => c.tbl_Menu_Chart.Any(mc => mc.Id == userControl.chartInPageId));

                    // With no matching chart, or with a map selector, the raw values are filed
                    // under the control's local variable name with a fixed caption and no formula
                    // lookup.
                    if (chart == null || userControl.dimensionName == "Map-Selector" || userControl.dimensionName == "Map-Selector-lng")
                    {
                        UsersProperty tmpUp = new UsersProperty
                        {
                            Caption = "شناسه نقاط انتخاب شده",
                            ValuesType = userControl.variableType,
                            Key = userControl.localVariableName,
                            Value = userControl.values
                        };
                        gf.Add(tmpUp);
                    }
                    else
                    {
                        // Same combo-kpi expansion as for other charts' filters.
                        var menuDetail = JsonConvert.DeserializeAnonymousType(chart.Detail, new { dataType = "", combo = new { selectedChart = new[] { new { Id = 0 } } } });

                        {
                            List<tbl_Charts> its = new List<tbl_Charts>() { chart };
                            if (menuDetail?.dataType?.Equals("combo-kpi") ?? false)
                            {
                                its = menuDetail?.combo?.selectedChart?.Select(s => db.tbl_Charts.Find(s.Id))?.ToList();
                            }
                            its?.ForEach(cc =>
                            {
                                List<HierarchyInfo> Hierarchies = (List<HierarchyInfo>)serializer.Deserialize(cc.Hierarchies, typeof(List<HierarchyInfo>));
                                List<HierarchyInfo> SeriesLevel = (List<HierarchyInfo>)serializer.Deserialize(cc.SeriesLevel, typeof(List<HierarchyInfo>));
                                // The control's dimension is matched by exact name, first among
                                // hierarchies and then among series levels.
                                HierarchyInfo field = Hierarchies.Concat((SeriesLevel ?? new List<HierarchyInfo>())).FirstOrDefault(h => h.Name.Equals(userControl.dimensionName));
                                if (field != null)
                                {
                                    UsersProperty tmp;
                                    if (isOlap)
                                    {
                                        // For OLAP, charts on another cube are skipped. The key is
                                        // a JSON of data source id, unique name and cube, so
                                        // filters stay tied to one cube.
                                        if (!cc.CubeName.Equals(cubeName)) return;
                                        string key = Newtonsoft.Json.JsonConvert.SerializeObject(new { datasourceId = userControl.datasourceId, uniqueName = field.UniqueName, cubeName = cc.CubeName });
                                        tmp = new UsersProperty
                                        {
                                            Caption = field.Name,
                                            ValuesType = userControl.variableType,
                                            Key = key,
                                            Value = userControl.values
                                        };
                                    }
                                    else
                                    {
                                        // For table sources the field's formula itself is the
                                        // filter key.
                                        tmp = new UsersProperty
                                        {
                                            Caption = field.Name,
                                            ValuesType = userControl.variableType,
                                            Key = field.formula,
                                            Value = userControl.values
                                        };
                                    }
                                    gf.Add(tmp);
                                }
                            });
                        }
                    }


                }
            });

            // A form-control filter is added only if that control's chartParams list a
            // chartFormula equal to the filter's formula. The form and control are looked up by
            // id.
            etcFilters?.ForEach(f =>
            {
                var form = db.tbl_Forms.FirstOrDefault(m => m.Id == f.form);
                var model = Newtonsoft.Json.JsonConvert.DeserializeObject<BLL.Forms.Model>(form.Detail);
                var control = BLL.Forms.FormModelHelper.FindControl(BLL.Forms.Tables.GetAllControls(model).ToList(), f.control);
                var fields = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(control.uiConfigSerialized, new { chartParams = new [] { new { chartFormula = "",chartInPageId = 0, valueType = "" } } });
                var has = fields.chartParams.Any(m => m.chartFormula == f.formula);
                if (has)
                {
                    gf.Add(new UsersProperty
                    {
                        Key = f.formula,
                        Value = f.values,
                        ValuesType = f.valueType
                    });
                }
            });
            return gf;
        }

        /// <summary>
        /// Each drill-down item carries two JSON string arrays, keys and values, paired by index.
        /// Every key that names a hierarchy of the chart becomes its own single-value noData
        /// filter. For example, keys ["Region","City"] with values ["North","Tehran"] give two
        /// filters. Charts with no hierarchies add nothing.
        /// </summary>
        private static void addToGlobalFilter(Filter m, List<UsersProperty> gf, List<HierarchyInfo> Hierarchies, tbl_Charts item, bool isOlap, string cubeName)
        {
            if ((Hierarchies?.Count ?? 0) == 0) return;


            m.drillDown?.ForEach(drilldown => {

                List<string> keys = JsonConvert.DeserializeObject<List<string>>(drilldown.key);
                List<string> vals = JsonConvert.DeserializeObject<List<string>>(drilldown.value);

                for (var i = 0; i < keys.Count; i++)
                {
                    // Keys that match no hierarchy name yield a null formula and are skipped.
                    var h = Hierarchies.FirstOrDefault(x => x.Name.Equals(keys[i]));

                    string formula = null;
                    if (isOlap)
                    {
                        // Returning here ends the whole drill-down item, so a chart on another
                        // cube contributes none of its keys.
                        if (!item.CubeName.Equals(cubeName)) return;
                        // The data source id is the chart's first linked source, or 0 when it has
                        // none.
                        formula = h == null ? null : JsonConvert.SerializeObject(new { datasourceId = (int)(item.tbl_DataSources.FirstOrDefault()?.Id ?? 0), uniqueName = h.UniqueName, cubeName = item.CubeName });
                    }
                    else
                    {
                        formula = h?.formula;
                    }
                    if (formula != null)
                    {
                        var tmp = new UsersProperty
                        {
                            Caption = h.Name,
                            ValuesType = (byte)UsersProperty.valuesType.noData,
                            Key = formula,
                        };
                        tmp.Value.Add(vals[i]);
                        gf.Add(tmp);


                    }
                }





            });
        }
}

    /// <summary>
    /// The "chartProp.info" settings of a user control (filter widget) that the member list reads.
    /// </summary>
    public class UserControlProperties
    {
        public string type { get; set; }
        /// <summary>
        /// A null or missing id is treated as -1 by the caller, which matches no user variable
        /// list.
        /// </summary>
        public int? variableId { get; set; }
        /// <summary>
        /// Used only to decide whether the data min/max range is fetched.
        /// </summary>
        public DateLimitInfo dateLimit { get; set; }

        public class DateLimitInfo
        {
            public bool enable { get; set; }
            /// <summary>
            /// Takes effect only together with enable; both must be true.
            /// </summary>
            public bool useDataMinMax { get; set; }
        }
    }
}
