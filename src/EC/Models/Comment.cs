/*
 * Data model for a comment on the page given by PageId, with author, email, optional web address,
 * response-mail flag, message text, publish flag and audit fields. Attributes supply localized
 * labels and errors, length limits and format checks for validation.
 */
#region Using Directives

using System;
using System.ComponentModel.DataAnnotations;
using EC.Properties;
#endregion

namespace EC.Models {
    public class Comment {
        public long CommentId { get; set; }
                
        [Display(Name = "Name", ResourceType = typeof(ModelLocalization))]
        [Required(ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "ContactViewModel_Name_You_need_to_fill_in_a_name")]
        [StringLength(20)]
        public string UserName { get; set; }

        [Display(Name = "Email", ResourceType = typeof(ModelLocalization))]
        [StringLength(50)]
        [RegularExpression(".+\\@.+\\..+")]
        [Required(ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "ContactViewModel_Email_You_need_to_fill_in_an_email_address")]
        public string Email { get; set; }

        /// <summary>
        /// Web is not required, and the attribute lets an empty value pass. A given value must
        /// start with http, https, ftp or ftps and ://, then have a host beginning and ending with
        /// a letter or digit, an optional port and an optional path.
        /// </summary>
        [RegularExpression(@"^(ht|f)tp(s?)\:\/\/[0-9a-zA-Z]([-.\w]*[0-9a-zA-Z])?(:[0-9]*)*(\/?)([a-zA-Z0-9\-\.\?\,\'\/\\\+&amp;%\$#_]*)?$", ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "Comment_Web_You_need_to_fill_in_an_web_address")]
        [Display(Name = "Web", ResourceType = typeof(ModelLocalization))]
        [StringLength(50)]
        public string Web { get; set; }

        [Display(Name = "SendResponseMail", ResourceType = typeof(ModelLocalization))]
        public bool SendResponseMail { get; set; }

        [Required]
        [StringLength(4000)]
        [DataType(DataType.MultilineText)]
        [Display(Name = "Message", ResourceType = typeof(ModelLocalization))]
        public string CommentHtml { get; set; }

        [ScaffoldColumn(false)]
        public long PageId { get; set; }

        public bool IsPublished { get; set; }
                
        [Editable(false)]
        [ScaffoldColumn(false)]
        public DateTime Created { get; set; }
                
        [ScaffoldColumn(false)]
        public DateTime LastModified { get; set; }
                
        [ScaffoldColumn(false)]
        [StringLength(50)]
        public string LastModifiedUser { get; set; }
    }
}
