/*
 * Works out which controls of a dynamic form a user may see and edit, fills the controls with
 * values from the database, and serves lookup lists for form fields. Access is decided in layers.
 * checkAccess sets the role-based flags, checkAccessRule narrows them with value, workflow,
 * user-property and form-state rules, and setAccessFromProcess applies per-control workflow
 * overrides. Page and group restrictions then flow down through setOverallAccess.
 * getBindedValueModel chains access checking and bindValue, which reads the main row, recurses
 * into multi-row child tables, and resolves lookups through getBindedValueLookup, getList and
 * getDataFromLocalTables. Most methods change the passed Control objects in place rather than
 * returning new ones.
 */
using BLL.Security;
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using BLL.Workflow;
using System.Data.Entity.Core.EntityClient;
using System.Data;
using Newtonsoft.Json.Linq;

namespace BLL.Forms
{
    /// <summary>
    /// Static helpers only; nothing is kept between calls, so all state lives in the Control lists
    /// the callers pass in.
    /// </summary>
    public class FormModelHelper
    {
        /// <summary>
        /// Evaluates access for every control in the list in place, then applies page-level access
        /// when a server model is given. forceAccess grants full access and skips every rule,
        /// process override and multi-row recursion. withValue turns the value-based rules on or
        /// off. ParentControls lets rules inside a multi-row row read fields of the enclosing form.
        /// </summary>
        public static void checkAccessControl(List<Control> controls, List<int> userRoles, bool forceAccess = false, List<UsersProperty> props = null, Model serverModel = null, bool withValue = true
            , List<Control> ParentControls = null, WorkflowHelper.WorkflowAccessModelInfo processAccess = null, int formState = AccessInfo.FORMSTATE_EDIT)
        {
            foreach (var c in controls)
            {
                checkPreventEditType(c, userRoles);
                // Must run before checkAccessRule, because it resets canEdit and canView to true
                // and the later rule steps can only narrow those flags.
                checkAccess(c, userRoles, forceAccess);
                if (!forceAccess)
                {
                    checkAccessRule(c, userRoles, props, controls, withValue, ParentControls, formState);
                    setAccessFromProcess(processAccess, c);

                    if (c.type == Model.CONTROL_TYPE_MULTI_ROW)
                    {
                        if (c.multiRowForm.rows?.Count() > 0)
                        {
                            // Only the first row of a multi-row control is checked, with the
                            // current list passed as parent controls. serverModel is null here, so
                            // the page pass runs once, at the top level only.
                            checkAccessControl(c.multiRowForm.rows?.FirstOrDefault(), userRoles, forceAccess, props, null, true, controls);
                        }
                    }
                }

            }


            serverModel?.pages.ForEach(page =>
            {
                var c = new Control { access = page.access, canEdit = true, canView = true };
                FormModelHelper.checkAccessRule(c, userRoles, props, controls, withValue, ParentControls, formState);
                setOverallAccess(c, page.controls, userRoles, props, controls, withValue, forceAccess, controls, processAccess);
            });
        }

        /// <summary>
        /// Locks a saved record once its prevent-edit control holds "true". It applies only when
        /// rowId is above 0, so new records are never blocked. The user passes if any role appears
        /// in the control's edit roles or in the roles of a workflow-state access rule. Otherwise a
        /// UserErrorException stops the whole access check.
        /// </summary>
        public static void checkPreventEditType(Control control, List<int> userRoles)
        {
            if (control.type == Model.CONTROL_TYPE_PREVENT_EDIT && control.value == "true" && control.rowId > 0)
            {
                var haveRoleEdit = control.accessControlEditRoles.Intersect(userRoles).Any();
                var haveAccessRoleEdit = control.access?.Where(m => m.baseon == (int)AccessInfo.BaseType.WorkflowState).SelectMany(m => m.roles).Intersect(userRoles).Any() == true;
                if (!haveRoleEdit && !haveAccessRoleEdit)
                {
                    throw new Process.UserErrorException("فرم در حالت نهایی قرار گرفته است و امکان ویرایش یا حذف آن وجود ندارد");
                }
            }
        }

        private static void setAccessFromProcess(WorkflowHelper.WorkflowAccessModelInfo processAccess, Control control)
        {
            // An entry named "_force" matches any control, and the first matching entry in list
            // order wins. No matching entry leaves the flags untouched.
            var controlAccess = processAccess?.accesses.FirstOrDefault(m => m.name == control.name || m.name == "_force");
            if (controlAccess != null)
            {
                // View keeps the current canView but removes editing. Hide removes both. Edit
                // leaves both flags as the earlier checks set them, so a process can never widen
                // access.
                if (controlAccess.action == (int)FormAccess.AccessType.View)
                {
                    control.canView = control.canView;
                    control.canEdit = false;
                }

                if (controlAccess.action == (int)FormAccess.AccessType.Hide)
                {
                    control.canView = false;
                    control.canEdit = false;
                }

                if (controlAccess.action == (int)FormAccess.AccessType.Edit)
                {
                    control.canView = control.canView;
                    control.canEdit = control.canEdit;
                }
            }
        }

        /// <summary>
        /// Pushes a parent's (page, group or multi-row) restrictions down to its children,
        /// recursing through groups and the first row of multi-row controls. The children's flags
        /// change, and so does the same-named control in AllControls, so the flat list matches the
        /// page tree.
        /// </summary>
        private static void setOverallAccess(Control rootControl, List<Control> innerControl, List<int> userRoles, List<UsersProperty> props, List<Control> AllControls, bool withValue, bool forceAccess,
            List<Control> ParentControls = null, WorkflowHelper.WorkflowAccessModelInfo processAccess = null)
        {
            innerControl?.ForEach(childControl =>
            {
                if (forceAccess == true)
                {
                    childControl.canEdit = true;
                    childControl.canView = true;
                    return;
                }

                // Only a restricted parent changes anything. When it does, the child takes both of
                // the parent's flags as they are.
                if (rootControl.canEdit == false || rootControl.canView == false)
                {
                    var serverControl = AllControls.FirstOrDefault(m => m.name == childControl.name);
                    if (serverControl != null && rootControl.canView == false)
                        serverControl.canView = false;
                    if (serverControl != null && rootControl.canEdit == false)
                        serverControl.canEdit = false;

                    childControl.canView = rootControl.canView;
                    childControl.canEdit = rootControl.canEdit;
                }



                if (childControl.type == Model.CONTROL_TYPE_GROUP)
                {
                    setAccessFromProcess(processAccess, childControl);
                    // Nested calls do not pass processAccess, so process overrides are applied
                    // only to groups and multi-rows found directly under this level.
                    setOverallAccess(childControl, childControl.controlGroup.controls, userRoles, props, AllControls, withValue, forceAccess, ParentControls);
                }

                if (childControl.type == Model.CONTROL_TYPE_MULTI_ROW)
                {
                    setAccessFromProcess(processAccess, childControl);
                    var emptyRow = childControl.multiRowForm.rows?.FirstOrDefault();
                    setOverallAccess(childControl, emptyRow, userRoles, props, AllControls, withValue, forceAccess, ParentControls);

                    // Groups inside the first row are walked twice: once with the group as parent
                    // and once with this method's root. The outer root's restriction therefore
                    // also reaches controls nested in row groups.
                    childControl.multiRowForm.rows?.FirstOrDefault()?.Where(m => m.type == Model.CONTROL_TYPE_GROUP).ToList().ForEach(item =>
                    {
                        setOverallAccess(item, item.controlGroup.controls, userRoles, props, AllControls, withValue, forceAccess, ParentControls);
                        setOverallAccess(rootControl, item.controlGroup.controls, userRoles, props, AllControls, withValue, forceAccess, ParentControls);
                    });
                }
            });
        }

        /// <summary>
        /// Resets the control to fully open, then narrows each flag that has role checking switched
        /// on. justAddRecord is the reverse: it becomes true only for a matching role.
        /// </summary>
        private static void checkAccess(Control control, List<int> userRoles, bool forceAccess)
        {
            control.canEdit = true;
            control.canView = true;
            control.justAddRecord = false;

            if (forceAccess == true)
            {
                return;
            }


            if (control.accessControlEdit)
            {
                // A null role list gives a null count, and null > 0 is false, so the flag is
                // denied.
                control.canEdit = control.accessControlEditRoles?.Count(m => userRoles.Contains(m)) > 0;
            }
            if (control.accessControlJustNewRecord)
            {
                control.justAddRecord = control.accessControlJustNewRecordRoles?.Count(m => userRoles.Contains(m)) > 0;
            }

            if (control.accessControlView)
            {
                control.canView = control.accessControlViewRoles?.Count(m => userRoles.Contains(m)) > 0;
            }
        }

        /// <summary>
        /// Sorts the control's rules into four kinds by baseon: field value, workflow state,
        /// user-property result and form state. Each kind with at least one rule is combined into
        /// the flags with AND. Within a kind, Allowed rules gate canView and Prohibited rules gate
        /// canEdit. If a kind has any rule of that type, at least one of them must match, or the
        /// flag turns false.
        /// </summary>
        private static void checkAccessRule(Control control, List<int> userRoles, List<UsersProperty> props, List<Control> controls, bool withValue,
            List<Control> ParentControls = null, int _formState = AccessInfo.FORMSTATE_EDIT)
        {


            if (control.access != null)
            {
                var accessView = control.access.Where(m => m.baseon == (int)AccessInfo.BaseType.View).ToList();
                var accessEdit = control.access.Where(m => m.baseon == (int)AccessInfo.BaseType.Edit).ToList();
                var accessWF = control.access.Where(m => m.baseon == (int)AccessInfo.BaseType.WorkflowState).ToList();
                var accessResult = control.access.Where(m => m.baseon == (int)AccessInfo.BaseType.Result).ToList();


                // Value-based rules are skipped when withValue is false, which is how callers
                // evaluate access without the field contents.
                if (accessView.Count > 0 & withValue)
                {
                    var isprohibitedViewValue = accessView.Where(m => m.type == (int)AccessInfo.Type.Allowed).Any();
                    var isprohibitedEditValue = accessView.Where(m => m.type == (int)AccessInfo.Type.Prohibited).Any();

                    // Tests one value rule against the current value of the control it names,
                    // using operand on value (and values for In). It optionally combines that with
                    // a second test using operand2 on value2, joined by and/or.
                    Func<AccessInfo, bool> check = (AccessInfo m) =>
                    {
                        // The named control is looked up among the sibling controls first, then
                        // among the parent controls, so a rule inside a multi-row row can refer to
                        // a field of the main form. If neither has it, the rule does not match.
                        var formControl = controls?.FirstOrDefault(v => v.name == m.control) ?? ParentControls?.FirstOrDefault(v => v.name == m.control);
                        if (formControl == null)
                            return false;

                        var compare = string.Compare(formControl.value, m.value, formControl.type == Model.CONTROL_TYPE_NUMBER);
                        // For operands numbered 2 and up, both sides are left-padded with zeros to
                        // nine characters and compared as strings. For example, "9" becomes
                        // "000000009" and "10" becomes "000000010", so 9 sorts below 10.
                        if (m.operand >= 2)
                        {
                            compare = string.Compare(("000000000" + formControl.value).Substring(formControl.value?.Length ?? 0), ("000000000" + m.value).Substring(m.value?.Length ?? 0));
                        }

                        var compare1 = string.Compare(formControl.value, m.value2, formControl.type == Model.CONTROL_TYPE_NUMBER);
                        if (m.operand >= 2)
                        {
                            compare1 = string.Compare(("000000000" + formControl.value).Substring(formControl.value?.Length ?? 0), ("000000000" + m.value2).Substring(m.value2?.Length ?? 0));
                        }
                        decimal fValue = 0, tValue = 0, tValue2 = 0;
                        bool ok = false, ok2 = false;
                        // When the field value and the rule value both parse as decimals, a
                        // numeric comparison replaces the string result and gives exactly -1, 0 or
                        // 1. For example, "9" against "10.0" gives -1.
                        var ok3 = decimal.TryParse(formControl.value, out fValue);
                        ok = decimal.TryParse(m.value, out tValue);
                        ok2 = decimal.TryParse(m.value2, out tValue2);
                        if (ok3 && ok)
                            compare = fValue == tValue ? 0 : (fValue > tValue ? 1 : -1);
                        if (ok3 && ok2)
                            compare1 = fValue == tValue2 ? 0 : (fValue > tValue2 ? 1 : -1);


                        bool result = false;
                        switch (m.operand)
                        {
                            case (int)AccessInfo.OperandType.Equal: result = compare == 0; break;
                            case (int)AccessInfo.OperandType.Notequal: result = compare != 0; break;
                            case (int)AccessInfo.OperandType.Greater: result = compare == 1; break;
                            case (int)AccessInfo.OperandType.Greater_equal: result = compare >= 0; break;
                            case (int)AccessInfo.OperandType.Less: result = compare == -1; break;
                            case (int)AccessInfo.OperandType.Less_equal: result = compare <= 0; break;
                            case (int)AccessInfo.OperandType.In: result = m.values?.Contains(formControl?.value) ?? false; break;

                            default: result = formControl.value.Equals(m.value); break;
                        }

                        // With NotExist the first test alone decides. Otherwise the second test on
                        // value2 is combined with it using AND or OR.
                        if (m.and != (int)AccessInfo.AndType.NotExist)
                        {
                            bool result2 = false;
                            switch (m.operand2)
                            {
                                case (int)AccessInfo.OperandType.Equal: result2 = compare1 == 0; break;
                                case (int)AccessInfo.OperandType.Notequal: result2 = compare1 != 0; break;
                                case (int)AccessInfo.OperandType.Greater: result2 = compare1 == 1; break;
                                case (int)AccessInfo.OperandType.Greater_equal: result2 = compare1 >= 0; break;
                                case (int)AccessInfo.OperandType.Less: result2 = compare1 == -1; break;
                                case (int)AccessInfo.OperandType.Less_equal: result2 = compare1 <= 0; break;
                                case (int)AccessInfo.OperandType.In: result2 = m.values2?.Contains(formControl?.value) ?? false; break;

                                default: result2 = formControl.value.Equals(m.value2); break;
                            }

                            if (m.and == (int)AccessInfo.AndType.And)
                                result &= result2;
                            if (m.and == (int)AccessInfo.AndType.Or)
                                result |= result2;
                        }

                        return result;
                    };

                    // With no Allowed value rules, viewing is left as it is. With any, at least
                    // one must pass check. Prohibited value rules gate editing in the same way.
                    var haveRoleProhibitedView = !isprohibitedViewValue || accessView.Where(m => m.type == (int)AccessInfo.Type.Allowed && check(m)).Any();
                    var haveRoleProhibitedEdit = !isprohibitedEditValue || accessView.Where(m => m.type == (int)AccessInfo.Type.Prohibited && check(m)).Any();

                    control.canView = (control.canView && haveRoleProhibitedView);
                    control.canEdit = (control.canEdit && haveRoleProhibitedEdit);
                }



                if (accessWF.Count > 0)
                {
                    var isprohibitedViewWF = accessWF.Where(m => m.type == (int)AccessInfo.Type.Allowed).Any();
                    var isprohibitedEditWF = accessWF.Where(m => m.type == (int)AccessInfo.Type.Prohibited).Any();

                    // A workflow rule matches when its roles share at least one id with the user's
                    // roles. A null role list never matches.
                    var haveRoleProhibitedViewWF = !isprohibitedViewWF || accessWF.Where(m => m.type == (int)AccessInfo.Type.Allowed && m.roles?.Intersect(userRoles).Any() == true).Any();
                    var haveRoleProhibitedEditWF = !isprohibitedEditWF || accessWF.Where(m => m.type == (int)AccessInfo.Type.Prohibited && m.roles?.Intersect(userRoles).Any() == true).Any();

                    control.canView = (control.canView && haveRoleProhibitedViewWF);
                    control.canEdit = (control.canEdit && haveRoleProhibitedEditWF);
                }

                if (accessResult.Count > 0)
                {
                    var isprohibitedViewWF = accessResult.Where(m => m.type == (int)AccessInfo.Type.Allowed).Any();
                    var isprohibitedEditWF = accessResult.Where(m => m.type == (int)AccessInfo.Type.Prohibited).Any();

                    // A result rule matches when the user property whose Key equals the rule's
                    // variable has a Value containing the rule's value. A missing property or a
                    // null props list never matches.
                    var haveRoleProhibitedViewWF = !isprohibitedViewWF || accessResult.Where(m => m.type == (int)AccessInfo.Type.Allowed && props?.FirstOrDefault(v => v.Key == m.variable)?.Value.Contains(m.value) == true).Any();
                    var haveRoleProhibitedEditWF = !isprohibitedEditWF || accessResult.Where(m => m.type == (int)AccessInfo.Type.Prohibited && props?.FirstOrDefault(v => v.Key == m.variable)?.Value.Contains(m.value) == true).Any();

                    control.canView = (control.canView && haveRoleProhibitedViewWF);
                    control.canEdit = (control.canEdit && haveRoleProhibitedEditWF);
                }
                if (accessEdit.Count > 0)
                {
                    var isprohibitedViewWF = accessEdit.Where(m => m.type == (int)AccessInfo.Type.Allowed).Any();
                    var isprohibitedEditWF = accessEdit.Where(m => m.type == (int)AccessInfo.Type.Prohibited).Any();
                    // Any form state other than the edit state is treated as a new record, so
                    // those rules match against FORMSTATE_NEW.
                    var isFormEdit = _formState == AccessInfo.FORMSTATE_EDIT;


                    var haveRoleProhibitedViewWF = !isprohibitedViewWF || accessEdit.Where(m => m.type == (int)AccessInfo.Type.Allowed && ((isFormEdit && m.formState == AccessInfo.FORMSTATE_EDIT) || (!isFormEdit && m.formState == AccessInfo.FORMSTATE_NEW))).Any();
                    var haveRoleProhibitedEditWF = !isprohibitedEditWF || accessEdit.Where(m => m.type == (int)AccessInfo.Type.Prohibited && ((isFormEdit && m.formState == AccessInfo.FORMSTATE_EDIT) || (!isFormEdit && m.formState == AccessInfo.FORMSTATE_NEW))).Any();

                    control.canView = (control.canView && haveRoleProhibitedViewWF);
                    control.canEdit = (control.canEdit && haveRoleProhibitedEditWF);
                }
            }
        }

        /// <summary>
        /// Shrinks a control list to what a user may submit. It recurses into the first row of each
        /// multi-row control and replaces that row with its filtered version. Controls that are
        /// visible and editable are returned.
        /// </summary>
        public static List<Control> filterCanViewAndEdit(List<Control> serverControls, security_Users user)
        {
            serverControls.Where(m => m.type == Model.CONTROL_TYPE_MULTI_ROW).ToList().ForEach(m =>
            {
                if (m.multiRowForm.rows?.Count() > 0)
                {
                    m.multiRowForm.rows[0] = filterCanViewAndEdit(m.multiRowForm.rows[0], user);
                }
            });

            // On a new record (rowId 0), a locked control with a non-empty default is unlocked and
            // pre-filled. This lets default values pass the filter and reach the saved row.
            serverControls.Where(m => m.rowId == 0 && !m.canEdit && !string.IsNullOrEmpty(m.defaultValue) && m.hasDefault).ToList().ForEach(m =>
            {
                m.canEdit = true;
                m.value = m.defaultValue;
                // For drop-downs, a default like "1,,3" becomes the selected list ["1","3"],
                // because empty entries are dropped.
                if (m.type == Model.CONTROL_TYPE_DROP_DOWN)
                    m.dropdown.listValue = m.defaultValue?.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
            });

            return serverControls.Where(m => m.canView && m.canEdit).ToList();
        }

        /// <summary>
        /// Applies defaults and auto-increment values before a form is filled. For a multi-row
        /// control it handles the controls of the first row against the child table and skips the
        /// multi-row control itself.
        /// </summary>
        public static void setValue(List<Control> controls, tbl_Forms form, bool fromEditor)
        {
            foreach (var c in controls)
            {
                var tableName = form.TableName;
                if (c.type == Model.CONTROL_TYPE_MULTI_ROW && c.multiRowForm.rows?.Count() > 0)
                {
                    foreach (var innerControl in c.multiRowForm.rows[0])
                    {
                        SetValueImp(innerControl, Tables.getTablenameBaseOnMultiRowForm(tableName, c), fromEditor);
                    }

                    continue;
                }
                SetValueImp(c, tableName, fromEditor);
            }
        }

        /// <summary>
        /// A default value is copied first. For auto-increment controls it is then replaced by the
        /// next number from the table, and the control is editable only when fromEditor is true.
        /// </summary>
        private static void SetValueImp(Control c, string tableName, bool fromEditor)
        {
            if (c == null)
                return;

            if (c.hasDefault)
            {
                c.value = c.defaultValue;
            }

            if (c.validations?.autoIncrement == true)
            {
                c.value = c.validations.autoIncrementSeed.ToString();
                using (var db = new DashboardAppDataEntities())
                {
                    // Takes the column's highest integer value plus one: a column whose max is 41
                    // gives "42". An empty table gives NULL, so the configured seed is used.
                    c.value = db.Database.SqlQuery<int?>(string.Format("select max(cast([{0}] as int)) + 1 from [{1}]", c.columnName, tableName)).FirstOrDefault()?.ToString()
                        ?? c.validations.autoIncrementSeed.ToString();
                    c.canEdit = fromEditor;
                }
            }
        }

        /// <summary>
        /// Searches controls by name, ignoring case, depth first. Top-level groups are not entered.
        /// Inside a multi-row control, the first row's groups are replaced by their child controls,
        /// so names nested one group deep in a row are found.
        /// </summary>
        public static Control FindControl(List<Control> list, string name)
        {
            if (list == null)
                return null;

            foreach (var c in list)
            {
                if (c.name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return c;
                }
                else if (c.type == Model.CONTROL_TYPE_MULTI_ROW)
                {
                    var rows = c.multiRowForm.rows.FirstOrDefault();
                    List<Control> rowsFlat = new List<Control>();
                    // Assumes the multi-row control has at least one row, because
                    // rows.FirstOrDefault() is used without a null check before the loop.
                    rows.ForEach(r =>
                    {
                        if (r.type == Model.CONTROL_TYPE_GROUP)
                        {
                            if (r.controlGroup?.controls != null)
                                rowsFlat.AddRange(r.controlGroup.controls);
                            return;
                        }
                        rowsFlat.Add(r);
                    });
                    var res = FindControl(rowsFlat, name);
                    if (res != null)
                        return res;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the multi-row control that contains the named control, or null if the name is at
        /// top level or not found. For [A, M] where M's first row is [B, group{C}], "C" and "B"
        /// return M and "A" returns null.
        /// </summary>
        public static Control FindParentMultiRowControl(List<Control> list, string name)
        {
            if (list == null)
                return null;

            foreach (var c in list)
            {
                // A top-level match ends the search at once with null, even if a later multi-row
                // also holds that name.
                if (c.name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return null;
                }
                else if (c.type == Model.CONTROL_TYPE_MULTI_ROW)
                {
                    var rows = c.multiRowForm.rows.FirstOrDefault();
                    List<Control> rowsFlat = new List<Control>();
                    for (int i = 0; i < rows.Count; i++)
                    {
                        var r = rows[i];
                        if (r.type == Model.CONTROL_TYPE_GROUP)
                        {
                            if (r.controlGroup?.controls != null && FindControl(r.controlGroup.controls, name) != null)
                                return c;
                            continue;
                        }
                        rowsFlat.Add(r);
                    }
                    var res = FindControl(rowsFlat, name);
                    if (res != null)
                        return c;
                }

            }

            return null;
        }

        /// <summary>
        /// Same depth-first search as FindControl, but it matches on label and searches the first
        /// row of a multi-row control as it stands, without flattening groups.
        /// </summary>
        public static Control FindControlByCaption(List<Control> list, string name)
        {
            if (list == null)
                return null;

            foreach (var c in list)
            {
                if (c.label.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return c;
                }
                else if (c.type == Model.CONTROL_TYPE_MULTI_ROW)
                {
                    var rows = c.multiRowForm.rows.FirstOrDefault();
                    var res = FindControlByCaption(rows, name);
                    if (res != null)
                        return res;
                }
            }

            return null;
        }

        /// <summary>
        /// Links a control name to its database column and control type. It is used to turn
        /// bracketed column tokens in formulas back into controls.
        /// </summary>
        public class ColumnMapInfo
        {
            public string name { get; set; }
            public string column { get; set; }
            public int type { get; set; }

        }

        public static List<ColumnMapInfo> getColumnMapFromModel(Model model)
        {

            // The column falls back to the control name when no column name is set.
            return Tables.GetAllControls(model).Select(m =>
                 new ColumnMapInfo()
                 {
                     name = m.name,
                     column = string.IsNullOrEmpty(m.columnName) ? m.name : m.columnName
                    ,
                     type = m.type
                 }
            ).ToList();
        }

        /// <summary>
        /// Builds the column map from the form definition and stores it as JSON on the form row
        /// through the given context. Once stored, it is reused as is and rebuilt only when
        /// ColumnNameMap is null.
        /// </summary>
        public static List<ColumnMapInfo> getColumnMapFromDb(tbl_Forms form, DashboardAppDataEntities db)
        {
            if (form.ColumnNameMap == null)
            {
                var model = JsonConvert.DeserializeObject<Model>(form.Detail);
                form.ColumnNameMap = JsonConvert.SerializeObject(getColumnMapFromModel(model));
                db.SaveChanges();
            }
            return JsonConvert.DeserializeObject<List<ColumnMapInfo>>(form.ColumnNameMap);
        }

        /// <summary>
        /// Builds the form model for one record. It deserializes the definition, evaluates access
        /// for the user and process, prepares multi-row templates, reads the record's values, and
        /// keeps only saved child rows.
        /// </summary>
        public static Model getBindedValueModel(tbl_Forms form, security_Users user, int rowId, bool accessWithValue = true
            , bool isRoot = false, WorkflowHelper.WorkflowAccessModelInfo processAccess = null)
        {
            var model = JsonConvert.DeserializeObject<Model>(form.Detail);
            var allControls = Tables.GetAllControls(model).ToList();
            var roles = user.security_Roles.Select(m => m.Id).ToList();
            var props = Users.GetUserProperties(user, true);
            checkAccessControl(allControls, roles, false, props, model, accessWithValue, null, processAccess);
            allControls.Where(m => m.type == Model.CONTROL_TYPE_MULTI_ROW).ToList().ForEach(
                m =>
                {
                    // Every multi-row control keeps at least one row entry, so emptyRow and the
                    // first-row logic elsewhere always have something to work with.
                    if (!m.multiRowForm.rows.Any())
                    {
                        m.multiRowForm.rows?.Add(null);
                    }
                    m.multiRowForm.pageSize = 10;
                    // The JSON round trip makes emptyRow a separate deep copy of the first row, so
                    // filling rows later cannot change the template sent to the client.
                    m.multiRowForm.emptyRow = JsonConvert.DeserializeObject<List<Control>>(JsonConvert.SerializeObject(m.multiRowForm?.rows?.FirstOrDefault()));
                    // For add-only users, every control in every existing row, including group
                    // children, is made read-only, while emptyRow stays editable for new rows.
                    if (m.justAddRecord)
                    {
                        m.multiRowForm?.rows?.ForEach(r => r?.ForEach(x => { x.canEdit = false; x.controlGroup?.controls?.ForEach(a => a.canEdit = false); }));
                    }
                }
                );

            var tableName = Tables.getTableName(form, model);
            model?.pages?.ForEach(p =>
             {
                 // Each page's groups are flattened one level so bindValue gets the leaf controls.
                 // A missing record throws only when isRoot is true.
                 bindValue(p.controls.SelectMany(x => x.controlGroup?.controls ?? new List<Control>() { x }).ToList(), tableName, rowId, model, isRoot);

             });

            allControls.Where(m => m.type == Model.CONTROL_TYPE_MULTI_ROW).ToList().ForEach(
                m =>
                {
                    // Drops rows whose first control has no positive rowId, which removes unsaved
                    // template rows and leaves only rows read from the database.
                    m.multiRowForm.rows = m.multiRowForm.rows.Where(r => r.FirstOrDefault()?.rowId > 0).ToList();
                }
                );
        
            return model;
        }

        /// <summary>
        /// Fetches label/value pairs for a formula over a form's table. Bracketed tokens that refer
        /// to form-lookup columns are turned into joins against the lookup forms, and the where
        /// clauses are joined with " and ".
        /// </summary>
        public static List<LabelValue> getList(string tableName, string formula, string query, List<string> where, string idColumn, bool needBrace, List<ColumnMapInfo> map, Model model)
        {
            using (var db = new DashboardAppDataEntities())
            {
                // A formula "[code] + [city]" gives the tokens "[code]" and "[city]". Each is
                // matched to the column map by its bracketed column, and only form-lookup columns
                // are kept.
                var columns = new Regex(@"\[.*?\]").Matches(formula).Cast<Match>().Select(m => m.Value).ToList()
                    .Select(f => map.FirstOrDefault(m => "[" + m.column + "]" == f)).Where(m => m.type == Model.CONTROL_TYPE_FORM_LOOKUP).ToList();

                List<JoinInfo> joinInfo = null;

                if (columns.Any())
                {
                    joinInfo = columns.Select(c =>
                    {
                        var control = Tables.GetAllControls(model).FirstOrDefault(m => m.name == c.name);
                        var fm = db.tbl_Forms.FirstOrDefault(m => m.Id == control.formLookup.form);
                        var keyFormula = control.formLookup.keyFormula;
                        if (string.IsNullOrEmpty(keyFormula))
                        {
                            // Without a key formula, the lookup's first key control on the target
                            // form supplies a single bracketed column.
                            var selectedName = control.formLookup?.keyControls.FirstOrDefault();
                            var o = Tables.GetAllControls(JsonConvert.DeserializeObject<Model>(fm.Detail)).FirstOrDefault(m => m.name == selectedName);
                            keyFormula = "[" + o.columnName + "]";
                        }
                        return new JoinInfo() { form = fm, formula = keyFormula, column = c.column };
                    }).ToList();
                }

                // The formula serves as both key and label and is passed without extra brackets,
                // so it may be any SQL expression.
                return getDataFromLocalTables(tableName, formula, formula, query, string.Join(" and ", where), idColumn, true, "_id", false, joinInfo);
            }
        }

        /// <summary>
        /// One join to a lookup form. index gives the alias [dsN], formula is the key expression on
        /// the target table, and column is the local column holding the target row's _id.
        /// </summary>
        public class JoinInfo
        {
            public tbl_Forms form { get; set; }
            public string formula { get; set; }
            public int index { get; set; }
            public string column { get; internal set; }
        }

        /// <summary>
        /// Runs a top-50 distinct search and returns value, label and optional id for each row.
        /// When JoinInfo is given, the whole statement is rebuilt as a join query over the root
        /// table and its lookup tables.
        /// </summary>
        public static List<LabelValue> getDataFromLocalTables(string TableName, string remoteColumnKey, string remoteColumnLabel, string q, string extWhere = "", string alias = "", bool getId = true,
             string idColumn = "_id", bool needBrace = true, List<JoinInfo> JoinInfo = null, List<SqlParameter> sqlParams = null)
        {
            var text = "";

            if (!string.IsNullOrEmpty(q))
            {

                string remoteKey = "[" + remoteColumnKey?.Trim() + "]";
                string remoteLabel = "[" + remoteColumnLabel?.Trim() + "]";
                if (!needBrace)
                {
                    remoteKey = remoteColumnKey?.Trim();
                    remoteLabel = remoteColumnLabel?.Trim();
                }
                // Folds several Arabic letter variants onto one form each and trims the text. The
                // same folding is applied to the column in SQL, so both sides compare in the same
                // letter forms.
                q = q.Replace('ي', 'ی')
                       .Replace('إ', 'ا')
                       .Replace('ؤ', 'و')
                       .Replace('أ', 'ا')
                       .Replace('ک', 'ك')
                       .Trim();
                // A new list is made so the caller's parameter list is not changed by adding
                // @searchText.
                sqlParams = new List<SqlParameter>(sqlParams ?? new List<SqlParameter>());
                // Wildcards on both sides make this a contains search: "abc" becomes "%abc%".
                sqlParams.Add(new SqlParameter("@searchText", "%" + q + "%"));
                var whereKey = "REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(" + remoteKey + ",N'ي',N'ی'),N'إ',N'ا'),N'ؤ',N'و'),N'أ',N'ا'),N'ک',N'ك') LIKE @searchText";
                var whereLabel = "REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(" + remoteLabel + ",N'ي',N'ی'),N'إ',N'ا'),N'ؤ',N'و'),N'أ',N'ا'),N'ک',N'ك') LIKE @searchText";

                text = string.Format(" where ({0} OR {1})", whereKey, whereLabel);
            }
            if (!string.IsNullOrEmpty(extWhere))
            {
                text += (string.IsNullOrEmpty(text) ? " where " : " and ") + extWhere;
            }

            // {4} is placed after the table name as a table alias. The id column is appended only
            // when getId is true, because the reader reads column 2 only in that case.
            var sql = string.Format(@"Select distinct top 50  [{0}] as rKey, [{1}] {5} from [{2}] {4} {3}", remoteColumnKey, remoteColumnLabel, TableName, text, alias, (getId ? ", [" + idColumn + "]" : ""));
            if (!needBrace)
            {
                sql = string.Format(@"Select distinct top 50  {0} as rKey, {1} {5} from [{2}] {4} {3}", remoteColumnKey, remoteColumnLabel, TableName, text, alias, (getId ? ", [" + idColumn + "]" : ""));
            }
            if (JoinInfo != null)
            {
                // Select is used only for its side effect of numbering each join, and ToList
                // forces it to run.
                JoinInfo.Select((m, i) =>
                {
                    m.index = i;
                    return 0;

                }).ToList();
                // Tokens that are not join columns get the "root." prefix. A join column is
                // replaced by its key formula with each token prefixed by its alias. For example,
                // "[title] + [city]", with city joined at index 0 on "[name]", becomes
                // "root.[title] + [ds0].[name]".
                remoteColumnKey = Regex.Replace(remoteColumnKey, @"\[.*?\]", (m) =>
                {
                    var column = JoinInfo.FirstOrDefault(j => "[" + j.column + "]" == m.Value);
                    if (column == null)
                        return "root." + m.Value;

                    if (string.IsNullOrEmpty(column.formula))
                    {
                        var model = JsonConvert.DeserializeObject<Model>(column.form.Detail);

                        var o = Tables.GetAllControls(model).FirstOrDefault(mx => mx.name == column.column);
                        column.formula = "[" + o.columnName + "]";
                    }

                    return Regex.Replace(column.formula, @"\[.*?\]", (innerMatch) => string.Format("[ds{0}].{1}", column.index, innerMatch.Value));

                });

                // Each lookup is an inner join on the target's _id, so root rows whose lookup
                // target is missing drop out of the results.
                var join = JoinInfo.Select(m => string.Format("inner join {0} as [ds{1}] on [ds{2}]._id = root.[{3}]", m.form.TableName, m.index, m.index, m.column)).ToList();
                var txt = "";


                if (!string.IsNullOrEmpty(q))
                {
                    q = q.Replace('ي', 'ی')
                           .Replace('إ', 'ا')
                           .Replace('ؤ', 'و')
                          .Replace('أ', 'ا')
                             .Replace('ک', 'ك')
                           .Trim();
                    string whereKey = "REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(" + remoteColumnKey + ",N'ي',N'ی'),N'إ',N'ا'),N'ؤ',N'و'),N'أ',N'ا'),N'ک',N'ك') LIKE @searchText";

                    txt = "where " + whereKey;
                }

                if (!string.IsNullOrEmpty(extWhere))
                {
                    extWhere = Regex.Replace(extWhere, @"\[.*?\]", (m) => "root." + m.Value);
                    txt += (string.IsNullOrEmpty(txt) ? " where " : " and ") + extWhere;
                }

                // Replaces the plain query built above. The rewritten key is selected twice, so
                // label and value are the same, and root._id is selected as the id.
                sql = "select " + remoteColumnKey + ", " + remoteColumnKey + ", root._id from " + TableName + " as root " + string.Join(" ", join) + " " + txt;

            }


            // Reads through a direct ADO.NET connection using the Entity Framework context's
            // connection string.
            using (SqlConnection connection = new SqlConnection(new DashboardAppDataEntities().Database.Connection.ConnectionString))
            {
                connection.Open();
                SqlCommand command = new SqlCommand(sql, connection);
                if (sqlParams?.Count > 0)
                    command.Parameters.AddRange(sqlParams.ToArray());

                List<LabelValue> res = new List<LabelValue>();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Columns are read by position: 0 is the value, 1 the label, and 2 the id
                        // when requested.
                        var l = new LabelValue() { label = reader[1].ToString(), value = reader[0].ToString() };
                        if (getId)
                        {
                            l.id = Convert.ToInt32(reader[2]);
                        }
                        res.Add(l);
                    }
                    return res;

                }
            }

        }

        /// <summary>
        /// Fills controls with the stored values of one row and recurses for multi-row child rows.
        /// Form lookups, multi-select drop-downs and attachments are read from their own tables.
        /// </summary>
        public static void bindValue(List<Control> controls, string tableName, int rowId, Model model, bool isRoot = false)
        {
            controls.ForEach(m => m.rowId = rowId);

            // Groups are flattened one level so their child controls are bound. The group controls
            // themselves are not in the new list.
            controls = controls.SelectMany(x => x.controlGroup?.controls ?? new List<Control>() { x }).ToList();


            // System columns are added unless the model maps to an external table that has no
            // system columns.
            if ((model.mapTable?.enable == true && model?.mapTable?.hasSystemColumns == true) || !(model.mapTable?.enable == true))
                Tables.insertSystemControls(controls);


            var db = new EDMs.DashboardAppDataEntities();
            var colMap = getColumnMapFromModel(model);

            string ConnectionString = db.Database.Connection.ConnectionString;

            string columnId = "_id";

            // A mapped table is read through its own connection string and id column instead of
            // the application database and _id.
            if (model.mapTable?.enable == true)
            {
                columnId = model.mapTable.columnId;
                ConnectionString = model.mapTable.getConnectionString();
            }

            controls.ForEach(m => m.rowId = rowId);
            // Only controls with an SQL column type are read from the main row. Other types are
            // handled by the later steps.
            var valueControls = controls.Where(m => Model.MapTypeToSql(m) != null).ToList();

            if (valueControls.Any())
            {

                var cols = valueControls.Select(m => "[" + m.columnName + "]").ToList();

                // Column order follows valueControls, and the reader loop below depends on this to
                // assign values by position.
                var sql = string.Format(@"select {0} from [{1}] where [{2}] = {3}", string.Join(",", cols), tableName, columnId, rowId);
                using (SqlConnection connection = new SqlConnection(ConnectionString))
                {
                    connection.Open();
                    SqlCommand command = new SqlCommand(sql, connection);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            int idx = 0;
                            // Values are assigned by position, with idx moving in step with the
                            // selected columns. DBNull becomes null.
                            valueControls.ForEach(m =>
                            {
                                m.value = reader[idx] == DBNull.Value ? null : reader[idx].ToString();

                                // Date-time and date controls with dataType "miladi" are formatted
                                // as "yyyy/MM/dd HH:mm:ss" and "yyyy/MM/dd" instead of the
                                // reader's default text.
                                if (m.type == Model.CONTROL_TYPE_DATE_TIME && m.dataType == "miladi")
                                {
                                    m.value = string.IsNullOrEmpty(reader[idx].ToString()) ? null : (reader[idx] as DateTime?).Value.ToString("yyyy/MM/dd HH:mm:ss");
                                }
                                if (m.type == Model.CONTROL_TYPE_DATE && m.dataType == "miladi")
                                {
                                    m.value = string.IsNullOrEmpty(reader[idx].ToString()) ? null : (reader[idx] as DateTime?).Value.ToString("yyyy/MM/dd");
                                }

                                if (m.validations?.autoIncrement == true)
                                {
                                    m.canEdit = false;
                                }
                                m.rowId = rowId;
                                idx++;
                            });
                        }
                        else
                        {
                            // A missing main record is an error only for the root form. Child and
                            // lookup rows without data are left unfilled.
                            if (isRoot)
                            {
                                throw new Exception("داده‌ای برای نمایش وجود ندارد. شناسه وارد شده معتبر نیست.");
                            }
                        }
                    }
                }
            }
            // Only lookups with a stored value are resolved, each getting its display key text
            // from the target form.
            controls.Where(m => m.type == Model.CONTROL_TYPE_FORM_LOOKUP && !string.IsNullOrEmpty(m.value))
                .ToList().ForEach(m => { m.rowId = rowId; getBindedValueLookup(db, m); });

            // Child rows are found by the foreign key to this row in the multi-row's child table,
            // and each is bound recursively from a fresh copy of the first row. This query always
            // uses the application database.
            controls.Where((m) => m.type == Model.CONTROL_TYPE_MULTI_ROW && m.multiRowForm.rows?.Count() > 0)
                .ToList().ForEach(m =>
                {
                    m.rowId = rowId;
                    var emptyRow = m.multiRowForm.rows?.FirstOrDefault();
                    var tableNameMRF = Tables.getTablenameBaseOnMultiRowForm(tableName, m);
                    var foreignKeyName = Tables.getForeignKeyNameBaseOnMultiRowForm(tableName);
                    var sql = string.Format(@"select {3} from [{0}] where [{1}] = {2}", tableNameMRF, foreignKeyName, rowId, columnId);
                    using (SqlConnection connection = new SqlConnection(new DashboardAppDataEntities().Database.Connection.ConnectionString))
                    {
                        connection.Open();
                        SqlCommand command = new SqlCommand(sql, connection);
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            var res = new List<List<int>>();
                            while (reader.Read())
                            {
                                var innerRes = new List<int>();
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    // The id column is cast directly to int, so it must be an
                                    // integer column.
                                    innerRes.Add((int)reader[i]);
                                }
                                res.Add(innerRes);
                            }

                            var ids = res.Select(i => i.FirstOrDefault()).ToList();
                            m.multiRowForm.rows = new List<List<Control>>();
                            foreach (var id in ids)
                            {
                                // Each child row gets its own deep copy of the template, so rows
                                // do not share Control objects.
                                var controlCopy = JsonConvert.DeserializeObject<List<Control>>(JsonConvert.SerializeObject(emptyRow));
                                bindValue(controlCopy, tableNameMRF, id, model);
                                m.multiRowForm.rows.Add(controlCopy);
                            }

                            // With no saved child rows, one unbound copy of the template is kept,
                            // so the control still has a row to show.
                            if (ids == null || ids.Count == 0)
                            {
                                var controlCopy = JsonConvert.DeserializeObject<List<Control>>(JsonConvert.SerializeObject(emptyRow));
                                m.multiRowForm.rows.Add(controlCopy);
                            }

                        }
                    }

                });

            // The selections of a multi-select drop-down are read as one value per row from its
            // child table into listValue.
            controls.Where((m) => m.type == Model.CONTROL_TYPE_DROP_DOWN && m.dropdown.multiSelectDropdown).ToList()
                .ForEach(m =>
                {
                    var tableNameMRF = Tables.getTablenameBaseOnMultiRowForm(tableName, m);
                    var foreignKeyName = Tables.getForeignKeyNameBaseOnMultiRowForm(tableName);
                    m.rowId = rowId;
                    var sql = string.Format(@"select [{3}] from [{0}] where [{1}] = {2}", tableNameMRF, foreignKeyName, rowId, m.columnName);
                    using (SqlConnection connection = new SqlConnection(new DashboardAppDataEntities().Database.Connection.ConnectionString))
                    {
                        connection.Open();
                        SqlCommand command = new SqlCommand(sql, connection);
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            var res = new List<List<string>>();
                            while (reader.Read())
                            {
                                var innerRes = new List<string>();
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    innerRes.Add(reader[i].ToString());
                                }
                                res.Add(innerRes);
                            }

                            // The first column of each row is the selected value, so the order
                            // follows the database's result order.
                            m.dropdown.listValue = res.Select(i => i.FirstOrDefault()).ToList();

                        }
                    }
                });

            // Attachment rows in the child table are joined to tbl_files to get each file's id and
            // name for the upload list.
            controls.Where((m) => m.type == Model.CONTROL_TYPE_FILE_ATTACHMENT).ToList()
                .ForEach(m =>
                {
                    var tableNameMRF = Tables.getTablenameBaseOnMultiRowForm(tableName, m);
                    var foreignKeyName = Tables.getForeignKeyNameBaseOnMultiRowForm(tableName);
                    var sql = string.Format(@"select t.[FileId], f.[FileName] from [{0}] t inner join tbl_files f on f.Id = t.FileId where t.[{1}] = {2}", tableNameMRF, foreignKeyName, rowId, m.columnName);
                    using (SqlConnection connection = new SqlConnection(new DashboardAppDataEntities().Database.Connection.ConnectionString))
                    {
                        connection.Open();
                        SqlCommand command = new SqlCommand(sql, connection);
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            var res = new List<Attachment.FileInfo>();
                            while (reader.Read())
                            {
                                res.Add(new Attachment.FileInfo() { serverDbId = (int)reader[0], fileName = reader[1].ToString() });
                            }

                            m.attachment = new Attachment() { uploadList = res };

                        }
                    }
                });
        }

        /// <summary>
        /// Resolves a lookup control's stored row id into the target form's key text and stores it
        /// in keyControlsBindedValue.
        /// </summary>
        public static void getBindedValueLookup(DashboardAppDataEntities db, Control m)
        {
            var f = db.tbl_Forms.Find(m.formLookup.form);
            var fmap = getColumnMapFromDb(f, db);
            var model = JsonConvert.DeserializeObject<Model>(f.Detail);
            var idcolumn = Tables.getColumnIdName(model);
            // A key formula wins. Otherwise each key control's column is cast to nvarchar(255),
            // and the casts are joined with commas.
            var keymap = !string.IsNullOrEmpty(m.formLookup.keyFormula) ? m.formLookup.keyFormula : string.Join(", ", m.formLookup.keyControls.Select(k => "Cast([" + fmap.First(n => n.name.Equals(k)).column + "] as nvarchar(255))"));
            // A value that is not a number becomes the literal NULL in the filter rather than
            // being placed into the SQL text.
            var lookupId = long.TryParse(m.value, out var parsedId) ? parsedId.ToString() : "NULL";
            // The empty query string turns off the search filter, so only the id filter limits the
            // rows.
            var value = getList(f.TableName, keymap, "", new List<string>() { "[" + idcolumn + "]=" + lookupId }, idcolumn, false, fmap, model);
            // With no matching row, the bound value is a single null entry.
            m.formLookup.keyControlsBindedValue = new List<string>() { value.FirstOrDefault()?.value };
        }
    }
}
