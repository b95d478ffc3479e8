/*
 * Maps a user row. Its role membership is the only relationship the context gives the user side.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class security_Users
    {
        /// <summary>
        /// Starts the role set empty, so adding a role to a new user needs no null check.
        /// </summary>
        public security_Users()
        {
            this.security_Roles = new HashSet<security_Roles>();
        }

        public int Id { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Property names map to column names by convention, so renaming this property renames the
        /// column EF queries.
        /// </summary>
        public string PAsswordSalt { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Mobile { get; set; }
        public string Email { get; set; }
        public string Detail { get; set; }
        public bool IsApproved { get; set; }
        public string Properties { get; set; }
        /// <summary>
        /// Nullable, so a row may store no expiry time.
        /// </summary>
        public DateTime? ExpireTime { get; set; }
        public int Type { get; set; }
        public bool ForceChangePass { get; set; }
        public bool PasswordPolicy { get; set; }
        public int State { get; set; }
        /// <summary>
        /// A non-nullable int, so an unset value is saved as 0.
        /// </summary>
        public int sessionTime { get; set; }
        public byte[] Sign { get; set; }
        public DateTime? CreateDate { get; set; }
        public DateTime? EditDate { get; set; }
        public int AccessType { get; set; }
        public string Organization { get; set; }

        /// <summary>
        /// Filled from security_UsersInRoles; changing it adds or removes rows there.
        /// </summary>
        public virtual ICollection<security_Roles> security_Roles { get; set; }
    }
}
