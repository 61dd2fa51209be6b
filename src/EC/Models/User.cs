/*
 * A site user account with required, length-limited identity fields, a role stored by name through
 * PortalRoleWrapper, linked OpenIds and audit fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace EC.Models
{
    public class User
    {
        public long UserId { get; set; }

        [Required]
        [StringLength(50)]
        public string Username { get; set; }

        [Required]
        [StringLength(50)]
        public string FullName { get; set; }

        [Required]
        [StringLength(100)]
        public string Email { get; set; }

        /// <summary>
        /// ScaffoldColumn(false) keeps the role, the OpenIds and the audit fields out of scaffolded
        /// views.
        /// </summary>
        [ScaffoldColumn(false)]
        public PortalRoleWrapper PortalRole { get; set; }

        [ScaffoldColumn(false)]
        public ICollection<OpenId> OpenIds { get; set; }

        [ScaffoldColumn(false)]
        public DateTime LastModified { get; set; }

        [ScaffoldColumn(false)]
        [StringLength(50)]
        public string LastModifiedUser { get; set; }
    }
}
