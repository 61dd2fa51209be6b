/*
 * Keeps a copy of a comment's fields together with the time, the user and the CRUD operation of
 * one change to it. StringLength caps each text field, for example 4000 characters of comment HTML
 * and 20 for the user name.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace EC.Models
{
    public class CommentHistory
    {
        public long CommentHistoryId { get; set; }

        public long CommentId { get; set; }

        [Required]
        [StringLength(20)]
        public string UserName { get; set; }

        [Required]
        [StringLength(50)]
        public string Email { get; set; }

        [StringLength(50)]
        public string Web { get; set; }

        public bool SendResponseMail { get; set; }

        [Required]
        [StringLength(4000)] 
        public string CommentHtml { get; set; }

        public long PageId { get; set; }

        public bool IsPublished { get; set; }

        /// <summary>
        /// Hidden from scaffolded views and not editable, unlike LastModified.
        /// </summary>
        [ScaffoldColumn(false)]
        [Editable(false)]
        public DateTime Created { get; set; }

        public DateTime LastModified { get; set; }

        [StringLength(50)]
        public string LastModifiedUser { get; set; }

        /// <summary>
        /// Records which create, update or delete operation produced this entry.
        /// </summary>
        public CrudOperationWrapper Operation { get; set; }
    }
}
