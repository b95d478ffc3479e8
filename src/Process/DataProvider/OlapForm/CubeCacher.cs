/*
 * Keeps a process-wide singleton cache of OLAP metadata with three maps: cube info keyed by
 * datasource and cube, measure group lists keyed by datasource, and schema objects keyed by
 * datasource, cube and unique name. Each getter checks its map under a lock, builds the entry on
 * the first miss, and returns the stored value on later calls. The cube info map uses an async
 * lock, while the other two lock on the dictionary itself. ClearCache drops every measure group
 * list and one cube info entry.
 */
using BLL.Log;
using Nito.AsyncEx;
using Microsoft.AnalysisServices.AdomdClient;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BLL.Process.DataProvider.OlapForm
{
    public class CubeCacher
    {
        /// <summary>
        /// Keys are "datasourceId-cubeName", for example "7-Sales" for datasource 7 and cube Sales.
        /// </summary>
        Dictionary<string, AnalysisHelper.DataObjects.CubeInfo> map = new Dictionary<string, AnalysisHelper.DataObjects.CubeInfo>();
        Dictionary<long, List<AnalysisHelper.MeasureGroup>> mapCubeList = new Dictionary<long, List<AnalysisHelper.MeasureGroup>>();
        /// <summary>
        /// AsyncLock lets getCube await the lock without blocking a thread.
        /// </summary>
        private readonly AsyncLock lockCube = new AsyncLock();
        /// <summary>
        /// Keys are "datasourceId-cubeName-uniqueName"; values are stored as object and returned
        /// without casting.
        /// </summary>
        Dictionary<string, object> SchemaObjectMap = new Dictionary<string, object>();


        //Singelton 
        private static readonly CubeCacher instance = new CubeCacher();
        private CubeCacher() { }
        public static CubeCacher Instance { get { return instance; } }

        /// <summary>
        /// The conn argument is not used; the cube is built once per key, so later callers get the
        /// first cached cube whatever username or routeInfo they pass.
        /// </summary>
        public async Task<AnalysisHelper.DataObjects.CubeInfo> getCube(AdomdConnection conn, long datasourceId, string cubeName, string username, LogManager.RouteInfo routeInfo)
        {
            var key = datasourceId.ToString() + "-" + cubeName;
            using (await lockCube.LockAsync())
            {
                if (!this.map.ContainsKey(key))
                {
                    AnalysisHelper h = new AnalysisHelper((int)datasourceId, username, routeInfo);
                    var cube = h.GetOlapCube(cubeName, false);
                    map[key] = cube;
                }
            }

            return map[key];
        }

        /// <summary>
        /// The fetch runs while holding the lock, so callers for any datasource wait until it
        /// finishes.
        /// </summary>
        public List<AnalysisHelper.MeasureGroup> getCubeList(AdomdConnection conn, long datasourceId, string username, LogManager.RouteInfo routeInfo)
        {
            lock (this.mapCubeList)
            {
                if (!this.mapCubeList.ContainsKey(datasourceId))
                {
                    AnalysisHelper h = new AnalysisHelper((int)datasourceId, username, routeInfo);
                    // Add cannot hit a duplicate key here, because the ContainsKey check runs
                    // under the same lock.
                    mapCubeList.Add(datasourceId, h.getCubeList(conn));
                }

                return this.mapCubeList[datasourceId];
            }
        }

        /// <summary>
        /// Opens conn if it is closed and leaves it open afterwards.
        /// </summary>
        public object GetSchemaObject(SchemaObjectType t, string uniquname, AdomdConnection conn, long datasourceId, string cubeName)
        {
            var key = datasourceId.ToString() + "-" + cubeName + "-" + uniquname;
            lock (this.SchemaObjectMap)
            {
                if (!this.SchemaObjectMap.ContainsKey(key))
                {
                    if (conn.State == System.Data.ConnectionState.Closed)
                        conn.Open();
                    SchemaObjectMap[key] = conn.Cubes[cubeName].GetSchemaObject(t, uniquname);
                    if (t == SchemaObjectType.ObjectTypeHierarchy)
                    {
                        var hs = ((Hierarchy)SchemaObjectMap[key]).HierarchyOrigin;
                    }
                }

                return SchemaObjectMap[key];
            }
        }

        /// <summary>
        /// Clears the measure group lists of all datasources, not only datasourceId, and leaves
        /// SchemaObjectMap untouched.
        /// </summary>
        public void ClearCache(int datasourceId, string cubeName)
        {
            lock (this.mapCubeList)
            {
                mapCubeList.Clear();
            }
            var key = datasourceId.ToString() + "-" + cubeName;
            if (this.map.ContainsKey(key))
                this.map.Remove(key);
        }
    }
}
