/*
 * Form model for a password change: the old and new passwords are both required, the new one must
 * pass ValidatePasswordLength, and the confirmation must match it.
 */
using System.ComponentModel.DataAnnotations;
using EC.Models.Validations;
using EC.Properties;

namespace EC.ViewModels
{
    public class ChangePasswordViewModel
    {
        [Required]
        [DataType(DataType.Password)]
        public string OldPassword { get; set; }

        [Required]
        [ValidatePasswordLength]
        [DataType(DataType.Password)]
        public string NewPassword { get; set; }

        /// <summary>
        /// The Compare message comes from the ModelLocalization resources.
        /// </summary>
        [DataType(DataType.Password)]
        [System.Web.Mvc.Compare("NewPassword", ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "ChangePasswordModel_ConfirmPassword_The_new_password_and_confirmation_password_do_not_match_")]
        public string ConfirmPassword { get; set; }
    }
}
