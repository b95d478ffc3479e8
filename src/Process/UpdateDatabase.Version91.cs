/*
 * Trims the Hierarchies JSON of every chart of Type 7 down to its first entry, rewriting each
 * chart's row in place while the reader over the charts is still open.
 */
using BLL;
using BLL.Process;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_91 : UpgradeUnit
        {
            public version_91()
            {
                Version = 91;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                var reader = new SqlCommand("select Id, Hierarchies From dbo.tbl_charts Where [Type] = 7", conn, t).ExecuteReader();
                while (reader != null && reader.Read())
                {
                    // Any exception for one chart, such as unreadable JSON, is swallowed, and the
                    // loop moves on to the next row.
                    try
                    {
                        var id = (int)reader[0];
                        var hie = (string)reader[1];
                        var hierarchies = JsonConvert.DeserializeObject<List<HierarchyInfo>>(hie ?? "[]");
                        // Charts with an empty list are left unchanged; for example, a list [A, B,
                        // C] is rewritten as [A].
                        if (hierarchies == null || hierarchies.Count == 0)
                            continue;
                        hierarchies = new List<HierarchyInfo> { hierarchies[0] };
                        hie = JsonConvert.SerializeObject(hierarchies);
                        // Single quotes in the JSON are doubled so the text can sit inside the
                        // N'...' literal.
                        new SqlCommand($@"Update dbo.tbl_charts Set Hierarchies = N'{hie.Replace("'", "''")}' Where Id = {id}", conn, t).ExecuteNonQuery();
                    }
                    catch (Exception) { }
                }
                if (reader != null)
                    reader.Close();
            }
        }
    }
}
