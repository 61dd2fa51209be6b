/*
 * Layout entity pairing a view path and a stylesheet path with the pages that use it and
 * last-change audit fields. The Remote attributes call the admin Layout controller's duplicate
 * checks and send LayoutId alongside the checked value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using EC.Properties;
using System.Web.Mvc;

namespace EC.Models
{
    public sealed class Layout
    {
        public Layout()
        {
            // Starts Pages as an empty set so pages can be added to a new layout without a null
            // check.
            Pages = new HashSet<Page>();
        }

        public long LayoutId { get; set; }

        [Remote("CheckDuplicateLayoutPath", "Layout", "Admin", AdditionalFields = "LayoutId", ErrorMessageResourceName = "CheckDuplicate", ErrorMessageResourceType = typeof(ModelLocalization))]
        [StringLength(100)]
        [Display(ResourceType = typeof(ModelLocalization), Name = "LayoutLayoutPath", Order = 2)]
        [Required(ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "LayoutLayoutPathRequired")]
        public string LayoutPath { get; set; }

        [Display(ResourceType = typeof(ModelLocalization), Name = "LayoutCssPath", Order = 3)]
        [Required(ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "LayoutCssPathRequired")]
        [StringLength(100)]
        public string CssPath { get; set; }

        [StringLength(100)]
        [Display(ResourceType = typeof(ModelLocalization), Name = "LayoutName", Order = 1)]
        [Required(ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "LayoutNameRequired")]
        [Remote("CheckDuplicateLayoutName", "Layout", "Admin", AdditionalFields = "LayoutId", ErrorMessageResourceName = "CheckDuplicate", ErrorMessageResourceType = typeof(ModelLocalization))]
        public string Name { get; set; }

        /// <summary>
        /// ScaffoldColumn(false) keeps this and the audit fields below out of scaffolded views, so
        /// users don't see or edit them there.
        /// </summary>
        [ScaffoldColumn(false)]
        public ICollection<Page> Pages { get; set; }

        [ScaffoldColumn(false)]
        public DateTime LastModified { get; set; }

        [ScaffoldColumn(false)]
        [StringLength(50)]
        public string LastModifiedUser { get; set; }
    }
}
