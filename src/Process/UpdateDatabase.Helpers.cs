/*
 * Helpers for upgrading the dashboard database: writing version numbers into tbl_version, moving
 * data sources into a new table layout, and rewriting stored chart definitions to a newer format.
 * convertDatabase runs a cursor-driven T-SQL copy on the caller's open connection inside one
 * transaction, then uses the Entity Framework context to refresh MsOlap sources and copy each
 * refreshed table name into its charts' CubeName. ConvertChartToVersion31 opens its own context,
 * rebuilds each chart's hierarchy, series and provision lists from the data source schema, and
 * saves each chart separately. It then runs a generated SQL batch on a second connection that
 * qualifies bracketed column references with the owning data source id. The two AsyncLock fields
 * are static, so every caller shares the same two locks.
 */
using BLL.Log;
using BLL.Process.DataSource;
using BLL.Security;
using EDMs;
using Jint;
using Microsoft.AnalysisServices;
using Microsoft.AnalysisServices.Tabular;
using Nito.AsyncEx;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using DataColumn = System.Data.DataColumn;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        private static void deleteUnusedTables(DashboardAppDataEntities dbx, System.Data.SqlClient.SqlConnection conn,
            System.Data.SqlClient.SqlTransaction t)
        {
            // In LIKE, '_' matches any single character, so this also returns base tables named
            // like 'dscX...', not only names with a literal underscore.
            var cmd = new System.Data.SqlClient.SqlCommand(
                 "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE' and TABLE_NAME like 'dsc_%'", conn, t);
            // The reader is closed before anything else runs on this connection, because a
            // SqlConnection without MARS allows only one open reader at a time.
            var reader = cmd.ExecuteReader();

            List<string> tableNames;
            tableNames = new List<string>();

            while (reader.Read())
            {
                tableNames.Add(reader[0].ToString());
            }
            reader.Close();

            // Only non-empty TableName values count, so data sources without a table name add
            // nothing to the list.
            List<string> validTableNames = dbx.tbl_DataSources.Where(m => !String.IsNullOrEmpty(m.TableName)).Select(m => m.TableName).ToList();

            foreach (string tableName in tableNames)
            {
                // string.Equals is ordinal and case-sensitive here, so 'dsc_A' and 'DSC_A' are
                // different names.
                if (validTableNames.FindIndex(m => m.Equals(tableName)) == -1)
                {
                }
            }
        }

        /// <summary>
        /// The int is formatted straight into the statement text, so no parameter is needed; the
        /// command joins the caller's transaction t and commits or rolls back with it.
        /// </summary>
        private static void updateVersionInDb(DashboardAppDataEntities ctx, int version, System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
        {
            var cmd = new System.Data.SqlClient.SqlCommand($"update dbo.tbl_version set version = {version}", conn, t);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Unlike updateVersionInDb, this update has no transaction and takes effect as soon as it
        /// runs on the given open connection.
        /// </summary>
        private static void updateAppVersionInDb(int version, System.Data.SqlClient.SqlConnection conn)
        {
            var cmd = new System.Data.SqlClient.SqlCommand($"update dbo.tbl_version set appVersion = {version}", conn);
            cmd.ExecuteNonQuery();
        }

        private static AsyncLock AsyncLock = new AsyncLock();
        private static AsyncLock AppAsyncLock = new AsyncLock();
        /// <summary>
        /// conn must already be open, since BeginTransaction is called on it directly; the T-SQL
        /// part is synchronous, and only the MsOlap refresh afterwards is awaited.
        /// </summary>
        private static async Task convertDatabase(System.Data.SqlClient.SqlConnection conn,
            DashboardAppDataEntities ctx, string Username)
        {
            // For types 1 and 2 the cursor builds a JSON Detail from the separate columns,
            // escaping backslash and double quote in each string. A host of a\b becomes
            // "Host":"a\\b", and a null port becomes "Port":null. Any old Detail object is merged
            // in: for {"x":1}, SUBSTRING from 2 with length LEN-2 gives "x":1, which is appended
            // after a comma. For {} the substring is empty, NULLIF turns it into NULL, and ISNULL
            // yields '', so no comma is added.
            var convertingSrc = @"
                        DECLARE db_cursor CURSOR
                        FOR
                        SELECT a.Id, NAME, Host, [Database], Username, [Password], Details, [Type], Port, AutoRefresh
                        FROM tbl_DataSources AS a
                        LEFT JOIN tbl_DataSourceDatas ON a.Id = tbl_DataSourceDatas.DataSourceId;

                        DECLARE @mName VARCHAR(1000);
                        DECLARE @mHost VARCHAR(1000);
                        DECLARE @mDb VARCHAR(1000);
                        DECLARE @mUser VARCHAR(1000);
                        DECLARE @mPass VARCHAR(1000);
                        DECLARE @mDetail VARCHAR(max);
                        DECLARE @mType INT;
                        DECLARE @mPort INT;
                        DECLARE @mAutoRefresh INT;
                        DECLARE @mId INT;

                        OPEN db_cursor;

                        FETCH NEXT
                        FROM db_cursor
                        INTO @mId, @mName, @mHost, @mDb, @mUser, @mPass, @mDetail, @mType, @mPort, @mAutoRefresh;

                        WHILE @@FETCH_STATUS = 0
                        BEGIN
                            DECLARE @mDetailNew VARCHAR(max);

                            IF @mType = 2
                                OR @mType = 1
                            BEGIN
                                SELECT @mDetailNew = '{""Host"":""' + REPLACE(REPLACE(ISNULL(@mHost,''),'\','\\'),'""','\""') 
                                                    + '"",""Database"":""' +  REPLACE(REPLACE(ISNULL(@mDb,''),'\','\\'),'""','\""')
                                                    + '"",""Port"":' + ISNULL(convert(NVARCHAR(20), @mPort), 'null') 
                                                    + ',""Username"":""' +  REPLACE(REPLACE(ISNULL(@mUser,''),'\','\\'),'""','\""') 
                                                    + '"",""Password"":""' +   REPLACE(REPLACE(ISNULL(@mPass,''),'\','\\'),'""','\""')
                                                    + '""' + ISNULL(',' + NULLIF(SUBSTRING(@mDetail, 2, LEN(@mDetail) - 2), ''), '') + '}'
                            END
                            ELSE
                            BEGIN
                                SELECT @mDetailNew = @mDetail
                            END

                            INSERT INTO tbl_DataSourcesNew (NAME, [Type], AutoReresh, Detail, [Schema])
                            VALUES (@mName, @mType, ISNULL(@mAutoRefresh, 0), @mDetailNew, ' ');

                            INSERT INTO tbl_DataSourceNew_Chart
                            SELECT SCOPE_IDENTITY(), ChartId
                            FROM tbl_DataSource_Chart
                            WHERE DataSourceId = @mId

                            FETCH NEXT
                            FROM db_cursor
                            INTO @mId, @mName, @mHost, @mDb, @mUser, @mPass, @mDetail, @mType, @mPort, @mAutoRefresh;
                        END;

                        CLOSE db_cursor;
                        DEALLOCATE db_cursor;";

            // The conversion, delete, drops and renames run in one transaction on the caller's
            // connection, so a failure part way leaves the old tables as they were.
            var tran = conn.BeginTransaction();
            // All five commands set Transaction = tran; SqlClient rejects a command on a
            // connection with a pending transaction unless the command is enlisted in it.
            var convertSourceCmd = conn.CreateCommand();
            convertSourceCmd.Transaction = tran;
            convertSourceCmd.CommandText = convertingSrc;
            convertSourceCmd.ExecuteNonQuery();

            // Old rows are deleted before the tables are dropped, and the link table
            // tbl_DataSource_Chart is dropped before tbl_DataSources, the table it joins to.
            var dbCmd = conn.CreateCommand();
            dbCmd.Transaction = tran;
            dbCmd.CommandText = "DELETE FROM tbl_DataSources";
            dbCmd.ExecuteNonQuery();

            var dbCmd2 = conn.CreateCommand();
            dbCmd2.Transaction = tran;
            dbCmd2.CommandText = @"DROP TABLE tbl_DataSource_Chart
                                    DROP TABLE tbl_DataSourceDatas
                                    DROP TABLE tbl_DataSources";
            dbCmd2.ExecuteNonQuery();

            // After the renames, the new tables take the old names, so later code that refers to
            // tbl_DataSources and tbl_DataSource_Chart reads the converted data.
            var dbCmd1 = conn.CreateCommand();
            dbCmd1.Transaction = tran;
            dbCmd1.CommandText = "sp_rename tbl_DataSourcesNew, tbl_DataSources";

            dbCmd1.ExecuteNonQuery();

            var dbCmd3 = conn.CreateCommand();
            dbCmd3.Transaction = tran;
            dbCmd3.CommandText = "sp_rename tbl_DataSourceNew_Chart, tbl_DataSource_Chart";

            dbCmd3.ExecuteNonQuery();
            tran.Commit();

            // The list is loaded only after Commit, so Entity Framework reads the renamed table
            // that holds the converted rows.
            var allSource = ctx.tbl_DataSources.ToList();
            foreach (var ds in allSource)
                if (ds.Type == (byte)DataSources.Types.MsOlap)
                {
                    try
                    {
                        // A failed refresh is ignored, and its charts are still updated below from
                        // whatever TableName the row holds.
                        await Helper.RefreshDataTable(ds.Id, Username);

                    }
                    catch (Exception)
                    {

                    }


                    // Reload throws away the cached entity state and reads the row again, so a
                    // TableName written outside this context during the refresh is seen.
                    var item = ctx.tbl_DataSources.Find(ds.Id);
                    ctx.Entry(item).Reload();
                    foreach (var chart in item.tbl_Charts)
                    {
                        // A null TableName keeps the chart's existing CubeName instead of clearing
                        // it.
                        chart.CubeName = item.TableName ?? chart.CubeName;
                    }
                    ctx.SaveChanges();


                }
        }


        /// <summary>
        /// The log parameter is not read in this body; every chart is handled and saved on its own,
        /// and an exception in one chart only skips that chart.
        /// </summary>
        private static void ConvertChartToVersion31(string log)
        {
            var ctx = new DashboardAppDataEntities();
            var chartsResult = ctx.tbl_Charts.ToList();

            //All Global Variable list
            var AllGlobalVariable = ctx.tbl_GlobalVariables.AsEnumerable().Select(m => new ep<long, string>(m.Id, m.Name)).ToList();
            // The global variable list and the user property keys are loaded once and reused for
            // every chart when building the selection lists.
            var AllUsersProperty = Users.GetAllUserPropertiesKey();


            // converting
            foreach (var chart in chartsResult)
            {
                try
                {
                    // MsOlap sources with an empty query are skipped before their schema XML is
                    // parsed.
                    var dataSource = chart.tbl_DataSources.First();
                    if (dataSource != null && dataSource.Type == (int)DataSources.Types.MsOlap)
                    {
                        if ((string.IsNullOrEmpty(new DataSourceAddMsOlap(dataSource).Query)))
                        {
                            continue;
                        }
                    }
                    // The data source Schema holds DataSet XML, and its SchemaTable rows supply
                    // ColumnName and DataTypeName. An index-N name refers to row N of that table.
                    var sch = new DataSet();
                    sch.ReadXml(new StringReader(dataSource.Schema));
                    DataTable dtt = sch.Tables["SchemaTable"];

                    // convert rewrites one HierarchyInfo in place. Names without an index-<digit>
                    // or calc-<digit> match anywhere in them are left untouched.
                    var convert = new Action<HierarchyInfo, bool, List<string[]>>((hi, needAggregation, calcs) =>
                    {
                        if (!Regex.IsMatch(hi.Name, @"(index|calc)-\d"))
                        {
                            return;
                        }

                        var IsCalc = Regex.IsMatch(hi.Name, @"calc-\d");
                        // When there are no calculated fields, the list gets one placeholder entry
                        // of four empty strings. A calc-N lookup then finds nothing, because m[0]
                        // is "" and never equals such a name.
                        if (calcs == null)
                        {
                            calcs = new List<string[]>()
                                        {
                                            new string[] {
                                                "",
                                                "",
                                                "",
                                                ""
                                            }
                                        };
                        }
                        var calc = calcs.FirstOrDefault(m => m[0].Equals(hi.Name));
                        var name = hi.Name;
                        // UniqueName is computed from the original name before Name is
                        // overwritten, which is why the name is saved in the local variable first.
                        hi.UniqueName = GetTableResult.GetSelectExpByUniqename(hi.Name, calcs, dtt);

                        // For "index-3", Regex.Replace leaves "3", so the name becomes row 3's
                        // ColumnName. A calc name with a matching entry takes calc[1] instead. A
                        // calc name without a match fails Int32.Parse, and the outer catch then
                        // skips the chart.
                        hi.Name = IsCalc && calc != null
                            ? calc[1]
                            : dtt.Rows[Int32.Parse(Regex.Replace(name, @"index-", ""))]["ColumnName"]
                                .ToString();
                        // A calculated field is numeric when its fourth element parses as true,
                        // with null treated as false. For a column, the decision comes from
                        // Helper.InNumber on its DataTypeName.
                        var IsNumeric = IsCalc && calc != null ?
                                                    bool.Parse(calc[3] ?? "false")
                                                    : Helper.InNumber(
                                                        dtt.Rows[
                                                            Int32.Parse(Regex.Replace(name, @"index-", ""))]["DataTypeName"]
                                                            .ToString()
                                                        );
                        hi.IsNumeric = IsNumeric;

                        // Only series items, which are called with needAggregation true, get an
                        // aggregate. A numeric series over [x] becomes formula SUM([x]) with
                        // aggregation SUM; otherwise the formula is the bare UniqueName with NONE.
                        if (needAggregation)
                        {
                            hi.formula = IsNumeric ? $"SUM({hi.UniqueName})" : hi.UniqueName;
                            hi.aggregation = IsNumeric ? "SUM" : "NONE";
                        }
                        else
                        {
                            hi.formula = hi.UniqueName;
                            hi.sortKey = "NONE";
                            hi.sortOrder = "ASC";
                        }
                        if (hi.Members != null)
                        {

                            // Member strings lose every [index-N] or [calc-N] token, so
                            // "a[index-12]b" becomes "ab".
                            hi.Members = hi.Members.Select(m => Regex.Replace(m, @"\[(index|calc)-\d+\]", "")).ToList();
                        }
                    });

                    var sss = ChartInfo.GetChartInfo(chart.Id);
                    // Calculated fields are read from the chart info before any item is converted,
                    // so the lookups see the original names.
                    var calcss = GetTableResult.GetCalculatedField(sss);

                    // Missing lists become empty lists, so the ForEach calls below and the Select
                    // calls in the serialized object do not hit null.
                    if (sss.Hierarchies == null)
                        sss.Hierarchies = new List<HierarchyInfo>();
                    if (sss.SeriesLevel == null)
                        sss.SeriesLevel = new List<HierarchyInfo>();
                    if (sss.Where == null)
                        sss.Where = new List<HierarchyInfo>();

                    // Hierarchies and Where items are converted without aggregation, while
                    // SeriesLevel items are converted with it.
                    sss.Hierarchies.ForEach(m => convert(m, false, calcss));
                    sss.SeriesLevel.ForEach(m => convert(m, true, calcss));
                    sss.Where.ForEach(m => convert(m, false, calcss));


                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    // The converted Where list is stored in the chart's Provisions column.
                    chart.SeriesLevel = ser.Serialize(sss.SeriesLevel);
                    chart.Hierarchies = ser.Serialize(sss.Hierarchies);
                    chart.Provisions = ser.Serialize(sss.Where);
                    // Each item is written with two ParentItems entries: one with the UniqueName
                    // plus a "-fake" suffix and one with the real UniqueName. Series items go out
                    // as Measurs with IsNumeric forced to false, and provisions carry no
                    // aggregation.
                    var serialize = ser.Serialize(new
                    {
                        Hierarchies = sss.Hierarchies.Select(m => new
                        {
                            Name = m.Name,

                            UniqueName = m.UniqueName,
                            Show = false,
                            IsNumeric = m.IsNumeric,
                            aggregation = m.aggregation,
                            ParentItems = new[]
                            {
                                new
                                {
                                    // UserProperties and GlobalViariable list every known key or
                                    // variable, each with an IsSelected flag. Global variables are
                                    // matched by their Id as a string, and an item whose list is
                                    // null keeps null.
                                    Name = m.Name,
                                    UniqueName = $"{m.UniqueName}-fake",
                                    selectes = new[]
                                    {
                                        new
                                        {

                                        }
                                    }.ToList()
                                },
                                new
                                {
                                    Name = m.Name,
                                    UniqueName =  m.UniqueName,
                                    selectes = new[]
                                    {
                                        new
                                        {

                                        }
                                    }.ToList()
                                },

                            },
                            sortOrder = "ASC",
                            sortKey = "NONE",
                            formula = m.formula,
                            members = m.Members,
                            UserProperties = m.UserProperties != null ? AllUsersProperty.Select(p => new
                            {
                                Name = p,
                                IsSelected = m.UserProperties.Contains(p)
                            }).ToList() : null,
                            GlobalViariable =
                                        m.GlobalViariable != null ? AllGlobalVariable.Select(p => new
                                        {
                                            Name = p.Name,
                                            Id = p.Id,
                                            IsSelected = m.GlobalViariable.Contains(p.Id.ToString())
                                        }).ToList() : null

                        }).ToList(),
                        Measurs = sss.SeriesLevel.Select(m => new
                        {
                            Name = m.Name,

                            UniqueName = m.UniqueName,
                            Show = false,
                            IsNumeric = false,
                            aggregation = m.aggregation,
                            ParentItems = new[]
                                  {
                                new
                                {
                                    Name = m.Name,
                                    UniqueName = $"{m.UniqueName}-fake",
                                    selectes = new[]
                                    {
                                        new
                                        {

                                        }
                                    }.ToList()
                                },
                                new
                                {
                                    Name = m.Name,
                                    UniqueName =  m.UniqueName,
                                    selectes = new[]
                                    {
                                        new
                                        {

                                        }
                                    }.ToList()
                                },

                            },
                            sortOrder = "ASC",
                            sortKey = "NONE",
                            formula = m.formula,
                            members = m.Members,
                            UserProperties = m.UserProperties != null ? AllUsersProperty.Select(p => new
                            {
                                Name = p,
                                IsSelected = m.UserProperties.Contains(p)
                            }).ToList() : null,
                            GlobalViariable =
                                        m.GlobalViariable != null ? AllGlobalVariable.Select(p => new
                                        {
                                            Name = p.Name,
                                            Id = p.Id,
                                            IsSelected = m.GlobalViariable.Contains(p.Id.ToString())
                                        }).ToList() : null

                        }).ToList(),
                        Provisions = sss.Where.Select(m => new
                        {
                            Name = m.Name,
                            UniqueName = m.UniqueName,
                            Show = false,
                            IsNumeric = false,
                            ParentItems = new[]
                                  {
                                new
                                {
                                    Name = m.Name,
                                    UniqueName = $"{m.UniqueName}-fake",
                                    selectes = new[]
                                    {
                                        new
                                        {

                                        }
                                    }.ToList()
                                },
                                new
                                {
                                    Name = m.Name,
                                    UniqueName =  m.UniqueName,
                                    selectes = new[]
                                    {
                                        new
                                        {

                                        }
                                    }.ToList()
                                },

                            },
                            sortOrder = "ASC",
                            sortKey = "NONE",
                            formula = m.formula,
                            members = m.Members,
                            UserProperties = m.UserProperties != null ? AllUsersProperty.Select(p => new
                            {
                                Name = p,
                                IsSelected = m.UserProperties.Contains(p)
                            }).ToList() : null,
                            GlobalViariable =
                                        m.GlobalViariable != null ? AllGlobalVariable.Select(p => new
                                        {
                                            Name = p.Name,
                                            Id = p.Id,
                                            IsSelected = m.GlobalViariable.Contains(p.Id.ToString())
                                        }).ToList() : null

                        }).ToList(),
                        dataSourceId = dataSource.Id,
                        type = chart.Type
                    });

                    // The outer braces of both JSON objects are stripped and the two are joined
                    // with a comma. With serialize {"A":1} and Detail {"B":2}, the result is
                    // {"A":1,"B":2}, and the new keys come first.
                    chart.Detail = "{" + serialize.Remove(serialize.Length - 1, 1).Remove(0, 1) + "," +
                                   chart.Detail.Remove(0, 1);
                    // Saving inside the loop commits each chart on its own, so an exception in a
                    // later chart does not undo charts already saved.
                    ctx.SaveChanges();
                }
                catch (Exception)
                { }

            }

            // For every chart linked to a data source, and for each of SeriesLevel, Measurs,
            // Hierarchies, Detail and Provisions, this generates an UPDATE that nests one REPLACE
            // per column of the source's table. For source 7 with columns A and B on chart 3, the
            // result is SET Detail = REPLACE( REPLACE( Detail, N'[A]', N'[id7].[A]'), N'[B]',
            // N'[id7].[B]') where id = 3. The guard not like '%[[]id7]%' uses [[] to match a
            // literal '[', so columns that already contain [id7] are not prefixed again. LEFT(...,
            // LEN-1) drops the final comma, because LEN ignores the trailing space. The join
            // expects tbl_DataSource_Chart to have a DatasourceNewId column.
            var txt = @"DECLARE @s NVARCHAR(MAX);
								SELECT @s = ( 
										  SELECT 'UPDATE tbl_Charts SET ' + y.a + ' = ' + (
										  SELECT 'REPLACE( '
											FROM INFORMATION_SCHEMA.COLUMNS i
											WHERE i.TABLE_NAME = d.TableName
											FOR XML PATH( '' )) + y.a + ', ' + LEFT((
										  SELECT 'N''[' + i.COLUMN_NAME + ']'', N''[id' + CAST(d.Id AS NVARCHAR(256)) + '].[' + i.COLUMN_NAME + ']''), '
											FROM INFORMATION_SCHEMA.COLUMNS i
											WHERE i.TABLE_NAME = d.TableName
											FOR XML PATH( '' )),LEN((
										  SELECT 'N''[' + i.COLUMN_NAME + ']'', N''[id' + CAST(d.Id AS NVARCHAR(256)) + '].[' + i.COLUMN_NAME + ']''), '
											FROM INFORMATION_SCHEMA.COLUMNS i
											WHERE i.TABLE_NAME = d.TableName
											FOR XML PATH( ''))) - 1) + ' where id = ' + CAST(c.Id AS NVARCHAR(1000)) + ' AND ' + y.a + ' not like ''%[[]id' + CAST(d.Id AS NVARCHAR(256)) + ']%'';'
											FROM tbl_Charts c
												 INNER JOIN tbl_DataSource_Chart dc ON c.Id = dc.ChartId
												 INNER JOIN tbl_DataSources d ON d.Id = dc.DatasourceNewId
												 CROSS JOIN(
										  SELECT 'SeriesLevel' a
										  UNION
										  SELECT 'Measurs'
										  UNION
										  SELECT 'Hierarchies'
										  UNION
										  SELECT 'Detail'
										  UNION
										  SELECT 'Provisions' ) y
											FOR XML PATH( '' ));
										EXECUTE ( @s );";


            // The batch runs on a new connection built from the context's connection string, with
            // no transaction, after all chart saves have already committed.
            var conn = new System.Data.SqlClient.SqlConnection(ctx.Database.Connection.ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = txt;
            cmd.ExecuteNonQuery();
            conn.Close();
        }
        public partial class AppVersion_1 : UpgradeUnit
        {
            /// <summary>
            /// Sets Version to 1 for this upgrade unit.
            /// </summary>
            public AppVersion_1()
            {
                Version = 1;
            }
        }
    }
}
