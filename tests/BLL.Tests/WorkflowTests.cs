/*
 * Tests the workflow engine on a small BPMN process: parsing elements from XML, choosing the next
 * state through gateway formulas, picking the start event by role, deriving state rights from
 * per-state settings, restoring stored states, and building a schema table from controls.
 * Process() joins Bpmn and Settings into one ProcessModel that several tests use, and Values
 * supplies the form controls the formulas read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BLL.Forms;
using BLL.Workflow;
using EDMs;
using Xunit;
using static BLL.Workflow.WorkflowHelper;

namespace BLL.Tests
{
    public class WorkflowTests
    {
        /// <summary>
        /// Two start events lead to review and boss. Review goes through gateway gw, whose flow big
        /// leads to boss and whose flow small leads to end.
        /// </summary>
        const string Bpmn = @"<bpmn:definitions xmlns:bpmn=""http://www.omg.org/spec/BPMN/20100524/MODEL""><bpmn:process id=""p"">
  <bpmn:startEvent id=""start1"" name=""staff"" /><bpmn:startEvent id=""start2"" />
  <bpmn:task id=""review"" name=""Review"" /><bpmn:task id=""boss"" name=""Boss"" />
  <bpmn:exclusiveGateway id=""gw"" /><bpmn:endEvent id=""end"" />
  <bpmn:sequenceFlow id=""f1"" sourceRef=""start1"" targetRef=""review"" /><bpmn:sequenceFlow id=""f2"" sourceRef=""start2"" targetRef=""boss"" />
  <bpmn:sequenceFlow id=""f3"" sourceRef=""review"" targetRef=""gw"" />
  <bpmn:sequenceFlow id=""big"" sourceRef=""gw"" targetRef=""boss"" /><bpmn:sequenceFlow id=""small"" sourceRef=""gw"" targetRef=""end"" />
</bpmn:process></bpmn:definitions>";

        /// <summary>
        /// Settings are keyed by element id. They hold start roles, gateway flow formulas over
        /// [field-n] references (small compares against a quote escaped as \'), and review's roles,
        /// reset button and rules, where field-1 takes action 0 and defaultAction is 3.
        /// </summary>
        const string Settings = @"{ ""start1"": { ""roles"": [1] }, ""start2"": { ""roles"": [2] },
  ""big"": { ""formula"": ""[field-1] > 1000 && [field-2]"" }, ""small"": { ""formula"": ""[field-3] == 'O\\'Neil'"" },
  ""review"": { ""roles"": [1], ""showReset"": true, ""rules"": { ""showBack"": true, ""defaultAction"": 3, ""controls"": { ""field-1"": { ""action"": 0 }, ""field-3"": { ""action"": 2 } } } } }";

        /// <summary>
        /// The settings travel as a nested JSON object beside the XML, which is the shape
        /// ProcessModel.Parse reads.
        /// </summary>
        static ProcessModel Process() => ProcessModel.Parse(Newtonsoft.Json.JsonConvert.SerializeObject(new { name = "p", xml = Bpmn, settings = Newtonsoft.Json.Linq.JObject.Parse(Settings) }));

        /// <summary>
        /// field-3 is reached through columnName on a control named x, so formulas resolve
        /// [field-3] by column name.
        /// </summary>
        static List<Control> Values(string amount, string approved, string name) => new List<Control>
        {
            new Control { name = "field-1", type = Model.CONTROL_TYPE_NUMBER, value = amount },
            new Control { name = "field-2", type = Model.CONTROL_TYPE_CHECKBOX, value = approved },
            new Control { name = "x", columnName = "field-3", value = name },
        };

        [Fact]
        public void BpmnDefinitionIsRead()
        {
            var e = getModelElements(Bpmn);
            // Start events keep document order, and flows counts only the five sequence flows. A
            // definition without an end event throws.
            Assert.Equal(new[] { "start1", "start2" }, e.startEvent.Select(m => m.id));
            Assert.Equal("end", e.endEvent);
            Assert.Equal(TaskElement.TaskType.ExclusiveGateway, e.tasks.Single(m => m.id == "gw").type);
            Assert.Equal(TaskElement.TaskType.End, e.tasks.Single(m => m.id == "end").type);
            Assert.Equal(5, e.flows.Count);
            Assert.Throws<Exception>(() => getModelElements(Bpmn.Replace(@"<bpmn:endEvent id=""end"" />", "")));
        }

        [Fact]
        public void NextStateFollowsTheFirstTrueGatewayFormula()
        {
            var p = Process();
            var e = getModelElements(p.xml);
            var review = new TaskElement { id = "review", type = TaskElement.TaskType.Task };
            var roles = new List<int> { 1 };

            // From review the next element is gw, whose formulas decide. 5000 with approval
            // satisfies big and gives boss. Without approval, or with 10, small's O'Neil match
            // gives end. A value set matching neither formula throws.
            Assert.Equal("boss", getNextState(e, p, review, Values("5000", "true", null), roles).id);
            Assert.Equal("end", getNextState(e, p, review, Values("5000", "false", "O'Neil"), roles).id);
            Assert.Equal("end", getNextState(e, p, review, Values("10", null, "O'Neil"), roles).id);
            Assert.Throws<Exception>(() => getNextState(e, p, review, Values("10", "true", "x"), roles));
        }

        [Fact]
        public void NewInstanceStartsFromTheStartEventOfTheUsersRole()
        {
            var p = Process();
            var e = getModelElements(p.xml);
            // Role 2 among the user's roles selects start2, and no matching role gives null.
            Assert.Equal("start2", getStartByUserRoles(e, p, new List<int> { 5, 2 }).id);
            Assert.Null(getStartByUserRoles(e, p, new List<int> { 5 }));
            // An empty element is a new instance: role 1 starts at start1 and moves to review.
            // Starting at start2 goes to boss with no roles given. A Draft with role 1 and values
            // that satisfy big reaches boss instead of stopping at review.
            Assert.Equal("review", getNextState(e, p, new TaskElement(), null, new List<int> { 1 }).id);
            Assert.Equal("boss", getNextState(e, p, new TaskElement { id = "start2", type = TaskElement.TaskType.Start }, null, null).id);
            Assert.Equal("boss", getNextState(e, p, new TaskElement { type = TaskElement.TaskType.Draft }, Values("5000", "true", null), new List<int> { 1 }).id);
        }

        static security_Users User(int role)
        {
            // A user with Id 3 holding a single role.
            var u = new security_Users { Id = 3 };
            u.security_Roles.Add(new security_Roles { Id = role });
            return u;
        }

        [Fact]
        public void StateRightsComeFromTheStateRules()
        {
            var p = Process();
            var review = new TaskElement { id = "review", type = TaskElement.TaskType.Task };

            // Role 1 at review gets the next, back and reset buttons and assignment, but no
            // reject. field-1's action 0 is replaced by defaultAction 3, while field-3 keeps 2.
            var acc = getAccess(null, p, review, User(1), 0);
            Assert.True(acc.showNext && acc.showBack && acc.showReset && acc.assigned);
            Assert.False(acc.showReject);
            Assert.Equal(new[] { "field-1:3", "field-3:2" }, acc.accesses.Select(m => m.name + ":" + m.action));

            // A role outside review's roles and the end state both lose the next button and get
            // only the _force entry with action 1, the name that checkAccessControl applies to
            // every control.
            foreach (var other in new[] { getAccess(null, p, review, User(2), 0), getAccess(null, p, new TaskElement { id = "end", type = TaskElement.TaskType.End }, User(1), 0) })
            {
                Assert.False(other.showNext);
                Assert.Equal("_force:1", other.accesses.Select(m => m.name + ":" + m.action).Single());
            }
        }

        [Fact]
        public void StoredStateFallsBackToTheNameOfItsType()
        {
            // The name comes from the Reject type, not from the stored State text, and a null
            // instance gives a Start element.
            var rejected = new TaskElement(new wrk_WorkflowInstances { State = "Reject", StateType = (int)TaskElement.TaskType.Reject });
            Assert.Equal("مردود", rejected.name);
            Assert.Equal(TaskElement.TaskType.Start, new TaskElement(null).type);
        }

        [Fact]
        public void SchemaOfSyntheticDataSourcesFollowsControlTypes()
        {
            var schema = getSchema(new List<Control>
            {
                new Control { columnName = "Id", type = Model.CONTROL_TYPE_NUMBER, label = "id" },
                new Control { columnName = "When", type = Model.CONTROL_TYPE_DATE_TIME, label = "when" },
            });
            // Each control becomes one schema row: ColumnName from columnName, DataTypeName from
            // the control type (decimal and datetime2, matching MapTypeToSqlTypeName without the
            // form flag), and Caption from label.
            Assert.Equal(new[] { "Id:decimal:id", "When:datetime2:when" }, schema.Rows.Cast<System.Data.DataRow>().Select(r => r["ColumnName"] + ":" + r["DataTypeName"] + ":" + r["Caption"]));
        }
    }
}
