/*
 * Manages nested folders, which are tbl_Packages rows linked by Parent, each holding charts, data
 * sources, relations or forms according to its Scope. Deletion walks a folder's subtree children
 * first through getChild. Each folder's items are deleted after an all-or-nothing permission
 * check, and the folder rows are then trashed or removed in one SaveChanges. Cloning and edit
 * checks recurse over child folders with the scope the caller passes in, and CanMove tells whether
 * a destination lies inside the selected subtrees. Ancestor and descendant lists come from
 * recursive SQL queries, and packgesPermission uses the descendant list to decide which folders a
 * user may see.
 */
using BLL.Forms;
using BLL.Log;
using BLL.Security;
using EDMs;
using Nito.AsyncEx;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using static BLL.Security.Permissions;

namespace BLL.Process
{
    public class Packages
    {
        /// <summary>
        /// Scope values stored in a folder's Scope column. DeletePackageContent, DeleteContent and
        /// ClonePackage compare Scope against the literals 1 to 4 with these same meanings rather
        /// than using these names.
        /// </summary>
        public const int SCOPE_CHART = 1;
        public const int SCOPE_DATASOURCE = 2;
        public const int SCOPE_DATASOURCE_RELATION = 3;
        public const int SCOPE_FORM = 4;
        /// <summary>
        /// Permission object types of the items a folder holds; a relation has no permission type of its own.
        /// </summary>
        public class PriorityDataSource : Permissions.Types
        {
            /// <summary>
            /// Lets hasEditPermission tag a relation folder with a value of its own; there it is
            /// only compared and never passed to a permission lookup.
            /// </summary>
            public const int Relation = SCOPE_DATASOURCE_RELATION;
        }

        /// <summary>
        /// Deletes each listed folder with all its descendant folders and their items. For each
        /// folder, in getChild order (children before parents), the items go through
        /// DeletePackageContent, and then the folder row is removed on the given db or, when
        /// permanent is false, only flagged Trash. Folder rows are written by the single
        /// SaveChanges after the loop, so a permission exception from any folder propagates before
        /// any of them is saved. The result merges the errors and deleted items of all folders.
        /// </summary>
        public static DataSources.DeleteItemInfo DeletePackages(List<int> Ids, string username, DashboardAppDataEntities db, bool permanent = true, LogManager.RouteInfo routeInfo = null)
        {
            List<DataSources.DeleteItemInfo> infoList = new List<DataSources.DeleteItemInfo>();
            foreach (int id in Ids)
            {
                var temp = Packages.getChild(id)
                                   .Select(package =>
                                   {
                                       DataSources.DeleteItemInfo info = DeletePackageContent(package.Id, username, permanent, routeInfo);
                                       if (permanent)
                                           db.tbl_Packages.Remove(db.tbl_Packages.Find(package.Id));
                                       else
                                           db.tbl_Packages.Find(package.Id).Trash = true;
                                       // The folder itself joins the list of items deleted from
                                       // it, marked with type 1 where its items use type 2.
                                       info.deleted?.Add(new PackageInfoModel.Item()
                                       {
                                           id = package.Id,
                                           type = 1,
                                       });
                                       return info;
                                   })
                                   .ToList();
                infoList.AddRange(temp);
            }

            // One save writes every removal or Trash flag staged in the loop above.
            db.SaveChanges();
            LogManager.Instance.Log(routeInfo, "Package", "Delete", "Failed", null, Detail: new { Ids = Ids });
            // Flattens the per-folder results into one list of errors and one list of deleted
            // entries.
            return new DataSources.DeleteItemInfo
            {
                errors = infoList.SelectMany(m => m.errors).ToList(),
                deleted = infoList.SelectMany(m => m.deleted).ToList()
            };
        }

        /// <summary>
        /// Returns the folder with this id and all its descendants in post-order: each child's
        /// subtree, then the folder itself last. Every call, each recursive one included, reads the
        /// whole tbl_Packages table on a fresh context. Example: folder 5 has children 7 and 9, and
        /// 7 has child 8; the result is 8, 7, 9, 5, with 7 and 9 in table order. An id with no row
        /// adds a null entry. Parent links must form a tree, or the recursion does not end.
        /// </summary>
        public static List<tbl_Packages> getChild(int id)
        {
            var dataList = new DashboardAppDataEntities().tbl_Packages.ToList();
            var temp = new List<tbl_Packages>();
            dataList.Where(m => m.Parent == id)
                    .Select(m => Packages.getChild(m.Id))
                    .ToList()
                    .ForEach(m => temp.AddRange(m));
            // Adding the folder after its descendants keeps parents after children, so callers
            // working in list order reach a folder only once its subfolders are done.
            temp.AddRange(new List<tbl_Packages>() { dataList.Find(m => m.Id == id) });
            return temp;
        }

        /// <summary>
        /// Collects the ids of the items held directly in one folder, choosing the table by the
        /// folder's Scope, and passes them with the folder name to DeleteContent on a new context.
        /// A scope outside 1 to 4 returns null.
        /// </summary>
        public static DataSources.DeleteItemInfo DeletePackageContent(int id, string username, bool permanent = true, LogManager.RouteInfo routeInfo = null)
        {
            DashboardAppDataEntities db = new DashboardAppDataEntities();
            var package = db.tbl_Packages.Find(id);

            if (package.Scope == 1)
            {
                var ids = db.tbl_Charts.Where(m => m.PackageId == package.Id)
                                       .Select(m => m.Id)
                                       .ToList();
                return Packages.DeleteContent(package.Scope, ids, db, username, permanent, routeInfo, package.Name);
            }
            else if (package.Scope == 2)
            {
                // Only data sources whose SystemType is 0 are gathered for deletion with the
                // folder; the others are left out.
                var ids = db.tbl_DataSources.Where(m => m.PackageId == package.Id && m.SystemType == 0)
                                            .Select(m => (int)m.Id)
                                            .ToList();
                return Packages.DeleteContent(package.Scope, ids, db, username, permanent, routeInfo, package.Name);
            }
            else if (package.Scope == 3)
            {
                var ids = db.tbl_DatasourceInterRelationMeta.Where(m => m.PackageId == package.Id)
                                            .Select(m => (int)m.Id)
                                            .ToList();
                return Packages.DeleteContent(package.Scope, ids, db, username, permanent, routeInfo, package.Name);
            }
            else if (package.Scope == 4)
            {
                var ids = db.tbl_Forms.Where(m => m.PackageId == package.Id)
                                            .Select(m => (int)m.Id)
                                            .ToList();
                return Packages.DeleteContent(package.Scope, ids, db, username, permanent, routeInfo, package.Name);
            }
            return null;
        }

        /// <summary>
        /// Deletes the given items of one folder in two stages. First it checks permission for the
        /// whole list; if even one item is refused, it throws a SolmerioException whose HTML
        /// message names the folder and lists the refused items, before anything is deleted. Then
        /// each item is deleted separately, and a failure adds the exception message to errors
        /// while the loop goes on, so one bad item does not stop the rest. Charts, data sources and
        /// forms are reported with type 2.
        /// </summary>
        public static DataSources.DeleteItemInfo DeleteContent(int scope, List<int> ids, DashboardAppDataEntities db, string username, bool permanent, LogManager.RouteInfo routeInfo, string parentName)
        {
            List<string> errors = new List<string>();
            List<PackageInfoModel.Item> deleted = new List<PackageInfoModel.Item>();

            if (scope == 1)
            {
                // HasPermissionForAction returns the subset of ids the user may delete, so a
                // shorter result means at least one refusal. Example: ids 4, 6 and 9 with 6
                // refused give 4 and 9; the counts 3 and 2 differ, and the message lists the name
                // of 6.
                var ids1 = Permissions.HasPermissionForAction(Permissions.Types.Chart, ids, Permissions.Actions.Delete, username, null);
                if (ids1.Count != ids.Count)
                {
                    // Names are HTML-encoded before being placed in the message markup; an id with
                    // no row contributes a null name.
                    var names = ids.Where(m => !ids1.Contains(m)).Select(m => db.tbl_Charts.FirstOrDefault(c => c.Id == m)?.Name).ToList();
                    throw new SolmerioException("رد دسترسی", $"حذف نمودارهای زیر از پوشه <b>{WebUtility.HtmlEncode(parentName)}</b> مجاز نیست <ol><li>{string.Join("</li><li>", names.Select(n => WebUtility.HtmlEncode(n)))}</li></ol>");
                }

                ids.ForEach(m =>
                {
                    try
                    {
                        Chart.Delete(m, username, permanent, routeInfo);
                        deleted.Add(new PackageInfoModel.Item()
                        {
                            id = m,
                            type = 2,
                        });
                    }
                    catch (Exception ex)
                    {
                        errors.Add(ex.Message);
                    }
                });
                return new DataSources.DeleteItemInfo()
                {
                    errors = errors,
                    deleted = deleted
                };
            }
            else if (scope == 2)
            {

                var ids1 = Permissions.HasPermissionForAction(Permissions.Types.Chart, ids, Permissions.Actions.Delete, username, null);
                if (ids1.Count != ids.Count)
                {
                    var names = ids.Where(m => !ids1.Contains(m)).Select(m => db.tbl_DataSources.FirstOrDefault(c => c.Id == m)?.Name).ToList();
                    throw new SolmerioException("رد دسترسی", $"حذف منابع داده زیر از پوشه <b>{WebUtility.HtmlEncode(parentName)}</b> مجاز نیست <ol><li>{string.Join("</li><li>", names.Select(n => WebUtility.HtmlEncode(n)))}</li></ol>");
                }

                ids.ForEach(m =>
                {
                    try
                    {
                        var temp1 = DataSources.DeleteDataSource(m, username, false, routeInfo);
                        deleted.Add(new PackageInfoModel.Item()
                        {
                            id = m,
                            type = 2,
                        });
                    }
                    catch (Exception ex)
                    {
                        errors.Add(ex.Message);
                    }
                });
                return new DataSources.DeleteItemInfo()
                {
                    errors = errors,
                    deleted = deleted
                };
            }
            else if (scope == 3)
            {
                // A relation may be deleted by a user who may edit every data source it joins.
                var ids1 = ids.Where(m =>
                {
                    // getRelationDatasources gives the data sources the relation joins; the
                    // relation passes only when the allowed list is as long as that list.
                    var tables = DataSources.getRelationDatasources(m, db);
                    return Permissions.HasPermissionForAction(PriorityDataSource.DataSource, tables, Actions.Edit, username, null).Count == tables.Count;
                }).ToList();
                if (ids1.Count != ids.Count)
                {
                    var names = ids.Where(m => !ids1.Contains(m)).Select(m => db.tbl_DatasourceInterRelationMeta.FirstOrDefault(c => c.Id == m)?.Name).ToList();
                    throw new SolmerioException("رد دسترسی", $"حذف منابع داده زیر از پوشه <b>{WebUtility.HtmlEncode(parentName)}</b> مجاز نیست <ol><li>{string.Join("</li><li>", names.Select(n => WebUtility.HtmlEncode(n)))}</li></ol>");
                }
                // All relations of the folder go to DeleteRelation together and its result is
                // returned as it is, so this scope collects no per-item errors here.
                return DataSources.DeleteRelation(ids, db, routeInfo);

            }
            else if (scope == 4)
            {
                // The action is passed as the number 4, which the trailing note marks as delete.
                var ids1 = Permissions.HasPermissionForAction(PriorityDataSource.Form, ids, 4, username, null); // delete
                if (ids1.Count != ids.Count)
                {
                    var names = ids.Where(m => !ids1.Contains(m)).Select(m => db.tbl_Forms.FirstOrDefault(c => c.Id == m)?.Name).ToList();
                    throw new SolmerioException("رد دسترسی", $"حذف منابع داده زیر از پوشه <b>{WebUtility.HtmlEncode(parentName)}</b> مجاز نیست <ol><li>{string.Join("</li><li>", names.Select(n => WebUtility.HtmlEncode(n)))}</li></ol>");
                }

                ids.ForEach(m =>
                {
                    try
                    {
                        Tables.DeleteForm(m, routeInfo, db);
                        deleted.Add(new PackageInfoModel.Item()
                        {
                            id = m,
                            type = 2,
                        });
                    }
                    catch (Exception ex)
                    {
                        errors.Add(ex.Message);
                    }
                });
                return new DataSources.DeleteItemInfo()
                {
                    errors = errors,
                    deleted = deleted
                };
            }

            return null;
        }

        /// <summary>
        /// Logs a failed move, with model as the detail, and throws UserErrorException when any
        /// returned permission entry for these objects of this permission type lacks
        /// EditPermission.
        /// </summary>
        public static void checkChildPermission(int type, List<int> childs, LogManager.RouteInfo routeInfo, object model = null)
        {

            if (Permissions.getObjectPemissions(type, childs, routeInfo?.username)
                           .Any(m => !m.EditPermission))
            {
                LogManager.Instance.Log(routeInfo, "Package", "Move", "Failed", null, Detail: model);
                throw new UserErrorException("رد دسترسی");
            }
        }
        /// <summary>
        /// Throws unless the user in routeInfo may edit every item in folder id and, recursively,
        /// in every descendant folder. The scope the caller gives picks the item table and
        /// permission type for the whole subtree; a child's own Scope is not read. Relation folders
        /// are checked through the data sources their relations join, and the other folders through
        /// the items themselves.
        /// </summary>
        public static void hasEditPermission(int id, int scope, LogManager.RouteInfo routeInfo)
        {
            var db = new DashboardAppDataEntities();
            // Scope 1 selects charts and scope 4 selects forms. Every other scope falls through to
            // data sources; for relations (scope 3) these are not used.
            var childs = scope == 1 ? db.tbl_Charts.Where(m => m.PackageId == id)
                                                   .Select(m => m.Id).ToList()
                       : scope == 4 ? db.tbl_Forms.Where(m => m.PackageId == id)
                                                   .Select(m => m.Id).ToList()
                                    : db.tbl_DataSources.Where(m => m.PackageId == id)
                                                        .Select(m => (int)m.Id).ToList();
            int type = scope == 1 ? PriorityDataSource.Chart
                     : scope == 4 ? PriorityDataSource.Form
                     : scope == 3 ? PriorityDataSource.Relation
                                  : PriorityDataSource.DataSource;
            if (type == PriorityDataSource.Relation)
            {
                var cIds = db.tbl_DatasourceInterRelationMeta.Where(m => m.PackageId == id)
                                                             .Select(m => m.Id).ToList();

                // Gathers both the left and right data sources of each relation in the folder.
                var tables = db.tbl_DatasourceInterRelation.Where(m => cIds.Contains(m.DatasourceInterRelationMetaId))
                                                           .Select(m => new { meta = m.DatasourceInterRelationMetaId, m.LeftDatasourceId, m.RightDatasourceId })
                                                           .ToList()
                                                           .Select(m => new List<int>() { m.LeftDatasourceId, m.RightDatasourceId })
                                                           .SelectMany(m => m).Distinct().ToList();

                // Each data source reached by any relation in the folder needs edit permission, so
                // one refused table fails the whole folder.
                Packages.checkChildPermission(PriorityDataSource.DataSource, tables, routeInfo, null);

            } // دسترسی باید همه داشته باشن
            else
            {
                // An allowed list shorter than childs means some item in the folder is refused;
                // routeInfo is dereferenced here, so it must not be null.
                if (Permissions.HasPermissionForAction(type, childs, Actions.Edit, routeInfo.username, null).Count != childs.Count)
                    throw new SolmerioException("رد دسترسی", "شما مجوز این عملیات برای تمام آیتم‌های این پوشه را ندارید");

            }


            // Recurses only after this folder has passed, so the first refused folder met on the
            // depth-first walk stops the check.
            db.tbl_Packages.Where(m => m.Parent == id).ToList().ForEach(m =>
            {
                hasEditPermission(m.Id, scope, routeInfo);
            });

        }

        /// <summary>
        /// Copies folder id under parentId, then copies its items and descendant folders. The copy
        /// keeps the Scope, gets a name prefix, and is saved first so its generated Id exists
        /// before items are pointed at it. Only charts (scope 1) and data sources (scope 2) are
        /// copied; for other scopes only the folder tree is. Permission is checked once at the top,
        /// since hasEditPermission already covers the whole subtree, and recursive calls pass
        /// false.
        /// </summary>
        public static tbl_Packages ClonePackage(int id, int? parentId, int scope, LogManager.RouteInfo routeInfo, bool checkPermission = true)
        {
            DashboardAppDataEntities db = new DashboardAppDataEntities();
            var package = db.tbl_Packages.Find(id);

            if (checkPermission)
            {
                Packages.hasEditPermission(id, scope, routeInfo);
            }
            var clonePackage = new tbl_Packages();
            clonePackage.Name = "تکرار " + package.Name;
            clonePackage.Scope = package.Scope;
            clonePackage.Parent = parentId;
            db.tbl_Packages.Add(clonePackage);
            db.SaveChanges();

            if (scope == 1)
            {
                var charts = db.tbl_Charts.Where(m => m.PackageId == id).ToList();
                foreach (var chart in charts)
                {
                    // Chart.Clone returns the new chart, which is then moved into the copied
                    // folder and saved chart by chart.
                    var temp1 = Chart.Clone(chart.Id, true);
                    db.tbl_Charts.Find(temp1.Id).PackageId = clonePackage.Id;
                    db.SaveChanges();
                }
            }
            if (scope == 2)
            {
                var dss = db.tbl_DataSources.Where(m => m.PackageId == id).ToList();
                foreach (var ds in dss)
                {
                    var temp2 = DataSources.Clone(ds.Id, routeInfo);
                    db.tbl_DataSources.Find(temp2.Id).PackageId = clonePackage.Id;
                    db.SaveChanges();
                }
            }
            // Subfolders of the source folder are cloned under the new copy with the same scope,
            // so the shape of the tree is repeated.
            var packages = db.tbl_Packages.Where(m => m.Parent == id).ToList();

            packages.ForEach(m =>
            {
                Packages.ClonePackage(m.Id, clonePackage.Id, scope, routeInfo, false);
            });

            return clonePackage;
        }

        /// <summary>
        /// Returns the path from the root down to the given folder by following Parent links upward
        /// and then reversing the list. Example: 8 under 7 under 5 gives 5, 7, 8.
        /// </summary>
        public static List<tbl_Packages> getParentsPath(int? id)
        {
            var db = new DashboardAppDataEntities();
            // An id of 0 is treated as no folder. Find(null) then returns null, and no folder, like
            // an id that names none, has an empty path.
            var package = db.tbl_Packages.Find(id == 0 ? null : id);
            if (package == null)
                return new List<tbl_Packages>();
            var packages = new List<tbl_Packages>() { package };
            while (package.Parent != null)
            {
                package = db.tbl_Packages.Find(package.Parent);
                packages.Add(package);
            }

            packages.Reverse();
            return packages;
        }

        /// <summary>
        /// Lists, for each given folder, the folder and each of its ancestors as ParentModel rows.
        /// A recursive CTE climbs from each start row to the folder named by its Parent, and the x
        /// column carries the start id through the recursion and becomes id, while parent holds the
        /// folder reached at that step. Example: id 8 with the chain 8, 7, 5 yields (8,8), (8,7),
        /// (8,5). level is a ROW_NUMBER within each start id, ordered only by that id. A null or
        /// empty list returns no rows without a query.
        /// </summary>
        public static List<ParentModel> getParents(List<int> ids)
        {
            if (ids == null || ids.Count == 0)
                return new List<ParentModel>();

            var db = new DashboardAppDataEntities();
            // The integer ids are joined into the SQL text to form the IN list.
            var query = $"WITH CTE\r\n                         AS (SELECT id AS x, *\r\n                             FROM dbo.tbl_Packages\r\n                             WHERE id IN({ string.Join(", ", ids)})\r\n                             UNION ALL\r\n                             SELECT b.x, \r\n                                 a.*\r\n                             FROM dbo.tbl_Packages a\r\n                                 INNER JOIN cte b ON b.Parent = a.id)\r\n                         \r\n                         SELECT r.x AS id, r.Id as parent, r.Name, cast(ROW_NUMBER()over(partition by r.x order by r.x) as int)as [level]\r\n                         FROM cte r";

            return db.Database.SqlQuery<ParentModel>(query).ToList();
        }

        /// <summary>
        /// Row shape for getParents; the SQL column aliases id, parent, Name and level map onto
        /// these properties.
        /// </summary>
        public class ParentModel
        {
            public int id { get; set; }
            public int parent { get; set; }
            public string name { get; set; }
            public int level { get; set; }
        }
        /// <summary>
        /// Tells whether the selected folders may be moved to destination. It returns false when
        /// destination is one of them or lies anywhere in their subtrees, which would make a folder
        /// its own ancestor. Example: selecting 7, which has child 8, and moving it to 8 gives
        /// false, while moving it to 9 gives true. getChild already includes each selected folder,
        /// so some ids appear twice, which does not affect the check.
        /// </summary>
        public static bool CanMove(List<int> selected, int destination)
        {
            List<int> List = new List<int>();
            selected.ForEach(m =>
            {
                List.Add(m);
                List.AddRange(getChild(m).Select(n => n.Id).ToList());
            });

            if (List.Contains(destination))
                return false;


            return true;
        }
        /// <summary>
        /// Decides, for each root folder in packageIds whose Scope equals scope, whether the user
        /// may see it. It gathers the root's subtree with getAllChilds and loads the untrashed
        /// items filed anywhere in it: charts when scope is Chart, data sources for any other
        /// scope. It then reads the user's permissions on those items. A root is visible when the
        /// user has view, edit or delete on at least one of those items, owns the root folder, or
        /// the subtree holds no items at all.
        /// </summary>
        public static List<PackageCanView> packgesPermission(String userName, int scope, List<int> packageIds)
        {
            var user = Users.getUserByUsername(userName);
            using (var db = new DashboardAppDataEntities())
            {
                // Seeds the list with one placeholder element only to fix its anonymous type; both
                // branches below replace it.
                var query = new[] { new { Id = 0, PackageId = 0 } }.ToList();

                // Roots whose Scope differs from scope produce no rows here, so they are missing
                // from the returned list.
                var parents = getAllChilds(packageIds, scope);
                var childPackages = parents.Select(m => m.ChiledId).ToList();
                if (scope == PriorityDataSource.Chart)
                    query = db.tbl_Charts.Where(m => !m.Trash && childPackages.Contains((int)m.PackageId))
                                         .Select(m => new
                                         {
                                             m.Id,
                                             PackageId = (int)m.PackageId
                                         })
                                         .ToList();
                else
                    query = db.tbl_DataSources.Where(m => !m.Trash && childPackages.Contains((int)m.PackageId))
                                              .Select(m => new
                                              {
                                                  Id = (int)m.Id,
                                                  PackageId = (int)m.PackageId
                                              })
                                              .ToList();

                var per = Permissions.getObjectPemissions(scope == PriorityDataSource.Chart ? PriorityDataSource.Chart : PriorityDataSource.DataSource, query.Select(m => m.Id).ToList(), userName);


                var join = per.Join(query, p => p.Id, c => c.Id, (p, c) => new { p, c }).ToList();

                // Each group is one root together with every folder of its subtree, the root
                // itself included.
                return parents.GroupBy(m => m.Id)
                              .Select(m =>
                              {
                                  var allDs = m.Select(k => k.ChiledId).ToList();
                                  allDs.Add(m.Key);

                                  // A count of zero means an empty subtree, which is shown rather
                                  // than hidden. Example: a root holding three charts, none of
                                  // them permitted and the root owned by someone else, gives
                                  // false; the same root with no charts gives true.
                                  var count = join.Count(j => allDs.Contains(j.c.PackageId));
                                  var f1 = join.Where(j => allDs.Contains(j.c.PackageId)).Any(j => j.p.ViewPermission || j.p.EditPermission || j.p.DeletePermission);
                                  // Loads the root folder once per group to compare its Owner with
                                  // the user's id.
                                  var f2 = db.tbl_Packages.Find(m.Key).Owner == user.Id;
                                  return new PackageCanView()
                                  {
                                      Id = m.Key,
                                      CanView = f1 || f2 || count == 0
                                  };
                              })
                              .ToList();
            }
        }

        public class PackageCanView
        {
            public int Id { get; set; }
            public bool CanView { get; set; }
        }

        /// <summary>
        /// One row of getAllChilds: a root folder Id and one folder ChiledId in its subtree, with
        /// the root paired with itself as well.
        /// </summary>
        public class ParentInfo
        {
            public int Id { get; set; }
            public int ChiledId { get; set; }
        }
        /// <summary>
        /// Returns every (root, descendant) pair for the given roots with a recursive CTE that
        /// walks down from each root to folders whose Parent is the row reached so far. Only the
        /// roots are filtered by Scope; descendants are taken whatever their Scope. Example: root 5
        /// with children 7 and 9, and 8 under 7, gives (5,5), (5,7), (5,9), (5,8) in the order the
        /// database returns them. A null or empty list returns no rows without a query.
        /// </summary>
        public static List<ParentInfo> getAllChilds(List<int> ids, int scope)
        {
            if (ids == null || ids.Count == 0)
                return new List<ParentInfo>();

            var db = new DashboardAppDataEntities();
            var query =
                @"
                                                            WITH CTE
                                                                 AS (SELECT id AS x, 
                                                                            *
                                                                     FROM dbo.tbl_Packages
                                                                     WHERE id IN(" + string.Join(", ", ids) + $@") and Scope = {scope}
                                                                     UNION ALL
                                                                     SELECT b.x, 
                                                                            a.*
                                                                     FROM dbo.tbl_Packages a
                                                                          INNER JOIN cte b ON b.id = a.Parent)
                                                                 SELECT r.x AS Id, 
                                                                        r.Id AS ChiledId
                                                                 FROM cte r
                                                                 --WHERE r.id != r.x;
                                                        
                                                        ";

            return db.Database.SqlQuery<ParentInfo>(query).ToList();
        }
    }
}
