/*
 * Maps a role row together with its members, permission grants and admin links, whose
 * relationships the context configures.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class security_Roles
    {
        /// <summary>
        /// The collections start empty so that a new role can take members or grants before its
        /// first save without null checks.
        /// </summary>
        public security_Roles()
        {
            this.security_Users = new HashSet<security_Users>();
            this.security_PermissionsInRoles = new HashSet<security_PermissionsInRoles>();
            this.security_RoleAdmins = new HashSet<security_RoleAdmins>();
        }

        public int Id { get; set; }
        public string RoleName { get; set; }
        /// <summary>
        /// A plain integer; the context defines no relationship for it, so EF does not check it.
        /// </summary>
        public int ParentRole { get; set; }
        public string Detail { get; set; }
        public int Type { get; set; }
        public bool NeedMultiFactorAuthentication { get; set; }
        public int MultiFactorAuthenticationType { get; set; }
        public byte[] Sign { get; set; }

        /// <summary>
        /// Many-to-many through security_UsersInRoles; virtual lets EF's proxies load it when it is
        /// first read.
        /// </summary>
        public virtual ICollection<security_Users> security_Users { get; set; }
        /// <summary>
        /// Grants that require this role through RoleId.
        /// </summary>
        public virtual ICollection<security_PermissionsInRoles> security_PermissionsInRoles { get; set; }
        public virtual ICollection<security_RoleAdmins> security_RoleAdmins { get; set; }
    }
}
