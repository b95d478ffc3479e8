/*
 * Role stores an id, a name and a parent role id, all set through its constructor. RoleDetail
 * holds per-role settings and converts to and from JSON text with Decode and Encode.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BLL.Security
{
    public class Role
    {
        public long Id;
        public string RoleName;
        public long ParentRole;
        public Role(long Id, string RoleName, long ParentRole)
        {
            this.Id = Id;
            this.RoleName = RoleName;
            this.ParentRole = ParentRole;
        }

    }
    public class RoleDetail
    {
        public string FirstMenuId { get; set; }
        /// <summary>
        /// Nullable, so a value missing from the JSON stays null instead of reading as false.
        /// </summary>
        public bool? forceOpenPage { get; set; }
        public List<DashboardVariable> dashboardVariables { get; set; }
        public bool passwordPolicy { get; set; }
        public bool passwordPolicyDigit { get; set; }
        public bool passwordPolicyUpper { get; set; }
        public bool passwordPolicyLower { get; set; }
        public bool passwordPolicyChar { get; set; }
        public int passwordPolicyLength { get; set; }
        public int activeTheme { get; set; }

        /// <summary>
        /// Null or empty text gives a RoleDetail with default values: false flags, zero length and
        /// theme, and null lists. Any other text goes to Json.NET.
        /// </summary>
        public static RoleDetail Decode(string i)
        {
            if (string.IsNullOrEmpty(i))
            {
                return new RoleDetail();
            }
            return JsonConvert.DeserializeObject<RoleDetail>(i);
        }

        /// <summary>
        /// Writes every public property, so Decode can read the result back into the same settings.
        /// </summary>
        public string Encode()
        {
            return JsonConvert.SerializeObject(this);
        }

        public class DashboardVariable
        {
            public List<int> dashboards { get; set; }
            public List<UserVariable> userVariables { get; set; }

        }

        public class UserVariable
        {
            public string name { get; set; }
            public string formula { get; set; }
        }
    }
}
