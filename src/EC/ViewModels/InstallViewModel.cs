/*
 * Form model for installation, holding database connection details, the first admin account and
 * the site's basic text settings. Data-annotation attributes drive validation, with display names
 * and error messages taken from ModelLocalization resources. Compare ties the confirmation to
 * AdminPassword, and ValidatePasswordLength adds a further password rule. Equals and GetHashCode
 * compare by value over all twelve properties, so two models with the same field values, passwords
 * included, are equal and hash alike.
 */
using System.ComponentModel.DataAnnotations;
using EC.Models.Validations;
using EC.Properties;

namespace EC.ViewModels
{
    public class InstallViewModel
    {
        [Display(Name = "InstallViewModel_DataSource", ResourceType = typeof(ModelLocalization))]
        [Required(ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "InstallViewMode_Requiredl_DataSource")]
        public string DataSource { get; set; }

        [Display(Name = "InstallViewModel_ConnectionString", ResourceType = typeof(ModelLocalization))]
        [Required(ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "InstallViewModel_Required_ConnectionString")]
        public string ConnectionString { get; set; }

        [Display(Name = "InstallViewModel_User_name", ResourceType = typeof (ModelLocalization))]
        [Required(ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "InstallViewModel_Required_AdminUserName")]
        public string AdminUserName { get; set; }

        [Display(Name = "InstallViewModel_Email_address", ResourceType = typeof(ModelLocalization))]
        [DataType(DataType.EmailAddress)]
        [RegularExpression(@"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$", ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "InstallViewModel_Required_AdminEmail")]
        [Required(ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "InstallViewModel_Required_AdminEmail")]
        public string AdminEmail { get; set; }

        [Required(ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "InstallViewModel_Required_AdminPassword")]
        [Display(Name = "InstallViewModel_Password", ResourceType = typeof(ModelLocalization))]
        [DataType(DataType.Password)]
        [ValidatePasswordLength]
        public string AdminPassword { get; set; }

        /// <summary>
        /// Compare only checks that this value equals AdminPassword; with no Required here, an
        /// empty confirmation fails only through the mismatch.
        /// </summary>
        [Compare("AdminPassword", ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "RegisterViewModel_The_password_and_confirmation_password_do_not_match_")]
        [DataType(DataType.Password)]
        [Display(Name = "InstallViewModel_Confirm_password", ResourceType = typeof(ModelLocalization))]
        public string AdminConfirmPassword { get; set; }

        [StringLength(50)]
        [Display(Name = "InstallViewModel_SiteTitle", ResourceType = typeof(ModelLocalization))]
        [Required(ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "InstallViewModel_Required_SiteTitle")]
        public string SiteTitle { get; set; }

        [Display(Name = "InstallViewModel_SiteSlogan", ResourceType = typeof(ModelLocalization))]
        [Required(ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "InstallViewModel_Required_SiteSlogan")]
        [StringLength(50)]
        public string SiteSlogan { get; set; }

        [StringLength(50)]
        [Display(Name = "InstallViewModel_SiteUrl", ResourceType = typeof(ModelLocalization))]
        [Required(ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "InstallViewModel_Required_SiteUrl")]
        public string SiteUrl { get; set; }

        [StringLength(50)]
        [Display(Name = "InstallViewModel_SiteDescription", ResourceType = typeof(ModelLocalization))]
        [Required(ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "InstallViewModel_Required_SiteDescription")]
        public string SiteDescription { get; set; }

        [Required(ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "InstallViewModel_Required_Author")]
        [StringLength(50)]
        [Display(Name = "InstallViewModel_Author", ResourceType = typeof(ModelLocalization))]
        public string Author { get; set; }

        [Required(ErrorMessageResourceType = typeof(ModelLocalization), ErrorMessageResourceName = "InstallViewModel_Required_Copyright")]
        [Display(Name = "InstallViewModel_Copyright", ResourceType = typeof(ModelLocalization))]
        [StringLength(50)]
        public string Copyright { get; set; }

        /// <summary>
        /// Rejects null and any type other than exactly InstallViewModel, so a derived instance
        /// never equals a base one, then defers to the typed overload.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof (InstallViewModel)) return false;
            return Equals((InstallViewModel) obj);
        }

        public bool Equals(InstallViewModel other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Static object.Equals on each pair treats two nulls as equal and compares strings by
            // value, ordinal and case-sensitive.
            return Equals(other.DataSource, DataSource) && Equals(other.ConnectionString, ConnectionString) && Equals(other.AdminUserName, AdminUserName) && Equals(other.AdminEmail, AdminEmail) && Equals(other.AdminPassword, AdminPassword) && Equals(other.AdminConfirmPassword, AdminConfirmPassword) && Equals(other.SiteTitle, SiteTitle) && Equals(other.SiteSlogan, SiteSlogan) && Equals(other.SiteUrl, SiteUrl) && Equals(other.SiteDescription, SiteDescription) && Equals(other.Author, Author) && Equals(other.Copyright, Copyright);
        }

        /// <summary>
        /// Covers the same twelve properties as Equals, so equal models always hash the same.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                // Folds each property in by multiplying the running result by 397 and XORing the
                // next string hash, with null counting as 0; unchecked lets the multiplication
                // wrap instead of throwing. With only DataSource set, hashing to h, and every
                // other property null, the result is h times 397 eleven times, wrapped to 32 bits.
                int result = (DataSource != null ? DataSource.GetHashCode() : 0);
                result = (result*397) ^ (ConnectionString != null ? ConnectionString.GetHashCode() : 0);
                result = (result*397) ^ (AdminUserName != null ? AdminUserName.GetHashCode() : 0);
                result = (result*397) ^ (AdminEmail != null ? AdminEmail.GetHashCode() : 0);
                result = (result*397) ^ (AdminPassword != null ? AdminPassword.GetHashCode() : 0);
                result = (result*397) ^ (AdminConfirmPassword != null ? AdminConfirmPassword.GetHashCode() : 0);
                result = (result*397) ^ (SiteTitle != null ? SiteTitle.GetHashCode() : 0);
                result = (result*397) ^ (SiteSlogan != null ? SiteSlogan.GetHashCode() : 0);
                result = (result*397) ^ (SiteUrl != null ? SiteUrl.GetHashCode() : 0);
                result = (result*397) ^ (SiteDescription != null ? SiteDescription.GetHashCode() : 0);
                result = (result*397) ^ (Author != null ? Author.GetHashCode() : 0);
                result = (result*397) ^ (Copyright != null ? Copyright.GetHashCode() : 0);
                return result;
            }
        }
    }
}
