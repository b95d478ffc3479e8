/*
 * Flattens an XML document into one denormalized DataTable. DataSet.ReadXml infers tables from
 * element nesting and links parent and child tables through generated <table>_Id columns. Those
 * key columns are left out; JoinSchema builds the output columns from a start table and every
 * table reachable through child relations. Join then walks the rows depth-first and copies each
 * row's values onto its children's rows, so each leaf row, or each row with no children in some
 * relation, gives one output row carrying its ancestors' values.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;

namespace BLL.WebResource.Parser
{
    public static class xmlParser
    {
        public static DataTable Parse(string xml)
        {
            var Result = new DataTable();
            // Empty input returns an empty table with no columns rather than null.
            if (string.IsNullOrEmpty(xml))
                return Result;
            var DataSets = new DataSet();

            var joindId = new List<string>();

            var txtReader = new XmlTextReader(new StringReader(xml));
            // Stops the reader from loading external DTDs or entities while reading.
            txtReader.XmlResolver = null;
            // This is a plain substring test, so "xs:schema" anywhere in the text, even inside
            // data, selects the schema path.
            if (xml.IndexOf("xs:schema") > -1)
            {
                DataSets.ReadXml(txtReader, XmlReadMode.ReadSchema);
                foreach (DataTable dtItem in DataSets.Tables)
                {
                    if (dtItem.Rows.Count > 0)
                    {
                        foreach (DataTable dtItem2 in DataSets.Tables)
                        {
                            // Lists the relation key name of every table once, then the loop
                            // breaks after joining the first table that has rows. No nameMap is
                            // passed on this path.
                            joindId.Add(dtItem2.TableName + "_Id");
                        }

                        JoinSchema(dtItem, joindId, ref Result, null);
                        Join(dtItem, ref Result, true, joindId);
                        break;
                    }
                }
            }
            else
            {
                bool schema = xml.IndexOf("xs:schema") > -1;
                // Reaching this branch means the text has no xs:schema, so the read uses
                // XmlReadMode.Auto and infers the tables from the structure.
                DataSets.ReadXml(txtReader, schema ? XmlReadMode.ReadSchema : XmlReadMode.Auto);
                foreach (DataTable dtItem in DataSets.Tables)
                {
                    joindId.Add(dtItem.TableName + "_Id");
                }

                var nameMap = new Dictionary<string, string>();

                if (DataSets.Tables.Count == 0)
                    return Result;

                // Only the first table, which comes from the outermost repeated element, is joined
                // directly; the others are reached through its child relations.
                JoinSchema(DataSets.Tables[0], joindId, ref Result, nameMap);
                Join(DataSets.Tables[0], ref Result, true, joindId, nameMap);
            }


            return Result;
        }

        /// <summary>
        /// A column keeps its bare name while that name is free. Once taken, it is named
        /// table-column, and nameMap records table-column against the chosen name so that Join can
        /// find it. For example, with order/id and order/item/id, order's column is "id" and item's
        /// column is "item-id".
        /// </summary>
        private static void JoinSchema(DataTable dt, List<string> l, ref DataTable Result,
            Dictionary<string, string> nameMap)
        {
            foreach (DataColumn dc in dt.Columns)
            {
                if (!l.Any(x => x == dc.ColumnName))
                {
                    var name = dt.TableName + "-" + dc.ColumnName;
                    string nColumnName = dc.ColumnName;
                    if (Result.Columns[dc.ColumnName] != null)
                    {
                        nColumnName = name;
                        // The lookup is only made when a nameMap is given.
                        if (nameMap != null && nameMap.ContainsKey(name))
                        {
                            continue;
                        }
                    }

                    if (nameMap != null)
                    {
                        try
                        {
                            nameMap.Add(name, nColumnName);
                        }
                        catch
                        {
                            // A repeated key makes Add throw, and the rethrow lets the whole parse
                            // fail.
                            throw;
                        }
                    }

                    Result.Columns.Add(new DataColumn(nColumnName, dc.DataType));
                }
            }

            // Skipping relations from a table to itself keeps the recursion from looping forever.
            foreach (DataRelation item in dt.ChildRelations)
            {
                if (item.ChildTable.TableName != dt.TableName)
                    JoinSchema(item.ChildTable, l, ref Result, nameMap);
            }
        }

        /// <summary>
        /// Entry walk over the start table. Each row gets the row's non-key values and is added at
        /// once if its table has no child relations. Otherwise, each relation passes the row down,
        /// and the nested Join adds one row per descendant leaf.
        /// </summary>
        private static void Join(DataTable dt, ref DataTable Result, bool root = false, List<string> l = null,
            Dictionary<string, string> nameMap = null)
        {
            foreach (DataRow dr in dt.Rows)
            {
                var newRow = Result.NewRow();
                foreach (DataColumn dc in dt.Columns)
                {
                    var name = dt.TableName + "-" + dc.ColumnName;
                    var nColumnName = dc.ColumnName ?? "";
                    if (nameMap != null && nameMap.ContainsKey(name))
                    {
                        nColumnName = nameMap[name];
                    }

                    // Any failure while copying a single value, such as a missing column or a type
                    // mismatch, is swallowed and leaves that cell empty.
                    try
                    {
                        if (l.Where(x => x == dc.ColumnName).Count() == 0)
                        {
                            newRow[nColumnName] = dr[dc.ColumnName];
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }

                if (dr.Table.ChildRelations.Count == 0)
                {
                    try
                    {
                        Result.Rows.Add(newRow);
                    }
                    catch (System.Exception e)
                    {
                    }
                }

                int cnt = 0;
                foreach (DataRelation item in dr.Table.ChildRelations)
                {
                    cnt++;
                    // When the row has no children in this relation, the row is added as it
                    // stands. A DataRow can belong to Result only once, so a second add for
                    // another relation throws, and the catch skips that relation.
                    DataRow[] rrs = dr.GetChildRows(item);
                    if (rrs.Length == 0)
                    {
                        try
                        {
                            Result.Rows.Add(newRow);
                        }
                        catch (System.Exception e)
                        {
                            continue;
                        }
                    }

                    Join(rrs, ref Result, ref newRow, cnt == dr.Table.ChildRelations.Count, l, item.ChildTable.TableName,
                        nameMap);
                }
            }
        }

        /// <summary>
        /// For each child row, starts from a copy of the parent's accumulated values, overlays the
        /// child's non-key columns, adds the row if the child's table is a leaf, and recurses into
        /// the child's own relations. For example, one order with two items gives two rows that
        /// repeat the order's values.
        /// </summary>
        private static List<DataRow> Join(DataRow[] dt, ref DataTable Result, ref DataRow drRsult,
            bool moreRelation, List<string> ll, string TableName, Dictionary<string, string> nameMap)
        {
            List<DataRow> dd = new List<DataRow>();
            foreach (DataRow dr in dt)
            {
                DataRow newRow = Result.NewRow();
                // Copying the parent's values first makes every ancestor value repeat on each
                // descendant row.
                newRow.ItemArray = drRsult.ItemArray.Clone() as object[];

                foreach (DataColumn dc in dr.Table.Columns)
                {
                    var name = TableName + "-" + dc.ColumnName;
                    var nColumnName = dc.ColumnName ?? "";
                    if (nameMap != null && nameMap.ContainsKey(name))
                    {
                        nColumnName = nameMap[name];
                    }

                    try
                    {
                        if (ll.Where(x => x == dc.ColumnName).Count() == 0)
                        {
                            newRow[nColumnName] = dr[dc.ColumnName];
                        }
                    }
                    catch
                    {

                    }
                }

                if (dr.Table.ChildRelations.Count == 0)
                {
                    try
                    {
                        Result.Rows.Add(newRow);
                    }
                    catch (System.Exception e)
                    {
                        // ignored
                    }
                }

                int cnt = 0;
                foreach (DataRelation item in dr.Table.ChildRelations)
                {
                    cnt++;
                    var rrs = dr.GetChildRows(item);
                    if (rrs.Length == 0)
                    {
                        try
                        {
                            // This adds the child's own row; if it was already added, the
                            // add throws and this relation is skipped.
                            Result.Rows.Add(newRow);
                        }
                        catch (System.Exception e)
                        {
                            continue;
                        }
                    }

                    dd.AddRange(Join(rrs, ref Result, ref newRow, cnt == dr.Table.ChildRelations.Count, ll,
                        item.ChildTable.TableName, nameMap));
                }
            }

            return dd;
        }
    }
}
