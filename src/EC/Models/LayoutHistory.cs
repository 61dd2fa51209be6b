/*
 * Keeps a copy of a layout's paths and name together with the time, the user and the CRUD
 * operation of one change. The layout path, the CSS path and the name are each required and capped
 * at 100 characters.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace EC.Models
{
    public sealed class LayoutHistory
    {
        public long LayoutHistoryId { get; set; }

        public long LayoutId { get; set; }

        [Required]
        [StringLength(100)]
        public string LayoutPath { get; set; }

        [Required]
        [StringLength(100)]
        public string CssPath { get; set; }

        [Required]
        [StringLength(100)]
        public string Name { get; set; }

        public DateTime LastModified { get; set; }

        [StringLength(50)]
        public string LastModifiedUser { get; set; }

        public CrudOperationWrapper Operation { get; set; }
    }
}
