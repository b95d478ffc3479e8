/*
 * Creates or updates a time datasource over the shared dsc_Time_Datasource table of calendar
 * columns and links it to a column of another datasource. createDatetimeDatasource ensures the
 * table exists, then either updates a time datasource found by id or by GetExistedDatasource, or
 * creates one with a fixed schema. Each path signs the record, registers it in OLAP and resets its
 * column metadata. createRelation replaces the relation between a column and the time datasource;
 * deleteRelatedDatasource deletes the converted time datasources bound to a column. DateTimeColumn
 * is the detail stored as JSON in FormDetail, with type set to DetailType so the SQL lookups can
 * match it.
 */
using EDMs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using BLL.Security;
using BLL.Workflow;

using Newtonsoft.Json;
using System.IO;
using BLL.Forms;
using BLL.Process.DataSource;
using BLL.Log;
using BLL.Process.OLAP;
using BLL.Process.DataProvider.TableForm;

namespace BLL.Process
{
    public class DateTimeDatasourceHelper
    {
        /// <summary>
        /// Table behind every time datasource made here, and the default Name when none is given.
        /// </summary>
        public const string TimeDatasourceTableName = "dsc_Time_Datasource";

        /// <summary>
        /// Marker written into the type field of FormDetail by GetDetailString and matched by the
        /// SQL lookups below.
        /// </summary>
        public const string DetailType = "time-datasource-auto";

        /// <summary>
        /// SystemType becomes 8 when isConvertColumn is set and 6 otherwise, and only datasources
        /// of those two types may be updated.
        /// </summary>
        public static tbl_DataSources createDatetimeDatasource (
            DashboardAppDataEntities db,
            string name ,
            int package ,
            int modelType ,
            int id,
            bool isConvertColumn,
            LogManager.RouteInfo routeInfo ,
            string username ,
            DateTimeColumn detail = null)
        {
            // The table check runs on its own connection built from a fresh context's connection
            // string and closed right after.
            using (var conn = new SqlConnection(new DashboardAppDataEntities().Database.Connection.ConnectionString))
            {
                DataSources.createTimeTableIfNeed(conn);
            }

            tbl_DataSources ds = null;
            if (detail != null)
            {
                // This lookup only finds SystemType 8 datasources whose detail names the same
                // source datasource and column.
                ds = GetExistedDatasource(db , detail.datasource , detail.column);
            }

            if (id > 0 || ds != null)
            {
                // An explicit id takes precedence over the match found through detail.
                if (id > 0)
                {
                    ds = db.tbl_DataSources.Find((long)id);
                }
                // Throws when the target is not a time datasource of type 6 or 8.
                if (ds.SystemType != 6 && ds.SystemType != 8)
                {
                    throw new Exception("Wrong id");
                }
                ds.Name = name;
                ds.ModelType = modelType;
                ds.FormDetail = detail?.serilize();
                ds.SystemType = isConvertColumn
                    ? 8
                    : 6;
                // The sign is taken after SystemType changes, so it is computed on the new type.
                ds.Sign = BLL.Security.Integrity.Instance.CalcSign(ds);
                db.SaveChanges();

                // add and process column and table
                OlapHelper.AddTableWithProcess(db , ds , routeInfo);
                // create metadataColumns
                DatasourceColumns.GetInstance(db).Reset(db , ds.Id);

                return ds;
            }

            // Schema built from 14 controls; each columnName is a column of dsc_Time_Datasource
            // and type sets its data type.
            var dt = WorkflowHelper.getSchema(new List<Control>
            {
                new Control{columnName = "Miladi",type = Model.CONTROL_TYPE_DATE ,label = "میلادی"},
                new Control{columnName = "MiladiString",type = Model.CONTROL_TYPE_TEXT_SINGLE_LINE ,label = "میلادی - رشته‌ای"},
                new Control{columnName = "Shamsi-yyyy",type = Model.CONTROL_TYPE_TEXT_SINGLE_LINE ,label = "تاریخ"},
                new Control{columnName = "Shamsi-yy",type = Model.CONTROL_TYPE_TEXT_SINGLE_LINE ,label = "تاریخ - سال دو رقمی"},
                new Control{columnName = "ShamsiYear",type = Model.CONTROL_TYPE_TEXT_SINGLE_LINE ,label = "سال"},
                new Control{columnName = "ShamsiMonth",type = Model.CONTROL_TYPE_NUMBER ,label = "ماه"},
                new Control{columnName = "ShamsiMonthName",type = Model.CONTROL_TYPE_TEXT_SINGLE_LINE ,label = "نام ماه"},
                new Control{columnName = "ShamsiDayOfMonth",type = Model.CONTROL_TYPE_NUMBER ,label = "روز ماه"},
                new Control{columnName = "ShamsiDayOfWeek",type = Model.CONTROL_TYPE_NUMBER ,label = "روز هفته"},
                new Control{columnName = "ShamsiDayOfYear",type = Model.CONTROL_TYPE_NUMBER ,label = "روز سال"},
                new Control{columnName = "ShamsiWeekOfYear",type = Model.CONTROL_TYPE_NUMBER ,label = "هفته سال"},
                new Control{columnName = "ShamsiSeason",type = Model.CONTROL_TYPE_NUMBER ,label = "فصل"},
                new Control{columnName = "ShamsiSeasonName",type = Model.CONTROL_TYPE_TEXT_SINGLE_LINE ,label = "نام فصل"},
                new Control{columnName = "ShamsiDayName",type = Model.CONTROL_TYPE_TEXT_SINGLE_LINE ,label = "نام روز"}
            });

            ds = new tbl_DataSources();
            ds.Name = name ?? TimeDatasourceTableName;
            ds.AutoReresh = int.MaxValue;
            ds.Owner = BLL.Security.Users.getUserByUsername(username).Id;
            ds.TableName = TimeDatasourceTableName;

            // The schema is stored as the DataTable's XML text.
            var sw = new StringWriter();
            dt.WriteXml(sw);

            ds.Schema = sw.GetStringBuilder().ToString();
            ds.Type = 2;
            ds.SystemType = isConvertColumn ? 8 : 6;
            ds.ModelType = modelType;

            db.tbl_DataSources.Add(ds);

            ds.LastRefresh = DateTime.Now;
            ds.PackageId = package;
            ds.CreateDate = DateTime.Now;
            ds.FormDetail = detail?.serilize();

            // Saving first gives ds its database Id, so the sign is computed on the stored record
            // and written by a second save.
            db.SaveChanges();

            ds.Sign = BLL.Security.Integrity.Instance.CalcSign(ds);
            db.SaveChanges();

            // add and process column and table
            OlapHelper.AddTableWithProcess(db , ds , routeInfo);
            // create metadataColumns
            DatasourceColumns.GetInstance(db).Reset(db , ds.Id);

            return ds;
        }

        /// <summary>
        /// Raw SQL with SQL Server json_value on FormDetail finds a SystemType 8 datasource whose
        /// detail holds this datasource, this column and DetailType; a null column is sent as an
        /// empty string. With no match, FirstOrDefault yields 0, and that 0 is then looked up as an
        /// Id.
        /// </summary>
        public static tbl_DataSources GetExistedDatasource (DashboardAppDataEntities db , int datasource , string column)
        {
            var q = $@"
                           select id from dbo.tbl_DataSources 
                           where SystemType = 8 and
                                 json_value(formDetail,'$.datasource') = {datasource} and
                                 json_value(formDetail,'$.column') = @column and
                                 json_value(formDetail, '$.type') = '{DetailType}'";
            // The query text is written to the debug log.
            Debugger.LogString("[GetExistedDatasource] sql=" + q);
            long existId = db.Database.SqlQuery<long>(q , new SqlParameter("@column" , column ?? "")).FirstOrDefault();
            return db.tbl_DataSources.FirstOrDefault(m => m.Id == existId);
        }

        /// <summary>
        /// Join type from the flags: both give FULL JOIN, left only LEFT JOIN, right only RIGHT
        /// JOIN, neither INNER JOIN. Matching relations are removed before one is created, so
        /// repeated calls do not pile up. The OLAP relation is added only when both datasources
        /// have ModelType 1, and column rules are recalculated afterwards.
        /// </summary>
        public static void createRelation (DashboardAppDataEntities db , int id , DateTimeColumn model , tbl_DataSources timeDs , tbl_DataSources ds , string timeColumn_)
        {
            string joinType = "INNER JOIN";
            if (model.showAllLeft && model.showAllRight)
            {
                joinType = "FULL JOIN";
            }
            else if (model.showAllLeft)
            {
                joinType = "LEFT JOIN";
            }
            else if (model.showAllRight)
            {
                joinType = "RIGHT JOIN";
            }

            // Right column in bracketed alias form, e.g. timeDs.Id 12 and "Miladi" give
            // [id12].[Miladi]; the lookup below compares against this same form.
            var timeColumn = string.Format("[id{0}].[{1}]" , timeDs.Id , timeColumn_);

            var existingRelations = db.tbl_DatasourceInterRelation.Where(m => m.LeftDatasourceId == id
                                                                        && m.RightDatasourceId == timeDs.Id
                                                                        && m.LeftColumnName == model.column
                                                                        && m.RightColumnName == timeColumn).ToList();

            if (existingRelations != null)
            {
                db.tbl_DatasourceInterRelation.RemoveRange(existingRelations);
                db.SaveChanges();
            }
            var relation = BLL.Forms.Tables.createRelation(db ,
                                                (long)id ,
                                                model.column ,
                                                timeDs.Id ,
                                                timeColumn ,
                                                joinType ,
                                                null,false);

            // create relation in olap if need
            if (ds.ModelType == 1 &&
               timeDs.ModelType == 1)
            {
                OlapHelper.AddRelationWithProcess(relation);
            }
            // calculate datasourceColumnRule
            DatasourceColumnsInterRelation.GetInstance(db).CalculateRules(db);
        }

        /// <summary>
        /// Sets type on the caller's model before serializing, so the object itself carries
        /// DetailType afterwards.
        /// </summary>
        public static string GetDetailString (DateTimeColumn model)
        {
            model.type = DetailType;

            return JsonConvert.SerializeObject(model);
        }

        /// <summary>
        /// Deletes every SystemType 8 datasource whose detail names this datasource and column, not
        /// just the first; routeInfo must not be null because its username is read.
        /// </summary>
        public static void deleteRelatedDatasource (DashboardAppDataEntities db , string columnName , long datasourceId , LogManager.RouteInfo routeInfo)
        {
            var q = $@"  select id from dbo.tbl_DataSources 
                           where SystemType = 8 and
                                 json_value(formDetail,'$.datasource') = {datasourceId} and
                                 json_value(formDetail,'$.column') = @column and
                                 json_value(formDetail, '$.type') = '{DetailType}'";

            db.Database.SqlQuery<long>(q , new SqlParameter("@column" , columnName ?? "")).ToList().ForEach(id =>
            {
                DataSources.DeleteDataSource(db, (int)id, routeInfo.username, false, routeInfo);
            });
        }
    }

    /// <summary>
    /// Detail of a time datasource: datasource and column name the source column, and showAllLeft
    /// and showAllRight choose the join type in createRelation.
    /// </summary>
    public class DateTimeColumn
    {
        public int datasource { get; set; }
        public string column { get; set; }
        public string timeColumn { get; set; }
        public string name { get; set; }
        public bool force { get; set; }
        public bool showAllLeft { get; set; }
        public bool showAllRight { get; set; }
        public string type { get; set; }

        /// <summary>
        /// Goes through GetDetailString, which also sets type to DetailType.
        /// </summary>
        internal string serilize ()
        {
            return DateTimeDatasourceHelper.GetDetailString(this);
        }
    }
}
