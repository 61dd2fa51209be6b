/*
 * Describes a stored site page or post, with validation limits for the admin editor and the flags
 * that control publishing. IsPublish together with a Published time in the past makes a page
 * appear in the sitemap, and ShowPostList also admits it to the RSS feed. Tags, comments and a
 * layout hang off each page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Web.Mvc;
using EC.Models.Validations;
using EC.Properties;

namespace EC.Models
{
    public sealed class Page
    {
        public long PageId { get; set; }

        [Required]
        [StringLength(500)]
        public string Title { get; set; }

        /// <summary>
        /// Remote validation sends PageId along with the slug to the CheckDuplicateSlug action of
        /// the admin Page controller.
        /// </summary>
        [Required]
        [AdminAreaValidation]
        [StringLength(500)]
        [Remote("CheckDuplicateSlug", "Page", "Admin", AdditionalFields = "PageId",
            ErrorMessageResourceName = "CheckDuplicate", ErrorMessageResourceType = typeof(ModelLocalization))]
        public string Slug { get; set; }



        /// <summary>
        /// Stored as ntext with no length limit, like Summary below.
        /// </summary>
        [MaxLength]
        [Column(TypeName = "ntext")]
        [DataType(DataType.Html)]
        public string ContentHtml { get; set; }

        [UIHint("LayoutId")]
        public long LayoutId { get; set; }

        [ForeignKey("LayoutId")]
        [ScaffoldColumn(false)]
        public Layout Layout { get; set; }

        public bool IsCommentable { get; set; }

        public bool IsPublish { get; set; }

        [DataType(DataType.DateTime)]
        public DateTime Published { get; set; }

        [ScaffoldColumn(false)]
        public DateTime Created { get; set; }

        public bool ShowPostList { get; set; }

        [ScaffoldColumn(false)]
        public ICollection<Comment> Comments { get; set; }

        [ScaffoldColumn(false)]
        public ICollection<Tag> Tags { get; set; }

        [Column(TypeName="ntext")]
        [MaxLength]
        [DataType(DataType.MultilineText)]
        public string Summary { get; set; }

        [ScaffoldColumn(false)]
        public DateTime LastModified { get; set; }

        [StringLength(50)]
        [ScaffoldColumn(false)]
        public string LastModifiedUser { get; set; }
    }
}
