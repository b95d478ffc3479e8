/*
 * Manages dashboard roles. It creates, edits and deletes role rows, stores their permissions as
 * rows of action, object type and object id, and keeps a role tree linked through each role's
 * ParentRole. An edit passes through canSave first. canSave compares every requested grant with
 * what the parent role holds, or what the editing user holds when there is no parent, and throws
 * before anything is written. EditRole then rewrites users, admins and permissions, stores policy
 * settings as JSON in Detail and re-signs the row. It also pushes removed permissions and removed
 * manageable users down to every descendant role found by getChilds. EditRoleModel works the other
 * way, turning a stored role into the list and string shapes the edit form posts back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
using EDMs;
using Newtonsoft.Json;

namespace BLL.Security
{
    public class Roles
    {
        /// <summary>
        /// Code values for the role kind and for the multi-factor method kept in a role's
        /// MultiFactorAuthenticationType.
        /// </summary>
        public const int TYPE_NORMAL = 0;
        public const int TYPE_SYSTEM = 1;
        public const int AUTHENTICATION_TYPE_NORMAL = 0;
        public const int AUTHENTICATION_TYPE_TWO_FACTOR_EMAIL = 1;
        public const int AUTHENTICATION_TYPE_TWO_FACTOR_SMS = 2;



        public static List<Role> GetAllRoles()
        {
            // Every role row is pulled into memory with AsEnumerable before projecting, so the
            // Role constructor runs in process instead of being translated to SQL.
            return new _Manager().DashboardManager.security_Roles.AsEnumerable().Select(n => new Role(n.Id, n.RoleName, n.ParentRole)).ToList();
        }

        /// <summary>
        /// Returns the ids of all roles below those roles in userRoles that hold a permission row
        /// with the given action code. The matching roles themselves are left out because getChilds
        /// drops each start row. A null or empty list returns an empty list without querying.
        /// </summary>
        public static List<int> getSubRoleAdmin(DashboardAppDataEntities db, List<int> userRoles)
        {
            if (userRoles == null || userRoles.Count == 0)
                return new List<int>();
            // The ids are joined into the IN list, so [3, 7] becomes "in (3,7)". The empty case
            // must return before this point, because an empty IN list is invalid SQL.
            var roleIds = $@"   select pr.RoleId from dbo.security_PermissionsInRoles pr where 
                                pr.roleId in ({string.Join(",", userRoles)}) 
                                and pr.Action = {38}";
            var parentIds = db.Database.SqlQuery<int>(roleIds).ToList();

            // getChilds puts each descendant's id in ParentId, so this selects the descendants,
            // not the starting roles.
            return getChilds(db, parentIds).Select(m => m.ParentId).ToList();
        }

        public static security_Roles GetRoleByRoleId(long RoleId)
        {
            // Find returns null when no role has this id.
            return new _Manager().DashboardManager.security_Roles.Find(RoleId);
        }
        /// <summary>
        /// Sets ForceChangePass on users whose recorded password traits fall short of a
        /// policy-enabled role they belong to. Only users of the listed roles are checked, and only
        /// the listed roles are compared, not other roles those users hold. A null list does
        /// nothing.
        /// </summary>
        public static void CheckUserPasswordPolicy(DashboardAppDataEntities db, List<security_Roles> list)
        {
            if (list == null)
                return;
            // Each role's Detail JSON is parsed once. A null Detail parses as "{}", which gives a
            // RoleDetail with default values, so its policy stays off.
            var roles = list.Select(m => new { role = m, detail = JsonConvert.DeserializeObject<RoleDetail>(m.Detail ?? "{}") }).ToList();
            // Distinct yields each user once even if they belong to several listed roles. For each
            // user, roles keeps only the listed roles that user is a member of.
            roles.SelectMany(m => m.role.security_Users).Distinct().ToList().Select(m => new
            {
                detail = JsonConvert.DeserializeObject<Users.UsersDetail>(m.Detail ?? "{}"),
                user = m,
                roles = roles.Where(r => m.security_Roles.Any(rr => rr.Id == r.role.Id))
            }).ToList().ForEach(user =>
                {
                    // Roles whose policy switch is off are ignored by every test below, including
                    // the length maximum.
                    if (user.roles.Any(m => m.detail.passwordPolicy))
                    {
                        bool lower;
                        // Each flag is true when the user's record lacks a trait that some
                        // policy-enabled role demands. The user's passwordPolicyChar is tested
                        // against the roles' passwordPolicyChar, and likewise digit, upper and
                        // lower.
                        if (user.detail.passwordPolicyChar == false)
                            lower = user.roles.Any(m => m.detail.passwordPolicyChar && m.detail.passwordPolicy);
                        else
                            lower = false;
                        var digit = user.detail.passwordPolicyDigit == false && user.roles.Any(m => m.detail.passwordPolicyDigit && m.detail.passwordPolicy);
                        var upper = user.detail.passwordPolicyUpper == false && user.roles.Any(m => m.detail.passwordPolicyUpper && m.detail.passwordPolicy);
                        var under = user.detail.passwordPolicyLower == false && user.roles.Any(m => m.detail.passwordPolicyLower && m.detail.passwordPolicy);
                        // Length is compared with the largest length among policy-enabled roles,
                        // counting disabled roles as 0. Example: roles requiring 6 and 10 and a
                        // user at 8 gives 8 < 10, so a change is forced.
                        var length = user.detail.passwordPolicyLength < user.roles.Max(m => m.detail.passwordPolicy ? m.detail.passwordPolicyLength : 0);
                        if (lower || digit || length || under || upper)
                        {
                            // The user is reloaded from the supplied context so the change is
                            // tracked there. Sign is recomputed after ForceChangePass is set so
                            // the stored signature covers the new value. Each flagged user is
                            // saved on its own.
                            var u = db.security_Users.Find(user.user.Id);
                            u.ForceChangePass = true;
                            u.Sign = Integrity.Instance.CalcSign(u);
                            db.SaveChanges();
                        }
                    }
                });
        }

        public static bool canManageUser(DashboardAppDataEntities db, List<int> roles, int id)
        {
            // True only when id is among the user ids that any of the given roles holds a Users
            // permission for.
            return GetManageableUsers(db, roles).Any(m => m == id);
        }
        /// <summary>
        /// Collects the ObjectId of every Users-type permission row on the given roles, which gives
        /// the user ids those roles may manage, with duplicates removed. Ids of roles not in the
        /// table add nothing.
        /// </summary>
        public static List<int> GetManageableUsers(DashboardAppDataEntities db, List<int> parentRoles, int role = 0)
        {

            var ret = new List<int>();
            var users = (from r in db.security_Roles
                         where parentRoles.Contains(r.Id)
                         from p in r.security_PermissionsInRoles
                         where p.ObjectType == Permissions.Types.Users
                         select p.ObjectId).ToList();
            ret.AddRange(users);
            return ret.Distinct().ToList();
        }
        public static security_Roles AddRole(EditRoleModel Model)
        {
            var db = new _Manager().DashboardManager;
            // Role names are compared case-insensitively against all existing roles loaded into
            // memory. A match throws ValidationException before anything is added.
            var existing = db.security_Roles.AsEnumerable().Where(r => r.RoleName.ToLower().Equals(Model.RoleName.ToLower()));
            if (existing != null && existing.Count() > 0)
                throw new ValidationException();
            var newrole = new security_Roles()
            {
                RoleName = Model.RoleName,
            };

            if (Model.Users != null)
                foreach (var item in Model.Users)
                    newrole.security_Users.Add(db.security_Users.Find(item));

            // Each list holds "action-objectId" strings. They go through AddPermissionToRole,
            // which expands Edit or Delete into the lower levels and skips duplicates. The role is
            // not yet saved, so these rows carry RoleId 0. They are attached through the
            // navigation collection, and EF fills the key on save.
            appPermisionToRole(newrole, Model.ChartActions, Permissions.Types.Chart);
            appPermisionToRole(newrole, Model.DatasourceActions, Permissions.Types.DataSource);
            appPermisionToRole(newrole, Model.MenuMainActions, Permissions.Types.MainMenu);
            appPermisionToRole(newrole, Model.MenuCategoryActions, Permissions.Types.MenuCategory);
            appPermisionToRole(newrole, Model.MenuActions, Permissions.Types.Menu);
            // FunctionalActions is a list of ints, so this binds to the overload that stores each
            // value as an action on object 0.
            appPermisionToRole(newrole, Model.FunctionalActions, Permissions.Types.Functional);

            var ser = new JavaScriptSerializer();
            // Detail receives only FirstMenuId, turned into text by the + "".
            string encoded = ser.Serialize(new RoleDetail() { FirstMenuId = Model.FirstMenuId + "" });
            newrole.Detail = encoded;

            db.security_Roles.Add(newrole);
            db.SaveChanges();
            return newrole;
        }
        /// <summary>
        /// Parses "action-objectId" entries, so "a-15" with a numeric a becomes action a on object
        /// 15. Entries with fewer than two parts, or with the literal text "null" on either side,
        /// are skipped. Any other non-numeric part makes int.Parse throw.
        /// </summary>
        private static void appPermisionToRole(security_Roles newrole, List<string> list, int prefix)
        {
            if (list == null)
                return;
            list.Select(m => m.Split('-')).Where(m => m != null && m.Length >= 2 && m[0] != "null" && m[1] != "null").Select(m => new { action = int.Parse(m[0]), objectId = int.Parse(m[1]) }).ToList()
                .ForEach(m => AddPermissionToRole(m.action, m.objectId, prefix, newrole));
        }
        /// <summary>
        /// Parses entries the same way as appPermisionToRole, but expands the level here and adds
        /// rows straight to the role without a duplicate check. Only View, Edit and Delete produce
        /// rows: Edit yields View and Edit, Delete yields all three, and any other action code
        /// yields none.
        /// </summary>
        private static void appPermisionToRoleV2(security_Roles newrole, List<string> list, int prefix)
        {
            if (list == null)
                return;
            list.Select(m => m.Split('-')).Where(m => m != null && m.Length >= 2 && m[0] != "null" && m[1] != "null").Select(m => new { Action = int.Parse(m[0]), ObjectId = int.Parse(m[1]) }).Select(m =>
            {
                var ret = new List<int>();
                if (m.Action == Permissions.Actions.View || m.Action == Permissions.Actions.Edit || m.Action == Permissions.Actions.Delete)
                    ret.Add(Permissions.Actions.View);
                if (m.Action == Permissions.Actions.Edit || m.Action == Permissions.Actions.Delete)
                    ret.Add(Permissions.Actions.Edit);
                if (m.Action == Permissions.Actions.Delete)
                    ret.Add(Permissions.Actions.Delete);
                return new { actions = ret, ObjectId = m.ObjectId };
            }).Select(m =>
            {
                // RoleId is copied from the role, which holds the real key only once the role has
                // been saved.
                return m.actions.Select(a => new security_PermissionsInRoles()
                {
                    Action = a,
                    ObjectId = m.ObjectId,
                    ObjectType = prefix,
                    RoleId = newrole.Id
                }).ToList();
            }).SelectMany(m => m).ToList().ForEach(m =>
            {
                newrole.security_PermissionsInRoles.Add(m);
            });
        }
        /// <summary>
        /// Adds the rows that make up one grant to role's collection without saving. Levels are
        /// cumulative: View, Edit or Delete adds View, and Edit or Delete adds Edit. Any code at or
        /// above Delete is added as itself, so Delete gives three rows and a higher code gives only
        /// its own row. Each row is skipped if an identical one is already in the collection.
        /// </summary>
        public static void AddPermissionToRole(int action, int objectId, int ObjectType, security_Roles role, bool DeleteLastRule = false)
        {
            // With DeleteLastRule, every existing row of this role for objectId, of any object
            // type, is removed and saved through the _Manager context before the new rows are
            // added.
            if (DeleteLastRule)
            {
                var db = new _Manager().DashboardManager;
                var old = db.security_PermissionsInRoles.Where(r => r.RoleId == role.Id && r.ObjectId == objectId).ToList();
                if (old != null)
                    foreach (var r in old)
                        db.security_PermissionsInRoles.Remove(r);
                db.SaveChanges();
            }

            if (action == Permissions.Actions.Delete || action == Permissions.Actions.Edit || action == Permissions.Actions.View)
            {
                var per = new security_PermissionsInRoles();
                per.Action = Permissions.Actions.View;
                per.ObjectId = objectId;
                per.ObjectType = ObjectType;
                per.RoleId = role.Id;
                if (!role.security_PermissionsInRoles.Any(m => m.RoleId == per.RoleId && m.Action == per.Action && m.ObjectId == per.ObjectId && m.ObjectType == per.ObjectType))
                    role.security_PermissionsInRoles.Add(per);
            }

            if (action == Permissions.Actions.Delete || action == Permissions.Actions.Edit)
            {
                var per = new security_PermissionsInRoles();
                per.Action = Permissions.Actions.Edit;
                per.ObjectId = objectId;
                per.ObjectType = ObjectType;
                per.RoleId = role.Id;
                if (!role.security_PermissionsInRoles.Any(m => m.RoleId == per.RoleId && m.Action == per.Action && m.ObjectId == per.ObjectId && m.ObjectType == per.ObjectType))
                    role.security_PermissionsInRoles.Add(per);
            }

            // This branch also catches Delete itself, so the Delete row is stored here.
            if (action >= Permissions.Actions.Delete)
            {
                var per = new security_PermissionsInRoles();
                per.Action = action;
                per.ObjectId = objectId;
                per.ObjectType = ObjectType;
                per.RoleId = role.Id;
                if (!role.security_PermissionsInRoles.Any(m => m.RoleId == per.RoleId && m.Action == per.Action && m.ObjectId == per.ObjectId && m.ObjectType == per.ObjectType))
                    role.security_PermissionsInRoles.Add(per);
            }
        }
        /// <summary>
        /// Stores each int as an action on object 0 of the given type, with no level expansion and
        /// no duplicate check. Functional permissions use this path because they are not tied to
        /// one object.
        /// </summary>
        private static void appPermisionToRole(security_Roles newrole, List<int> list, int objectType)
        {
            if (list == null)
                return;
            foreach (var item in list)
            {
                var per = new security_PermissionsInRoles();
                per.Action = item;
                per.ObjectId = 0;
                per.ObjectType = objectType;
                newrole.security_PermissionsInRoles.Add(per);
            }

        }
        /// <summary>
        /// Creates a role when Id is 0, or updates one, in the caller's context, and returns it.
        /// Returns null when the id is not found. canSave runs first and throws if the model grants
        /// more than the reference roles hold, so a rejected edit changes nothing. ManageableUsers,
        /// forms and ChartExtraPermissions must be non-null lists because some reads here and in
        /// canSave have no null check.
        /// </summary>
        public static security_Roles EditRole(DashboardAppDataEntities db, EditRoleModel Model, string username)
        {
            canSave(Model, username, (int)Model.Id);
            security_Roles role;
            // A new role is added here and saved further down, once its users are set, so role.Id
            // holds a real key before admin and permission rows copy it.
            if (Model.Id == 0)
            {
                role = new security_Roles();
                db.security_Roles.Add(role);
            }
            else
                role = db.security_Roles.Find(Model.Id);
            if (role == null)
                return null;
            role.RoleName = Model.RoleName;
            role.NeedMultiFactorAuthentication = Model.multiFactorAuthentication;
            role.MultiFactorAuthenticationType = Model.multiFactorAuthenticationType;
            role.ParentRole = Model.ParentRole;
            // Users are replaced, not merged: the collection is cleared and refilled from
            // Model.Users. The query skips ids that have no user row.
            role.security_Users.Clear();

            if (Model.Users != null)
                foreach (var item in db.security_Users.Where(m => Model.Users.Contains(m.Id)).ToList())
                    role.security_Users.Add(item);
            if (Model.Id == 0)
                db.SaveChanges();


            // Existing admin rows are deleted and rebuilt from Model.Admins, so the model must
            // carry the full admin list.
            db.security_RoleAdmins.Where(a => a.RoleId == role.Id).ToList().ForEach(o =>
                {
                    db.security_RoleAdmins.Remove(o);
                });
            if (Model.Admins != null)
            {
                foreach (var item in Model.Admins)
                    role.security_RoleAdmins.Add(new security_RoleAdmins() { RoleId = role.Id, UserId = item });
            }


            // Both snapshots are taken before the permissions are cleared. oldManageableUser feeds
            // the user cleanup in descendant roles, and oldPermission feeds removeFromChildeRoles.
            var oldManageableUser = (role.security_PermissionsInRoles?.Where(m => m.ObjectType == Permissions.Types.Users).Select(m => m.ObjectId)?.ToList()) ?? (new List<int>());
            var oldPermission = role.security_PermissionsInRoles.ToList();
            // ToList copies the collection first so items can be removed while iterating.
            role.security_PermissionsInRoles.ToList().ForEach(o =>
                {
                    role.security_PermissionsInRoles.Remove(o);
                });
            // Each form gets its level rows from appPermisionToRoleByActionV2. Its record-level
            // codes are added as separate Form rows through the context, carrying the role id.
            Model.forms?.ForEach(form =>
            {
                appPermisionToRoleByActionV2(role, new List<Permissions.RoleAction>() { new Permissions.RoleAction() { action = form.action, id = form.id } }, Permissions.Types.Form);
                form.recordPermission?.ForEach(record =>
                {
                    security_PermissionsInRoles p = new security_PermissionsInRoles()
                    {
                        Action = record,
                        ObjectType = Permissions.Types.Form,
                        ObjectId = form.id,
                        RoleId = role.Id
                    };
                    db.security_PermissionsInRoles.Add(p);
                });
            });

            // Extra chart permissions become one row per code per chart. Entries whose permissions
            // list is null are dropped by the null filter.
            var chartExtraPermissions = Model.ChartExtraPermissions?.Select(extra => extra?.permissions?.Select(p => new security_PermissionsInRoles()
            {
                Action = p,
                ObjectType = Permissions.Types.Chart,
                ObjectId = extra.id,
                RoleId = role.Id
            })).Where(m => m != null).SelectMany(m => m).ToList();
            chartExtraPermissions?.ForEach(m => db.security_PermissionsInRoles.Add(m));

            appPermisionToRoleByActionV2(role, Model.themes, Permissions.Types.Theme);
            appPermisionToRoleByActionV2(role, Model.mainmenus, Permissions.Types.MainMenu);
            appPermisionToRoleV2(role, Model.ChartActions, Permissions.Types.Chart);
            appPermisionToRoleV2(role, Model.DatasourceActions, Permissions.Types.DataSource);
            appPermisionToRoleV2(role, Model.MenuCategoryActions, Permissions.Types.MenuCategory);
            appPermisionToRoleV2(role, Model.MenuActions, Permissions.Types.Menu);
            appPermisionToRole(role, Model.FunctionalActions, Permissions.Types.Functional);
            // Each manageable user id is turned into a "View-id" string, so the string helper
            // stores one View row of type Users per user.
            appPermisionToRoleV2(role, Model.ManageableUsers.Select(m => $"{Permissions.Actions.View}-{m}").ToList(), Permissions.Types.Users);

            // The existing Detail is decoded and only these fields are overwritten, so any other
            // stored settings survive. Null policy flags become false.
            var oldDetail = RoleDetail.Decode(role.Detail);
            oldDetail.FirstMenuId = Model.FirstMenuId + "";
            oldDetail.forceOpenPage = Model.forceOpenPage;
            oldDetail.passwordPolicy = Model.passwordPolicy ?? false;
            oldDetail.passwordPolicyDigit = Model.passwordPolicyDigit ?? false;
            oldDetail.passwordPolicyUpper = Model.passwordPolicyUpper ?? false;
            oldDetail.passwordPolicyLower = Model.passwordPolicyLower ?? false;
            oldDetail.passwordPolicyChar = Model.passwordPolicyChar ?? false;
            oldDetail.passwordPolicyLength = Model.passwordPolicyLength;
            oldDetail.activeTheme = Model.activeTheme;
            oldDetail.dashboardVariables = Model.dashboardVariables;
            role.Detail = oldDetail.Encode();
            // Sign is computed after every field and Detail are set, so the signature covers the
            // values being saved.
            role.Sign = Integrity.Instance.CalcSign(role);
            db.SaveChanges();
            // After the save, comparing the snapshot with the current rows shows which permissions
            // were taken away. Those rows are then removed from every descendant role. Example:
            // dropping Edit on chart 5 here drops Edit on chart 5 in child and grandchild roles.
            var newPermission = role.security_PermissionsInRoles.ToList();
            removeFromChildeRoles(db, oldPermission, newPermission);

            // Users no longer in ManageableUsers are removed from the member lists of all
            // descendant roles. This matches canSave, which lets a child hold only users its
            // parent can manage.
            var deletedUserManageble = oldManageableUser.Except(Model.ManageableUsers).ToList();
            getChilds(db, new List<int>() { role.Id }).ForEach(child =>
            {
                var childRole = db.security_Roles.FirstOrDefault(r => r.Id == child.ParentId);
                childRole.security_Users.Where(u => deletedUserManageble.Any(cu => cu == u.Id)).ToList().ForEach(d => childRole.security_Users.Remove(d));
            });
            // This save also persists the descendant deletions queued by removeFromChildeRoles,
            // which does not save on its own.
            db.SaveChanges();
            // Runs after saving, using the role object whose Detail and users have just been set.
            CheckUserPasswordPolicy(db, new List<security_Roles>() { role });
            return role;
        }

        /// <summary>
        /// Expands each RoleAction level into View, Edit and Delete rows the same way
        /// appPermisionToRoleV2 does, then adds them to the role's collection. RoleId is left for
        /// EF to fill from the relationship on save.
        /// </summary>
        private static void appPermisionToRoleByActionV2(security_Roles role, List<Permissions.RoleAction> permissions, int prefix)
        {
            if (permissions == null)
                return;
            permissions.Select(m =>
            {
                var ret = new List<int>();
                if (m.action == Permissions.Actions.View || m.action == Permissions.Actions.Edit || m.action == Permissions.Actions.Delete)
                    ret.Add(Permissions.Actions.View);
                if (m.action == Permissions.Actions.Edit || m.action == Permissions.Actions.Delete)
                    ret.Add(Permissions.Actions.Edit);
                if (m.action == Permissions.Actions.Delete)
                    ret.Add(Permissions.Actions.Delete);
                return new { actions = ret, id = m.id };
            }).Select(m =>
            {
                return m.actions.Select(a => new security_PermissionsInRoles()
                {
                    Action = a,
                    ObjectId = m.id,
                    ObjectType = prefix,
                    RoleId = role.Id
                }).ToList();
            }).SelectMany(m => m).ToList().ForEach(m =>
            {
                role.security_PermissionsInRoles.Add(new security_PermissionsInRoles()
                {
                    Action = m.Action,
                    ObjectId = m.ObjectId,
                    ObjectType = prefix,
                });
            });
        }

        /// <summary>
        /// Removes from every descendant role the rows that were in oldPermission but are no longer
        /// on role, matched on role, type, object and action. Rows are only marked for removal, so
        /// the caller must save. A null db or oldPermission does nothing.
        /// </summary>
        public static void removeChildRolePermission(DashboardAppDataEntities db, List<security_PermissionsInRoles> oldPermission, security_Roles role)
        {
            if (oldPermission != null && db != null)
            {
                var deleted = oldPermission.Where(old => !role.security_PermissionsInRoles.Any(n => n.RoleId == old.RoleId && n.ObjectType == old.ObjectType && n.ObjectId == old.ObjectId && n.Action == old.Action)).ToList();
                var childs = getChilds(db, new List<int>() { role.Id });
                childs.Select(m => m.ParentId).ToList().ForEach(childRole =>
                {
                    deleted.ForEach(del =>
                    {
                        var toRemove = db.security_PermissionsInRoles.Where(p => p.RoleId == childRole && p.ObjectType == del.ObjectType && p.ObjectId == del.ObjectId && p.Action == del.Action);
                        db.security_PermissionsInRoles.RemoveRange(toRemove);
                    });
                });
            }
        }

        /// <summary>
        /// Throws unless every grant in the model is already held by the reference roles. These are
        /// the parent role when ParentRole is set. Otherwise they are all roles of the user named
        /// by username, whose id is also passed to the permission lookups.
        /// </summary>
        private static void canSave(EditRoleModel model, string username, int roleId)
        {
            List<int> roles;
            int userId = 0;
            if (model.ParentRole != 0)
                roles = new List<int>() { model.ParentRole };
            else
            {
                var user = Users.getUserByUsername(username);
                roles = user.security_Roles.Select(m => m.Id).ToList();
                userId = user.Id;
            }

            // Levels for data sources, charts, menus, menu categories, main menus and themes are
            // each checked by check, and the first conflict throws.
            check(Permissions.Types.DataSource, model, roles, userId);
            check(Permissions.Types.Chart, model, roles, userId);
            check(Permissions.Types.Menu, model, roles, userId);
            check(Permissions.Types.MenuCategory, model, roles, userId);
            check(Permissions.Types.MainMenu, model, roles, userId);
            check(Permissions.Types.Theme, model, roles, userId);

            // Each chart's extra codes are tested one by one against the matching flag (Comment,
            // ExportExcel, Filter or Description) of the reference permission for that chart. A
            // chart the reference holds nothing on is rejected outright.
            var permittedChart = Permissions.getObjectPemissions(Permissions.Types.Chart, model.ChartExtraPermissions.Select(m => m.id).ToList(), roles, userId).Select(m => ((Permissions.ChartObjectPemission)m)).ToList();
            foreach (var form in model.ChartExtraPermissions)
            {
                // A null permissions list is replaced with an empty one on the model itself, so
                // later code sees an empty list.
                form.permissions = form.permissions ?? new List<int>();
                var permit = permittedChart.FirstOrDefault(m => m.Id == form.id);
                // exception always throws, so permit is never null on the lines after this.
                if (permit == null)
                    exception(form.id);
                if (!permit.Comment && form.permissions.Contains(8))
                    exception(form.id);
                if (!permit.Filter && form.permissions.Contains(10))
                    exception(form.id);
                if (!permit.Description && form.permissions.Contains(11))
                    exception(form.id);
                if (!permit.ExportExcel && form.permissions.Contains(9))
                    exception(form.id);
            }

            // With a parent role, every member user must be one the parent can manage. The message
            // lists the usernames of the others. Model.Users must be non-null on this path.
            if (model.ParentRole != 0)
            {
                using (var db = new DashboardAppDataEntities())
                {
                    var parentUsers = GetManageableUsers(db, new List<int>() { model.ParentRole }, roleId);
                    var newUsers = model.Users.Except(parentUsers).ToList();
                    if (newUsers.Count > 0)
                    {
                        throw new Exception("شما مجاز به انتخاب لیست کاربران فعلی نیستید. تنها می\u200Cتوانید کاربرانی که در نقش پدر وجود دارند را به لیست کاربران خود اضافه کنید \n" + string.Join(", ", newUsers.Select(m => db.security_Users.FirstOrDefault(u => u.Id == m)?.Username)));
                    }
                }

            }


            // Form levels are turned into cumulative flags, so a Delete level sets all three. Each
            // flag, and each of the three record actions, must also be set on the reference
            // permission for that form.
            var forms = model.forms.Select(m => new
            {
                id = m.id,
                name = m.name,
                permission = new Permissions.ObjectPemission()
                {
                    Id = m.id,
                    ViewPermission = m.action >= Permissions.Actions.View,
                    EditPermission = m.action >= Permissions.Actions.Edit,
                    DeletePermission = m.action >= Permissions.Actions.Delete,
                },
                recordPermission = m.recordPermission ?? new List<int>()
            }).ToList();
            var permittedFroms = Permissions.getObjectPemissions(Permissions.Types.Form, forms.Select(m => m.id).ToList(), roles, userId).Select(m => (Permissions.FormObjectPemission)m).ToList();
            foreach (var form in forms)
            {
                var permit = permittedFroms.FirstOrDefault(m => m.Id == form.id);
                if (permit == null) exception(form.id);
                if (!permit.ViewPermission && form.permission.ViewPermission) exception(form.id);
                if (!permit.EditPermission && form.permission.EditPermission) exception(form.id);
                if (!permit.DeletePermission && form.permission.DeletePermission) exception(form.id);
                if (!permit.AddRecordPermission && form.recordPermission.Contains(Permissions.Actions.From_AddRecord)) exception(form.id);
                if (!permit.EditRecordPermission && form.recordPermission.Contains(Permissions.Actions.From_EditRecord)) exception(form.id);
                if (!permit.DeleteRecordPermission && form.recordPermission.Contains(Permissions.Actions.From_DeleteRecord)) exception(form.id);
            }
            // Functional actions are checked only against a direct parent: each must already be a
            // functional action of the parent role. putActionIntLists returns null when the parent
            // has none, which is treated as an empty list, so any requested action then fails.
            if (model.ParentRole != 0)
            {
                var parentFunction = EditRoleModel.putActionIntLists(model.ParentRole, Permissions.Types.Functional);
                if (model.FunctionalActions?.Except(parentFunction ?? new List<int>()).Any() == true)
                    throw new Exception("شما مجوز اعطای دسترسی روی آیتم زیر را ندارید.  مجوزها حتما باید در نقش پدر مستقیم وجود داشته باشند. مجوزهای نامعتبر=" + string.Join(", ", model.FunctionalActions.Except(parentFunction ?? new List<int>())
                        .Select(m => Permissions.Permission.getName(m))));
            }
        }

        /// <summary>
        /// For each role that lost rows, removes the same type, object and action rows from all its
        /// descendants. The query first narrows by descendant role and object id in SQL, then
        /// matches the full triple in memory. Nothing is saved here.
        /// </summary>
        public static void removeFromChildeRoles(DashboardAppDataEntities db, List<security_PermissionsInRoles> old, List<security_PermissionsInRoles> current)
        {
            // A row counts as deleted when no current row has the same action, object, type and
            // role.
            var deleted = old.Where(o => !current.Any(c => c.Action == o.Action && c.ObjectId == o.ObjectId && c.ObjectType == o.ObjectType && c.RoleId == o.RoleId)).ToList();
            deleted.GroupBy(m => m.RoleId).ToList().ForEach(m =>
            {
                var subList = m.Select(p => new { Action = p.Action, ObjectId = p.ObjectId, ObjectType = p.ObjectType }).ToList();
                var sublistIds = subList.Select(c => c.ObjectId).ToList();

                var childs = getChilds(db, new List<int> { m.Key }).Select(t => t.ParentId).ToList();
                var parentDeleted = db.security_PermissionsInRoles.Where(p => childs.Contains(p.RoleId)).Where(p => sublistIds.Contains(p.ObjectId)).AsEnumerable().Where(p => subList.Any(del => p.ObjectType == del.ObjectType && p.ObjectId == del.ObjectId && p.Action == del.Action)).ToList();
                db.security_PermissionsInRoles.RemoveRange(parentDeleted);
            });
        }

        /// <summary>
        /// Always throws, naming the item through getName with the Form type.
        /// </summary>
        private static void exception(int id)
        {
            throw new Exception("شما مجوز اعطای دسترسی روی آیتم زیر را ندارید.  مجوزها حتما باید در نقش پدر مستقیم وجود داشته باشند. مجوزهای نامعبر=" + getName(Permissions.Types.Form, id));
        }

        /// <summary>
        /// Builds the requested grants for one object type and passes them to checkImpl. Data
        /// source, chart, menu and menu category grants come from "action-id" strings through
        /// decodePermission, with "null" entries dropped. Main menu and theme grants come from
        /// RoleAction lists. Each list read for a type must be non-null.
        /// </summary>
        private static void check(int type, EditRoleModel model, List<int> roles, int userId)
        {
            var list = (type == Permissions.Types.DataSource ? model.DatasourceActions :
                type == Permissions.Types.Chart ? model.ChartActions :
                type == Permissions.Types.Menu ? model.MenuActions :
                type == Permissions.Types.MenuCategory ? model.MenuCategoryActions : new List<string>());

            var grants = list.Select(m => decodePermission(m)).Where(m => m != null).ToList();
            if (type == Permissions.Types.MainMenu || type == Permissions.Types.Theme)
                grants = ((type == Permissions.Types.MainMenu) ? model.mainmenus : model.themes).Select(m => new Permissions.ObjectPemission()
                {
                    Id = m.id,
                    ViewPermission = m.action >= Permissions.Actions.View,
                    EditPermission = m.action >= Permissions.Actions.Edit,
                    DeletePermission = m.action >= Permissions.Actions.Delete,
                }).ToList();
            checkImpl(grants, roles, userId, type);
        }

        /// <summary>
        /// Looks up what the reference roles hold for the requested object ids, then throws with
        /// the type and name of the first uncovered item.
        /// </summary>
        private static void checkImpl(List<Permissions.ObjectPemission> grants, List<int> roles, int userId, int type)
        {
            var permitted = Permissions.getObjectPemissions(type, grants.Select(m => m.Id).ToList(), roles, userId);
            var confilict = findConfilict(grants, permitted);
            if (confilict != null)
                throw new Exception("شما مجوز اعطای دسترسی روی آیتم زیر را ندارید.  مجوزها حتما باید در نقش پدر مستقیم وجود داشته باشند. موجودیت دارای اشکال: " + getName(type, confilict.Id));
        }

        /// <summary>
        /// Builds "TypeName = name" for error messages. An unknown id leaves the name null, so only
        /// "TypeName = " remains. Opens its own context.
        /// </summary>
        private static string getName(int type, int id)
        {
            var db = new DashboardAppDataEntities();
            var name = "";
            var typeName = Permissions.Types.getName(type);
            if (type == Permissions.Types.Chart)
                name = db.tbl_Charts.FirstOrDefault(m => m.Id == id)?.Name;
            if (type == Permissions.Types.DataSource)
                name = db.tbl_DataSources.FirstOrDefault(m => m.Id == id)?.Name;
            if (type == Permissions.Types.Menu)
                name = db.tbl_Menus.FirstOrDefault(m => m.Id == id)?.Name;
            if (type == Permissions.Types.MenuCategory)
                name = db.tbl_MenuCategories.FirstOrDefault(m => m.Id == id)?.Name;
            if (type == Permissions.Types.Form)
                name = db.tbl_Forms.FirstOrDefault(m => m.Id == id)?.Name;
            if (type == Permissions.Types.MainMenu)
                name = db.tbl_MainMenus.FirstOrDefault(m => m.Id == id)?.Name;
            if (type == Permissions.Types.Theme)
                name = db.tbl_Themes.FirstOrDefault(m => m.Id == id)?.Name;
            return $"{typeName} = {name}";
        }

        /// <summary>
        /// Returns the first requested item that has no reference entry, or whose View, Edit or
        /// Delete flag is set while the reference's is not. Null means every item is covered.
        /// </summary>
        private static Permissions.ObjectPemission findConfilict(List<Permissions.ObjectPemission> items, List<Permissions.ObjectPemission> permittedChartPermission)
        {

            foreach (var item in items)
            {
                var p = permittedChartPermission.FirstOrDefault(m => m.Id == item.Id);
                if (p == null)
                    return item;
                if (!p.ViewPermission && item.ViewPermission)
                    return item;

                if (!p.EditPermission && item.EditPermission)
                    return item;

                if (!p.DeletePermission && item.DeletePermission)
                    return item;

            }
            return null;
        }

        /// <summary>
        /// Turns "action-id" into cumulative flags, so an Edit action sets View and Edit but not
        /// Delete. Relies on the View, Edit and Delete codes rising in that order. Returns null for
        /// fewer than two parts or a literal "null" part. Other non-numeric text throws from
        /// int.Parse.
        /// </summary>
        public static Permissions.ObjectPemission decodePermission(string item)
        {
            var i = item.Split('-');
            if (i == null || i.Length < 2)
                return null;
            if (i[0] == "null" || i[1] == "null")
                return null;
            var a = int.Parse(i[0]);
            var id = int.Parse(i[1]);
            return new Permissions.ObjectPemission()
            {
                Id = id,
                ViewPermission = a >= Permissions.Actions.View,
                EditPermission = a >= Permissions.Actions.Edit,
                DeletePermission = a >= Permissions.Actions.Delete,
            };
        }

        /// <summary>
        /// Removes the role and saves through the _Manager context. The id must exist.
        /// </summary>
        public static security_Roles DeleteRole(long RoleId)
        {
            var db = new _Manager().DashboardManager;
            var role = db.security_Roles.Find(RoleId);

            db.security_Roles.Remove(role);
            db.SaveChanges();
            return role;
        }
        /// <summary>
        /// Loads the role in its own context, adds the grant with the level expansion of the other
        /// AddPermissionToRole overload, and saves. Returns -1 in every case.
        /// </summary>
        public static int AddPermissionToRole(int roleId, int Action, int ObjectId, int objectType)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var role = db.security_Roles.Find(roleId);
                if (role != null)
                {
                    AddPermissionToRole(Action, ObjectId, objectType, role);
                    db.SaveChanges();
                }
                return -1;
            }
        }

        /// <summary>
        /// Returns one row per pair of start role and ancestor. The recursive query climbs
        /// ParentRole links while carrying the start id in x, and the final filter drops each start
        /// row itself. Example: with 3, parent 2 and grandparent 1, the ids [3] give (3,2) and
        /// (3,1).
        /// </summary>
        public static List<ParentInfo> getParents(List<int> ids)
        {
            if (ids == null || ids.Count == 0)
                return new List<ParentInfo>();
            var db = new DashboardAppDataEntities();
            return db.Database.SqlQuery<ParentInfo>($@"
                                                WITH CTE
                                                     AS (SELECT id AS x, 
                                                                *
                                                         FROM dbo.security_roles
                                                         WHERE id IN({string.Join(", ", ids)})
                                                         UNION ALL
                                                         SELECT b.x, 
                                                                a.*
                                                         FROM dbo.security_roles a
                                                              INNER JOIN cte b ON b.ParentRole = a.id)
                                                     SELECT r.x AS RoleId, 
                                                            r.Id AS ParentId
                                                     FROM cte r
                                                     WHERE r.id != r.x;
                            ").ToList();
        }
        /// <summary>
        /// Mirror of getParents that walks down: each step joins roles whose ParentRole is a role
        /// already found. Example: 1 with child 2 and grandchild 3 gives RoleId 1 with ParentId 2
        /// and with ParentId 3, so here ParentId holds the descendant id.
        /// </summary>
        public static List<ParentInfo> getChilds(DashboardAppDataEntities db, List<int> ids)
        {
            if (ids == null || ids.Count == 0)
                return new List<ParentInfo>();
            return db.Database.SqlQuery<ParentInfo>($@"
                                                WITH CTE
                                                     AS (SELECT id AS x, 
                                                                *
                                                         FROM dbo.security_roles
                                                         WHERE id IN({string.Join(", ", ids)})
                                                         UNION ALL
                                                         SELECT b.x, 
                                                                a.*
                                                         FROM dbo.security_roles a
                                                              INNER JOIN cte b ON b.id = a.ParentRole)
                                                     SELECT r.x AS RoleId, 
                                                            r.Id AS ParentId
                                                     FROM cte r
                                                     WHERE r.id != r.x;
                            ").ToList();
        }

        /// <summary>
        /// Extra chart action codes granted on one chart, in the shape the edit form posts and
        /// getChartExtra builds.
        /// </summary>
        public class ExtraPermission
        {
            public int id { get; set; }
            public List<int> permissions { get; set; }
        }

        /// <summary>
        /// One form's grant. action is the highest of View, Edit and Delete held, or 0 for none,
        /// and recordPermission holds the record-level codes.
        /// </summary>
        public class FormPermission
        {
            public int id { get; set; }
            public string name { get; set; }
            public List<int> recordPermission { get; set; }
            public int action { get; set; }
        }

        /// <summary>
        /// Form model for a role. The parameterless constructor serves binding of posted data, and
        /// the other one fills the model from a stored role.
        /// </summary>
        public class EditRoleModel
        {
            public EditRoleModel()
            {

            }

            public long Id { get; set; }

            public int ParentRole { get; set; }

            /// <summary>
            /// Reads each permission type into the shape the editor posts back. When the role has
            /// no parent, username decides whose permissions are attached to chart and data source
            /// entries.
            /// </summary>
            public EditRoleModel(security_Roles role, string username)
            {
                var times = new List<string>();
                // times records elapsed whole seconds at each step as "n=seconds"; the division by
                // 1000 is integer division.
                var sw = Stopwatch.StartNew();
                times.Add($"0={(sw.ElapsedMilliseconds / 1000)}");
                this.Id = role.Id;
                this.RoleName = role.RoleName;
                this.multiFactorAuthenticationType = role.MultiFactorAuthenticationType;
                this.multiFactorAuthentication = role.NeedMultiFactorAuthentication;
                this.ParentRole = role.ParentRole;
                if (role.security_Users != null)
                {
                    this.Users = new List<int>();
                    foreach (var item in role.security_Users)
                        this.Users.Add(item.Id);
                }
                times.Add($"1={(sw.ElapsedMilliseconds / 1000)}");
                if (role.security_RoleAdmins != null)
                {
                    this.Admins = new List<int>();
                    foreach (var item in role.security_RoleAdmins)
                        this.Admins.Add(item.UserId);
                }
                times.Add($"2={(sw.ElapsedMilliseconds / 1000)}");


                BLL.Security.Users.getUserByUsername(username);
                this.ChartActions = putActionObjectLists(role, Permissions.Types.Chart, username);
                times.Add($"3={(sw.ElapsedMilliseconds / 1000)}");
                this.DatasourceActions = putActionObjectLists(role, Permissions.Types.DataSource, username);
                times.Add($"4={(sw.ElapsedMilliseconds / 1000)}");
                this.MenuActions = putActionListsAsString(role, Permissions.Types.Menu);
                times.Add($"5={(sw.ElapsedMilliseconds / 1000)}");
                this.MenuCategoryActions = putActionListsAsString(role, Permissions.Types.MenuCategory);
                times.Add($"6={(sw.ElapsedMilliseconds / 1000)}");
                this.themes = putActionLists(role, Permissions.Types.Theme);
                times.Add($"7={(sw.ElapsedMilliseconds / 1000)}");
                this.mainmenus = putActionLists(role, Permissions.Types.MainMenu);
                times.Add($"8={(sw.ElapsedMilliseconds / 1000)}");
                this.FunctionalActions = putActionIntLists(role.Id, Permissions.Types.Functional);
                times.Add($"9={(sw.ElapsedMilliseconds / 1000)}");
                // Users rows are read as "action-userId" and the regex keeps the part after the
                // dash, so "7-42" becomes 42. When there are no rows the helper returns null, and
                // this yields an empty list.
                this.ManageableUsers = putActionListsAsString(role, Permissions.Types.Users)?.Select(m => int.Parse(Regex.Replace(m, @"\d+-(\d+)", "$1")))?.ToList() ?? new List<int>();
                times.Add($"10={(sw.ElapsedMilliseconds / 1000)}");
                // FirstMenuId is stored as text and parsed back with int.Parse, which throws if it
                // is empty or not a number.
                if (!string.IsNullOrEmpty(role.Detail))
                {
                    var detail = RoleDetail.Decode(role.Detail);
                    this.FirstMenuId = int.Parse(detail.FirstMenuId);
                    this.forceOpenPage = detail.forceOpenPage;
                    this.passwordPolicy = detail.passwordPolicy;
                    this.passwordPolicyDigit = detail.passwordPolicyDigit;
                    this.passwordPolicyUpper = detail.passwordPolicyUpper;
                    this.passwordPolicyLower = detail.passwordPolicyLower;
                    this.passwordPolicyChar = detail.passwordPolicyChar;
                    this.passwordPolicyLength = detail.passwordPolicyLength;
                    this.activeTheme = detail.activeTheme;
                    this.dashboardVariables = detail.dashboardVariables;
                }
                this.forms = getFormInfo(role);
                times.Add($"11={(sw.ElapsedMilliseconds / 1000)}");
                this.ChartExtraPermissions = getChartExtra(role);
                times.Add($"12={(sw.ElapsedMilliseconds / 1000)}");
                this.times = times;
            }


            [Display(Name = "نام نقش")]
            [Required(ErrorMessage = "یک نام برای نقش انتخاب کنید")]
            public string RoleName { get; set; }

            public bool? forceOpenPage { get; set; }
            public int FirstMenuId { get; set; }
            public List<RoleDetail.DashboardVariable> dashboardVariables { get; set; }
            public List<int> Users { get; set; }
            public List<int> ManageableUsers { get; set; }
            public List<int> Admins { get; set; }

            public List<string> ChartActions { get; set; }

            public List<string> DatasourceActions { get; set; }

            public List<string> MenuMainActions { get; set; }

            public List<string> MenuCategoryActions { get; set; }

            public List<string> MenuActions { get; set; }

            public List<int> FunctionalActions { get; set; }
            public List<Permissions.RoleAction> themes { get; set; }
            public List<Permissions.RoleAction> mainmenus { get; set; }

            public List<FormPermission> forms { get; set; }

            public List<ExtraPermission> ChartExtraPermissions { get; set; }

            public bool multiFactorAuthentication { get; set; }
            public int multiFactorAuthenticationType { get; set; }
            public bool? passwordPolicy { get; set; }
            public bool? passwordPolicyDigit { get; set; }
            public bool? passwordPolicyUpper { get; set; }
            public bool? passwordPolicyLower { get; set; }
            public bool? passwordPolicyChar { get; set; }
            public int passwordPolicyLength { get; set; }
            public int activeTheme { get; set; }
            public List<string> times { get; set; }
            /// <summary>
            /// Groups the rows of one type by object and role and keeps the highest action, giving
            /// one RoleAction per object. Returns null, not an empty list, when there are no rows.
            /// </summary>
            private List<Permissions.RoleAction> putActionLists(security_Roles role, int p)
            {
                var list = role.security_PermissionsInRoles.Where(r => r.ObjectType == p).GroupBy(r => new { r.ObjectId, r.RoleId })
                    .Select(g => new
                    {
                        id = g.Key.ObjectId,
                        action = g.Max(pr => pr.Action)
                    })
                    .ToList();
                if (list != null && list.Count > 0)
                {
                    var ret = new List<Permissions.RoleAction>();
                    foreach (var d in list.ToList())
                        ret.Add(new Permissions.RoleAction() { action = d.action, id = d.id });
                    return ret;
                }
                return null;
            }
            private List<ExtraPermission> getChartExtra(security_Roles role)
            {
                // Chart rows with action codes from 8 up, grouped per chart with all of that
                // chart's codes.
                return role.security_PermissionsInRoles.Where(p => p.ObjectType == Permissions.Types.Chart && p.Action >= 8).GroupBy(m => m.ObjectId).Select(m => new ExtraPermission()
                {
                    id = m.Key,
                    permissions = m.Select(v => v.Action).ToList()
                }).ToList();
            }

            /// <summary>
            /// For each form with rows on this role, takes the highest of View, Edit and Delete as
            /// its level, or 0 when none is present. Collects the record codes from the fixed set
            /// and looks up the form name in a new context.
            /// </summary>
            public static List<FormPermission> getFormInfo(security_Roles role)
            {
                var db = new DashboardAppDataEntities();
                var actions = new int[] { Permissions.Actions.View, Permissions.Actions.Edit, Permissions.Actions.Delete };
                var recordPermissions = new int[] { Permissions.Actions.From_AddRecord, Permissions.Actions.From_EditRecord, Permissions.Actions.From_DeleteRecord, 13, 12 };
                return role.security_PermissionsInRoles.Where(p => p.ObjectType == Permissions.Types.Form).GroupBy(m => m.ObjectId).Select(m =>
                {
                    var tmp = m.Where(v => actions.Contains(v.Action));
                    var action = tmp.Count() == 0 ? 0 : tmp.Max(v => v.Action);
                    return new FormPermission()
                    {
                        id = m.Key,
                        name = db.tbl_Forms.FirstOrDefault(f => f.Id == m.Key)?.Name,
                        action = action,
                        recordPermission = m.Where(v => recordPermissions.Contains(v.Action)).Select(v => v.Action).ToList()
                    };
                }).ToList();
            }

            /// <summary>
            /// One "action-objectId" string per row of this type, in the format decodePermission
            /// reads. Returns null when there are no rows.
            /// </summary>
            private List<string> putActionListsAsString(security_Roles role, int p)
            {
                var list = role.security_PermissionsInRoles.Where(r => r.ObjectType == p);
                if (list != null && list.Count() > 0)
                {
                    var ret = new List<string>();
                    foreach (var d in list.ToList())
                        ret.Add(d.Action + "-" + d.ObjectId + "");
                    return ret;
                }
                return null;
            }
            /// <summary>
            /// Returns one JSON string per chart or data source on this role, holding id, name, the
            /// highest action up to Delete, and the reference's matching permission. The reference
            /// is the parent role, or the user when there is no parent. The permission is null if
            /// the reference holds nothing on that object.
            /// </summary>
            private List<string> putActionObjectLists(security_Roles role, int type, string username)
            {
                var db = new DashboardAppDataEntities();
                // The seed element fixes the anonymous type so the query results can be assigned.
                // For types other than data source and chart it stays as the single entry with id
                // 0.
                var list = new[] { new { id = 0, name = "", action = Permissions.Actions.View } }.ToList();
                if (type == Permissions.Types.DataSource)
                {
                    list = (from r in role.security_PermissionsInRoles.Where(r => r.ObjectType == type && r.Action <= Permissions.Actions.Delete)
                            join d in db.tbl_DataSources on r.ObjectId equals d.Id
                            group r by new { id = r.ObjectId, type = r.ObjectType, roleId = r.RoleId, d.Name } into g
                            select new { id = g.Key.id, name = g.Key.Name, action = g.Max(pr => pr.Action) }).ToList();
                }
                if (type == Permissions.Types.Chart)
                {
                    // Same grouping as the data source branch, done in raw SQL: the highest action
                    // up to Delete per chart, with the role id written into the text.
                    list = solmerio.BLL.Process.EfCoreHelper.RawSqlQueryDic($@"select c.id, c.name,  max(p.action) as action
                                 from security_PermissionsInRoles p inner join tbl_Charts c on c.id = p.objectid
                                 where p.action<={Permissions.Actions.Delete} and objectType=1 and roleId = {role.Id}
                                 group by c.id, c.name
                                 ", db).Select(m => new { id = (int)m["id"], name = (string)m["name"], action = (int)m["action"] })
                                 .ToList();
                }
                List<Permissions.ObjectPemission> permissions;
                if (role.ParentRole != 0)
                    permissions = Permissions.getObjectPemissions(type, list.Select(m => m.id).ToList(), new List<int> { role.ParentRole });
                else
                    permissions = Permissions.getObjectPemissions(type, list.Select(m => m.id).ToList(), username);
                var js = new JavaScriptSerializer();
                return list.Select(m => js.Serialize(new { id = m.id, name = m.name, action = m.action, permission = permissions.FirstOrDefault(p => p.Id == m.id) })).ToList();
            }

            /// <summary>
            /// Reads the action of every row of the type for this role id through a fresh context.
            /// Returns null rather than an empty list when there are none; canSave turns that null
            /// into an empty list.
            /// </summary>
            public static List<int> putActionIntLists(int role, int p)
            {
                var list = new DashboardAppDataEntities().security_PermissionsInRoles.Where(r => r.ObjectType == p && r.RoleId == role);
                if (list != null && list.Count() > 0)
                {
                    var ret = new List<int>();
                    foreach (var d in list.ToList())
                        ret.Add(d.Action);
                    return ret;
                }
                return null;
            }


        }

        /// <summary>
        /// Row shape for getParents and getChilds. RoleId is the start role and ParentId is the
        /// ancestor or descendant found.
        /// </summary>
        public class ParentInfo
        {
            public int RoleId { get; set; }
            public int ParentId { get; set; }
        }

        public class RolePermission
        {
            public int Id { get; set; }
            public bool CanEdit { get; set; }
            public bool IsAdmin { get; set; }
        }

    }
}
