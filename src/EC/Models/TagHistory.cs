/*
 * Keeps a copy of a tag's name and slug, each required and capped at 50 characters, with the time,
 * user and operation of a change.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace EC.Models
{
    public sealed class TagHistory
    {
        public long TagHistoryId { get; set; }

        /// <summary>
        /// Hidden from scaffolded views.
        /// </summary>
        [ScaffoldColumn(false)]
        public long TagId { get; set; }

        [Required]
        [StringLength(50)]
        public string TagName { get; set; }

        [Required]
        [StringLength(50)]
        public string TagSlug { get; set; }

        public DateTime LastModified { get; set; }

        [StringLength(50)]
        public string LastModifiedUser { get; set; }

        public CrudOperationWrapper Operation { get; set; }
    }
}
