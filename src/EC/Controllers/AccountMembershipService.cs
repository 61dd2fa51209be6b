/*
 * Wraps an ASP.NET membership provider, Membership.Provider unless another is passed in, to
 * validate, create and look up users and to change passwords. Each method that takes credentials
 * first rejects null or empty strings with an ArgumentException. New users can be keyed by a Guid
 * derived from their openId, so GetUser can find them later by the same openId. CreateUser also
 * puts each new user into the role named after the given PortalRole, creating that role first if
 * needed.
 */
using System;
using System.Linq;
using System.Text;
using System.Web.Security;
using EC.Properties;
using System.Security.Cryptography;
using EC.Models;
using System.ComponentModel.Composition;

namespace EC.Controllers
{
    [Export(typeof(IMembershipService))]
    public class AccountMembershipService : IMembershipService
    {

        private readonly MembershipProvider provider;

        public AccountMembershipService()
            : this(null)
        {
        }

        public AccountMembershipService(MembershipProvider provider)
        {
            this.provider = provider ?? Membership.Provider;
        }

        public int MinPasswordLength
        {
            get
            {
                return provider.MinRequiredPasswordLength;
            }
        }

        public bool ValidateUser(string userName, string password)
        {
            if (String.IsNullOrEmpty(userName)) throw new ArgumentException(ModelLocalization.AccountMembershipService_ValidateUser_Value_cannot_be_null_or_empty_, "userName");
            if (String.IsNullOrEmpty(password)) throw new ArgumentException(ModelLocalization.AccountMembershipService_ValidateUser_Value_cannot_be_null_or_empty_, "password");
            return provider.ValidateUser(userName, password);
        }

        /// <summary>
        /// Hashes the text with MD5 and uses the 16 hash bytes as a Guid, so one openId always maps
        /// to the same key. Null is hashed as empty text, and the bytes come from the system's
        /// default code page.
        /// </summary>
        public Guid StringToGuid(string value) {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.Default.GetBytes(value ?? string.Empty));

                return new Guid(hash);
            }
        }

        public MembershipCreateStatus CreateUser(string userName, string password, string email,string openId, PortalRole role)
        {
            if (String.IsNullOrEmpty(userName)) throw new ArgumentException(ModelLocalization.AccountMembershipService_ValidateUser_Value_cannot_be_null_or_empty_, "userName");
            if (String.IsNullOrEmpty(password)) throw new ArgumentException(ModelLocalization.AccountMembershipService_ValidateUser_Value_cannot_be_null_or_empty_, "password");
            if (String.IsNullOrEmpty(email)) throw new ArgumentException(ModelLocalization.AccountMembershipService_ValidateUser_Value_cannot_be_null_or_empty_, "email");

            MembershipCreateStatus createStatus;

            // The openId-derived Guid becomes the provider user key, which is what GetUser(openId)
            // looks up; without an openId the provider makes a key of its own. No security
            // question or answer is set, and the account is created approved.
            provider.CreateUser(userName, password, email, null, null, true, string.IsNullOrEmpty(openId) ? (object)null : StringToGuid(openId), out createStatus);
            // If the provider refuses the account, its status is returned and no role is touched.
            if (createStatus != MembershipCreateStatus.Success) return createStatus;

            // The role name is the enum member's name, so PortalRole.Admin becomes Admin. The role
            // is created on first use so that it exists before the user is added to it.
            var roleName = Enum.GetName(typeof (PortalRole), role);

            if (Roles.Provider.GetAllRoles().All(c => c != roleName)) Roles.Provider.CreateRole(roleName);
            Roles.Provider.AddUsersToRoles(new[] {userName},new []{roleName});


            return createStatus;
        }

        public MembershipUser GetUser(string openId)
        {
            // Looks the user up by the openId-derived key and marks them online. A null openId
            // hashes as empty text.
            return provider.GetUser(StringToGuid(openId), userIsOnline: true);
        }

        public bool ChangePassword(string userName, string oldPassword, string newPassword)
        {
            if (String.IsNullOrEmpty(userName)) throw new ArgumentException(ModelLocalization.AccountMembershipService_ValidateUser_Value_cannot_be_null_or_empty_, "userName");
            if (String.IsNullOrEmpty(oldPassword)) throw new ArgumentException(ModelLocalization.AccountMembershipService_ValidateUser_Value_cannot_be_null_or_empty_, "oldPassword");
            if (String.IsNullOrEmpty(newPassword)) throw new ArgumentException(ModelLocalization.AccountMembershipService_ValidateUser_Value_cannot_be_null_or_empty_, "newPassword");

            // The underlying ChangePassword() will throw an exception rather
            // than return false in certain failure scenarios.
            try
            {
                MembershipUser currentUser = provider.GetUser(userName, true /* userIsOnline */);
                // A user name with no account gives false instead of an exception.
                return currentUser != null && currentUser.ChangePassword(oldPassword, newPassword);
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (MembershipPasswordException)
            {
                return false;
            }
        }
    }
}
