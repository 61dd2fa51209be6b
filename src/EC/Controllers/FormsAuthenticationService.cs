/*
 * Issues and clears the forms-authentication cookie for a user name. SignIn rejects a null or
 * empty name, and createPersistentCookie decides whether the cookie outlives the browser session.
 */
using System;
using System.Web.Security;
using EC.Properties;
using System.ComponentModel.Composition;

namespace EC.Controllers
{
    [Export(typeof(IFormsAuthenticationService))]
    public class FormsAuthenticationService : IFormsAuthenticationService
    {
        public void SignIn(string userName, bool createPersistentCookie)
        {
            if (String.IsNullOrEmpty(userName)) throw new ArgumentException(ModelLocalization.AccountMembershipService_ValidateUser_Value_cannot_be_null_or_empty_, "userName");
            FormsAuthentication.SetAuthCookie(userName, createPersistentCookie);
        }

        public void SignOut()
        {
            FormsAuthentication.SignOut();
        }
    }
}
