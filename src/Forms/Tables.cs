/*
 * Turns a form model into SQL Server tables, datasource records and relation records. SaveForm
 * checks permissions and writes the tbl_Forms row inside one transaction, then either points the
 * form at a mapped table or calls CreateTable. CreateTable and createTableBaseOnControls recurse
 * through handleMultiRow, so each multi-row, multi-select and type-19 control gets a child table
 * named parent table + "-" + control name, with a parent table + "-FK" column. Every table is
 * registered by CreateDatasourceFromForm. SetTablesRelation then links the tables with
 * tbl_DatasourceInterRelation rows built by createRelation, and it collects the datasource ids it
 * touched so index scripts can run on them. Old and new models are compared by getChangedControl,
 * so columns are renamed, added, retyped or renamed away instead of tables being rebuilt.
 */
using Jint;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using BLL.Process;
using Newtonsoft.Json;
using EDMs;
using BLL.Security;
using LumenWorks.Framework.IO.Csv;
using System.Data.SqlClient;
using System.Web;
using System.Security.Cryptography;
using System.Data.Entity;
using BLL.Log;
using BLL.ApplicationLicense;
using static BLL.Log.LogManager;

namespace BLL.Forms
{
    /// <summary>
    /// Holds the acting user and the form being saved, so the instance methods can name datasources
    /// after form.Name and stamp ownership with user.Id. Most members are static and receive the
    /// database context explicitly.
    /// </summary>
    public class Tables
    {
        /// <summary>
        /// Read only as user?.Id, which becomes the Owner of the datasources created for the form's
        /// tables, or 0 when null.
        /// </summary>
        private security_Users user;
        /// <summary>
        /// Supplies Name for datasource names, TableName for the root table and Id for clone
        /// cleanup during one save.
        /// </summary>
        private tbl_Forms form;
        public Tables(security_Users user, tbl_Forms form)
        {
            this.user = user;
            this.form = form;
        }

        /// <summary>
        /// Builds a root table name from the form id plus a 12-character random suffix. For
        /// example, id 7 gives forms_data_7_ followed by 12 characters.
        /// GetRootTableNameFromChildTableName and the LIKE prefix searches over child tables rely
        /// on this shape.
        /// </summary>
        public static string GetNewTableName(int id)
        {
            return "forms_data_" + id.ToString() + "_" + CommonUtils.RandomString(12, true);
        }
        /// <summary>
        /// Carries the createDax flag from the client model through the recursive table build. It
        /// also collects the ids of the extra model-type-1 datasources created along the way, so
        /// SaveForm can process them after commit.
        /// </summary>
        public class CreateTableContext
        {
            public bool createDax { get; set; }
            public List<long> daxIds { get; set; }
        }
        /// <summary>
        /// Keeps forms_data_, the digits, the underscore and exactly 12 following characters, and
        /// drops whatever follows. For example, forms_data_7_abcdefghijkl-items-sub becomes
        /// forms_data_7_abcdefghijkl. A name that doesn't match the pattern comes back unchanged.
        /// </summary>
        public static string GetRootTableNameFromChildTableName(string tableName)
        {
            return Regex.Replace(tableName, "(forms_data_\\d+_.{12,12}).*", "$1");
        }

        /// <summary>
        /// JSON payload stored in tbl_DataSources.FormDetail for cloned datasources. The
        /// removeDuplicateDatasource methods query duplicateRootForm, duplicateRootField,
        /// duplicateFieldForm and duplicateField with json_value, so these property names form part
        /// of the stored format.
        /// </summary>
        public class FormDetail
        {
            public bool isDuplicated { get; set; }
            public int duplicateRootForm { get; set; }
            public string duplicateRootField { get; set; }
            public int duplicateFieldForm { get; set; }
            public string duplicateField { get; set; }

            /// <summary>
            /// Serializes this instance to JSON; Get does the reverse.
            /// </summary>
            public string Decode()
            {
                return Newtonsoft.Json.JsonConvert.SerializeObject(this);
            }
            public static FormDetail Get(string i)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<FormDetail>(i);
            }
        }
        /// <summary>
        /// Typed shape of the client model settings. Decode returns a raw JObject, so callers read
        /// createDax and daxIds by key rather than through these properties.
        /// </summary>
        public class FormClientModel
        {
            public string generalScript { get; set; }
            public bool createDax { get; set; }
            public List<long> daxIds { get; set; }

            /// <summary>
            /// A null clientModel is decoded as an empty object, so lookups such as ["createDax"]
            /// yield null instead of throwing.
            /// </summary>
            internal static JObject Decode(string? clientModel)
            {
                return JsonConvert.DeserializeObject<JObject>(clientModel ?? "{}");
            }
        }
        /// <summary>
        /// Creates or alters the form's table tree by comparing it with the previous model, then
        /// rebuilds every automatic relation and runs the index script on each datasource involved.
        /// It returns the context so SaveForm can handle the collected DAX datasource ids.
        /// </summary>
        public CreateTableContext CreateTable(Model model, DashboardAppDataEntities db,
            tbl_Forms from, Model? previuseModel, DbContextTransaction trans, LogManager.RouteInfo routeInfo)
        {
            string tableName = form.TableName;
            List<Control> newControls = GetAllControls(model)!.ToList()!;
            // Each user variable becomes an extra multi-select dropdown control, so it gets a
            // child table like any other multi-select field.
            AddUserVariable(newControls, model);
            // Null when there is no previous model, which later tells createTableBaseOnControls to
            // create every table from scratch.
            List<Control>? oldControls = GetAllControls(previuseModel)?.ToList();
            AddUserVariable(oldControls, previuseModel);

            // در جدولی که فیلد دابل یا همان تکراری را 
            // به جدول عوض شده تغییر دادیم ممکن است چند ایندکس خالی تولید شده باشد
            // برای همین تمام ایندکس های غیر گشتاوری برای نمونه هائی که یو آی دی نال دارند را غیر فعال می کنیم
            string sql = @$"declare @q nvarchar(max);
                                    select @q = ( SELECT 'drop index if exists [' + t.name + '] on [{BLL.Process.DataSource.Helper.schema}].[' + d.TableName + '];'
                                    FROM sys.indexes t INNER JOIN tbl_DataSources d ON t.object_id = OBJECT_ID(d.TableName)
                                    WHERE type_desc = 'NONCLUSTERED' and d.TableName like '{tableName}%' and d.UniqueId is null for xml path(''));
                                    execute (@q);";
            // The batch concatenates one drop statement per nonclustered index. It covers every
            // datasource table whose name starts with this form's table name and whose datasource
            // has a null UniqueId. When nothing matches, @q stays null and the execute does
            // nothing.
            db.Database.ExecuteSqlCommand(sql);

            var clientModel = FormClientModel.Decode(model.clientModel);
            // createDax is true only when the stored value is a JSON true; a missing key or a null
            // value gives false.
            var context = new CreateTableContext()
            {
                createDax = (bool?)clientModel["createDax"] == true,
                daxIds = new List<long>()
            };
            // When the previous model was mapped to a table and the new one isn't, the old
            // controls describe no generated table. They are therefore discarded, and the tables
            // are built as new.
            if (previuseModel?.mapTable?.enable == true && model.mapTable?.enable != true)
                oldControls = null;

            // Clears every meta-0 relation that starts from this form's datasources, because
            // SetTablesRelation below adds them all again.
            deleteOldRelation(newControls, oldControls, tableName, db);

            // A null foreign key and hiddenDatasource false mark this as the root table, whose
            // datasource gets SystemType 1.
            createTableBaseOnControls(newControls, oldControls, tableName, db, trans, form.Name, null, false, context, routeInfo);
            List<int> datasourceInRelation = new List<int>();
            // datasourceInRelation receives the source and destination id of every relation
            // created, with repeats. Distinct below removes the repeats, so each datasource's
            // index script runs once.
            SetTablesRelation(newControls, oldControls, form, form.TableName, db, datasourceInRelation, model.name, routeInfo);
            var list = datasourceInRelation.Distinct().ToList();
            list.ForEach(m =>
            {
                // ایندکس های روی جدول های تراکنشی
                string script = BLL.Process.DataSource.SqlServerSchema.getIndexScript(m);
                db.Database.ExecuteSqlCommand(script);
            });
            return context;
        }



        /// <summary>
        /// Appends one type-4 multi-select control per user variable, using its column as label,
        /// column name and name. With useRemoteData false, it is left out of the remote-dropdown
        /// relation pass. Nothing is added when the model or its userVariables is null.
        /// </summary>
        public static void AddUserVariable(List<Control>? newControls, Model? model)
        {
            var vars = model?.userVariables?.Select(m => new Control
            {
                label = m.column,
                columnName = m.column,
                name = m.column,
                type = 4,
                dropdown = new DropDown
                {
                    multiSelectDropdown = true,
                    useRemoteData = false,
                }
            }).ToList();
            if (vars != null)
                newControls.AddRange(vars);
        }

        /// <summary>
        /// حذف فونگشناسه فرم های تکراه قبلی
        /// </summary>
        /// <param name="newControls"></param>
        /// <param name="oldControls"></param>
        /// <param name="tableName"></param>
        /// <param name="db"></param>
        private static void deleteOldRelation(List<Control> newControls, List<Control> oldControls, string tableName, DashboardAppDataEntities db)
        {
            // Gathers the datasources of every existing table whose name starts with tableName,
            // meaning the root table and its children. It then removes relations that leave them
            // with meta id 0, the id createRelation always writes, and saves at once.
            var allDs = getAllDatasourceBaseOnTableName(db, tableName).Select(m => m.Id).ToList();
            var rels = db.tbl_DatasourceInterRelation.Where(m => allDs.Contains(m.LeftDatasourceId) && m.DatasourceInterRelationMetaId == 0).ToList();
            db.tbl_DatasourceInterRelation.RemoveRange(rels);
            db.SaveChanges();
        }

        /// <summary>
        /// Creates an extra datasource over an existing child table, identified by UniqueId prefix
        /// + "-" + control name. If that UniqueId already exists, the existing record is returned,
        /// so repeated saves don't pile up copies. Descriptive fields are copied from the table's
        /// base datasource, the one with a null UniqueId, and root is stored as FormDetail so the
        /// removeDuplicateDatasource methods can find the clone later.
        /// </summary>
        public static tbl_DataSources cloneDatasource(DashboardAppDataEntities db, string tableName, Control m, string nPrefix, string uniqeIdPrefix, FormDetail root)
        {
            /*  اگر منبع داده قبلا ایجاد شده بود نیاز به ایجاد مجدد نداریم */
            string un = uniqeIdPrefix + "-" + m.name;
            var existed = db.tbl_DataSources.FirstOrDefault(d => d.UniqueId == un);
            if (existed != null)
                return existed;
            // The child table of control m, for example forms_data_7_xxx + "-" + items gives
            // forms_data_7_xxx-items.
            var table = getTablenameBaseOnMultiRowForm(tableName, m);
            var ds = db.tbl_DataSources.FirstOrDefault(d => d.TableName == table && d.UniqueId == null);

            var aa = db.tbl_DataSources.Find(ds.Id);
            tbl_DataSources newDs = new tbl_DataSources();

            /// field diferent with new record will seted in below
            newDs.AutoReresh = aa.AutoReresh;
            newDs.Detail = aa.Detail;
            newDs.LastRefresh = null; /* to force scheduler refresh table */
            newDs.PackageId = aa.PackageId;
            newDs.Schema = aa.Schema;
            newDs.Trash = aa.Trash;
            newDs.Type = aa.Type;
            newDs.SystemType = aa.SystemType;
            newDs.Schema = aa.Schema;
            // Added to the set before TableName, Name, UniqueId and FormDetail are assigned; all
            // of them are written by the SaveChanges below.
            db.tbl_DataSources.Add(newDs);

            newDs.TableName = getTablenameBaseOnMultiRowForm(tableName, m);
            newDs.Name = nPrefix + "-" + m.label;
            newDs.UniqueId = un;
            newDs.FormDetail = root.Decode();
            // Computed last, after every field above has been assigned.
            newDs.Sign = Integrity.Instance.CalcSign(newDs);
            db.SaveChanges();
            return newDs;
        }

        public static void removeDuplicateDatasource(DashboardAppDataEntities db, int id, string name)
        {
            // Finds datasources whose FormDetail names this form id as duplicateFieldForm and this
            // control as duplicateField. The int id is formatted into the SQL text, while the name
            // is passed as a parameter, with null sent as an empty string. The datasources and
            // their meta-0 outgoing relations are only queued for removal here, so the caller's
            // next SaveChanges commits them.
            var ds = db.Database.SqlQuery<long>(
                string.Format("select id from dbo.tbl_DataSources where json_value(formDetail,'$.duplicateFieldForm') = {0} and json_value(formDetail, '$.duplicateField') = @name"
                , id), new SqlParameter("@name", (object)name ?? "")).ToList();
            var all = db.tbl_DataSources.Where(m => ds.Contains((int)m.Id)).ToList();
            db.tbl_DataSources.RemoveRange(all);
            var rel = db.tbl_DatasourceInterRelation.Where(m => ds.Contains(m.LeftDatasourceId) && m.DatasourceInterRelationMetaId == 0).ToList();
            db.tbl_DatasourceInterRelation.RemoveRange(rel);
        }
        public static void removeDuplicateDatasourceRoot(DashboardAppDataEntities db, int id, string name)
        {
            // Same as removeDuplicateDatasource but matches the root side, duplicateRootForm and
            // duplicateRootField, which cover every clone made under one duplicated lookup control
            // of the root form.
            var ds = db.Database.SqlQuery<long>(
                string.Format("select id from dbo.tbl_DataSources where json_value(formDetail,'$.duplicateRootForm') = {0} and json_value(formDetail, '$.duplicateRootField') = @name"
                , id), new SqlParameter("@name", (object)name ?? "")).ToList();
            var all = db.tbl_DataSources.Where(m => ds.Contains((int)m.Id)).ToList();
            db.tbl_DataSources.RemoveRange(all);
            var rel = db.tbl_DatasourceInterRelation.Where(m => ds.Contains(m.LeftDatasourceId) && m.DatasourceInterRelationMetaId == 0).ToList();
            db.tbl_DatasourceInterRelation.RemoveRange(rel);
        }
        public static void removeDuplicateDatasourceRelationRoot(DashboardAppDataEntities db, int id, string name)
        {
            // Removes only the meta-0 relations that leave those root-side clones and keeps the
            // datasources themselves. createDatasourceRecursive can then find them again by
            // UniqueId and lay fresh relations from them.
            var ds = db.Database.SqlQuery<long>(
                string.Format("select id from dbo.tbl_DataSources where json_value(formDetail,'$.duplicateRootForm') = {0} and json_value(formDetail, '$.duplicateRootField') = @name"
                , id), new SqlParameter("@name", (object)name ?? "")).ToList();
            var rel = db.tbl_DatasourceInterRelation.Where(m => ds.Contains(m.LeftDatasourceId) && m.DatasourceInterRelationMetaId == 0).ToList();
            db.tbl_DatasourceInterRelation.RemoveRange(rel);
        }

        public static void createDatasourceRecursive(DashboardAppDataEntities db, string prefixName, Control formLookup, long dsId, List<int> datasourceInRelation, string uniqeIdPrefix, FormDetail root, LogManager.RouteInfo routeInfo)
        {
            // For a lookup control marked to duplicate its datasource, registers a separate
            // datasource over the looked-up form's table under a UniqueId and relates it to dsId
            // through the control's column. It repeats this for that form's type-19, multi-select,
            // type-13 and nested type-12 controls. The looked-up form is read with Find on
            // formLookup.form.
            var form = db.tbl_Forms.Find(formLookup.formLookup.form);
            var model = JsonConvert.DeserializeObject<Model>(form.Detail!);
            var controls = GetAllControls(model).ToList();
            // The join target is _id, unless the looked-up form is mapped to a table; then it is
            // the configured id column.
            var destId = getColumnIdName(model);
            var namePrefix = prefixName + "-" + formLookup.label;
            // Passing uniqeIdPrefix as the unique id makes CreateDatasourceFromForm look up and
            // reuse the record with that UniqueId, instead of the looked-up form's own base
            // datasource. isRoot false gives it SystemType 2.
            long nId = CreateDatasourceFromForm(db, controls, form.TableName!, prefixName + "-" + formLookup.label, false, false, 0, uniqeIdPrefix, null, routeInfo);
            var newDs = db.tbl_DataSources.FirstOrDefault(m => m.Id == nId);
            // root is one shared object that is changed as the method goes. These fields now
            // describe the looked-up form and the lookup control, and each loop below overwrites
            // duplicateField with its own control before serializing.
            root.duplicateFieldForm = form.Id;
            root.duplicateField = formLookup.name;
            newDs.FormDetail = root.Decode();
            db.SaveChanges();
            
            var join = "LEFT JOIN";
            // Any relationType other than "right" produces a left join.
            if (formLookup.formLookup.relationType == "right") join = "RIGHT JOIN";
            createRelation(db, dsId, formLookup.columnName!, nId, destId, join, datasourceInRelation);

            // فایل های فرم های تکراری "تکراری" باید فیلتر بشوند
            controls.Where(m => m.type == 19)
                .ToList()
                .ForEach(m =>
                {
                    root.duplicateField = m.name;
                    // Worked example: with root form 5 and lookup control cust, the clone of the
                    // looked-up form has UniqueId form5-control=cust. Its type-19 control files
                    // then gets a clone with UniqueId form5-control=cust-files.
                    var newDsFile = cloneDatasource(db, form.TableName!, m, namePrefix, uniqeIdPrefix, root);
                    // Appending "-" + dsId to the key keeps this tbl_files datasource apart from
                    // the one tagged with the plain table-and-control key. It also separates it
                    // from clones created under other parent datasources.
                    string comment = getCommentForFileTableName(form.TableName, m.name) + "-" + dsId.ToString();
                    long id_ = CreateDatasourceFrom_tbl_Files(db, namePrefix + "-" + m.label, comment);
                    db.tbl_DataSources.Find(id_).FormDetail = root.Decode();
                    db.SaveChanges();
                    // Builds the chain: the looked-up form clone links to the file child clone
                    // through the child's -FK column, and the file child clone links to the
                    // tbl_files datasource by FileId = Id.
                    createRelation(db, nId, destId, newDsFile.Id, getForeignKeyNameBaseOnMultiRowForm(form.TableName!), datasourceInRelation: datasourceInRelation);
                    createRelation(db, newDsFile.Id, "FileId", id_, "Id", datasourceInRelation: datasourceInRelation);
                });

            // ارتباطر چند مقداری را تنظیم می کنیم
            controls.Where(m => (m.type == 4 && m.dropdown.multiSelectDropdown))
               .ToList()
               .ForEach(m =>
               {
                   root.duplicateField = m.name;
                   // Multi-select values live in the looked-up form's child table, so that table
                   // gets a clone linked back to the form clone by the -FK column.
                   var newDsFile = cloneDatasource(db, form.TableName!, m, namePrefix, uniqeIdPrefix, root);
                   createRelation(db, nId, destId, newDsFile.Id, getForeignKeyNameBaseOnMultiRowForm(form.TableName!), datasourceInRelation: datasourceInRelation);
               });

            controls.Where(m => (m.type == 13))
               .ToList()
               .ForEach(m =>
               {
                   root.duplicateField = m.name;
                   // Multi-row children of the looked-up form are cloned and linked the same way,
                   // one level deep; their own nested controls are not cloned here.
                   var newDsgeneralMultiRow = cloneDatasource(db, form.TableName!, m, namePrefix, uniqeIdPrefix, root);
                   createRelation(db, nId, destId, newDsgeneralMultiRow.Id, getForeignKeyNameBaseOnMultiRowForm(form.TableName!), datasourceInRelation: datasourceInRelation);
               });

            controls.Where(m => (m.type == 12))
               .ToList()
               .ForEach(m =>
               {
                   // Re-reads the form clone, so the nested recursion hangs off the clone rather
                   // than off the looked-up form's base datasource. The nested UniqueId prefix is
                   // extended with "-" + control name.
                   var newDsgeneralLookup = db.tbl_DataSources.FirstOrDefault(mx => mx.Id == nId);
                   createDatasourceRecursive(db, prefixName + "-" + formLookup.label, m, newDsgeneralLookup.Id, datasourceInRelation, uniqeIdPrefix + "-" + m.name, root, routeInfo);
               });

        }
        private static void SetTablesRelation(List<Control> newControls, List<Control> oldControls, tbl_Forms rootform, string tableName, DashboardAppDataEntities db, List<int> datasourceInRelation, string prefixName, LogManager.RouteInfo routeInfo)
        {
            // Walks the controls of one table and adds relations for each linked kind of control.
            // Lookups go to the looked-up form's table or to duplicated clones, remote dropdowns
            // go to their chosen datasource, and multi-row and multi-select controls go to their
            // child tables through _id and the -FK column. Type-19 controls and user or role
            // dropdowns go to their tbl_files or security datasources. Each relation created
            // appends its two datasource ids to datasourceInRelation.
            newControls.Where(m => (m.type == 12))
                .ToList()
                .ForEach(m =>
                {
                    // The current table's base datasource, the one with a null UniqueId; it is
                    // used only on the duplicated branch, as the parent of the clones.
                    var ds = db.tbl_DataSources.FirstOrDefault(mx => mx.TableName == tableName && mx.UniqueId == null);
                    if (m.formLookup.duplicateDatasource != true)
                    {
                        var form = db.tbl_Forms.Find(m.formLookup.form);
                        var destId = getColumnIdName(JsonConvert.DeserializeObject<Model>(form.Detail!));
                        var join = "LEFT JOIN";
                        if (m.formLookup.relationType == "right") join = "RIGHT JOIN";
                        // The relation is resolved by table name, so nothing is created when the
                        // looked-up form's table has no datasource.
                        createRelation(db, tableName, m.columnName!, form.TableName, destId, join, datasourceInRelation);
                        // این قسمت برای این است که در حالت های قبلی که هر فیلد دابل یک رکورد گرفته بود و در حالت جدید هر فرم دابل فقط یک رکورد داشتن
                        // رکورد های مازاد حذف می شوند
                        removeDuplicateDatasourceRoot(db, rootform.Id, m.name);
                    }
                    else
                    {
                        // این قسمت برای این است که در حالت های قبلی که هر فیلد دابل یک رکورد گرفته بود و در حالت جدید هر فرم دابل فقط یک رکورد داشتن
                        // رکورد های مازاد حذف می شوند بکجا نخ میدهد که تکراری ها تکراری هستند و نباید حذف شوند برای همین رکورد ای آلمنت حذف می شوند 
                        removeDuplicateDatasourceRelationRoot(db, rootform.Id, m.name);
                        // The UniqueId prefix is form + root form id + "-control=" + control name;
                        // for example, form 5 and control cust give form5-control=cust. Because
                        // the relations were removed just before, the clones found again by this
                        // id get fresh relations.
                        createDatasourceRecursive(db, prefixName, m, ds.Id, datasourceInRelation, $"form{rootform.Id}-control={m.name}", new FormDetail { duplicateRootForm = rootform.Id, duplicateRootField = m.name }, routeInfo);
                    }
                });
            newControls.Where(m => m.type == 4 && m.dropdown.useRemoteData && !m.dropdown.preventRelation)
                .ToList()
                .ForEach(m =>
                {
                    try
                    {
                        // remoteDatasource.value holds the datasource id as text. Any failure in
                        // this block, such as a parse error, a missing datasource or an unmatched
                        // caption, ends in the catch and is replaced by one user-facing message.
                        var ds = db.tbl_DataSources.Find((long)int.Parse(m.dropdown.remoteDatasource.value));
                        var remoteColumnKey = m.dropdown.remoteColumnKey;
                        if (ds.SystemType != 0)
                        {
                            // For datasources built from forms (nonzero SystemType), the stored
                            // key is a control caption. It is turned into a column name by loading
                            // the form whose table name is contained in this datasource's table
                            // name and finding the control with that caption.
                            remoteColumnKey = FormModelHelper.FindControlByCaption(GetAllControls(JsonConvert.DeserializeObject<Model>(db.tbl_Forms.FirstOrDefault(x => ds.TableName.Contains(x.TableName!))?.Detail)).ToList(), m.dropdown.remoteColumnKey).columnName;

                        }

                        // This fixed key value means a formula was entered, and the formula
                        // becomes the right-hand column. createRelation keeps it verbatim when it
                        // contains "[", and otherwise wraps it as [idN].[...].
                        if (m.dropdown.remoteColumnKey == "سفارشی...")
                            remoteColumnKey = m.dropdown.remoteColumnKeyFormula;

                        createRelation(db, tableName, m.columnName!, ds.TableName, remoteColumnKey, datasourceInRelation: datasourceInRelation);
                    }
                    catch (Exception)
                    {
                        throw new Exception("منبع داده درستی انتخاب نشده است");
                    }
                });
            // relation with multiRow 
            newControls.Where(m => m.type == 13)
                .ToList()
                .ForEach(m =>
                {
                    // preventRelation skips both the relation and the recursion, so nested
                    // controls of that multi-row get no relations either.
                    if (m.preventRelation != true)
                    {
                        createRelation(db, tableName, "_id", getTablenameBaseOnMultiRowForm(tableName, m), getForeignKeyNameBaseOnMultiRowForm(tableName), datasourceInRelation: datasourceInRelation);
                        // The child controls are taken from the first row only, with groups
                        // flattened. Old controls are passed as null because all relations were
                        // removed up front.
                        SetTablesRelation(m.multiRowForm.rows.FirstOrDefault()?.SelectMany(x => x.controlGroup?.controls ?? new List<Control> { x }).ToList(), null, rootform, getTablenameBaseOnMultiRowForm(tableName, m), db, datasourceInRelation, prefixName, routeInfo);
                    }
                });

            newControls.Where(m => (m.type == 4 && m.dropdown.multiSelectDropdown)).ToList()
                .ForEach(m =>
                {
                    // Links the parent's _id to the -FK column of the multi-select child table
                    // that holds one row per selected value.
                    createRelation(db, tableName, "_id", getTablenameBaseOnMultiRowForm(tableName, m), getForeignKeyNameBaseOnMultiRowForm(tableName), datasourceInRelation: datasourceInRelation);
                });

            newControls.Where(m => m.type == 19).ToList()
                .ForEach(m =>
                {
                    var comment = getCommentForFileTableName(tableName, m.name);
                    // Finds the datasource made by CreateDatasourceFrom_tbl_Files by searching its
                    // Detail for the key and comment as one contiguous JSON fragment. If none is
                    // found, id is 0 and the control gets no relations.
                    long id = db.tbl_DataSources.Where(d => d.Detail.Contains("\"formAttachmentControlRelation\":\"" + comment + "\"")).FirstOrDefault()?.Id ?? 0;
                    if (id != 0)
                    {
                        createRelation(db, tableName, "_id", getTablenameBaseOnMultiRowForm(tableName, m), getForeignKeyNameBaseOnMultiRowForm(tableName), datasourceInRelation: datasourceInRelation);
                        // The file child table's FileId column points to Id in the tbl_files
                        // datasource.
                        createRelation(db, getTablenameBaseOnMultiRowForm(tableName, m), "FileId", id, "Id", datasourceInRelation: datasourceInRelation);
                    }
                });

            newControls.Where(m => (m.type == 4 && (m.dropdown.isUser || m.dropdown.isRole)))
              .ToList()
              .ForEach(m =>
              {
                  var comment = getCommentForFileTableName(tableName, m.name);
                  // User and role dropdowns are located the same way, through the datasource
                  // CreateDatasourceFrom_tbl_users tagged with table name + "-" + control name.
                  long id = db.tbl_DataSources.Where(d => d.Detail.Contains("\"formAttachmentControlRelation\":\"" + comment + "\"")).FirstOrDefault()?.Id ?? 0;
                  if (id != 0)
                  {
                      // A multi-select user or role field stores its values in a child table, so
                      // the link runs from parent to child by FK and then from the child's value
                      // column to Id. A single-select field links the parent column straight to
                      // Id.
                      if (m.dropdown.multiSelectDropdown)
                      {
                          createRelation(db, tableName, "_id", getTablenameBaseOnMultiRowForm(tableName, m), getForeignKeyNameBaseOnMultiRowForm(tableName), datasourceInRelation: datasourceInRelation);
                          createRelation(db, getTablenameBaseOnMultiRowForm(tableName, m), m.columnName, id, "Id", datasourceInRelation: datasourceInRelation);
                      }
                      else
                          createRelation(db, tableName, m.columnName, id, "Id", datasourceInRelation: datasourceInRelation);
                  }
              });
        }

        /// <summary>
        /// Flattens pages into controls and replaces each control group by its inner controls, so a
        /// group never appears on its own. Only one level of grouping is flattened, and the
        /// children of multi-row controls are not included. Returns null when the model or its
        /// pages is null.
        /// </summary>
        public static IEnumerable<Control> GetAllControls(Model model)
        {
            return model?.pages?.SelectMany(x => x.controls).SelectMany(x => x.controlGroup?.controls ?? new List<Control> { x });
        }

        public static void DeleteForm(int id, LogManager.RouteInfo routeInfo, DashboardAppDataEntities db)
        {
            // Throws when the user may not delete this form, before anything is changed. The form
            // row is removed and saved first; then the tables and datasources are dropped through
            // a separate context.
            Permissions.HasPermissionForActionWithException(Permissions.Types.Form, id, Permissions.Actions.Delete, routeInfo.username, routeInfo);
            var form = db.tbl_Forms.Find(id);
            db.tbl_Forms.Remove(form);
            db.SaveChanges();
            deleteTables(form.TableName, routeInfo);
        }

        /// <summary>
        /// Drops every table whose name starts with tableName, meaning the root table and its
        /// children, and deletes the datasources on each. The regex looks for forms_data anywhere
        /// in the name; other names return without dropping anything.
        /// </summary>
        public static void deleteTables(string? tableName, LogManager.RouteInfo routeInfo)
        {
            using (var db = new DashboardAppDataEntities())
            {
                if (!Regex.IsMatch(tableName, "forms_data.*")) return;
                db.Database.SqlQuery<String>("select TABLE_NAME from INFORMATION_SCHEMA.TABLES where TABLE_NAME like @p0 + '%'", tableName ?? "")
                    .ToList()
                    .ForEach(t =>
                    {
                        // Each table is handled in its own try block, so a table that fails is
                        // skipped and the loop continues with the rest.
                        try
                        {
                            db.Database.ExecuteSqlCommand("DROP TABLE " + QuoteIdentifier(t));
                            var t_dss = db.tbl_DataSources
                                .Where(m => m.TableName.Equals(t));
                            t_dss.ToList()
                                .ForEach(datasource =>
                                {
                                    if (datasource != null)
                                    {
                                        BLL.Process.DataSources.DeleteDataSource((int)datasource.Id, routeInfo.username, false, routeInfo);
                                    }
                                });
                        }
                        catch (Exception e) { }
                    });
            }
        }

        /// <summary>
        /// Returns the table that holds the form's rows. That is the form's own table, or, with
        /// mapTable enabled, either the chosen internal datasource's table or the external table
        /// name. An external mapping with an empty name falls back to form.TableName.
        /// </summary>
        public static string? getTableName(tbl_Forms form, Model model)
        {
            var tableName = form.TableName;
            if (model.mapTable?.enable == true)
            {
                if (model.mapTable?.externalTable != true)
                {
                    using (var db = new DashboardAppDataEntities())
                        tableName = db.tbl_DataSources.Find((long)int.Parse(model.mapTable.datasource.value)).TableName;
                }
                else if (!string.IsNullOrEmpty(model?.mapTable?.tableName))
                {
                    tableName = model.mapTable.tableName;
                }
            }

            return tableName;
        }

        /// <summary>
        /// Child table name; for example, forms_data_7_xxx and control items give
        /// forms_data_7_xxx-items. handleMultiRow builds the same string inline, so both must stay
        /// in step.
        /// </summary>
        public static string getTablenameBaseOnMultiRowForm(string tableName, Control m)
        {
            return tableName + "-" + m.name;
        }
        /// <summary>
        /// Name of the child table column that holds the parent row's _id; for example,
        /// forms_data_7_xxx gives forms_data_7_xxx-FK.
        /// </summary>
        public static string getForeignKeyNameBaseOnMultiRowForm(string parentTablename)
        {
            return parentTablename + "-FK";
        }

        /// <summary>
        /// Overload keyed by destination table name. It takes the first datasource with that table
        /// name, whatever its UniqueId, and does nothing when there is none.
        /// </summary>
        private static void createRelation(DashboardAppDataEntities db, string sourceTbale, string sourceField,
            string? destinationTable, string destColumn = "_id", string join = "LEFT JOIN", List<int> datasourceInRelation = null)
        {
            var ddd = db.tbl_DataSources.FirstOrDefault(m => m.TableName.Equals(destinationTable));
            if (ddd == null) return;
            createRelation(db, sourceTbale, sourceField, ddd.Id, destColumn, join, datasourceInRelation);
        }

        /// <summary>
        /// Creates a form when id is 0, or updates one otherwise, after checking the matching
        /// permission. Inside one transaction it normalizes column names, writes the form row and
        /// builds the tables. After commit it registers DAX datasources, removes stale DAX
        /// datasources when createDax was switched off, and recalculates relation rules. Returns
        /// the form id.
        /// </summary>
        public static int SaveForm(int id, Model model, LogManager.RouteInfo routeInfo, int systemtype = 0)
        {
            using DashboardAppDataEntities db = new DashboardAppDataEntities();
            if (id > 0)
            {
                Permissions.HasPermissionForActionWithException(Permissions.Types.Form, id, Permissions.Actions.Edit, routeInfo.username, routeInfo);
            }
            else
            {
                Permissions.HasFunctionalPermissionWithException(Permissions.Permission.FormAdd, routeInfo.username, routeInfo);
            }

            var user = Users.getUserByUsername(routeInfo.username);
            var rec = new tbl_Forms();
            bool edit = id != 0;
            Model? previuseModel = null;
            // CreateTable works through this same context while the transaction is open;
            // deleteTables opens its own context.
            using var trans = db.Database.BeginTransaction();
            // اصلاح علامت هائی که نمی توانند داخل نام ستواها بکار بروند
            GetAllControls(model).ToList().ForEach(c =>
            {
                // Replaces one form of the letter yeh with another in every column name, in the
                // top-level controls and in the first row of each multi-row control.
                c.columnName = c.columnName.Replace('ی', 'ي');
                if (c.type == 13)
                {
                    c.multiRowForm.rows.FirstOrDefault()?.ForEach(cc =>
                    {
                        cc.controlGroup?.controls.ForEach(cx => cx.columnName = cx.columnName.Replace('ی', 'ي'));
                        cc.columnName = cc.columnName.Replace('ی', 'ي');
                    });
                }

            });
            if (edit)
            {
                rec = db.tbl_Forms.Find(id);
                // The stored JSON is the previous model, which serves as the baseline when
                // controls are compared.
                previuseModel = JsonConvert.DeserializeObject<Model>(rec.Detail!);
            }
            else
            {
                // Without the forms license, adding a non-system form fails when more than three
                // forms already exist. For example, the check passes with three existing forms and
                // fails with four. System forms (nonzero systemtype) skip the check.
                if (!ClientLicenseManager.GetInstance().License.Forms && systemtype == 0 && db.tbl_Forms.Count() > 3)
                {
                    throw new Process.SolmerioException("نیاز به ماژول فرم‌ساز", "بدون ماژول فرم‌ساز تنها قادر به ایجاد سه فرم با ۲۰ ردیف داده هستید. لطفا برای تهیه ماژول فرم‌ساز با شرکت نمونه‌افزار تماس بگیرید.");
                }
                db.tbl_Forms.Add(rec);
                rec.Owner = user.Id;
                rec.Edited = user.Id;
                rec.CreateDate = DateTime.Now;
                rec.TableName = "fake name";
                rec.SystemType = systemtype;
                db.SaveChanges();
                // The first SaveChanges assigns rec.Id, which GetNewTableName needs to build the
                // real name.
                rec.TableName = GetNewTableName(rec.Id);
            }
            rec.Name = model.name;
            rec.Edited = user.Id;
            rec.EditedDate = DateTime.Now;
            rec.Detail = Newtonsoft.Json.JsonConvert.SerializeObject(model);
            var mapColumn = FormModelHelper.getColumnMapFromModel(model);
            // Stores the column map derived from the model next to the form, as JSON.
            rec.ColumnNameMap = JsonConvert.SerializeObject(mapColumn);
            CreateTableContext context = null;
            try
            {
                if (model.mapTable?.enable == true)
                {
                    // In mapped mode, any type-19, 12 or 13 control, or any multi-select dropdown,
                    // aborts the save with a user error that lists their type names.
                    var types = new List<int> { 19, 12, 13 };
                    var ccol = GetAllControls(model).Where(m => types.Contains(m.type) || (m.type == 4 && m.dropdown?.multiSelectDropdown == true)).Select(m => Model.getTypeName(m)).ToList();
                    if (ccol.Count > 0) throw new Process.UserErrorException("استفاده از کنترل غیر مجاز در حالت استفاده از ارتباط با جدول " + String.Join(", ", ccol));

                    // When a form switches from its own tables to a mapping, its generated tables
                    // and their datasources are dropped.
                    if (previuseModel?.mapTable?.enable != true)
                    {
                        deleteTables(rec.TableName, routeInfo);
                    }

                    if (model?.mapTable?.externalTable != true)
                    {
                        // An internal mapping stores the chosen datasource's table name on the
                        // form, or an empty name when the id isn't found. An external mapping
                        // leaves the name as it was.
                        int idx = int.Parse(model.mapTable.datasource.value ?? "0");
                        rec.TableName = db.tbl_DataSources.FirstOrDefault(m => m.Id == idx)?.TableName ?? "";
                    }
                }
                else
                {
                    // A form that was mapped before gets a fresh generated name when it returns to
                    // its own tables, so CreateTable always works on a forms_data table.
                    if (!Regex.IsMatch(rec.TableName, "forms_data.*")) rec.TableName = GetNewTableName(rec.Id);
                    Tables tables = new Tables(user, rec);
                    context = tables.CreateTable(model, db, rec, previuseModel, trans, routeInfo);
                }
                // The form's sign is computed after every field, including the final TableName,
                // has been set.
                rec.Sign = Integrity.Instance.CalcSign(rec);
                db.SaveChanges();
                trans.Commit();
            }
            catch (Exception e)
            {
                // On any failure the error is logged and a rollback is attempted; a rollback error
                // is only logged. The original exception is then rethrown.
                Debugger.LogException(e);
                try
                {
                    trans.Rollback();
                }
                catch (Exception e2)
                {
                    Debugger.LogException(e2);
                }
                throw e;
            }



            // Runs after commit. Each collected DAX datasource is processed through OlapHelper,
            // and the ids are written back into the client model's daxIds, so the next save can
            // find and remove them if createDax is switched off.
            if ((bool?)context?.createDax == true)
            {
                context?.daxIds?.ForEach(i =>
                {
                    var ds = db.tbl_DataSources.FirstOrDefault(d => d.Id == i);
                    try
                    {
                        Process.OLAP.OlapHelper.AddTableWithProcess(db, ds, routeInfo);
                        Debugger.LogString($@"### [ProcessScheduler] OlapHelper.AddTableWithProcess {ds.Id} {ds.Name}");
                    }
                    catch (Exception e)
                    {
                        Debugger.LogString($@"### [ProcessScheduler] Error {ds.Id} {ds.Name} {e.Message}");
                        // A failure here propagates after the form and its tables have already
                        // been committed.
                        throw e;
                    }
                });
                var clientModel = FormClientModel.Decode(model.clientModel);
                clientModel["daxIds"] = new JArray(context.daxIds);
                model.clientModel = JsonConvert.SerializeObject(clientModel);
                rec.Detail = Newtonsoft.Json.JsonConvert.SerializeObject(model);
                db.SaveChanges();
            }

            try
            {
                // For a new form, the previous client model decodes as empty, so nothing is
                // removed. Any error in this cleanup is caught and ignored.
                var prevModel = FormClientModel.Decode(previuseModel?.clientModel);
                if((bool?)prevModel?["createDax"] == true)
                {
                    if (context?.createDax != true)
                    {
                        var ids = prevModel["daxIds"]?.Select(x => x.Value<long>()).ToList();
                        if(ids != null)
                        {
                            var dssDel = db.tbl_DataSources.Where(d => ids.Contains(d.Id)).ToList();
                            db.tbl_DataSources.RemoveRange(dssDel);
                            db.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception es)
            {

            }

            // Relation rules are recalculated after every save, whichever branch ran.
            Process.DatasourceColumnsInterRelation.GetInstance().CalculateRules();

            return rec.Id;
        }

        /// <summary>
        /// Join column of a form's table: _id by default, or the configured columnId when the form
        /// is mapped to a table.
        /// </summary>
        public static string getColumnIdName(Model model)
        {
            string destId = "_id";
            if (model?.mapTable?.enable == true)
                destId = model.mapTable.columnId;
            return destId;
        }

        /// <summary>
        /// Overload keyed by source table name. The source side is the table's base datasource, the
        /// one whose UniqueId is null.
        /// </summary>
        private static void createRelation(DashboardAppDataEntities db, string sourceTbale, string sourceField,
            long destinationDatasourceId, string destColumn = "_id", string join = "LEFT JOIN", List<int> datasourceInRelation = null)
        {
            var sdss = db.tbl_DataSources.FirstOrDefault(m => m.TableName.Equals(sourceTbale) && m.UniqueId == null);
            createRelation(db, sdss.Id, sourceField, destinationDatasourceId, destColumn, join, datasourceInRelation);
        }

        /// <summary>
        /// Adds one equality relation with meta id 0 and saves at once; when either datasource is
        /// missing it adds nothing and returns null. Column names without "[" are qualified with
        /// the datasource alias, so source id 15 and column Amount give [id15].[Amount]. Names
        /// containing "[", or any name when columnNameIsConst is set, are kept as given.
        /// </summary>
        public static tbl_DatasourceInterRelation createRelation(DashboardAppDataEntities db, long sourceDatasourceId, string sourceField,
            long destinationDatasourceId, string destColumn = "_id", string join = "LEFT JOIN", List<int> datasourceInRelation = null,
            bool columnNameIsConst = false, int cardinality = 1, int direction = 0)
        {
            var ss = db.tbl_DataSources.FirstOrDefault(m => m.Id == sourceDatasourceId);
            var dd = db.tbl_DataSources.FirstOrDefault(m => m.Id == destinationDatasourceId);
            if (ss == null || dd == null)
                return null;
            var rel = new tbl_DatasourceInterRelation();
            db.tbl_DatasourceInterRelation.Add(rel);
            rel.DatasourceInterRelationMetaId = 0; // default metaId proccess
            rel.LeftDatasourceId = (int)ss.Id;
            rel.LeftColumnName = (sourceField.Contains("[")) | columnNameIsConst ? sourceField : $"[id{ss.Id}].[{sourceField}]";
            rel.RightDatasourceId = (int)dd.Id;
            rel.RightColumnName = destColumn.Contains("[") | columnNameIsConst ? destColumn : $"[id{dd.Id}].[{destColumn}]";
            rel.Operand = "=";
            rel.JoinType = join;
            rel.Cardinality = cardinality;
            rel.Direction = direction;  // جهت ارتباط
            rel.IsActive = true;
            db.SaveChanges();

            // Both ids are recorded, so CreateTable later runs the index script on both ends of
            // the relation.
            if (datasourceInRelation != null)
            {
                datasourceInRelation.Add((int)ss.Id);
                datasourceInRelation.Add((int)dd.Id);
            }
            return rel;
        }


        /// <summary>
        /// Recursive core. It first builds the child tables for multi-row, multi-select and type-19
        /// controls through handleMultiRow, which calls back into this method. It then creates or
        /// alters this table, registers its datasource, and rewrites stored column references after
        /// renames. Finally it creates or removes the file and user or role datasources for added
        /// or removed controls.
        /// </summary>
        private void createTableBaseOnControls(List<Control> newControls, List<Control> oldControls,
            string tableName, DashboardAppDataEntities db, DbContextTransaction trans, string datasourceName,
            string foreinKey = null,
            bool hiddenDatasource = false,
            CreateTableContext context = null,
            LogManager.RouteInfo routeInfo = null)
        {
            List<Control> newMultiRow = (newControls != null ? newControls.Where(c => c.type == 13).ToList() : null);
            List<Control> oldMultiRow = (oldControls != null ? oldControls.Where(c => c.type == 13).ToList() : null);
            // A multi-row's child columns are its first row's controls, with groups flattened. A
            // null item yields null, which the recursive call reads as having no old table.
            handleMultiRow(newMultiRow, oldMultiRow, tableName, db, trans, (i) => i == null ? null : i.multiRowForm.rows.First().SelectMany(x => x.controlGroup?.controls ?? new List<Control> { x }).ToList(), false, context, routeInfo);

            List<Control> newMultiChoice = (newControls != null ? newControls.Where(c => c.type == 4 && c.dropdown.multiSelectDropdown).ToList() : null);
            List<Control> oldMultiChoice = (oldControls != null ? oldControls.Where(c => c.type == 4 && c.dropdown.multiSelectDropdown).ToList() : null);
            handleMultiRow(newMultiChoice, oldMultiChoice, tableName, db, trans, (i) =>
            {
                if (i == null) return null;
                // A deep copy by JSON round trip gives the child table a single-select version of
                // the control. The parent's control keeps multiSelectDropdown true for the passes
                // that follow.
                var j = JsonConvert.DeserializeObject<Control>(JsonConvert.SerializeObject(i));
                j.dropdown.multiSelectDropdown = false;
                return i == null ? null : new List<Control> { j };
            }, false, context, routeInfo);
            List<Control> newFile = (newControls != null ? newControls.Where(c => c.type == 19).ToList() : null);
            List<Control> oldFile = (oldControls != null ? oldControls.Where(c => c.type == 19).ToList() : null);
            // A type-19 child table holds just a FileId column. With hiddenDatasource true, its
            // datasource gets SystemType 3.
            handleMultiRow(newFile, oldFile, tableName, db, trans, (i) =>
                i == null ? null : new List<Control>
                {
                    new Control
                    {
                        type = 12,
                        name = "FileId",
                        columnName = "FileId",
                    }
                }
            , true, context, routeInfo);

            // With no old model the whole table is created. The system columns are inserted at the
            // front of newControls first, so they also become part of the datasource schema below.
            if (oldControls == null)
            {
                insertSystemControls(newControls);
                ExecSqlNonQuery(GetScript(newControls, tableName, foreinKey), db);
            }
            var chanegeColumnName = new List<string[]>();
            if (oldControls != null)
            {
                // The comparison runs before insertSystemControls, so the system columns never
                // count as inserted or deleted here.
                var ccc = getChangedControl(newControls, oldControls);
                insertSystemControls(newControls);

                var q = new List<string>();
                // Deleted columns are renamed to removed_ + name rather than dropped, so their
                // data stays in the table. Names are bracket-quoted and then quote-escaped because
                // sp_rename receives them inside N'...' literals. For example, table T and column
                // Price give EXEC sp_rename N'[T].[Price]', N'removed_Price', 'COLUMN'.
                q.AddRange(ccc.deleted.Select(m => string.Format(@"EXEC sp_rename N'{0}.{1}', N'{2}', 'COLUMN';", SqlLiteral(QuoteIdentifier(tableName)), SqlLiteral(QuoteIdentifier(m.columnName)), SqlLiteral("removed_" + m.columnName))).ToList());
                q.AddRange(ccc.inserted.Select(m => string.Format("ALTER TABLE {0} ADD {1};", QuoteIdentifier(tableName), GetCreateTableColumn(m.name, m))).ToList());
                q.AddRange(ccc.changeType.Select(m => string.Format("ALTER TABLE {0} ALTER COLUMN {1};", QuoteIdentifier(tableName), GetCreateTableColumn(m.name, m))).ToList());
                // Type-26 controls also carry extra scripts from their numbering settings when
                // they are removed or added.
                q.AddRange(ccc.deleted.Where(m => m.type == 26).Select(m => m.numbering.deleteExtraScipt(m, tableName)).ToList());
                q.AddRange(ccc.inserted.Where(m => m.type == 26).Select(m => m.numbering.InsertExtraScipt(m, tableName)).ToList());
                // A rename uses the old column name of the control with the same exact-case name,
                // and the old/new pair is kept for the reference update below. The new name is
                // passed unbracketed because it is the plain target name.
                q.AddRange(ccc.changed.Select(m =>
                {
                    var old = oldControls.FirstOrDefault(o => o.name.Equals(m.name));
                    if (old == null) return "";
                    chanegeColumnName.Add(new string[2] { old.columnName, m.columnName });
                    return string.Format(@"EXEC sp_rename N'{0}.{1}', N'{2}', 'COLUMN';", SqlLiteral(QuoteIdentifier(tableName)), SqlLiteral(QuoteIdentifier(old.columnName)), SqlLiteral(m.columnName));
                }).ToList());
                if (q.Count != 0)
                {
                    // All statements run as one batch, which is logged first.
                    var qe = string.Join("", q);
                    Process.Debugger.LogString(qe);
                    ExecSqlNonQuery(qe, db);
                }
            }

            // Registers or updates the model-type-0 datasource for this table. A null foreinKey
            // marks the root table, which gets SystemType 1.
            var id = CreateDatasourceFromForm(db, newControls, tableName, datasourceName, foreinKey == null, hiddenDatasource, user?.Id ?? 0, null, null, routeInfo);

            if (context?.createDax == true)
            {
                // With createDax set, a second datasource with model type 1, which also includes
                // type-12 columns, is made for the same table and its id is collected.
                var newId = CreateDatasourceFromForm(db, newControls, tableName, datasourceName, foreinKey == null, hiddenDatasource, user?.Id ?? 0, null, context, routeInfo);
                context?.daxIds.Add(newId);
            }
            if (oldControls != null)
            {
                if (chanegeColumnName.Count > 0)
                {
                    // Rewrites [idN].[old] to [idN].[new] in chart fields and in relation columns,
                    // where N is this table's datasource id. For example, with id 15, renaming
                    // Price to Cost turns [id15].[Price] into [id15].[Cost].
                    var qe = string.Join("", chanegeColumnName.Select(m => string.Format(@"
                                                                        update  [dbo].[tbl_Charts] set [SeriesLevel] = replace([SeriesLevel], N'[id{0}].[{1}]', N'[id{0}].[{2}]'),
                                                                            [Measurs] = replace([Measurs], N'[id{0}].[{1}]', N'[id{0}].[{2}]'),
                                                                            [Provisions] = replace([Provisions], N'[id{0}].[{1}]', N'[id{0}].[{2}]'),
                                                                            [Detail] = replace([Detail], N'[id{0}].[{1}]', N'[id{0}].[{2}]'),
                                                                            [Hierarchies] = replace([Hierarchies], N'[id{0}].[{1}]', N'[id{0}].[{2}]');
                                                                        update  [dbo].[tbl_DatasourceInterRelation] set
                                                                            [LeftColumnName] = replace([LeftColumnName], N'[id{0}].[{1}]', N'[id{0}].[{2}]'),
                                                                            [RightColumnName] = replace([RightColumnName], N'[id{0}].[{1}]', N'[id{0}].[{2}]');", id, SqlLiteral(m[0]), SqlLiteral(m[1]))).ToList());
                    ExecSqlNonQuery(qe, db);
                }
            }

            // Computed after the system columns were added, so those columns show up as inserted;
            // the filters below act only on type 19, 12, 13 and 4 controls. With no old model,
            // every control counts as inserted.
            var changedControl = getChangedControl(newControls, oldControls, false);
            changedControl.inserted.Where(m => m.type == 19).ToList().ForEach(m =>
            {
                // Each new type-19 control gets a tbl_files datasource tagged with table name +
                // "-" + control name; SetTablesRelation later finds it by that tag.
                CreateDatasourceFrom_tbl_Files(db, datasourceName + " - " + m.label, getCommentForFileTableName(tableName, m.name));
            });
            changedControl.inserted.Where(m => (m.type == 4 && (m.dropdown.isUser || m.dropdown.isRole))).ToList().ForEach(m =>
            {
                var sub = m.dropdown.isUser ? " - کاربران " : " - نقش‌ها ";
                // Each new user or role dropdown gets a security_Users or security_Roles
                // datasource tagged the same way.
                CreateDatasourceFrom_tbl_users(db, datasourceName + sub + m.label, getCommentForFileTableName(tableName, m.name), m.dropdown.isUser);
            });

            changedControl.deleted.Where(m => m.type == 19).ToList().ForEach(m =>
            {

                var comment = getCommentForFileTableName(tableName, m.name);
                // A deleted type-19 control loses every datasource tagged with its key.
                var ds = db.tbl_DataSources.Where(d => d.Detail.Contains("\"formAttachmentControlRelation\":\"" + comment + "\"")).ToList();
                db.tbl_DataSources.RemoveRange(ds);
                db.SaveChanges();
            });

            changedControl.deleted.Where(m => m.type == 12).ToList().ForEach(m =>
            {
                var form = db.tbl_Forms.Find(m.formLookup.form);
                removeDuplicateDatasourceRoot(db, form.Id, m.name);
            });

            changedControl.deleted.Where(m => new int[] { 12, 4, 19, 13 }.Contains(m.type)).ToList().ForEach(m =>
            {
                // Clones recorded under this form's id, with the control as duplicateField, are
                // queued for removal; the next SaveChanges commits the removal.
                removeDuplicateDatasource(db, form.Id, m.name);
            });

            changedControl.deleted.Where(m => (m.type == 4 && (m.dropdown.isUser || m.dropdown.isRole))).ToList().ForEach(m =>
            {
                var comment = getCommentForFileTableName(tableName, m.name);
                var ds = db.tbl_DataSources.Where(d => d.Detail.Contains("\"formAttachmentControlRelation\":\"" + comment + "\"")).ToList();
                db.tbl_DataSources.RemoveRange(ds);
                db.SaveChanges();
            });
        }

        /// <summary>
        /// Tag that ties file, user and role datasources to one control; for example,
        /// forms_data_7_xxx and control docs give forms_data_7_xxx-docs.
        /// </summary>
        public static string getCommentForFileTableName(string? tablename, string fieldName)
        {
            return tablename + "-" + fieldName;
        }

        /// <summary>
        /// Each insert goes to index 0, so the six controls end up in reverse order: EditTime,
        /// EditDate, InsertTime, InsertDate, UsernameEdit, Username, then the form's own controls.
        /// Each call adds another full set.
        /// </summary>
        public static void insertSystemControls(List<Control> newControls)
        {
            newControls.Insert(0, new Control()
            {
                systemType = 1,
                type = 0,
                name = "Username",
                columnName = "Username",
                label = "_نام کاربری"
            });

            newControls.Insert(0, new Control()
            {
                systemType = 1,
                type = 0,
                name = "UsernameEdit",
                columnName = "UsernameEdit",
                label = "_نام کاربری ویرایش کننده"
            });

            newControls.Insert(0, new Control()
            {
                systemType = 1,
                type = 9,
                name = "InsertDate",
                columnName = "InsertDate",
                label = "_تاریخ اضافه"
            });

            newControls.Insert(0, new Control()
            {
                systemType = 1,
                type = 9,
                name = "InsertTime",
                columnName = "InsertTime",
                label = "_ساعت اضافه"
            });

            newControls.Insert(0, new Control()
            {
                systemType = 1,
                type = 9,
                name = "EditDate",
                columnName = "EditDate",
                label = "_تاریخ ویرایش"
            });

            newControls.Insert(0, new Control()
            {
                systemType = 1,
                type = 9,
                name = "EditTime",
                columnName = "EditTime",
                label = "_ساعت ویرایش"
            });
        }
        /// <summary>
        /// Returns the ids of the datasources over every table that starts with this datasource's
        /// table name, meaning a form table and its children. This applies only to form-built
        /// datasources (nonzero SystemType); for any other datasource the result is null.
        /// </summary>
        internal static List<int> getFormRelatedDatasource(long id)
        {
            // get all related table ids
            using (var db = new DashboardAppDataEntities())
            {
                var f = db.tbl_DataSources.Find(id);
                List<int> all = null;
                if (f.SystemType != 0)
                    all = getAllDatasourceBaseOnTableName(db, f.TableName).Select(m => (int)m.Id).ToList();

                return all;
            }
        }
        /// <summary>
        /// Result of getChangedControl. When there is no old model, changeType is left null.
        /// </summary>
        public class ChangedControl
        {
            /// <summary>
            /// تغییر داده شده
            /// </summary>
            public List<Control> changed { get; set; }
            /// <summary>
            /// حذف شده
            /// </summary>
            public List<Control> deleted { get; set; }
            /// <summary>
            /// جدید و اضافه شده
            /// </summary>
            public List<Control> inserted { get; set; }
            /// <summary>
            /// تغییر نوع
            /// </summary>
            public List<Control> changeType { get; set; }
        }
        /// <summary>
        /// Pairs old and new controls by name, ignoring case for the main lists. With haveSqlType
        /// set, only controls that map to a SQL type count as changed, deleted or inserted. With no
        /// old list, every new control counts as inserted.
        /// </summary>
        private static ChangedControl getChangedControl(List<Control> newControls, List<Control> oldControls, bool haveSqlType = true)
        {
            if (oldControls == null)
            {
                return new ChangedControl()
                {
                    changed = new List<Control>(),
                    deleted = new List<Control>(),
                    inserted = newControls,
                };
            }
            var sens = StringComparison.InvariantCultureIgnoreCase;
            // Changed means same name but a different columnName; for example, control price with
            // column Price becoming Cost gives a rename.
            var changed = newControls.Where(c => !haveSqlType || Model.MapTypeToSql(c) != null)
                .Where(m => oldControls.Any(o => o.name.Equals(m.name, sens) && !o.columnName.Equals(m.columnName, sens))).ToList();

            // Only types 9, 14, 2, 16 and 5 are checked for a dataType change, and each match
            // produces an ALTER COLUMN statement.
            var changeType = newControls.Where(c => (c.type == 9 || c.type == 14 || c.type == 2 || c.type == 16 || c.type == 5))
                .Where(m => oldControls.Any(o => o.name.Equals(m.name, sens) && o.dataType != m.dataType)).ToList();

            var forDelete = oldControls.Where(c => !haveSqlType || Model.MapTypeToSql(c) != null).Where(m => !newControls.Any(o => o.name.Equals(m.name, sens)))
                .ToList();
            var forInsert = newControls.Where(c => !haveSqlType || Model.MapTypeToSql(c) != null).Where(m => !oldControls.Any(o => o.name.Equals(m.name, sens)))
                .ToList();

            oldControls.ForEach(old =>
            {
                // This pass pairs controls by exact-case name, and it adds a control only if that
                // name isn't already in the list.
                var newCnt = newControls.FirstOrDefault(nc => old.name.Equals(nc.name));
                if (newCnt?.type == 4 && (newCnt.dropdown?.multiSelectDropdown ?? false) && old.type == 4)
                {
                    /* در صورتی که چندگزینه ای از تک گزینه ای تغییر کرده باشد -> باید مقداری که داخل جدول چند مقداری ها موجود است حذف شود */
                    if (!(old.dropdown?.multiSelectDropdown ?? false) && !forDelete.Any(o => o.name.Equals(newCnt.name)))
                    {
                        forDelete.Add(newCnt);
                    }
                }
                if (newCnt?.type == 4 && !(newCnt.dropdown?.multiSelectDropdown ?? false) && old.type == 4)
                {
                    /* در صورتی که  تک گزینه ای از چندگزینه ای تغییر کرده باشد -> باید مقداری مربوطه باید به جدول حاوی تمام مقادیر اضافه شود */
                    if ((old.dropdown?.multiSelectDropdown ?? false) && !forInsert.Any(o => o.name.Equals(newCnt.name)))
                    {
                        forInsert.Add(newCnt);
                    }
                }
            });
            return new ChangedControl()
            {
                changed = changed,
                deleted = forDelete,
                inserted = forInsert,
                changeType = changeType,
            };
        }

        private static void ExecSqlNonQuery(string sql, DashboardAppDataEntities db)
        {
            db.Database.ExecuteSqlCommand(sql);
        }

        /// <summary>
        /// Brackets a name and doubles any closing bracket; for example, a]b becomes [a]]b], and
        /// null becomes [].
        /// </summary>
        private static string QuoteIdentifier(string? name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Doubles single quotes for use inside a quoted literal, for example O'Hara becomes
        /// O''Hara. The result has no surrounding quotes, and null gives an empty string.
        /// </summary>
        private static string SqlLiteral(string? value)
        {
            return (value ?? "").Replace("'", "''");
        }

        private void handleMultiRow(List<Control> multiRowControls, List<Control>? oldMultiRowControls, string tableName, DashboardAppDataEntities db, DbContextTransaction trans, Func<Control, List<Control>> getList
            , bool hiddenDatasource = false,
            CreateTableContext context = null,
            LogManager.RouteInfo routeInfo = null)
        {

            // Child tables whose control is gone, matched by name ignoring case, are dropped
            // together with their base datasource and that datasource's relations.
            List<Control> deleteControls = (oldMultiRowControls != null ? oldMultiRowControls.Where(m => !multiRowControls.Any(o => o.name.Equals(m.name, StringComparison.InvariantCultureIgnoreCase))).ToList() : null);
            if (deleteControls != null)
            {

                deleteControls.ForEach(d =>
                {
                    var newTableName = tableName + "-" + d.name;

                    // OBJECT_ID takes the quoted name as a string literal, so it is bracket-quoted
                    // and then escaped. The table is dropped only if it exists as a user table.
                    db.Database.ExecuteSqlCommand(
                        $@"IF OBJECT_ID('{SqlLiteral(QuoteIdentifier(newTableName))}', 'U') IS NOT NULL DROP TABLE {QuoteIdentifier(newTableName)};"
                    );

                    deleteDatasourceAndRelationBaseonTablename(newTableName, db);
                });
            }
            foreach (var newItem in multiRowControls)
            {
                // The old item is matched by exact name; when none is found, the recursive call
                // creates the child table from scratch.
                Control oldItem = (oldMultiRowControls != null ? oldMultiRowControls.FirstOrDefault(m => m.name.Equals(newItem.name)) : null);
                // Each child table gets tableName + "-" + control name, a tableName + "-FK" column
                // and a datasource named form name + " - " + control label.
                createTableBaseOnControls(getList(newItem), getList(oldItem), tableName + "-" + newItem.name, db, trans, form.Name + " - " + newItem.label, tableName + "-FK", hiddenDatasource, context, routeInfo);
            }
        }

        /// <summary>
        /// Removes the first datasource with this table name and every relation where it is on
        /// either side. The changes are committed by the caller's next SaveChanges.
        /// </summary>
        public static void deleteDatasourceAndRelationBaseonTablename(string tableName, DashboardAppDataEntities db)
        {
            var datasource = db.tbl_DataSources.FirstOrDefault(r => r.TableName.Equals(tableName));
            if (datasource != null)
            {
                db.tbl_DataSources.Remove(datasource);
                var relations = db.tbl_DatasourceInterRelation.Where(r => r.LeftDatasourceId == datasource.Id || r.RightDatasourceId == datasource.Id).ToList();
                db.tbl_DatasourceInterRelation.RemoveRange(relations);
            }
        }

        /// <summary>
        /// Builds CREATE TABLE in the configured schema. The columns are an _id identity primary
        /// key named pk_ + table, then one bigint counter per type-26 control, then every control
        /// that has a SQL type, then the optional FK int. The counters are inserted at index 0
        /// before _id, so they end up right after _id.
        /// </summary>
        private static string GetScript(List<Control> controls, string tableName, string? foreiKey = null)
        {
            var columns = controls.Where(c => Model.MapTypeToSql(c) != null).Select(c => GetCreateTableColumn(c.name, c)).ToList();
            controls.Where(m => m.type == 26).ToList().ForEach(m =>
            {
                columns.Insert(0, QuoteIdentifier(m.numbering.getCounterFieldName(m)) + " bigint");
            });
            columns.Insert(0, "_id int not null identity(1,1) constraint " + QuoteIdentifier("pk_" + tableName) + " primary key");
            if (foreiKey != null)
            {
                columns.Add(QuoteIdentifier(foreiKey) + " int");
            }

            return string.Format("CREATE TABLE [" + BLL.Process.DataSource.Helper.schema + "].{0} ({1})", (object)QuoteIdentifier(tableName), string.Join(", ", columns));
        }

        private static string GetCreateTableColumn(string name, Control c)
        {
            // The column is named by columnName and always allows nulls.
            return string.Format("{0} {1} null", (object)QuoteIdentifier(c.columnName), Model.MapTypeToSql(c));
        }

        internal static bool ExistValue(Control col, string tableName, string idColumnName)
        {
            return ExistValue(new List<Control> { col }, tableName, idColumnName);
        }
        internal static bool ExistValue(List<Control> cols, string tableName, string idColumnName)
        {
            if (cols == null || cols.Count == 0) return false;
            var db = new DashboardAppDataEntities();

            SqlConnection con = new SqlConnection(db.Database.Connection.ConnectionString);
            con.Open();
            var rowId = cols.FirstOrDefault(m => m.rowId > 0)?.rowId;
            SqlCommand command = new SqlCommand(
                string.Format("select {0} from {2} where {1} {3}",
                    string.Join(", ", cols.Select((c, i) => QuoteIdentifier(c.columnName))),
                    string.Join(" and ", cols.Select((c, i) => string.Format("{0} = @p{1}", QuoteIdentifier(c.columnName), i))),
                    QuoteIdentifier(tableName),
                    rowId > 0 ? " and " + idColumnName + " != " + rowId : ""
                    )
                , con);
            for (int i = 0; i < cols.Count; i++)
            {
                command.Parameters.AddWithValue("@p" + i, (object)cols[i].getValue() ?? DBNull.Value);
            }
            SqlDataReader reader = command.ExecuteReader();
            bool result = reader.Read();
            reader.Close();
            con.Close();
            return result;
        }
        /// <summary>
        /// Writes the datasource record for a form table. Its schema DataTable holds a leading _id
        /// row and one row per control that has a SQL type, leaving out type 13, and type 12 for
        /// model type 0. The model type is 1 when context.createDax is true, otherwise 0.
        /// SystemType is 1 for the root table, 2 for a child and 3 when hidden.
        /// </summary>
        public static long CreateDatasourceFromForm(DashboardAppDataEntities db, List<Control> controls, string tableName, string datasourceName, bool isRoot = true
            , bool hiddenDatasource = false, int userId = 0, string uniquId = null, CreateTableContext context = null, LogManager.RouteInfo routeInfo = null)
        {
            int model = context?.createDax == true ? 1 : 0;
            List<Control> dataSourceControls = controls.Where(m => Model.MapTypeToSql(m) != null && m.type != 13 && (m.type != 12 || model == 1)).ToList();
            var table = new DataTable("SchemaTable");
            table.Columns.Add("ColumnName", typeof(string));
            table.Columns.Add("DataTypeName", typeof(string));
            table.Columns.Add("NumericPrecision", typeof(string));
            table.Columns.Add("NumericScale", typeof(string));
            table.Columns.Add("IsIdentity", typeof(string));
            table.Columns.Add("AllowDBNull", typeof(string));
            table.Columns.Add("ColumnSize", typeof(string));
            table.Columns.Add("Caption", typeof(string));

            var x = table.NewRow();
            x["ColumnName"] = "_id";
            x["DataTypeName"] = "int";
            x["NumericPrecision"] = "255";
            x["NumericScale"] = "255";
            x["ColumnSize"] = "4000";
            x["IsIdentity"] = "false";
            x["AllowDBNull"] = "true";
            x["Caption"] = "_شناسه";

            table.Rows.Add(x);

            foreach (Control control in dataSourceControls)
            {
                var row = table.NewRow();
                row["ColumnName"] = control.columnName;
                row["DataTypeName"] = Model.MapTypeToSqlTypeName(control, true);
                row["NumericPrecision"] = "255";
                row["NumericScale"] = "255";
                row["ColumnSize"] = "4000";
                row["IsIdentity"] = "false";
                row["AllowDBNull"] = "true";
                row["Caption"] = control.label;
                table.Rows.Add(row);
            }
            tbl_DataSources ds;
            if (string.IsNullOrEmpty(uniquId))
                ds = db.tbl_DataSources.FirstOrDefault(m => m.TableName.Equals(tableName) && m.ModelType == model);
            else
                ds = db.tbl_DataSources.FirstOrDefault(m => m.UniqueId.Equals(uniquId) && m.ModelType == model);
            if (ds == null)
            {
                ds = new tbl_DataSources();
                db.tbl_DataSources.Add(ds);
            }
            else
            {
                // ختما فیلد های سفارشی فرم اصلی را قبل از آپدیت و ماپ دوباره انتخاب باید کرد
                // و پس از آن فیلد ها را از فرم اصلی به جدول فرم ساخت جدید دوباره ماپ باید کرد
                // هدف این است که روابط و وابستگی ها حفظ شوند
                var si = Process.SchemaExtraModel.Get(ds.SchemaExtra);
                // Only system columns (systemType 1) that already have a date-time datasource get
                // their relation re-created.
                if (si.columns != null)
                    si.columns.Where(m => m.systemType == 1).ToList().ForEach(item =>
                    {
                        var existed = Process.DateTimeDatasourceHelper.GetExistedDatasource(db, (int)ds.Id, item.columnName);
                        if (existed != null)
                        {
                            var dtCol = Newtonsoft.Json.JsonConvert.DeserializeObject<DateTimeColumn>(existed.FormDetail);
                            Process.DateTimeDatasourceHelper.createRelation(db, (int)ds.Id, dtCol, existed, ds, dtCol.timeColumn);
                        }
                    });
            }

            // The DAX copy keeps the same name with -DAX appended.
            ds.Name = datasourceName + (context?.createDax == true ? "-DAX" : "");
            ds.AutoReresh = 0;
            ds.Owner = userId;
            ds.TableName = tableName;
            ds.UniqueId = uniquId;


            var textWriter = new StringWriter();
            table.WriteXml(textWriter);

            // The schema is stored as the DataTable's XML.
            ds.Schema = textWriter.GetStringBuilder().ToString();

            ds.Type = Process.DataSources.Types.MSSQL;
            ds.LastRefresh = DateTime.Now;
            ds.ModelType = model;
            ds.SystemType = isRoot ? 1 : 2;
            if (hiddenDatasource)
                ds.SystemType = 3;

            // The first save gives a new record its Id before the sign is computed; the second
            // save stores the sign.
            db.SaveChanges();
            ds.Sign = Integrity.Instance.CalcSign(ds);
            db.SaveChanges();



            return ds.Id;
        }

        public static long CreateDatasourceFrom_tbl_Files(DashboardAppDataEntities db, string datasourceName, string comment = "")
        {
            var controls = new List<Control>
            {
                new Control { columnName = "Id", type=2 , label = "شناسه" },
                new Control { columnName = "Username", type=0, label = "نام کاربری" },
                new Control { columnName = "FileName", type=0, label = "نام" },
                new Control { columnName = "DateTime", type=14, label = "زمان" },
            };


            var table = Workflow.WorkflowHelper.getSchema(controls);
            // Candidates over tbl_files are loaded and then filtered in memory by deserializing
            // Detail. A null Detail reads as {}, so its comment is null.
            var ds = db.tbl_DataSources.Where(m => m.TableName=="tbl_files").ToList().Select(m=>new { m, o=JsonConvert.DeserializeAnonymousType(m.Detail??"{}", new { formAttachmentControlRelation = ""})}).Where(m=> m.o.formAttachmentControlRelation == comment).Select(m=>m.m).FirstOrDefault();;

            if (ds == null)
            {
                ds = new tbl_DataSources();
                db.tbl_DataSources.Add(ds);
            }

            ds.Name = datasourceName;
            ds.AutoReresh = 0;
            ds.Owner = null;
            ds.TableName = "tbl_files";
            ds.Detail = new  BLL.Process.DataSource.DataSourceDetailNew() { formAttachmentControlRelation = comment }.Encode();


            var textWriter = new StringWriter();
            table.WriteXml(textWriter);

            ds.Schema = textWriter.GetStringBuilder().ToString();
            ds.Type = Process.DataSources.Types.MSSQL;
            ds.LastRefresh = DateTime.Now;
            ds.SystemType = 2;

            // Here the sign is computed before the single save.
            ds.Sign = Integrity.Instance.CalcSign(ds);
            db.SaveChanges();

            // Adds two calculated SQL columns that build markup from this datasource's [idN].[Id],
            // with N known after the save above. A column that already exists with the same name
            // is left untouched.
            new[]
            {
                    new {name = "تگ تصویر", formula = $@"'<img  width=""70"" src=""/api/upload/get/' + cast([id{ds.Id}].[Id] as nvarchar(10))+'"" target=""_blank"" />'" },
                    new {name = "تگ پیوست", formula = $@"'<a href=""/api/upload/get/'+cast([id{ds.Id}].[Id] as nvarchar(10))+'"" target=""_blank"">' + [id{ds.Id}].[FileName‎] + '</a>'" },
            }.ToList().ForEach(item =>
            {
                var existed = db.tbl_OlapCalculatedColumn.FirstOrDefault(m => m.DatasourceId == ds.Id && m.Name == item.name);
                if (existed == null)
                {
                    existed = new tbl_OlapCalculatedColumn();
                    db.tbl_OlapCalculatedColumn.Add(existed);
                    existed.Formula = item.formula;
                    existed.Name = item.name;
                    existed.DatasourceId = ds.Id;
                    existed.ColumnType = 0; // MSSQL
                    // The data type comes from the Analysis Services tabular library's DataType
                    // enumeration.
                    existed.DataType = (int)Microsoft.AnalysisServices.Tabular.DataType.String;
                    existed.FormulaType = 1; /* SQLSERVER  */

                    db.SaveChanges();
                }
            });
            return  ds.Id;
        }
        /// <summary>
        /// Same pattern as the tbl_files method, over security_Users, or over security_Roles when
        /// isUser is false, with an Id column and name columns. It computes no calculated columns
        /// and sets AutoReresh to int.MaxValue.
        /// </summary>
        public static long CreateDatasourceFrom_tbl_users(DashboardAppDataEntities db, string datasourceName, string comment = "", bool isUser = true)
        {
            var controls = new List<Control>
                {
                    new Control { columnName = "Id", type=2 , label = "شناسه" },
                    new Control { columnName = "username", type=0, label = "نام کاربری" },
                    new Control { columnName = "FirstName", type=0, label = "نام" },
                    new Control { columnName = "LastName", type=0, label = "نام خانوادگی" },
                    new Control { columnName = "Mobile", type=0, label = "تلفن" },
                    new Control { columnName = "Email", type=0, label = "پست الکترونیک" },
                };
            if (!isUser)
            {
                controls = new List<Control>
                {
                    new Control { columnName = "Id", type=2 , label = "شناسه" },
                    new Control { columnName = "RoleName", type=0, label = "نام" },
                };
            }
            var table = Workflow.WorkflowHelper.getSchema(controls);
            string xTableName = "security_Users";
            if (!isUser)
                xTableName = "security_Roles";
            var ds = db.tbl_DataSources.Where(m => m.TableName == xTableName).ToList().Select(m => new { m, o = JsonConvert.DeserializeAnonymousType(m.Detail ?? "{}", new { formAttachmentControlRelation = "" }) }).Where(m => m.o.formAttachmentControlRelation == comment).Select(m => m.m).FirstOrDefault(); ;

            if (ds == null)
            {
                ds = new tbl_DataSources();
                db.tbl_DataSources.Add(ds);
            }

            ds.Name = datasourceName;
            ds.AutoReresh = int.MaxValue;
            ds.Owner = null;
            ds.TableName = xTableName;
            ds.Detail = new BLL.Process.DataSource.DataSourceDetailNew() { formAttachmentControlRelation = comment }.Encode();


            var textWriter = new StringWriter();
            table.WriteXml(textWriter);

            ds.Schema = textWriter.GetStringBuilder().ToString();
            ds.Type = Process.DataSources.Types.MSSQL;
            ds.LastRefresh = DateTime.Now;
            ds.SystemType = 2;

            ds.Sign = Integrity.Instance.CalcSign(ds);

            db.SaveChanges();

            return ds.Id;
        }

        public static List<tbl_DataSources> getAllDatasourceBaseOnTableName(DashboardAppDataEntities db, string tablename)
        {
            // Lists the existing tables whose names start with tablename through a parameterized
            // LIKE and returns the first datasource for each, skipping tables with none. A null
            // tablename searches with an empty prefix, which matches every table.
            return db.Database.SqlQuery<String>("select TABLE_NAME from INFORMATION_SCHEMA.TABLES where TABLE_NAME like @p0 + '%'", tablename ?? "")
                .ToList().Select(t => db.tbl_DataSources.FirstOrDefault(m => m.TableName.Equals(t)))
                .Where(m => m != null)
                .ToList();
        }

        /// <summary>
        /// Runs a non-query either on the mapped table's own connection, when model.mapTable is
        /// enabled, or through the context. Errors are logged with the SQL text and rethrown.
        /// </summary>
        public static void ExecSqlCommand(string? sql, List<System.Data.SqlClient.SqlParameter>? param, DashboardAppDataEntities db, Model? model, LogManager.RouteInfo routeInfo)
        {
            try
            {
                if (model?.mapTable?.enable == true)
                {
                    using (var dbClient = new System.Data.SqlClient.SqlConnection(model.mapTable.getConnectionString()))
                    {
                        dbClient.Open();

                        var command = new System.Data.SqlClient.SqlCommand(sql, dbClient);
                        command.Parameters.AddRange(param.ToArray());
                        command.ExecuteNonQuery();
                    }
                }
                else
                    db.Database.ExecuteSqlCommand(sql, param.ToArray());
            }
            catch (Exception e)
            {
                Process.Debugger.LogString("### [Tables] ExecSqlCommand ", e.Message, sql);
                throw e;
            }
        }


        public static string ExecScalar(string? sql, List<System.Data.SqlClient.SqlParameter>? param, DashboardAppDataEntities db, Model? model, LogManager.RouteInfo routeInfo)
        {
            // With a mapped model, it returns the first column of the first row as text, or null
            // when there are no rows.
            if (model?.mapTable?.enable == true)
            {
                using (var dbClient = new System.Data.SqlClient.SqlConnection(model.mapTable.getConnectionString()))
                {
                    dbClient.Open();

                    var command = new System.Data.SqlClient.SqlCommand(sql, dbClient);
                    if (param != null) command.Parameters.AddRange(param.ToArray());
                    return command.ExecuteScalar()?.ToString();
                }
            }
            else
                return db.Database.SqlQuery<int>(sql, param?.ToArray() ?? new SqlParameter[0]).FirstOrDefault().ToString();
        }

        /// <summary>
        /// With a mapped model, it returns the first column of every row as text. Without mapping,
        /// the values are read as ints, so that path suits only queries that return one int column.
        /// </summary>
        public static List<string> ExecList(string? sql, List<System.Data.SqlClient.SqlParameter>? param, DashboardAppDataEntities db, Model? model, LogManager.RouteInfo routeInfo)
        {
            if (model?.mapTable?.enable == true)
            {
                using (var dbClient = new System.Data.SqlClient.SqlConnection(model.mapTable.getConnectionString()))
                {
                    dbClient.Open();

                    var command = new System.Data.SqlClient.SqlCommand(sql, dbClient);
                    command.Parameters.AddRange(param.ToArray());
                    var reader = command.ExecuteReader();
                    var list = new List<string>();
                    while (reader.Read())
                    {
                        list.Add(reader[0].ToString());
                    }

                    return list;
                }
            }
            else
                return db.Database.SqlQuery<int>(sql, param?.ToArray() ?? new SqlParameter[0]).ToList().Select(m => m.ToString() ?? "").ToList();
        }
    }
}
