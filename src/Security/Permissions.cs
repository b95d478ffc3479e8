/*
 * Decides what a user may do in the dashboard application from role rows in
 * security_PermissionsInRoles. Functional checks look for rows of type Functional holding one of
 * the requested permission codes. Object checks go through getObjectPemissions, which merges
 * admin-wide grants, per-object role rows, ownership, and ownership by members of child roles into
 * one list of per-object flags; HasPermission2 then filters that list by a single action. For
 * username-based calls a user's roles are the direct roles plus those from security_RoleAdmins,
 * and AccessType 1 withholds edit, delete and batch rights. The WithException variants log each
 * check and throw UserErrorException on denial.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BLL.Security
{
    /// <summary>
    /// The outer class has no fields; the only held state is in FunctionalPermissionManager
    /// instances, and everything else is static methods, code tables and result types.
    /// </summary>
    public class Permissions
    {
        /// <summary>
        /// Returns true when one of the user's roles holds any of the management codes below or
        /// Administrator, or when the user has a security_RoleAdmins row. A user whose
        /// security_Roles is null gets false without either query. For a read-only user (AccessType
        /// 1) HasAnyFunctionalPermission filters this list down to nothing, because none of the
        /// codes is a view code, and it also ignores Administrator, so only the role-admin row can
        /// yield true.
        /// </summary>
        public static bool showAdminMenu(EDMs.security_Users user, EDMs.DashboardAppDataEntities db)
        {
            if (user.security_Roles != null)
            {
                // The codes mix add, edit and delete rights for each managed type with ViewLogs
                // and Administrator; holding any single one of them is enough.
                var have = HasAnyFunctionalPermission(new int[]
                {
        9,//DataSourceAdd
        11,//DataSourceEdit
        12,//DataSourceDelete
        5,//MenuAdd
        7,//MenuEdit
        8,//MenuDelete
        1,//ChartAdd
        3,//ChartEdit
        4,//ChartDelete
        22,//FormAdd
        24,//FormEdit
        25,//FormDelete
        34,//ThemeAdd
        36,//ThemeEdit
        37,//ThemeDelete
        29,//ViewLogs
        17,//Administrator
                }, user);
                // Role admins see the menu even without a functional grant; this query uses the
                // context passed in by the caller.
                var isRoleAdmin = db.security_RoleAdmins.Any(m => m.UserId == user.Id);
                return have || isRoleAdmin;
            }

            return false;
        }
        /// <summary>
        /// Looks the user up by name and succeeds when any one of the given codes is granted, so
        /// the array is an OR, not an AND.
        /// </summary>
        public static bool HasFunctionalPermission(int[] Action, string Username , BLL.Log.LogManager.RouteInfo routeInfo =null)
        {
            var user = Users.getUserByUsername(Username);
            return HasAnyFunctionalPermission(Action, user , routeInfo);
        }
        /// <summary>
        /// Single-code form of the check above; the code is wrapped in a one-element array.
        /// </summary>
        public static bool HasFunctionalPermission(int Action, string Username  , BLL.Log.LogManager.RouteInfo routeInfo=null)
        {
            var user = Users.getUserByUsername(Username);
            return HasAnyFunctionalPermission(new int[] { Action }, user , routeInfo);
        }
        /// <summary>
        /// Same OR check as HasFunctionalPermission, but each outcome is logged under
        /// Permission/Check with the route path, and a denial raises UserErrorException whose
        /// message lists the requested permission names.
        /// </summary>
        public static void HasFunctionalPermissionWithException(int[] Actions, string Username , BLL.Log.LogManager.RouteInfo routeInfo = null)
        {
            var user = Users.getUserByUsername(Username);
            // Names come from Permission.getName, so codes without a case there, such as 29 or 34,
            // appear as their number; the string is built before the check because both log
            // branches use it.
            string act = string.Join(", ", Actions.Select(m => Permission.getName(m)).ToList());
            if (!(HasAnyFunctionalPermission(Actions, user, routeInfo)))
            {
                // routeInfo may be null; ?.path then passes a null path to the log instead of
                // throwing.
                Log.LogManager.Instance.Log(routeInfo, "Permission", "Check", "AccessDenied", routeInfo?.path, act);
                throw new Process.UserErrorException("شما دسترسی لازم برای فعالیت‌های زیر را ندارید: " + act);
            }
            else
            {
                Log.LogManager.Instance.Log(routeInfo, "Permission", "Check", "Ok", routeInfo?.path, act);

            }
        }
        /// <summary>
        /// Single-code version; the logged detail and the error message both use the permission's
        /// name.
        /// </summary>
        public static void HasFunctionalPermissionWithException(int Action, string Username, BLL.Log.LogManager.RouteInfo routeInfo = null)
        {
            var user = Users.getUserByUsername(Username);

            if (!(HasAnyFunctionalPermission(new int[] { Action }, user, routeInfo)))
            {
                Log.LogManager.Instance.Log(routeInfo, "Permission", "Check", "AccessDenied", routeInfo?.path, Permission.getName(Action));
                throw new Process.UserErrorException(string.Format("شما مجوز لازم برای {0} را ندارید", Permission.getName(Action)));
            }
            else
            {
                Log.LogManager.Instance.Log(routeInfo, "Permission", "Check", "Ok", routeInfo?.path, Permission.getName(Action));
            }
        }
        /// <summary>
        /// Object-level check for one id. On denial it logs the type label and the object's name,
        /// which is looked up only on this path, and throws with the action's label. On success it
        /// logs the numeric id, so no name lookup is needed.
        /// </summary>
        public static void HasPermissionForActionWithException(int type, int ObjectId, int Action, string Username, BLL.Log.LogManager.RouteInfo routeInfo = null)
        {
            if (!(HasPermissionForAction(type, ObjectId, Action, Username, routeInfo)))
            {
                string name = getObjectname(type, ObjectId);
                Log.LogManager.Instance.Log(routeInfo, "Permission", "Check", "AccessDenied", routeInfo?.path, Permissions.Types.getName(type) + " " + name);

                // Actions.getName covers View, Edit, Delete and the form record actions; chart
                // action codes give an empty label in this message.
                throw new Process.UserErrorException(string.Format("شما مجوز لازم برای {0} را ندارید", Permissions.Actions.getName(Action)));
            }
            else
            {
                Log.LogManager.Instance.Log(routeInfo, "Permission", "Check", "Ok", routeInfo?.path, Permissions.Types.getName(type) + " id=" + ObjectId.ToString());
            }
        }
        /// <summary>
        /// Reads the display name of one object from the table matching the type code, in a context
        /// of its own. A missing row yields null through ?.; type codes without a case, Theme among
        /// them, give an empty string.
        /// </summary>
        private static string getObjectname(int type, int objectId)
        {
            using (var db  = new EDMs.DashboardAppDataEntities())
            {
                switch (type)
                {
                    case Types.Chart:
                        return db.tbl_Charts.Find(objectId)?.Name;
                    case Types.DataSource:
                        // Data-source keys are long and Find needs the key's own type, so the int
                        // id is widened first.
                        return db.tbl_DataSources.Find((long)objectId)?.Name;
                    case Types.Form:
                        return db.tbl_Forms.Find(objectId)?.Name;
                    case Types.MainMenu:
                        return db.tbl_MainMenus.Find(objectId)?.Name;
                    case Types.MenuCategory:
                        return db.tbl_MenuCategories.Find(objectId)?.Name;
                    case Types.Menu:
                        return db.tbl_Menus.Find(objectId)?.Name;
                    // Types.Roles shares the value 9 with Types.Users, so this one case serves
                    // both codes.
                    case Types.Roles:
                        return db.security_Roles.Find(objectId)?.RoleName;
                    default:
                        return "";
                }
            }
        }
        /// <summary>
        /// Builds the user's merged role list, asks HasPermission2 about a one-element list and
        /// treats the id's presence in the answer as permission. Passing the real user id lets
        /// ownership and read-only status take effect.
        /// </summary>
        public static bool HasPermissionForAction(int type, int ObjectId, int Action, string Username, BLL.Log.LogManager.RouteInfo routeInfo = null)
        {
            var user = Users.getUserByUsername(Username);
            var userRoles = getUserRoles(user);
            return HasPermission2(type, new List<int>() { ObjectId }, Action, userRoles, user.Id)?.Contains(ObjectId) ?? false;
        }
        /// <summary>
        /// Merges direct role ids with the user's role ids from security_RoleAdmins and removes
        /// duplicates. For example, direct [2, 5] plus admin [5, 8] becomes [2, 5, 5, 8] after
        /// AddRange and [2, 5, 8] after Distinct.
        /// </summary>
        private static List<int> getUserRoles(EDMs.security_Users user)
        {
            var userRoles = user.security_Roles.Select(m => m.Id).ToList();
            using (var db = new _Manager().DashboardManager)
            {
                var roleAdmins = db.security_RoleAdmins.Where(m => m.UserId == user.Id).Select(m => m.RoleId).Distinct().ToList();
                userRoles.AddRange(roleAdmins);
                userRoles = userRoles.Distinct().ToList();
            }
            return userRoles;

        }
        /// <summary>
        /// Role-list form for callers without a user. User id 0 makes getObjectPemissions set all
        /// three functional view/edit/delete gates and treat the caller as not read-only. Ownership
        /// then compares object owners with 0.
        /// </summary>
        public static bool HasPermissionForAction(int type, int ObjectId, int Action, List<int> roles)
        {
            return HasPermission2(type, new List<int>() { ObjectId }, Action, roles, 0)?.Contains(ObjectId) ?? false;
        }
        /// <summary>
        /// Returns the subset of ObjectIds the named user may act on. The order follows how
        /// getObjectPemissions builds its list, which is not necessarily input order.
        /// </summary>
        public static List<int> HasPermissionForAction(int type, List<int> ObjectIds, int Action, string Username, BLL.Log.LogManager.RouteInfo routeInfo = null)
        {
            var user = Users.getUserByUsername(Username);
            var userRoles = getUserRoles(user);
            return HasPermission2(type, ObjectIds, Action, userRoles, user.Id);
        }
        /// <summary>
        /// List form of the role-only check, with user id 0 and the same effects as the single-id
        /// version.
        /// </summary>
        public static List<int> HasPermissionForAction(int type, List<int> ObjectIds, int Action, List<int> Roles)
        {
            return HasPermission2(type, ObjectIds, Action, Roles, 0);
        }
        /// <summary>
        /// All-or-nothing check over a list: it passes only when every id is permitted. A null list
        /// returns at once with no check and no log. An empty list yields an empty result whose
        /// count 0 matches, so it passes and logs Ok.
        /// </summary>
        public static void HasPermissionForActionWithException(int type, List<int> ObjectIds, int Action, string Username, BLL.Log.LogManager.RouteInfo routeInfo = null)
        {
            if (ObjectIds == null) return;
            var result = HasPermissionForAction(type, ObjectIds, Action, Username);
            // Comparing counts works because each id appears at most once in the result. A list
            // with a repeated id, such as [3, 3], can return at most [3] and is denied.
            if (result == null || result.Count != ObjectIds.Count)
            {

                // The log detail is the requested id list as JSON, e.g. [3,7], since no single
                // object name fits.
                Log.LogManager.Instance.Log(routeInfo, "Permission", "Check", "AccessDenied", routeInfo?.path, Newtonsoft.Json.JsonConvert.SerializeObject(ObjectIds));
                throw new Process.UserErrorException("شما دسترسی لازم به تمام آیتم‌ها را ندارید");
            }
            else
            {
                Log.LogManager.Instance.Log(routeInfo, "Permission", "Check", "Ok", routeInfo?.path, Newtonsoft.Json.JsonConvert.SerializeObject(ObjectIds));
            }
        }


        /// <summary>
        /// Returns true if any of the user's roles has a Functional row with ObjectId 0 and one of
        /// the requested codes, or a Functional Administrator row. Roles are queried one at a time
        /// and the loop stops at the first match. A query that throws for one role is passed over
        /// and the next role is tried.
        /// </summary>
        public static bool HasAnyFunctionalPermission(int[] Actions, EDMs.security_Users User, BLL.Log.LogManager.RouteInfo routeInfo = null)
        {
            EDMs.DashboardAppDataEntities db = new _Manager().DashboardManager;
            var userRoles = getUserRoles(User);
            // AccessType 1 marks a read-only user; such a user can pass only with a view code and
            // never through Administrator.
            bool isReadonly = User.AccessType == 1;
            if (isReadonly)
            {
                // Example: a read-only user asking for [ChartEdit 3, ChartView 2] is checked for
                // [2] only. Asking for [3] alone leaves an empty list, and since Administrator is
                // also off, the result is false.
                Actions = Actions.Intersect(new List<int>()
                {
                    Permission.ChartView,
                    Permission.DataSourceView,
                    Permission.FormView,
                    Permission.MenuView,
                    Permission.ThemeView,
                }).ToArray();
            }
            if (userRoles != null)
            {
                foreach (int role in userRoles)
                {
                    try
                    {
                        // Only Functional rows stored with ObjectId 0 count for the requested
                        // codes. An Administrator row counts whatever codes were asked for, unless
                        // the user is read-only.
                        int i = db.security_PermissionsInRoles.Where(p => p.RoleId == role && ( (p.ObjectType == Types.Functional && Actions.Contains(p.Action) && p.ObjectId == 0) || (p.ObjectType == Permissions.Types.Functional && p.Action == Permissions.Permission.Administrator && !isReadonly))).Count();
                        if (i > 0)
                        {
                            return true;
                        }

                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // Reached when no role matched, including when the user has no roles at all.
            return false;
        }
        /// <summary>
        /// optimized function for checking has prmission 
        /// </summary>
        public static List<ObjectPemission> getObjectPemissions(int type, List<int> ObjectIds, string User)
        {
            // Resolves the name to a user and merged role list so the real user id drives
            // read-only and ownership handling.
            var user = Users.getUserByUsername(User);
            var userRoles = getUserRoles(user);
            return getObjectPemissions(type, ObjectIds, userRoles, user.Id);
        }

        /// <summary>
        /// Builds one permission record per granted object, in stages. An admin-wide grant for the
        /// type returns at once with full rights for every requested id. Otherwise, object-level
        /// role rows are collected and gated by the type's functional view/edit/delete codes, and
        /// chart extras are applied. Finally, objects the user owns, then objects owned by members
        /// of child roles, replace whatever entry they had. Ids with no grant at all are absent
        /// from the result.
        /// </summary>
        public static List<ObjectPemission> getObjectPemissions(int type, List<int> ObjectIds, List<int> userRoles, int userId = 0)
        {
            bool isReadOnly = false;
            using (EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities())
            {
                var user = db.security_Users.FirstOrDefault(m => m.Id == userId);
                // A missing user, which includes userId 0, counts as AccessType 0 and so is not
                // read-only.
                isReadOnly = (user?.AccessType ?? 0) == 1;
            }

            bool isAdmin = false;
            // The role-list overloads pass 0; with isAdmin set, the || below skips the functional
            // view/edit/delete queries entirely.
            if (userId == 0)
            {
                isAdmin = true;
            }
            EDMs.DashboardAppDataEntities db2 = new _Manager().DashboardManager;
            // True when one of the roles holds Administrator or the admin-access code for this
            // type. That is AdminAccessOnDataSources for data sources, AdminAccessOnCharts for
            // charts, AdminAccessOnForms for forms, and AdminAccessOnMenus for all three menu
            // types. Theme has no admin-access code here, so only Administrator triggers it for
            // themes.
            bool HavePermissionWithChild = db2.security_PermissionsInRoles
                .Where(pir =>
                ((pir.ObjectType == Permissions.Types.Functional && type == Types.DataSource && pir.Action == Permissions.Permission.AdminAccessOnDataSources)
                || (pir.ObjectType == Permissions.Types.Functional && type == Permissions.Types.Chart && pir.Action == Permissions.Permission.AdminAccessOnCharts)
                || (pir.ObjectType == Permissions.Types.Functional && type == Permissions.Types.Form && pir.Action == Permissions.Permission.AdminAccessOnForms)
                || (pir.ObjectType == Permissions.Types.Functional && pir.Action == Permissions.Permission.Administrator)
                || (pir.ObjectType == Permissions.Types.Functional && (type == Types.Menu || type == Types.MenuCategory || type == Permissions.Types.MainMenu) && pir.Action == Permissions.Permission.AdminAccessOnMenus))
                && userRoles.Contains(pir.RoleId)).Any();
            // Roles of the user that hold AdminAccessOnAllChilds; they seed the child-role
            // ownership query further down.
            List<int> roleRoots = db2.security_PermissionsInRoles
                .Where(pir =>
                pir.ObjectType == Permissions.Types.Functional
                && pir.Action == Permissions.Permission.AdminAccessOnAllChilds
                && userRoles.Contains(pir.RoleId)).Select(m=>m.RoleId).ToList();
                
                // The ParentId values of the records Roles.getChilds returns for these roots
                // become the role ids used in the ownership query; if this list is empty, that
                // query is skipped.
                var roles = Roles.getChilds(db2, roleRoots).Select(m => m.ParentId).ToList();
            if (HavePermissionWithChild)
            {
                // Every requested id gets an entry, whether or not any row exists for it, in input
                // order. A read-only user keeps view, the record rights and the chart filter,
                // export and description rights, but loses edit, delete, batch and comment.
                return ObjectIds.Select(m =>
                {
                    if (type == Types.Form)
                        return new FormObjectPemission() { Id = m, ViewPermission = true, EditPermission = !isReadOnly, DeletePermission = !isReadOnly, AddRecordPermission = true, EditRecordPermission = true, DeleteRecordPermission = true, BatchDeletePermission = !isReadOnly, BatchEditPermission = !isReadOnly };
                    else if (type == Types.Chart)
                        return new ChartObjectPemission() { Id = m, ViewPermission = true, EditPermission = !isReadOnly, DeletePermission = !isReadOnly, Comment = !isReadOnly, Filter = true, ExportExcel = true, Description = true };
                    else
                        return new ObjectPemission() { Id = m, DeletePermission = !isReadOnly, EditPermission = !isReadOnly, ViewPermission = true };
                }).ToList();
            }
            // Each flag is true if one of the roles holds the type's functional code; the three
            // menu types share MenuView, MenuEdit and MenuDelete. These flags gate which
            // object-level View, Edit and Delete rows are honoured below, so an object row for
            // Edit without the functional edit code grants nothing.
            var functionalView = isAdmin || db2.security_PermissionsInRoles
                .Where(p =>
                p.ObjectType == Permissions.Types.Functional
                && userRoles.Contains(p.RoleId)
                && ((type == Types.Chart && p.Action == Permissions.Permission.ChartView)
                || (type == Types.DataSource && p.Action == Permissions.Permission.DataSourceView)
                || (type == Types.Form && p.Action == Permissions.Permission.FormView)
                || (type == Types.Theme && p.Action == Permissions.Permission.ThemeView)
                || (type == Types.Menu && p.Action == Permissions.Permission.MenuView)
                || (type == Types.MenuCategory && p.Action == Permissions.Permission.MenuView)
                || (type == Types.MainMenu && p.Action == Permissions.Permission.MenuView))).Any();
            var functionalEdit = isAdmin || db2.security_PermissionsInRoles
                .Where(p =>
                p.ObjectType == Permissions.Types.Functional
                && userRoles.Contains(p.RoleId)
                && ((type == Types.Chart && p.Action == Permissions.Permission.ChartEdit)
                || (type == Types.DataSource && p.Action == Permissions.Permission.DataSourceEdit)
                || (type == Types.Theme && p.Action == Permissions.Permission.ThemeEdit)
                || (type == Types.Form && p.Action == Permissions.Permission.FormEdit)
                || (type == Types.Menu && p.Action == Permissions.Permission.MenuEdit)
                || (type == Types.MainMenu && p.Action == Permissions.Permission.MenuEdit)
                || (type == Types.MenuCategory && p.Action == Permissions.Permission.MenuEdit))).Any();
            var functionalDelete = isAdmin || db2.security_PermissionsInRoles
                .Where(p => p.ObjectType == Permissions.Types.Functional
                && userRoles.Contains(p.RoleId)
                && ((type == Types.Chart && p.Action == Permissions.Permission.ChartDelete)
                || (type == Types.DataSource && p.Action == Permissions.Permission.DataSourceDelete)
                || (type == Types.Theme && p.Action == Permissions.Permission.ThemeDelete)
                || (type == Types.Form && p.Action == Permissions.Permission.FormDelete)
                || (type == Types.Menu && p.Action == Permissions.Permission.MenuDelete)
                || (type == Types.MainMenu && p.Action == Permissions.Permission.MenuDelete)
                || (type == Types.MenuCategory && p.Action == Permissions.Permission.MenuDelete))).Any();
            // With these false, object-level Edit and Delete rows are dropped by the query that
            // follows.
            if (isReadOnly)
            {
                functionalEdit = false;
                functionalDelete = false;
            }
            // Selects object-level rows for this type, these roles and the requested ids. Record
            // actions and the chart description, export and filter rows always count. Batch and
            // comment rows count only for users who are not read-only, and View, Edit and Delete
            // count only when the matching functional flag is set. The query is deferred and runs
            // when sss is listed.
            var dc = (from p in db2.security_PermissionsInRoles
                      where p.ObjectType == type
                      && userRoles.Contains(p.RoleId)
                      && ObjectIds.Contains(p.ObjectId)
                      && (p.Action == Permissions.Actions.From_AddRecord
                      || p.Action == Permissions.Actions.From_DeleteRecord
                      || p.Action == Permissions.Actions.From_EditRecord
                      || (p.Action == Permissions.Actions.From_BatchEdit && !isReadOnly)
                      || (p.Action == Permissions.Actions.From_BatchDelete && !isReadOnly)
                      || (p.Action == Permissions.Actions.Chart_Comment && !isReadOnly)
                      || p.Action == Permissions.Actions.Chart_Description
                      || p.Action == Permissions.Actions.Chart_Excel_Export
                      || p.Action == Permissions.Actions.Chart_Filter
                      || (p.Action == Permissions.Actions.View && functionalView)
                      || (p.Action == Permissions.Actions.Edit && functionalEdit)
                      || (p.Action == Permissions.Actions.Delete && functionalDelete)
                      )
                      select new
                      {
                          ObjectId = p.ObjectId,
                          Action = p.Action,
                      });

            // Groups the rows per object, so each id yields one record whose flags are the union
            // of its actions across all roles.
            var sss = from m in dc
                      group m by m.ObjectId into g
                      select g;
            // Collects the requested ids whose owner column equals userId; read-only users keep
            // this list empty. Data-source ids are long and are narrowed to int to compare with
            // the int list.
            List<int> owner = new List<int>();
            if (!isReadOnly)
            {
                if (type == Types.DataSource)
                    owner = db2.tbl_DataSources.Where(d => d.Owner == userId && ObjectIds.Contains((int)d.Id)).Select(d => (int)d.Id).ToList();
                if (type == Types.Chart)
                    owner = db2.tbl_Charts.Where(d => d.OwnerUser == userId && ObjectIds.Contains(d.Id)).Select(d => d.Id).ToList();
                if (type == Types.Form)
                    owner = db2.tbl_Forms.Where(d => d.Owner == userId && ObjectIds.Contains(d.Id)).Select(d => d.Id).ToList();
                if (type == Types.Menu)
                    owner = db2.tbl_Menus.Where(d => d.Owner == userId && ObjectIds.Contains(d.Id)).Select(d => d.Id).ToList();
                if (type == Types.MenuCategory)
                    owner = db2.tbl_MenuCategories.Where(d => d.Owner == userId && ObjectIds.Contains(d.Id)).Select(d => d.Id).ToList();
                if (type == Types.MainMenu)
                    owner = db2.tbl_MainMenus.Where(d => d.Owner == userId && ObjectIds.Contains(d.Id)).Select(d => d.Id).ToList();
                if (type == Types.Theme)
                    owner = db2.tbl_Themes.Where(d => d.userId == userId && ObjectIds.Contains(d.Id)).Select(d => d.Id).ToList();
            }
            // Collects ids whose owner is a member of one of the child-role ids gathered above.
            List<int> childs = new List<int>();
            // Runs only when both lists have items, since an empty list would produce an empty IN
            // (), which is invalid SQL.
            if (roles.Count > 0 && ObjectIds.Count > 0)
            {
                string userOwner = "Owner";
                // Sets the table and owner column for the raw query. Types with no branch, such as
                // Package, keep the data-source table and the Owner column.
                string codition = "dbo.tbl_DataSources";
                if (type == Types.DataSource)
                    codition = "dbo.tbl_DataSources";
                if (type == Types.Chart)
                {
                    codition = "dbo.tbl_Charts";
                    userOwner = "OwnerUser";
                }
                if (type == Types.Form)
                    codition = "dbo.tbl_Forms";
                if (type == Types.Menu)
                    codition = "dbo.tbl_Menus";
                if (type == Types.MenuCategory)
                    codition = "dbo.tbl_MenuCategories";
                if (type == Types.MainMenu)
                    codition = "dbo.tbl_MainMenus";
                if (type == Types.Theme)
                {
                    codition = "dbo.tbl_Themes";
                    userOwner = "userId";
                }
                // Example: roles [4, 7] and ObjectIds [10, 12] end the query with where ur.RoleId
                // in (4,7) and Id in (10,12).
                var childQuery = $@"select distinct d.Id 
                               from {codition} d 
                               inner join security_UsersInRoles ur on d.{userOwner} = ur.userId
                               where ur.RoleId in ({String.Join(",",roles)}) and Id in ({String.Join(",",ObjectIds)})";
                try
                {
                    // Data-source ids are long, so that query is read as long and narrowed to int;
                    // the other tables are read as int directly.
                    if (codition == "dbo.tbl_DataSources")
                    {
                        var childs2 = db2.Database.SqlQuery<long>(childQuery).ToList();
                        childs = childs2.Select(m => (int)m).ToList();
                        
                    }
                    else
                        childs = db2.Database.SqlQuery<int>(childQuery).ToList();
                }
                catch (Exception e)
                {
                    // On failure, the query text and the exception go to the debug log before the
                    // exception is thrown again.
                    BLL.Process.Debugger.LogString("[Permisions 690] Query " + childQuery);
                    BLL.Process.Debugger.LogString(e);
                    throw e;
                }
            }
            // sss executes here. Each flag is true when the object's group has a row with that
            // action code. Forms and charts get their subclasses so that HasPermission2 and other
            // callers can cast by type.
            List<ObjectPemission> returns = sss.ToList().Select(m =>
            {
                if (type == Types.Form)
                    return new FormObjectPemission()
                    {
                        Id = m.Key,
                        ViewPermission = m.Any(p => p.Action == Permissions.Actions.View),
                        EditPermission = m.Any(p => p.Action == Permissions.Actions.Edit),
                        DeletePermission = m.Any(p => p.Action == Permissions.Actions.Delete),
                        AddRecordPermission = m.Any(p => p.Action == Permissions.Actions.From_AddRecord),
                        EditRecordPermission = m.Any(p => p.Action == Permissions.Actions.From_EditRecord),
                        DeleteRecordPermission = m.Any(p => p.Action == Permissions.Actions.From_DeleteRecord),
                        BatchDeletePermission = m.Any(p => p.Action == Permissions.Actions.From_BatchDelete),
                        BatchEditPermission = m.Any(p => p.Action == Permissions.Actions.From_BatchEdit),
                    };
                else if (type == Types.Chart)
                    return new ChartObjectPemission()
                    {
                        Id = m.Key,
                        ViewPermission = m.Any(p => p.Action == Permissions.Actions.View),
                        EditPermission = m.Any(p => p.Action == Permissions.Actions.Edit),
                        DeletePermission = m.Any(p => p.Action == Permissions.Actions.Delete),
                        Comment = m.Any(p => p.Action == Permissions.Actions.Chart_Comment),
                        Description = m.Any(p => p.Action == Permissions.Actions.Chart_Description),
                        Filter = m.Any(p => p.Action == Permissions.Actions.Chart_Filter),
                        ExportExcel = m.Any(p => p.Action == Permissions.Actions.Chart_Excel_Export),
                    };
                else
                    return new ObjectPemission()
                    {
                        Id = m.Key,
                        ViewPermission = m.Any(p => p.Action == Permissions.Actions.View),
                        EditPermission = m.Any(p => p.Action == Permissions.Actions.Edit),
                        DeletePermission = m.Any(p => p.Action == Permissions.Actions.Delete),
                    };
            }).ToList();
            if (type == Types.Chart)
            {

                // Collects the Functional chart-extra codes held by any role. Each switches its
                // feature on for every chart already in the list, whatever the chart and whatever
                // the read-only status. Charts without an object row are not added by this step.
                List<int> permissionsx = (from p in db2.security_PermissionsInRoles
                                          where p.ObjectType == Permissions.Types.Functional
                                          && userRoles.Contains(p.RoleId)
                                          && ((p.Action == Permissions.Permission.Chart_Extra_Comment
                                          || p.Action == Permissions.Permission.Chart_Extra_Filter
                                          || p.Action == Permissions.Permission.Chart_Extra_Excel_Export
                                          || p.Action == Permissions.Permission.Chart_Extra_Description))
                                          select p.Action).ToList();
                returns.ForEach((m) =>
                {
                    // The cast holds because every record built above for the chart type is a
                    // ChartObjectPemission.
                    var k = (ChartObjectPemission)m;
                    if (permissionsx.Contains(Permissions.Permission.Chart_Extra_Filter))
                    {
                        k.Filter = true;
                    }
                    if (permissionsx.Contains(Permissions.Permission.Chart_Extra_Description))
                    {
                        k.Description = true;
                    }
                    if (permissionsx.Contains(Permissions.Permission.Chart_Extra_Excel_Export))
                    {
                        k.ExportExcel = true;
                    }
                    if (permissionsx.Contains(Permissions.Permission.Chart_Extra_Comment))
                    {
                        k.Comment = true;
                    }
                });
            }
            // Owned objects replace any role-based entry with full rights. This runs after the
            // chart extras, so owned charts get all features directly. Owned forms keep batch edit
            // and batch delete false.
            returns.RemoveAll(m => owner.Contains(m.Id));
            owner.ForEach((o) =>
            {
                returns.Add(type == Types.Form ? new FormObjectPemission() { Id = o, AddRecordPermission = true, EditRecordPermission = true, DeleteRecordPermission = true, ViewPermission = true, EditPermission = true, DeletePermission = true } :
                type == Types.Chart ? new ChartObjectPemission() { Id = o, ViewPermission = true, EditPermission = true, DeletePermission = true, Comment = true, Description = true, ExportExcel = true, Filter = true } :
                new ObjectPemission() { Id = o, ViewPermission = true, EditPermission = true, DeletePermission = true });
            });
            // Objects owned through child roles replace earlier entries the same way. They are
            // also added for read-only users, without edit or delete.
            returns.RemoveAll(m => childs.Contains(m.Id));
            // As with owners, forms get no batch rights here, while charts get comment even for
            // read-only users.
            childs.ForEach((o) =>
            {
                returns.Add(type == Types.Form ? new FormObjectPemission() { Id = o, AddRecordPermission = true, EditRecordPermission = true, DeleteRecordPermission = true, ViewPermission = true, EditPermission = !isReadOnly, DeletePermission = !isReadOnly } :
                type == Types.Chart ? new ChartObjectPemission() { Id = o, ViewPermission = true, EditPermission = !isReadOnly, DeletePermission = !isReadOnly, Comment = true, Description = true, ExportExcel = true, Filter = true } :
                new ObjectPemission() { Id = o, ViewPermission = true, EditPermission = !isReadOnly, DeletePermission = !isReadOnly });
            });
            // An id granted through several paths appears once, because each later stage removes
            // earlier entries before adding its own.
            return returns;
        }
        /// <summary>
        /// Reduces getObjectPemissions output to the ids whose flag for Action is set. Forms check
        /// the record and batch codes first, and charts check comment, filter, description and
        /// export. Anything else falls through to View, Edit and Delete, and unknown codes yield
        /// false. Example: type Form with Action 6 (From_EditRecord) keeps the ids whose
        /// EditRecordPermission is true.
        /// </summary>
        private static List<int> HasPermission2(int Prefix, List<int> ObjectIds, int Action, List<int> userRoles, int userId)
        {
            var data = getObjectPemissions(Prefix, ObjectIds, userRoles, userId).Where(m =>
            {

                // The casts are valid because getObjectPemissions builds every form entry, in
                // every branch, as FormObjectPemission.
                if (Prefix == Permissions.Types.Form)
                {
                    if (Permissions.Actions.From_AddRecord == Action)
                        return ((FormObjectPemission)m).AddRecordPermission;
                    else if (Permissions.Actions.From_EditRecord == Action)
                        return ((FormObjectPemission)m).EditRecordPermission;
                    else if (Permissions.Actions.From_DeleteRecord == Action)
                        return ((FormObjectPemission)m).DeleteRecordPermission;
                    else if (Permissions.Actions.From_BatchEdit == Action)
                        return ((FormObjectPemission)m).BatchEditPermission;
                    else if (Permissions.Actions.From_BatchDelete == Action)
                        return ((FormObjectPemission)m).BatchDeletePermission;

                }
                if (Prefix == Permissions.Types.Chart)
                {
                    if (Permissions.Actions.Chart_Comment == Action)
                        return ((ChartObjectPemission)m).Comment;
                    else if (Permissions.Actions.Chart_Filter == Action)
                        return ((ChartObjectPemission)m).Filter;
                    else if (Permissions.Actions.Chart_Description == Action)
                        return ((ChartObjectPemission)m).Description;
                    else if (Permissions.Actions.Chart_Excel_Export == Action)
                        return ((ChartObjectPemission)m).ExportExcel;
                }
                // The generic actions apply to every type, including forms and charts when Action
                // is View, Edit or Delete.
                if (Permissions.Actions.View == Action)
                    return m.ViewPermission;
                else if (Permissions.Actions.Edit == Action)
                    return m.EditPermission;
                else if (Permissions.Actions.Delete == Action)
                    return m.DeletePermission;
                return false;
            }).Select(m => m.Id).ToList();
            return data;
        }
        /// <summary>
        /// Replaces all role rows for one object. Existing rows for the id and type are deleted and
        /// saved first. Then each entry of the form "action-role", e.g. "2-7" for Edit in role 7,
        /// is granted to that role and to each parent returned by Roles.getParents.
        /// </summary>
        public static void AddRoleActios(List<string> RolesActions, int Id, int Type)
        {
            EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities();
            var rows = db.security_PermissionsInRoles.Where(r => r.ObjectId == Id && r.ObjectType == Type).ToList();
            if (rows != null)
            {
                db.security_PermissionsInRoles.RemoveRange(rows);
                // The deletion is saved before any grant, so a failure later leaves the object
                // with only the entries added so far.
                db.SaveChanges();
            }
            // A null list only clears the object's rows.
            if (RolesActions != null)
            {
                foreach (string Action in RolesActions)
                {
                    var vals = Action.Split('-');
                    if (vals == null) break;

                    // An entry without a '-' ends the whole method, so later entries are not
                    // applied; non-numeric parts make int.Parse throw FormatException.
                    if (vals.Length < 2) return;
                    int act = int.Parse(vals[0]);
                    int r = int.Parse(vals[1]);
                    var role = db.security_Roles.Find(r);
                    Roles.AddPermissionToRole(act, Id, Type, role);
                    // Parents receive the same grant through the other AddPermissionToRole
                    // overload, which takes the parent's role id.
                    Roles.getParents(new List<int>() { r }).ForEach(m =>
                    {
                        Roles.AddPermissionToRole(m.ParentId, act, Id, Type);
                    });
                    // Saves after each entry, so entries processed earlier persist even if a later
                    // one fails.
                    db.SaveChanges();

                }
            }
        }


        /// <summary>
        /// Object-level action codes, stored as Action on rows whose ObjectType is a concrete
        /// object type. They are not contiguous: 3 is unassigned, and the batch codes are 12 and
        /// 13.
        /// </summary>
        public class Actions
        {
            public const int View = 1;
            public const int Edit = 2;
            public const int Delete = 4;
            public const int From_AddRecord = 5;
            public const int From_EditRecord = 6;
            public const int From_DeleteRecord = 7;
            public const int From_BatchEdit = 12;
            public const int From_BatchDelete = 13;
            public const int Chart_Comment = 8;
            public const int Chart_Excel_Export = 9;
            public const int Chart_Filter = 10;
            public const int Chart_Description = 11;
            /// <summary>
            /// Returns display labels; chart action codes 8 to 11 and unknown codes give an empty
            /// string.
            /// </summary>
            public static string getName(int i)
            {
                switch (i)
                {
                    case 1:
                        return "مشاهده";

                    case 2:
                        return "ویرایش";

                    case 4:
                        return "حذف";
                    case From_AddRecord:
                        return "اضافه کردن رکورد";
                    case From_EditRecord:
                        return "ویرایش رکورد";
                    case From_DeleteRecord:
                        return "حذف رکورد";
                    case From_BatchDelete:
                        return "حذف دسته‌ای رکوردها";
                    case From_BatchEdit:
                        return "ویرایش دسته‌ای رکوردها";
                    default:
                        return "";
                }
            }
        }
        /// <summary>
        /// ObjectType codes for PermissionsInRoles rows; rows of type Functional (5) carry a
        /// Permission code as Action. Users and Roles share the value 9.
        /// </summary>
        public class Types
        {
            public const int Chart = 1;
            public const int Menu = 2;
            public const int MenuCategory = 3;
            public const int MainMenu = 4;
            public const int Functional = 5;
            public const int DataSource = 6;
            public const int Package = 7;
            public const int Form = 8;
            public const int Users = 9;
            public const int Roles = 9;
            public const int Theme = 10;
            /// <summary>
            /// Because Users and Roles are both 9, one case covers both and returns the Users
            /// label. MainMenu, Functional, Package, Theme and any other code fall to the default
            /// label.
            /// </summary>
            public static string getName(int type)
            {
                switch (type)
                {
                    case Types.Users:
                        return "کاربران";
                    case Types.Form:
                        return "فرم";
                    case Types.DataSource:
                        return "منبع داده";
                    case Types.Chart:
                        return "نمودار";
                    case Types.MenuCategory:
                        return "دسته‌بندی صفحه داشبورد";
                    case Types.Menu:
                        return "صفحه داشبورد";
                    case Types.MainMenu:
                    default:
                        return "منوی اصلی";
                }
            }
        }
        /// <summary>
        /// Functional permission codes, stored as Action on Functional rows. The view codes 2, 6,
        /// 10, 23 and 35 are the only ones a read-only user can pass in the functional checks.
        /// </summary>
        public class Permission
        {
            public const int ChartAdd = 1;
            public const int ChartView = 2;
            public const int ChartEdit = 3;
            public const int ChartDelete = 4;
            public const int MenuAdd = 5;
            public const int MenuView = 6;
            public const int MenuEdit = 7;
            public const int MenuDelete = 8;
            public const int DataSourceAdd = 9;
            public const int DataSourceView = 10;
            public const int DataSourceEdit = 11;
            public const int DataSourceDelete = 12;
            public const int AdminAccessOnCharts = 13;
            public const int AdminAccessOnMenus = 14;
            public const int AdminAccessOnDataSources = 15;
            public const int AdminAccessOnForms = 21;
            public const int DashboardAddDeleteArragneCharts = 16;
            public const int Administrator = 17;
            public const int ViewManageMainMenu = 18;
            public const int ArrangeMenus = 19;
            public const int FormAdd = 22;
            public const int FormView = 23;
            public const int FormEdit = 24;
            public const int FormDelete = 25;
            public const int UploadChart = 26;
            public const int UserChangeInfo = 27;
            public const int UserChangePassword = 28;
            public const int ViewLogs = 29;
            public const int Chart_Extra_Comment = 30;
            public const int Chart_Extra_Excel_Export = 31;
            public const int Chart_Extra_Filter = 32;
            public const int Chart_Extra_Description = 33;
            public const int ThemeAdd = 34;
            public const int ThemeView = 35;
            public const int ThemeEdit = 36;
            public const int ThemeDelete = 37;
            public const int AdminAccessOnAllChilds = 38;
            /// <summary>
            /// Returns display names for permission codes; any code without a case, namely 20, 21
            /// and 29 to 37, returns its number as text.
            /// </summary>
            public static string getName(int i)
            {
                switch (i)
                {
                    case 1:
                        return "اضافه کردن نمودار";
                    case 2:
                        return "مشاهده نمودار";
                    case 3:
                        return "ویرایش نمودار";
                    case 4:
                        return "حذف نمودار";
                    case 5:
                        return "اضافه کردن منو";
                    case 6:
                        return "مشاهده منو";
                    case 7:
                        return "ویرایش منو";
                    case 8:
                        return "حذف منو";
                    case 9:
                        return "اضافه کردن منبع داده";
                    case 10:
                        return "مشاهده منبع داده";
                    case 11:
                        return "ویرایش منبع داده";
                    case 12:
                        return "حذف منبع داده";
                    case 13:
                        return "مدیریت ادمین نمودارها";
                    case 14:
                        return "مدیریت ادمین منوها";
                    case 15:
                        return "مدیریت ادمین منابع داده";
                    case 16:
                        return "مرتب کردن نمودارها";
                    case 17:
                        return "مدیر اصلی سیستم";
                    case Permissions.Permission.AdminAccessOnAllChilds:
                        return "مدیر اصلی زیر مجموعه‌ها";
                    case 18:
                        return "نمایش منوی مدیریت";
                    case 19:
                        return "مرتب کردن منوها";
                    case 26:
                        return "ویرایش نمودار سفارشی";
                    case 27:
                        return "تغییر اطلاعات کاربران زیر مجموعه";
                    case 28:
                        return "تغییر کلمه عبور کاربران زیر مجموعه";
                    case 22:
                        return "اضافه کردن فرم";
                    case 23:
                        return "مشاهده فرم";
                    case 24:
                        return "ویرایش فرم";
                    case 25:
                        return "حذف فرم";
                    default:
                        return i.ToString();
                }
            }


        }
        /// <summary>
        /// Describes which functional permissions an object action needs on a given type, combined
        /// according to Op.
        /// </summary>
        public class Entry
        {
            public int Action;
            public int Type;
            public int[] PermissionsRequire;
            public enum Operation
            {
                And,
                Or
            }
            public Operation Op;
            /// <summary>
            /// PermissionsRequire may stay null, and Op defaults to Or.
            /// </summary>
            public Entry(int type, int action, int[] PermissionsRequire = null, Operation Op = Operation.Or)
            {
                this.Action = action;
                this.PermissionsRequire = PermissionsRequire;
                this.Op = Op;
                this.Type = type;
            }

            /// <summary>
            /// Holds one entry per View, Edit and Delete action for charts, data sources, forms and
            /// the three menu types, each requiring the single matching functional code with And.
            /// This mirrors the functional gates in getObjectPemissions; Theme has no entry here.
            /// </summary>
            public static Entry[] ActionPermissinRelation = new Entry[]{
            new Entry(Permissions.Types.Chart,Permissions.Actions.View,new int[]{Permissions.Permission.ChartView},Operation.And),
            new Entry(Permissions.Types.Chart,Permissions.Actions.Edit,new int[]{Permissions.Permission.ChartEdit},Operation.And),
            new Entry(Permissions.Types.Chart,Permissions.Actions.Delete,new int[]{Permissions.Permission.ChartDelete},Operation.And),
            new Entry(Permissions.Types.DataSource,Permissions.Actions.View,new int[]{Permissions.Permission.DataSourceView},Operation.And),
            new Entry(Permissions.Types.DataSource,Permissions.Actions.Edit,new int[]{Permissions.Permission.DataSourceEdit},Operation.And),
            new Entry(Permissions.Types.DataSource,Permissions.Actions.Delete,new int[]{Permissions.Permission.DataSourceDelete},Operation.And),
             new Entry(Permissions.Types.Form,Permissions.Actions.View,new int[]{Permissions.Permission.FormView},Operation.And),
            new Entry(Permissions.Types.Form,Permissions.Actions.Edit,new int[]{Permissions.Permission.FormEdit},Operation.And),
            new Entry(Permissions.Types.Form,Permissions.Actions.Delete,new int[]{Permissions.Permission.FormDelete},Operation.And),
            new Entry(Permissions.Types.Menu,Permissions.Actions.View,new int[]{Permissions.Permission.MenuView},Operation.And),
            new Entry(Permissions.Types.Menu,Permissions.Actions.Edit,new int[]{Permissions.Permission.MenuEdit},Operation.And),
            new Entry(Permissions.Types.Menu,Permissions.Actions.Delete,new int[]{Permissions.Permission.MenuDelete},Operation.And),
            
            new Entry(Permissions.Types.MenuCategory,Permissions.Actions.View,new int[]{Permissions.Permission.MenuView},Operation.And),
            new Entry(Permissions.Types.MenuCategory,Permissions.Actions.Edit,new int[]{Permissions.Permission.MenuEdit},Operation.And),
            new Entry(Permissions.Types.MenuCategory,Permissions.Actions.Delete,new int[]{Permissions.Permission.MenuDelete},Operation.And),

            new Entry(Permissions.Types.MainMenu,Permissions.Actions.View,new int[]{Permissions.Permission.MenuView},Operation.And),
            new Entry(Permissions.Types.MainMenu,Permissions.Actions.Edit,new int[]{Permissions.Permission.MenuEdit},Operation.And),
            new Entry(Permissions.Types.MainMenu,Permissions.Actions.Delete,new int[]{Permissions.Permission.MenuDelete},Operation.And)
            };

        }

        /// <summary>
        /// Caches a user's functional codes so repeated checks need no further queries. The
        /// constructor loads the user, the merged roles and every Functional action code those
        /// roles hold. Later role changes are not seen by an existing instance.
        /// </summary>
        public class FunctionalPermissionManager
        {
            private EDMs.security_Users user;
            private List<int> userRoles;

            private List<int> allFunctional;
            public FunctionalPermissionManager(string username)
            {
                using (var db = new EDMs.DashboardAppDataEntities())
                {
                    user = Users.getUserByUsername(username);
                    userRoles = getUserRoles(user);

                    // Unlike HasAnyFunctionalPermission, rows with any ObjectId count here. Codes
                    // held by several roles stay duplicated, which Contains and Intersect
                    // tolerate.
                    allFunctional = db.security_PermissionsInRoles.Where(m => userRoles.Contains(m.RoleId)).Where(m => m.ObjectType == Permissions.Types.Functional).Select(m => m.Action).ToList();


                }
            }

            public bool HasFunctionalPermission(int action, string username)
            {
                // Wraps the code in an array and runs the cached check.
                return HasFunctionalPermission(new int[] { action });
            }
            public bool HasFunctionalPermission(int[] actions, string username)
            {
                return HasFunctionalPermission(actions);
            }
            public bool HasFunctionalPermission(int[] actions)
            {
                // A read-only user keeps only the view rights, as in the static check.
                bool isReadonly = user.AccessType == 1;
                if (isReadonly)
                {
                    actions = actions.Intersect(new int[] { Permissions.Permission.ChartView, Permissions.Permission.DataSourceView, Permissions.Permission.FormView, Permissions.Permission.MenuView, Permissions.Permission.ThemeView }).ToArray();
                }
                // Administrator passes every check here, except for read-only users.
                if (allFunctional.Contains(Permissions.Permission.Administrator) && !isReadonly) return true;
                // Any overlap suffices; for example, actions [3, 4] against held [4, 29] pass
                // through 4.
                if (actions.Intersect(allFunctional).Any())
                {
                    return true;
                }
                return false;
            }

        }

        /// <summary>
        /// Result record for one object. The subclasses add form and chart flags, and code that
        /// reads those flags casts by the requested type.
        /// </summary>
        public class ObjectPemission
        {
            public int Id { get; set; }
            public bool ViewPermission { get; set; }
            public bool EditPermission { get; set; }
            public bool DeletePermission { get; set; }

        }

        public class RoleAction
        {
            public int id { get; set; }
            public int action { get; set; }
            public string name { get; set; }
        }

        /// <summary>
        /// Adds record-level and batch flags for forms.
        /// </summary>
        public class FormObjectPemission : ObjectPemission
        {
            public bool AddRecordPermission { get; set; }
            public bool EditRecordPermission { get; set; }
            public bool DeleteRecordPermission { get; set; }

            /// <summary>
            /// The batch flags have internal setters, so only code in this assembly can set them;
            /// other callers can only read them.
            /// </summary>
            public bool BatchDeletePermission { get; internal set; }
            public bool BatchEditPermission { get; internal set; }
        }
        /// <summary>
        /// Extra chart features. Besides object rows, the Functional Chart_Extra codes and
        /// ownership turn them on.
        /// </summary>
        public class ChartObjectPemission : ObjectPemission
        {
            public bool Comment { get; set; }
            public bool Filter { get; set; }
            public bool Description { get; set; }
            public bool ExportExcel { get; set; }
        }
    }
}
