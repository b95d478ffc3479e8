/*
 * Loads a workflow definition and, optionally, one of its instances, and moves that instance
 * between states. The constructor reads the definition row and parses its Model JSON into a
 * ProcessModel (name, xml, settings). It extracts the model elements from the xml and caches the
 * user's role ids. CreateInstance starts an instance at a start event, NextState advances it to
 * the state chosen by getNextState from the submitted controls, and setState forces a typed state.
 * NextState and setState record the state being left and recompute assignees. processInstance must
 * be set, by the constructor or getInstance, before the instance methods are called.
 */
using Newtonsoft.Json;
using solmerio.BLL.Process;
using System;
using System.Collections.Generic;
using System.Linq;
using EDMs;
using static BLL.Workflow.WorkflowHelper;
using Newtonsoft.Json.Linq;
using BLL.Forms;
using static BLL.Forms.FormModelHelper;
using BLL;

namespace BLL.Workflow
{
    public class Engine
    {
        public Engine()
        {

        }
        public void startWorkflow(int id)
        {
        }
        public void nextStepWorkflow()
        {

        }
    }
    public class ProccessEngine
    {
        /// <summary>
        /// Definition row; null when no row matches the id, and then pModel is null as well.
        /// </summary>
        public wrk_Workflows process;
        /// <summary>
        /// Current instance; set by the constructor only when idIsinstanceId is true, otherwise by
        /// getInstance or CreateInstance.
        /// </summary>
        public wrk_WorkflowInstances processInstance;
        public ProcessModel pModel;
        public DashboardAppDataEntities db { get; }
        public ModelElements modelElements;

        /// <summary>
        /// Ids of the user's roles, or null when no user is given; used to choose the start event
        /// and the next state.
        /// </summary>
        List<int> userRoles;
        readonly security_Users user;


        /// <summary>
        /// When idIsinstanceId is true, processId is first read as an instance id and replaced by
        /// that instance's ProcessId, so both rows are loaded; e.g. instance 7 with ProcessId 3
        /// loads workflow 3.
        /// </summary>
        public ProccessEngine(DashboardAppDataEntities _db, long processId, security_Users user, bool idIsinstanceId = false)
        {
            db = _db;


            this.user = user;
            if (idIsinstanceId)
            {
                processInstance = db.wrk_WorkflowInstances.FirstOrDefault(m => m.Id == processId);
                processId = processInstance.ProcessId.Value;
            }
            process = db.wrk_Workflows.FirstOrDefault(m => m.Id == processId);

            // Parse returns null for an empty model, and the null-conditional then passes null on
            // to getModelElements instead of dereferencing it.
            pModel = ProcessModel.Parse(process?.Model);
            modelElements = getModelElements(pModel?.xml);
            userRoles = user?.security_Roles.Select(m => m.Id).ToList();
        }
        /// <summary>
        /// The row is added and saved before assignees are computed, so getAssignees and
        /// saveAssignees see a stored instance with any store-generated key filled in.
        /// </summary>
        public wrk_WorkflowInstances CreateInstance(long formId, string hamesh, string startId)
        {
            var ins = new wrk_WorkflowInstances { };
            db.wrk_WorkflowInstances.Add(ins);
            ins.ProcessId = process.Id;
            ins.FormId = formId;
            ins.CreateDate = DateTime.Now;
            ins.CreateDateTime = DateTime.Now;
            ins.Owner = user.Id;
            ins.Desc = hamesh;

            // The start event whose id equals startId is used; if none matches, including a null
            // startId, one is picked from the user's roles. StateType is set to 1 here.
            var newStart = modelElements.startEvent.Where(m => m.id == startId).FirstOrDefault();
            if (newStart == null)
            {
                newStart = getStartByUserRoles(modelElements, pModel, userRoles);
            }
            ins.State = newStart.id;
            ins.StateName = newStart.name;
            ins.StateType = 1;
            db.SaveChanges();
            var asignees = getAssignees(db, modelElements, pModel, ins, user);
            saveAssignees(db, ins, asignees);
            return ins;
        }
        public void NextState(string hamesh, List<Control> serverControls)
        {
            // Snapshot of the current state taken before the instance fields are overwritten; it
            // feeds the Prev columns and AddHistory.
            WorkflowHelper.TaskElement prevState = new WorkflowHelper.TaskElement(processInstance);
            WorkflowHelper.TaskElement nextState = getNextState(modelElements, pModel, prevState, serverControls, userRoles);
            processInstance.EditDate = DateTime.Now;
            processInstance.EditDateTime = DateTime.Now;
            processInstance.EditUser = user.Id;
            processInstance.Desc = hamesh;
            processInstance.State = nextState.id;
            processInstance.StateName = nextState.name;
            processInstance.StateType = (int)nextState.type;
            processInstance.PrevState = prevState.id;
            processInstance.PrevStateName = prevState.name;
            processInstance.PrevStateType = (int)prevState.type;
            // settings.main_process.keyValues is a JSON array of key/value pairs where value names
            // a server control; each key is paired with that control's value, e.g. key "amount"
            // with value "txtAmount" yields txtAmount's value. A missing setting gives an empty
            // list.
            var keyValues = JsonConvert.DeserializeAnonymousType(pModel.settings?["main_process"]?["keyValues"]?.ToString() ?? "[]", new[] { new { key = "", value = "" } })
                .Select(m => new { key = m.key, c = serverControls.FirstOrDefault(x => x.name == m.value), value = serverControls.FirstOrDefault(x => x.name == m.value)?.getValue() })
                .ToList()
                .Select(k =>
                {
                    string value = k.value;
                    // For a form lookup control, the raw value is replaced by the first bound key
                    // value once getBindedValueLookup has filled formLookup.
                    if (k.c != null && k.c.type == Model.CONTROL_TYPE_FORM_LOOKUP)
                    {
                        getBindedValueLookup(db, k.c);
                        value = k.c.formLookup.keyControlsBindedValue.FirstOrDefault();
                    }
                    return new { k.key, value };
                })
                .ToList(); var result = new Dictionary<string, string>();
            // Empty keys are skipped, and a repeated key keeps the last value; the dictionary is
            // stored as a JSON object in KeyValue.
            keyValues.ForEach(t =>
            {
                if (!string.IsNullOrEmpty(t.key))
                {
                    result[t.key] = t.value;
                }
            });
            processInstance.KeyValue = JsonConvert.SerializeObject(result);
            var asignees = getAssignees(db, modelElements, pModel, processInstance, user);
            saveAssignees(db, processInstance, asignees);
            AddHistory(db, processInstance, prevState);
        }
        /// <summary>
        /// Looks up nextKeyLabel in the settings entry keyed by the current state id; returns null
        /// when that property is absent.
        /// </summary>
        public string getnextKeyLabel()
        {
            var nextKeyLabel = pModel.settings[processInstance.State ?? ""]?["nextKeyLabel"]?.ToString();
            return nextKeyLabel;
        }
        /// <summary>
        /// The new state id is the enum name and StateType its numeric value. The snapshot is taken
        /// before the Prev copy, so the history records the state being left.
        /// </summary>
        public void setState(string hamesh, WorkflowHelper.TaskElement.TaskType type)
        {

            WorkflowHelper.TaskElement state = new WorkflowHelper.TaskElement(processInstance);


            processInstance.PrevState = processInstance.State;
            processInstance.PrevStateName = processInstance.StateName;
            processInstance.PrevStateType = processInstance.StateType;
            processInstance.State = type.ToString();
            processInstance.StateName = WorkflowHelper.TaskElement.getTypeName(type);
            processInstance.StateType = (int)type;
            processInstance.Desc = hamesh;
            processInstance.EditUser = user.Id;
            processInstance.EditDate = DateTime.Now;
            processInstance.EditDateTime = DateTime.Now;


            AddHistory(db, processInstance, state);

            var asignees = getAssignees(db, modelElements, pModel, processInstance, user);
            saveAssignees(db, processInstance, asignees);
        }
        public WorkflowAccessModelInfo GetAccess()
        {
            var acc = getAccess(db, pModel, new WorkflowHelper.TaskElement(processInstance), user, processInstance.Id);
            return acc;
        }
        /// <summary>
        /// Returns true only when no instance with that id exists and a new one was created;
        /// formId, hamesh and startId are used only in that case.
        /// </summary>
        public bool getInstance(long instance, long formId, string hamesh, bool goNext, string startId = null)
        {

            processInstance = db.wrk_WorkflowInstances.FirstOrDefault(m => m.Id == instance);

            if (processInstance == null)
            {


                processInstance = CreateInstance(formId, hamesh, startId);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Stamps SeenDate on this user's first assignee row for the instance, only once; later
        /// calls keep the first date. Nothing is saved here.
        /// </summary>
        public void checkSeen()
        {
            var asignees = db.wrk_WorkflowAssignees.FirstOrDefault(m => m.UserId == user.Id && m.InstanceId == processInstance.Id);
            if (asignees != null && asignees.SeenDate == null)
            {
                asignees.SeenDate = DateTime.Now;
                asignees.SeenDateTime = DateTime.Now;
            }
        }
        /// <summary>
        /// Expects a pair of row id and data version id; a null array or -1 in the first slot
        /// leaves the instance unchanged.
        /// </summary>
        public void setRowId(int[] rowId)
        {
            if (rowId != null && rowId[0] != -1)
            {
                processInstance.FormRowId = rowId[0];
                processInstance.FormRowDataVerionId = rowId[1];
            }


        }
    }
    public class ProcessModel
    {
        public string name { get; set; }
        public string xml { get; set; }
        public JObject settings { get; set; }
        /// <summary>
        /// A null or empty model yields null rather than an empty object, which is why callers use
        /// null-conditionals on the result.
        /// </summary>
        public static ProcessModel Parse(string model)
        {
            if (string.IsNullOrEmpty(model))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<ProcessModel>(model);
        }
    }
    public class ProcessSettings
    {

    }
}
