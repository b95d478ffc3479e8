/*
 * Builds and runs a parameterized SQL query against the table named by ChartInfo.CubeName and
 * returns each result row as a list of strings. Column references such as index-N and calc-N are
 * resolved through the Schema table and the calculated fields read from the chart's JSON detail,
 * using GetSelectExpByUniqename and replaceIndexByName. Filter values are gathered into one
 * numbered parameter list, and every command built attaches that whole list. When IsPivot is not
 * -1, the query groups by the current drill-down column and aggregates numeric series columns.
 * Otherwise it builds a paged table query with column filters, ordering, a total count and
 * optional measure summaries, and writes paging defaults back into TableInfo.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
using BLL.Security;
using BLL.Process.DataProvider;

namespace BLL.Process
{
    /// <summary>
    /// Holds one chart request. getQuery reads all of its fields and can change TableInfo.Page and
    /// TableInfo.Limit.
    /// </summary>
    public class QueryEngine
    {
        ChartInfo ChartInfo;
        string Username;
        /// <summary>
        /// Drill-down values, each written as a prefix like "[index-5]" followed by the selected
        /// value. The number of entries also chooses which column the pivot query groups on.
        /// </summary>
        Stack<string> FilterStack;
        /// <summary>
        /// One row per source column, holding at least ColumnName and DataTypeName. A column number
        /// N in "index-N" is used directly as a row index into this table.
        /// </summary>
        DataTable Schema;
        /// <summary>
        /// -1 selects the paged table query. Values 1 to 4 choose sum, Average, Count and min, and
        /// any other value chooses max.
        /// </summary>
        int IsPivot;
        /// <summary>
        /// Paging, ordering and column filters for table mode. Order and Filter entries refer to
        /// positions in the non-measure column list, not to schema indexes.
        /// </summary>
        TableInfo TableInfo;
        /// <summary>
        /// Summary requests for table mode, matched to shown column headers by name. The type is 1
        /// to 5 for SUM, AVG, COUNT, MIN or MAX.
        /// </summary>
        ResultRow[] resultRows;
        /// <summary>
        /// Only stores its arguments. All the work happens in getQuery.
        /// </summary>
        public QueryEngine(ChartInfo ChartInfo, string Username, Stack<string> FilterStack, DataTable Schema, int IsPivot, TableInfo TableInfo, ResultRow[] resultRows)
        {
            this.ChartInfo = ChartInfo;
            this.Username = Username;
            this.FilterStack = FilterStack;
            this.Schema = Schema;
            this.IsPivot = IsPivot;
            this.TableInfo = TableInfo;
            this.resultRows = resultRows;

        }
        public List<List<string>> getQuery()
        {
            List<string[]> expParam = new List<string[]>();
            string Query = "";
            var serializer = new JavaScriptSerializer();
            List<string> Rows = new List<string>();
            List<string> indexFinal = new List<string>();
            List<List<string>> SecondPhrase = new List<List<string>>();
            List<List<string>> ThirdPhrase = new List<List<string>>();


            // Axis, series and where items all take part in the member and variable filters. The
            // order here also sets the positions in indexFinal.
            List<HierarchyInfo> list1 = new List<HierarchyInfo>();
            if (ChartInfo.Hierarchies != null) list1.AddRange(ChartInfo.Hierarchies);
            if (ChartInfo.SeriesLevel != null) list1.AddRange(ChartInfo.SeriesLevel);
            if (ChartInfo.Where != null) list1.AddRange(ChartInfo.Where);
            // Column names by schema position. These are used directly as SQL text in table mode.
            List<string> headers = Schema.AsEnumerable().Select(m => m["ColumnName"].ToString()).ToList();

            // Each calculated field is read from the JSON as a string array of [uniquename such as
            // "calc-2", display header, formula]. If the detail cannot be read, the catch leaves
            // the list empty and no calculated fields are used.
            List<string[]> calculatedFields = new List<string[]>();
            List<string[]> calculatedMeasures = new List<string[]>();
            dynamic Detail = null;
            try
            {
                Detail = serializer.DeserializeObject(ChartInfo.Detail);
                object[] lstCalcFields = Detail["chartProp"]["calculatedFields"] as object[];
                calculatedFields = lstCalcFields.Select(m => ((object[])m).Select(n => n as string).ToArray()).ToList();
            }
            catch (Exception ex)
            {

            }
            try
            {
                object[] lstCalcFields = Detail["chartProp"]["calculatedMeasures"] as object[];
                List<string[]> calculatedMeasuresTmp = lstCalcFields.Select(m => ((object[])m).Select(n => n as string).ToArray()).ToList();
            }
            catch (Exception ex)
            {

            }
            calculatedFields.ForEach(m =>
            {
                if (m[2] != null) m[2] = preventSqlInjection(m[2]);
            });
            // Gives pairs of [uniquename, formula with index-N replaced by the bracketed column
            // name]. This is built before the type lookup below replaces the list with
            // four-element arrays.
            List<string[]> calculatedMeasures1 = ConvertFunctions(calculatedFields);
            List<string> calculatedFieldsHeaders = calculatedFields.Select(m => m[1]).ToList();
            // For each formula, runs "SELECT formula FROM cube" with CommandBehavior.SchemaOnly to
            // learn its result type without reading rows. A fourth element is then added, holding
            // the text of the bool from InNumber ("True" or "False"); bool.Parse reads it later in
            // pivot mode.
            if (calculatedFields.Count > 0)
            {
                calculatedFields = calculatedFields.Select(m =>
                {
                    string t = string.Format("SELECT {0} FROM {1}", replaceIndexByName(m[2], Schema), ChartInfo.CubeName);
                    SqlConnection schemaConn = new SqlConnection(new EDMs.DashboardAppDataEntities().Database.Connection.ConnectionString);
                    schemaConn.Open();
                    SqlCommand schemaCommand = new SqlCommand(t, schemaConn);
                    SqlDataReader res1 = schemaCommand.ExecuteReader(CommandBehavior.SchemaOnly);
                    DataTable schemaTable = res1.GetSchemaTable();
                    res1.Close();
                    schemaConn.Close();
                    return new string[] { m[0], m[1], m[2], DataSource.Helper.InNumber(schemaTable.Rows[0]["DataTypeName"].ToString()).ToString() };
                }).ToList();
            }
            // The first pass skips measure-N items. It records a result alias for every other
            // item: "c" plus the number for calc items and "x" plus the number for index items.
            // This pass also turns explicit member lists into OR groups.
            foreach (var item in list1)
            {
                if (Regex.IsMatch(item.Name, "measure-\\d+")) continue;
                bool isCalc = Regex.IsMatch(item.Name, "calc-\\d+");


                string tem = item.Name.Replace("index-", "").Replace("calc-", "");
                Rows.Add(isCalc ? calculatedMeasures1.Where(m => m[0].Equals(item.Name)).Select(m => m[1]).First() + " as c" + tem : Schema.Rows[int.Parse(tem)]["columnName"]?.ToString() + " as x" + tem);
                // indexFinal keeps the same order as the non-measure items of list1. Pivot mode
                // takes the entry at position StackList.Count as its grouping column.
                indexFinal.Add(isCalc ? "c" + tem : "x" + tem);
                if (item.Members != null && item.Members.Count > 0)
                {
                    // Member lists are used only when no user property is attached. Otherwise the
                    // second pass filters this item by the user's variable values.
                    if (item.UserProperties == null || item.UserProperties.Count == 0)
                    {
                        List<string> l = new List<string>();

                        foreach (string m in item.Members)
                        {
                            // Strips the leading reference tag from the member value, so
                            // "[index-3]Tehran" is passed as the parameter value "Tehran".
                            string m2 = Regex.Replace(m, @"^\[(index|calc)-\d+\]", "");
                            l.Add(GetSelectExpByUniqename(item.Name, calculatedFields) + "=@MemberParam" + expParam.Count);
                            expParam.Add(new string[] { "@MemberParam" + expParam.Count, m2 });
                        }

                        SecondPhrase.Add(l);
                    }
                }

            }
            // The second pass builds one OR group per item from the values of the user variables
            // and global variables named on that item.
            foreach (var item in list1)
            {
                if (Regex.IsMatch(item.Name, "measure-\\d+")) continue;
                bool isCalc = Regex.IsMatch(item.Name, "calc-\\d+");
                string col = item.Name.Replace("index-", "").Replace("calc-", "");
                List<string> OrClause = new List<string>();
                // Adds one equality per non-null value, each with the next parameter number. A
                // variable with values A and B gives "col=@MemberParamK OR col=@MemberParamK+1".
                Action<List<string>> calcUserVariblesparam = vals =>
                {
                    vals.ForEach(m =>
                    {
                        if (m != null)
                        {
                            string v = Regex.Replace(m, @"^\[(index|calc)-\d+\]", "");
                            OrClause.Add(GetSelectExpByUniqename(item.Name, calculatedFields) + "=@MemberParam" + expParam.Count);
                            expParam.Add(new string[] { "@MemberParam" + expParam.Count, v });
                        }
                    });
                };
                // Loaded again for every item in the loop, for the user looked up by Username.
                List<UsersProperty> uvUser = Security.Users.GetUserProperties(Security.Users.getUserByUsername(Username), true);
                List<UsersProperty> uvGlobal;
                if (item.UserProperties != null && item.UserProperties.Count > 0)
                {
                    foreach (var Member in item.UserProperties)
                    {

                        var uv = uvUser.Find(m => m.Key.Equals(Member));
                        // A variable named on the item but not defined for the user stops the
                        // whole query with an exception that names the variable.
                        if (uv == null) throw new Exception("متغیر " + Member + " برای کاربری شما تعریف نشده است. برای اطلاعات بیشتر با مدیر سیستم تماس بگیرید.");
                        calcUserVariblesparam(uv.Value);
                    }
                }
                uvGlobal = Security.Users.UsersDetail.GetUserGlobalVariables(Username);
                if (item.GlobalViariable != null && item.GlobalViariable.Count > 0)
                {
                    foreach (var Member in item.GlobalViariable)
                    {

                        var uv = uvGlobal.Find(m => m.Key.Equals(Member));
                        if (uv == null) throw new Exception("متغیر " + Member + " برای کاربری شما تعریف نشده است. برای اطلاعات بیشتر با مدیر سیستم تماس بگیرید.");
                        calcUserVariblesparam(uv.Value);
                    }
                }
                // Items that end up with no values add no group, so they do not narrow the result.
                if (OrClause.Count > 0) ThirdPhrase.Add(OrClause);
            }

            // Stack enumeration starts from the most recent push. Reversing it lists the filters
            // in the order they were applied.
            List<string> StackList = FilterStack.ToList();
            StackList.Reverse();
            List<string> ListPhrase = new List<string>();
            for (int i = 0; i < StackList.Count; i++)
            {
                // From "[calc-4]Foo", SelectedIndex becomes "4", index becomes "calc-4" and the
                // stripped value becomes "Foo". A stack entry without this prefix is left
                // unchanged by the two replacements.
                string SelectedIndex = Regex.Replace(StackList[i], @"^\[(index|calc)-(\d+)\].*", "$2");
                string index = Regex.Replace(StackList[i], @"^\[(index|calc)-(\d+)\].*", "$1-$2");
                string strippedFilterStack = Regex.Replace(StackList[i], @"^\[(index|calc)-\d+\]", "");
                ListPhrase.Add(GetSelectExpByUniqename(index, calculatedFields) + "=@MemberParam" + expParam.Count);
                expParam.Add(new string[] { "@MemberParam" + expParam.Count, strippedFilterStack });
            }
            var FilterStackClause = string.Join(" AND ", ListPhrase);
            // Values inside a group are joined with OR, and the groups are joined with AND. For
            // groups [a,b] and [c], the result is "(a OR b) AND (c)". With no groups the text is
            // "()", which the next lines turn into 1=1.
            string orClause = "(" + string.Join(") AND (", SecondPhrase.Select(m => string.Join(" OR ", m)).ToList()) + ")";
            string andClause2 = "(" + string.Join(") AND (", ThirdPhrase.Select(m => string.Join(" OR ", m)).ToList()) + ")";
            orClause = orClause.Equals("()") ? "1=1" : orClause;
            andClause2 = andClause2.Equals("()") ? "1=1" : andClause2;
            FilterStackClause = string.IsNullOrEmpty(FilterStackClause) ? "1=1" : FilterStackClause;
            string whereClause = orClause + " AND " + andClause2 + " AND " + FilterStackClause;

            // Pivot mode uses the member, variable and drill-down conditions as its WHERE clause.
            // The table branch below filters only by TableInfo.Filter.
            if (IsPivot != -1)
            {
                List<HierarchyInfo> SeriesLevel = ChartInfo.SeriesLevel.Where(m => !Regex.IsMatch(m.Name, @"measure-\d+")).ToList();
                if (ChartInfo.SeriesLevel == null || ChartInfo.SeriesLevel.Count == 0) throw new Exception("زمانی که از ویژگی تجمیع استفاده می\u200Cکنید محور عمودی نمی\u200Cتواند خالی باشد");
                // Decides for each series column whether to aggregate it or group by it. Index
                // columns use the schema's DataTypeName. Calc columns use the stored type flag,
                // and a missing flag counts as false.
                List<bool> IsNumeric = SeriesLevel.Select(s =>
                {

                    if (Regex.IsMatch(s.Name, @"index-\d+"))
                        return DataSource.Helper.InNumber(Schema.Rows[int.Parse(s.Name.Replace("index-", "").Replace("calc-", ""))]["DataTypeName"].ToString());
                    return Regex.IsMatch(s.Name, @"calc-\d+") && bool.Parse(calculatedFields.Where(m => m[0].Equals(s.Name)).Select(m => m.Length >= 4 ? m[3] : "false").First());
                }).ToList();
                string aggregation = IsPivot == 1 ? "sum" :
                                        IsPivot == 2 ? "Average" :
                                         IsPivot == 3 ? "Count" :
                                         IsPivot == 4 ? "min" : "max";
                // The Where((m, i) => ...) index lines up with IsNumeric because both come from
                // the same SeriesLevel list. With aggregation "sum" and numeric column index-7,
                // this gives " sum([col]) as s7".
                string SFunctions = string.Join(",", SeriesLevel.Where((m, i) => IsNumeric[i]).Select(m =>
                {
                    int Inm = int.Parse(m.Name.Replace("index-", "").Replace("calc-", ""));
                    return " " + aggregation + "(" + GetSelectExpByUniqename(m.Name, calculatedFields) + ") as s" + Inm;
                }));

                SFunctions = string.IsNullOrEmpty(SFunctions) ? "" : " ," + SFunctions;
                // Non-numeric series columns join the head column in both SELECT and GROUP BY, so
                // every selected plain column is grouped.
                string group = string.Join(",", SeriesLevel.Where((m, i) => !IsNumeric[i]).Select(m =>
                {
                    return GetSelectExpByUniqename(m.Name, calculatedFields);
                }));
                group = string.IsNullOrEmpty(group) ? "" : " ," + group;

                // The head is the non-measure item at depth StackList.Count. With two drill-down
                // filters applied, the third non-measure item of list1 is grouped on. There must
                // be more non-measure items than stack entries.
                if (Regex.IsMatch(indexFinal[StackList.Count], @"c\d+"))
                {
                    var calcField = calculatedFields.Where(m => m[0].Equals("calc-" + indexFinal[StackList.Count].Replace("c", ""))).Select(m => m[1]).First();
                }
                else
                {
                    var field = headers[int.Parse(indexFinal[StackList.Count].Replace("x", ""))];
                }
                // Turns the alias back into a uniquename, for example "x3" into "index-3" and "c2"
                // into "calc-2", and then into its SQL expression.
                string head = GetSelectExpByUniqename(indexFinal[StackList.Count].Replace("c", "calc-").Replace("x", "index-"), calculatedFields);

                string select = head + group + SFunctions;
                string groupby = head + group;
                // Produces SELECT head, group columns, aggregates FROM cube WHERE conditions GROUP
                // BY head, group columns.
                Query = $"SELECT {select} FROM {ChartInfo.CubeName} WHERE {whereClause} GROUP BY {groupby};";
            }
            else
            {
                // Table mode shows axis and series columns in that order, without measures.
                // TableInfo Order and Filter Index values refer to positions in this list.
                var nlist = new List<HierarchyInfo>();
                if (ChartInfo.Hierarchies != null) nlist.AddRange(ChartInfo.Hierarchies);
                if (ChartInfo.SeriesLevel != null) nlist.AddRange(ChartInfo.SeriesLevel);
                nlist = nlist.Where(m => !Regex.IsMatch(m.Name, @"measure-\d+")).ToList();
                string select = string.Join(", ", nlist.Select(m => headers[int.Parse(m.Name.Replace("index-", "").Replace("calc-", ""))]));

                List<bool> isNumberic = nlist.Select(s => DataSource.Helper.InNumber(Schema.Rows[int.Parse(s.Name.Replace("index-", "").Replace("calc-", ""))]["DataTypeName"].ToString())).ToList();

                string orderByClause = null;
                if (TableInfo.Order != null)
                {
                    // Reverses the order list in place only while the ORDER BY text is built, then
                    // reverses it back so the caller's list is left as it was. A DescType of 2
                    // gives DESC, and any other value gives ASC.
                    TableInfo.Order.Reverse();
                    orderByClause = string.Join(", ", TableInfo.Order.Select(m =>
                    {
                        int id = int.Parse(nlist[m.Index].Name.Replace("index-", "").Replace("calc-", ""));
                        return headers[id] + (m.DescType == 1 ? " ASC" : m.DescType == 2 ? " DESC" : " ASC");
                    }));
                    TableInfo.Order.Reverse();
                }
                string FilterParamClause = null;
                List<string> FilterParamClause2 = new List<string>();
                // Each filter with a non-empty parameter adds one condition, and all conditions
                // are joined with AND. Text columns are compared through a REPLACE chain, so
                // column and value are matched in the same letter form.
                if (TableInfo.Filter != null)
                {
                    foreach (var item in TableInfo.Filter)
                    {
                        int id = int.Parse(nlist[item.Index].Name.Replace("index-", "").Replace("calc-", ""));
                        if (string.IsNullOrEmpty(item.FilterParameter)) continue;

                        // Applies to the value the same letter mapping that the SQL REPLACE chain
                        // applies to the column. This lets variant spellings of the same letters
                        // compare equal.
                        string Param = item.FilterParameter.Replace('ي', 'ی').Replace('إ', 'ا').Replace('ؤ', 'و').Replace('أ', 'ا').Replace('ي', 'ی').Replace('ک', 'ك');
                        switch (item.FilterType)
                        {
                            // This case always uses the normalized text comparison, whatever the
                            // column type.
                            case 1://Contain
                                FilterParamClause2.Add(string.Format("REPLACE(REPLACE(REPLACE(REPLACE(REPLACE({0},'ي','ی'),'إ','ا'),'ؤ','و'),'أ','ا'),'ک', 'ك') = @FilterParameter{1}", headers[id], expParam.Count));
                                expParam.Add(new string[] { "@FilterParameter" + expParam.Count, Param });
                                break;
                            case 2://Equal to
                                // Numeric columns are compared directly. All others go through the
                                // REPLACE normalization before the comparison.
                                FilterParamClause2.Add(isNumberic[item.Index] ?
                                    string.Format("{0} = @FilterParameter{1}", headers[id], expParam.Count) :
                                    string.Format("REPLACE(REPLACE(REPLACE(REPLACE(REPLACE({0},'ي','ی'),'إ','ا'),'ؤ','و'),'أ','ا'),'ک', 'ك') = @FilterParameter{1}", headers[id], expParam.Count));
                                expParam.Add(new string[] { "@FilterParameter" + expParam.Count, Param });
                                break;
                            case 3://Greater than
                                FilterParamClause2.Add(isNumberic[item.Index] ?
                                    string.Format("{0} > @FilterParameter{1}", headers[id], expParam.Count) :
                                    string.Format("REPLACE(REPLACE(REPLACE(REPLACE(REPLACE({0},'ي','ی'),'إ','ا'),'ؤ','و'),'أ','ا'),'ک', 'ك') > @FilterParameter{1}", headers[id], expParam.Count));
                                expParam.Add(new string[] { "@FilterParameter" + expParam.Count, Param });
                                break;
                            case 4://Less than
                                FilterParamClause2.Add(isNumberic[item.Index] ?
                                    string.Format("{0} < @FilterParameter{1}", headers[id], expParam.Count) :
                                    string.Format("REPLACE(REPLACE(REPLACE(REPLACE(REPLACE({0},'ي','ی'),'إ','ا'),'ؤ','و'),'أ','ا'),'ک', 'ك') < @FilterParameter{1}", headers[id], expParam.Count));
                                expParam.Add(new string[] { "@FilterParameter" + expParam.Count, Param });
                                break;
                            case 5://Between
                                // Splits on commas, spaces and hyphens, dropping empty parts.
                                // "10-20" becomes ["10","20"] and gives BETWEEN @FilterParameterK
                                // AND @FilterParameterK+1. With fewer than two parts no condition
                                // is added, and parts after the second are ignored.
                                var unFilteredValues = item.FilterParameter.Split(new string[] { ",", " ", "-" }, StringSplitOptions.RemoveEmptyEntries);
                                if (unFilteredValues.Length >= 2)
                                {
                                    FilterParamClause2.Add(isNumberic[item.Index] ?
                                        string.Format("{0} BETWEEN @FilterParameter{1} AND  @FilterParameter{2}", headers[id], expParam.Count, expParam.Count + 1) :
                                        string.Format("REPLACE(REPLACE(REPLACE(REPLACE(REPLACE({0},'ي','ی'),'إ','ا'),'ؤ','و'),'أ','ا'),'ک', 'ك') BETWEEN @FilterParameter{1} AND @FilterParameter{2}", headers[id], expParam.Count, expParam.Count + 1));
                                    expParam.Add(new string[] { "@FilterParameter" + expParam.Count, unFilteredValues[0].Replace('ي', 'ی').Replace('إ', 'ا').Replace('ؤ', 'و').Replace('أ', 'ا').Replace('ي', 'ی').Replace('ک', 'ك') });
                                    expParam.Add(new string[] { "@FilterParameter" + expParam.Count, unFilteredValues[1].Replace('ي', 'ی').Replace('إ', 'ا').Replace('ؤ', 'و').Replace('أ', 'ا').Replace('ي', 'ی').Replace('ک', 'ك') });

                                }
                                break;
                        }
                    }
                    FilterParamClause = string.Join(" AND ", FilterParamClause2);
                }

                // Total number of rows matching the column filters. When Limit is 0 it becomes the
                // page size.
                string CountTotalQuery = $"SELECT COUNT(*) FROM {ChartInfo.CubeName} WHERE {(string.IsNullOrEmpty(FilterParamClause) ? "1=1" : FilterParamClause)};";
                SqlConnection conn1 = new SqlConnection(new EDMs.DashboardAppDataEntities().Database.Connection.ConnectionString);
                conn1.Open();
                SqlCommand command1 = new SqlCommand(CountTotalQuery, conn1);
                foreach (var add in expParam)
                    command1.Parameters.Add(new SqlParameter(add[0], SqlDbType.NVarChar) { Value = add[1] });
                var Count = (int)command1.ExecuteScalar();
                conn1.Close();

                // Display headers for the shown columns: calc items use their calculated-field
                // header, and others use the schema column name. resultRows names are matched
                // against this list.
                List<string> ShowedDataHeaders = nlist.Select(s =>
                {
                    if (Regex.IsMatch(s.Name, @"calc-\d+"))
                        return calculatedFieldsHeaders[calculatedFields.FindIndex(m => m[0].Equals(s.Name))];
                    else
                        return headers[int.Parse(s.Name.Replace("index-", ""))];
                }).ToList();
                // A page of 0 or less means defaults: page 1 with 100 rows, stored back into
                // TableInfo. A given page with Limit 0 fetches all Count rows on one page.
                int page = 1, limit = 100;
                if (this.TableInfo != null && TableInfo.Page > 0)
                {
                    TableInfo.Limit = TableInfo.Limit == 0 ? Count : TableInfo.Limit;
                    page = TableInfo.Page;
                    limit = TableInfo.Limit;
                }
                else
                {
                    TableInfo.Page = page;
                    TableInfo.Limit = limit;
                }
                //calculate measures summary
                List<(string, double?, string)> measureCalc = new[] { ("", (double?)0, "") }.ToList();
                measureCalc.Clear();

                if (resultRows != null)
                {
                    foreach (var item in resultRows)
                    {
                        // Rows whose name is not a shown header are skipped. The position i also
                        // selects the column's numeric flag.
                        int i = Array.FindIndex(ShowedDataHeaders.ToArray(), r => r.Equals(item.Name));
                        if (i == -1) continue;
                        bool isNumber = isNumberic[i];
                        double? value = null;
                        try
                        {

                            string t = "";
                            // Each summary runs its own query over the same filters and
                            // parameters. Any failure, including an unknown type that leaves the
                            // SQL empty, stores null for that column.
                            switch (item.Type)
                            {
                                case 1:
                                    t = $"SELECT SUM({ShowedDataHeaders[i]}) FROM {ChartInfo.CubeName} WHERE {(string.IsNullOrEmpty(FilterParamClause) ? "1=1" : FilterParamClause)}";
                                    break;
                                case 2:
                                    t = $"SELECT AVG({ShowedDataHeaders[i]}) FROM {ChartInfo.CubeName} WHERE {(string.IsNullOrEmpty(FilterParamClause) ? "1=1" : FilterParamClause)}";
                                    break;
                                case 3:
                                    t = $"SELECT Count({ShowedDataHeaders[i]}) FROM {ChartInfo.CubeName} WHERE {(string.IsNullOrEmpty(FilterParamClause) ? "1=1" : FilterParamClause)}";
                                    break;
                                case 4:
                                    t = $"SELECT MIN({ShowedDataHeaders[i]}) FROM {ChartInfo.CubeName} WHERE {(string.IsNullOrEmpty(FilterParamClause) ? "1=1" : FilterParamClause)}";
                                    break;
                                case 5:
                                    t = $"SELECT MAX({ShowedDataHeaders[i]}) FROM {ChartInfo.CubeName} WHERE {(string.IsNullOrEmpty(FilterParamClause) ? "1=1" : FilterParamClause)}";
                                    break;
                            }

                            conn1.Open();
                            command1 = new SqlCommand(t, conn1);
                            foreach (var add in expParam)
                                command1.Parameters.Add(new SqlParameter(add[0], SqlDbType.NVarChar) { Value = add[1] });
                            value = (int)command1.ExecuteScalar();
                            conn1.Close();
                        }
                        catch (Exception ex)
                        {
                            value = null;
                        }
                        measureCalc.Add((item.Name, value, item.Type + ""));
                    }
                }
                // SQL Server needs ORDER BY for OFFSET/FETCH, so "(SELECT 0)" stands in when no
                // order is given. Page 3 with limit 100 gives OFFSET 200 ROWS FETCH NEXT 100 ROWS
                // ONLY.
                Query = $"SELECT {select} FROM {ChartInfo.CubeName} WHERE {(string.IsNullOrEmpty(FilterParamClause) ? "1=1" : FilterParamClause)} ORDER BY {(string.IsNullOrEmpty(orderByClause) ? "(SELECT 0)" : orderByClause)} OFFSET {(page - 1) * limit} ROWS FETCH NEXT {limit} ROWS ONLY;";

            }

            SqlConnection conn = new SqlConnection(new EDMs.DashboardAppDataEntities().Database.Connection.ConnectionString);
            conn.Open();
            SqlCommand command = new SqlCommand(Query, conn);
            foreach (var add in expParam)
            {
                // Every collected parameter is attached. A third element equal to "float" makes it
                // Float, and all others are NVarChar.
                SqlParameter param = new SqlParameter(add[0], add.Length == 3 && add[2].Equals("float") ? SqlDbType.Float : SqlDbType.NVarChar);
                param.Value = add[1];
                command.Parameters.Add(param);
            }
            var res = command.ExecuteReader();
            var res2 = new List<List<string>>();
            var res3 = new List<string>();
            // Each column value is turned into text with ToString, so the caller gets strings in
            // SELECT order.
            while (res.Read())
            {
                res3 = new List<string>();
                for (int i = 0; i < res.FieldCount; i++)
                {
                    res3.Add(res[i].ToString());
                }
                res2.Add(res3);
            }
            res.Close();
            conn.Close();
            return res2;
        }
        /// <summary>
        /// An index-N name gives schema column N's name. A calc-N name gives that calculated
        /// field's formula with column references resolved. First() throws if the calc name is not
        /// in the list.
        /// </summary>
        private string GetSelectExpByUniqename(string uniquename, List<string[]> calculatedFields)
        {
            if (!Regex.IsMatch(uniquename, @"calc-\d+"))
                return Schema.Rows[int.Parse(uniquename.Replace("index-", ""))]["ColumnName"].ToString();
            return replaceIndexByName(calculatedFields.Where(m => m[0].Equals(uniquename)).Select(m => m[2]).First(), Schema);
        }
        /// <summary>
        /// Replaces every index-N in a formula (case-insensitive) with the bracketed name of schema
        /// row N and keeps the other text as it is. "index-2 * 100" with column 2 named Price
        /// becomes "[Price] * 100". Null or empty input is returned unchanged.
        /// </summary>
        public static string replaceIndexByName(string formula, DataTable schema)
        {
            if (string.IsNullOrEmpty(formula))
                return formula;

            Regex myRegex = new Regex(@"index-(\d+)", RegexOptions.IgnoreCase);
            string _formated = ""; //accumulated formated string
            Match _m = myRegex.Match(formula);
            int _last = 0;
            while (_m.Success)
            {
                Group capture = _m.Groups[1]; //index number
                if (String.IsNullOrEmpty(capture.Value))
                {
                    _m = _m.NextMatch();
                    continue;
                }
                // Copies the text between the previous match and this one, then the bracketed
                // name. _last moves past the match, so the tail is appended once after the loop.
                _formated += formula.Substring(_last, _m.Index - _last);
                _formated += "[" + (schema.Rows[int.Parse(capture.Value)]["ColumnName"]?.ToString()) + "]";
                _last = _m.Index + _m.Length;
                _m = _m.NextMatch();

            }
            _formated += formula.Substring(_last, formula.Length - _last);
            return _formated;
        }
        /// <summary>
        /// Removes each listed substring in turn and leaves everything else. The replacements run
        /// in sequence, so a later removal can act on text formed by an earlier one.
        /// </summary>
        public static string preventSqlInjection(string QueryExpression)
        {
            return QueryExpression.Replace(";", "").Replace("--", "").Replace("xp_", "").Replace("/*", "").Replace("*/", "");
        }
        /// <summary>
        /// Gives two-element arrays [uniquename, resolved formula] in the same order as the input.
        /// The first pass looks up calc expressions here by uniquename.
        /// </summary>
        private List<string[]> ConvertFunctions(List<string[]> calculatedFields)
        {
            return calculatedFields.Select(m =>
            {
                string formula = m[2];
                return new string[] { m[0], replaceIndexByName(formula, Schema) };
            }).ToList();

        }
    }
}
