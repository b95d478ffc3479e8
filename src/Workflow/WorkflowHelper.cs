/*
 * Static helpers behind a BPMN-based workflow engine. getModelElements parses BPMN XML into a
 * ModelElements graph. getNextState, getStartByUserRoles and getAccess then read that graph
 * together with the per-element JSON in ProcessModel.settings to choose the next state and work
 * out what a user may do there. Other helpers maintain the workflow's database rows: state names,
 * initiator roles, the assignees of each instance and the history of its transitions. They also
 * build the reporting datasources over workflow instances and assignees. Most of the row-editing
 * helpers only stage changes on the passed context, so the caller must call SaveChanges; the
 * datasource builders save on their own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using BLL.Forms;
using EDMs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using dn = EDMs.security_Users;
using System.IO;
using System.Data.SqlClient;
using BLL.Process;
using Jint;
using System.Text.RegularExpressions;
using BLL.Security;

namespace BLL.Workflow
{
    public class WorkflowHelper
    {
        /// <summary>
        /// Result of getAccess: per-control permissions plus the button flags read from the state's
        /// settings, and whether the user is among the instance's assignees.
        /// </summary>
        public class WorkflowAccessModelInfo
        {
            public List<WorkflowAccessInfo> accesses { get; set; }
            public bool showReject { get; set; }
            public bool showWithdraw { get; set; }
            public bool showBack { get; set; }
            public bool showReasign { get; set; }
            public bool showReset { get; set; }
            public bool showNext { get; set; }
            public bool assigned { get; set; }
        }

        /// <summary>
        /// A single control permission: the control name and a numeric action taken from the
        /// state's rules (or "_force" with 1 or 2 when no per-control rules apply).
        /// </summary>
        public class WorkflowAccessInfo
        {
            public string name { get; set; }
            public int action { get; set; }
        }

        /// <summary>
        /// Graph parsed from BPMN. tasks holds plain tasks, exclusive gateways, the start events
        /// and the single end event, all looked up by id; flows are the edges between those ids.
        /// </summary>
        public class ModelElements
        {
            public List<TaskElement> startEvent { get; set; }
            public string endEvent { get; set; }
            public List<TaskElement> tasks { get; set; }
            public List<FlowElement> flows { get; set; }
        }

        /// <summary>
        /// A node of the workflow graph, also used to describe an instance's current or previous
        /// state.
        /// </summary>
        public class TaskElement
        {
            /// <summary>
            /// The numeric values are persisted: instances store them in StateType, and history
            /// stores them as (int)prev.type. Renumbering would misread existing rows.
            /// </summary>
            public enum TaskType { Start = 1, Task = 2, End = 3, ExclusiveGateway = 4, Reject = 5, Withdraw = 6, Draft = 7 }

            /// <summary>
            /// Returns the fixed Persian display label for each declared type. Any other value,
            /// such as an out-of-range number cast to TaskType, falls back to its numeric or
            /// enum-name string.
            /// </summary>
            public static string getTypeName(TaskType t)
            {
                switch (t)
                {
                    case TaskType.Start: return "شروع";
                    case TaskType.Task: return "فعالیت";
                    case TaskType.End: return "پایان";
                    case TaskType.ExclusiveGateway: return "شرط";
                    case TaskType.Reject: return "مردود";
                    case TaskType.Withdraw: return "انصراف";
                    case TaskType.Draft: return "چک نویس";
                }
                return t.ToString();
            }


            public TaskElement()
            {

            }
            /// <summary>
            /// Builds the element describing an instance's current state. A null instance or a null
            /// StateType gives type 1 (Start). When StateName is null the type label is used, e.g.
            /// StateType 3 with no name gives the End label.
            /// </summary>
            public TaskElement(wrk_WorkflowInstances processInstance)
            {
                name = processInstance?.StateName;
                id = processInstance?.State;

                type = (TaskType)(processInstance?.StateType ?? 1);

                if (name == null)
                    name = getTypeName(type);
            }
            public string id { get; set; }
            public string name { get; set; }
            public TaskType type { get; set; }
        }

        /// <summary>
        /// A BPMN sequence flow: a directed edge from sourceRef to targetRef. Gateway conditions
        /// are keyed by its id in ProcessModel.settings.
        /// </summary>
        public class FlowElement
        {
            public string id { get; set; }
            public string sourceRef { get; set; }
            public string targetRef { get; set; }
        }

        /// <summary>
        /// Creates or updates the instance-level datasource over workflow_instances_vw and returns
        /// its id. It first builds the assignees datasource, then links the two. Universal mode
        /// keeps one shared datasource found by its FormDetail key; otherwise the datasource is the
        /// one stored in wk.Datasource. wk is read for its Form even in universal mode, so it must
        /// not be null.
        /// </summary>
        public static long CreateDatasourceFromForm(EDMs.DashboardAppDataEntities db, string name, int userId = 0, string uniquId = null, wrk_Workflows wk = null, bool isUniversal = false)
        {
            long newDsid = CreateAssigneesDatasource(db, name + " - ارجاعات", userId, uniquId, wk, isUniversal);

            // The connection is built from a new context's connection string rather than from db,
            // and the using block disposes it once createTimeTableIfNeed returns.
            using (SqlConnection cn = new SqlConnection(new EDMs.DashboardAppDataEntities().Database.Connection.ConnectionString))
            {
                DataSources.createTimeTableIfNeed(cn);
            }
            // Column descriptions for the view; getSchema turns them into rows that are stored as
            // XML in ds.Schema.
            DataTable dt = getSchema(new List<Forms.Control> {
                new Forms.Control(){columnName="CreateDate",type=Forms.Model.CONTROL_TYPE_DATE,label="تاریخ ایجاد"},
                new Forms.Control(){columnName="EditDate",type=Forms.Model.CONTROL_TYPE_DATE,label="تاریخ ویرایش"},
                new Forms.Control(){columnName="CreateDateTime",type=Forms.Model.CONTROL_TYPE_DATE,label="ساعت ایجاد"},
                new Forms.Control(){columnName="EditDateTime",type=Forms.Model.CONTROL_TYPE_DATE,label="ساعت ویرایش"},

                new Forms.Control(){columnName="Owner",type=Forms.Model.CONTROL_TYPE_TEXT_SINGLE_LINE,label="ایجاد کننده"},
                new Forms.Control(){columnName="EditUser",type=Forms.Model.CONTROL_TYPE_TEXT_SINGLE_LINE,label="آخرین ویرایش کننده"},
                    
                new Forms.Control(){columnName="ProcessId",type=Forms.Model.CONTROL_TYPE_NUMBER,label="شناسه گردش کار"},
                new Forms.Control(){columnName="StateName",type=Forms.Model.CONTROL_TYPE_TEXT_SINGLE_LINE,label="وضعیت"},
                new Forms.Control(){columnName="StateType",type=Forms.Model.CONTROL_TYPE_TEXT_SINGLE_LINE,label="نوع"},
                new Forms.Control(){columnName="PrevStateName",type=Forms.Model.CONTROL_TYPE_TEXT_SINGLE_LINE,label="وضعیت قبلی"},
                new Forms.Control(){columnName="PrevStateType",type=Forms.Model.CONTROL_TYPE_TEXT_SINGLE_LINE,label="نوع قبلی"},
                new Forms.Control(){columnName="FormId",type=Forms.Model.CONTROL_TYPE_NUMBER,label="شناسه فرم"},
                new Forms.Control(){columnName="FormRowId",type=Forms.Model.CONTROL_TYPE_NUMBER,label="شناسه رکورد داده"},
                new Forms.Control(){columnName="ProcessName",type=Forms.Model.CONTROL_TYPE_TEXT_SINGLE_LINE,label="گردش کار"},
                new Forms.Control(){columnName="formName",type=Forms.Model.CONTROL_TYPE_TEXT_SINGLE_LINE,label="فرم"},
                new Forms.Control(){columnName="UserOwner",type=Forms.Model.CONTROL_TYPE_TEXT_SINGLE_LINE,label="شناسه کاربر ایجاد کننده"},
                new Forms.Control(){columnName="UserOwnerName",type=Forms.Model.CONTROL_TYPE_TEXT_SINGLE_LINE,label="نام کاربر ایجاد کننده"},
                new Forms.Control(){columnName="UserEdit",type=Forms.Model.CONTROL_TYPE_TEXT_SINGLE_LINE,label="شناسه کاربر ویرایش کننده"},
                new Forms.Control(){columnName="UserEditName",type=Forms.Model.CONTROL_TYPE_TEXT_SINGLE_LINE,label="نام کاربر ویرایش کننده"},
                new Forms.Control(){columnName="KeyValue",type=Forms.Model.CONTROL_TYPE_TEXT_SINGLE_LINE,label="اطلاعات اضافه"},
            });


            string tableName = "workflow_instances_vw";

            tbl_DataSources ds;

            // Compared as exact JSON text against FormDetail, so the anonymous object must
            // serialize to the same string every time for the shared row to be found again.
            string key = JsonConvert.SerializeObject(new { type = "universal_workflow" });
            if (isUniversal)
            {
                ds = db.tbl_DataSources.FirstOrDefault(m => m.FormDetail == key);
            }
            else
            {
                // With no workflow, or no datasource id on it, the lookup uses 0, finds nothing,
                // and a new row is added.
                long dsid = wk?.Datasource ?? 0;
                ds = db.tbl_DataSources.FirstOrDefault(m => m.Id == dsid);
            }

            if (ds == null)
            {
                ds = new tbl_DataSources();
                db.tbl_DataSources.Add(ds);
            }

            if (isUniversal)
            {
                ds.FormDetail = key;
            }
            else
            {
                // Per-workflow datasources record the process and form ids as JSON in Detail; the
                // assignee lookups parse the same shape from their own Detail.
                ds.Detail = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    processId = wk.Id,
                    formId = wk.Form
                });
            }

            ds.Name = name;
            ds.AutoReresh = 0;
            ds.Owner = userId;
            ds.TableName = tableName;
            ds.UniqueId = uniquId;
            var sw = new StringWriter();
            dt.WriteXml(sw);
            ds.Schema = sw.GetStringBuilder().ToString();
            ds.Type = (int)tbl_DataSources.DataSourceType.db_table;
            ds.LastRefresh = DateTime.Now;
            ds.SystemType = (int)tbl_DataSources.SystemTypeEnum.workflow;

            // Saving before CalcSign ensures a newly added row already has its Id when the
            // signature is computed. The second save stores the signature.
            db.SaveChanges();
            ds.Sign = BLL.Security.Integrity.Instance.CalcSign(ds);
            db.SaveChanges();

            // This check runs after the datasource and its signature have been saved, so a missing
            // form raises the error with those changes already committed.
            var form = db.tbl_Forms.FirstOrDefault(m => m.Id == wk.Form);
            if (form == null)
            {
                throw new Exception("حتما باید یک فرم برای گردش کار انتخاب کنید");
            }

            // The form's own datasource is found by table name. It is the right side of the
            // FormRowId to _id join created below.
            var dr = db.tbl_DataSources.FirstOrDefault(m => m.TableName == form.TableName);

            // Every relation where this datasource is the left side is deleted first, so repeated
            // calls re-create the joins instead of stacking duplicates.
            var pr = db.tbl_DatasourceInterRelation.Where(m => m.LeftDatasourceId == ds.Id);
            db.tbl_DatasourceInterRelation.RemoveRange(pr);
            db.SaveChanges();

            if (!isUniversal)
                Tables.createRelation(db, ds.Id, "FormRowId", dr.Id, "_id", "LEFT JOIN");

            // Joins each instance's Id to the assignees datasource's InstanceId. A LEFT JOIN keeps
            // instances that have no assignee rows.
            Tables.createRelation(db, ds.Id, "Id", newDsid, "InstanceId", "LEFT JOIN");

            string formula = $"case when [id{ds.Id}].[owner] = {{{{_userid}}}} then N'فعالیت\u200Cهای من' else N'فعالیت\u200Cهای ارجاع شده' end";
            string fname = "مالک";
            // The calculated column is looked up by datasource and name. Its type settings are set
            // only on creation, while the formula is rewritten on every call so it follows the
            // current ds.Id.
            var newColumn = db.tbl_OlapCalculatedColumn.FirstOrDefault(m => m.DatasourceId == ds.Id && m.Name == fname);
            if (newColumn == null)
            {
                newColumn = new tbl_OlapCalculatedColumn();
                db.tbl_OlapCalculatedColumn.Add(newColumn);
                newColumn.Name = fname;
                newColumn.DatasourceId = ds.Id;
                newColumn.ColumnType = 0;
                newColumn.DataType = 2;
                newColumn.FormulaType = 1;
            }
            newColumn.Formula = formula;
            db.SaveChanges();


            return ds.Id;
        }
        /// <summary>
        /// Rebuilds the id-to-display-name table for one process. Tasks keep their model names,
        /// while Start and End use the fixed type labels. Gateways get no row. Changes are only
        /// staged; nothing is saved here.
        /// </summary>
        public static void addStateNames(EDMs.DashboardAppDataEntities db, wrk_Workflows item, ModelElements modelElements)
        {
            db.wrk_WorkflowStateNames.RemoveRange(db.wrk_WorkflowStateNames.Where(m => m.ProcessId == item.Id));
            var stateNames = modelElements.tasks.Where(m => m.type == TaskElement.TaskType.Task || m.type == TaskElement.TaskType.Start || m.type == TaskElement.TaskType.End).Select(m => new wrk_WorkflowStateNames()
            {
                ProcessId = item.Id,
                TaskId = m.id,
                TaskName = ((m.type == TaskElement.TaskType.Start || m.type == TaskElement.TaskType.End) ? TaskElement.getTypeName(m.type) : m.name)
            }).ToList();

            db.wrk_WorkflowStateNames.AddRange(stateNames);
            // The Draft, Reject and Withdraw states have no BPMN element, so their TaskId is the
            // enum name (e.g. "Reject"), which is the id instances carry in those states.
            db.wrk_WorkflowStateNames.AddRange(new List<TaskElement.TaskType> {
                    TaskElement.TaskType.Draft,
                    TaskElement.TaskType.Reject, // مردود
                    TaskElement.TaskType.Withdraw, // انصراف
                    }.Select(m => new wrk_WorkflowStateNames()
                {
                    ProcessId = item.Id,
                    TaskId = m.ToString(),
                    TaskName = TaskElement.getTypeName(m)
                }).ToList());
        }
        /// <summary>
        /// Recomputes the assignees of every instance from the current model and role membership.
        /// All instances are loaded into memory, and everything is committed by the single
        /// SaveChanges at the end.
        /// </summary>
        public static void ResetAllAssignes(EDMs.DashboardAppDataEntities db)
        {
            db.wrk_WorkflowInstances.ToList().ForEach(instance =>
            {
                ProccessEngine engine = new ProccessEngine(db, instance.Id, null, true);

                // Passing a null user means no assignee gets a SeenDate, so every recomputed row
                // starts as unseen.
                List<wrk_WorkflowAssignees> assignees = WorkflowHelper.getAssignees(db, engine.modelElements, engine.pModel, instance, null);
                WorkflowHelper.saveAssignees(db, instance, assignees);
            });
            db.SaveChanges();
        }
        /// <summary>
        /// Replaces the process's initiator roles with the union of roles listed in the settings of
        /// its start events. Role ids with no security_Roles row are skipped, and a role listed on
        /// several start events is added once because the role query returns each role once.
        /// Nothing is saved here.
        /// </summary>
        public static void SetInitiators(EDMs.DashboardAppDataEntities db, wrk_Workflows item, ProcessModel pModel, ModelElements modelElements)
        {
            // sync Roles
            List<JToken> startEvents = modelElements == null ? null : modelElements.startEvent.Select(m => pModel.settings[m.id ?? ""]).Where(m => m != null).ToList();
            // With no parsed model the existing initiators are left untouched.
            if (startEvents == null) return;
            db.wrk_WorkflowInitiators.RemoveRange(db.wrk_WorkflowInitiators.Where(m => m.ProcessId == item.Id));

            // Each start event contributes its "roles" array as longs; an event without one
            // contributes an empty list.
            var roles = startEvents.Select(m => m["roles"]?.ToList()?.Select(x => x.Value<long>())?.ToList() ?? new List<long>()).ToList();
            var roleIds = roles == null ? null : roles.SelectMany(m => m).ToList();

            db.security_Roles.Where(m => roleIds.Contains(m.Id)).ToList().Select(m => new wrk_WorkflowInitiators()
            {
                RoleId = m.Id
            }).ToList().ForEach(m => item.wrk_WorkflowInitiators.Add(m));
        }
        /// <summary>
        /// Returns an instance's transition history, newest first, as anonymous objects for
        /// serialization, or null for a null instance.
        /// </summary>
        public static object getHistory(EDMs.DashboardAppDataEntities db, wrk_WorkflowInstances instance)
        {
            if (instance == null)
                return null;
            var statenames = db.wrk_WorkflowStateNames.Where(m => m.ProcessId == instance.ProcessId).ToList();
            // The inner join on EditUser drops any history row whose editor has no user record.
            var list = db.wrk_WorkflowInstancesHistory.Where(m => m.ProcessInsanceId == instance.Id)
                .Join(db.security_Users, x => x.EditUser, y => y.Id, (x, y) => new { x, y }).Select(m => new { user = m.y, data = m.x }).OrderByDescending(m => m.data.CreateDateTime)
                .ToList()
                .Select(m =>
                {
                    var fullname = m.user.FirstName + " " + m.user.LastName;
                    // The Persian date string comes from the local CreateDate, while createDate is
                    // sent converted to UTC.
                    var createDatePersian = CommonUtils.PersianDateString(m.data.CreateDate);
                    DateTime? createDate = m.data.CreateDate?.ToUniversalTime();
                    // The current name from the state-names table wins, so renamed tasks show
                    // their new name; the name stored in the history row is the fallback.
                    var stateName = statenames.FirstOrDefault(x => x.TaskId == m.data.State)?.TaskName;

                    return new
                    {
                        username = m.user.Username,
                        fullname = fullname,
                        createDatePersian = createDatePersian,
                        createDate = createDate,
                        description = m.data.Desc,
                        stateName = stateName ?? m.data.StateName,
                        stateType = m.data.StateType,
                        prevStateName = m.data.PreviousStateName,
                        prevStateType = m.data.PreviousStateType
                    };
                }).ToList();

            return list;
        }
        /// <summary>
        /// Snapshots the instance's current state as a new history row, recording prev as the state
        /// it came from; prev must not be null. The row is only added to the context and returned;
        /// the caller saves.
        /// </summary>
        public static wrk_WorkflowInstancesHistory AddHistory(EDMs.DashboardAppDataEntities db, wrk_WorkflowInstances processInstance, TaskElement prev)
        {
            var history = new wrk_WorkflowInstancesHistory();
            history.CreateDate = DateTime.Now;
            history.CreateDateTime = DateTime.Now;
            history.State = processInstance.State;
            history.StateType = processInstance.StateType;
            history.StateName = processInstance.StateName;
            history.EditUser = processInstance.EditUser;
            // The seen dates are copied from the editing user's assignee row on this instance; if
            // that user was not an assignee they stay null.
            var assignee = db.wrk_WorkflowAssignees.FirstOrDefault(m => (m.UserId == processInstance.EditUser && m.InstanceId == processInstance.Id));

            history.SeenDate = assignee?.SeenDate;
            history.SeenDateTime = assignee?.SeenDateTime;

            history.ProcessId = processInstance.ProcessId;
            history.FormId = processInstance.FormId;
            history.FormRowDataVerionId = processInstance.FormRowDataVerionId;

            history.FormRowId = processInstance.FormRowId;

            history.Desc = processInstance.Desc;

            history.ProcessInsanceId = processInstance.Id;
            history.PreviousState = prev.id;
            history.PreviousStateType = (int)prev.type;
            history.PreviousStateName = prev.name;
            db.wrk_WorkflowInstancesHistory.Add(history);

            return history;
        }


        /// <summary>
        /// Stages removal of the datasources tied to one workflow: the assignee datasource whose
        /// Detail JSON has this processId, and security_Users datasources whose
        /// formAttachmentControlRelation is "create-user-{id}" or "edit-user-{id}" (e.g.
        /// "edit-user-7" for Id 7). Matching parses JSON, so candidates are loaded and filtered in
        /// memory; wk must not be null.
        /// </summary>
        public static void DeleteAssigneesDatasource(EDMs.DashboardAppDataEntities db, wrk_Workflows wk = null)
        {
            List<EDMs.tbl_DataSources> toRemove1 = db.tbl_DataSources.Where(m => m.TableName == "wrk_WorkflowAssignees" && m.Detail != null).ToList().Select(m => new { m, o = JsonConvert.DeserializeAnonymousType(m.Detail, new { processId = 0, formId = 0 }) }).Where(m => m.o.processId == wk.Id).Select(m => m.m).ToList();
            List<EDMs.tbl_DataSources> toRemove2 = db.tbl_DataSources.Where(m => m.TableName == "security_Users" && m.Detail != null).ToList().Select(m => new { m, o = JsonConvert.DeserializeAnonymousType(m.Detail, new { formAttachmentControlRelation = "" }) }).Where(m => m.o.formAttachmentControlRelation == $"create-user-{wk.Id}" || m.o.formAttachmentControlRelation == $"edit-user-{wk.Id}").Select(m => m.m).ToList();

            db.tbl_DataSources.RemoveRange(toRemove1);
            db.tbl_DataSources.RemoveRange(toRemove2);
        }

        /// <summary>
        /// Creates or updates the datasource over wrk_WorkflowAssignees and returns its id;
        /// CreateDatasourceFromForm joins its instance datasource to this one. Universal mode finds
        /// the shared row by its FormDetail key, while per-workflow mode matches the processId
        /// parsed from Detail.
        /// </summary>
        public static long CreateAssigneesDatasource(EDMs.DashboardAppDataEntities db, string name, int userId = 0, string uniquId = null, wrk_Workflows wk = null, bool isUniversal = false)
        {
            DataTable dt = getSchema(new List<Forms.Control> {
                new Forms.Control(){columnName="UserId",type=Forms.Model.CONTROL_TYPE_NUMBER,label="کاربر"},
                new Forms.Control(){columnName="InstanceId",type=Forms.Model.CONTROL_TYPE_NUMBER,label="شناسه فرآیند"},
                new Forms.Control(){columnName="SeenDate",type=Forms.Model.CONTROL_TYPE_DATE,label="تاریخ مشاهده"},
                new Forms.Control(){columnName="Action",type=Forms.Model.CONTROL_TYPE_NUMBER,label="عملیات"},
                new Forms.Control(){columnName="State",type=Forms.Model.CONTROL_TYPE_TEXT_SINGLE_LINE,label="وضعیت"},
            });


            string tableName = "wrk_WorkflowAssignees";


            tbl_DataSources ds;

            string key = JsonConvert.SerializeObject(new { type = "universal_assigness" });
            if (isUniversal)
            {
                ds = db.tbl_DataSources.Where(m => m.TableName == "wrk_WorkflowAssignees" && m.FormDetail == key).FirstOrDefault();
            }
            else
            {
                // Detail is JSON text, so rows with a Detail are loaded and parsed in memory; the
                // first whose processId equals wk.Id is reused.
                ds = db.tbl_DataSources.Where(m => m.TableName == "wrk_WorkflowAssignees" && m.Detail != null).ToList().Select(m => new { m, o = JsonConvert.DeserializeAnonymousType(m.Detail, new { processId = 0, formId = 0 }) }).Where(m => m.o.processId == wk.Id).Select(m => m.m).FirstOrDefault();
            }

            if (ds == null)
            {
                ds = new tbl_DataSources();
                db.tbl_DataSources.Add(ds);
            }

            if (isUniversal)
            {
                ds.FormDetail = key;
            }
            else
            {
                ds.Detail = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    processId = wk.Id,
                    formId = wk.Form
                });
            }
            ds.Name = name;
            ds.AutoReresh = 0;
            ds.Owner = userId;
            ds.TableName = tableName;
            ds.UniqueId = uniquId;
            var sw = new StringWriter();
            dt.WriteXml(sw);
            ds.Schema = sw.GetStringBuilder().ToString();
            ds.Type = (int)tbl_DataSources.DataSourceType.db_table;
            ds.LastRefresh = DateTime.Now;
            ds.SystemType = (int)tbl_DataSources.SystemTypeEnum.workflow;

            // Same order as in CreateDatasourceFromForm: save so the row has its Id, sign it, then
            // save the signature.
            db.SaveChanges();
            ds.Sign = BLL.Security.Integrity.Instance.CalcSign(ds);
            db.SaveChanges();

            // Relations where this datasource is the left side are cleared and none are re-created
            // here. The join to it is owned by the instance datasource, where it is the right
            // side.
            var pr = db.tbl_DatasourceInterRelation.Where(m => m.LeftDatasourceId == ds.Id);
            db.tbl_DatasourceInterRelation.RemoveRange(pr);
            db.SaveChanges();

            // ستون محاسباتی برای اهم بودن دریافت وضعیت مشاهده
            string formula = $@"case when [id{ds.Id}].[SeenDate] is null then N'مشاهده نشده' else N'مشاهده شده' end";
            string fname = "وضعیت مشاهده";
            // As in CreateDatasourceFromForm, the column's type settings are set once and only the
            // formula, which embeds ds.Id, is refreshed.
            var newColumn = db.tbl_OlapCalculatedColumn.FirstOrDefault(m => m.DatasourceId == ds.Id && m.Name == fname);
            if (newColumn == null)
            {
                newColumn = new tbl_OlapCalculatedColumn();
                db.tbl_OlapCalculatedColumn.Add(newColumn);
                newColumn.Name = fname;
                newColumn.DatasourceId = ds.Id;
                newColumn.ColumnType = 0;
                newColumn.DataType = 2;
                newColumn.FormulaType = 1;
            }
            newColumn.Formula = formula;
            db.SaveChanges();

            return ds.Id;
        }
        /// <summary>
        /// Computes the users assigned to an instance in its current state. It takes every member
        /// of the roles listed under that state's settings and adds the instance owner, with
        /// duplicates removed. Example: roles [3,5] with members {10,11} and {11,12}, owner 10,
        /// gives 10, 11, 12. The returned rows carry only UserId (and maybe SeenDate);
        /// saveAssignees fills InstanceId.
        /// </summary>
        public static List<wrk_WorkflowAssignees> getAssignees(EDMs.DashboardAppDataEntities db, ModelElements modelElements, ProcessModel pModel, wrk_WorkflowInstances processInstance, security_Users user)
        {
            // A state with no settings or no "roles" array yields no role users, leaving at most
            // the owner.
            var roles = pModel.settings[processInstance.State ?? ""]?["roles"]?.ToList()?.Select(m => m.Value<long>())?.ToList();
            if (roles == null) roles = new List<long>();

            var roleIds = roles;
            List<int> userIds = new List<int>();
            if (roleIds != null)
                userIds = db.security_Roles.Where(m => roleIds.Contains(m.Id)).SelectMany(m => m.security_Users).ToList().Select(m => m.Id).ToList();

            if (processInstance?.Owner != null)
                userIds.Add(processInstance.Owner.Value);

            userIds = userIds.Distinct().ToList();
            var assignees = userIds.Select(m => new wrk_WorkflowAssignees()
            {
                UserId = m
            }).ToList();

            // When the acting user is the owner, the owner was added above, so FirstOrDefault
            // finds that row. It is marked seen at once, since the owner is the one acting.
            if (user != null && user.Id == processInstance.Owner)
                assignees.FirstOrDefault(m => m.UserId == user.Id).SeenDate = DateTime.Now;

            return assignees;
        }
        /// <summary>
        /// Replaces all assignee rows of the instance with the given list. A null list just clears
        /// them. Changes are staged, not saved.
        /// </summary>
        public static void saveAssignees(EDMs.DashboardAppDataEntities db, wrk_WorkflowInstances processInstance, List<wrk_WorkflowAssignees> assignees)
        {
            var toRemoveTemp3 = db.wrk_WorkflowAssignees.Where(m => m.InstanceId == processInstance.Id).ToList();
            db.wrk_WorkflowAssignees.RemoveRange(toRemoveTemp3);

            if (assignees == null) return;

            assignees.ForEach(m => m.InstanceId = processInstance.Id);
            db.wrk_WorkflowAssignees.AddRange(assignees);
        }
        /// <summary>
        /// Builds a table that describes columns, one row per control, in the layout the datasource
        /// Schema XML uses. Every cell is a string. The SQL type name comes from
        /// Forms.Model.MapTypeToSqlTypeName. Precision, scale, size, identity and nullability are
        /// the same fixed values for every column.
        /// </summary>
        public static DataTable getSchema(List<Forms.Control> tableColumn)
        {
            var schemaTable = new DataTable("SchemaTable");
            schemaTable.Columns.Add("ColumnName", typeof(string));
            schemaTable.Columns.Add("DataTypeName", typeof(string));
            schemaTable.Columns.Add("NumericPrecision", typeof(string));
            schemaTable.Columns.Add("NumericScale", typeof(string));
            schemaTable.Columns.Add("IsIdentity", typeof(string));
            schemaTable.Columns.Add("AllowDBNull", typeof(string));
            schemaTable.Columns.Add("ColumnSize", typeof(string));
            schemaTable.Columns.Add("Caption", typeof(string));

            foreach (Forms.Control controlField in tableColumn)
            {
                DataRow dataRow = schemaTable.NewRow();
                dataRow["ColumnName"] = controlField.columnName;
                dataRow["DataTypeName"] = Forms.Model.MapTypeToSqlTypeName(controlField);
                dataRow["NumericPrecision"] = "255";
                dataRow["NumericScale"] = "255";
                dataRow["ColumnSize"] = "4000";
                dataRow["IsIdentity"] = "false";
                dataRow["AllowDBNull"] = "true";
                dataRow["Caption"] = controlField.label;
                schemaTable.Rows.Add(dataRow);
            }

            return schemaTable;
        }
        /// <summary>
        /// Returns the state an instance moves to from currentState. From a Start it follows the
        /// start's first outgoing flow. A null or empty id means a new instance: the start event
        /// allowed for userRoles is chosen and the element after it returned. Otherwise the first
        /// outgoing flow is followed, and if that lands on an exclusive gateway, the gateway's
        /// conditions pick the target.
        /// </summary>
        public static TaskElement getNextState(ModelElements modelElements, ProcessModel pModel, TaskElement currentState, List<Forms.Control> serverControls, List<int> userRoles)
        {
            // external start
            if (currentState?.type == TaskElement.TaskType.Start)
            {
                var startSeq = modelElements.flows.FirstOrDefault(m => m.sourceRef == currentState.id)?.targetRef;

                return modelElements.tasks.FirstOrDefault(m => m.id == startSeq);
            }
            // initial Form
            if (currentState?.type == TaskElement.TaskType.Draft)
            {
                var start = getStartByUserRoles(modelElements, pModel, userRoles);
                var startSeq = modelElements.flows.FirstOrDefault(m => m.sourceRef == start.id)?.targetRef;

                currentState = modelElements.tasks.FirstOrDefault(m => m.id == startSeq);
            }
            // internal start
            if (string.IsNullOrEmpty(currentState?.id))
            {

                var start = getStartByUserRoles(modelElements, pModel, userRoles);
                var startSeq = modelElements.flows.FirstOrDefault(m => m.sourceRef == start.id)?.targetRef;

                return modelElements.tasks.FirstOrDefault(m => m.id == startSeq);
            }
            // Only the first flow leaving a task is used; branching happens only through gateways.
            var currentSeq = modelElements.flows.FirstOrDefault(m => m.sourceRef == currentState?.id)?.targetRef;
            TaskElement nextTask = modelElements.tasks.FirstOrDefault(m => m.id == currentSeq);
            if (nextTask.type == TaskElement.TaskType.ExclusiveGateway)
            {
                // Each outgoing gateway flow is paired with its JavaScript condition from
                // settings[flow.id]["formula"], or an empty string when none is set.
                var sequences = modelElements.flows.Where(m => m.sourceRef == nextTask.id).ToList().Select(m => new { m, o = pModel.settings[m.id]?["formula"] ?? "" }).ToList();

                // One Jint engine evaluates all conditions in turn, so anything a condition
                // declares globally is still visible to the later ones.
                Jint.Engine engine = new Jint.Engine();
                bool done = false;
                for (int i = 0; i < sequences.Count; i++)
                {
                    var item = sequences[i];
                    string formula = item.o.ToString().Trim();
                    // [field-N] placeholders, matched case-insensitively, are replaced by the
                    // value of the control matched by name or columnName. A checkbox inserts its
                    // raw value, or false when it has none. Any other control, or an unknown
                    // field, inserts a quoted JS string literal with backslashes, quotes and
                    // newlines escaped. Example: "[field-3] == 'yes'" with value yes becomes
                    // "'yes' == 'yes'", and a missing control becomes "''".
                    formula = new Regex(@"(?i)\[(field-\d+)\]").Replace(formula, (m) =>
                    {
                        string field = m.Groups[1].Value;
                        var control = serverControls?.FirstOrDefault(x => x.name == field || x.columnName == field);
                        string value = control?.value;

                        if (control?.type == Forms.Model.CONTROL_TYPE_CHECKBOX)
                        {
                            return value ?? "false";
                        }

                        value = value?.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
                        return $@"'{value}'";
                    });

                    // A blank condition is an error in the model rather than a false branch, so it
                    // throws instead of being skipped.
                    if (string.IsNullOrEmpty(formula))
                    {
                        throw new Exception("در تعریف گردش کار، یکی از شرطهای مربوط به مرحله\u200cی بعدی خالی است");
                    }

                    var res = engine.Evaluate(formula).ToObject();
                    // Only a real boolean true selects the flow; truthy results such as 1 or a
                    // non-empty string do not. Flows are tried in order and the first true one
                    // wins.
                    if (res is bool && (bool)res == true)
                    {
                        nextTask = modelElements.tasks.FirstOrDefault(m => m.id == item.m.targetRef);
                        done = true;
                        break;
                    }
                }


                // If no condition holds, the instance cannot move, so it throws instead of
                // returning the gateway.
                if (!done)
                {
                    throw new Exception("در مسیر گردش کار هیچ مسیری برای وضعیت بعدی پیدا نشد.");
                }
            }
            return nextTask;
        }
        /// <summary>
        /// Returns the first start event, in model order, whose settings list a role in userRoles,
        /// or null when none matches. Start events without settings are ignored, and a null model
        /// throws.
        /// </summary>
        public static TaskElement getStartByUserRoles(ModelElements modelElements, ProcessModel pModel, List<int> userRoles)
        {
            var startSettings = modelElements?.startEvent.Select(m => new { m, settings = pModel.settings[m.id ?? ""] }).Where(m => m?.settings != null).ToList();

            if (startSettings == null) throw new Exception("عدم مسیریابی درست گردش کار");

            var start = startSettings.Select(m => new { id = m.m, roles = m.settings["roles"]?.ToList()?.Select(x => x.Value<int>()).ToList() ?? new List<int>() }).FirstOrDefault(m => m.roles.Intersect(userRoles).Any())?.id;
            return start;
        }
        /// <summary>
        /// Works out what a user may do in state for an instance (instanceId 0 means not yet
        /// created). The button flags are always read: showReset from the state's settings and the
        /// others from its "rules". On End, Reject or a state without settings, or when the user
        /// lacks all of the state's roles, only a "_force" entry is returned, with action 1 if
        /// assigned else 2, and showNext is false.
        /// </summary>
        public static WorkflowAccessModelInfo getAccess(EDMs.DashboardAppDataEntities db, ProcessModel pModel, TaskElement state, security_Users user, long instanceId)
        {
            var showReset = pModel?.settings[state.id ?? ""]?["showReset"]?.Value<bool>() ?? false;
            var rule = pModel?.settings[state.id ?? ""]?["rules"];
            var showWithdraw = rule?["showWithdraw"]?.Value<bool>() ?? false;
            var showBack = rule?["showBack"]?.Value<bool>() ?? false;
            var showReasign = rule?["showReasign"]?.Value<bool>() ?? false;
            var showReject = rule?["showReject"]?.Value<bool>() ?? false;

            // A new instance (id 0) counts as assigned; otherwise the user needs an assignee row
            // on it.
            bool assigned = (instanceId == 0 || db.wrk_WorkflowAssignees.Any(m => m.InstanceId == instanceId && m.UserId == user.Id));

            if (state.type == TaskElement.TaskType.End || state.type == TaskElement.TaskType.Reject || pModel?.settings[state.id ?? ""] == null)
            {
                return new WorkflowAccessModelInfo() { accesses = new List<WorkflowAccessInfo>() { new WorkflowAccessInfo() { action = assigned ? 1 : 2, name = "_force" } }, showBack = showBack, showReasign = showReasign, showReset = showReset, showReject = showReject, showWithdraw = showWithdraw, showNext = false, assigned = assigned };
            }
            var roles = pModel?.settings[state.id ?? ""]?["roles"]?.ToList()?.Select(m => m.Value<long>())?.ToList();
            if (roles == null) roles = new List<long>();

            var roleIds = roles;

            if (!user.security_Roles.Any(m => roleIds.Contains(m.Id)))
            {
                return new WorkflowAccessModelInfo() { accesses = new List<WorkflowAccessInfo>() { new WorkflowAccessInfo() { action = assigned ? 1 : 2, name = "_force" } }, showBack = showBack, showReasign = showReasign, showReject = showReject, showReset = showReset, showWithdraw = showWithdraw, showNext = false, assigned = assigned };
            }



            // Per-control actions come from rules.controls. An action of 0 takes
            // rules.defaultAction, e.g. defaultAction 2 and controls {field-1: 0, field-2: 3} give
            // field-1=2 and field-2=3.
            int defaultAction = rule.Value<int>("defaultAction");

            var res = rule.Value<JObject>("controls").Properties().Select(m => new { Name = m.Name, Action = m.Value.Value<int>("action") }).ToList();
            var fii = res.Select(m => new WorkflowAccessInfo() { name = m.Name, action = m.Action == 0 ? defaultAction : m.Action }).ToList();
            return new WorkflowAccessModelInfo() { accesses = fii, showBack = showBack, showReset = showReset, showReject = showReject, showReasign = showReasign, showWithdraw = showWithdraw, assigned = assigned, showNext = true };
        }
        /// <summary>
        /// Parses BPMN XML into ModelElements; empty input returns null. The XML is converted to
        /// JSON with Json.NET, so element names keep their "bpmn:" prefix, attributes become
        /// "@"-prefixed properties, and a repeated element becomes an array while a single one
        /// stays an object. get() evens out that last difference.
        /// </summary>
        public static ModelElements getModelElements(string xmlString)
        {
            if (string.IsNullOrEmpty(xmlString)) return null;
            XmlDocument doc = new XmlDocument();
            // With no resolver, the loader does not fetch external resources such as DTDs
            // referenced by the document.
            doc.XmlResolver = null;
            doc.LoadXml(xmlString);
            string json = JsonConvert.SerializeXmlNode(doc);
            var processJson = JObject.Parse(json)["bpmn:definitions"]["bpmn:process"];

            List<TaskElement> startEvent = new List<TaskElement>();
            // A single start event converts to an object and several to an array. Both forms
            // produce the same list, and no start event leaves it empty.
            if (processJson["bpmn:startEvent"] is JObject)
            {
                string startId = processJson["bpmn:startEvent"]?["@id"]?.ToString();
                startEvent = new List<TaskElement>() { new TaskElement() { id = startId, name = processJson["bpmn:startEvent"]?["@name"]?.ToString(), type = TaskElement.TaskType.Start } };
            }
            else if (processJson["bpmn:startEvent"] is JArray)
            {

                startEvent = get(processJson["bpmn:startEvent"]).Select(m => new TaskElement()
                {
                    id = m?["@id"]?.ToString(),
                    name = m?["@name"]?.ToString(),
                    type = TaskElement.TaskType.Start
                }).ToList();
            }


            // The model must have an end event with an id, otherwise parsing stops with an error.
            string endId = processJson["bpmn:endEvent"]?["@id"]?.ToString();
            if (string.IsNullOrEmpty(endId))
                throw new Exception("مرحله پایانی حتما باید تعریف شده باشد");
            List<TaskElement> tasks = get(processJson["bpmn:task"]).Select(m => new TaskElement()
            {
                id = m["@id"].ToString(),
                name = m["@name"]?.ToString(),
                type = TaskElement.TaskType.Task
            }).ToList(); ;

            var exclusiveGateway = get(processJson["bpmn:exclusiveGateway"])?.Select(m => new TaskElement()
            {
                id = m["@id"].ToString(),
                name = m["@name"]?.ToString(),
                type = TaskElement.TaskType.ExclusiveGateway
            }).ToList();

            if (exclusiveGateway != null) tasks.AddRange(exclusiveGateway);

            // Start events are also put in tasks, with a default label when unnamed, so
            // getNextState can look them up by id like any other node. The end event is added with
            // a fixed label.
            tasks.AddRange(startEvent.Select(m => new TaskElement()
            {
                id = m.id,
                name = string.IsNullOrEmpty(m.name) ? "شروع" : m.name,
                type = TaskElement.TaskType.Start
            }).ToList());
            tasks.Add(new TaskElement() { id = endId, name = "پایان", type = TaskElement.TaskType.End });

            // A model without sequence flows leaves flows null.
            List<FlowElement> flows = get(processJson["bpmn:sequenceFlow"])?.Select(m => new FlowElement()
            {
                id = m["@id"].ToString(),
                sourceRef = m["@sourceRef"].ToString(),
                targetRef = m["@targetRef"].ToString(),
            })?.ToList();

            return new ModelElements()
            {
                tasks = tasks,
                flows = flows,
                startEvent = startEvent,
                endEvent = endId
            };
        }

        /// <summary>
        /// Normalizes a converted BPMN element to an array: null stays null, an array is returned
        /// as is, and a single object is wrapped in a one-item array.
        /// </summary>
        static JArray get(JToken processJson)
        {
            if (processJson == null) return null;

            if (processJson is JArray)
                return (JArray)processJson;
            else
                return new JArray() { processJson };
        }
    }
}
