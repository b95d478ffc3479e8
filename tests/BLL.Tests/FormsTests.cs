/*
 * Unit tests for the form engine's model helpers: validation, control-tree search, SQL type
 * mapping, per-control access rules, default values, table naming, external table mapping, the
 * mini model and KPI form detection. Small builders (C, MultiRow, TreeModel, Rule) assemble
 * in-memory Control and Model objects for each test. Tests that call checkAccessControl then read
 * the canView and canEdit flags that the call writes back onto the controls they passed in.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BLL.Forms;
using BLL.Forms.Mini;
using BLL.Process;
using BLL.Workflow;
using EDMs;
using Xunit;

namespace BLL.Tests
{
    public class FormsTests
    {
        /// <summary>
        /// Builds a control whose label repeats its name. The type defaults to single-line text,
        /// and validations stay null unless v is given, so a control built without v carries no
        /// rules.
        /// </summary>
        static Control C(string name, int type = Model.CONTROL_TYPE_TEXT_SINGLE_LINE, string value = null, ValidationCondition v = null)
            => new Control { name = name, label = name, type = type, value = value, validations = v };

        /// <summary>
        /// Each params list becomes one row of the multi-row form, in argument order, so
        /// MultiRow("items", row1, row2) gives a two-row control.
        /// </summary>
        static Control MultiRow(string name, params List<Control>[] rows)
            => new Control { name = name, label = name, type = Model.CONTROL_TYPE_MULTI_ROW, multiRowForm = new MultiRowForm { rows = rows.ToList() } };

        [Fact]
        public void ValidateReportsEveryBrokenRule()
        {
            var required = new ValidationCondition { isRequire = true };
            var range = new ValidationCondition { checkNumber = true, minNumber = 0, maxNumber = 100 };
            var length = new ValidationCondition { checkLen = true, minLen = 3, maxLen = 5 };
            // Passing and failing pairs sit on the bounds. Length 3..5 accepts "abcde" (5) but not
            // "ab" (2). Range 0..100 accepts "100" but not "150", and "abc" fails the range rule
            // because it is not a number. The multi-select drop-down and the file attachment are
            // required but have no value, so both must be reported.
            var controls = new List<Control>
            {
                C("req", value: "", v: required), C("reqOk", value: "x", v: required),
                C("regex", value: "12a", v: new ValidationCondition { regexValidation = true, regex = @"^\d+$" }),
                C("len", value: "ab", v: length), C("lenOk", value: "abcde", v: length),
                C("range", value: "150", v: range), C("notNumber", value: "abc", v: range), C("rangeOk", value: "100", v: range),
                new Control { name = "multi", type = Model.CONTROL_TYPE_DROP_DOWN, validations = required, dropdown = new DropDown { multiSelectDropdown = true } },
                C("file", Model.CONTROL_TYPE_FILE_ATTACHMENT, v: required),
            };

            var result = Model.Validate("t", controls, new Model());

            Assert.False(result.IsValid());
            // Each failing control gives one message, named after the control and listed in the
            // order the controls were given; reqOk, lenOk and rangeOk add nothing.
            Assert.Equal(new[] { "req", "regex", "len", "range", "notNumber", "multi", "file" }, result.Messages.Select(m => m.name));
        }

        [Fact]
        public void MultiRowRowsAreValidatedButOneBlankRowPasses()
        {
            var required = new ValidationCondition { isRequire = true };
            // A single row whose required qty is empty counts as a blank row and is not reported.
            var rows = MultiRow("items", new List<Control> { C("qty", value: "", v: required) });
            Assert.True(Model.Validate("t", new List<Control> { rows }, new Model()).IsValid());

            // With two rows, the filled first row no longer excuses the blank second one.
            rows.multiRowForm.rows = new List<List<Control>> { new List<Control> { C("qty", value: "3", v: required) }, new List<Control> { C("qty", value: "", v: required) } };
            var result = Model.Validate("t", new List<Control> { rows }, new Model());
            // Row errors surface as one message on the multi-row control itself, with the inner
            // control's name inside the error text.
            Assert.Equal("items", result.Messages.Single().name);
            Assert.Contains("qty", result.Messages.Single().error);
        }

        /// <summary>
        /// The page holds a (column colA, caption "Caption A"), group grp holding b, and multi-row
        /// rows whose single row holds group grp2 (with c) and d. This nesting lets one model
        /// exercise group flattening and the search into rows.
        /// </summary>
        static Model TreeModel()
        {
            var inner = new Control { name = "grp2", type = Model.CONTROL_TYPE_GROUP, controlGroup = new ControlGroup { controls = new List<Control> { C("c") } } };
            var group = new Control { name = "grp", type = Model.CONTROL_TYPE_GROUP, controlGroup = new ControlGroup { controls = new List<Control> { C("b") } } };
            var a = C("a"); a.columnName = "colA"; a.label = "Caption A";
            return new Model { pages = new List<Page> { new Page { controls = new List<Control> { a, group, MultiRow("rows", new List<Control> { inner, C("d") }) } } } };
        }

        [Fact]
        public void ControlTreeIsSearchedThroughGroupsAndMultiRowsAndMapsNamesToColumns()
        {
            var model = TreeModel();
            var all = Tables.GetAllControls(model).ToList();

            // Groups are opened into their children, so grp gives b and is not listed itself. A
            // multi-row is listed as one control, and its row contents are left out.
            Assert.Equal(new[] { "a", "b", "rows" }, all.Select(m => m.name));
            // FindControl reaches c through the row of rows and the inner group grp2, and it
            // matches "C" regardless of case.
            Assert.Equal("c", FormModelHelper.FindControl(all, "C").name);
            // The parent lookup returns the multi-row that holds the control, and null for a
            // top-level control such as a.
            Assert.Equal("rows", FormModelHelper.FindParentMultiRowControl(all, "c").name);
            Assert.Null(FormModelHelper.FindParentMultiRowControl(all, "a"));
            // Caption search also ignores case.
            Assert.Equal("a", FormModelHelper.FindControlByCaption(all, "caption a").name);
            // getControlByName also searches inside rows (d) and gives null for an unknown name.
            Assert.Equal("d", Model.getControlByName(all, "d").name);
            Assert.Null(Model.getControlByName(all, "x"));
            var map = FormModelHelper.getColumnMapFromModel(model);
            // Column names use columnName where it is set and the control name otherwise: a maps
            // to colA, while b and rows keep their names.
            Assert.Equal(new[] { "colA", "b", "rows" }, map.Select(m => m.column));
        }

        /// <summary>
        /// The columns are: control type, dataType, MapTypeToSql, MapTypeToSqlTypeName, and
        /// MapTypeToSqlTypeName with the form flag. dataType refines the column (int for numbers,
        /// date for miladi dates) while the type name can stay generic. Date and date-time swap
        /// between the two name variants (nvarchar vs date, datetime2 vs nvarchar(19)). Numbering
        /// has a column but no type name, and a multi-row control maps to null in all three.
        /// </summary>
        [Theory]
        [InlineData(Model.CONTROL_TYPE_NUMBER, null, "decimal(38,6)", "decimal", "decimal")]
        [InlineData(Model.CONTROL_TYPE_NUMBER, "int", "int", "decimal", "decimal")]
        [InlineData(Model.CONTROL_TYPE_DATE, "miladi", "date", "nvarchar", "date")]
        [InlineData(Model.CONTROL_TYPE_DATE_TIME, null, "nvarchar(19)", "datetime2", "nvarchar(19)")]
        [InlineData(Model.CONTROL_TYPE_CALCULATE, "string", "nvarchar(4000)", "nvarchar(4000)", "nvarchar(4000)")]
        [InlineData(Model.CONTROL_TYPE_NUMBERING, null, "nvarchar(1000)", null, null)]
        [InlineData(Model.CONTROL_TYPE_CHECKBOX, null, "bit", "bit", "bit")]
        [InlineData(Model.CONTROL_TYPE_MULTI_ROW, null, null, null, null)]
        public void ControlTypeGivesSqlType(int type, string dataType, string sql, string typeName, string formTypeName)
        {
            var c = new Control { type = type, dataType = dataType };
            Assert.Equal(sql, Model.MapTypeToSql(c));
            Assert.Equal(typeName, Model.MapTypeToSqlTypeName(c));
            Assert.Equal(formTypeName, Model.MapTypeToSqlTypeName(c, true));
        }

        [Fact]
        public void MultiSelectDropDownHasNoColumnOfItsOwn()
        {
            // A multi-select drop-down gets no SQL column and a type name of its own; turning
            // multi-select off gives the plain nvarchar(255) column.
            var c = new Control { type = Model.CONTROL_TYPE_DROP_DOWN, dropdown = new DropDown { multiSelectDropdown = true } };
            Assert.Null(Model.MapTypeToSql(c));
            Assert.Equal("انتخاب چند مقداری", Model.getTypeName(c));
            c.dropdown.multiSelectDropdown = false;
            Assert.Equal("nvarchar(255)", Model.MapTypeToSql(c));
        }

        /// <summary>
        /// Builds one access rule from the enum values, stored as ints in baseon and type.
        /// </summary>
        static AccessInfo Rule(AccessInfo.BaseType on, AccessInfo.Type type)
            => new AccessInfo { baseon = (int)on, type = (int)type };

        [Fact]
        public void AccessRulesNarrowViewAndEditPerControl()
        {
            // amount (150) is the value the two conditional View rules compare against: greater
            // than 100 holds for shown, and greater than 1000 fails for hidden.
            var amount = C("amount", Model.CONTROL_TYPE_NUMBER, "150");
            var roleEdit = new Control { name = "roleEdit", accessControlEdit = true, accessControlEditRoles = new List<int> { 2 } };
            var shown = C("shown"); var hidden = C("hidden");
            shown.access = new List<AccessInfo> { Rule(AccessInfo.BaseType.View, AccessInfo.Type.Allowed) };
            hidden.access = new List<AccessInfo> { Rule(AccessInfo.BaseType.View, AccessInfo.Type.Allowed) };
            shown.access[0].control = hidden.access[0].control = "amount";
            shown.access[0].operand = hidden.access[0].operand = (int)AccessInfo.OperandType.Greater;
            shown.access[0].value = "100"; hidden.access[0].value = "1000";
            var wf = C("wf"); wf.access = new List<AccessInfo> { Rule(AccessInfo.BaseType.WorkflowState, AccessInfo.Type.Prohibited) };
            wf.access[0].roles = new List<int> { 2 };
            var onlyNew = C("onlyNew"); onlyNew.access = new List<AccessInfo> { Rule(AccessInfo.BaseType.Edit, AccessInfo.Type.Prohibited) };
            onlyNew.access[0].formState = AccessInfo.FORMSTATE_NEW;
            var byProcess = C("byProcess");
            var controls = new List<Control> { amount, roleEdit, shown, hidden, wf, onlyNew, byProcess };
            // The process access entry targets byProcess by name with the Hide action.
            var process = new WorkflowHelper.WorkflowAccessModelInfo { accesses = new List<WorkflowHelper.WorkflowAccessInfo> { new WorkflowHelper.WorkflowAccessInfo { name = "byProcess", action = (int)FormAccess.AccessType.Hide } } };

            FormModelHelper.checkAccessControl(controls, new List<int> { 1 }, processAccess: process);

            // With role 1 and no form state, only amount (no rules) and shown (its condition
            // holds) end up both viewable and editable.
            Assert.Equal(new[] { "amount", "shown" }, controls.Where(m => m.canView && m.canEdit).Select(m => m.name));
            // The rest are narrowed one way each: roleEdit, wf and onlyNew stay viewable but not
            // editable, while hidden stays editable but not viewable.
            Assert.True(roleEdit.canView && hidden.canEdit && wf.canView && onlyNew.canView);
            Assert.False(byProcess.canView);

            // Role 2 with the new-record form state makes roleEdit, wf and onlyNew editable on the
            // same control objects.
            FormModelHelper.checkAccessControl(controls, new List<int> { 2 }, formState: AccessInfo.FORMSTATE_NEW);
            Assert.True(roleEdit.canEdit && wf.canEdit && onlyNew.canEdit);
        }

        [Fact]
        public void PageRulesAndProcessForceReachEveryControlOfThePage()
        {
            // The page's rule allows only role 9. Passed through serverModel with role 1, it hides
            // every control on the page, even though the controls carry no rules of their own.
            var page = new Page { controls = new List<Control> { C("a"), C("b") } };
            page.access = new List<AccessInfo> { Rule(AccessInfo.BaseType.WorkflowState, AccessInfo.Type.Allowed) };
            page.access[0].roles = new List<int> { 9 };
            var model = new Model { pages = new List<Page> { page } };

            FormModelHelper.checkAccessControl(page.controls, new List<int> { 1 }, serverModel: model);
            Assert.All(page.controls, m => Assert.False(m.canView));

            // An entry named _force matches no control name yet applies to all of them; with the
            // View action the controls become viewable and read-only.
            var force = new WorkflowHelper.WorkflowAccessModelInfo { accesses = new List<WorkflowHelper.WorkflowAccessInfo> { new WorkflowHelper.WorkflowAccessInfo { name = "_force", action = (int)FormAccess.AccessType.View } } };
            FormModelHelper.checkAccessControl(page.controls, new List<int> { 1 }, processAccess: force);
            Assert.All(page.controls, m => Assert.True(m.canView && !m.canEdit));
        }

        [Fact]
        public void FinalCheckboxLocksASavedRecordExceptForEditRoles()
        {
            // A prevent-edit control holding "true" on a saved row (rowId 5) blocks role 1 with a
            // UserErrorException. Role 2 gets through because it is in accessControlEditRoles, and
            // nothing is blocked once rowId is 0.
            var final = new Control { name = "final", type = Model.CONTROL_TYPE_PREVENT_EDIT, value = "true", rowId = 5, accessControlEditRoles = new List<int> { 2 } };
            Assert.Throws<UserErrorException>(() => FormModelHelper.checkAccessControl(new List<Control> { final }, new List<int> { 1 }));
            FormModelHelper.checkAccessControl(new List<Control> { final }, new List<int> { 2 });
            final.rowId = 0;
            FormModelHelper.checkAccessControl(new List<Control> { final }, new List<int> { 1 });
        }

        [Fact]
        public void NewRecordsGetDefaultsAndOnlyViewableEditableControlsAreKept()
        {
            // d has only a default, t has a default and a typed value, and r sits inside a
            // multi-row row.
            var withDefault = new Control { name = "d", hasDefault = true, defaultValue = "7" };
            var typed = new Control { name = "t", hasDefault = true, defaultValue = "7", value = "3" };
            var rowDefault = new Control { name = "r", hasDefault = true, defaultValue = "x" };
            // Called with false, setValue fills defaults and reaches into multi-row rows as well.
            // t is checked separately through CalcValueIfNeeded, which keeps the typed 3 over the
            // default 7.
            FormModelHelper.setValue(new List<Control> { withDefault, MultiRow("rows", new List<Control> { rowDefault }) }, new tbl_Forms { TableName = "t" }, false);
            typed.CalcValueIfNeeded();
            Assert.Equal(new[] { "7", "x", "3" }, new[] { withDefault.value, rowDefault.value, typed.value });

            // locked is viewable only, and hidden is editable but not viewable. The default "a,,b"
            // is split on commas with the empty entry dropped.
            var locked = new Control { name = "locked", type = Model.CONTROL_TYPE_DROP_DOWN, hasDefault = true, defaultValue = "a,,b", canView = true, dropdown = new DropDown() };
            var hidden = new Control { name = "hidden", canEdit = true };
            var kept = FormModelHelper.filterCanViewAndEdit(new List<Control> { locked, hidden }, null);
            // filterCanViewAndEdit keeps locked and drops hidden, and it fills the drop-down's
            // listValue from the default.
            Assert.Equal("locked", kept.Single().name);
            Assert.Equal(new[] { "a", "b" }, locked.dropdown.listValue);
        }

        [Fact]
        public void FormTablesAreNamedAfterTheFormAndTheirControls()
        {
            // Form 12 gets forms_data_12_ followed by exactly 12 more characters.
            var table = Tables.GetNewTableName(12);
            Assert.Matches(new Regex("^forms_data_12_.{12}$"), table);
            // A multi-row child table appends a hyphen and the control name. Every appended
            // segment is dropped when the root is recovered, so even the grandchild name ending in
            // -items-sub maps back to the form table.
            var child = Tables.getTablenameBaseOnMultiRowForm(table, C("items"));
            Assert.Equal(table + "-items", child);
            Assert.Equal(table, Tables.GetRootTableNameFromChildTableName(child + "-sub"));
            Assert.Equal(table + "-FK", Tables.getForeignKeyNameBaseOnMultiRowForm(table));
        }

        [Fact]
        public void MappedFormUsesTheExternalTableItsIdColumnAndServer()
        {
            // With mapTable enabled and external, the table name, id column and connection string
            // all come from mapTable.
            var model = new Model { mapTable = new MapTable { enable = true, externalTable = true, server = "127.0.0.1", database = "shop", user = "u", pass = "p", tableName = "orders", columnId = "OrderId" } };
            var form = new tbl_Forms { TableName = "forms_data_1_abcdefghijkl" };
            Assert.Equal("orders", Tables.getTableName(form, model));
            Assert.Equal("OrderId", Tables.getColumnIdName(model));
            Assert.Equal("OrderId", model.getColumnId());
            Assert.StartsWith("Data Source=127.0.0.1;Database=shop;User ID=u;Password=p;", model.mapTable.getConnectionString());
            // A plain Model falls back to the form's own TableName and the _id column.
            Assert.Equal(form.TableName, Tables.getTableName(form, new Model()));
            Assert.Equal("_id", new Model().getColumnId());
        }

        [Fact]
        public void MiniModelKeepsEachControlsOwnFields()
        {
            var dd = new Control { name = "dd", type = Model.CONTROL_TYPE_DROP_DOWN, dropdown = new DropDown { items = new List<LabelValue> { new LabelValue { label = "x", value = "1" } } } };
            var model = TreeModel();
            var alert = new Control { name = "al", type = Model.CONTROL_TYPE_ALERT, alert = new BLL.Forms.AlertInfo { expression = "{a} > 1", message = "too big", color = "red" } };
            // The page controls are now a, grp, rows, dd and al, which fixes the indexes read
            // below.
            model.pages[0].controls.Add(dd);
            model.pages[0].controls.Add(alert);
            model.pages[0].controls[2].multiRowForm.emptyRow = new List<Control>();

            var mini = MiniHelper.MapModel(model);

            var controls = mini.pages[0].controls;
            // Each control maps to a mini class matching its type and keeps that type's fields:
            // the drop-down's items, the alert's message, and multi-row rows whose groups keep
            // their children.
            Assert.Equal("1", ((MiniDropdwon)controls[3]).dropdown.items[0].value);
            Assert.Equal("too big", ((MiniAlertInfo)controls[4]).alert.message);
            var row = ((MiniMultiRowFormControl)controls[2]).multiRowForm.rows[0];
            Assert.Equal("c", ((MiniGroupControl)row[0]).controlGroup.controls[0].name);
        }

        [Theory]
        [InlineData(0, false)]
        [InlineData(1, true)]
        [InlineData(4, true)]
        [InlineData(5, false)]
        public void KpiAnalysisFormsAreRecognised(int systemType, bool expected)
        {
            // Among the checked values, 1 and 4 are KPI forms and 0 and 5 are not.
            Assert.Equal(expected, SystemForms.isKpiForm(systemType));
        }
    }
}
