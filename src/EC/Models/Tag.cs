using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;
using EC.Properties;

namespace EC.Models {
    /// <summary>
    /// A tag model.
    /// </summary>
    public sealed class Tag {
        /// <summary>
        /// Creates a new instance of a Tag.
        /// </summary>
        public Tag() {
            // Starts empty so code that adds pages to a new tag never meets a null collection.
            Pages = new HashSet<Page>();
        }

        /// <summary>
        /// Also sent as an additional field to both remote duplicate checks, so an existing tag is
        /// not reported as a duplicate of itself.
        /// </summary>
        public long TagId { get; set; }

        [ScaffoldColumn(false)]
        public System.Collections.Generic.ICollection<Page> Pages { get; set; }
        
        /// <summary>
        /// Name of the tag.
        /// </summary>
        [Required]
        [StringLength(50)]
        [Remote("CheckDuplicateTagName", "Tag", "Admin", AdditionalFields = "TagId",
            ErrorMessageResourceName = "CheckDuplicate",
            ErrorMessageResourceType = typeof (ModelLocalization))]
        public string TagName { get; set; }

        /// <summary>
        /// Slug of the tag.
        /// </summary>
        [Required]
        [StringLength(50)]
        [Remote("CheckDuplicateTagSlug", "Tag", "Admin", AdditionalFields = "TagId",
            ErrorMessageResourceName = "CheckDuplicate",
            ErrorMessageResourceType = typeof (ModelLocalization))]
        public string TagSlug { get; set; }

        /// <summary>
        /// Hidden from scaffolded forms; the repository fills this and LastModifiedUser on every
        /// create and update.
        /// </summary>
        [ScaffoldColumn(false)]
        public DateTime LastModified { get; set; }

        /// <summary>
        /// Last updated user.
        /// </summary>
        [ScaffoldColumn(false)]
        [StringLength(50)]
        public string LastModifiedUser { get; set; }
    }
}
