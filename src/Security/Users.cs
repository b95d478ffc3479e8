/*
 * Manages dashboard user accounts in the security_Users table: creating, editing, deleting and
 * looking them up, checking credentials, and limiting what system-type users can reach. Passwords
 * are stored as Base64 SHA-256 of the password followed by a per-user random salt. Each write in
 * AddUser, EditUser, ResetGlobalVariables and the reset-password branch of Verify recomputes Sign
 * through Integrity.Instance.CalcSign just before SaveChanges. Per-user settings live as JSON in
 * the Detail column and go through UsersDetail.Decode and Encode. The static constructor seeds an
 * admin role and user when the table is empty, so the first use of the class can write to the
 * database.
 */
using BLL.ApplicationLicense;
using BLL.Log;
using BLL.Process;
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace BLL.Security
{
    /// <summary>
    /// Serves two roles: it is a form model whose data annotations drive validation, and it holds
    /// the static account operations that work directly on the EDMs entities.
    /// </summary>
    public class Users
    {
        public long Id { get; set; }
        public bool IsApproved { get; set; }

        /// <summary>
        /// Role ids only; AddUser(Users) looks each one up in security_Roles and skips ids that are
        /// not found.
        /// </summary>
        public List<int> Roles { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Mobile { get; set; }

        /// <summary>
        /// These attributes only validate the bound form. AddUser also strips characters through
        /// CleanUsername, so the stored name can be shorter than the one that passed validation.
        /// </summary>
        [Required(ErrorMessage = "نام کاربری نمی‌تواند خالی باشد")]
        [Display(Name = "نام کاربری")]
        public string Username { get; set; }

        /// <summary>
        /// Returns at once for any user type other than TYPE_SYSTEM_USERS. For system users, the
        /// lower-cased controller and action must match a whitePaths pair exactly, otherwise a
        /// failed view is logged and UserErrorException is thrown. For example,
        /// "Forms"/"GetDropDownData" matches {"forms","getdropdowndata"} and passes, while
        /// "Users"/"Edit" throws "Access Denied! Users/Edit".
        /// </summary>
        public static void CheckSystemUserAccess(int userType, BLL.Log.LogManager.RouteInfo routeInfo,string controllerName,string actionName)
        {
            if (userType != TYPE_SYSTEM_USERS)
                return;

            // whitePaths entries are already lower case, so only the incoming names are lowered,
            // and a null name becomes "" so it never matches. The comparison is whole-string
            // equality, not a prefix test.
            var isWhite = whitePaths.Any(m => (controllerName?.ToLower() ?? "") == m[0] && (actionName?.ToLower() ?? "") == m[1]);

            if (!isWhite)
            {
                // Any failure while logging is swallowed, so the access-denied exception below is
                // still thrown.
                try
                {
                    BLL.Log.LogManager.Instance.Log(routeInfo, "ShareUrl", "View", "Failed", routeInfo.path, "Access Denied");
                }
                catch (Exception)
                {
                }
                throw new Process.UserErrorException("Access Denied! " + controllerName + "/" + actionName);
            }
        }

        [Required(ErrorMessage = "کلمه عبور نمی‌تواند خالی باشد")]
        [MinLength(3, ErrorMessage = "حداقل طول 3 کارکتر است")]
        [Display(Name = "کلمه عبور")]
        public string Password { get; set; }

        [Required(ErrorMessage = "تکرار کلمه عبور نمی‌تواند خالی باشد")]
        [MinLength(3, ErrorMessage = "حداقل طول 3 کارکتر است")]
        [Display(Name = "تکرار کلمه عبور")]
        [Compare("Password", ErrorMessage = "کلمه عبور و تکرار کلمه عبور مثل هم نیستند")]
        public string PasswordRepeat { get; set; }

        /// <summary>
        /// AddUser(Users) copies this into a new UsersDetail only when Detail is null. EditUser
        /// takes the same value from EditUserModel.
        /// </summary>
        [Display(Name = "فاصله زمانی جابجایی بین صفحه‌ها به ثانیه")]
        public int PageSwiching { get; set; }

        public UsersDetail Detail { get; set; }
        public string Email { get; set; }

        public Users()
        {
        }

        /// <summary>
        /// GetAllUsers uses this constructor. It leaves Roles, Password and PageSwiching unset.
        /// </summary>
        public Users(long Id, bool IsApproved, string FirstName, string LastName, string Mobile, string Username, string Email, Users.UsersDetail Detail)
        {
            this.Id = Id;
            this.IsApproved = IsApproved;
            this.FirstName = FirstName;
            this.LastName = LastName;
            this.Mobile = Mobile;
            this.Username = Username;
            this.Detail = Detail;
            this.Email = Email;
        }

        /// <summary>
        /// Builds a 10-letter upper-case string from cryptographic random bytes, mapping each byte
        /// to chars[b % 26]. For example, byte 27 gives index 1, which is 'B'. AddUser uses it as
        /// the per-user password salt.
        /// </summary>
        public static string getRandomString()
        {
            string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            byte[] bytes = new byte[10];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);

            return new string(bytes.Select(b => chars[b % chars.Length]).ToArray());
        }

        public static string CleanUsername(string username)
        {
            // Removes every character outside the bracketed class instead of rejecting the name.
            // AddUser therefore stores, and checks for duplicates against, the cleaned value.
            // Regex.Replace throws on a null username.
            return Regex.Replace(username, @"[^a-zA-Z\-\du0621-ي\.\-_]", "");
        }

        /// <summary>
        /// Returns null without saving when the cleaned username already exists. Role ids that
        /// security_Roles.Find cannot resolve are silently skipped. The Sign is computed only after
        /// every field and role is set, so any field changed after CalcSign would leave the stored
        /// sign out of date.
        /// </summary>
        public static security_Users AddUser(string username, string password, string fname = null, string lname = null, string mobile = null, string email = null, Users.UsersDetail detail = null, List<int> Roles = null, DateTime? ExpireTime = null)
        {
            // The roles are found through this same context, which also adds and saves the user,
            // so the role entities are tracked by the context that writes the link rows.
            DashboardAppDataEntities db = new _Manager().DashboardManager;

            username = CleanUsername(username);

            // The duplicate test is case-insensitive through getUserByUsername. Callers must check
            // for a null return instead of expecting an exception.
            if (getUserByUsername(username) != null)
                return null;

            security_Users user = new security_Users();

            user.Username = username;
            // A fresh salt is stored next to the hash. Verify, EditUser and the reset branch of
            // Verify must rebuild the hash with the same order, password then salt, UTF-8,
            // SHA-256, Base64, or stored passwords stop matching.
            user.PAsswordSalt = Users.getRandomString();
            user.Password = System.Convert.ToBase64String(new System.Security.Cryptography.SHA256CryptoServiceProvider().ComputeHash(System.Text.Encoding.UTF8.GetBytes(password + user.PAsswordSalt)));
            user.FirstName = fname;
            user.LastName = lname;
            user.Mobile = mobile;
            user.Email = email;
            user.ExpireTime = ExpireTime;
            // The static Encode returns null for a null detail, so Detail stays null, and Decode
            // later supplies a default UsersDetail.
            user.Detail = Users.UsersDetail.Encode(detail);
            if (Roles != null)
                foreach (int role in Roles)
                {
                    security_Roles r = db.security_Roles.Find(role);
                    if (r != null)
                        user.security_Roles.Add(r);
                }

            db.security_Users.Add(user);
            user.Sign = Integrity.Instance.CalcSign(user);
            db.SaveChanges();
            return user;
        }

        /// <summary>
        /// Matches usernames case-insensitively by lowering both sides in the query. A null or
        /// empty name returns null without touching the database. Count followed by FirstOrDefault
        /// sends two queries.
        /// </summary>
        public static security_Users getUserByUsername(string username)
        {
            if (string.IsNullOrEmpty(username))
                return null;
            
            var m = from r in new _Manager().DashboardManager.security_Users where r.Username.ToLower().Equals(username.ToLower()) select r;
            if (m != null && m.Count() > 0)
                return m.FirstOrDefault();
            else
                return null;
        }

        /// <summary>
        /// Same lookup, but through the caller's context, so the returned entity is tracked there
        /// and can be changed and saved through that db.
        /// </summary>
        public static security_Users getUserByUsername(string username, DashboardAppDataEntities db)
        {
            if (string.IsNullOrEmpty(username))
                return null;

            var m = from r in db.security_Users where r.Username.ToLower().Equals(username.ToLower()) select r;
            if (m != null && m.Count() > 0)
                return m.FirstOrDefault();
            else
                return null;
        }

        /// <summary>
        /// Keeps only the user's global-variable entries whose tbl_GlobalVariables row has Scope 0,
        /// then re-encodes Detail and re-signs the record. It does nothing when no user matches.
        /// </summary>
        public static void ResetGlobalVariables(string username)
        {
            DashboardAppDataEntities db = new DashboardAppDataEntities();

            var user = db.security_Users.Where(m => m.Username.ToLower().Equals(username.ToLower())).FirstOrDefault();
            if (user == null)
                return;

            var detail = Users.UsersDetail.Decode(user.Detail);

            if (detail.GlobalVariables != null)
            {
                detail.GlobalVariables = detail.GlobalVariables.Where(m =>
                {
                    try
                    {
                        // A non-numeric key makes int.Parse throw, and a variable row that no
                        // longer exists leaves gl null. Both land in the catch, so such entries
                        // are dropped rather than kept.
                        var gl = db.tbl_GlobalVariables.Find(int.Parse(m.Key));
                        return gl.Scope == 0;
                    }
                    catch (Exception)
                    {
                    }
                    return false;
                })
                .ToList();
            }

            // The instance Encode writes with JavaScriptSerializer. Decode reads it back with
            // Json.NET.
            user.Detail = detail.Encode();
            // The sign must be recomputed after Detail changes, because the sign is calculated
            // over the user record.
            user.Sign = Integrity.Instance.CalcSign(user);

            db.SaveChanges();
        }

        /// <summary>
        /// A null UserId matches no row, so the method returns null.
        /// </summary>
        public static security_Users getUserByUserId(int? UserId)
        {
            var m = from r in new _Manager().DashboardManager.security_Users where r.Id == UserId select r;
            if (m != null && m.Count() > 0)
                return m.First();
            else
                return null;
        }

        /// <summary>
        /// Result of Verify. Error is empty whenever IsValid is true. A failed Active Directory
        /// check with no exception also leaves Error empty.
        /// </summary>
        public class UserValidation
        {
            public bool IsValid { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// The numeric values match security_Users.AccessType as counted in checkLicese: 0 is
        /// read-write and 1 is read-only. EditUserModel.@readonly tests for 1.
        /// </summary>
        public enum AccessTypes
        {
            ReadWrite=0, ReadOnly=1
        }
        /// <summary>
        /// These type codes are compared with security_Users.Type in Verify, checkLicese and
        /// CheckSystemUserAccess.
        /// </summary>
        public const int TYPE_NORMAL_USER = 0;

        public const int TYPE_ACTIVE_DIRECTORY = 1;

        public const int TYPE_SYSTEM_USERS = 2;

        /// <summary>
        /// The State_ values are assigned in the static constructor and compared with
        /// security_Users.State. Verify rejects only State_Inactive.
        /// </summary>
        public static readonly int State_Active;

        public static readonly int State_Inactive;

        public static readonly int State_JustProfile;

        /// <summary>
        /// Lower-case {controller, action} pairs that CheckSystemUserAccess lets system-type users
        /// reach. Each array must hold exactly two items, because m[0] and m[1] are read.
        /// </summary>
        public static List<string[]> whitePaths;

        public const string UserEnumorationError = "اشکال در روند احراز هویت";

        /// <summary>
        /// Reserved property keys. GetUserProperties fills them from the user record, and
        /// GetAllUserPropertiesKey always appends them.
        /// </summary>
        public static List<string> SystemUserVaribale;

        /// <summary>
        /// Runs once, before the first use of any member of Users, and queries the database. If the
        /// database is unreachable here, the type fails to initialise and every later use of Users
        /// throws.
        /// </summary>
        static Users()
        {
            State_Active = 0;
            State_Inactive = 1;
            State_JustProfile = 2;

            whitePaths = new List<string[]>()
            {
                new string[] { "dashboards", "get" },
                new string[] { "chartdata", "getcolumnmembers" },
                new string[] { "chartdata", "getdata" },
                new string[] { "solmerio", "dashboard" },
                new string[] { "solmerio", "index" },
                new string[] { "account", "login" },
                new string[] { "map", "get" },
                new string[] { "forms", "get" },
                new string[] { "forms", "getformcolumndata" },
                new string[] { "forms", "getdropdowndata" },
                new string[] { "forms", "getdropdowndatadefault" },
                new string[] { "forms", "gettablelookup" },
                new string[] { "forms", "getformlookupids" },
                new string[] { "formssubmit", "submit" },
                new string[] { "settings", "getlogo" },
                new string[] { "solmerio", "form" },
                new string[] { "solmerio", "print" },
                new string[] { "upload", "getpic" },
                new string[] { "upload", "postfile" },
                new string[] { "error", "index" },
                new string[] { "barchart", "exporttoexcel" },
                new string[] { "barchart", "download" }
            };

            SystemUserVaribale = new List<string>() { "_username", "_userid" };

            DashboardAppDataEntities db = new _Manager().DashboardManager;
            // Seeding only happens while the table holds no users. It creates one role with
            // Functional permissions for a fixed list of action codes plus one Chart permission
            // for each existing chart, then an "admin" user in that role.
            if (db.security_Users.Count() == 0)
            {
                security_Roles adminRole = new security_Roles();
                adminRole.RoleName = "مدیریت";
                foreach (int action in new int[] { 13, 15, 14, 1, 4, 3, 2, 16, 9, 12, 11, 10, 17, 5, 8, 7, 6, 18 })
                {
                    adminRole.security_PermissionsInRoles.Add(new security_PermissionsInRoles()
                    {
                        ObjectType = Permissions.Types.Functional,
                        ObjectId = 0,
                        Action = action
                    });
                }
                // Each chart present at seeding time gets a Chart permission with action 4. Charts
                // added later are not covered by this loop.
                foreach (var chart in db.tbl_Charts)
                {
                    adminRole.security_PermissionsInRoles.Add(new security_PermissionsInRoles()
                    {
                        ObjectType = Permissions.Types.Chart,
                        ObjectId = chart.Id,
                        Action = 4
                    });
                }
                db.security_Roles.Add(adminRole);
                // The role is saved first so that adminRole.Id is assigned before that id is
                // passed to AddUser, which resolves it with Find.
                db.SaveChanges();
                AddUser("admin", "admin", null, null, null, null, null, new List<int>() { adminRole.Id });
            }
        }

        /// <summary>
        /// Returns {menuId, mainMenuId} for the page to open after login, or {0, 1} when nothing
        /// forces a page. The role used is detail.mainRole when that role has a non-empty Detail,
        /// otherwise the first role with a Detail. Only a RoleDetail with forceOpenPage true yields
        /// a page. For example, FirstMenuId "12" with the menu in a category whose MainMenuId is 3
        /// gives {12, 3}; a menu with no category gives {12, 1}.
        /// </summary>
        public static int[] getDefaultPage(security_Users user)
        {
            // Decode accepts a null Detail, which is why it can run before the user null check.
            var userDetail = UsersDetail.Decode(user?.Detail);
            try
            {
                if (user != null)
                {
                    security_Roles firstRole = null;
                    if (userDetail.mainRole > 0)
                    {
                        firstRole = user.security_Roles.FirstOrDefault(m => m.Id == userDetail.mainRole && !string.IsNullOrEmpty(m.Detail));
                    }
                    if (firstRole == null)
                        firstRole = user.security_Roles.Where(m => !string.IsNullOrEmpty(m.Detail)).FirstOrDefault();
                    if (firstRole != null)
                    {
                        var roleDetail = JsonConvert.DeserializeObject<RoleDetail>(firstRole.Detail ?? "{}");
                        if (roleDetail?.forceOpenPage == true)
                        {
                            // A missing FirstMenuId gives menu id 0. A non-numeric one throws, and
                            // the catch below turns that into the {0, 1} default.
                            int defaultId = int.Parse(roleDetail?.FirstMenuId ?? "0");
                            using (DashboardAppDataEntities ctx = new DashboardAppDataEntities())
                            {
                                var menu = ctx.tbl_Menus.FirstOrDefault(m => m.Id == defaultId);
                                var parentId = menu?.tbl_Menu_MenuCategory?.FirstOrDefault()?.tbl_MenuCategories.MainMenuId ?? 1;
                                return new int[] { defaultId, parentId };
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return new int[] { 0, 1 };
        }

        /// <summary>
        /// Checks run in this order: user exists, not inactive, not expired, has at least one role,
        /// then either the "Hash" shortcut, the lock rules, Active Directory, the salted hash, and
        /// finally a pending reset password. The first failing check decides the returned message.
        /// </summary>
        public static UserValidation Verify(string UserName, string Password, string Type = "", LogManager.RouteInfo routeInfo = null)
        {
            var db = new _Manager().DashboardManager;
            // Looked up case-insensitively and without CleanUsername, so the name must match the
            // stored, already cleaned form apart from letter case.
            var user = getUserByUsername(UserName);
            if (user == null)
            {
                return new UserValidation() { IsValid = false, Error = getError("نام کاربری یا رمز عبور اشتباه است") };
            }
            if (user.State == State_Inactive)
                return new UserValidation() { IsValid = false, Error = getError("نام کاربری غیر فعال است") };

            if (IsExpire(user))
                return new UserValidation() { IsValid = false, Error = GetExpireMessage(user) };

            if (user.security_Roles == null || user.security_Roles.Count == 0)
            {
                return new UserValidation() { IsValid = false, Error = getError("نقشی برای شما در سامانه تعریف نشده است. با مدیر سیستم تماس بگیرید.") };
            }

            // With Type "Hash", Password is compared directly with the stored Base64 hash, and the
            // lock rules, Active Directory and reset checks are not reached.
            if ("Hash".Equals(Type))
            {
                if (user.Password.Equals(Password))
                {
                    return new UserValidation() { IsValid = true, Error = "" };
                }
                return new UserValidation() { IsValid = false, Error = getError("نام کاربری یا رمز عبور اشتباه است") };
            }

            // bool.Parse accepts only true or false, ignoring case. Any other value in appSettings
            // throws here.
            var lockSession = bool.Parse(ConfigurationManager.AppSettings["lockSession"]?.ToString() ?? "false");

            // The single | evaluates both sides, so the license is read even when lockSession is
            // true. Rules apply when the license has SecurityCert and preventLogin is set, or when
            // lockSession is on.
            if ((ClientLicenseManager.GetInstance().License.SecurityCert && GeneralSetting.GetInstance().preventLogin) | lockSession)
            {
                var lockMessage = checkRules(user, lockSession, routeInfo);
                if (lockMessage != null)
                {
                    bool skip = Permissions.HasFunctionalPermission(Permissions.Permission.Administrator,user.Username, routeInfo);
                    // A user blocked by a rule is let through only when the admin-allow setting is
                    // on and the user also holds the Administrator functional permission.
                    if (!CommonUtils.AppSettings.loginPreventRules_AdminAllow() || !skip)
                        return new UserValidation() { IsValid = false, Error = lockMessage };
                }
            }

            // Active Directory users are checked only by ActiveDirectoryHelper; the local hash is
            // never compared. An exception becomes the Error text, with IsValid left false.
            if (user.Type == TYPE_ACTIVE_DIRECTORY)
            {
                var val = new UserValidation() { IsValid = false, Error = "" };
                try
                {
                    val.IsValid = ActiveDirectoryHelper.Validate(UserName, Password, UsersDetail.Decode(user.Detail), routeInfo);
                }
                catch (Exception e)
                {
                    val.Error = e.Message;
                }
                return val;
            }

            var hashPass = System.Convert.ToBase64String(new System.Security.Cryptography.SHA256CryptoServiceProvider().ComputeHash(System.Text.Encoding.UTF8.GetBytes(Password + user.PAsswordSalt)));
            if (user.Password.Equals(hashPass))
            {
                return new UserValidation() { IsValid = true, Error = "" };
            }

            // Reached only when the salted hash does not match. A reset row older than one day
            // deletes every reset row for the user and reports expiry. For example, a reset made
            // 30 hours ago gives TotalDays 1.25, which is more than 1.
            var pass = db.tbl_ResetPassword.Where(m => m.UserId == user.Id).FirstOrDefault();
            if (pass != null)
            {
                var date = pass.Date;
                var now = DateTime.Now;
                if ((now - date).Value.TotalDays > 1)
                {
                    System.Collections.Generic.List<tbl_ResetPassword> resets = db.tbl_ResetPassword.Where(m => m.UserId == user.Id).ToList();
                    db.tbl_ResetPassword.RemoveRange(resets);
                    db.SaveChanges();
                    return new UserValidation() { IsValid = false, Error = "کلمه عبور وارد شده منقضی شده است" };
                }

                // The reset password is stored as an unsalted SHA-256, unlike the account
                // password.
                var hash_reset = System.Convert.ToBase64String(new System.Security.Cryptography.SHA256CryptoServiceProvider().ComputeHash(System.Text.Encoding.UTF8.GetBytes(Password)));
                if (pass.Password.Equals(hash_reset ?? ""))
                {
                    // The user is fetched again through db because getUserByUsername loaded it
                    // through another context. On a match, the entered password becomes the salted
                    // account password, ForceChangePass is set and the reset row is consumed.
                    var u = db.security_Users.Find(user.Id);
                    u.ForceChangePass = true;
                    u.Password = System.Convert.ToBase64String(new System.Security.Cryptography.SHA256CryptoServiceProvider().ComputeHash(System.Text.Encoding.UTF8.GetBytes(Password + user.PAsswordSalt)));
                    u.Sign = Integrity.Instance.CalcSign(u);
                    db.tbl_ResetPassword.Remove(pass);

                    db.SaveChanges();
                    return new UserValidation() { IsValid = true, Error = "" };
                }
            }
            return new UserValidation() { IsValid = false, Error = getError("نام کاربری یا رمز عبور اشتباه است") };
        }

        /// <summary>
        /// Returns a block message or null. It chooses one group of rules in order of precedence:
        /// rules that name the user, then rules that name one of the user's roles, then rules that
        /// name neither. The first rule in that group whose checkAll fails blocks the login. When
        /// rules exist but none falls into any group, the else branch blocks with a generic
        /// message. For example, a single rule listing only role 5, checked for a user who holds
        /// only role 3, lands in that else branch.
        /// </summary>
        private static string checkRules(security_Users user, bool lockSession, LogManager.RouteInfo routeInfo)
        {
            var rules = GeneralSetting.GetInstance().preventLoginRules;
            // When lockSession is on and no rules are configured, one default rule with
            // maxFailedLogin 10 is used, so the lock still has an effect.
            if ((rules == null || rules.Count == 0) & lockSession)
            { //ایجاد قاعده پیش فرض در صورت خالی بودن قواعد
                rules = new List<GeneralSetting.PreventLoginRules>() {
                    new GeneralSetting.PreventLoginRules(){maxFailedLogin=10 }
                };
            }
            var userRoles = user.security_Roles.Select(m => m.Id).ToList();
            var result = rules?.Select(m => new { rule = m, isInRoles = m.checkRoles(userRoles), isInUsers = m.checkUserId(user.Id), result = m.checkAll(userRoles, user.Id, user.Username, routeInfo) })?.ToList();
            var inUserAndNotInRole = result.Where(m => m.isInUsers && m.rule.users?.Any() == true);
            var inRoleAndNotInUser = result.Where(m => m.isInRoles && m.rule.roles?.Any() == true);
            var notInUserAndInRole = result.Where(m => m.rule.roles?.Any() != true && m.rule.users?.Any() != true);

            // Once a group is chosen, lower groups are never consulted, even if every rule in the
            // chosen group passes.
            if (inUserAndNotInRole.Any() )
            {
                var err = inUserAndNotInRole.FirstOrDefault(m=>!m.result);
                if (err != null)
                {
                    return getError("مدیر سیستم اجازه ورود را محدود کرده است  - " + err.rule.ToString());
                }
            }
            else if (inRoleAndNotInUser.Any() )
            {
                var err = inRoleAndNotInUser.FirstOrDefault(m => !m.result);
                if (err != null)
                {
                    return getError("مدیر سیستم اجازه ورود را محدود کرده است  - " + err.rule.ToString());
                }
            }
            else if (notInUserAndInRole.Any()) //در هیچکدام نیست
            {
                var err = notInUserAndInRole.FirstOrDefault(m => !m.result);
                if (err != null)
                {
                    return getError("مدیر سیستم اجازه ورود را محدود کرده است  - " + err.rule.ToString());
                }
            }
            else
            {
                return getError("مدیر سیستم اجازه ورود را محدود کرده است");
            }

            return null;
        }

        /// <summary>
        /// Returns the message unchanged. The user-facing errors in Verify and checkRules pass
        /// through it.
        /// </summary>
        private static string getError(string v)
        {
            return v;
        }

        /// <summary>
        /// A user counts as expired only when ExpireTime is set and earlier than local
        /// DateTime.Now. A null user or a null ExpireTime never expires.
        /// </summary>
        public static bool IsExpire(security_Users user)
        {
            if (user != null)
            {
                if (user.ExpireTime != null && user.ExpireTime < DateTime.Now)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Formats ExpireTime in the Persian calendar as year/MM/dd, padding month and day to two
        /// digits, so month 7 becomes 07. It falls back to the current time when ExpireTime is
        /// null.
        /// </summary>
        public static string GetExpireMessage(security_Users user)
        {
            PersianCalendar calendar = new PersianCalendar();

            var date = user.ExpireTime ?? DateTime.Now;
            var expireDate = string.Format("{0}/{1:00}/{2:00}", calendar.GetYear(date), calendar.GetMonth(date), calendar.GetDayOfMonth(date));
            return string.Format("اعتبار نام کاربری شما در تاریخ {0} تمام شده است ", expireDate);
        }

        public static List<Users> GetAllUsers()
        {
            // AsEnumerable pulls every user row into memory so that UsersDetail.Decode can run on
            // each one; Decode cannot be translated to SQL.
            return new _Manager().DashboardManager.security_Users.AsEnumerable().Select(r => new Users(r.Id, r.IsApproved, r.FirstName, r.LastName, r.Mobile, r.Username, r.Email, UsersDetail.Decode(r.Detail))).ToList();
        }

        /// <summary>
        /// Fills in a default UsersDetail when none is given. ExpireTime is not passed, so users
        /// created this way never expire.
        /// </summary>
        public static security_Users AddUser(Users UserModel)
        {
            if (UserModel.Detail == null)
                UserModel.Detail = new UsersDetail()
                {
                    PageSwiching = UserModel.PageSwiching,
                    IsFullScreen = false,
                    GlobalVariables = new List<UsersProperty>()
                };
            return AddUser(UserModel.Username, UserModel.Password, UserModel.FirstName, UserModel.LastName, UserModel.Mobile, UserModel.Email, UserModel.Detail, UserModel.Roles);
        }

        /// <summary>
        /// Throws when adding `add` users would exceed the license count for the given access type.
        /// Users of TYPE_SYSTEM_USERS are not counted. A limit of 0 means no limit; for read-only,
        /// -1 means the feature is off. For example, with a limit of 10 and 9 read-write users, add
        /// 1 passes (10 &lt; 10 is false) and add 2 throws (10 &lt; 11).
        /// </summary>
        public static void checkLicese(int add, AccessTypes type)
        {
            if (type == AccessTypes.ReadWrite)
            {
                int count = ClientLicenseManager.GetInstance().License.UserCount;
                if (count == 0) return;
                using (DashboardAppDataEntities ctx = new DashboardAppDataEntities())
                {
                    if (count < (add + ctx.security_Users.Count(m => m.Type != Users.TYPE_SYSTEM_USERS && m.AccessType == 0)))
                        throw new Process.SolmerioException("ارتقا نسخه", string.Format("تعداد کاربران مجوز شما برابر {0} می‌باشد و امکان اضافه کردن {1} کاربر جدید به سامانه وجود ندارد", count, add));
                }
            }
            if (type == AccessTypes.ReadOnly)
            {
                int count = ClientLicenseManager.GetInstance().License.UserCountReadonly;
                if (count == 0) return;
                if (count == -1)
                    throw new Process.SolmerioException("ارتقا نسخه", string.Format("امکان استفاده از کاربران فقط خواندی برای شما فعال نیست. لطفا با مدیر سیستم تماس بگیرید." ));
                using (DashboardAppDataEntities ctx = new DashboardAppDataEntities())
                {
                    if (count < (add + ctx.security_Users.Count(m => m.Type != Users.TYPE_SYSTEM_USERS && m.AccessType == 1)))
                        throw new Process.SolmerioException("ارتقا نسخه", string.Format("تعداد کاربران با دسترسی فقط خواندنی در مجوز شما برابر {0} می‌باشد و امکان اضافه کردن {1} کاربر جدید به سامانه وجود ندارد", count, add));
                }
            }
        }

        /// <summary>
        /// Returns the highest MultiFactorAuthenticationType among the user's roles, or 0 when the
        /// user is unknown. With no roles, DefaultIfEmpty supplies one null, which m?. maps to 0.
        /// </summary>
        public static int authenticationType(string username)
        {
            var user = getUserByUsername(username);
            if (user == null)
                return 0;
            using (DashboardAppDataEntities ctx = new DashboardAppDataEntities())
            {
                var a = ctx.security_Users.FirstOrDefault(r => r.Id == user.Id)?.security_Roles?.DefaultIfEmpty()?.Max(m => m?.MultiFactorAuthenticationType ?? 0);
                return a ?? 0;
            }
        }

        /// <summary>
        /// Throws ArgumentException for an unknown id. Roles are replaced completely by
        /// Model.Roles, so null or empty clears every role. An empty Password keeps the old hash,
        /// and a new one is hashed with the user's existing salt. Only PageSwiching is changed in
        /// Detail; the other detail fields survive the Decode and Encode round trip. Username,
        /// IsApproved and Expire from the model are not applied here.
        /// </summary>
        public static security_Users EditUser(EditUserModel Model)
        {
            DashboardAppDataEntities db = new _Manager().DashboardManager;
            var user = db.security_Users.Find(Model.Id);
            if (user == null)
                throw new ArgumentException();

            user.FirstName = Model.FirstName;
            user.LastName = Model.LastName;
            user.Mobile = Model.Mobile;
            user.Email = Model.Email;
            user.security_Roles.Clear();
            if (Model.Roles != null)
            {
                foreach (int r in Model.Roles)
                {
                    security_Roles role = db.security_Roles.Find(r);
                    user.security_Roles.Add(role);
                }
            }
            if (!string.IsNullOrEmpty(Model.Password))
            {
                var hashPass = System.Convert.ToBase64String(new System.Security.Cryptography.SHA256CryptoServiceProvider().ComputeHash(System.Text.Encoding.UTF8.GetBytes(Model.Password + user.PAsswordSalt)));
                user.Password = hashPass;
            }

            UsersDetail ud = UsersDetail.Decode(user.Detail);
            ud.PageSwiching = Model.PageSwiching;
            user.Detail = ud.Encode();

            user.Sign = Integrity.Instance.CalcSign(user);
            db.SaveChanges();
            return user;
        }

        /// <summary>
        /// Returns null when the id is unknown, otherwise the removed entity after SaveChanges.
        /// </summary>
        public static security_Users DeleteUser(int UserId)
        {
            DashboardAppDataEntities db = new _Manager().DashboardManager;
            var user = db.security_Users.Find(UserId);
            if (user == null)
                return null;
            user = db.security_Users.Remove(user);
            db.SaveChanges();
            return user;
        }

        /// <summary>
        /// Throws on the first failed requirement, tested in this order: lower case, upper case,
        /// special character, digit, length. The special characters accepted are ) ( * &amp; ! ^ %
        /// $ # @. The length pattern is not anchored, so any password of at least checkLen
        /// characters passes that test, including one longer than 30. A checkLen of 0 skips it. For
        /// example, "abc12345" with the defaults fails at the upper-case test.
        /// </summary>
        public static void checkPolicy(string password, bool checkLower = true, bool checkUpper = true, bool checkChar = true, bool checkDigit = true, int checkLen = 8)
        {
            bool hasDigit = Regex.IsMatch(password, @".*\d.*");
            bool hasLower = Regex.IsMatch(password, ".*[a-z].*");
            bool hasUpper = Regex.IsMatch(password, ".*[A-Z].*");
            bool hasChar = Regex.IsMatch(password, @".*[\)\(\*&\!\^%\$#@].*");
            bool hasLength = Regex.IsMatch(password, ".{" + checkLen + ",30}");

            if (!hasLower & checkLower)
                throw new Process.SolmerioException("خطا", "کلمه عبور باید شامل حداقل یک حرف کوچک باشد");
            if (!hasUpper & checkUpper)
                throw new Process.SolmerioException("خطا", "کلمه عبور باید شامل حداقل یک حرف بزرگ باشد");
            if (!hasChar & checkChar)
                throw new Process.SolmerioException("خطا", "کلمه عبور باید شامل حداقل یک کاراکتر باشد");
            if (!hasDigit & checkDigit)
                throw new Process.SolmerioException("خطا", "کلمه عبور باید شامل حداقل یک عدد باشد");
            if (!hasLength && checkLen > 0)
                throw new Process.SolmerioException("خطا", "کلمه عبور باید حداقل " + checkLen + " کاراکتر باشد");
        }

        /// <summary>
        /// Merges the policies of every role that has passwordPolicy on. A requirement applies when
        /// any such role asks for it, and the length is the largest one. For example, role A
        /// needing length 6 and a digit, and role B needing length 10 and upper case, together
        /// require a digit, upper case and length 10.
        /// </summary>
        public static void checkPolicyOfRoles(security_Users user, string password, List<RoleDetail> roleDetails)
        {
            if (roleDetails.Any(m => m.passwordPolicy))
            {
                bool digit = roleDetails.Any(m => m.passwordPolicyDigit && m.passwordPolicy);
                int length = roleDetails.Select(rr => rr.passwordPolicy ? rr.passwordPolicyLength : 0).DefaultIfEmpty().Max();
                bool lower = roleDetails.Any(m => m.passwordPolicyLower && m.passwordPolicy);
                bool upper = roleDetails.Any(m => m.passwordPolicyUpper && m.passwordPolicy);
                bool chars = roleDetails.Any(m => m.passwordPolicyChar && m.passwordPolicy);
                checkPolicy(password, lower, upper, chars, digit, length);
            }
        }

        /// <summary>
        /// Host and role pairs with an enable flag. They are stored inside UsersDetail and copied
        /// onto EditUserModel.
        /// </summary>
        public class UrlbaseActiveRole
        {
            public bool? enable { get; set; }
            public List<urlbaseActiveRoleEntry> items { get; set; }

            public class urlbaseActiveRoleEntry
            {
                public string host { get; set; }
                public int role { get; set; }
            }
        }
        /// <summary>
        /// Edit form model. The entity constructor fills it from security_Users and the decoded
        /// Detail, and EditUser reads only part of it back.
        /// </summary>
        public class EditUserModel
        {
            public EditUserModel()
            {

            }

            public EditUserModel(security_Users user)
            {
                Id = user.Id;
                Email = user.Email;
                IsApproved = user.IsApproved;
                Roles = new List<int>();
                foreach (var r in user.security_Roles)
                {
                    Roles.Add(r.Id);
                }
                using (DashboardAppDataEntities ctx = new DashboardAppDataEntities())
                {
                    // Lists the roles that hold a Users-type permission whose ObjectId is this
                    // user.
                    ManagebleRoles = ctx.security_PermissionsInRoles.Where(m => m.ObjectType == Permissions.Types.Users && m.ObjectId == user.Id).Select(m=>m.RoleId).ToList();
                }

                FirstName = user.FirstName;
                LastName = user.LastName;
                Mobile = user.Mobile;
                Username = user.Username;
                Properties = user.Properties;
                organization = user.Organization;
                var detail = UsersDetail.Decode(user.Detail);
                PageSwiching = detail.PageSwiching;
                urlbaseActiveRole = detail.urlbaseActiveRole;
                Lang = detail.GetLanguage();
                Expire = CommonUtils.PersianDateString(user.ExpireTime);
                PasswordPolicy = user.PasswordPolicy;
                ForceChangePass = user.ForceChangePass;
                sessionTime = user.sessionTime;
                active = user.State == State_Active;
                @readonly = user.AccessType == 1;
                mainRole = detail.mainRole;
                // A missing Authentication maps to -1, which never equals STATE_OK, so the flag is
                // false.
                isNameAuthenticated = (detail.Authentication?.StateName ?? -1) == Authentication.AuthenticationModel.STATE_OK;
                isMobileAuthenticated = (detail.Authentication?.StateMobile ?? -1) == Authentication.AuthenticationModel.STATE_OK;
            }

            public UrlbaseActiveRole urlbaseActiveRole { get; set; }
            public bool isNameAuthenticated { get; set; }
            public bool isMobileAuthenticated { get; set; }
            public bool PasswordPolicy { get; set; }

            public bool ForceChangePass { get; set; }

            public bool active { get; set; }

            public bool @readonly { get; set; }
            [Display(Name = "پست الکترنیک")]
            [EmailAddress(ErrorMessage = "پست الکترونیک وارد شده معتبر نیست")]
            [MaxLength(50, ErrorMessage = "حداکثر طول مجاز پست الکترنیک ۵۰ کاراکتر است")]
            public string Email { get; set; }
            public long Id { get; set; }
            public int mainRole { get; set; }
            public bool IsApproved { get; set; }
            public List<int> Roles { get; set; }
            public List<int> ManagebleRoles { get; set; }
            [Display(Name = "نام")]
            [MaxLength(50, ErrorMessage = "حداکثر طول مجاز نام ۵۰ کاراکتر است")]
            public string FirstName { get; set; }
            [Display(Name = "نام خانوادگی")]
            [MaxLength(50, ErrorMessage = "حداکثر طول مجاز نام خانوادگی ۵۰ کاراکتر است")]
            public string LastName { get; set; }

            [Display(Name = "شماره موبایل")]
            [Phone(ErrorMessage = "شماره موبایل وارد شده معتبر نیست")]
            [MaxLength(10, ErrorMessage = "حداکثر طول مجاز موبایل 10 کاراکتر است")]
            public string Mobile { get; set; }
            [Display(Name = "نام کاربری")]
            [Required(ErrorMessage = "نام کاربری نمی‌تواند خالی باشد.")]
            [MinLength(3, ErrorMessage = "حداقل طول نام کاربری 3 کارکتر است.")]
            [MaxLength(50, ErrorMessage = "حداکثر طول مجاز نام کاربری ۵۰ کاراکتر است")]
            public string Username { get; set; }

            [Display(Name = "کلمه عبور قبلی")]
            [MaxLength(50, ErrorMessage = "حداکثر طول مجاز کلمه عبور ۵۰ کاراکتر است")]
            public string OldPassword { get; set; }

            [Display(Name = "کلمه عبور جدید")]
            [MaxLength(50, ErrorMessage = "حداکثر طول مجاز کلمه عبور ۵۰ کاراکتر است")]
            public string Password { get; set; }
            [Display(Name = "تکرار کلمه عبور جدید")]
            [MaxLength(50, ErrorMessage = "حداکثر طول مجاز کلمه عبور ۵۰ کاراکتر است")]
            public string PasswordRepeat { get; set; }
            [Display(Name = "فاصله زمانی جابجایی بین صفحه‌ها به ثانیه")]
            public int PageSwiching { get; set; }
            public int Lang { get; set; }
            public int sessionTime { get; set; }

            [MaxLength(50, ErrorMessage = "حداکثر طول مجاز نام سازمان ۵۰ کاراکتر است")]
            public string organization { get; set; }

            public string Detail { get; set; }

            [MaxLength(10, ErrorMessage = "حداکثر طول مجاز تاریخ اتمام اعتبار 10 کاراکتر است")]
            public string Expire { get; set; }
            public string Properties { get; set; }
        }

        /// <summary>
        /// Per-user settings held as JSON in security_Users.Detail.
        /// </summary>
        public class UsersDetail
        {
            public List<UsersProperty> GlobalVariables { get; set; }

            public bool passwordPolicyDigit { get; set; }
            public bool passwordPolicyUpper { get; set; }
            public bool passwordPolicyLower { get; set; }
            public bool passwordPolicyChar { get; set; }

            public int passwordPolicyLength { get; set; }
            public bool? englishDigit { get; set; }
            public int theme { get; set; }
            public bool IsFullScreen { get; set; }
            public int PageSwiching { get; set; }
            /// <summary>
            /// Backing field for Language. Null means the user has no language of their own.
            /// </summary>
            private int? lang;
            public string ActiveDirectoryServerName { get; set; }
            public bool ActiveDirectorySsl { get; set; }
            public string ActiveDirectoryCertHash { get; set; }
            public UrlbaseActiveRole urlbaseActiveRole { get; set; }

            /// <summary>
            /// Never yields null: the user's own value, then the site settings Language, then 0.
            /// Because serializers read this getter, the next Encode stores the resolved value as
            /// the user's own language.
            /// </summary>
            public int? Language { 
                get { 
                    return lang ?? settings.Language ?? 0; 
                } 
                set { 
                    lang = value; 
                }
            }

            public Authentication.AuthenticationModel Authentication { get; set; }

            public int mainRole { get; set; }

            public int GetLanguage()
            {
                return Language ?? 0;
            }

            /// <summary>
            /// Uses Json.NET and keeps null as null, so AddUser can leave Detail empty.
            /// </summary>
            public static string Encode(Users.UsersDetail UsersDetail)
            {
                if (UsersDetail == null)
                    return null;
                return JsonConvert.SerializeObject(UsersDetail);
            }

            /// <summary>
            /// Uses JavaScriptSerializer. Its output is also read back by Decode through Json.NET.
            /// </summary>
            public string Encode()
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                return serializer.Serialize(this);
            }

            /// <summary>
            /// A null, empty or "null" string gives a default UsersDetail. Authentication is always
            /// non-null on return, so callers can read its states directly.
            /// </summary>
            public static Users.UsersDetail Decode(string UsersDetail)
            {
                Users.UsersDetail ud = new Users.UsersDetail();
                if (!string.IsNullOrEmpty(UsersDetail) && UsersDetail.ToLower() != "null")
                {
                    ud = JsonConvert.DeserializeObject<UsersDetail>(UsersDetail);
                }

                ud.Authentication = ud.Authentication ?? new Authentication.AuthenticationModel();
                return ud;
            }

            public static List<UsersProperty> GetUserGlobalVariables(string username)
            {
                return GetUserGlobalVariables(getUserByUsername(username));
            }

            /// <summary>
            /// For each row in tbl_GlobalVariables, it uses the user's entries with that id; when
            /// there are none, it uses the row's DefaultValue parsed as a JSON string list.
            /// Variables with neither are left out, and user entries whose key matches no row are
            /// dropped. A user with an empty Detail gets an empty list, defaults included. A
            /// non-numeric key makes int.Parse throw.
            /// </summary>
            public static List<UsersProperty> GetUserGlobalVariables(security_Users user)
            {
                if (string.IsNullOrEmpty(user?.Detail))
                    return new List<UsersProperty>();
                UsersDetail ud = Users.UsersDetail.Decode(user.Detail);

                JavaScriptSerializer serializer = new JavaScriptSerializer();

                var db = new DashboardAppDataEntities();
                var res = new List<UsersProperty>();
                foreach (var gl in db.tbl_GlobalVariables)
                {
                    bool assigned = false;
                    if (ud.GlobalVariables != null)
                        foreach (var g in ud.GlobalVariables)
                        {
                            if (gl.Id == int.Parse(g.Key))
                            {
                                res.Add(g);
                                assigned = true;
                            }
                        }
                    if (assigned == false && !string.IsNullOrEmpty(gl.DefaultValue))
                    {
                        var list1 = (List<string>)serializer.Deserialize(gl.DefaultValue, typeof(List<string>));
                        res.Add(new UsersProperty() { Key = gl.Id + "", Value = list1, ValuesType= gl.ValuesType?? 0 });
                    }
                }

                return res;
            }

            /// <summary>
            /// This initializer runs for every new UsersDetail, including each Decode, and loads
            /// the settings through a new context.
            /// </summary>
            tbl_Settings settings = BLL.Process.Settings.GetSettings(new EDMs.DashboardAppDataEntities());
        }

        /// <summary>
        /// Gathers the stored property keys of every user; when two users share a key, the later
        /// entry replaces the earlier in the dictionary. The system keys are appended at the end,
        /// because GetUserProperties is called here without them.
        /// </summary>
        public static List<string> GetAllUserPropertiesKey()
        {
            var users = new EDMs.DashboardAppDataEntities().security_Users.Select(m => m).ToList();

            Dictionary<string, UsersProperty> properties = new Dictionary<string, UsersProperty>();

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            foreach (var u in users)
            {
                var list1 = GetUserProperties(u, false);
                foreach (var i in list1)
                {
                    if (!string.IsNullOrEmpty(i.Key))
                        properties[i.Key] = i;
                }
            }

            var keys = properties.Values.ToList().Select(m => m.Key).ToList();
            keys.AddRange(SystemUserVaribale);
            return keys;
        }

        /// <summary>
        /// Puts system variables first, then the stored properties; stored entries that reuse a
        /// system key are dropped, so the values from the user record win. If the new list format
        /// fails to parse, the older one-value format is tried, and each value is wrapped in a
        /// one-item list.
        /// </summary>
        public static List<UsersProperty> GetUserProperties(security_Users user, bool AddSystemVariable = true)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();

            var systemVar = new List<UsersProperty>();
            if (AddSystemVariable)
            {
                foreach (var key in SystemUserVaribale)
                {
                    if (key == "_username")
                    {
                        systemVar.Add(new UsersProperty() { Key = key, Value = new List<string> { (user?.Username ?? "_notValidName") } });
                    }
                    if (key == "_userid")
                    {
                        systemVar.Add(new UsersProperty() { Key = key, Value = new List<string> { (user?.Id.ToString() ?? ("0")) } });
                    }
                }
            }

            if (string.IsNullOrEmpty(user.Properties) || user.Properties.Equals("[]"))
                return systemVar;

            try
            {
                var list1 = (List<UsersProperty>)serializer.Deserialize(user.Properties, typeof(List<UsersProperty>));

                list1 = list1.Where(m => !systemVar.Any(x => x.Key == m.Key)).ToList();
                systemVar.AddRange(list1);
            }
            catch (Exception) //convert old format to new
            {
                try
                {
                    var list1 = (List<UsersProperty_OLD>)serializer.Deserialize(user.Properties, typeof(List<UsersProperty_OLD>));
                    if (list1 != null)
                        foreach (var u in list1)
                        {
                            systemVar.Add(new UsersProperty() { Key = u.Key, Value = new List<string> { u.Value } });
                        }
                }
                catch (Exception)
                { }
            }

            return systemVar;
        }

        public static List<UsersProperty> GetPropFromUserProperties(string key, List<UsersProperty> properties)
        {
            return null;
        }

        /// <summary>
        /// Returns the distinct, non-empty emails of users in any role that holds the Functional
        /// Administrator permission.
        /// </summary>
        public static List<string> GetAdminUserEmails()
        {
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                var emails = db.security_Roles.Where(m=>m.security_PermissionsInRoles.Any(p=>p.ObjectType== Permissions.Types.Functional && p.Action== Permissions.Permission.Administrator))
                    .SelectMany(m => m.security_Users).Where(m => !string.IsNullOrEmpty(m.Email)).Select(m => m.Email).Distinct().ToList();

                return emails;
            }
        }
    }
}
