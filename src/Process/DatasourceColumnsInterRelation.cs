/*
 * Loads the join relations between datasources from the database, groups them into edges, and
 * builds a graph used to plan joins between datasources. A lazily created singleton holds the
 * relation list, the transitive sets and a GraphAnalysis instance. CalculateRules must run before
 * any query; it also points the shared MapProvider at the new graph and clears its cache. Queries
 * return the datasources related to one id, the nearest node between two groups, or an ordered
 * list of joins covering the requested nodes. An optional chart's JSON detail can exclude chosen
 * relations from the shortest-path maps used by the last two.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EDMs;
using Newtonsoft.Json;
using BLL.Process.OLAP;
using System.Data.Entity;

namespace BLL.Process
{
    public  class DatasourceColumnsInterRelation
    {
        public class RelationInfo
        {
            public int id { get; set; }
        }
        /// <summary>
        /// Marked volatile so the double-checked lock in GetInstance never hands out a partly
        /// constructed instance.
        /// </summary>
        private static volatile DatasourceColumnsInterRelation instance;
        /// <summary>
        /// Groups of datasource ids produced by TransitiveRules from mRelation;
        /// GetRelatedDatasourceNew reads them.
        /// </summary>
        private List<List<int>> Sets;
        private GraphAnalysis<int> mGraphAnalysis;
        private List<RuleItem<int>> mRelation;
        private GraphAnalysis<int>.Maps defaultMap;
        private object sync = new object();
        private static object syncRoot = new Object();
 
        /// <summary>
        /// Private, so the only way to build one is GetInstance; construction loads all relations
        /// at once.
        /// </summary>
        private DatasourceColumnsInterRelation(DashboardAppDataEntities _db=null)
        {
            CalculateRules(_db);
        }

        /// <summary>
        /// The _db argument only matters on the very first call, which builds the instance; later
        /// calls ignore it and return the cached singleton.
        /// </summary>
        public static DatasourceColumnsInterRelation GetInstance(DashboardAppDataEntities _db = null)
        {
            if (instance == null)
            {
                lock (syncRoot)
                {
                    if (instance == null)
                        instance = new DatasourceColumnsInterRelation(_db);
                }
            }
            return instance;
        }

        /// <summary>
        /// Caches all-pair shortest-path maps per combination of base node list and excluded
        /// relations. mGraphAnalysis must be assigned before getMap is called; CalculateRules does
        /// that.
        /// </summary>
        public class MapProvider
        {
            public static MapProvider Instance=new MapProvider();
            private object sync=new object();
            private Dictionary<string, GraphAnalysis<int>.Maps> recalcDic = new Dictionary<string, GraphAnalysis<int>.Maps>();
            internal GraphAnalysis<int> mGraphAnalysis;



            /// <summary>
            /// The key is order-independent. For example, list {5,2} with exclusions {{3,1},{7,4}}
            /// gives "2-5|1=3!4=7". A null ExceptRelation becomes one empty pair and joins to "".
            /// An empty outer list also gives "". Both produce the plain key "2-5", so they share a
            /// cache entry.
            /// </summary>
            internal GraphAnalysis<int>.Maps getMap(List<int> list, List<List<int>> ExceptRelation)
            {
                if (ExceptRelation == null) ExceptRelation = new List<List<int>>{ new List<int> { }};
                // Holding the lock across the lookup and the calculation means each key is
                // computed once, even when several callers ask for it together.
                lock (sync)
                {
                    var key = String.Join("-", list.OrderBy(m => m));
                    var ExceptRelationStr = string.Join("!", ExceptRelation.Select(m => String.Join("=", m.OrderBy(x=>x).ToList())).OrderBy(m=>m));
                    key += String.IsNullOrEmpty(ExceptRelationStr) ? "" : "|" + ExceptRelationStr;
                    if (!recalcDic.ContainsKey(key))
                    {
                        var map=  mGraphAnalysis.CalculateAllPairShortestPath(list,ExceptRelation);
                        recalcDic[key] = map;

                    }
                   
                    return recalcDic[key];
                }
            }



            /// <summary>
            /// Drops every cached map so that later lookups are recomputed against the graph
            /// currently assigned.
            /// </summary>
            public void reset()
            {
                recalcDic = new Dictionary<string, GraphAnalysis<int>.Maps>();
            }
        }

        /// <summary>
        /// Rows are grouped by the ordered pair (Left, Right), so rows stored as A→B and B→A become
        /// separate edges. Each edge takes JoinType from its first row and gets one condition per
        /// row, with both column names passed through replaceSqlFormula.
        /// </summary>
        public void CalculateRules(DashboardAppDataEntities _db = null)
        {
            var db = (_db==null?new DashboardAppDataEntities():_db);
            var tbl_DatasourceInterRelation =db.tbl_DatasourceInterRelation.ToList()
                .GroupBy(m => new {m.LeftDatasourceId, m.RightDatasourceId}).ToList();
            this.mRelation = tbl_DatasourceInterRelation.Select(m => new RuleItem<int> 
            {
                Left = m.Key.LeftDatasourceId,
                Right= m.Key.RightDatasourceId,
                JoinType= m.First().JoinType,
                Conditions= m.Select(n=>new Conditions { 
                    LeftFormula=CalculateColumnHelper.replaceSqlFormula(n.LeftColumnName, db, null),
                    RightFormula= CalculateColumnHelper.replaceSqlFormula(n.RightColumnName, db, null),
                    operand=n.Operand
                }).ToList()
            }).ToList();


            Sets = new TransitiveRules<int>(this.mRelation).GetSets();
            this.mGraphAnalysis = new GraphAnalysis<int>();
            this.mGraphAnalysis.SetGraph(this.mRelation);
            // Order matters here: the provider gets the new graph before reset, and defaultMap,
            // built with no base nodes and no exclusions, is computed only after that.
            MapProvider.Instance.mGraphAnalysis = this.mGraphAnalysis;
            MapProvider.Instance.reset();
            this.defaultMap = MapProvider.Instance.getMap(new List<int> { }, null);
        }
        /// <summary>
        /// Matches the first relation in either direction. If it is stored the other way round, the
        /// formulas are swapped so LeftFormula always belongs to leftDatasourceId; the operand is
        /// kept as is. First throws InvalidOperationException when no relation joins the two ids.
        /// </summary>
        public List<Conditions> GetRelatedFiles(int leftDatasourceId, int RightDatasourceId) {
            var itm = mRelation.First(m => (m.Left == leftDatasourceId && m.Right == RightDatasourceId) || (m.Right == leftDatasourceId && m.Left == RightDatasourceId));
            if (itm.Left != leftDatasourceId || itm.Right != RightDatasourceId) {
                return itm.Conditions.Select(n => new Conditions {
                    LeftFormula = n.RightFormula,
                    RightFormula = n.LeftFormula,
                    operand = n.operand
                }).ToList();

            }
            return itm.Conditions;

        }


        /// <summary>
        /// Returns the deduplicated union of every set containing p. -1 yields an empty list, and
        /// an id found in no set yields just [p].
        /// </summary>
        public List<int> GetRelatedDatasourceNew(int p)
        {

            List<int> reVal = new List<int>();
            if (p == -1) return reVal;
            Sets.Where(m => m.Contains(p)).ToList().ForEach(m => { reVal.AddRange(m); });
            if (reVal.Count == 0) reVal.Add(p);
            return reVal.Distinct().ToList();
        }

        private List<Tuple<int,string,string>> resultNode = new List<Tuple<int, string, string>>();
        private List<KeyValuePair<int, string>> handledNode = new List<KeyValuePair<int, string>>();

        /// <summary>
        /// Two tuples count as equal when their Item1 ids match, whatever the strings hold.
        /// </summary>
        public class IntersectDatasource : IEqualityComparer<Tuple<int, string, string>>
        {
            public bool Equals(Tuple<int, string, string> x, Tuple<int, string, string> y)
            {
                return x.Item1 == y.Item1;
            }

            public int GetHashCode(Tuple<int, string, string> x)
            {
                return x.Item1.GetHashCode();
            }
        }

        /// <summary>
        /// A null recalcBaseOnFormId is treated as an empty list. Together with the chart's
        /// exclusions it selects the cached map that the graph's FindNearest search uses.
        /// </summary>
        public int FindNearest(List<int> from,List<int> to, List<int> recalcBaseOnFormId=null,ChartInfo info=null)
        {

            if (recalcBaseOnFormId == null) recalcBaseOnFormId=   new List<int>();
            var exceptRelations = getExceptionRelation(info);
            GraphAnalysis<int>.Maps minMap = MapProvider.Instance.getMap(recalcBaseOnFormId, exceptRelations);

            return mGraphAnalysis.FindNearest(from, to, minMap);
        }
      

        /// <summary>
        /// Builds a minimum spanning tree over nodes, then emits its edges in an order where each
        /// join attaches to datasources already placed, starting from nodes.First(). An empty nodes
        /// list throws.
        /// </summary>
        public List<RuleItem<int?>> GetPath(List<int> nodes, List<int> recalcBaseOnFormId = null, DashboardAppDataEntities db = null, ChartInfo info=null)
        {
            if (recalcBaseOnFormId == null) recalcBaseOnFormId = new List<int>();
            var exceptRelations = getExceptionRelation(info,db);
            var minMap= MapProvider.Instance.getMap(recalcBaseOnFormId, exceptRelations);
            var reVal = new List<RuleItem<int?>>();
            var acpull = mGraphAnalysis.MinimumSpanningTree(nodes, minMap);
            var inserted = new List<int>();
            var count = acpull.Count;
            var baseDs=nodes.First();
            for (var i = 0; i < count; i++)
            {
                // Picks the first remaining edge touching an already inserted node. Before
                // anything is inserted, it picks the first edge touching baseDs; First throws if
                // no edge qualifies.
                var itm = acpull.First(n =>
                {
                    return inserted.Contains(n.Item1) || inserted.Contains(n.Item2) ||
                           ((inserted.Count == 0) && (n.Item1 == baseDs  || n.Item2 == baseDs));
                });

                acpull.Remove(itm);
                var item = mRelation.First(n => 
                (n.Left == itm.Item1 && n.Right == itm.Item2) || (n.Right == itm.Item1 && n.Left == itm.Item2));
                var tmp =new RuleItem<int?>();
                // The first edge inserts both ends and is oriented so baseDs is Left. For example,
                // with baseDs 7 and a stored edge Left=3, Right=7 LEFT JOIN, the result is Left=7,
                // Right=3 RIGHT JOIN with the formulas swapped.
                if (inserted.Count == 0)
                {
                    inserted.Add(item.Left); inserted.Add(item.Right);
                    var needReverce = (baseDs != item.Left);
                    tmp.Left = (needReverce ? item.Right : item.Left);
                    tmp.Right = (needReverce ? item.Left : item.Right);
                    tmp.Conditions = item.Conditions.Select(m =>
                    {
                        if (needReverce) return new Conditions
                        {
                            LeftFormula = m.RightFormula,
                            RightFormula = m.LeftFormula,
                            operand = m.operand
                        };
                        else return m;                                                    
                            
                    }).ToList()
                        ;
                    // Only LEFT and RIGHT JOIN are mirrored when the edge is reversed, compared
                    // case-insensitively; any other join type passes through unchanged.
                    tmp.JoinType = (needReverce ? 
                        (item.JoinType.Equals("LEFT JOIN",StringComparison.InvariantCultureIgnoreCase)? "RIGHT JOIN"
                        : (item.JoinType.Equals("RIGHT JOIN", StringComparison.InvariantCultureIgnoreCase) ? "LEFT JOIN" : item.JoinType))
                                   : item.JoinType);
                  
                } else
                {
                    // If Right is already placed, the edge is reversed so the known node ends up
                    // on the Left, and only the new node is added to inserted.
                    var needReverce = inserted.Contains(item.Right);
                   
                    inserted.Add(needReverce ? item.Left : item.Right);

                    tmp.Left = (needReverce ? item.Right : item.Left);
                    tmp.Right = (needReverce ? item.Left : item.Right);
                    tmp.Conditions = item.Conditions.Select(m =>
                    {
                        if (needReverce) return new Conditions
                        {
                            LeftFormula = m.RightFormula,
                            RightFormula = m.LeftFormula,
                            operand=m.operand
                        };
                        else return m;
                    }).ToList()
                        ;

                    tmp.JoinType = (needReverce ?
                        (item.JoinType.Equals("LEFT JOIN", StringComparison.InvariantCultureIgnoreCase) ? "RIGHT JOIN"
                        : (item.JoinType.Equals("RIGHT JOIN", StringComparison.InvariantCultureIgnoreCase) ? "LEFT JOIN" : item.JoinType))
                                   : item.JoinType);

                  
                }
                reVal.Add(tmp);
            }
            return reVal;
        }
        /// <summary>
        /// Reads chartProp.info.exceptRelation from the chart's Detail JSON. When enable is true,
        /// it loads the meta rows whose Id is listed, and each row's Data {left,right} becomes a
        /// pair. The pair's order does not matter, because getMap sorts within it. A null info or a
        /// disabled flag returns an empty list.
        /// </summary>
        private List<List<int>> getExceptionRelation(ChartInfo info,DashboardAppDataEntities db=null)
        {
            if (db == null) db=new DashboardAppDataEntities();
            var ExceptRelation= new List<List<int>>();
            if (info != null)
            {
                var jsonDecode = JsonConvert.DeserializeAnonymousType(info.Detail, new
                {
                    chartProp =
                    new
                    {
                        info = new
                        {
                            exceptRelation = new
                            {
                                enable = (bool?)false,
                                relations = new List<int>()
                            }
                        }
                    }
                });
                if (jsonDecode?.chartProp?.info?.exceptRelation?.enable == true)
                {
                    var exceptions = jsonDecode?.chartProp?.info?.exceptRelation?.relations??new List<int>();
                    // ToList runs the database query first, so the JSON parsing in Select runs in
                    // memory rather than being translated to SQL.
                    ExceptRelation = db.tbl_DatasourceInterRelationMeta.Where(m=> exceptions.Contains((int)m.Id)).ToList().Select(m =>
                    {
                        var op = JsonConvert.DeserializeAnonymousType(m.Data,
                            new
                            {
                                left = 0,
                                right = 0
                            });
                        return new List<int> { op.right, op.left };
                    }).ToList();
                }
            }

            return ExceptRelation;
        }
    }
}
