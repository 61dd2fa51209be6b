/*
 * Holds registration form input with labels from ModelLocalization. User name, email and password
 * are required. The password must also pass ValidatePasswordLength, and the confirmation must
 * equal it.
 */
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;
using EC.Models.Validations;
using EC.Properties;

namespace EC.ViewModels
{
    public class RegisterViewModel
    {
        [Display(Name = "RegisterViewModel_OpenId", ResourceType = typeof(ModelLocalization))]
        public string OpenId { get; set; }

        [Required]
        [Display(Name = "RegisterViewModel_User_name", ResourceType = typeof(ModelLocalization))]
        public string UserName { get; set; }

        [Display(Name = "RegisterViewModel_Email_address", ResourceType = typeof(ModelLocalization))]
        [Required]
        [DataType(DataType.EmailAddress)]
        public string Email { get; set; }

        [Display(Name = "RegisterViewModel_Password", ResourceType = typeof(ModelLocalization))]
        [DataType(DataType.Password)]
        [Required]
        [ValidatePasswordLength]
        public string Password { get; set; }

        [Display(Name = "RegisterViewModel_Confirm_password", ResourceType = typeof(ModelLocalization))]
        [DataType(DataType.Password)]
        [System.Web.Mvc.Compare("Password", ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "RegisterViewModel_The_password_and_confirmation_password_do_not_match_")]
        public string ConfirmPassword { get; set; }
    }
}
