using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using EC.Models.Validations;

namespace EC.Models
{
    /// <summary>
    /// History entry of posts and static pages
    /// </summary>
    public sealed class PageHistory
    {
        /// <summary>
        /// PageHistory entry unique ID
        /// </summary>
        public long PageHistoryId { get; set; }
        /// <summary>
        /// Page unique ID
        /// </summary>
        public long PageId { get; set; }
        /// <summary>
        /// Page title
        /// </summary>
        [Required]
        [StringLength(500)]
        public string Title { get; set; }
        /// <summary>
        /// Page slug: url friendly version of title
        /// </summary>
        [StringLength(500)]
        [Required]
        public string Slug { get; set; }
        /// <summary>
        /// Main content html
        /// </summary>
        [Column(TypeName = "ntext")]
        [MaxLength]
        public string ContentHtml { get; set; }
        /// <summary>
        /// Layout ID
        /// </summary>
        public long LayoutId { get; set; }
        /// <summary>
        /// Indidates whether page can have comments
        /// </summary>
        public bool IsCommentable { get; set; }
        /// <summary>
        /// Indicates whether page need to be publish
        /// </summary>
        public bool IsPublish { get; set; }
        /// <summary>
        /// Publish date
        /// </summary>
        [DataType(DataType.DateTime)]
        public DateTime Published { get; set; }
        /// <summary>
        /// Date created
        /// </summary>
        [ScaffoldColumn(false)]
        public DateTime Created { get; set; }
        /// <summary>
        /// Flag copied from Page by the history mapping; it has no doc comment of its own.
        /// </summary>
        public bool ShowPostList { get; set; }
        /// <summary>
        /// Summary
        /// </summary>
        [DataType(DataType.MultilineText)]
        [Column(TypeName = "ntext")]
        [MaxLength]
        public string Summary { get; set; }
        /// <summary>
        /// Date modified
        /// </summary>
        public DateTime LastModified { get; set; }
        /// <summary>
        /// User name who last modified
        /// </summary>
        [StringLength(50)]
        public string LastModifiedUser { get; set; }
        /// <summary>
        /// String yang digunakan untuk menentukan aksi apa yang digunakan pada current object.
        /// delete = object akan di hapus dari db
        /// new = object akan di tambahkan (baru) ke db
        /// dirty = object mempunyai perubahan dan akan di update nilanyya ke db
        /// undelete = object yang di hapus kmbali di tampilkan sebelum update db dilakukan.
        /// </summary>
        public CrudOperationWrapper Operation
        {
            // The summary above lists delete, new, dirty and undelete as the operations this value
            // can mark on the entry.
            get;
            set;
        }
    }
}
