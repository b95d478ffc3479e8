/*
 * Publishes a dashboard (menu) or a form through a randomly named alternate system user whose
 * single role carries only the permissions needed to view it. publishDashboard is the entry point.
 * Enabling creates or reuses the caller's tbl_PublishDashboard row for the menu, gives a new row a
 * random 12-character Url, and links a fresh user built by createAlternateuser. Disabling clears
 * that link and then deletes the user and its roles through removeAlternateUser.
 * createAlternateuser picks getDashboardPermissions or getFormPermissions by type, and
 * resetPersmissions rebuilds the role rows of a publisher's publications that show a given chart.
 */
using EDMs;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web;
using BLL.Log;
using Newtonsoft.Json;
using System.Security.Cryptography;
using BLL.Process.DataProvider;
using BLL.Security;

namespace BLL.Process
{
    public class DashboardPublishHelper
    {
        /// <summary>
        /// Request payload for publishDashboard; of its fields, only id (the menu id) and enable
        /// are read in this file.
        /// </summary>
        public class SaveModel
        {
            public int chartId { get; set; }
            public int pageId { get; set; }
            public int id { get; set; }
            public bool enable { get; set; }
        }

        /// <summary>
        /// Values for the type argument of createAlternateuser, choosing which permission set the
        /// new role receives.
        /// </summary>
        public const int Type_Dashboard = 0;
        public const int Type_Form = 1;

        /// <summary>
        /// Builds a user (Type 2) and a role (Type 1) with random names, saves them, adds the
        /// permission rows for id and links the role to the user. id is a menu id for
        /// Type_Dashboard and a form id for any other type. userId is the publisher, whose own
        /// rights limit the dashboard permissions.
        /// </summary>
        public static security_Users createAlternateuser (int id , int userId , int type = 0)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var user = new security_Users();
                user.Username = CommonUtils.RandomString(12 , true , true , false);
                user.PAsswordSalt = CommonUtils.RandomString(10 , true , true , false);
                // The stored password is the Base64 SHA-256 of a random 10-character string plus
                // the salt; that random string is not kept, so no caller knows the password.
                user.Password = Convert.ToBase64String(System.Security.Cryptography.SHA256.Create()
                                                     .ComputeHash(System.Text.Encoding.UTF8.GetBytes(CommonUtils.RandomString(10 , true , true , false)+ user.PAsswordSalt)));
                user.Type = 2;
                user.ForceChangePass = false;
                user.PasswordPolicy = false;
                user.Detail = new BLL.Security.Users.UsersDetail().Encode();
                db.security_Users.Add(user);

                var role = new security_Roles();
                role.RoleName = CommonUtils.RandomString(10 , true , true , false);
                role.Type = 1;
                db.security_Roles.Add(role);

                // This first save gives role its database Id, which every permission row copies
                // into RoleId below.
                db.SaveChanges();

                var pirs = new List<security_PermissionsInRoles>();

                if (type == Type_Dashboard)
                {
                    pirs = getDashboardPermissions(role , userId , id , db);
                }
                else
                {
                    pirs = getFormPermissions(role , userId , id , db);
                }
                // اضافه کردن لیست دسترسی های مورد نیاز نقش
                db.security_PermissionsInRoles.AddRange(pirs);

                // Linking the role and the second save store the permission rows and the user-role
                // link together.
                user.security_Roles.Add(role);
                db.SaveChanges();

                return user;
            }
        }

        /// <summary>
        /// For each tbl_PublishDashboard row of userId whose menu contains chartId, replaces every
        /// permission row of its alternate user's first role with a fresh getDashboardPermissions
        /// set, so chart changes reach the published links. One SaveChanges at the end commits all
        /// publications together. The returned user is a new, unsaved object.
        /// </summary>
        public static security_Users resetPersmissions (int chartId , int userId)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var user = new security_Users();

                var chart = db.tbl_Charts.FirstOrDefault(m => m.Id == chartId);

                // Ids of the menus that hold the chart; null when the chart is not found.
                var dashs = chart?.tbl_Menu_Chart?.Select(m => m.MenuId).ToList();

                db.tbl_PublishDashboard.Where(m => m.UserId == userId && dashs.Contains(m.MenuId))
                                       .ToList()
                                       .ForEach(item =>
                                       {
                                           var alternate = db.security_Users.FirstOrDefault(m => m.Id == item.AlternateSystemUser);
                                           if (alternate != null)
                                           {
                                               var pirs = new List<security_PermissionsInRoles>();

                                               // createAlternateuser attaches exactly one role to
                                               // the user, so the first role is the one to rebuild.
                                               var role = alternate.security_Roles.FirstOrDefault();
                                               pirs = getDashboardPermissions(role , userId , item.MenuId , db);

                                               // Old rows are loaded by role id and removed in the
                                               // same context before the new set is added, so after
                                               // the save the role holds only the new set.
                                               var oldPirs = db.security_PermissionsInRoles.Where(m => m.RoleId == role.Id).ToList();

                                               db.security_PermissionsInRoles.RemoveRange(oldPirs);
                                               db.security_PermissionsInRoles.AddRange(pirs);
                                           }
                                       });
                db.SaveChanges();

                return user;
            }
        }

        /// <summary>
        /// Returns three rows for the role: the functional FormView action with no ObjectId, plus
        /// View and From_AddRecord on the form whose id is given.
        /// </summary>
        private static List<security_PermissionsInRoles> getFormPermissions (security_Roles role , int userId , int id , DashboardAppDataEntities db)
        {
            var pirs = new List<security_PermissionsInRoles>();
            #region Type_Form permissions
            // Each functional action in this list becomes one row without an ObjectId.
            var form_types = new List<int>();
            form_types.Add(Permissions.Permission.FormView);

            foreach (var val in form_types)
            {
                pirs.Add(new security_PermissionsInRoles() { RoleId = role.Id , ObjectType = Permissions.Types.Functional , Action = val });
            }

            pirs.Add(new security_PermissionsInRoles()
            {
                RoleId = role.Id ,
                ObjectId = id ,
                Action = Permissions.Actions.From_AddRecord ,
                ObjectType = Permissions.Types.Form
            });
            pirs.Add(new security_PermissionsInRoles()
            {
                RoleId = role.Id ,
                ObjectId = id ,
                Action = Permissions.Actions.View ,
                ObjectType = Permissions.Types.Form
            });

            #endregion

            return pirs;
        }

        /// <summary>
        /// Returns null when Role is null; otherwise global actions ChartView, MenuView and FormView plus rights on
        /// charts, forms, the menu and a category, with charts and forms limited to those the
        /// publisher can use.
        /// </summary>
        private static List<security_PermissionsInRoles> getDashboardPermissions (security_Roles Role , int userId , int menuId , DashboardAppDataEntities db)
        {
            if (Role == null)
            {
                return null;
            }
            var pirs = new List<security_PermissionsInRoles>();

            #region global permissions

            var global_types = new List<int>();

            global_types.Add(Permissions.Permission.ChartView);
            global_types.Add(Permissions.Permission.MenuView);
            global_types.Add(Permissions.Permission.FormView);
            foreach (var val in global_types)
            {
                pirs.Add(new security_PermissionsInRoles() { RoleId = Role.Id , ObjectType = Permissions.Types.Functional , Action = val });
            }

            #endregion

            #region Type_Dashboard permissions

            // by holds the menu's chart links; combo collects the charts that combo-kpi charts on
            // the menu point to.
            var by = db.tbl_Menu_Chart.Where(m => m.MenuId == menuId).ToList();
            var combo = new List<int>();
            by.ForEach(chart =>
            {
                // A link with no chart or no Detail parses as "{}", which gives an empty dataType
                // and adds no combo charts.
                var detail = chart?.tbl_Charts?.Detail ?? "{}";
                var json = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(detail , new { dataType = "" , combo = new Combo() });
                // The match ignores case, and only combo-kpi charts add their selectedChart ids.
                // Example: charts 5 and 7 on the menu, with 7 a combo-kpi selecting 5 and 9, give
                // [5,7,5,9], which Distinct reduces to [5,7,9].
                if ("combo-kpi".Equals(json?.dataType?.ToLower()))
                {
                    json?.combo?.selectedChart?.ForEach(c => combo.Add(c.Id));
                }
            });
            var charts = by.Select(m => m.ChartId).ToList();

            charts.AddRange(combo);
            charts = charts.Distinct().ToList();

            // The publisher's record is loaded for its Username, which the permission checks below
            // take.
            var user = BLL.Security.Users.getUserByUserId(userId);

            // Only charts the publisher holds View on are passed on, so publishing never
            // grants more than the publisher has.
            var chart_has = BLL.Security.Permissions.HasPermissionForAction(Permissions.Types.Chart , charts , Permissions.Actions.View , user.Username);

            // Each permitted chart gets View, Chart_Description and Chart_Excel_Export, three rows per chart.
            chart_has.ForEach(m => pirs.Add(new security_PermissionsInRoles() { RoleId = Role.Id , ObjectId = m , Action = Permissions.Actions.View , ObjectType = Permissions.Types.Chart }));
            // Chart_Description rights for each permitted chart.
            chart_has.ForEach(m => pirs.Add(new security_PermissionsInRoles() { RoleId = Role.Id , ObjectId = m , Action = Permissions.Actions.Chart_Description , ObjectType = Permissions.Types.Chart }));
            chart_has.ForEach(m => pirs.Add(new security_PermissionsInRoles() { RoleId = Role.Id , ObjectId = m , Action = Permissions.Actions.Chart_Excel_Export , ObjectType = Permissions.Types.Chart }));

            // Form ids linked to the menu, with duplicates removed in the query.
            var forms = db.tbl_Menu_Form.Where(m => m.MenuId == menuId)
                .Select(m => m.FormId).Distinct().ToList();

            var form_has = BLL.Security.Permissions.HasPermissionForAction(Permissions.Types.Form , forms , Permissions.Actions.View , user.Username);

            // Each form the publisher may view gets View and From_AddRecord rows.
            form_has.ForEach(m => pirs.Add(new security_PermissionsInRoles() { RoleId = Role.Id , ObjectId = m , Action = Permissions.Actions.View , ObjectType = Permissions.Types.Form }));
            form_has.ForEach(m => pirs.Add(new security_PermissionsInRoles() { RoleId = Role.Id , ObjectId = m , Action = Permissions.Actions.From_AddRecord , ObjectType = Permissions.Types.Form }));
            // The menu itself gets View, and its category gets View below; the category id is 0
            // when the menu is not found or has no MenuCategoryId.
            pirs.Add(new security_PermissionsInRoles() { RoleId = Role.Id , ObjectId = menuId , Action = Permissions.Actions.View , ObjectType = Permissions.Types.Menu });
            pirs.Add(new security_PermissionsInRoles()
            {
                RoleId = Role.Id ,
                ObjectId = db.tbl_Menus.FirstOrDefault(m=>m.Id==menuId)?.MenuCategoryId??0 ,
                Action = Permissions.Actions.View ,
                ObjectType = Permissions.Types.MenuCategory
            });

            #endregion
            return pirs;
        }

        /// <summary>
        /// Deletes the user with the given id and the roles attached to it; a null id returns at
        /// once without opening a context.
        /// </summary>
        public static void removeAlternateUser (int? alternateSystemUser)
        {
            if (!alternateSystemUser.HasValue)
            {
                return;
            }

            using (var context = new DashboardAppDataEntities())
            {
                var user = context.security_Users.FirstOrDefault(m => m.Id == alternateSystemUser);

                context.security_Roles.RemoveRange(user.security_Roles);
                context.security_Users.Remove(user);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Finds the caller's publication row for model.id. With enable set, creates the row if
        /// missing, always builds a new alternate user, points the row at it, sets Enable and
        /// returns the row's Url. Otherwise returns null, and if a row exists, disables it and
        /// removes its alternate user.
        /// </summary>
        public static string publishDashboard (SaveModel model , string username)
        {
            string url;
            using (var db = new DashboardAppDataEntities())
            {
                var user = BLL.Security.Users.getUserByUsername(username);
                var publishDashboard = db.tbl_PublishDashboard.FirstOrDefault(m => m.UserId == user.Id && m.MenuId == model.id);

                if (model.enable)
                {
                    if (publishDashboard == null)
                    {
                        publishDashboard = new tbl_PublishDashboard();

                        publishDashboard.MenuId = model.id;
                        publishDashboard.UserId = user.Id;
                        publishDashboard.Url = CommonUtils.RandomString(12 , true , true , false);

                        db.tbl_PublishDashboard.Add(publishDashboard);
                    }
                    // createAlternateuser saves through its own context, so the user already has
                    // its database Id when it is stored on the row here.
                    var user2 = createAlternateuser(model.id , user.Id);

                    publishDashboard.AlternateSystemUser = user2.Id;

                    publishDashboard.Enable = true;
                    db.SaveChanges();
                    url = publishDashboard.Url;
                }
                else
                {
                    if (!model.enable && publishDashboard != null)
                    {
                        // The id is kept before the link is cleared and the row is saved first, so
                        // the user is deleted only once this row no longer points at it.
                        var alternateSystemUser = publishDashboard.AlternateSystemUser;
                        publishDashboard.Enable = false;
                        publishDashboard.AlternateSystemUser = null;
                        db.SaveChanges();

                        removeAlternateUser(alternateSystemUser);
                    }
                    url = null;
                }

                return url;
            }
        }
    }
}
