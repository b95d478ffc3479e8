/*
 * Reads cube and table metadata and member lists for a dashboard data source, either from an
 * Analysis Services cube over ADOMD.NET or from a SQL or tabular data source stored in the
 * application database. The constructor loads the data source record and, for a cube source with
 * no custom query, builds the ADOMD connection string into olapCs, which every cube method opens
 * its own connection with. Cube metadata flows from CubeDef objects and MDSCHEMA rowsets into the
 * nested DataObjects tree of dimensions, hierarchies, levels, members, measures, KPIs and named
 * sets. For non-cube sources the same tree is built from the stored schema XML and calculated
 * columns, and member values come from generated SQL or DAX queries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Core.EntityClient;
using System.Data.SqlClient;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Microsoft.AnalysisServices.AdomdClient;

using Newtonsoft.Json.Linq;

using BLL.Security;
using BLL.Process;
using BLL.Process.DataSource;
namespace BLL.Process
{
    /// <summary>
    /// Each instance is bound to one data source and one user, fixed in the constructor; IsOlapCube
    /// decides which of the two code paths each public method takes.
    /// </summary>
    public class AnalysisHelper
    {

        /// <summary>
        /// Wraps the loaded data source row; its Type and Query decide the cube path, and its Id
        /// keys the later database lookups.
        /// </summary>
        public BLL.Process.DataSource.DataSourceAddMsOlap model;
        EDMs.security_Users user;
        /// <summary>
        /// Only filled on the cube path, where its Lang value is passed into the connection string.
        /// </summary>
        Security.Users.EditUserModel userDetail;
        /// <summary>
        /// ADOMD connection string, set only when the source is a cube with no Query; on any other
        /// source it stays null, so the ADOMD-based methods are only meaningful after IsOlapCube
        /// returns true.
        /// </summary>
        public string olapCs;

        string username;
        long datasourceId;
        BLL.Log.LogManager.RouteInfo routeInfo;
        /// <summary>
        /// A null DataSourceId becomes 0 in datasourceId, which is the id handed to the cube cache
        /// for this instance.
        /// </summary>
        public AnalysisHelper(int? DataSourceId, string username, BLL.Log.LogManager.RouteInfo routeInfo)
        {
            this.routeInfo = routeInfo;
            this.username = username;
            datasourceId = DataSourceId.GetValueOrDefault();
            EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities();
            db.Configuration.LazyLoadingEnabled = true;
            // Find takes an object key, so the id is cast to long? to match the entity key type.
            EDMs.tbl_DataSources datasource = db.tbl_DataSources.Find((long?)DataSourceId);
            model = new BLL.Process.DataSource.DataSourceAddMsOlap(datasource, routeInfo);

            user = Security.Users.getUserByUsername(username);

            // Same test as IsOlapCube; only cube sources without a custom query get an ADOMD
            // connection string, built in the user's language.
            if (datasource.Type == DataSources.Types.MsOlap && model.Query == null)
            {
                BLL.Process.DataSources.GetImpersonateConnection(model.Username, model.Password);
                userDetail = new Security.Users.EditUserModel(user);
                this.olapCs = model.GetConnectionString(userDetail.Lang);
            }

        }

        #region Olap

        /// <summary>
        /// Opens a short-lived connection per call; the returned ADOMD Hierarchy was fetched
        /// through that connection, so anything that goes back to the server through it may need an
        /// open connection.
        /// </summary>
        public Hierarchy GetHierarchyByUniquename(string uniqueName, string cubeName)
        {
            using (AdomdConnection conn = new AdomdConnection(olapCs))
            {
                conn.Open();
                Hierarchy r = (Hierarchy)conn.Cubes[cubeName].GetSchemaObject(SchemaObjectType.ObjectTypeHierarchy, uniqueName);
                conn.Close();
                return r;
            }
        }
        /// <summary>
        /// Looks a member up by its unique name in the given cube, on a connection that lives only
        /// for this call.
        /// </summary>
        Member GetMemberByUniquename(string uniqueName, string cubeName)
        {
            using (AdomdConnection conn = new AdomdConnection(olapCs))
            {
                conn.Open();
                Member r = (Member)conn.Cubes[cubeName].GetSchemaObject(SchemaObjectType.ObjectTypeMember, uniqueName);
                conn.Close();
                return r;
            }
        }
        /// <summary>
        /// Cube sources return every cube from the shared cube cache as name/caption pairs; any
        /// other source yields a single pair of the record's TableName and Name, so callers treat
        /// the table as the only cube.
        /// </summary>
        public List<string[]> CubeList()
        {
            if (IsOlapCube())
                using (AdomdConnection conn = new AdomdConnection(olapCs))
                {
                    conn.Open();
                    List<string[]> l = DataProvider.OlapForm.CubeCacher.Instance.getCubeList(conn, datasourceId, username, routeInfo).Select(m => new string[] { m.name, m.caption }).ToList();
                    return l;
                }
            EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities();
            EDMs.tbl_DataSources a = db.tbl_DataSources.Find(model.Id);
            List<string[]> rlt = new List<string[]>();
            rlt.Add(new string[] { a.TableName, a.Name });
            return rlt;
        }
        public bool IsOlapCube()
        {
            return model.Type == DataSources.Types.MsOlap && model.Query == null;
        }
        /// <summary>
        /// Resolves the caption through the cached cube list rather than the live connection, so a
        /// cube added or renamed after caching is not found and this throws with a message naming
        /// the cube.
        /// </summary>
        public string getCubeCaption(string cubeName, AdomdConnection con)
        {
            var cube = DataProvider.OlapForm.CubeCacher.Instance.getCubeList(con, datasourceId, username, routeInfo).FirstOrDefault(m => m.name.Equals(cubeName));
            if (cube == null)
                throw new Exception($"کیوب {cubeName} در لیست کیوب\u200Cها وجود ندارد. لطفا حافظه موقت برنامه را خالی کنید و در صورت بروز دوباره این خطا احتمالا کیوب مورد نظر حذف شده یا تغییر نام پیدا کرده است.");
            return cube.caption;
        }

        /// <summary>
        /// Splits on the bracket separators and drops empty pieces, then rebuilds the first two
        /// parts. Example: "[Date].[Year].&amp;[2020]" gives Date, Year, 2020 and returns
        /// "[Date].[Year]". The input must have at least two bracketed parts or a[1] throws.
        /// </summary>
        public static string GetHierarchyUniquenameMyMemberUniquename(string member)
        {
            string[] a = member.Split(new string[] { "[", "].[", "].&[", "]" }, StringSplitOptions.RemoveEmptyEntries);
            return $"[{a[0]}].[{a[1]}]";
        }
        /// <summary>
        /// Builds a full cube description on one open connection; an empty name yields null. Every
        /// list is re-sorted by name here, so the sorts inside the helper methods do not decide the
        /// final order.
        /// </summary>
        public DataObjects.CubeInfo GetOlapCube(string CubeName, bool WithMembers = false)
        {
            if (string.IsNullOrEmpty(CubeName)) return null;
            using (AdomdConnection conn = new AdomdConnection(olapCs))
            {
                conn.Open();
                DataObjects.CubeInfo cube = new DataObjects.CubeInfo();
                cube.Name = CubeName;
                cube.Caption = getCubeCaption(CubeName, conn);
                cube.Dimensions = DimensionHierarchyList(CubeName, conn, WithMembers)?.OrderBy(m => m.Name).ToList();
                cube.Kpis = KPIList(CubeName, conn)?.OrderBy(m => m.Name).ToList();
                cube.Measures = MeasureList(CubeName, conn)?.OrderBy(m => m.Name).ToList();
                cube.MeasureGroups = getMeasureGroups(CubeName, conn)?.OrderBy(m => m.name).ToList();
                cube.NamedSets = GetNamedSets(CubeName, conn);
                // Each dimension then gets the names of the measure groups it is linked to,
                // matched on dimension unique name without regard to case.
                var dimentionGroup = getMeasureGroupDimentions(CubeName, conn);
                cube.Dimensions.ForEach(m =>
                {
                    m.MeasureGroups = dimentionGroup.Where(d => d.Dimension.Equals(m.UniqueName, StringComparison.InvariantCultureIgnoreCase)).Select(d => d.MeasureGroup).ToList();
                });
                conn.Close();
                return cube;
            }
        }
        /// <summary>
        /// Cube sources are answered from the cube cache by model.Id; other sources become a single
        /// pseudo cube whose name and caption are the requested name and whose only dimension is
        /// the data source itself, with hierarchies sorted by name.
        /// </summary>
        public async Task<DataObjects.CubeInfo> CubeInfo(string CubeName, bool WithMembers = false)
        {
            if (IsOlapCube())
                using (AdomdConnection con = new AdomdConnection(olapCs))
                {
                    con.Open();
                    return await DataProvider.OlapForm.CubeCacher.Instance.getCube(con, model.Id, CubeName, username, routeInfo);
                }
            return new DataObjects.CubeInfo()
            {
                Name = CubeName,
                Caption = CubeName,
                Dimensions = new List<DataObjects.Dimension> {
                GetDatasourceDimention((int)model.Id)
            }
                .Select(m =>
                {
                    m.Hierarchies = m.Hierarchies?.OrderBy(h => h.Name).ToList();
                    return m;
                })
                .ToList()
            };
        }
        /// <summary>
        /// The command is created on the caller's connection; the reader is closed by the using
        /// blocks of the callers.
        /// </summary>
        private AdomdDataReader ExecuteReader(AdomdConnection con, string mdx)
        {
            AdomdCommand comm = con.CreateCommand();
            comm.CommandText = mdx;
            return comm.ExecuteReader();
        }

        /// <summary>
        /// Single quotes in the cube name are doubled, so a name such as O'Neil becomes 'O''Neil'
        /// inside the schema query literal.
        /// </summary>
        private List<MeasureGroup> getMeasureGroups(string cubeName, AdomdConnection con)
        {
            var query = $@"SELECT [MEASUREGROUP_NAME], [MEASUREGROUP_CAPTION] FROM $System.MDSCHEMA_MEASUREgroups where cube_name = '{cubeName?.Replace("'", "''")}'";
            using (AdomdDataReader dr = ExecuteReader(con, query))
            {
                List<MeasureGroup> list = new List<MeasureGroup>();
                while (dr.Read())
                {
                    var name = dr[0].ToString();
                    var caption = dr[1].ToString();
                    list.Add(new MeasureGroup()
                    {
                        name = name,
                        caption = caption
                    });
                }
                return list;
            }
        }
        /// <summary>
        /// Reuses the MeasureGroup type as a plain name and caption pair for cubes; the CUBE_SOURCE
        /// filter narrows which rows of the cubes rowset are returned.
        /// </summary>
        public List<MeasureGroup> getCubeList(AdomdConnection con)
        {
            var query = $@"SELECT CUBE_NAME, CUBE_CAPTION FROM $System.MDSCHEMA_CUBES where CUBE_SOURCE = 1";
            using (AdomdDataReader dr = ExecuteReader(con, query))
            {
                List<MeasureGroup> list = new List<MeasureGroup>();
                while (dr.Read())
                {
                    var name = dr[0].ToString();
                    var caption = dr[1].ToString();
                    list.Add(new MeasureGroup()
                    {
                        name = name,
                        caption = caption
                    });
                }
                return list;
            }
        }
        /// <summary>
        /// Returns one row for each measure group and dimension pair in the cube; GetOlapCube uses
        /// these to fill Dimension.MeasureGroups.
        /// </summary>
        private List<MeasuregroupDimensions> getMeasureGroupDimentions(string cubeName, AdomdConnection con)
        {
            var query = $@"SELECT [MEASUREGROUP_NAME], [DIMENSION_UNIQUE_NAME] FROM $System.MDSCHEMA_MEASUREGROUP_DIMENSIONS where cube_name = '{cubeName?.Replace("'", "''")}'";
            using (AdomdDataReader dr = ExecuteReader(con, query))
            {
                List<MeasuregroupDimensions> list = new List<MeasuregroupDimensions>();
                while (dr.Read())
                {
                    var measuregroup = dr[0].ToString();
                    var dimension = dr[1].ToString();
                    list.Add(new MeasuregroupDimensions()
                    {
                        MeasureGroup = measuregroup,
                        Dimension = dimension
                    });
                }
                return list;
            }
        }

        /// <summary>
        /// Plain name and caption pair used for both measure groups and cubes.
        /// </summary>
        public class MeasureGroup
        {
            public string name { get; set; }
            public string caption { get; set; }

        }
        /// <summary>
        /// One link between a measure group name and a dimension unique name.
        /// </summary>
        public class MeasuregroupDimensions
        {
            public string MeasureGroup { get; set; }
            public string Dimension { get; set; }
        }
        #region Datasource

        public static DataObjects.Dimension GetDatasourceDimention(int id)
        {
            EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities();
            EDMs.tbl_DataSources datasource = db.tbl_DataSources.Find((long)id);
            DataSet ds = new DataSet();
            ds.ReadXml(new StringReader(datasource.Schema));

            DataTable schemaTable = ds.Tables["SchemaTable"];
            List<DataObjects.Hierarchy> hlist = new List<DataObjects.Hierarchy>();
            // If the XML has no SchemaTable, the lifted comparison with a null count is false and
            // the loop is skipped.
            for (int i = 0; i < schemaTable?.Rows.Count; i++)
            {
                DataRow dr = schemaTable.Rows[i];
                string name = dr["ColumnName"].ToString();
                // Caption is used as the display name only when the schema has a Caption column;
                // otherwise the column name is shown.
                DataObjects.Level level = new DataObjects.Level(schemaTable.Columns.Contains("Caption") ? dr["Caption"]?.ToString() : name, $"[id{datasource.Id}].[{name}\u200E]");
                DataObjects.Hierarchy h = new DataObjects.Hierarchy(level.Name, false, level.UniqueName);
                h.Levels.Add(new DataObjects.Level(level.Name, level.UniqueName + "-fake"));
                h.Levels.Add(level);
                h.IsNumeric = Helper.InNumber(dr["DataTypeName"].ToString());
                h.DataType = Helper.JsonType(dr["DataTypeName"].ToString());
                hlist.Add(h);
            }
            // ModelType 1 sources take calculated columns stored as measure formulas; all others
            // take those stored as SQL formulas.
            var formulaType = datasource.ModelType == 1 ? OLAP.CalculateColumnHelper.FormulaType.Measure : OLAP.CalculateColumnHelper.FormulaType.Sql;
            db.tbl_OlapCalculatedColumn.Where(m => m.DatasourceId == id && m.FormulaType == (int)formulaType).ToList().ForEach(item =>
            {
                DataObjects.Hierarchy h = DataObjects.Hierarchy.getFromCalculate(item);
                hlist.Add(h);
            });
            var extra = SchemaExtraModel.Get(datasource.SchemaExtra);

            // Hierarchies whose unique name matches a columnName in SchemaExtra take its
            // systemType; if several entries match, the first wins.
            hlist.Where(m => extra.columns.Any(x => x.columnName == m.UniqueName)).ToList().ForEach(h =>
            {
                var e = extra.columns.FirstOrDefault(x => x.columnName == h.UniqueName);
                h.SystemType = e.systemType;
            });

            return new DataObjects.Dimension()
            {
                Name = datasource.Name,
                UniqueName = datasource.Id + "",
                DatasourceType = datasource.Type,
                SystemType = datasource.SystemType,
                ModelType = datasource.ModelType,
                Hierarchies = hlist
            };
        }

        /// <summary>
        /// Cube sources always return false. Otherwise the datasource id is taken from the first id
        /// found in the formula; ModelType 1 sources look up the column type in the cached column
        /// list, and the rest run the formula as SQL and inspect the returned column type.
        /// </summary>
        public bool IsNumeric(string CubeName, string Uniquename)
        {
            if (this.model.Type == DataSources.Types.MsOlap && model.Query == null)
            {
                return false;
            }
            EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities();
            var p = DataProvider.TableForm.TableFromPivot.GetDatasourceInFormulaInt(Uniquename).Item2;
            var ds = db.tbl_DataSources.Find((long)p.First());
            if (ds.ModelType == 1)
            {
                return OLAP.OlapHelper.IsNumber(Process.DataProvider.TableForm.DatasourceColumns.Instance.datasources.First(m => m.datasource.Id == ds.Id).columns.FirstOrDefault(m => m.name == DataProvider.DaxUtils.getColumnName(Uniquename).value).type);
            }


            var userProps = new List<BLL.Security.UsersProperty>();
            var from = DataProvider.TableForm.QueryGenerator.GetFrom(p, db, null, null, null, null, null, ref userProps, null);
            #region replaceSqlFormula
            // Each overall{...} block is replaced with the literal 1 before the SQL is built, so
            // "overall{sum(x)}/x" becomes "1/x".
            string f = Regex.Replace(Uniquename, @"overall{[^}]*}", "1");
            var hierarchyInfos = new List<HierarchyInfo> { new HierarchyInfo { formula = f } };
            BLL.Process.OLAP.CalculateColumnHelper.replaceSqlFormula(hierarchyInfos, db, new List<int> { (int)ds.Id }, username);
            #endregion
            // User properties and global variables are substituted only when the formula contains
            // a variable pattern.
            if (DataSources.hasVariablePattern(hierarchyInfos[0].formula))
            {
                var user = Security.Users.getUserByUsername(username);
                var props = Security.Users.GetUserProperties(user, true);
                var globals = Security.Users.UsersDetail.GetUserGlobalVariables(user);
                hierarchyInfos[0].formula = DataSources.ValidateQueryGloabalVariablesImp(hierarchyInfos[0].formula, props, globals);
            }
            // The {selection} marker is removed in any letter case before the formula is used as
            // the select expression.
            string query = $"SELECT DISTINCT {Regex.Replace(hierarchyInfos[0].formula, @"\{selection\}", "", RegexOptions.IgnoreCase)} FROM {from}";
            using (var connection = new SqlConnection(db.Database.Connection.ConnectionString))
            {
                connection.Open();
                SqlCommand command = new SqlCommand(query, connection);

                // SchemaOnly returns column metadata without reading rows; the first result
                // column's DataTypeName decides whether the formula is numeric.
                SqlDataReader dr = command.ExecuteReader(CommandBehavior.SchemaOnly);
                var isNumber = BLL.Process.DataSource.Helper.InNumber(dr.GetSchemaTable().Rows[0]["DataTypeName"].ToString());
                dr.Close();
                return isNumber;
            }

        }
        #region GetMember

        public List<DataObjects.Member> GetMember(string CubeName, string Uniquename, int MaxCount = 500, string query = null, string orderby = null, string orderType = null, List<GetTableResult.whereResult> chartFilters = null, List<String[]> expParam = null)
        {
            if (this.model.Type == DataSources.Types.MsOlap && model.Query == null)
            {
                using (AdomdConnection conn = new AdomdConnection(olapCs))
                {
                    conn.Open();
                    CubeDef cube = conn.Cubes[CubeName];
                    try
                    {
                        Hierarchy h = cube.GetSchemaObject(SchemaObjectType.ObjectTypeHierarchy, Uniquename) as Hierarchy;
                        List<DataObjects.Member> list = new List<DataObjects.Member>();
                        // Attribute hierarchies read up to MaxCount members of the level at index
                        // 1; user hierarchies read up to MaxCount members from every level and
                        // concatenate them.
                        if (h.HierarchyOrigin != HierarchyOrigin.UserHierarchy)
                        {
                            MemberCollection mc = h.Levels[1].GetMembers(0, MaxCount);
                            if (mc != null) foreach (Member i in mc) list.Add(new DataObjects.Member(i.Caption, i.UniqueName));
                        }
                        else
                        {
                            foreach (Level l in h.Levels)
                                foreach (Member i in l.GetMembers(0, MaxCount)) list.Add(new DataObjects.Member(i.Caption, i.UniqueName));
                        }

                        return list;

                    }
                    catch (Exception)
                    {
                        Level l = cube.GetSchemaObject(SchemaObjectType.ObjectTypeLevel, Uniquename) as Level;
                        List<DataObjects.Member> list = new List<DataObjects.Member>();
                        MemberCollection mc = l.GetMembers(0, MaxCount);
                        if (mc != null) foreach (Member i in mc) list.Add(new DataObjects.Member(i.Caption, i.UniqueName));
                        return list;
                    }
                    finally
                    {
                        conn.Close();
                    }
                }
            }
            else
            {
                EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities();
                EDMs.tbl_DataSources datasource = db.tbl_DataSources.Find(model.Id);
                if (datasource.ModelType == 1)
                {
                    // Tabular sources return at most 100 distinct values, whatever MaxCount is,
                    // each used as both name and unique name.
                    return DataProvider.DaxUtils.runDax($"evaluate (topn(100,values ({DataProvider.DaxUtils.replaceToDaxFormat(Uniquename)}))) order by {DataProvider.DaxUtils.replaceToDaxFormat(Uniquename)}", true, routeInfo).Select(m => new DataObjects.Member(m[0], m[0])).ToList();
                }
                DataSet ds = new DataSet();
                ds.ReadXml(new StringReader(datasource.Schema));

                DataTable schemaTable = ds.Tables["SchemaTable"];
                List<DataObjects.Member> list = new List<DataObjects.Member>();
                // Item2 holds the datasource ids referenced by the formula; ids from the order-by
                // formula are merged in and duplicates removed, so the FROM clause covers both.
                var p = DataProvider.TableForm.TableFromPivot.GetDatasourceInFormulaInt(Uniquename).Item2;
                if (!string.IsNullOrEmpty(orderby))
                {
                    p.AddRange(DataProvider.TableForm.TableFromPivot.GetDatasourceInFormulaInt(orderby).Item2);
                    p = p.Distinct().ToList();
                }
                #region replaceSqlFormula
                var hierarchyInfos = new List<HierarchyInfo> {
                    new HierarchyInfo { formula = Uniquename },
                    new HierarchyInfo { formula = orderby }
                };
                BLL.Process.OLAP.CalculateColumnHelper.replaceSqlFormula(hierarchyInfos, db, new List<int> { (int)datasource.Id }, username);
                #endregion
                // Substitution is applied to both formulas, but only when the value formula has a
                // variable pattern.
                if (DataSources.hasVariablePattern(hierarchyInfos[0].formula))
                {
                    var user = Security.Users.getUserByUsername(username);
                    var props = Security.Users.GetUserProperties(user, true);
                    var globals = Security.Users.UsersDetail.GetUserGlobalVariables(user);
                    hierarchyInfos[0].formula = DataSources.ValidateQueryGloabalVariablesImp(hierarchyInfos[0].formula, props, globals);
                    hierarchyInfos[1].formula = DataSources.ValidateQueryGloabalVariablesImp(hierarchyInfos[1].formula, props, globals);
                }
                Uniquename = hierarchyInfos[0].formula;
                orderby = hierarchyInfos[1].formula;
                var userProps = new List<BLL.Security.UsersProperty>();
                var from = DataProvider.TableForm.QueryGenerator.GetFrom(p, db, null, null, null, null, null, ref userProps, null);
                // The search text is bound as a parameter and becomes an OR group of its own,
                // matching values that contain it anywhere.
                if (!string.IsNullOrEmpty(query))
                {
                    if (chartFilters == null)
                    {
                        chartFilters = new List<GetTableResult.whereResult>();
                    }
                    if (expParam == null)
                    {
                        expParam = new List<string[]>();
                    }
                    expParam.Add(new[] { "@query", query });
                    chartFilters.Add(new GetTableResult.whereResult()
                    {
                        list = new List<string>() { Uniquename + " LIKE '%' + @query + '%'" },
                        op = "OR"
                    });
                }
                // Each filter's list is joined with its own operator and the groups are joined
                // with AND. Example: [a=1, b=2] with OR and [c=3] give " where (a=1 OR b=2) AND
                // (c=3)".
                string wh = "";
                if (chartFilters != null && chartFilters.Count > 0)
                {
                    wh = string.Join(") AND (", chartFilters
                        .Select(m => string.Join($" {m.op} ", m.list))
                        .ToList());
                    if (!string.IsNullOrEmpty(wh))
                    {
                        wh = $" where ({wh})";
                    }
                }

                // Any order type other than DESC in any case becomes ASC; an empty one adds
                // nothing.
                string safeOrderType = string.IsNullOrEmpty(orderType) ? "" : (orderType.Trim().Equals("DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC");
                // The inner DISTINCT TOP query selects the value as a1 and, when ordering, the
                // order expression as a2 so ORDER BY can use it; the outer select returns only a1.
                string q = $"SELECT a1 FROM ( SELECT DISTINCT TOP {MaxCount} {Regex.Replace(Uniquename, @"\{selection\}", "", RegexOptions.IgnoreCase)} as a1 {(string.IsNullOrEmpty(orderby) ? "" : $", {orderby} a2")} FROM {from} {wh} {(string.IsNullOrEmpty(orderby) ? "" : "ORDER BY")} {orderby} {safeOrderType}) q";
                var connection = new SqlConnection(db.Database.Connection.ConnectionString);
                connection.Open();
                SqlCommand command = new SqlCommand(q, connection);
                // Each parameter is a name and value pair; a third element equal to "float" makes
                // it a Float parameter, otherwise it is NVarChar.
                if (expParam != null)
                {
                    foreach (var item in expParam)
                    {
                        var type = SqlDbType.NVarChar;
                        if (item.Length == 3 && item[2].Equals("float"))
                            type = SqlDbType.Float;
                        command.Parameters.Add(new SqlParameter(item[0], type) { Value = item[1] });
                    }
                }
                try
                {
                    SqlDataReader dr = command.ExecuteReader();
                    while (dr.Read())
                    {
                        list.Add(new DataObjects.Member(dr[0].ToString(), dr[0].ToString()));
                    }
                    dr.Close();
                    connection.Close();
                }
                catch (Exception e)
                {
                    Debugger.LogString(q);
                    Debugger.LogString(query);
                    Debugger.LogString(wh);
                    throw e;
                }
                return list;
            }

        }
        #endregion

        #endregion

        #endregion

        /// <summary>
        /// Only entries whose name contains index-N are kept. The first CSV record is read as the
        /// header; entries without members get a level named from that header, whose members are
        /// the distinct values of that column in the later records. Entries that already carry
        /// members keep them, with an [index-N] or [calc-N] prefix stripped from each display name.
        /// The result follows the filtered input order.
        /// </summary>
        public static List<DataObjects.Level> getCsvColumnAsLevel(long id, List<HierarchyInfo> justColumnUniqueName)
        {
            if (justColumnUniqueName == null) return null;
            justColumnUniqueName = justColumnUniqueName.Where(m => Regex.IsMatch(m.Name, @"index-\d+")).ToList();
            EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities();
            db.Configuration.LazyLoadingEnabled = true;
            LumenWorks.Framework.IO.Csv.CsvReader csv = new LumenWorks.Framework.IO.Csv.CsvReader(new StringReader(""), false);
            int fieldCount = csv.FieldCount;
            List<DataObjects.Level> levels = new List<DataObjects.Level>();
            List<string> columns = new List<string>();
            // The header values are stored in columns so entries with preset members can be named
            // by column index later.
            if (csv.ReadNextRecord())
            {
                for (var i = 0; i < fieldCount; i++)
                    columns.Add(csv[i]);
                foreach (var item in justColumnUniqueName.Where(m => m.Members == null || m.Members.Count == 0).Select(m => int.Parse(m.Name.Replace("index-", ""))).ToList())
                {
                    levels.Add(new DataObjects.Level(csv[item], $"index-{item}"));
                }
            }
            if (levels.Count > 0)
                while (csv.ReadNextRecord())
                {
                    for (var i = 0; i < fieldCount; i++)
                    {
                        var index = levels.FindIndex(m => m.UniqueName.Equals("index-" + i));
                        if (index != -1)
                        {
                            // Member unique names are the level unique name in brackets followed
                            // by the value, for example "[index-2]Tehran".
                            levels[index].Members.Add(new DataObjects.Member(csv[i], $"[{levels[index].UniqueName}]{csv[i]}"));
                        }
                    }
                }
            levels.ForEach(level =>
            {
                // Deduplication uses MemberComparer, which compares by Name only.
                level.Members = level.Members.ToArray().Distinct(new DataObjects.MemberComparer()).ToList();
            });
            List<DataObjects.Level> rlt = new List<DataObjects.Level>();
            foreach (var item in justColumnUniqueName)
            {
                if (item.Members != null && item.Members.Count > 0)
                {
                    DataObjects.Level level = new DataObjects.Level(columns[int.Parse(item.Name.Replace("index-", ""))], item.Name);
                    foreach (var i in item.Members)
                    {
                        // Example: "[index-3]Blue" is shown as "Blue" and keeps "[index-3]Blue" as
                        // its unique name.
                        level.Members.Add(new DataObjects.Member(Regex.Replace(i, @"^\[(index|calc)-\d+\]", ""), i));
                    }
                    rlt.Add(level);
                }
                else
                {
                    var level = levels.Where(m => m.UniqueName.Equals(item.Name)).FirstOrDefault();
                    rlt.Add(level);
                }
            }
            return rlt;
        }
        /// <summary>
        /// Each measure carries its measure group from the MEASUREGROUP_NAME property, or an empty
        /// string when that property or value is missing; the list is sorted by Name.
        /// </summary>
        public List<DataObjects.Measure> MeasureList(string CubeName, AdomdConnection con) // پیمانه ها
        {
            List<DataObjects.Measure> rlt = new List<DataObjects.Measure>();

            foreach (Measure measure in con.Cubes[CubeName].Measures)
            {
                rlt.Add(new DataObjects.Measure(measure.Caption, measure.UniqueName, measure.Properties["MEASUREGROUP_NAME"]?.Value?.ToString()?? ""));
            }
            rlt.Sort();
            return rlt;
        }


        /// <summary>
        /// Named set unique names are the plain name in brackets; sorting uses
        /// NamedSetItem.CompareTo, which orders by caption.
        /// </summary>
        public List<NamedSetItem> GetNamedSets(string CubeName, AdomdConnection con)
        {

            List<NamedSetItem> rlt = new List<NamedSetItem>();
            foreach (NamedSet item in con.Cubes[CubeName].NamedSets)
            {
                rlt.Add(new NamedSetItem()
                {
                    Name = item.Name,
                    UniqueName = "[" + item.Name + "]",
                    Caption = item.Caption,
                    DisplayFolder = item.DisplayFolder
                });
            }
            rlt.Sort();
            return rlt;
        }
        /// <summary>
        /// Each cube KPI expands into up to four entries, one for each of its value, goal, status
        /// and trend that is defined.
        /// </summary>
        public List<DataObjects.Kpi> KPIList(string CubeName, AdomdConnection con)
        {
            List<DataObjects.Kpi> rlt = new List<DataObjects.Kpi>();
            foreach (Kpi item in con.Cubes[CubeName].Kpis)
            {
                rlt.AddRange(DataObjects.Kpi.getRange(item));
            }
            rlt.Sort();
            return rlt;
        }

        /// <summary>
        /// The measures dimension is skipped; every other dimension is described with its
        /// hierarchies and, when WithMembers is set, the members of each level.
        /// </summary>
        public List<DataObjects.Dimension> DimensionHierarchyList(string CubeName, AdomdConnection con = null, bool WithMembers = false)
        {
            List<DataObjects.Dimension> rlt = new List<DataObjects.Dimension>();

            foreach (Dimension item in con.Cubes[CubeName].Dimensions)
            {
                if (item.DimensionType != DimensionTypeEnum.Measure)
                {
                    DataObjects.Dimension dim = new DataObjects.Dimension()
                    {
                        Name = item.Caption,
                        UniqueName = item.UniqueName,
                        Hierarchies = HierarchyList(CubeName, item.Name, WithMembers, con)
                    };

                    rlt.Add(dim);
                }
            }
            return rlt;
        }

        /// <summary>
        /// Rebuilds hierarchies by looking up the cube and dimension by name on the live connection
        /// for each call, so the names must match the server's object names.
        /// </summary>
        public List<DataObjects.Hierarchy> HierarchyList(string CubeName, string DimensionName, bool WithMembers = false, AdomdConnection con = null)
        {
            List<DataObjects.Hierarchy> rlt = new List<DataObjects.Hierarchy>();
            foreach (Hierarchy item in con.Cubes[CubeName].Dimensions[DimensionName].Hierarchies)
            {
                DataObjects.Hierarchy hir = new DataObjects.Hierarchy()
                {
                    Name = item.Caption,
                    UniqueName = item.UniqueName,
                    DisplayFolder = item.DisplayFolder,
                    IsUserHierarchy = item.HierarchyOrigin == HierarchyOrigin.UserHierarchy,
                    Levels = LevelList(CubeName, DimensionName, item.Name, WithMembers, con)
                };
                rlt.Add(hir);
            }
            return rlt;
        }

        /// <summary>
        /// Member loading per level happens only when WithMembers is true, and each level then
        /// costs one more set of server calls.
        /// </summary>
        public List<DataObjects.Level> LevelList(string CubeName, string DimensionName, string HierarchyName, bool WithMembers, AdomdConnection con)
        {
            List<DataObjects.Level> rlt = new List<DataObjects.Level>();
            foreach (Level item in con.Cubes[CubeName].Dimensions[DimensionName].Hierarchies[HierarchyName].Levels)
            {
                DataObjects.Level level = new DataObjects.Level(item.Caption, item.UniqueName);
                if (WithMembers)
                {
                    level.Members = UserHierarchyMemberList(CubeName, item.UniqueName, con);
                }
                rlt.Add(level);
            }
            return rlt;
        }

        /// <summary>
        /// Opens the connection if closed. The level unique name is split into dimension, hierarchy
        /// and level names, so "[Product].[Category].[Category]" gives Product, Category, Category.
        /// When a user hierarchy level holds only a single member named All, the children of that
        /// member are listed instead; any member named All is left out. At most Count members are
        /// read.
        /// </summary>
        public List<DataObjects.Member> UserHierarchyMemberList(string CubeName, string LevelUniqueName, AdomdConnection con, int Count = 3000)
        {
            if (con.State == ConnectionState.Closed)
                con.Open();
            var rlt = new List<DataObjects.Member>();
            try
            {
                string[] s = LevelUniqueName.Split(new string[] { "[", "]", "." }, StringSplitOptions.RemoveEmptyEntries);
                MemberCollection mc = null;

                // if hierarchy is all and have one member all -getchildrenfirst
                if (con.Cubes[CubeName].Dimensions[s[0]].Hierarchies[s[1]].Levels[s[2]].MemberCount == 1 &&
                    con.Cubes[CubeName].Dimensions[s[0]].Hierarchies[s[1]].HierarchyOrigin == HierarchyOrigin.UserHierarchy &&
                    con.Cubes[CubeName].Dimensions[s[0]].Hierarchies[s[1]].Levels[s[2]].GetMembers()[0].Name == "All")
                    mc = con.Cubes[CubeName].Dimensions[s[0]].Hierarchies[s[1]].Levels[s[2]].GetMembers()[0].GetChildren(0, Count);
                else
                    mc = con.Cubes[CubeName].Dimensions[s[0]].Hierarchies[s[1]].Levels[s[2]].GetMembers(0, Count);
                foreach (Member item in mc)
                {
                    if (item.Name != "All")
                        rlt.Add(new DataObjects.Member(item.Caption, item.UniqueName));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return rlt;

        }

        public List<DataObjects.Member> HierarchyMemberList(string CubeName, string DimensionName, string HierarchyName, AdomdConnection con)
        {
            List<DataObjects.Member> rlt = new List<DataObjects.Member>();
            try
            {
                // The restrictions are catalog, schema, cube, dimension and hierarchy unique name;
                // the hierarchy name is built as DimensionName plus ".[HierarchyName]", so
                // DimensionName must already be in bracketed form such as "[Date]".
                DataSet dsMembers = con.GetSchemaDataSet(AdomdSchemaGuid.Members, new object[] {
                    null, null, CubeName, DimensionName, DimensionName + ".[" + HierarchyName + "]" });
                foreach (DataRow dr in dsMembers.Tables[0].Rows)
                {
                    // Rows whose member name is All are skipped and the rest are sorted by name.
                    if (!dr["MEMBER_NAME"].ToString().Equals("All"))
                        rlt.Add(new DataObjects.Member(dr["MEMBER_NAME"].ToString(), dr["MEMBER_UNIQUE_NAME"].ToString()));
                }
            }
            catch (Exception ex)
            {

                throw ex;
            }
            rlt.Sort();
            return rlt;
        }

        /// <summary>
        /// Switches the current thread to a Windows account given by name, domain and password, and
        /// back to the identity saved before the switch.
        /// </summary>
        public class LoginToRemoteComputer
        {
            private WindowsIdentity winCurrent;
            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern Int32 LogonUser(String lpszUsername, String lpszDomain,
            String lpszPassword, Int32 dwLogonType, Int32 dwLogonProvider, out IntPtr phToken);

            /// <summary>
            /// Saves the current identity for Reset, then logs on through advapi32 LogonUser. A
            /// nonzero return means success and the new token is impersonated; on failure null is
            /// returned and the thread keeps its identity. An empty domain is sent as ".".
            /// </summary>
            public WindowsImpersonationContext Authentication(string UserID, string Domain, string Password)
            {
                // Current User identity before Authenticate
                winCurrent = WindowsIdentity.GetCurrent();

                // Declaring tokenhandler which is a no managed handle
                IntPtr tokenHandler;

                WindowsImpersonationContext wIC = null;

                if (Domain == "")
                    Domain = ".";

                if (LogonUser(UserID, Domain, Password, 9,
                    0, out tokenHandler) != 0)
                {
                    WindowsIdentity wI = new WindowsIdentity(tokenHandler);
                    wIC = wI.Impersonate();
                }

                return wIC;
            }

            /// <summary>
            /// Re-impersonates the identity saved by Authentication; returns null if Authentication
            /// was never called on this instance.
            /// </summary>
            public WindowsImpersonationContext Reset()
            {
                WindowsImpersonationContext wIC = null;
                if (winCurrent != null)
                {
                    wIC = winCurrent.Impersonate();
                }

                return wIC;
            }
        }
        /// <summary>
        /// Named set entry; Dimensions is never filled by GetNamedSets.
        /// </summary>
        public class NamedSetItem : IComparable<NamedSetItem>
        {
            public string Name { get; set; }
            public string UniqueName { get; set; }
            public string Caption { get; set; }
            public string DisplayFolder { get; set; }
            public string Dimensions { get; set; }
            /// <summary>
            /// Orders by caption; a null caption on this item always sorts first, as -1 is
            /// returned.
            /// </summary>
            public int CompareTo(NamedSetItem other)
            {
                return Caption?.CompareTo(other?.Caption) ?? -1;
            }

        }

        /// <summary>
        /// Plain data types that the cube and table paths fill and return.
        /// </summary>
        public class DataObjects
        {
            /// <summary>
            /// Whole cube description; the lookup helpers search the nested lists by exact,
            /// case-sensitive unique name and return null when nothing matches.
            /// </summary>
            public class CubeInfo
            {
                public string Name { get; set; }
                public string Caption { get; set; }
                public List<Dimension> Dimensions { get; set; }
                public List<Kpi> Kpis { get; set; }
                public List<Measure> Measures { get; set; }
                public List<MeasureGroup> MeasureGroups { get; internal set; }
                public List<NamedSetItem> NamedSets { get; internal set; }

                internal Hierarchy getHierarchy(string uniqueName)
                {
                    // Flattens hierarchies across all dimensions; Dimensions and each Hierarchies
                    // list must be non-null.
                    return Dimensions.SelectMany(m => m.Hierarchies).FirstOrDefault(m => m.UniqueName.Equals(uniqueName));
                }

                internal Level getLevel(string uniqueName)
                {
                    return Dimensions.SelectMany(m => m.Hierarchies).SelectMany(m => m.Levels).FirstOrDefault(m => m.UniqueName.Equals(uniqueName));
                }

                internal Measure getMeasure(string value)
                {
                    return Measures.FirstOrDefault(m => m.UniqueName.Equals(value));
                }

                /// <summary>
                /// Unlike the other lookups this one tolerates a null NamedSets list.
                /// </summary>
                internal NamedSetItem getNamedSet(string name)
                {
                    return NamedSets?.FirstOrDefault(m => m.Name.Equals(name));
                }
            }
            /// <summary>
            /// Dimension ordered by Name; DatasourceType, ModelType and SystemType are only set by
            /// GetDatasourceDimention.
            /// </summary>
            public class Dimension : IComparable<Dimension>
            {
                public string Name { get; set; }
                public string UniqueName { get; set; }
                public List<Hierarchy> Hierarchies { get; set; }
                public int DatasourceType { get; internal set; }
                public List<string> MeasureGroups { get; internal set; }
                public int ModelType { get; internal set; }
                public int SystemType { get; internal set; }

                public int CompareTo(Dimension other)
                {
                    return Name.CompareTo(other.Name);
                }
            }
            /// <summary>
            /// Hierarchy ordered by Name; Type is Type_Normal or Type_Calculated, and CalcId points
            /// at the calculated column when calculated.
            /// </summary>
            public class Hierarchy : IComparable<Hierarchy>
            {
                public Hierarchy()
                {
                }
                /// <summary>
                /// A call with exactly three arguments binds here, since C# prefers the overload
                /// that needs no default for an omitted optional parameter.
                /// </summary>
                public Hierarchy(string HierarchyName, bool IsUserHierarchy, string UniqueName = null)
                {
                    Name = HierarchyName;
                    this.IsUserHierarchy = IsUserHierarchy;
                    Levels = new List<Level>();
                    this.UniqueName = UniqueName;
                }
                public Hierarchy(string HierarchyName, bool IsUserHierarchy, string UniqueName = null, string formula = null)
                {
                    Name = HierarchyName;
                    this.IsUserHierarchy = IsUserHierarchy;
                    Levels = new List<Level>();
                    this.UniqueName = UniqueName;
                    this.Formula = formula;
                }
                /// <summary>
                /// Copies identity and display data from an ADOMD hierarchy; Levels is left null.
                /// </summary>
                public Hierarchy(Microsoft.AnalysisServices.AdomdClient.Hierarchy h2)
                {
                    UniqueName = h2.UniqueName;
                    Name = h2.Caption;
                    DisplayFolder = h2.DisplayFolder;
                    IsUserHierarchy = h2.HierarchyOrigin == HierarchyOrigin.UserHierarchy;
                }

                public string Name { get; set; }
                public string UniqueName { get; set; }
                public string Formula { get; private set; }
                public string DisplayFolder { get; set; }
                public bool IsUserHierarchy { get; set; }
                public bool IsNumeric { get; set; }
                public List<Level> Levels { get; set; }
                public int Type { get; set; }
                public int CalcId { get; set; }
                public const int Type_Normal = 0;
                public const int Type_Calculated = 1;
                public bool IsMeasure { get; set; }
                public string DataType { get; set; }
                public int SystemType { get; set; }

                public int CompareTo(Hierarchy other)
                {
                    return Name.CompareTo(other.Name);
                }

                /// <summary>
                /// Builds a calculated column hierarchy with the same two-level layout and unique
                /// name format as the schema columns in GetDatasourceDimention. It is marked
                /// calculated, is a measure when ColumnType is 1, and takes its numeric flag from
                /// the tabular DataType, so item.DataType must have a value.
                /// </summary>
                public static Hierarchy getFromCalculate(EDMs.tbl_OlapCalculatedColumn item)
                {
                    Level level = new DataObjects.Level(item.Name, $"[id{item.DatasourceId}].[{item.Name}\u200E]");

                    return new Hierarchy(level.Name, false, level.UniqueName)
                    {
                        Levels =
                                        {
                                            new Level(level.Name, level.UniqueName + "-fake"),
                                            level
                                        },
                        IsNumeric = OLAP.OlapHelper.IsNumber((Microsoft.AnalysisServices.Tabular.DataType)item.DataType.Value),
                        Type = 1,
                        CalcId = item.Id,
                        IsMeasure = item.ColumnType == 1
                    };
                }
            }
            /// <summary>
            /// Two members are equal when their Name values match, regardless of unique name, so
            /// distinct keys with the same caption collapse to one.
            /// </summary>
            public class MemberComparer : IEqualityComparer<Member>
            {
                public bool Equals(Member x, Member y)
                {
                    return x.Name.Equals(y.Name);
                }

                public int GetHashCode(Member obj)
                {
                    return obj.Name.GetHashCode();
                }
            }
            /// <summary>
            /// Level with its members, ordered by Name; both constructors start with an empty
            /// member list.
            /// </summary>
            public class Level : IComparable<Level>
            {
                public Level(string Name, string UniqueName)
                {
                    this.Name = Name;
                    this.UniqueName = UniqueName;
                    this.Members = new List<Member>();
                }

                public Level(string Name, string UniqueName, string formula)
                {
                    this.Name = Name;
                    this.UniqueName = UniqueName;
                    this.Formula = formula;
                    this.Members = new List<Member>();
                }


                /// <summary>
                /// One shared empty level exposed as a static instance.
                /// </summary>
                static public readonly Level Instance = new Level("", "");

                public string Name { get; set; }
                public string UniqueName { get; set; }
                public string Formula { get; private set; }
                public List<Member> Members { get; set; }

                public int CompareTo(Level other)
                {
                    return Name.CompareTo(other.Name);
                }
            }
            /// <summary>
            /// Member ordered by Name, which must be non-null for CompareTo to work.
            /// </summary>
            public class Member : IComparable<Member>
            {
                public Member(string Name, string UniqueName)
                {
                    this.Name = Name;
                    this.UniqueName = UniqueName;
                }

                public string Name { get; set; }
                public string UniqueName { get; set; }
                public List<string> Members { get; set; }

                public int CompareTo(Member other)
                {
                    return Name.CompareTo(other.Name);
                }
            }
            /// <summary>
            /// Measure ordered by Name, with the measure group name kept as GroupName.
            /// </summary>
            public class Measure : IComparable<Measure>
            {
                public Measure(string Name, string UniqueName, string groupName)
                {
                    this.Name = Name;
                    this.UniqueName = UniqueName;
                    this.GroupName = groupName;
                }
                public string GroupName { get; set; }
                public string Name { get; set; }
                public string UniqueName { get; set; }
                public int CompareTo(Measure other)
                {
                    return Name.CompareTo(other.Name);
                }
            }
            /// <summary>
            /// One selectable KPI part; ParentUniquename and ParentName hold the KPI's name and
            /// caption.
            /// </summary>
            public class Kpi : IComparable<Kpi>
            {
                public Kpi(string Name, string UniqueName)
                {
                    this.Name = Name;
                    this.UniqueName = UniqueName;
                }
                public Kpi(string Name, string UniqueName, string parentUnique, string parent) : this(Name, UniqueName)
                {
                    this.ParentUniquename = parentUnique;
                    this.ParentName = parent;
                }

                public string Name { get; set; }
                public string UniqueName { get; set; }
                public string ParentUniquename { get; private set; }
                public string ParentName { get; private set; }

                public int CompareTo(Kpi other)
                {
                    return Name.CompareTo(other.Name);
                }

                /// <summary>
                /// Adds entries in the order value, goal, status, trend, skipping any part whose
                /// property is empty. Example: KPI name SalesKpi, caption Sales, with value and
                /// goal gives "Sales Value" with kpivalue("SalesKpi") and "Sales Goal" with
                /// kpigoal("SalesKpi").
                /// </summary>
                internal static IEnumerable<Kpi> getRange(Microsoft.AnalysisServices.AdomdClient.Kpi k)
                {
                    var goal = k.Properties["KPI_GOAL"]?.Value?.ToString();
                    bool hasGoal = !string.IsNullOrEmpty(goal);
                    var value = k.Properties["KPI_VALUE"]?.Value?.ToString();
                    bool hasValue = !string.IsNullOrEmpty(value);
                    var status = k.Properties["KPI_STATUS"]?.Value?.ToString();
                    bool hasStatus = !string.IsNullOrEmpty(status);
                    var trend = k.Properties["KPI_TREND"]?.Value?.ToString();
                    bool hasTrend = !string.IsNullOrEmpty(trend);
                    var caption = k.Caption;
                    var name = k.Name;
                    var list = new List<Kpi>();
                    if (hasValue)
                        list.Add(new Kpi(caption + " Value", $"kpivalue(\"{name}\")", name, caption));
                    if (hasGoal)
                        list.Add(new Kpi(caption + " Goal", $"kpigoal(\"{name}\")", name, caption));
                    if (hasStatus)
                        list.Add(new Kpi(caption + " Status", $"kpistatus(\"{name}\")", name, caption));
                    if (hasTrend)
                        list.Add(new Kpi(caption + " Trend", $"kpitrend(\"{name}\")", name, caption));
                    return list;
                }
            }

            public DataObjects()
            {
            }
        }
    }
}
