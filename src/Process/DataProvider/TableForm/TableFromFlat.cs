/*
 * Runs one page of a flat (non-pivot) table chart against SQL Server and returns the rows and
 * their metadata as a JSON string. The constructor loads the chart's datasource record and its
 * stored XML schema. getData then cleans the chart's column lists and, when rows are editable
 * through a form or workflow, appends hidden id columns. It builds WHERE text from global, user,
 * stacked and per-column filters and derives the FROM/JOIN clause from the datasources the
 * formulas reference. It then runs a schema-only probe to learn which columns are numeric, a COUNT
 * query, optional aggregate queries and the page query, all bound from one shared parameter list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using BLL.Forms;
using BLL.Log;
using BLL.Process.DataSource;
using BLL.Process.OLAP;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;

namespace BLL.Process.DataProvider.TableForm
{
    /// <summary>
    /// An instance is bound to one ChartInfo. getData rewrites that chart's SeriesLevel,
    /// Hierarchies and Where lists and appends id columns to SeriesLevel, so the chart's state
    /// after a call differs from its state before it.
    /// </summary>
    public class TableFromFlat : IPrepareChartData
    {
        /// <summary>
        /// Chart definition whose column lists, Detail JSON and filters drive every query built in
        /// getData.
        /// </summary>
        private ChartInfo ChartInfo;
        /// <summary>
        /// Row looked up by ChartInfo.DataSourceId. Its SystemType picks the form and workflow
        /// handling, and its Id forms the [id{Id}] table aliases used in formulas and joins.
        /// </summary>
        private readonly tbl_DataSources Datasource;
        private readonly DashboardAppDataEntities db;
        /// <summary>
        /// The "SchemaTable" table read from the datasource's stored XML. It is null if the XML has
        /// no table of that name, and getData passes it to the header lookup.
        /// </summary>
        private DataTable Schema;
        /// <summary>
        /// Connection settings with the application name replaced. Only the schema-only probe in
        /// getData opens a connection from it; the count, aggregate and page queries use the entity
        /// connection string unchanged.
        /// </summary>
        private readonly SqlConnectionStringBuilder ConnectionStringBuilder;
        public int top = 0;

        /// <summary>
        /// Passed to every OpenAsync and Execute call, so cancelling aborts whichever database step
        /// is running.
        /// </summary>
        private readonly CancellationToken cancellationToken;

        public void setTop(int top)
        {
            this.top = top;
        }

        /// <summary>
        /// Filled by getData with the combined filter conditions; each Key is then rewritten to its
        /// final SQL text. It stays readable on the instance after the call.
        /// </summary>
        public List<BLL.Security.UsersProperty> FinalWhereList
        {
            get;
            set;
        }

        /// <summary>
        /// When true, the returned JSON carries exQuery with the select list, filter, join and
        /// temp-table SQL fragments.
        /// </summary>
        public bool GetQuery { get; }

        /// <summary>
        /// Throws if no datasource has the chart's id (Datasource is null) or if its Schema string
        /// is null, because StringReader rejects null.
        /// </summary>
        public TableFromFlat(ChartInfo ChartInfo, CancellationToken cancellationToken, bool getQuery)
        {

            this.cancellationToken = cancellationToken;
            GetQuery = getQuery;
            this.ChartInfo = ChartInfo;
            db = new DashboardAppDataEntities();
            Datasource = db.tbl_DataSources.Find((long?)ChartInfo.DataSourceId);
            var ds = new DataSet();
            ds.ReadXml(new System.IO.StringReader(Datasource.Schema));
            Schema = ds.Tables["SchemaTable"];
            ConnectionStringBuilder = new SqlConnectionStringBuilder(new DashboardAppDataEntities().Database
                .Connection.ConnectionString);
            // "app" is the connection-string keyword for the application name. Removing it before
            // adding avoids keeping the value inherited from the entity connection, so the probe
            // connection reports PivotTable to the server.
            ConnectionStringBuilder.Remove("app");
            ConnectionStringBuilder.Add("app", "PivotTable");
        }

        /// <summary>
        /// Returns the table parsed in the constructor, or null when the XML had no SchemaTable.
        /// </summary>
        public DataTable GetSchema()
        {
            return Schema;
        }



        /// <summary>
        /// Builds and runs the queries for one page and serializes the result. It also mutates
        /// TableInfo: useDistinct, Limit, Order, Filter, Page, IsPageValid and ForceNoLimit may all
        /// change, and the mutated object is echoed back as pivotInfo.
        /// </summary>
        public async Task<string> getData(string Username, TableInfo TableInfo,
            ResultRow[] resultRows, Stack<KeyValue> FilterStack, List<UsersProperty> globalFilter, List<UsersProperty> userVariable, LogManager.RouteInfo routeInfo, ChartDataModel dataModel)
        {
            var SqlQuery = "";
            // Shared parameter list, filled here and by the where-condition helpers. Each entry is
            // [name, value] or [name, value, "float"]. Every command built below binds all of
            // them, so names must stay unique across the whole list.
            var expParam = new List<string[]>();
            Stopwatch.StartNew();
            var JavaScriptSerializer = new JavaScriptSerializer();

            Func<HierarchyInfo, string> rep = (hInfo) =>
            {
                return string.IsNullOrEmpty(hInfo.formula) ? hInfo.formula : hInfo.formula;
            };

            // Runs on the chart before any of its formulas are placed into SQL text.
            GetTableResult.checkSqlInjection(ChartInfo);

            if (ChartInfo.SeriesLevel != null)
            {
                // Entries with an empty formula are dropped so every remaining column has SQL
                // text. This also fixes the positions that later index IsNumeric, ORDER BY
                // ordinals and TableInfo.Filter.
                ChartInfo.SeriesLevel = ChartInfo.SeriesLevel.Where(m => !string.IsNullOrEmpty(m.formula)).ToList();
                ChartInfo.SeriesLevel.ForEach(m =>
                {
                    m.formula = rep(m);
                });
            }
            if (ChartInfo.Hierarchies != null)
            {
                ChartInfo.Hierarchies = ChartInfo.Hierarchies.Where(m => !string.IsNullOrEmpty(m.formula)).ToList();
                ChartInfo.Hierarchies.ForEach(m =>
                {
                    m.formula = rep(m);
                });
            }
            if (ChartInfo.Where != null)
            {
                ChartInfo.Where = ChartInfo.Where.Where(m => !string.IsNullOrEmpty(m.formula)).ToList();
                ChartInfo.Where.ForEach(m =>
                {
                    m.formula = rep(m);
                });
            }


            // Reads only chartProp.info.selectable and chartProp.info.form from the Detail JSON; a
            // null Detail parses as "{}", leaving every part null.
            var typeDefinition = new { chartProp = new { info = new { selectable = "", form = "" } } };
            var chartProp = JsonConvert.DeserializeAnonymousType(ChartInfo.Detail ?? "{}", typeDefinition);
            // Rows count as editable only when selectable is exactly "edit".
            bool isSelectable = chartProp?.chartProp?.info?.selectable?.Equals("edit") == true;
            // A missing form value gives 0; a non-numeric one makes int.Parse throw.
            var formId = int.Parse(chartProp?.chartProp?.info?.form ?? "0");

            // SystemType 1 and 7 count as form-backed, and 7 is also a workflow. A plain
            // datasource counts too when it is editable with a form id; for example SystemType 0,
            // selectable "edit", form "12" gives true.
            bool isFormDatasource = Datasource.SystemType == 1 || Datasource.SystemType == 7 || (isSelectable && formId > 0);
            var isWorkflow = Datasource.SystemType == 7;

            tbl_Forms form = null;
            string whoKey = "_id";
            // A plain datasource in edit mode must name a form. The form's mapTable.columnId then
            // names the key column used for the hidden record id.
            if (Datasource.SystemType == 0 && isSelectable)
            {
                if (formId == 0)
                {
                    throw new UserErrorException("جدول باید با یک فرم ارتباط داشته باشد.");
                }
                form = db.tbl_Forms.FirstOrDefault(m => m.Id == formId);
                whoKey = JsonConvert.DeserializeObject<Model>(form.Detail).mapTable.columnId;
            }


            // From here both flags also require edit mode, so a SystemType 1 or 7 source shown
            // read-only gets no hidden id columns.
            isFormDatasource = isFormDatasource && isSelectable;
            isWorkflow = isWorkflow && isSelectable;

            // For SystemType 1 the form is found by table name even when not editable, so the
            // batch permission checks below still run.
            if (Datasource.SystemType == 1)
            {
                form = db.tbl_Forms.FirstOrDefault(m => m.TableName.Equals(Datasource.TableName));
            }

            var processId = (long)0;
            // The workflow is the first one whose Datasource or DatasourceUniversal equals this
            // datasource; its Form gives the form, and its records are keyed by "Id".
            if (isWorkflow)
            {
                var workflow = db.wrk_Workflows.FirstOrDefault(m => m.Datasource == Datasource.Id || m.DatasourceUniversal == Datasource.Id);
                processId = workflow.Id;
                var mId = (workflow?.Form).GetValueOrDefault();
                form = db.tbl_Forms.FirstOrDefault(m => m.Id == mId);
                whoKey = "Id";
            }


            // Both flags stay false when no form was found, and they are returned as editable and
            // deletable.
            var formBatchEdit = false;
            var formBatchDelete = false;
            if (form != null)
            {
                formBatchEdit = Permissions.HasPermissionForAction(Permissions.Types.Form, form.Id,
                    Permissions.Actions.From_BatchEdit, Username,routeInfo);
                formBatchDelete = Permissions.HasPermissionForAction(Permissions.Types.Form, form.Id,
                    Permissions.Actions.From_BatchDelete, Username,routeInfo);
            }

            // Editable form or workflow rows get hidden id columns appended after every visible
            // column.
            if ((isSelectable && formId > 0) || isFormDatasource)
            {
                var reservedNames = new List<HierarchyInfo>();

                if (ChartInfo.SeriesLevel == null)
                {
                    ChartInfo.SeriesLevel = new List<HierarchyInfo>();
                }
                if (ChartInfo.SeriesLevel != null)
                {
                    reservedNames.AddRange(ChartInfo.SeriesLevel);
                }

                if (ChartInfo.Hierarchies != null)
                {
                    reservedNames.AddRange(ChartInfo.Hierarchies);
                }


                // Picks an alias not already used by a visible column. For example, with whoKey
                // "_id" and existing columns "_id" and "_id_1", the loop yields "_id_2". The
                // formula still reads the real whoKey column.
                var name = whoKey;
                var i = 1;
                while (reservedNames.Any(m => m.Name == name))
                {
                    name = $"{whoKey}_{i++}";
                }

                // Workflow rows get process_id and then form_id before the record id. This makes
                // the record id the last column, the form id second to last and the process id
                // third to last, which is the layout the row reader below relies on.
                if (isWorkflow)
                {
                    ChartInfo.SeriesLevel.Add(
                        new HierarchyInfo()
                        {
                            formula = $"[id{Datasource.Id}].[processId]",
                            Name = $"process_id",
                            Type = HierarchyInfo.Types.FormId,
                            IsNumeric = true,
                            NumericFilter = "{\"type\":\"condition\",\"conditions\":[{\"condition\":\"gre\",\"parameter\":\"0\"},{\"condition\":\"none\",\"parameter\":\"0\"}],\"conditionType\":\"and\",\"func\":\"aboveAvg\"}"
                        });
                    ChartInfo.SeriesLevel.Add(
                        new HierarchyInfo()
                        {
                            formula = $"[id{Datasource.Id}].[formId]",
                            Name = $"form_id",
                            Type = HierarchyInfo.Types.FormId,
                            IsNumeric = true,
                            NumericFilter = "{\"type\":\"condition\",\"conditions\":[{\"condition\":\"gre\",\"parameter\":\"0\"},{\"condition\":\"none\",\"parameter\":\"0\"}],\"conditionType\":\"and\",\"func\":\"aboveAvg\"}"
                        });
                }
                // Type FormId keeps the column out of header and columnTypes. The gre/none
                // NumericFilter JSON is copied unchanged onto all three id columns.
                ChartInfo.SeriesLevel.Add(
                    new HierarchyInfo()
                    {
                        formula = $"[id{Datasource.Id}].[{whoKey}]",
                        Name = $"{name}",
                        Type = HierarchyInfo.Types.FormId,
                        IsNumeric = true,
                        NumericFilter = "{\"type\":\"condition\",\"conditions\":[{\"condition\":\"gre\",\"parameter\":\"0\"},{\"condition\":\"none\",\"parameter\":\"0\"}],\"conditionType\":\"and\",\"func\":\"aboveAvg\"}"
                    });
            }

            // Hierarchies then SeriesLevel: this order is the SELECT column order. Zero-based
            // positions in it index IsNumeric and TableInfo.Filter, and position plus one is the
            // ORDER BY ordinal.
            var nlist = new List<HierarchyInfo>();
            if (ChartInfo.Hierarchies != null)
            {
                nlist.AddRange(ChartInfo.Hierarchies);
            }

            if (ChartInfo.SeriesLevel != null)
            {
                nlist.AddRange(ChartInfo.SeriesLevel);
            }

            var allDs = new List<int>();
            // Collects every datasource id referenced by the selected columns' formulas.
            nlist.ForEach(m => allDs.AddRange(TableFromPivot.GetDatasourceInFormulaInt(m.formula).Item2));
            allDs = allDs.Distinct().ToList();

            var allRelated = new List<int>();
            // Widens those ids to every datasource related to them, which bounds the global
            // filters that may apply.
            allDs.ForEach(m => allRelated.AddRange(DatasourceColumnsInterRelation.GetInstance(null).GetRelatedDatasourceNew(m)));

            // Keeps a global filter only when all datasources in its key are related ones; filters
            // whose datasource list is null are dropped. For example, with related {3, 5}, a
            // filter on {5} stays and one on {5, 9} is removed.
            globalFilter = globalFilter.Where(m =>
            {
                var formulas = TableFromPivot.GetDatasourceInFormulaInt(m.Key).Item2;
                if (formulas == null)
                {
                    return false;
                }
                return !formulas.Except(allRelated).Any();
            }).ToList();

            FinalWhereList = GetTableResult.GetWhereConditionsList(ChartInfo, Username, FilterStack, globalFilter, userVariable, allDs);

            var user = Users.getUserByUsername(Username);

            var userProps = Users.GetUserProperties(user, true);
            var userGvs = Users.UsersDetail.GetUserGlobalVariables(user);

            // Each condition key first has calculated-column formulas expanded, then
            // global-variable placeholders filled from the user's properties and global variables.
            FinalWhereList.ForEach(m =>
            {
                m.Key = CalculateColumnHelper.replaceSqlFormula(
                    m.Key, db, allDs);

                m.Key = DataSources.ValidateQueryGloabalVariablesImp(m.Key, userProps, userGvs);
            });


            // Pairs each condition with the datasource ids found in its rewritten key. The pairs
            // decide below whether the condition goes inline or through a filter join, and they
            // are also returned as whereList.
            var FinalWhereListCoverted = FinalWhereList
                .Select(m => new { where = m, datasources = TableFromPivot.GetDatasourceInFormulaInt(m.Key) })
                .ToList();

            // Uniquenames is captured before any formula rewriting. Because wholeList holds the
            // same objects as nlist, the global-variable rewrite on the following lines changes
            // the formulas FinalSelect uses.
            var wholeList = new List<HierarchyInfo>();
            wholeList.AddRange(ChartInfo.Hierarchies ?? new List<HierarchyInfo>());
            wholeList.AddRange(ChartInfo.SeriesLevel ?? new List<HierarchyInfo>());
            wholeList.AddRange(ChartInfo.Where ?? new List<HierarchyInfo>());

            var Uniquenames = wholeList.Select(m => m.UniqueName).ToList();
            _ = CalculateColumnHelper.replaceSqlFormula(wholeList, db, allDs, Username);
            wholeList.ForEach(i => { i.formula = DataSources.ValidateQueryGloabalVariablesImp(i.formula, userProps, userGvs); });


            allDs = allDs.Distinct().ToList();

            // With no datasource referenced by any column, the chart's own datasource becomes the
            // only table.
            if (allDs.Count == 0)
            {
                allDs.Add((int)Datasource.Id);
            }


            // Moves the chart's own datasource to the front, so the join path starts from it.
            if (allDs.Contains((int)Datasource.Id))
            {
                allDs.Remove((int)Datasource.Id);
                allDs.Insert(0, (int)Datasource.Id);
            }

            // Conditions whose datasources are all in the joined set go straight into the WHERE
            // clause.
            var FinalWhereLists = FinalWhereListCoverted
                .Where(m => m.datasources.Item2.Except(allDs).Count() == 0).Select(m => m.where)
                .ToList();

            // One asynchronous condition build per condition, awaited together. Each result joins
            // its parts with the operator returned for that condition.
            var mg = FinalWhereLists.Select(async m =>
            {
                var tb = await GetTableResult.GetUserPropertyCondition(m, expParam, m.Key, "", ChartInfo);
                return string.Join(" " + tb.op + " ", tb.list);
            })
                .ToList();
            var mwhr = await Task.WhenAll(mg);

            var whereList = mwhr.Where(m => !string.IsNullOrEmpty(m)).ToList();

            // For example, ["a=1", "b OR c"] becomes "(a=1) AND (b OR c)"; no conditions give an
            // empty string.
            var FinalWhere = string.Join(") AND (",
                whereList);
            FinalWhere = string.IsNullOrEmpty(FinalWhere) ? "" : "(" + FinalWhere + ")";


            // Conditions reaching datasources outside the join are grouped by their datasource id
            // list, and each group becomes one filter join below.
            var gmw = FinalWhereListCoverted
                .Where(m => m.datasources.Item2.Except(allDs).Count() > 0)
                .GroupBy(m => string.Join(", ", m.datasources.Item2))
                .Select(m => m.Select(n => new WhereList()
                {
                    WhereExpression = n.where,
                    innerDatasources = n.datasources.Item2
                }).ToList())
                .ToList();

            var gmx = DatasourceColumnsInterRelation.GetInstance(null);
            var gmz = BLL.Forms.Tables.getFormRelatedDatasource(Datasource.Id);

            // Each path step becomes a join clause. Only the first step also names its left table,
            // so [(1,2),(2,3)] yields "T1 as [id1] {JoinType} T2 as [id2] On … {JoinType} T3 as
            // [id3] On …".
            var mrs = gmx.GetPath(allDs, gmz, db, ChartInfo)
                .Select((m, mIndex) =>
                {
                    return $"{(mIndex != 0 ? "" : $"{GetTableResult.getTableNameWithComment(BLL.Process.DataSource.Helper.schema, db, m.Left)} as [id{m.Left}]")} {m.JoinType} {GetTableResult.getTableNameWithComment(BLL.Process.DataSource.Helper.schema, db, m.Right)} as [id{m.Right}] On {string.Join(" AND ", m.Conditions.Select(n => $"{n.LeftFormula} {n.operand} {n.RightFormula}"))}";
                })
                .ToList();

            // Each group yields an array, or null, which is skipped. Element 1 is SQL prefixed to
            // every query as tempTables, and element 3 is a condition added to WHERE. The
            // "filter_{i}" label differs for each group.
            var innerJoins = gmw.Select((m, i) => GetTableResult.GetFilterInnerJoin(m, allDs, db, "filter_" + i.ToString(), expParam, ChartInfo))
                .Where(m => m != null)
                .ToList();

            var tempTables = string.Join("", innerJoins.Select(m => m[1]).ToList());

            var mmk2 = "";
            // A single datasource needs no join path, just its table with the [id{n}] alias.
            if (allDs.Count == 1)
            {
                mmk2 =
                    $"{BLL.Process.DataSource.Helper.schema}.[{db.tbl_DataSources.Find((long)allDs.First()).TableName}] AS [id{allDs.First()}]";
            }
            else
            {
                mmk2 = string.Join(" ", mrs);
            }

            var innerJoin = mmk2;

            // Filter-join conditions are AND-ed after the inline WHERE, with no leading "and" when
            // that is empty.
            if (innerJoins != null && innerJoins.Count > 0)
            {
                FinalWhere = FinalWhere + (string.IsNullOrEmpty(FinalWhere.Trim()) ? "" : " and ") +
                             string.Join(" and ", innerJoins.Select(m => m[3]));
            }

            // Charts that IsPivot classifies as pivots are rejected here.
            if (GetTableResult.IsPivot(ChartInfo) != -1)
            {
                throw new Exception("Pivot Type is Incorrect!");
            }


            // The {selection} placeholder is removed, and each column is aliased by its Name.
            var FinalSelect = string.Join("  , ",
                (nlist).Select(m => Regex.Replace(m.formula, @"\{selection\}", "", RegexOptions.IgnoreCase) + " AS [" + m.Name + "]"));

            // Probe query with no WHERE, run with SchemaOnly, so no rows are read. Its schema
            // table lists the columns in SELECT order, giving row i the type of nlist[i].
            var isNumberQuery = $"SELECT {string.Join(", ", (nlist).Select(m => Regex.Replace(m.formula, @"{selection}", "", RegexOptions.IgnoreCase)))} FROM {innerJoin}";
            var mconn = new SqlConnection(ConnectionStringBuilder.ConnectionString);

            await mconn.OpenAsync(cancellationToken);

            var cmd = new SqlCommand(isNumberQuery, mconn);
            var reader = await cmd.ExecuteReaderAsync(CommandBehavior.SchemaOnly, cancellationToken);

            var dt = reader.GetSchemaTable();


            // IsNumeric[i] is decided from the SQL type name of column i. It selects raw versus
            // letter-normalized comparison in the filters and is returned as isNumerical.
            var IsNumeric = (nlist).Select((s, i) => DataSource.Helper.InNumber(dt.Rows[i]["DataTypeName"].ToString())).ToList();

            reader.Close();
            mconn.Close();

            // Chart defaults always override useDistinct and Limit when present, while Order and
            // Filter are taken from the chart only when the request has none.
            TableInfo del = GetTableResult.getTableInfo(ChartInfo);
            if (del != null)
            {
                TableInfo.useDistinct = del.useDistinct;
                TableInfo.Limit = del.Limit;
            }


            string order = null;
            if (TableInfo.Order == null && del != null)
            {
                TableInfo.Order = del.Order;
            }


            // List.Reverse works in place, so the order entries are read reversed and then
            // restored. The last entry sorts first, and entries past the last column are skipped.
            // Unmentioned columns follow in position order. For example, with 3 columns and Order
            // [{2, DESC}, {0, ASC}], the result is "1 ASC, 3 DESC, 2".
            if (TableInfo.Order != null)
            {
                TableInfo.Order.Reverse();

                order =
                    string.Join(", ", (TableInfo.Order).Where(m => m.Index < nlist.Count).Select(m => (m.Index + 1).ToString() + (m.DescType == 1 ? " ASC" : m.DescType == 2 ? " DESC" : " ASC")));

                TableInfo.Order.Reverse();
                var dr = nlist.Select((m, i) => i).Where(m => !TableInfo.Order.Any(n => n.Index == m)).Select(m => (m + 1).ToString()).ToList();
                if (!string.IsNullOrEmpty(order))
                {
                    dr.Insert(0, order);
                }

                order = string.Join(", ", dr);
            }

            // OFFSET/FETCH requires an ORDER BY, so without an order every ordinal is used, e.g.
            // "1, 2, 3".
            order = string.IsNullOrEmpty(order)
                ? string.Join(", ", (nlist.Select((m, i) => i + 1).ToList()))
                : order;

            string filter = null;
            var myList = new List<string>();

            if (TableInfo.Filter == null && del != null)
            {
                TableInfo.Filter = del.Filter;
            }

            // Entries whose index is past the last column or whose parameter is empty add nothing.
            // Columns are referenced by UniqueName. Each new parameter is named from
            // expParam.Count before it is added; with two entries already present, the next one is
            // @FilterParameter2.
            if (TableInfo.Filter != null)
            {
                foreach (var item in TableInfo.Filter)
                {
                    if (item.Index < nlist.Count)
                    {
                        var mk = nlist[item.Index].UniqueName;

                        if (!string.IsNullOrEmpty(item.FilterParameter))
                        {
                            // Maps a fixed set of letter variants to one form. The same map is
                            // applied to the column through nested REPLACE calls, so the two sides
                            // compare after identical normalization.
                            var fp = item.FilterParameter
                                .Replace('ي', 'ی')
                                .Replace('إ', 'ا')
                                .Replace('ؤ', 'و')
                                .Replace('أ', 'ا')
                                .Replace('ي', 'ی')
                                .Replace('ک', 'ك');
                            var mFilterType = item.FilterType;
                            switch (mFilterType)
                            {
                                // Types 1 and 6 are LIKE and NOT LIKE on "%value%" and always
                                // compare normalized text.
                                case 1: //شامل
                                case 6:
                                    myList.Add(string.Format(
                                        "REPLACE(REPLACE(REPLACE(REPLACE(REPLACE({0},N'ي',N'ی'),N'إ',N'ا'),N'ؤ',N'و'),N'أ',N'ا'),N'ک',N'ك') {2} LIKE @FilterParameter{1}",
                                        mk, expParam.Count, item.FilterType == 6 ? "NOT" : ""));

                                    expParam.Add(new[] { "@FilterParameter" + expParam.Count, "%" + fp + "%" });
                                    break;
                                // Types 2, 3 and 4 are =, > and <. Numeric columns are compared
                                // raw, and others after normalization.
                                case 2: //برابر
                                    myList.Add(!IsNumeric[item.Index]
                                        ? string.Format(
                                            "REPLACE(REPLACE(REPLACE(REPLACE(REPLACE({0},N'ي',N'ی'),N'إ',N'ا'),N'ؤ',N'و'),N'أ',N'ا'),N'ک',N'ك') = @FilterParameter{1}",
                                            mk, expParam.Count)
                                        : string.Format("{0} = @FilterParameter{1}",
                                            mk, expParam.Count));
                                    expParam.Add(new[] { "@FilterParameter" + expParam.Count, fp });

                                    break;
                                case 3: //بزرگتر
                                    myList.Add(!IsNumeric[item.Index]
                                        ? string.Format(
                                            "REPLACE(REPLACE(REPLACE(REPLACE(REPLACE({0},N'ي',N'ی'),N'إ',N'ا'),N'ؤ',N'و'),N'أ',N'ا'),N'ک',N'ك') > @FilterParameter{1}",
                                            mk, expParam.Count)
                                        : string.Format("{0} > @FilterParameter{1}",
                                            mk, expParam.Count));
                                    expParam.Add(new[] { "@FilterParameter" + expParam.Count, fp });

                                    break;
                                case 4: // کوچکتر
                                    myList.Add(!IsNumeric[item.Index]
                                        ? string.Format(
                                            "REPLACE(REPLACE(REPLACE(REPLACE(REPLACE({0},N'ي',N'ی'),N'إ',N'ا'),N'ؤ',N'و'),N'أ',N'ا'),N'ک',N'ك') < @FilterParameter{1}",
                                            mk, expParam.Count)
                                        : string.Format("{0} < @FilterParameter{1}",
                                            mk, expParam.Count));
                                    expParam.Add(new[] { "@FilterParameter" + expParam.Count, fp });

                                    break;
                                // Type 5 is BETWEEN. The raw parameter splits on comma, space or
                                // hyphen, e.g. "10-20" gives 10 and 20. Fewer than two parts add
                                // nothing, extra parts are ignored, and each bound is normalized
                                // on its own.
                                case 5: // بین
                                    var g = item.FilterParameter.Split(new[]
                                        {
                                            ",", " ", "-"
                                        }, StringSplitOptions.RemoveEmptyEntries)
                                        .Select(m => m).ToList();
                                    if (g.Count >= 2)
                                    {
                                        myList.Add(!IsNumeric[item.Index]
                                            ? string.Format(
                                                "REPLACE(REPLACE(REPLACE(REPLACE(REPLACE({0},N'ي',N'ی'),N'إ',N'ا'),N'ؤ',N'و'),N'أ',N'ا'),N'ک',N'ك') BETWEEN @FilterParameter{1} AND @FilterParameter{2}",
                                                mk, expParam.Count, expParam.Count + 1)
                                            : string.Format("{0} BETWEEN @FilterParameter{1} AND  @FilterParameter{2}",
                                                mk, expParam.Count, expParam.Count + 1));
                                        expParam.Add(new[]
                                        {
                                            "@FilterParameter" + expParam.Count,
                                            g[0].Replace('ي', 'ی')
                                                .Replace('إ', 'ا')
                                                .Replace('ؤ', 'و')
                                                .Replace('أ', 'ا')
                                                .Replace('ي', 'ی')
                                                .Replace('ک', 'ك')
                                        });
                                        expParam.Add(new[]
                                        {
                                            "@FilterParameter" + expParam.Count,
                                            g[1].Replace('ي', 'ی')
                                                .Replace('إ', 'ا')
                                                .Replace('ؤ', 'و')
                                                .Replace('أ', 'ا')
                                                .Replace('ي', 'ی')
                                                .Replace('ک', 'ك')
                                        });
                                    }
                                    break;
                            }
                        }
                    }
                }

                // Column filters are AND-ed together, and unrecognized filter types contribute
                // nothing.
                filter = string.Join(" AND ", myList);
            }


            // Joins the condition WHERE and the column filters with AND only when both are
            // non-empty.
            filter = FinalWhere +
                     (string.IsNullOrEmpty(filter) ? "" : (!string.IsNullOrEmpty(FinalWhere) ? " AND " : "") + filter);


            // Counts the rows of the same SELECT, honoring DISTINCT, without ordering or paging;
            // the temp-table SQL must run first in the same batch.
            string CountSql =
                $"{tempTables};SELECT COUNT(*) FROM (  SELECT {(TableInfo.useDistinct ? "DISTINCT" : "")} {FinalSelect}   FROM {innerJoin}   WHERE {(string.IsNullOrEmpty(filter) ? "1=1" : filter)}) Q ;";


            var con = new SqlConnection(new DashboardAppDataEntities().Database.Connection.ConnectionString);
            await con.OpenAsync(cancellationToken);

            var Cmd7 =
                new SqlCommand(
                    CountSql,
                    con);
            foreach (var item in expParam)
            {
                // Entries marked "float" bind as Float and all others as NVarChar; the same rule
                // is repeated for every command below.
                var type = item.Length == 3 && item[2].Equals("float") ? SqlDbType.Float : SqlDbType.NVarChar;
                Cmd7.Parameters.Add(new SqlParameter(item[0], type)
                {
                    Value = item[1]
                });
            }


            var result = await Cmd7.ExecuteScalarAsync(cancellationToken);
            // COUNT(*) returns a SQL int, so the unboxing cast to int matches it.
            var count = (int)result;
            con.Close();

            // Header names cover only the visible columns; the hidden id columns are left out.
            var header = nlist.Where(m => !(m.Type == HierarchyInfo.Types.FormId))
                .Select(s => GetTableResult.GetHeaderByUniquname(s.Name, null, Schema, null))
                .ToList();





            object columnTypes = null;

            // For form datasources, each visible column is matched to a form control by column
            // name after stripping the [id{n}]. alias and U+200E marks. With datasource 4,
            // "[id4].[Price]" matches a control whose columnName is Price; an unmatched column
            // gets a null type and control.
            if (isFormDatasource)
            {
                var formModel = JsonConvert.DeserializeObject<Model>(form.Detail);
                var allControls = BLL.Forms.Tables.GetAllControls(formModel);

                columnTypes = nlist.Where(m => !(m.Type == HierarchyInfo.Types.FormId))
                    .Select(m =>
                    {
                        var mc = allControls.FirstOrDefault(c =>
                        {
                            return "[" + c.columnName + "]" ==
                                   m.formula.Replace($"[id{Datasource.Id}].", "").Replace("\u200E", "");
                        });
                        return new
                        {
                            name = m.formula,
                            isNumber = m.IsNumeric,
                            type = mc == null ? null : Model.MapTypeToSqlTypeName(mc),
                            control = mc,

                        };
                    })
                    .ToList();
            }


            // Defaults: 10 rows per page, page 1.
            if (TableInfo.Limit == 0)
            {
                TableInfo.Limit = 10;
            }

            if (TableInfo.Page <= 0)
            {
                TableInfo.Page = 1;
            }

            // Makes one page hold every counted row. The flag is cleared so the echoed TableInfo
            // does not request it again.
            if (TableInfo.ForceNoLimit)
            {
                TableInfo.Limit = count;
                TableInfo.ForceNoLimit = false;
            }

            // The requested page is kept only when the caller marks it valid. The mark is then
            // cleared in the echoed object, so a later request falls back to page 1 unless it sets
            // the mark again.
            if (!TableInfo.IsPageValid)
            {
                TableInfo.Page = 1;
            }

            TableInfo.IsPageValid = false;



            var resultRowsVlaue = new List<ResultRow>();
            resultRowsVlaue.Clear();
            if (resultRows != null)
            {
                foreach (var item in resultRows)
                {

                    // Summary rows are matched by header name. Since hidden id columns are
                    // appended after the visible ones, a header position is also the matching
                    // nlist and IsNumeric position. Names not in the header are skipped.
                    var HeaderIndex = Array.FindIndex(header.ToArray(), r => r.Equals(item.Name));
                    if (HeaderIndex != -1)
                    {
                        var IsNumber = IsNumeric[HeaderIndex];
                        var Value = "";
                        try
                        {
                            var resultQuery = "";
                            switch (item.Type)
                            {
                                // Types 1 to 5 are SUM, AVG, COUNT, MIN and MAX over the same
                                // joins and filters; any other type returns an empty value without
                                // querying.
                                case 1:
                                    resultQuery =
                                        $"{tempTables}; SELECT SUM({nlist[HeaderIndex].formula}) FROM {innerJoin} WHERE {(string.IsNullOrEmpty(filter) ? "1=1" : filter)}";
                                    break;
                                case 2:
                                    resultQuery =
                                        $"{tempTables}; SELECT AVG({nlist[HeaderIndex].formula}) FROM {innerJoin} WHERE {(string.IsNullOrEmpty(filter) ? "1=1" : filter)}";
                                    break;
                                case 3:
                                    resultQuery =
                                        $"{tempTables}; SELECT Count({nlist[HeaderIndex].formula}) FROM {innerJoin} WHERE {(string.IsNullOrEmpty(filter) ? "1=1" : filter)}";
                                    break;
                                case 4:
                                    resultQuery =
                                        $"{tempTables}; SELECT MIN({nlist[HeaderIndex].formula}) FROM {innerJoin} WHERE {(string.IsNullOrEmpty(filter) ? "1=1" : filter)}";
                                    break;
                                case 5:
                                    resultQuery =
                                        $"{tempTables}; SELECT MAX({nlist[HeaderIndex].formula}) FROM {innerJoin} WHERE {(string.IsNullOrEmpty(filter) ? "1=1" : filter)}";
                                    break;
                            }

                            if (string.IsNullOrEmpty(resultQuery))
                            {
                                resultRowsVlaue.Add(new ResultRow { Name = item.Name, Value = Value, Type = item.Type });
                                continue;
                            }

                            // The count step closed this connection, so each aggregate reopens it
                            // and closes it again afterwards.
                            if (ConnectionState.Open != con.State)
                            {
                                await con.OpenAsync(cancellationToken);
                            }

                            var myQuery =
                                new SqlCommand(resultQuery,
                                    con);
                            foreach (var myItem in expParam)
                            {
                                var type = myItem.Length == 3 && myItem[2].Equals("float")
                                    ? SqlDbType.Float
                                    : SqlDbType.NVarChar;
                                myQuery.Parameters.Add(new SqlParameter(myItem[0], type) { Value = myItem[1] });
                            }


                            // An empty result makes ExecuteScalarAsync return null; its ToString
                            // throws, and the catch then records an empty value, as it does for
                            // any query error.
                            Value = (await myQuery.ExecuteScalarAsync(cancellationToken)).ToString();
                            if (ConnectionState.Closed != con.State)
                            {
                                con.Close();
                            }



                        }
                        catch (Exception)
                        {
                            Value = "";
                        }
                        resultRowsVlaue.Add(new ResultRow { Name = item.Name, Value = Value, Type = item.Type });
                    }
                }
            }


            // Example: Page 3 with Limit 10 gives OFFSET 20 ROWS FETCH NEXT 10. A positive
            // dataModel.rowCount replaces Limit as the fetch size but not in the offset.
            SqlQuery =
                $"{tempTables};  SELECT {(TableInfo.useDistinct ? "DISTINCT" : "")} {FinalSelect}   FROM {innerJoin}   WHERE {(string.IsNullOrEmpty(filter) ? "1=1" : filter)}   ORDER BY {order} OFFSET {(TableInfo.Page - 1) * TableInfo.Limit} ROWS FETCH NEXT {((dataModel?.rowCount > 0 ? dataModel?.rowCount : TableInfo.Limit))} ROWS ONLY;";


            var conn = new SqlConnection(new DashboardAppDataEntities().Database.Connection.ConnectionString);

            await conn.OpenAsync(cancellationToken);


            var Cmd2 =
                new SqlCommand(
                    SqlQuery,
                    conn);


            foreach (var item in expParam)
            {

                var type = item.Length == 3 && item[2].Equals("float") ? SqlDbType.Float : SqlDbType.NVarChar;
                Cmd2.Parameters.Add(new SqlParameter(item[0], type)
                {
                    Value = item[1]
                });
            }




            // Cmd2 already holds its own text, so this copy with inlined values is used only for
            // logging and debug output. Parameters were numbered in ascending order, so reversing
            // makes @FilterParameter12 get replaced before @FilterParameter1, which would
            // otherwise rewrite its prefix.
            expParam.Reverse();
            foreach (var item in expParam)
            {
                SqlQuery = SqlQuery.Replace(item[0], "N'" + item[1] + "'");
            }

            var resultReader =
                await Cmd2.ExecuteReaderAsync(cancellationToken);



            // Fixed en-US formatting, so numbers and dates serialize the same whatever the server
            // culture.
            var s1 = System.Globalization.CultureInfo.GetCultureInfo("en-US");

            var outerList = new List<List<string>>();
            var recIndex = new List<int>();
            var formIndex = new List<int>();
            var comIndex = new List<int>();

            try
            {
                var innerList = new List<string>();
                while (resultReader.Read())
                {
                    innerList = new List<string>();
                    for (var i = 0; i < resultReader.FieldCount; i++)
                    {
                        // Hidden ids are read by position: the last field is the record id, and
                        // for workflows the second and third from last are the form and process
                        // ids. They go into separate lists rather than the row, and a non-integer
                        // value aborts the read.
                        if (isFormDatasource && i == resultReader.FieldCount - 1 || (isWorkflow && (i == resultReader.FieldCount - 2 || i == resultReader.FieldCount - 3)))
                        {
                            int temp = 0;
                            if (!int.TryParse(resultReader[i].ToString(), out temp))
                            {
                                throw new Exception("شناسه وارد شده باید به صورت عدد صحیح باشد " + resultReader[i].ToString());
                            }

                            if (isWorkflow && i == resultReader.FieldCount - 3)
                            {
                                comIndex.Add(temp);
                            }

                            if (isWorkflow && i == resultReader.FieldCount - 2)
                            {
                                formIndex.Add(temp);
                            }

                            if (i == resultReader.FieldCount - 1)
                            {
                                recIndex.Add(temp);
                            }
                        }
                        else
                        {
                            innerList.Add(string.Format(s1, "{0}", resultReader[i]));
                        }
                    }

                    outerList.Add(innerList);
                }

            }
            catch (Exception)
            {
                // The query text with values inlined is logged before the error is rethrown.
                Debugger.LogString(SqlQuery);
                throw;
            }
            resultReader.Close();
            conn.Close();

            // The default JSON length limit is lifted so large pages can be serialized.
            JavaScriptSerializer.MaxJsonLength = Int32.MaxValue;
            // A missing "debug" setting counts as false, while a value other than true or false
            // makes bool.Parse throw.
            var debug = bool.Parse(System.Configuration.ConfigurationManager.AppSettings["debug"]?.ToString() ?? "false");
            // values holds only visible columns in SELECT order. recIndex, formIndex and comIndex
            // are parallel to those rows, and rowCount is the full filtered count, not the page
            // size.
            return JavaScriptSerializer.Serialize(new
            {
                isSuccessfull = true,
                errorCode = -1,
                pivotInfo = TableInfo,
                rowCount = count,
                values = outerList,
                header,
                moreInfo = resultRowsVlaue,
                debug = debug ? Regex.Replace(SqlQuery, @"[\r\n]", " ") : "Not in DEBUG mode.",
                isNumerical = IsNumeric,
                sourceType = Datasource.SystemType,
                recIndex,
                formIndex,
                comIndex,
                formId = form?.Id,
                processId,
                whereList = FinalWhereListCoverted,
                Uniquenames,
                exQuery = !GetQuery ? null : new { FinalSelect, filter, innerJoin, tempTables },
                editable = formBatchEdit,
                deletable = formBatchDelete,
                typesss = columnTypes
            });
        }
    }

}
