/*
 * One permission grant, giving a role an Action on the object identified by ObjectType and
 * ObjectId.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class security_PermissionsInRoles
    {
        public int Id { get; set; }
        /// <summary>
        /// Required by the context, so the row must belong to an existing role.
        /// </summary>
        public int RoleId { get; set; }
        public int ObjectType { get; set; }
        public int ObjectId { get; set; }
        public int Action { get; set; }
    }
}
