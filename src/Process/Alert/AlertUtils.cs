/*
 * Finds which user accounts should get an alert for each chart dimension. GetContacts first
 * refreshes the alert's data source and reads its distinct username, role and caption rows. It
 * groups those rows by caption values and matches each group to the DimensionInfo whose captions,
 * at the alert's chart caption columns, are the same. It then turns the group's usernames and role
 * members into security_Users. GetContactsPhone does the same dimension matching, keyed by
 * chartMobileColumn. Each method opens its own DashboardAppDataEntities context and keeps it open
 * until its result list is built, because the joins read its user and role sets.
 */
using BLL.Process.DataProvider;
using BLL.Process.DataSource;
using EDMs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace BLL.Process.Alert
{
    public class AlertUtils
    {
        /// <summary>
        /// One distinct row of the data source table: an optional username, an optional role, and
        /// the caption values in the order of the alert's caption columns.
        /// </summary>
        public class ContactModel
        {
            public string username { get; set; }

            public string role { get; set; }

            public List<string> captions { get; set; }
        }

        /// <summary>
        /// A dimension paired with the users it resolved to; captions holds that dimension's values
        /// at the chart caption positions, and dimInfoString is not set in this file.
        /// </summary>
        public class DimentionContatcs
        {
            public DimensionInfo dimInfo { get; set; }

            public string dimInfoString { get; set; }

            public List<security_Users> users { get; set; }

            public List<string> captions { get; internal set; }
        }

        /// <summary>
        /// dimNames lists the chart's dimension column names in the same order as each
        /// DimensionInfo's captions, so a name's position there is also its index into captions.
        /// </summary>
        public static async Task<List<DimentionContatcs>> GetContacts(
            AlertInfo alert,
            string username,
            List<DimensionInfo> dimentionsInfo,
            BLL.Log.LogManager.RouteInfo routeInfo,
            List<string> dimNames
        )
        {
            // The context stays open until result_final is built, because the GroupJoins below
            // enumerate db.security_Users and db.security_Roles.
            using (var db = new DashboardAppDataEntities())
            {
                var ds = db.tbl_DataSources.Find((long)alert.selectedDatasourceId);

                // The refresh is awaited before the table is queried, so the rows read below come
                // from the refreshed data.
                var result = BLL.Process.DataSource.RefreshManager.GetInstance().Refresh(
                    new RefreshManager.Request()
                    {
                        DatasourceId = alert.selectedDatasourceId,
                        Datasource = ds,
                        SessionUsername = username
                    }
                    , false,
                    routeInfo
                );
                await result;

                // Either the username column or the role column may be left empty, but at least
                // one of them is required.
                var hasUsername = !string.IsNullOrEmpty(alert.datasourceUserColumn);
                var hasRole = !string.IsNullOrEmpty(alert.datasourceRoleColumn);

                if (!hasUsername && !hasRole)
                {
                    throw new Exception("ستون نام کاربری یا نقش باید تعریف شده باشد");
                }

                // A null caption column list throws, but an empty list passes and gives every row
                // an empty captions list.
                if (alert.datasourceCaptionsColumn == null)
                {
                    throw new Exception("ستون نام برچسب‌ها باید تعریف شده باشد");
                }

                // The column order matters: username first, then role, then captions; the reader
                // loop below reads fields by these positions.
                var columns = new List<string>();
                if (hasUsername)
                    columns.Add(alert.datasourceUserColumn);

                if (hasRole)
                    columns.Add(alert.datasourceRoleColumn);

                columns.AddRange(alert.datasourceCaptionsColumn);

                // Each name is bracketed and any "]" is doubled, so a column named a]b becomes
                // [a]]b]; the table name is prefixed with Helper.schema.
                var query =
                    $"Select distinct {string.Join(", ", columns.Select(m => $"[{m?.Replace("]", "]]")}]"))} From " +
                    $"{Helper.schema}.[{ds.TableName?.Replace("]", "]]")}]";

                // A separate ADO.NET connection is opened from the context's connection string so
                // the built SQL can run directly.
                var conn = new SqlConnection(db.Database.Connection.ConnectionString);
                if (conn.State != ConnectionState.Open)
                    conn.Open();

                var q = conn.CreateCommand();
                q.CommandText = query;

                var reader = await q.ExecuteReaderAsync();

                var result_1 = new List<ContactModel>();

                while (reader.Read())
                {
                    var item = new ContactModel();

                    // When only one of the two columns is selected, the captions start at field 1.
                    // When both are selected, they start at field 2: for the columns [user, role,
                    // c1, c2], captions are fields 2 and 3.
                    int startInd = 1;

                    if (hasUsername && hasRole)
                    {
                        item.username = reader[0].ToString();
                        item.role = reader[1].ToString();
                        startInd = 2;
                    }

                    if (!hasUsername && hasRole)
                    {
                        item.role = reader[0].ToString();
                    }

                    if (hasUsername && !hasRole)
                    {
                        item.username = reader[0].ToString();
                    }

                    item.captions = new List<string>();
                    for (int i = startInd; i < reader.FieldCount; i++)
                    {
                        item.captions.Add(reader[i].ToString());
                    }

                    result_1.Add(item);
                }

                reader.Close();
                conn.Close();

                // The position in dimNames of each chart caption column. For example, with
                // dimNames [region, product, year] and chartCaptionsColumn [year, region],
                // dimIndex is [2, 0].
                var dimIndex = alert.chartCaptionsColumn.Select(m => dimNames.IndexOf(m)).ToList();


                // Each dimension is projected onto those positions. With the example above,
                // captions [North, Tea, 2020] become [2020, North], which is then compared with
                // the row captions.
                var captionsSubset = dimentionsInfo.Select(m => new
                {
                    c = dimIndex.Select(d => m.captions[d]).ToList(),
                    info = m
                }).ToList();

                // Rows are grouped by their captions joined with "-". The first row's captions
                // stand for the group and must equal a dimension's projected captions in value and
                // order. A group that matches no dimension is dropped by the Where.
                var result_final = result_1.GroupBy(m => string.Join("-", m.captions)).ToList().Select(m =>
                {
                    var captions = m.First().captions;
                    var dim = captionsSubset.FirstOrDefault(d => d.c.SequenceEqual(captions));
                    return new
                    {
                        contacts = m.ToList(),
                        dimInfo = dim?.info,
                        captions = dim?.c,
                    };
                }).Where(m => m.dimInfo != null).Select(m =>
                {
                    // The usernames are matched without regard to case by lowercasing both sides.
                    // A null username, as when no user column is set, joins to no user.
                    var usernames = m.contacts.Select(c => c.username)
                                             .GroupJoin(
                                                 db.security_Users,
                                                 c => c?.ToLower(),
                                                 u => u.Username.ToLower(),
                                                 (c, u) => u
                                             ).SelectMany(c => c).ToList();

                    // Role names are matched exactly, and every member of a matched role is added
                    // through the role's security_Users.
                    var roles = m.contacts.Select(c => c.role)
                                         .GroupJoin(
                                             db.security_Roles,
                                             r => r,
                                             dr => dr.RoleName,
                                             (r, dr) => dr
                                         ).SelectMany(r => r)
                                         .SelectMany(r => r.security_Users)
                                         .ToList();

                    // Users found by username and users found through roles are merged, and
                    // Distinct removes the duplicates when one user is reached more than once.
                    roles.AddRange(usernames);

                    return new DimentionContatcs()
                    {
                        dimInfo = m.dimInfo,
                        captions = m.captions,
                        users = roles.Distinct().ToList()
                    };
                }).ToList();

                return result_final;
            }

        }

        /// <summary>
        /// Builds the dimension matching from chartMobileColumn instead of chartCaptionsColumn,
        /// then groups result_1 and resolves users the same way GetContacts does.
        /// </summary>
        public static async Task<List<DimentionContatcs>> GetContactsPhone(
            AlertInfo alert,
            string username,
            List<DimensionInfo> dimentionsInfo,
            BLL.Log.LogManager.RouteInfo routeInfo,
            List<string> dimNames
        )
        {
            using (var db = new DashboardAppDataEntities())
            {
                var result_1 = new List<ContactModel>();

                // The chart mobile columns are located in dimNames in the same way as the caption
                // columns in GetContacts.
                var dimIndex = alert.chartMobileColumn.Select(m => dimNames.IndexOf(m)).ToList();


                var captionsSubset = dimentionsInfo.Select(m => new
                {
                    c = dimIndex.Select(d => m.captions[d]).ToList(),
                    info = m
                }).ToList();

                var result_final = result_1.GroupBy(m => string.Join("-", m.captions)).ToList().Select(m =>
                {
                    var captions = m.First().captions;
                    var dim = captionsSubset.FirstOrDefault(d => d.c.SequenceEqual(captions));
                    return new
                    {
                        contacts = m.ToList(),
                        dimInfo = dim?.info,
                        captions = dim?.c,
                    };
                }).Where(m => m.dimInfo != null).Select(m =>
                {
                    var usernames = m.contacts.Select(c => c.username)
                                             .GroupJoin(
                                                 db.security_Users,
                                                 c => c.ToLower(),
                                                 u => u.Username.ToLower(),
                                                 (c, u) => u
                                             ).SelectMany(c => c).ToList();

                    var roles = m.contacts.Select(c => c.role)
                                         .GroupJoin(
                                             db.security_Roles,
                                             r => r,
                                             dr => dr.RoleName,
                                             (r, dr) => dr
                                         ).SelectMany(r => r)
                                         .SelectMany(r => r.security_Users)
                                         .ToList();

                    roles.AddRange(usernames);

                    return new DimentionContatcs()
                    {
                        dimInfo = m.dimInfo,
                        captions = m.captions,
                        users = roles.Distinct().ToList()
                    };
                }).ToList();

                return result_final;
            }

        }
    }


}
