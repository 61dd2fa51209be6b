/*
 * Holds a user's id, name, full name, email and role with a change time, the changing user and an
 * operation value.
 */
#region Using Directives

using System;
using System.ComponentModel.DataAnnotations;

#endregion

namespace EC.Models {
    public class UserHistory {
        public long UserHistoryId { get; set; }

        /// <summary>
        /// Kept out of scaffolded editors.
        /// </summary>
        [ScaffoldColumn(false)]
        public long UserId { get; set; }
        
        [StringLength(50)]
        [Required]
        public string Username { get; set; }
        
        [Required]
        [StringLength(50)]
        public string FullName { get; set; }
        
        [Required]
        [StringLength(100)]
        public string Email { get; set; }

        [ScaffoldColumn(false)]
        public PortalRoleWrapper PortalRole { get; set; }
        
        public DateTime LastModified { get; set; }
        
        [StringLength(50)]
        public string LastModifiedUser { get; set; }

        public CrudOperationWrapper Operation { get; set; }
    }
}
