/*
 * Defines the settings of a form builder: a Model holds pages of controls, and the Mini* and
 * *ValueOnly classes are slimmer shapes of the same data. Model maps each control type code to a
 * SQL column type and to a display label, finds controls by name (including controls nested in
 * multi-row forms), and runs validation. Validate checks each control on its own. validatePages
 * asks each Page to check its multi-field uniqueness rules against the table, recursing into
 * multi-row sub-tables. Both return a ValidateThen, where a null or empty message list means
 * success, and MapTable supplies the id column and connection string when a form is bound to a
 * table.
 */
using BLL.Log;
using BLL.Process.DataSource;
using EDMs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BLL.Forms
{
    /// <summary>
    /// Holds the settings shared by every control kind in the slim shape; each subclass below adds
    /// one property holding the settings of a single kind.
    /// </summary>
    public class MiniControl
    {
        public string label { get; set; }
        public string name { get; set; }
        public string columnName { get; set; }
        public int type { get; set; }
        public string columnClass { get; set; }
        public string value { get; set; }
        public bool hasDefault { get; set; }
        public string defaultFunction { get; set; }
        /// <summary>
        /// Nullable, so an absent setting stays distinct from an explicit false.
        /// </summary>
        public bool?  justMonth { get; set; }
        public string defaultValue { get; set; }
        public string uiConfigSerialized { get; set; }
        public string format { get; set; }
        public string customFormat { get; set; }
        public ValidationCondition validations { get; set; }
        public bool accessControlJustNewRecord { get; set; }
        public bool accessControlEdit { get; set; }
        public bool accessControlView { get; set; }
        public List<int> accessControlJustNewRecordRoles { get; set; }
        public List<int> accessControlEditRoles { get; set; }
        public List<int> accessControlViewRoles { get; set; }
        public bool canEdit { get; set; }
        public bool canView { get; set; }
        public bool justAddRecord { get; set; }
        public bool hidden { get; set; }
        public string description { get; set; }
        public bool useFilter { get; set; }
        public int rowId { get; set; }
        public List<AccessInfo> access { get; set; }
        public int accessOp { get; set; }
        public List<FilterRow> filters { get; set; }
        public List<SolmerioTask> tasks { get; set; }
    }

    /// <summary>
    /// Like the classes after it, adds exactly one kind-specific settings object to the fields
    /// inherited from MiniControl.
    /// </summary>
    public class MiniCalculate : MiniControl
    {
        public Calculate calculate { get; set; }
    }
    public class MiniNumbering : MiniControl
    {
        public Numbering numbering { get; set; }
    }
    public class MiniButton : MiniControl
    {
        public Button button { get; set; }
    }
    public class MiniTableLookup : MiniControl
    {
        public TableLookup tableLookup { get; set; }
    }
    public class MiniAttachment : MiniControl
    {
        public Attachment attachment { get; set; }
    }
    public class MiniAlertInfo : MiniControl
    {
        public AlertInfo alert { get; set; }
    }
    public class MiniFormLookup : MiniControl
    {
        public FormLookup.MiniFormLookupProp formLookup { get; set; }
    }
    public class MiniDropdwon : MiniControl
    {
        public DropDown.MiniDropDownProp dropdown { get; set; } 
    }
    public class MiniMultiRowFormControl : MiniControl
    {
        public MultiRowForm.MiniMultiRowFormProp multiRowForm { get; set; }
    }
    public class MiniGroupControl : MiniControl
    {
        public ControlGroup.MiniControlGroupProp controlGroup { get; set; }
    }

    /// <summary>
    /// Root of a form definition. Instance members describe one form, and the static helpers work
    /// on lists of Control.
    /// </summary>
    public class Model
    {
        /// <summary>
        /// Integer codes for a control's type field; the switch statements below branch on them,
        /// and codes 16 and 17 are declared out of numeric order.
        /// </summary>
        public const int CONTROL_TYPE_TEXT_SINGLE_LINE = 0;
        public const int CONTROL_TYPE_TEXT_MULTI_LINE = 1;
        public const int CONTROL_TYPE_NUMBER = 2;
        public const int CONTROL_TYPE_TEXT_LABEL = 3;
        public const int CONTROL_TYPE_DROP_DOWN = 4;
        public const int CONTROL_TYPE_CALCULATE = 5;
        public const int CONTROL_TYPE_CHECKBOX = 6;
        public const int CONTROL_TYPE_MULTI_CHOISE = 7;
        public const int CONTROL_TYPE_TIME = 8;
        public const int CONTROL_TYPE_DATE = 9;
        public const int CONTROL_TYPE_PHOTO = 10;
        public const int CONTROL_TYPE_LINK = 11;
        public const int CONTROL_TYPE_FORM_LOOKUP = 12;
        public const int CONTROL_TYPE_MULTI_ROW = 13;
        public const int CONTROL_TYPE_DATE_TIME = 14;
        public const int CONTROL_TYPE_BUTTON = 15;
        public const int CONTROL_TYPE_TABLE_LOOKUP = 17;
        public const int CONTROL_TYPE_CALCULATE_SUM = 16;
        public const int CONTROL_TYPE_FILE_ATTACHMENT = 19;
        public const int CONTROL_TYPE_FORMATTED_TEXT = 20;
        public const int CONTROL_TYPE_PREVENT_EDIT = 21;
        public const int CONTROL_TYPE_GROUP = 22;
        public const int CONTROL_TYPE_COMMENT = 23;
        public const int CONTROL_TYPE_ALERT = 24;
        public const int CONTROL_TYPE_NUMBERING = 26;
        // Mobile numbers get the text length check; no control of the builder has this code yet.
        public const int CONTROL_TYPE_MOBILE_NUMBER = 27;

        /// <summary>
        /// validatePages walks these; a null list leads it to report no errors.
        /// </summary>
        public List<Page> pages { get; set; }
        public string name { get; set; }
        public Filters filters { get; set; }
        public ProcessInfo process { get; set; }
        public bool showSubmitedInfo { get; set; }
        public string modalSize { get; set; }
        public List<Trigger> triggers { get; set; }
        public int maxFieldNumber { get; set; }
        public bool dynamicAcl { get; set; }
        public int dynamicAclDatasource { get; set; }
        public string dynamicAclColumn { get; set; }
        public string printLayout { get; set; }
        public int printOrientation { get; set; }
        public string printPage { get; set; }
        public string clientModel { get; set; }
        public FormInfo formInfo { get; set; }
        public string printFileName { get; set; }
        public PrintExtra printExtra { get; set; }
        public bool userVariablesInEdit { get; set; }
        public List<UserVariable> userVariables { get; set; }
        /// <summary>
        /// Null counts as not enabled in both getColumnId and clearCacheIfNeed.
        /// </summary>
        public MapTable mapTable { get; set; }

        /// <summary>
        /// Clears the cache of the mapped data source only when enable is true and externalTable is
        /// not true. A null enable skips the work, and a null externalTable counts as internal. The
        /// data source id is parsed from mapTable.datasource.value. Any failure is caught and
        /// ignored, whether a null datasource, a non-numeric value or an error from ClearCache, so
        /// callers never get an exception from this method.
        /// </summary>
        public async Task clearCacheIfNeed(LogManager.RouteInfo routeInfo)
        {
            if (mapTable?.enable == true && mapTable.externalTable != true)
            {
                try
                {
                    await BLL.Process.DataSources.ClearCache(int.Parse(mapTable.datasource.value), routeInfo);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Returns a full SQL Server column declaration with sizes for a control, or null for kinds
        /// not listed, such as multi-row, button or group. Example: a NUMBER control with dataType
        /// "bigint" gives "bigint", while dataType "money" matches no branch and falls back to
        /// "decimal(38,6)".
        /// </summary>
        public static string MapTypeToSql(Control item)
        {
            switch (item.type)
            {
                case CONTROL_TYPE_TEXT_SINGLE_LINE   : return "nvarchar(255)";
                // Numbering values are stored as wide text, not as numbers.
                case CONTROL_TYPE_NUMBERING :return "nvarchar(1000)";
                case CONTROL_TYPE_TEXT_MULTI_LINE    : return "nvarchar(max)";
                case CONTROL_TYPE_FORMATTED_TEXT     : return "nvarchar(max)";
                case CONTROL_TYPE_COMMENT            : return "nvarchar(max)";
                case CONTROL_TYPE_NUMBER             :
                    // An empty dataType and "decimal" share the same default; only "int", "bigint"
                    // and "float" pick other types.
                    if (string.IsNullOrEmpty(item.dataType) || item.dataType == "decimal" )
                    {
                        return "decimal(38,6)";
                    }
                    if (item.dataType == "int")
                    {
                        return "int";
                    }
                    if (item.dataType == "bigint")
                    {
                        return "bigint";
                    }
                    if (item.dataType == "float")
                    {
                        return "float";
                    }
                    return "decimal(38,6)";
                case CONTROL_TYPE_DROP_DOWN:
                    // A multi-select drop-down gets null here. A null dropdown object fails the ==
                    // true test and falls through to nvarchar(255).
                    if(item.dropdown?.multiSelectDropdown == true) return null;
                    return "nvarchar(255)";
                // Only dataType "string" switches a calculated value to text; every other value,
                // including unknown ones, stays decimal(38,6).
                case CONTROL_TYPE_CALCULATE :   
                    if (string.IsNullOrEmpty(item.dataType) || item.dataType == "decimal" )
                    {
                        return "decimal(38,6)";
                    }
                    if (item.dataType == "string")
                    {
                        return "nvarchar(4000)";
                    }
                    return "decimal(38,6)";
                case CONTROL_TYPE_CALCULATE_SUM:   
                    if (string.IsNullOrEmpty(item.dataType) || item.dataType == "decimal" )
                    {
                        return "decimal(38,6)";
                    }
                    if (item.dataType == "string")
                    {
                        return "nvarchar(4000)";
                    }
                    return "decimal(38,6)";
                case CONTROL_TYPE_CHECKBOX:          return "bit";
                case CONTROL_TYPE_PREVENT_EDIT: return "bit";
                case CONTROL_TYPE_MULTI_CHOISE:      return "int";
                case CONTROL_TYPE_TIME               : return "time";
                case CONTROL_TYPE_DATE_TIME          :
                    // An empty dataType and "shamsi" give fixed-size text of 19 characters; only
                    // "miladi" gives a native datetime2. Example: dataType null gives
                    // "nvarchar(19)".
                    if(string.IsNullOrEmpty(item.dataType) || item.dataType == "shamsi") { return "nvarchar(19)"; }
                    else if(item.dataType == "miladi"  ) { return "datetime2"; }
                    return "nvarchar(19)";
                case CONTROL_TYPE_DATE               :
                    // Same rule as date-time but with 10 characters; "miladi" gives the native
                    // date type.
                    if(string.IsNullOrEmpty(item.dataType) || item.dataType == "shamsi") { return "nvarchar(10)"; }
                    else if(item.dataType == "miladi"  ) { return "date"; }
                    return "nvarchar(10)";
                // Photo, link and form lookup are all stored as int columns.
                case CONTROL_TYPE_PHOTO              : return "int";
                case CONTROL_TYPE_LINK               : return "int";
                case CONTROL_TYPE_FORM_LOOKUP        : return "int";
                default                              : return null;
            }
        }

        /// <summary>
        /// Returns a type name mostly without length, e.g. "nvarchar" rather than MapTypeToSql's
        /// "nvarchar(255)". Calculated kinds still return sized names, and so do date kinds when
        /// isFormDatasource is true. NUMBER always gives "decimal" here, even where MapTypeToSql
        /// would give int, bigint or float.
        /// </summary>
        public static string MapTypeToSqlTypeName(Control item , bool isFormDatasource = false)
        {
            switch (item.type)
            {
                case CONTROL_TYPE_TEXT_SINGLE_LINE   : return "nvarchar";
                case CONTROL_TYPE_TEXT_MULTI_LINE    : return "nvarchar";
                case CONTROL_TYPE_FORMATTED_TEXT     : return "nvarchar";
                case CONTROL_TYPE_COMMENT : return "nvarchar";
                case CONTROL_TYPE_NUMBER             : return "decimal";
                case CONTROL_TYPE_DROP_DOWN:
                    if(item.dropdown?.multiSelectDropdown == true) return null;
                    return "nvarchar";
                case CONTROL_TYPE_CALCULATE          :
                    if (string.IsNullOrEmpty(item.dataType) || item.dataType == "decimal" )
                    {
                        return "decimal(38,6)";
                    }
                    if (item.dataType == "string")
                    {
                        return "nvarchar(4000)";
                    }
                    return "decimal(38,6)";
                case CONTROL_TYPE_CALCULATE_SUM          :
                    if (string.IsNullOrEmpty(item.dataType) || item.dataType == "decimal" )
                    {
                        return "decimal(38,6)";
                    }
                    if (item.dataType == "string")
                    {
                        return "nvarchar(4000)";
                    }
                    return "decimal(38,6)";
                case CONTROL_TYPE_CHECKBOX           : return "bit";
                case CONTROL_TYPE_PREVENT_EDIT: return "bit";
                case CONTROL_TYPE_MULTI_CHOISE       : return "int";
                case CONTROL_TYPE_DATE_TIME          :
                    // isFormDatasource only changes DATE and DATE_TIME. When it is false,
                    // DATE_TIME is "datetime2" whatever dataType holds; when it is true, the
                    // shamsi/miladi rules of MapTypeToSql apply.
                    if(!isFormDatasource) { return "datetime2"; }
                    if(string.IsNullOrEmpty(item.dataType) || item.dataType == "shamsi") { return "nvarchar(19)"; }
                    else if(item.dataType == "miladi"  ) { return "datetime2"; }
                    return "nvarchar(19)";
                case CONTROL_TYPE_DATE               : 
                    // Outside a form data source a date is reported as plain "nvarchar", even when
                    // dataType is "miladi".
                    if(!isFormDatasource) { return "nvarchar"; }
                    if(string.IsNullOrEmpty(item.dataType) || item.dataType == "shamsi") { return "nvarchar(10)"; }
                    else if(item.dataType == "miladi"  ) { return "date"; }
                    return "nvarchar(10)";
                case CONTROL_TYPE_TIME               : return "time";
                case CONTROL_TYPE_PHOTO              : return "int";
                case CONTROL_TYPE_LINK               : return "int";
                case CONTROL_TYPE_FORM_LOOKUP        : return "int";
                default                              : return null;
            }
        }

        /// <summary>
        /// Returns a display label for a control kind, or null for kinds not listed. For
        /// drop-downs, the label depends on multiSelectDropdown.
        /// </summary>
        public static string getTypeName(Control item)
        {
            switch (item.type)
            {
                case CONTROL_TYPE_TEXT_SINGLE_LINE   : return "متنی";
                case CONTROL_TYPE_TEXT_MULTI_LINE    : return "متنی بزرگ";
                case CONTROL_TYPE_FORMATTED_TEXT     : return "nvarchar";
                case CONTROL_TYPE_COMMENT            : return "nvarchar";
                case CONTROL_TYPE_NUMBER             : return "عدد";
                case CONTROL_TYPE_DROP_DOWN:
                    if(item.dropdown?.multiSelectDropdown == true) return "انتخاب چند مقداری";

                    return "انتخاب تک مقداری";
                case CONTROL_TYPE_CALCULATE          : return "محاسباتی";
                case CONTROL_TYPE_CALCULATE_SUM      : return "محاسباتی جمع";
                case CONTROL_TYPE_CHECKBOX           : return "انتخاب";
                case CONTROL_TYPE_MULTI_CHOISE       : return "چند انتخانی";
                case CONTROL_TYPE_DATE_TIME          : return "تاریخ زمان";
                case CONTROL_TYPE_DATE               : return "تاریخ";
                case CONTROL_TYPE_TIME               : return "زمان";
                case CONTROL_TYPE_PHOTO              : return "عکس";
                case CONTROL_TYPE_LINK               : return "لینک";
                case CONTROL_TYPE_FORM_LOOKUP        : return "ارجاع به فرم";
                case CONTROL_TYPE_MULTI_ROW          : return "چند ردیفی";
                default                              : return null;
            }
        }

        /// <summary>
        /// Checks every page's uniqueness rules against tableName, passing the model's id column
        /// from getColumnId. Each page receives the same full controls list, not only its own
        /// controls. A failing page yields a ControlError with the page name and the message its
        /// isValid stored in errorMessag. When pages is null, Messages ends up null, which IsValid
        /// still counts as valid.
        /// </summary>
        public static ValidateThen validatePages(string tableName, Model model, List<Control> controls)
        {
            var idColumnName = model.getColumnId();
            // Select reads errorMessag right after Where's isValid call has set it for the same
            // page, because LINQ passes each element through both steps before moving to the next.
            var messages = model.pages?.Where(m => !m.isValid(tableName, controls , idColumnName)).Select(m =>
                new ControlError
                {
                    name = m.name,
                    error = m.errorMessag
                }
            ).ToList();
            return new ValidateThen
            {
                Messages = messages,
            };
        }

        /// <summary>
        /// A null controls list gives an empty ValidateThen, which counts as valid. Otherwise each
        /// control whose isValid fails adds a ControlError with the message that call left in
        /// errorMessag, and serverModel is handed to every check.
        /// </summary>
        public static ValidateThen Validate(string tableName, List<Control> controls, Model serverModel)
        {
            if (controls == null) return new ValidateThen();

            var messages = controls.Where(m => !m.isValid(tableName , serverModel)).Select(m =>
                new ControlError
                {
                    name = m.name,
                    error = m.errorMessag
                }
            ).ToList();
            return new ValidateThen
            {
                Messages = messages,
            };
        }

        /// <summary>
        /// Finds a control by exact, case-sensitive name, first among the given controls and then
        /// inside multi-row forms. For each multi-row control only its first row is searched; a
        /// group in that row is replaced by its child controls, and any other control stands for
        /// itself. The method recurses on that flattened list, so multi-row forms nested in
        /// multi-row forms are reached too. It ends with null once a level has no controls.
        /// </summary>
        public static Control getControlByName(List<Control> controls, string name)
        {
            if (controls == null || controls.Count == 0) return null;
            var control = controls.FirstOrDefault(m => m.name.Equals(name));
            if (control != null) return control;

            // Example: a first row [A, G{B, C}], where G is a group, flattens to [A, B, C] for the
            // next level.
            return getControlByName(controls.Where(m => m.type == CONTROL_TYPE_MULTI_ROW).SelectMany(m => m.multiRowForm.rows.First().SelectMany(x => x.controlGroup?.controls ?? new List<Control>() {x})).ToList(), name);
        }

        /// <summary>
        /// Returns the mapped id column only when enable is true and columnId is non-empty,
        /// otherwise "_id". For example, enable true with columnId "" still gives "_id".
        /// </summary>
        public string getColumnId()
        {
            if (mapTable?.enable == true)
            {
                if (!string.IsNullOrEmpty(mapTable?.columnId))
                {
                    return mapTable.columnId;
                }
            }
            return "_id";
        }
        
        public class PrintExtra
        {
            public bool preventPersian { get; set; }
        }
        public class SqltypeInfo
        {
            public int percision { get; set; }
            public string typeName { get; set; }
            public int scale { get; set; }
        }
    }

    public class FormInfo
    {
        public string concurrentSave { get; set; }
        public bool saveAndCopy { get; set; }
    }

    /// <summary>
    /// Describes the table a form is bound to: an internal data source selected by datasource, or
    /// an external server reached with the credentials held here when externalTable is true.
    /// </summary>
    public class MapTable
    {
        public bool? externalTable { get; set; }
        public LabelValue datasource { get; set; }
        public bool? enable { get; set; }
        public string server { get; set; }
        public string database { get; set; }
        public string user { get; set; }
        public string pass { get; set; }
        public string tableName { get; set; }
        public string columnId { get; set; }
        public List<int> datasources { get; set; }
        public bool? hasSystemColumns { get; set; }

        /// <summary>
        /// Any externalTable value other than true, including null, returns the connection string
        /// of the application's own DashboardAppDataEntities context, which is disposed once the
        /// string is read. Otherwise the string is built from server, database, user and pass
        /// through DataSourceAddMsOlap with Type 2.
        /// </summary>
        public string getConnectionString()
        {
            if (externalTable != true)
            {
                using (var context = new DashboardAppDataEntities())
                {
                    return context.Database.Connection.ConnectionString;
                }
            }

            return new DataSourceAddMsOlap
            {
                Type = 2,
                Host = server,
                Database = database,
                Username = user,
                Password = pass
            }.GetConnectionString();
        }
    }

    public class UserVariable
    {
        public string column { get; set; }
        public string variable { get; set; }
    }

    public class ProcessInfo
    {
        public bool enable { get; set; }
        public bool goNext { get; set; }
        public long id { get; set; }
        public long instance { get; set; }
        public string hamesh { get; set; }
        public string type { get; set; }
    }

    public class Filters
    {
        public int chartInPageId { get; set; }
        public string command { get; set; }
        public List<BLL.Process.Filter> otherFilters { get; set; }
        public List<BLL.Process.UserControlFilter> userControlFilter { get; set; }
    }

    /// <summary>
    /// One page of the form. Besides its layout settings, it may carry a RowValidation whose unique
    /// column sets isValid checks.
    /// </summary>
    public class Page
    {
        public string name { get; set; }
        public int type { get; set; }
        public List<Control> controls { get; set; }
        public int accessOp { get; set; }
        public List<AccessInfo> access { get; set; }
        public RowValidation rowValidation { get; set; }
        public string errorMessag { get; set; }
        public string size { get; set; }
        public List<string> feildClasses { get; set; }

        /// <summary>
        /// Returns true at once unless rowValidation.uniqueMultiField is true. Otherwise, for each
        /// name set in uniques, it returns false and sets errorMessag when Tables.ExistValue finds
        /// the entered combination already in tableName. Multi-row controls are left out of those
        /// sets. Instead, each of their rows is checked against the row table name from
        /// Tables.getTablenameBaseOnMultiRowForm, applying this page's same uniques to the row's
        /// controls.
        /// </summary>
        internal bool isValid(string tableName, List<Control> controls, string idColumnName)
        {
            if (rowValidation?.uniqueMultiField == true)
            {
                foreach (var item in rowValidation.uniques)
                {
                    // Example: the set ["code", "year"] picks the non-multi-row controls named
                    // code and year; names in the set with no matching control are simply absent
                    // from fields.
                    var fields = controls
                        .Where(c => 
                            c.type != Model.CONTROL_TYPE_MULTI_ROW && 
                            item.Any(i => i.Equals(c.name)
                           )
                        )
                        .ToList();
                    if (Tables.ExistValue(fields, tableName, idColumnName))
                    {
                        // The message lists the matched labels in brackets joined by ", ", e.g.
                        // "[Code], [Year]".
                        this.errorMessag = "ترکیب " + string.Join(", " , fields.Select(m => "[" + m.label + "]")) + " باید مقدار یکتا داشته باشند. مقادیری که وارد کرده\u200Cاید قبلا در پایگاه داده وارد شده است.";
                        return false;
                    }
                }

                // Runs only after every unique set has passed on the top-level controls.
                var multiRowControls = controls.Where(c => c.type == Model.CONTROL_TYPE_MULTI_ROW).ToList();
                foreach (var multiRowControl in multiRowControls)
                {
                    foreach (var row in multiRowControl.multiRowForm.rows)
                    {
                        // Groups in a row are flattened into their children, so the recursive
                        // check sees individual controls. The nested call uses the same
                        // rowValidation, because it runs on this same page.
                        var allRowControls = row.SelectMany(x => x.controlGroup?.controls ?? new List<Control>() {x}).ToList();
                        //recursive call
                        if (!isValid(Tables.getTablenameBaseOnMultiRowForm(tableName, multiRowControl), allRowControls,idColumnName))
                        {
                            // Replaces the message set by the nested call with one naming every
                            // label in the row; a group appears once, by its own label.
                            this.errorMessag = "ترکیب " + string.Join(", " , row.Select(m => "[" + m.label + "]")) + " باید مقدار یکتا داشته باشند. مقادیری که وارد کرده\u200Cاید قبلا در پایگاه داده وارد شده است.";
                            return false;
                        }
                    }
                }  

            }

            return true;
        }
    }

    /// <summary>
    /// Each inner list of uniques names controls whose combined values must not already exist in
    /// the table. Page.isValid reads it only when uniqueMultiField is true.
    /// </summary>
    public class RowValidation
    {
        public bool uniqueMultiField { get; set; }
        public List<List<string>> uniques { get; set; }
    }

    public class ValidationCondition
    {
        public bool isRequire { get; set; }
        public bool isDisable { get; set; }
        public bool enforceUnique { get; set; }
        public bool checkLen { get; set; }
        public int minLen { get; set; }
        public int maxLen { get; set; }
        public bool checkNumber { get; set; }
        public int minNumber { get; set; }
        public int maxNumber { get; set; }
        public bool autoIncrement { get; set; }
        public int autoIncrementSeed { get; set; }
        public bool regexValidation { get; set; }
        public string regex { get; set; }
    }

    /// <summary>
    /// The fields baseon, type, operand, operand2 and and are plain ints; the enums and FORMSTATE
    /// constants declared here sit beside them.
    /// </summary>
    public class AccessInfo
    {
        public const int FORMSTATE_NEW = 1;
        public const int FORMSTATE_EDIT = 2;
        public enum BaseType { View, Edit, WorkflowState, Result }
        public enum Type { Allowed, Prohibited }
        public enum OperandType { Equal, Notequal, Greater, Greater_equal, Less, Less_equal, In }
        public enum AndType { NotExist, And, Or }

        public int operand { get; set; }
        public int baseon { get; set; }
        public int type { get; set; }
        public string control { get; set; }
        public string value { get; set; }
        public List<string> values { get; set; }
        public int and { get; set; }
        public int operand2{ get; set; }
        public string value2 { get; set; }
        public List<string> values2 { get; set; }
        public string variable { get; set; }
        public int formState { get; set; }
        public List<int> roles { get; set; }
    }

    /// <summary>
    /// Actions a workflow state gives a control; 0 in a state's settings means its defaultAction.
    /// </summary>
    public class FormAccess
    {
        public enum AccessType { View = 1, Hide = 2, Edit = 3 }
    }

    /// <summary>
    /// A reduced copy of a form that keeps only what carries entered data: the pages, their
    /// controls and, per control, the value, drop-down selections, multi-row rows, attachments,
    /// calculation, alert and form-lookup bindings.
    /// </summary>
    public class ModelValueOnly
    {
        public List<PageValueOnly> pages { get; set; }
    }

    public class PageValueOnly
    {
        public List<ControlValueOnly> controls { get; set; }
    }

    public class ControlValueOnly
    {
        public string label { get; set; }
        public int type { get; set; }
        public string name { get; set; }
        public string columnName { get; set; }
        public string value { get; set; }
        public DropDownValueOnly dropdown { get; set; }
        public MultiRowFormValueOnly multiRowForm { get; set; }
        public Attachment attachment { get; set; }
        public Calculate calculate { get; set; }
        public AlertInfo alert { get; set; }
        public FormLookupValueOnly formLookup { get; set; }
    }

    public class DropDownValueOnly
    {
        public List<string> listValue { get; set; }
    }
    public class FormLookupValueOnly
    {
        public List<string> keyControlsBindedValue { get; set; }
    }

    public class MultiRowFormValueOnly
    {
        /// <summary>
        /// Each inner list is one row of a multi-row form, holding that row's controls.
        /// </summary>
        public List<List<ControlValueOnly>> rows { get; set; }
    }

    /// <summary>
    /// Pairs a numbering control with a bigint counter column. The two script methods add or drop
    /// that column, and getCounterFieldName fixes its name as the control name plus "_counter", so
    /// both scripts name the same column.
    /// </summary>
    public class Numbering
    {
        public string template { get; set; }
        public List<string> groups { get; set; }
        public int start { get; set; }
        
        public string getCounterFieldName(Control m)
        {
            return m.name + "_counter";
        }

        /// <summary>
        /// Doubles each ']' inside the bracketed names, the SQL Server escape, so a control named
        /// a]b targets [a]]b_counter]. IF EXISTS lets the statement run even when the column is
        /// already gone.
        /// </summary>
        public string deleteExtraScipt(Control m , string tableName)
        {
            return $"ALTER TABLE [{tableName?.Replace("]", "]]")}] DROP COLUMN IF EXISTS [{getCounterFieldName(m).Replace("]", "]]")}];";
        }

        /// <summary>
        /// Uses the same name and escaping as deleteExtraScipt, so a column this adds is the one
        /// that method drops.
        /// </summary>
        public string InsertExtraScipt(Control m , string tableName)
        {
            return $"ALTER TABLE [{tableName?.Replace("]", "]]")}] ADD [{getCounterFieldName(m).Replace("]", "]]")}] bigint;";
        }
    }
    public class Attachment
    {
        public List<FileInfo> uploadList { get; set; }

        public class FileInfo
        {
            public string serverPath { get; set; }
            public string fileName { get; set; }
            public int serverDbId { get; set; }
        }
    }

    public class TableLookup
    {
        public int id { get; set; }
        public string type { get; set; }
        public string lookupField { get; set; }
        public string resultField { get; set; }
        public string resultFieldFormula { get; set; }

        public string controlName { get; set; }
    }
    public class FilterRow
    {
        public int type { get; set; }
        public string staticValue { get; set; }
        public string control { get; set; }
        public string sourceField { get; set; }
        public string sourceFieldFormula { get; set; }
        public string controlValue { get; set; }
    }

    public class Button
    {
        public string colorClass { get; set; }
        public string size { get; set; }
        public List<SolmerioTask> tasks { get; set; }
    }

    /// <summary>
    /// Holds several controls in one slot. getControlByName and Page.isValid replace a group with
    /// its controls when they flatten multi-row rows.
    /// </summary>
    public class ControlGroup
    {
        public List<Control> controls { get; set; }

        /// <summary>
        /// Slim counterpart holding MiniControl items with the same color, class and size settings
        /// as the outer group.
        /// </summary>
        public class MiniControlGroupProp
        {
            public List<MiniControl> controls { get; set; }
            public string color { get; set; }
            public string colorClass { get; set; }
            public string size { get; set; }
        }

        public string color { get; set; }
        public string colorClass { get; set; }
        public string size { get; set; }
    }

    /// <summary>
    /// Settings of one action. TaskType names codes 1 and 2, while type is stored as a plain int.
    /// </summary>
    public class SolmerioTask
    {
        public enum TaskType { smsManager = 1, Email = 2 }
        public int type { get; set; }
        public string webserviceUrl { get; set; }
        public string script { get; set; }
        public int dashboardId { get; set; }
        public int openLinkType { get; set; }
        public int webserviceMethod { get; set; }
        public List<KeyValue> webserviceParameters { get; set; }
        public bool sendOwner { get; set; }
        public bool sendEditor{ get; set; }
        public string smsBody { get; set; }
        public string webserviceResultInField { get; set; }
        public string webserviceResult { get; set; }
        public string webservicePostData { get; set; }
        public string subject { get; set; }
        public List<int>smsRoles { get; set; }
        public FormLookup formInfo { get; set; }
        public Guid uuid{ get; set; }
    }

    public class KeyValue
    {
        public string key { get; set; }
        public string value { get; set; }
    }

    public class Trigger
    {
        public int type { get; set; }
        public List<SolmerioTask>tasks { get; set; }
    }

    public class Calculate
    {
        public string expression { get; set; }
        public string calculatedValue { get; set; }
    }
    public class AlertInfo
    {
        public string expression { get; set; }
        public string message { get; set; }
        public string color { get; set; }
    }

    /// <summary>
    /// Result of Validate and validatePages. An empty new ValidateThen() has null Messages and
    /// therefore reports success.
    /// </summary>
    public class ValidateThen
    {
        public bool IsValid()
        {
            // A null list and an empty list both count as valid.
            return Messages == null || Messages.Count == 0;
        }

        public List<ControlError> Messages { get; set; }
    }
    public class ControlError
    {
        public string name { get; set; }
        public string error { get; set; }
    }

    /// <summary>
    /// clearCacheIfNeed parses value of mapTable.datasource as an integer data source id, so there
    /// value must hold digits.
    /// </summary>
    public class LabelValue
    {
        public string label { get; set; }
        public string value { get; set; }
        public int id { get; set; }
    }

    public class FontInfo
    {
        public bool bold { get; set; }
        public bool italic { get; set; }
        public string color { get; set; }
        public string align { get; set; }
        public string fontSize { get; set; }
        public string fontName { get; set; }
        public string formatString { get; set; }
        public string formatStringCustom { get; set; }
    }

    /// <summary>
    /// Full drop-down settings; MiniDropDownProp repeats the same fields for the slim model. When
    /// multiSelectDropdown is true, both SQL mapping methods return null for the control.
    /// </summary>
    public class DropDown {
        public class MiniDropDownProp
        {
            public List<LabelValue> items { get; set; }
            public List<string> listValue { get; set; }
            public bool multiSelectDropdown { get; set; }
            public bool useRemoteData { get; set; }
            public bool useFormula { get; set; }
            public string formula { get; set; }
            public LabelValue remoteDatasource { get; set; }
            public string remoteColumnKey { get; set; }
            public string remoteColumnKeyFormula { get; set; }
            public string remoteColumnLabel { get; set; }
            public string remoteColumnLabelFormula { get; set; }
            public bool preventRelation { get; set; }
            public bool isUser { get; set; }
            public bool isRole { get; set; }
            public bool isUserVariable { get; set; }
            public string theme { get; set; }
        }
        public List<LabelValue> items { get; set; }
        public List<string> listValue { get; set; }
        public bool multiSelectDropdown { get; set; }
        public bool useRemoteData { get; set; }
        public bool useFormula { get; set; }
        public string formula { get; set; }

        public LabelValue remoteDatasource { get; set; }
        public string remoteColumnKey { get; set; }
        public string remoteColumnKeyFormula { get; set; }
        public string remoteColumnLabel { get; set; }
        public string remoteColumnLabelFormula { get; set; }
        public bool preventRelation { get; set; }
        public bool isUser { get; set; }
        public bool isRole { get; set; }
        public bool isUserVariable { get; set; }

        public string theme { get; set; }

    }
}
