/*
 * Membership contract covering the minimum password length, credential checks, account creation
 * with an OpenID and portal role, and password changes.
 */
using System.Web.Security;
using EC.Models;

namespace EC.Controllers
{
	public interface IMembershipService
	{
        int MinPasswordLength { get; }

        bool ValidateUser(string userName, string password);
        MembershipCreateStatus CreateUser(string userName, string password, string email, string openId, PortalRole role);
		bool ChangePassword(string userName, string oldPassword, string newPassword);
        /// <summary>
        /// Looks users up by OpenID, not by user name.
        /// </summary>
        MembershipUser GetUser(string openId);
	}
}
