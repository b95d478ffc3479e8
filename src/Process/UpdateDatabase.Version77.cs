/*
 * Sets columnName equal to name for every control stored in each form's JSON Detail, and adds the
 * ColumnNameMap column to tbl_Forms. All rows are read first with a reader. Each Detail is
 * deserialized into Model, edited through the controls that Tables.GetAllControls returns, and
 * re-serialized into a list. Only after the reader is closed are the UPDATE statements run, one
 * per form.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using BLL.Forms;
using Newtonsoft.Json;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_77 : UpgradeUnit
        {
            public version_77()
            {
                Version = 77;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                string sql = $@"ALTER TABLE [dbo].[tbl_Forms] ADD ColumnNameMap nvarchar(max) NULL;";
                new SqlCommand(sql, conn, t).ExecuteNonQuery();
             
                // Every form is rewritten, including one whose controls already have columnName
                // set.
                sql = "select Id, [Detail], TableName from dbo.tbl_Forms";
                var updateData = new List<string[]>();
                var reader = new SqlCommand(sql, conn, t).ExecuteReader();
                while (reader.Read())
                {
                    int formId = (int)reader[0];
                    string jsonStr = (string)reader[1];
                    string tableName = (string)reader[2];
                    var json = JsonConvert.DeserializeObject<Model>(jsonStr);

                    var allControls = Tables.GetAllControls(json);
                    foreach (var control in allControls.ToList())
                    {
                        control.columnName = control.name;
                        if (control.type == Model.CONTROL_TYPE_MULTI_ROW)
                        {
                            // Only the first row of a multi-row form is updated. If there are no
                            // rows, or no rows list, firstRow is null and there is nothing to update.
                            var firstRow = control.multiRowForm.rows?.FirstOrDefault();
                            if (firstRow == null) continue;
                            foreach (var ctrl in firstRow)
                            {
                                ctrl.columnName = ctrl.name;
                            }
                        }
                    }
                    updateData.Add(new string[] { formId.ToString() ?? "", JsonConvert.SerializeObject(json) });
                }
                // The reader must be closed before the updates, because a SqlConnection without
                // multiple active result sets can run no other command while a reader is open on
                // it.
                reader.Close();

                updateData.ForEach((it) =>
                {
                    // The id is written into the SQL text directly, while Detail is passed as the
                    // @detail parameter, so quotes inside the JSON need no escaping.
                    sql = $@"Update dbo.tbl_Forms Set [Detail] = @detail Where Id = {it[0]}";
                    var cmd = new SqlCommand(sql, conn, t);
                    cmd.Parameters.AddWithValue("@detail", it[1]);
                    cmd.ExecuteNonQuery();

                });
            }
        }

    }
}
