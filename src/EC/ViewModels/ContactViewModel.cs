/*
 * Holds contact-form input. Name, Email, Title and Message are required, and their labels and
 * error messages are looked up by key in the ModelLocalization resources. Status carries no
 * attributes, so validation ignores it.
 */
using System.ComponentModel.DataAnnotations;
using EC.Properties;

namespace EC.ViewModels
{
    public class ContactViewModel
    {
        [Display(ResourceType = typeof(ModelLocalization), Name = "ContactViewModel_Name")]
        [Required(ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "ContactViewModel_Name_You_need_to_fill_in_a_name")]
        public string Name { get; set; }

        /// <summary>
        /// Each error message is read from ModelLocalization by its resource name, so a renamed key
        /// breaks the lookup.
        /// </summary>
        [Required(ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "ContactViewModel_Email_You_need_to_fill_in_an_email_address")]
        [Display(Name = "ContactViewModel_Email", ResourceType = typeof(ModelLocalization))]
        [DataType(DataType.EmailAddress, ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "ContactViewModel_Email_Your_email_address_contains_some_errors")]
        public string Email { get; set; }

        [Display(Name = "ContactViewModel_Title", ResourceType = typeof(ModelLocalization))]
        [Required(ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "ContactViewModel_Title_You_need_to_fill_in_a_title")]
        public string Title { get; set; }

        /// <summary>
        /// MultilineText makes MVC's editor templates render a textarea.
        /// </summary>
        [DataType(DataType.MultilineText)]
        [Display(Name = "ContactViewModel_Message", ResourceType = typeof(ModelLocalization))]
        [Required(ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "ContactViewModel_Comment_You_need_to_fill_in_a_comment")]
        public string Message { get; set; }

        public string Status { get; set; }
    }
}
