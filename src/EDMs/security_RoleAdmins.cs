/*
 * Links a user to a role as its admin. RoleId is a required foreign key, while UserId has no
 * configured relationship.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class security_RoleAdmins
    {
        public int Id { get; set; }
        public int RoleId { get; set; }
        public int UserId { get; set; }
    }
}
