/*
 * Describes one form control: its display and data settings, validation rules, access-role lists
 * and nested parts such as dropdowns, control groups and multi-row sub-forms. isValid checks the
 * current value against the rules in a fixed order and leaves a message in errorMessag when a
 * check fails, while multi-row controls have each row checked through Model.Validate against a
 * table name derived for the sub-form. CalcValueIfNeeded fills empty values from defaultValue and
 * recurses through multi-row rows. getValue gives the value in stored form. Wherever rows are
 * walked, a control that has a controlGroup is replaced by that group's controls.
 */
using BLL.Process;
using static BLL.Process.CommonUtils;
using EDMs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static BLL.Forms.Control;

namespace BLL.Forms
{
    public class Control
    {
        /// <summary>
        /// Values for systemType; every new control starts as System_Type_Normal.
        /// </summary>
        public const int System_Type_Normal = 0;
        public const int System_Type_Internal = 1;
        public string label { get; set; }
        public string dataType { get; set; }
        public string userVariable { get; set; }
        public int type { get; set; }

        public int systemType { get; set; } = System_Type_Normal;
        public string name { get; set; }
        public string columnName { get; set; }
        public string columnClass { get; set; }
        public string value { get; set; }
        public bool hasDefault { get; set; } = false;
        public bool preventRelation { get; set; } = false;//this control value will not be saved in relation tables
        public string defaultFunction { get; set; }
        public bool? justMonth { get; set; }

        public string defaultValue { get; set; }
        public string uiConfigSerialized { get; set; }
        public string format { get; set; }
        public string customFormat { get; set; }
        public string prefix { get; set; }
        public string postfix { get; set; }
        public ValidationCondition validations { get; set; }
        public DropDown dropdown { get; set; }
        public FormLookup formLookup { get; set; }
        public TableLookup tableLookup { get; set; }
        public MultiRowForm multiRowForm { get; set; }
        public Attachment attachment { get; set; }
        public Numbering numbering { get; set; }
        public Button button { get; set; }
        public ControlGroup controlGroup { get; set; }
        public Calculate calculate { get; set; }
        public string _submissionCalcType;
        public AlertInfo alert { get; set; }
        public List<FilterRow> filters { get; set; }
        public List<SolmerioTask> tasks { get; set; }
        public bool accessControlJustNewRecord { get; set; } = false;
        public List<AccessInfo> access { get; set; }
        public int accessOp { get; set; }/// 0 and operator 1 or accessInfo
        public bool accessControlEdit { get; set; } = false;
        public bool accessControlView { get; set; } = false;
        public List<int> accessControlJustNewRecordRoles { get; set; }
        public List<int> accessControlEditRoles { get; set; }
        public List<int> accessControlViewRoles { get; set; }
        public bool canEdit { get; set; } = false;
        public bool canView { get; set; } = false;
        public bool justAddRecord { get; set; }
        public bool hidden { get; set; } = false;

        /// <summary>
        /// Written by isValid when a check fails; several checks write it only while it is still
        /// empty, so an earlier message is kept.
        /// </summary>
        public string errorMessag { get; set; }
        public string description { get; set; }

        public bool useFilter { get; set; }
        public int rowId { get; set; }
        public bool @readonly { get; set; } = false;

        /// <summary>
        /// Runs the checks in this order: empty multi-row shortcut, per-row validation, regex,
        /// required, length, number range, uniqueness. The first failing check returns false, so
        /// only one rule is reported at a time.
        /// </summary>
        internal bool isValid(string tableName, Model model)
        {
            // A multi-row control with exactly one row whose flattened controls all have empty
            // getValue results counts as valid, so an untouched blank row passes even when the
            // sub-form has required fields. A null first row is also treated as empty.
            if (type == Model.CONTROL_TYPE_MULTI_ROW && multiRowForm.rows.Count == 1 && !(multiRowForm.rows[0]?.SelectMany(x => x.controlGroup?.controls ?? new List<Control> { x }).ToList().Any(m => !string.IsNullOrEmpty(m.getValue())) ?? false))
            { return true; }
            if (type == Model.CONTROL_TYPE_MULTI_ROW)
            {
                // Each row is flattened and passed to Model.Validate with the sub-form's table
                // name, and all messages are merged; for example, two rows with one error each
                // give errorMessag "e1, e2".
                var errorMsgs = multiRowForm.rows.Select(m => Model.Validate(Tables.getTablenameBaseOnMultiRowForm(tableName, this), m.SelectMany(x => x.controlGroup?.controls ?? new List<Control> { x }).ToList(), model))
               .SelectMany(m => m.Messages);
                if (errorMsgs != null && errorMsgs.Count() > 0)
                {
                    errorMessag = string.Join(", ", errorMsgs.Select(m => m.error));
                    return false;
                }
            }
            // With no validation settings, only the multi-row checks above apply.
            if (validations == null)
            {
                return true;
            }
            if (validations.regexValidation)
            {
                // A null value is matched as an empty string, and this runs before the required
                // check, so an empty value the pattern rejects is reported as a format error.
                if (!Regex.IsMatch(value ?? string.Empty, validations.regex))
                {
                    errorMessag = label + $" فرمت درستی ندارد";
                    return false;
                }
            }
            var checkingNotNullIfNeeded = AppSettings.isReleaseMode() ? true : true;
            if (validations.isRequire && checkingNotNullIfNeeded)
            {
                // Multi-row controls were already checked row by row, so being required adds
                // nothing here.
                if (type == Model.CONTROL_TYPE_MULTI_ROW)
                {
                    return true;
                }
                // A multi-select dropdown keeps its selections in listValue rather than value, so
                // being required means at least one list entry.
                if (type == Model.CONTROL_TYPE_DROP_DOWN && dropdown.multiSelectDropdown)
                {
                    if (dropdown?.listValue == null || dropdown.listValue.Count == 0)
                    {
                        if (string.IsNullOrEmpty(errorMessag))
                        {
                            errorMessag = label + " نمی‌تواند خالی باشد ";
                        }
                        return false;
                    }
                }
                else if (type == Model.CONTROL_TYPE_FILE_ATTACHMENT)
                {
                    errorMessag = $"در قسمت {label} حداقل باید یک فایل‌ آپلود کنید  ";
                    // Passes only when at least one upload is present; a null attachment or
                    // uploadList gives false.
                    return attachment?.uploadList?.Count > 0;
                }
                else if (string.IsNullOrEmpty(value))
                {

                    if (string.IsNullOrEmpty(errorMessag))
                    {
                        errorMessag = label + " نمی‌تواند خالی باشد ";
                    }
                    return false;
                }

            }
            if (validations.checkLen)
            {
                // Length limits apply only to single-line, multi-line and mobile-number types, and
                // an empty value is skipped. For example, with minLen 3 and maxLen 10, "ab" fails
                // and "abc" passes.
                if (type == Model.CONTROL_TYPE_TEXT_SINGLE_LINE || type == Model.CONTROL_TYPE_TEXT_MULTI_LINE || type == Model.CONTROL_TYPE_MOBILE_NUMBER)
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        if (value.Length > validations.maxLen || value.Length < validations.minLen)
                        {
                            if (string.IsNullOrEmpty(errorMessag))
                            {
                                errorMessag = label + " باید حداقل " + validations.minLen + " کاراکتر و حداکثر " + validations.maxLen + " کاراکتر داشته باشد";
                            }
                            return false;
                        }
                    }
                }
            }
            if (validations.checkNumber)
            {
                // Numeric checks apply only to single-line text. float.TryParse uses the current
                // culture. For example, with minNumber 0 and maxNumber 10, "12.5" parses but fails
                // the range, and "abc" fails the parse.
                if (type == Model.CONTROL_TYPE_TEXT_SINGLE_LINE)
                {
                    float f = 0;
                    if (!string.IsNullOrEmpty(value) && !float.TryParse(value, out f))
                    {
                        errorMessag = label + " باید مقدار عددی داشته باشد";
                        return false;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(value))
                        {
                            if (f > validations.maxNumber || f < validations.minNumber)
                            {
                                if (string.IsNullOrEmpty(errorMessag))
                                {
                                    errorMessag = label + " باید بین " + validations.minNumber + " و " + validations.maxNumber + " باشد";
                                }
                                return false;
                            }
                        }
                    }
                }
            }
            if (validations.enforceUnique)
            {
                // The lookup is done by Tables.ExistValue, given this control, the table name and
                // the model's column id; when a match is found, the message quotes the current
                // value.
                if (Tables.ExistValue(this, tableName, model.getColumnId()))
                {
                    errorMessag = label + " باید مقدار یکتا داشته باشد. مقدار " + value + " قبلا در داده‌ها اضافه شده است";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Multi-row controls hand the call down to every flattened control in every row and take
        /// no default themselves. Other controls copy defaultValue only when hasDefault is set and
        /// value is null or empty, so a value already entered is never replaced.
        /// </summary>
        public void CalcValueIfNeeded()
        {
            if (type == Model.CONTROL_TYPE_MULTI_ROW)
            {
                multiRowForm.rows.ForEach(m => m.SelectMany(x => x.controlGroup?.controls ?? new List<Control> { x }).ToList().ForEach(n => n.CalcValueIfNeeded()));
                return;
            }
            if (hasDefault) { if (string.IsNullOrEmpty(value)) { value = defaultValue; } }

        }

        /// <summary>
        /// A multi-select dropdown returns its listValue serialized as a JSON array, and a missing
        /// list gives "[]". That text is never empty, so the blank-row check in isValid sees such a
        /// dropdown as filled. All other controls return value unchanged.
        /// </summary>
        public string getValue()
        {
            if (type == Model.CONTROL_TYPE_DROP_DOWN)
            {
                if (dropdown?.multiSelectDropdown ?? false)
                {
                    return JsonConvert.SerializeObject(dropdown?.listValue ?? new List<string>());
                }
            }
            return this.value;
        }

        /// <summary>
        /// Gives name and value separated by a space.
        /// </summary>
        public override string ToString()
        {
            return name + " " + value;
        }

    }
}
