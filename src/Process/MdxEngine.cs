/*
 * Builds an MDX SELECT statement for a chart against an Analysis Services cube. The caller must
 * await init before calling GetMdx: init loads the cached cube metadata, resolves the chart's
 * hierarchies and series levels to cube levels or hierarchies, keeps the measures and KPIs that
 * exist, and sorts the hierarchies by applyLevel. GetMdx then walks the drill-down filter stack.
 * Hierarchies that are already drilled go into the WHERE slicer or are expanded to their children,
 * and the first undrilled hierarchy becomes the row axis. User properties, global variables and
 * global filters narrow the member sets, and WhereAdd intersects slicer sets that share a
 * dimension and hierarchy pair.
 */
using static BLL.Process.AnalysisHelper.DataObjects;
using static BLL.Log.LogManager;
using BLL.Process.DataProvider.OlapForm;
using BLL.Process.DataSource;
using BLL.Security;
using AdomdConnection = Microsoft.AnalysisServices.AdomdClient.AdomdConnection;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BLL.Process
{
    public class MdxEngine
    {
        /// <summary>
        /// Holds one entry per chart hierarchy. After init it is sorted by applyLevel, and that
        /// order decides which hierarchy becomes the row axis and which go to the slicer.
        /// </summary>
        public List<HierarchyInfo> mHierarchy { get; set; }
        public List<Measure> mMeasures { get; set; }
        public List<Kpi> mKpis { get; set; }
        
        public string mCubeName { get; set; }

        /// <summary>
        /// Holds the slicer sets, one inner list per set, each rendered as {a,b}. Each GetMdx call
        /// replaces it, so it reflects only the last generated query.
        /// </summary>
        public List<List<string>> Where;

        private AdomdConnection conn;
        private ChartInfo ChartInfo;
        private string Username;
        private List<BLL.Security.UsersProperty> globalFilter;
        private BLL.Process.DataSource.Logger logger;

        /// <summary>
        /// Stays null until init completes, so GetMeasureByUniquename, GetKpiByName and IsLastLevel
        /// all depend on init having run.
        /// </summary>
        private CubeInfo ci;

        public Measure GetMeasureByUniquename(string Uniquename)
        {
            // The match is exact and case-sensitive. It returns null for an unknown name, and init
            // skips those.
            return ci.Measures.FirstOrDefault(m => m.UniqueName.Equals(Uniquename));
        }

        public Kpi GetKpiByName(string kpiName)
        {
            return ci.Kpis.FirstOrDefault(m => m.UniqueName.Equals(kpiName));
        }

        public MdxEngine(AdomdConnection conn, ChartInfo ChartInfo, string Username, List<UsersProperty> globalFilter)
        {
            this.conn = conn;
            this.ChartInfo = ChartInfo;
            this.Username = Username;
            this.globalFilter = globalFilter;
            mHierarchy = new List<HierarchyInfo>();
            mMeasures = new List<Measure>();
            mKpis = new List<Kpi>();
            mCubeName = ChartInfo.CubeName;
        }
        public async Task init(RouteInfo routeInfo)
        {
            // When DataSourceId is null, 0 is passed to the cube cache instead.
            ci = await CubeCacher.Instance.getCube(conn, ChartInfo.DataSourceId ?? 0, ChartInfo.CubeName, Username, routeInfo);
            logger = new BLL.Process.DataSource.Logger();
            logger.Enabled = false;

            if (conn.State == System.Data.ConnectionState.Closed)
                conn.Open();

            foreach (var item in ChartInfo.Hierarchies)
            {
                var hierarchy = new HierarchyInfo();
                hierarchy.Name = item.Name;
                hierarchy.UniqueName = item.UniqueName;
                hierarchy.Type = item.Type;
                hierarchy.Members = item.Members;
                hierarchy.UserProperties = item.UserProperties;
                hierarchy.applyLevel = item.applyLevel;
                hierarchy.GlobalViariable = item.GlobalViariable;

                if (item.IsNamedSet)
                {
                    hierarchy.UniqueName = hierarchy.UniqueName;
                    hierarchy.IsNamedSet = true;
                    mHierarchy.Add(hierarchy);
                    continue;
                }

                // Splitting on the bracket delimiters counts name parts: "[Date].[Year]" gives
                // Date and Year, 2 parts, so it is treated as a hierarchy, while
                // "[Date].[Calendar].[Year]" gives 3 parts and is looked up as a level.
                if (item.UniqueName.Split(new string[] { "[", "].[", "].&[", "]" }, StringSplitOptions.RemoveEmptyEntries).Length == 2)
                {
                    var dimension = ci.Dimensions.SelectMany(m => m.Hierarchies).FirstOrDefault(m => m.UniqueName.Equals(item.UniqueName));
                    // For a non-user hierarchy, the chart uses the hierarchy's second level
                    // (Levels[1]) as a level, and the entry's Name becomes that level's unique
                    // name.
                    if (dimension.IsUserHierarchy == false)
                    {
                        hierarchy.Object = dimension.Levels[1];
                        hierarchy.Type = HierarchyInfo.Types.Level;
                        hierarchy.Name = dimension.Levels[1].UniqueName;
                    }
                    else
                    {
                        hierarchy.Object = dimension;
                        hierarchy.Type = HierarchyInfo.Types.Hierarchy;
                    }
                }
                else
                {
                    var level = ci.Dimensions.SelectMany(m => m.Hierarchies).SelectMany(m => m.Levels).FirstOrDefault(m => m.UniqueName.Equals(item.UniqueName));
                    hierarchy.Object = level;
                    hierarchy.Type = HierarchyInfo.Types.Level;
                }

                // The resolved object and type are written back onto the ChartInfo item itself, so
                // code that holds the same ChartInfo sees the resolved object and type.
                item.Object = hierarchy.Object;
                item.Type = hierarchy.Type;
                mHierarchy.Add(hierarchy);
            }

            if (ChartInfo.SeriesLevel != null)
            {
                foreach (var item in ChartInfo.SeriesLevel)
                {
                    // Series levels are resolved the same way, except that a two-part name always
                    // stays a hierarchy, whether or not it is a user hierarchy.
                    if (item.UniqueName.Split(new string[] { "[", "].[", "].&[", "]" }, StringSplitOptions.RemoveEmptyEntries).Length == 2)
                    {
                        var dimension = ci.Dimensions.SelectMany(m => m.Hierarchies).FirstOrDefault(m => m.UniqueName.Equals(item.UniqueName));
                        item.Object = dimension;
                        item.Type = HierarchyInfo.Types.Hierarchy;
                    }
                    else
                    {
                        var level = ci.Dimensions.SelectMany(m => m.Hierarchies).SelectMany(m => m.Levels).FirstOrDefault(m => m.UniqueName.Equals(item.UniqueName));
                        item.Object = level;
                        item.Type = HierarchyInfo.Types.Level;
                    }
                }
            }

            if (ChartInfo.Measurs != null)
            {
                // Names that the cube does not contain are dropped without error. The same applies
                // to KPIs below.
                foreach (var item in ChartInfo.Measurs)
                {
                    Measure measure = GetMeasureByUniquename(item);
                    if (measure != null)
                        mMeasures.Add(measure);
                }
            }

            if (ChartInfo.Kpis != null)
            {
                foreach (var item in ChartInfo.Kpis)
                {
                    Kpi kpi = GetKpiByName(item);
                    if (kpi != null)
                        mKpis.Add(kpi);
                }
            }

            // An applyLevel of 0 defaults to the 1-based position. For example, inputs 0, 0, 5
            // become 1, 2, 5, and inputs 0, 1 become 1, 1. OrderBy is stable, so tied entries keep
            // their input order.
            for (int i = 0; i < mHierarchy.Count; i++)
            {
                HierarchyInfo hi = mHierarchy[i];
                hi.applyLevel = (hi.applyLevel == 0 ? i + 1 : hi.applyLevel);
            }

            mHierarchy = mHierarchy.OrderBy(m => m.applyLevel).ToList();
        }

        public bool IsNullOrEmpty<T>(List<T> l)
        {
            if (l == null || l.Count == 0)
                return true;
            return false;
        }

        public bool IsNullOrEmpty<T>(Stack<T> l)
        {
            if (l == null || l.Count == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Returns the members as " {a,b}", or null when getMemberCollectionArray has nothing to
        /// restrict the hierarchy to.
        /// </summary>
        private string getMemberCollection(HierarchyInfo HierarchyInfo, List<BLL.Security.UsersProperty> userVariable)
        {
            var list = getMemberCollectionArray(HierarchyInfo, userVariable);

            if (list != null)
                return " {" + string.Join(",", list) + "}";
            return null;
        }

        private List<string> getMemberCollectionArray(HierarchyInfo HierarchyInfo, List<BLL.Security.UsersProperty> userVariable)
        {
            // User properties and global variables take precedence over the explicit Members list.
            // Members is used only when both of them are null or empty.
            if (!(
                IsNullOrEmpty(HierarchyInfo.UserProperties)
                &&
                IsNullOrEmpty(HierarchyInfo.GlobalViariable)
               ))
            {
                var list = new List<string>();
                EDMs.security_Users user = Security.Users.getUserByUsername(Username);
                if (!IsNullOrEmpty(HierarchyInfo.UserProperties))
                {
                    var lUserProp = Security.Users.GetUserProperties(user, true);
                    foreach (var item in HierarchyInfo.UserProperties)
                    {
                        bool flag = false;
                        foreach (var x in lUserProp)
                        {
                            // Both branches below append the stored property values. The session
                            // variable only decides which branch runs, not which values are added.
                            if (x.Key.Equals(item))
                            {
                                // When a session variable has the same key, the stored values are
                                // added, the flag is set and the loop moves on. The key
                                // match here is case-sensitive, but the recheck against the user
                                // properties ignores case.
                                if (userVariable != null)
                                {
                                    UsersProperty sessionProp = userVariable.FirstOrDefault(m => m.Key.Equals(item));
                                    if (sessionProp != null && lUserProp.Any(m => m.Key.Equals(sessionProp?.Key, StringComparison.InvariantCultureIgnoreCase)))
                                    {
                                        flag = true;
                                        if (x.Value == null)
                                            continue;
                                        foreach (var y in x.Value)
                                            list.Add(y);
                                        continue;
                                    }
                                }
                                flag = true;
                                if (x.Value != null)
                                    foreach (var y in x.Value)
                                        list.Add(y);
                            }
                        }
                        // When none of the user's stored properties has this key, it throws an
                        // exception whose message starts with the requested property name.
                        if (!flag)
                            throw new Exception(item + " در متغیرهای کاربری وجود ندارد. برای اطلاعات بیشتر با مدیر سیستم تماس بگیرید.");
                    }
                }
                if (!this.IsNullOrEmpty(HierarchyInfo.GlobalViariable))
                {
                    // Global variables are read from the user's decoded Detail. Values from every
                    // entry with a matching key are appended.
                    var userDetail = Security.Users.UsersDetail.Decode(user.Detail);
                    foreach (var Member in HierarchyInfo.GlobalViariable)
                    {
                        bool flag = false;
                        if(userDetail.GlobalVariables != null)
                            foreach (var item in userDetail.GlobalVariables)
                            {
                                if (item.Key.Equals(Member))
                                {
                                    foreach (var x in item.Value)
                                        list.Add(x);
                                    flag = true;
                                }
                            }

                        if (!flag)
                        {
                            // Fallback for a variable the user does not carry: Member is parsed as
                            // a table Id, and a non-numeric value makes Convert.ToInt32 throw
                            // FormatException. AsEnumerable loads the rows before filtering them
                            // in memory. DefaultValue holds a JSON string array such as ["x","y"].
                            var context = new EDMs.DashboardAppDataEntities();
                            var ser = new JavaScriptSerializer();
                            var gv_item = (from m in context.tbl_GlobalVariables.AsEnumerable()
                                        where m.Id == Convert.ToInt32(Member)
                                        select m).FirstOrDefault();
                            if (gv_item != null && !String.IsNullOrEmpty(gv_item.DefaultValue))
                            {
                                var gvValues = (List<string>)ser.Deserialize(gv_item.DefaultValue, typeof(List<string>));

                                foreach (var gv_Value in gvValues)
                                    list.Add(gv_Value);
                            }
                        }
                    }
                }

                // The list can be empty when the requested sources hold no values.
                // getMemberCollection then yields " {}" rather than null.
                return list;
            }
            else if (!IsNullOrEmpty(HierarchyInfo.Members))
                return HierarchyInfo.Members;
            else
                return null;
        }

        private bool IsMemberOfObject(HierarchyInfo hf, string uniquename)
        {
            // Ownership is plain substring containment. For example, "[Date].[Year]" owns
            // "[Date].[Year].&[2020]" but not "[Date].[Year2].&[1]".
            return uniquename.Contains(hf.UniqueName);
        }

        private static bool IsMemberUniqueName(string value)
        {
            // Accepts one or more bracketed parts joined by dots. A part may start with & and may
            // be followed by &[..] compound keys, and "]]" is allowed inside brackets.
            // "[Date].[Year].&[2020]" and "[A].[B].&[1]&[2]" match, while anything with trailing
            // text such as a closing parenthesis does not.
            const string part = @"&?\[(?:[^\]]|\]\])*\](?:&\[(?:[^\]]|\]\])*\])*";
            return value != null && Regex.IsMatch(value, @"\A" + part + @"(?:\." + part + @")*\z");
        }

        private bool IsLastLevel(HierarchyInfo mHierarchy)
        {
            if (mHierarchy.IsNamedSet) return true;

            if (mHierarchy.Type == HierarchyInfo.Types.Hierarchy)
            {
                // A hierarchy counts as last only when it has an "(All)" level whose Members
                // collection is empty. A missing level or member collection gives false. Named
                // sets and levels always count as last.
                var last = ci.Dimensions.SelectMany(m => m.Hierarchies).FirstOrDefault(m => m.UniqueName.Equals(mHierarchy.UniqueName)).Levels.FirstOrDefault(m => m.Name.Equals("(All)"));
                return last?.Members?.Count == 0;
            }
            else
                return true;
        }

        public string GetMdx(Stack<KeyValue> FilterStack, ref bool IsLast, ref bool IsNotLastForChildern, List<UsersProperty> userVariable)
        {
            var ChartInfoId = ChartInfo.Id;
            var ser = new JavaScriptSerializer();

            // The drill depth is 1 plus the number of key entries in every stack item. For
            // example, keys ["a"] and ["b","c"] give 4, and the active dimension is the first
            // hierarchy with an applyLevel of at least 4.
            var currentLevel = 1;

            foreach (var item in FilterStack)
            {
                var list = ser.Deserialize<List<string>>(item.key);

                currentLevel += list.Count;
            }
            var activeDimension = mHierarchy.FirstOrDefault(m => m.applyLevel >= currentLevel);

            var activeFilters = mHierarchy.Where(m => m.applyLevel == activeDimension.applyLevel).ToList();
            var count = activeFilters.Count;
            var activeFilterItems = activeFilters.ToList();

            var return_query = "";

            Where = new List<List<string>>();
            // getRowset fills Where with drilled and secondary hierarchies first. The chart's own
            // Where items are merged afterwards, so they intersect with those sets when they share
            // a dimension and hierarchy pair.
            return_query = getRowset(Where, ref IsLast, ref IsNotLastForChildern, FilterStack, userVariable);
            var Measures_query = "";
            var members = new List<string>();
            var columnsMembers = new List<string>();
            if (ChartInfo.SeriesLevel != null)
                foreach (var item in ChartInfo.SeriesLevel)
                {
                    // Each series level contributes its restricted member set or, failing that,
                    // all its children. These sets are crossed with the measures on axis 0.
                    var columnsMember = getMemberCollection(item, userVariable);
                    if (columnsMember != null)
                        columnsMembers.Add(columnsMember);
                    else
                        columnsMembers.Add(item.UniqueName + (item.Type == HierarchyInfo.Types.Level ? ".children" : ".children"));
                }

            var columnsMembers_query = IsNullOrEmpty(columnsMembers) ? "" : (" , " + string.Join(",", columnsMembers));
            var columnsMembers2_query = IsNullOrEmpty(this.ChartInfo.SeriesLevel) ? "" : (" , " + string.Join(",", this.ChartInfo.SeriesLevel));

            foreach (var item in mMeasures)
            {
                Measures_query += " OR NOT ISEMPTY((" + item.UniqueName + columnsMembers2_query + "))";
                members.Add(item.UniqueName);
            }
            foreach (var item in mKpis)
            {
                Measures_query += " OR NOT ISEMPTY((" + item.UniqueName + columnsMembers2_query + "))";
                members.Add(item.UniqueName);
            }

            var Measures_query2 = "";
            if (!IsNullOrEmpty(members))
            {
                // For example, measures [Measures].[A] and [Measures].[B] with one series set give
                // " ({ [Measures].[A],[Measures].[B] } , {x,y} )".
                Measures_query2 = " ({ " + String.Join(",", members) + " }" + columnsMembers_query + " )";

                // Strips the leading " OR" that the loops above prepend to the first term.
                Measures_query = Measures_query.Substring(3);
            }
            var BaseQuery = " non empty( " + return_query + " )";

            if (this.ChartInfo.Where != null)
                foreach (var item in this.ChartInfo.Where)
                {
                    // When no member restriction applies, the item's unique name itself becomes a
                    // one-element slicer set.
                    var list = getMemberCollectionArray(item, userVariable) ?? new List<string>() { item.UniqueName };

                    WhereAdd(Where, list);
                }

            // Empty sets, including intersections that came out empty, are left out of the WHERE
            // clause entirely.
            var Whereselect = Where.Where(m => !IsNullOrEmpty(m)).Select(m => "{" + string.Join(",", m) + "}").ToList();
            var Where_query = IsNullOrEmpty(Whereselect) ? "" : "  WHERE (" + String.Join(",", Whereselect) + ")";

            var result = "SELECT " +
                     " " +
                     Measures_query2 +
                     " ON 0" +
                     ", " +
                     BaseQuery +
                     " ON 1 " +
                     " FROM [" + mCubeName + "] " + Where_query;

            // With no measures or KPIs, a constant calculated member z fills axis 0. The rows are
            // then not wrapped in non empty.
            if (String.IsNullOrEmpty(Measures_query2))
                result = "WITH MEMBER z AS 0 SELECT z ON 0, " +
                          return_query +
                 " ON 1" +
                 " FROM [" + mCubeName + "]" + Where_query;
            return result;

        }


        /// <summary>
        /// Keeps at most one slicer set per dimension and hierarchy pair. A second set for the same
        /// pair is intersected with the first, so both constraints apply. An empty list is stored
        /// as is and matches no pair.
        /// </summary>
        private void WhereAdd(List<List<string>> where, List<string> list)
        {
            // Empty lists are appended as they are, because an empty list has no first element
            // from which to derive a dimension key.
            if (list.Count == 0)
            {
                where.Add(list);
                return;
            }
            var top = list.First();

            var dim = getDimention(top);
            var foundWhere = where.FirstOrDefault(m => m.Count > 0 && getDimention(m.First()).Equals(dim));
            if (foundWhere != null)
            {
                where.Remove(foundWhere);
                // For example, {[G].[C].&[1],[G].[C].&[2]} already stored and a new {[G].[C].&[2]}
                // leave {[G].[C].&[2]}. The merged list moves to the end of where.
                foundWhere = foundWhere.Intersect(list).Distinct().ToList();
                where.Add(foundWhere);
            }
            else
            {
                where.Add(list);
            }

        }

        private string getDimention(string top)
        {
            var temp = top.Split(new string[] { "[", "].[", "].&[", "]" }, StringSplitOptions.RemoveEmptyEntries);

            // Keeps the first two name parts: "[Geo].[Country].&[1]" becomes "[Geo].[Country]". A
            // name with fewer than two parts throws IndexOutOfRangeException.
            return string.Format("[{0}].[{1}]", temp[0], temp[1]);
        }

        private string getRowset(List<List<string>> Where, ref bool IsLast, ref bool IsNotLastForChildern, Stack<KeyValue> FilterStack, List<UsersProperty> userVariable)
        {
            var ser = new JavaScriptSerializer();
            var return_query = "";

            KeyValue last_stack = null;

            if (!IsNullOrEmpty(FilterStack))
                last_stack = FilterStack.Peek();

            // Only global filters of ValuesType 0 or 4 that carry values are used. Each Key is
            // JSON such as {"datasourceId":3,"UniqueName":"[Geo].[Country]"}.
            var gf = globalFilter?.Where(m => (m.ValuesType == 0 || m.ValuesType == 4) && m.Value.Count > 0).Select(m =>
            {
                var x = JsonConvert.DeserializeAnonymousType(m.Key, new
                {
                    datasourceId = 0,
                    UniqueName = ""
                });
                var toUse = m.Value;

                if(m.ValuesType == 4)
                {
                    // ValuesType 4 keeps only the filter's first value.
                    toUse = new List<string>() { toUse.First() };
                }

                return new { x.datasourceId, x.UniqueName, Value = toUse, m.ValuesType };
            }).ToList();

            // Filters with the same UniqueName, data source and type are merged into one entry,
            // with their value lists concatenated.
            gf = gf?.GroupBy(m => new { m.UniqueName, m.datasourceId, m.ValuesType }).Select(m => new { m.Key.datasourceId, m.Key.UniqueName, Value = m.SelectMany(n => n.Value).Select(v => v).ToList(), m.Key.ValuesType }).ToList();

            // The prototype array only fixes the element type. Anonymous types with the same
            // property names, types and order share one type, so gfFound can hold entries from gf,
            // and Clear leaves the list empty.
            var gfFound = new[] { new { datasourceId = 0, UniqueName = "", Value = new List<string>(), ValuesType = 0 } }.ToList();
            gfFound.Clear();
            for (int i = 0; i < mHierarchy.Count; i++)
            {
                if (mHierarchy[i].IsNamedSet)
                {
                    // A named set is used as the row axis only when the drill depth equals its
                    // position. It returns immediately with IsLast set, and at any other depth it
                    // is skipped.
                    if (FilterStack.Count == i)
                    {
                        return_query = "({" + mHierarchy[i].UniqueName + "})";
                        IsLast = true;
                        return return_query;
                    }

                    continue;
                }
                // A global filter belongs to this hierarchy when its first value contains the
                // hierarchy's unique name. Only the first such filter is used.
                var gfFounded = gf?.FirstOrDefault(m => IsMemberOfObject(mHierarchy[i], m.Value.FirstOrDefault()));

                if (gfFounded != null)
                    gfFound.Add(gfFounded);

                var matched = false;
                // A Stack enumerates from the most recent push down, and the first entry whose
                // value belongs to this hierarchy wins.
                if (!IsNullOrEmpty(FilterStack))
                    foreach (var item in FilterStack)
                    {
                        var filterElement = ser.Deserialize<List<string>>(item.key).First();
                        var filterValue = ser.Deserialize<List<string>>(item.value).First();

                        // The value is spliced directly into MDX text, so anything that is not a
                        // well-formed member unique name is rejected first.
                        if (!IsMemberUniqueName(filterValue))
                            throw new ArgumentException("Invalid member unique name in filter.", nameof(FilterStack));

                        if (IsMemberOfObject(mHierarchy[i], filterValue))
                        {
                            // A drilled level goes into the slicer, merged with the matching
                            // global filter values, and does not take the row axis.
                            if (mHierarchy[i].Type == HierarchyInfo.Types.Level)
                            {
                                var nval = new List<string>() { filterValue };
                                if (gfFounded != null) 
                                {
                                    var list = new List<string>();

                                    list.AddRange(gfFounded.Value);
                                    list.Add(filterValue);

                                    nval = list.Distinct().ToList();
                                }
                                WhereAdd(Where, nval);
                            }
                            else
                            {
                                // A drilled hierarchy becomes the row axis as the clicked member's
                                // children, unless a global filter replaces them with its own set.
                                return_query = filterValue + ".children";
                                if (gfFounded != null)
                                    return_query = "({" + string.Join(",", gfFounded.Value) + "})";
                                var allowLastLevel = false;

                                // Drilling into the final hierarchy sets both flags.
                                // allowLastLevel is always false here.
                                if (i == mHierarchy.Count - 1 && !allowLastLevel)
                                {
                                    IsLast = true;
                                    IsNotLastForChildern = true;
                                }
                            }
                            matched = true;
                            break;
                        }
                    }

                if (matched)
                    continue;

                // The first hierarchy that is neither drilled nor preceded by a row choice becomes
                // the row axis.
                if (String.IsNullOrEmpty(return_query))
                {
                    var objMemberCollection = getMemberCollection(mHierarchy[i], userVariable);

                    return_query = objMemberCollection ?? (mHierarchy[i].UniqueName + (mHierarchy[i].Type == HierarchyInfo.Types.Level ? ".children" : ".children"));
                    if (gfFounded != null)
                    {
                        var list = gfFounded.Value;

                        if (objMemberCollection != null)
                        {
                            var list2 = getMemberCollectionArray(mHierarchy[i], userVariable);

                            // When both a global filter and a user restriction apply, only members
                            // present in both remain.
                            list = list.Intersect(list2).ToList();
                        }
                        return_query = "{" + string.Join(", ", list) + "}";
                    }
                    // Only the final hierarchy can mark the query as last, and then only if
                    // IsLastLevel agrees.
                    if (i == mHierarchy.Count - 1)
                    {
                        if (IsLastLevel(mHierarchy[i]))
                            IsLast = true;
                    }
                }
                else
                {
                    // Once the row axis is chosen, each remaining hierarchy becomes a slicer set:
                    // its restricted members, the global filter values, or the bare hierarchy
                    // name.
                    var temp = getMemberCollectionArray(mHierarchy[i], userVariable);

                    if (gfFounded != null)
                    {
                        var list = gfFounded.Value;

                        if (temp != null)
                        {
                            var temp2 = getMemberCollectionArray(mHierarchy[i], userVariable);

                            list = list.Intersect(temp2).ToList();
                        }

                        temp = list;
                    }

                    WhereAdd(Where, temp ?? new List<string>() { mHierarchy[i].UniqueName });
                }
            }


            // Global filters that matched no hierarchy are still applied as slicer sets. IndexOf
            // finds the same group objects, so only unmatched ones are added.
            if (gf != null)
                gf.Where(m => gfFound.IndexOf(m) == -1).ToList().ForEach(m => {
                    var value = m.Value;
                    WhereAdd(Where, value);
                });

            // The result stays an empty string when no hierarchy produced a row set, for example
            // when every hierarchy was drilled as a level.
            return return_query;
        }
    }
}
