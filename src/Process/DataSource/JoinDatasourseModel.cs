/*
 * Builds SQL Server query text for a data source composed from other data sources, and carries the
 * form values for it. GetScript chooses the shape from relationType. JOIN yields one SELECT whose
 * FROM chains the relations in relationsList. The set operators yield one SELECT per source,
 * joined by the operator. Fields and sources are identified by strings such as "12-3,5", meaning
 * data source 12, partition 3, column index 5. Each id is resolved by loading the tbl_DataSources
 * row and reading column names from its stored XML schema. The JSON in aliasArray renames output
 * columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BLL.Process.Alert;
using EDMs;

namespace BLL.Process.DataSource
{
    using System.Web.Script.Serialization;

    public class JoinDatasourseModel
    {
        /// <summary>
        /// QUERY joins the per-source SELECTs with a single space instead of an operator, and any
        /// unlisted relationType throws.
        /// </summary>
        public string GetScript()
        {
            switch (this.relationType)
            {
                case "JOIN":
                    return GetJoinScript();
                case "UNION":
                    return GetSetScript("UNION");
                case "UNION ALL":
                    return GetSetScript("UNION ALL");
                case "INTERSECT":
                    return GetSetScript("INTERSECT");
                case "EXCEPT":
                    return GetSetScript("EXCEPT");
                case "QUERY":
                    return GetSetScript(" ");
                default:
                    throw new Exception("نوع ارتباط بین جداول تعریف نشده است");
            }
        }

        public string GetJoinScript()
        {
            var rObj = this.relationsList;
            // With no relations there is no SELECT. Instead the result is one "table AS [alias]"
            // line per selected source, or a custom-query marker when no sources are selected.
            if (rObj == null)
            {
                if (this.selectedDs == null) return " /*Custom Query*/\r\n";
                var dd1 = this.selectedDs.Select(m => GetDatasourceName(m)).ToList();
                var ss1 = dd1.Select(m => $"{ m[0] } AS { m[1] }").ToList();
                return string.Join("\r\n", ss1);
            }

            // Works on a copy so that removing relations while building never changes
            // relationsList; an empty list throws at robjects[0].
            var robjects = rObj.Select(m => m).ToList();

            var firstItem = robjects[0];
            robjects.RemoveAt(0);

            // Source ids already present in the FROM clause, used to find the next relation that
            // connects to them.
            var insertedList = new List<string>() {
                firstItem.left, firstItem.right
            };

            var from1 = GetDatasourceName(firstItem.left);
            var from2 = GetDatasourceName(firstItem.right);

            // With repeatRows, each side is replaced by a numbered subquery so that duplicate key
            // rows pair up by position instead of multiplying.
            var from11 = firstItem.repeatRows ? GetSelectByRowNumber(firstItem, false) : from1[0];
            var from22 = firstItem.repeatRows ? GetSelectByRowNumber(firstItem, true) : from2[0];
            var body = $"{from11} as {from1[1]} \r\n{firstItem.relation} {from22} as {from2[1]} ON {GetConditionString(firstItem)}";

            // Each pass takes the first remaining relation touching an already joined source. If
            // none does, a new group of sources is started after a CROSS JOIN.
            while (robjects.Count > 0)
            {
                firstItem = robjects.FirstOrDefault(m => insertedList.Contains(m.left) || insertedList.Contains(m.right));
                if (firstItem == null)
                {
                    firstItem = robjects[0];
                    robjects.RemoveAt(0);

                    from1 = GetDatasourceName(firstItem.left);
                    from2 = GetDatasourceName(firstItem.right);

                    from11 = firstItem.repeatRows ? GetSelectByRowNumber(firstItem, false) : from1[0];
                    from22 = firstItem.repeatRows ? GetSelectByRowNumber(firstItem, true) : from2[0];

                    body += $"\r\nCROSS JOIN {from11} as {from1[1]} {firstItem.relation} {from22} as {from2[1]} ON {GetConditionString(firstItem)}";

                    insertedList.Add(firstItem.right);
                    insertedList.Add(firstItem.left);
                    continue;
                }
                // When the left side is already joined, the right side is the one added; otherwise
                // the left side is added, on the assumption that the right side is present.
                var rightIsNew = false;
                if (insertedList.Contains(firstItem.left))
                {
                    rightIsNew = true;

                }
                var from23 = rightIsNew ? GetDatasourceName(firstItem.right) : GetDatasourceName(firstItem.left);
                var from24 = firstItem.repeatRows ? GetSelectByRowNumber(firstItem, rightIsNew) : from23[0];

                // Only the newly added source is named here, while the ON condition refers to both
                // aliases.
                body += $"\r\n{firstItem.relation} {from24} as {from23[1]} ON {GetConditionString(firstItem)}";
                robjects.Remove(firstItem);

                if (rightIsNew)
                {
                    insertedList.Add(firstItem.right);
                }
                else
                {
                    insertedList.Add(firstItem.left);
                }
            }

            var db = new DashboardAppDataEntities();
            // Tracks output names already used. Repeats get a numeric suffix: three fields named
            // Id become Id, Id AS [Id1] and Id AS [Id2].
            Dictionary<string, string> dic = new Dictionary<string, string>();
            var fields = this.selectedFields.Select((m, i) =>
            {
                var temp = m.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                var DsID = temp[0];
                // For "12-3" this gives DsId "12" and partition "-3". For "12" it gives "12" and
                // an empty partition, so the alias is just the source name.
                var DsId = Regex.Replace(DsID, @"(\d+)-\d+", "$1");
                var partition = Regex.Replace(DsID, @"\d+(-(\d+))?", "$1");

                var entity = db.tbl_DataSources.Find((long)int.Parse(DsId));
                var res = new DataSet();
                res.ReadXml(new StringReader(entity.Schema));

                // Datatable - یک سری از ستون ها می باشد
                var d1Name = res.Tables["SchemaTable"].AsEnumerable().Select(n => n["ColumnName"].ToString()).ToList()[int.Parse(temp[1])];
                var column = d1Name;
                var isEn = false;
                // Aliases are keyed by the whole field string. An aliased field always gets an AS
                // clause, even without a suffix.
                if (this.aliasArrayDic.ContainsKey(m))
                {
                    column = this.aliasArrayDic[m];
                    isEn = true;
                }

                var extra = "";
                var num = 0;
                while (dic.ContainsKey(column + extra))
                {
                    num++;
                    extra = num.ToString();
                }

                dic.Add(column + extra, column);

                // Columns are qualified by the source alias, e.g. [Sales-3].[Amount], because
                // several tables share the FROM clause.
                return $"[{entity.Name}{partition}].[{d1Name}] {((string.IsNullOrEmpty(extra) && !isEn) ? "" : "AS [" + column + extra + "]")}";

            }).ToList();

            return $"Select {string.Join(",\r\n    ", fields)} \r\nFROM {body}";
        }

        /// <summary>
        /// Produces one SELECT per distinct source token, with the operator placed between them.
        /// </summary>
        public string GetSetScript(string op)
        {
            var db = new DashboardAppDataEntities();
            // Uses the same fallback as GetJoinScript when no fields are chosen.
            if (this.selectedFields == null)
            {
                if (this.selectedDs == null) return " /*Custom Query*/\r\n";
                var dd1 = this.selectedDs.Select(m => GetDatasourceName(m)).ToList();
                var ss1 = dd1.Select(m => $"{ m[0] } AS { m[1] }").ToList();
                return string.Join("\r\n", ss1);
            }
            this.selectedFields.ToList().Sort((x, y) =>
            {
                if (string.IsNullOrEmpty(x) && string.IsNullOrEmpty(y)) return 0;

                x = x.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries)[0];
                y = y.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries)[0];

                var xName = Regex.Replace(x, @"(\d+)-\d+", "$1");
                var yName = Regex.Replace(y, @"(\d+)-\d+", "$1");

                var id1 = int.Parse(xName);
                var id2 = int.Parse(yName);

                if (id1 != id2)
                    if (id1 > id2)
                        return 1;
                    else
                        return -1;

                return 0;
            });
            // Sources are grouped by the first token, including the partition, in order of first
            // appearance, so "12" and "12-1" give two separate SELECTs.
            var sel = this.selectedFields.Select(m => m.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries)[0]).Distinct().ToList().Select(m =>
            {
                var f = m.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries)[0];

                var DsId1 = Regex.Replace(f, @"(\d+)-\d+", "$1");
                var partition = Regex.Replace(f, @"\d+(-(\d+))?", "$1");

                var entity = db.tbl_DataSources.Find((long)int.Parse(DsId1));
                var dataSet = new DataSet();
                dataSet.ReadXml(new StringReader(entity.Schema));
                var dt = dataSet.Tables["SchemaTable"];
                var OrgFields = dt.AsEnumerable().Select(n => n["ColumnName"].ToString()).ToList();

                // All chosen fields that belong to this source, in their original order.
                var mList = this.selectedFields.Where(n => m.Equals(n.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries)[0])).ToList();

                // Created for each source, so duplicate-name suffixes restart in every SELECT.
                Dictionary<string, string> dic = new Dictionary<string, string>();
                var lst = mList.Select(n =>
                {
                    var temp = n.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                    var fName = temp[1];
                    var d1Name = OrgFields[int.Parse(fName)];

                    var column = d1Name;
                    var isEn = false;
                    if (this.aliasArrayDic.ContainsKey(n))
                    {
                        column = this.aliasArrayDic[n];
                        isEn = true;
                    }

                    var extra = "";
                    var num = 0;
                    while (dic.ContainsKey(column + extra))
                    {
                        num++;
                        extra = num.ToString();
                    }

                    dic.Add(column + extra, column);

                    // Column names stay unqualified because each SELECT reads a single table.
                    return $"[{d1Name}] { (( string.IsNullOrEmpty(extra) && !isEn) ? "" : "AS [" + column + extra + "]")}";
                }).ToList();

                return $"SELECT {string.Join(", ", lst)} \r\nFROM {entity.TableName} AS [{entity.Name}{partition}]";
            }).ToList();

            // Each SELECT is separated by blank lines around the operator, under a leading comment
            // line.
            return "--Solmerio Query\r\n\r\n" + string.Join(("\r\n\r\n" + op + "\r\n\r\n"), sel);
        }

        /// <summary>
        /// Returns the physical table name and a bracketed alias built from the source name plus
        /// partition, e.g. [Sales-3]. A fresh context is opened for each call, and an unknown id
        /// leaves entity null, so the property access throws.
        /// </summary>
        string[] GetDatasourceName(string index)
        {
            var DsId1 = Regex.Replace(index, @"(\d+)-\d+", "$1");
            var partition = Regex.Replace(index, @"\d+(-(\d+))?", "$1");
            var entity = new DashboardAppDataEntities().tbl_DataSources.Find((long)int.Parse(DsId1));
            return new string[] { entity.TableName, $"[{entity.Name + partition}]" };
        }

        /// <summary>
        /// Wraps the chosen side's table with a __rn column numbering rows within each group of the
        /// join key columns. For example, three rows with key 5 get 1, 2 and 3; ORDER BY (SELECT 0)
        /// leaves the order within the group unspecified.
        /// </summary>
        string GetSelectByRowNumber(RelationObject item, bool newIsRight)
        {
            var tname = newIsRight ? GetDatasourceName(item.right)[0] : GetDatasourceName(item.left)[0];
            return $@" (
    SELECT row_number() OVER (
        PARTITION BY { string.Join(", ", item.conditions.Select(m => $"[{(newIsRight ? m.right : m.left)}]").ToList()) } ORDER BY (SELECT 0)
        ) AS __rn, * 
    FROM {tname}
    ) ";
        }

        /// <summary>
        /// Joins every condition with AND as "leftAlias.[col] op rightAlias.[col]". With repeatRows
        /// it also requires equal __rn, so the nth duplicate on one side meets only the nth on the
        /// other.
        /// </summary>
        string GetConditionString(RelationObject item)
        {
            var leftAlias = GetDatasourceName(item.left)[1];
            var rightAlias = GetDatasourceName(item.right)[1];
            return $"{string.Join(" AND ", item.conditions.Select(n => $"{leftAlias}.[{n.left}] {n.op} {rightAlias}.[{n.right}]").ToList())} {(item.repeatRows ? $" AND {leftAlias}.__rn={rightAlias}.__rn" : "")}";
        }

        public class RelationObject
        {
            public List<RelationCondition> conditions { get; set; }

            /// <summary>
            /// Source id token in the "dsId[-partition]" form, matched against the ids already
            /// joined.
            /// </summary>
            public string left { get; set; }

            public string right { get; set; }

            /// <summary>
            /// Maps the two include flags to a join keyword: both set gives Full Join, left only
            /// gives Left Join, right only gives Right Join, and neither gives Inner Join.
            /// </summary>
            public string relation
            {
                get
                {
                    if (includeLeft && includeRight)
                        return "Full Join";
                    else if (includeLeft && !includeRight)
                        return "Left Join";
                    else if (!includeLeft && includeRight)
                        return "Right Join";
                    else
                        return "Inner Join";
                }
            }

            public bool includeRight { get; set; }

            public bool includeLeft { get; set; }
            public bool repeatRows { get; set; }

            public class RelationCondition
            {
                public string left { get; set; }

                public string right { get; set; }

                public string op { get; set; }
            }
        }

        public int id { get; set; }

        //1 File
        //2 DataBase
        //3 Web Service
        //4 Manual
        //5 Create Table
        //6 Join
        public int modelType { get; set; }
        public int? packageId { get; set; }

        [Required(ErrorMessage = "نامی برای منبع داده وارد کنید")]
        public string name { get; set; }

        public bool disable { get; set; }

        public string disableMessage { get; set; }

        /// <summary>
        /// One of JOIN, UNION, UNION ALL, INTERSECT, EXCEPT or QUERY, as read by GetScript.
        /// </summary>
        public string relationType { get; set; }

        public string script { get; set; }

        public bool isEdit { get; set; }

        /// <summary>
        /// JSON object mapping full field strings to output column names.
        /// </summary>
        public string aliasArray { get; set; }

        /// <summary>
        /// Parsed again on every access, and an empty or null string yields an empty dictionary
        /// instead of a parse.
        /// </summary>
        public Dictionary<string, string> aliasArrayDic
        {
            get
            {
                if (string.IsNullOrEmpty(this.aliasArray)) return new Dictionary<string, string>();
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                return serializer.Deserialize<Dictionary<string, string>>(this.aliasArray);
            }
        }

        /// <summary>
        /// Entries take the form "dsId[-partition],columnIndex", where the index points into the
        /// source schema's ColumnName list.
        /// </summary>
        public List<string> selectedFields { get; set; }

        /// <summary>
        /// Source id tokens in the "dsId[-partition]" form, used only in the fallback listing when
        /// there are no relations or fields.
        /// </summary>
        public List<string> selectedDs { get; set; }

        public List<RelationObject> relationsList { get; set; }

        public List<string> RolesActions { get; set; }

        public bool isSchedule { get; set; }

        public JobManager.ScheduleInfo schedule { get; set; }

        public List<Partition> partitions { get; set; }

        public class Partition
        {
            public List<RelatedDataSource> datasources { get; set; }

            public List<PartitionFormula> formulas { get; set; }

            public int autoRefresh { get; set; }

            public class RelatedDataSource
            {
                public string id { get; set; }
                public List<SelectPartition> partitions { get; set; }
            }

            public class SelectPartition
            {
                public bool check { get; set; }
                public int index { get; set; }
            }

            public class PartitionFormula
            {
                public string formula { get; set; }
            }
        }
    }
}
