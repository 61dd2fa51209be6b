/*
 * Maps a membership creation status to a message for the user: each failure status listed here
 * gets its own text, and any other status falls back to a generic one.
 */
using System.Web.Security;

namespace EC.Models.Validations
{
    public static class AccountValidation
    {
        /// <summary>
        /// The text shown to the user for a membership status that is not Success.
        /// </summary>
        public static string ErrorCodeToString(MembershipCreateStatus createStatus)
        {
            // Success has no case of its own, so it too gets the unknown-error text.
            switch (createStatus)
            {
                // The two duplicate statuses say which field is taken, so the user knows whether
                // to change the name or the address.
                case MembershipCreateStatus.DuplicateUserName:
                    return "User name already exists. Please enter a different user name.";
                case MembershipCreateStatus.DuplicateEmail:
                    return "A user name for that e-mail address already exists. Please enter a different e-mail address.";
                // Each Invalid status names the field that was rejected.
                case MembershipCreateStatus.InvalidPassword:
                    return "The password provided is invalid. Please enter a valid password value.";
                case MembershipCreateStatus.InvalidEmail:
                    return "The e-mail address provided is invalid. Please check the value and try again.";
                case MembershipCreateStatus.InvalidAnswer:
                    return "The password retrieval answer provided is invalid. Please check the value and try again.";
                case MembershipCreateStatus.InvalidQuestion:
                    return "The password retrieval question provided is invalid. Please check the value and try again.";
                case MembershipCreateStatus.InvalidUserName:
                    return "The user name provided is invalid. Please check the value and try again.";
                // Provider errors and rejected requests name no field and only ask the user to
                // check the entry and try again.
                case MembershipCreateStatus.ProviderError:
                    return "The authentication provider returned an error. Please verify your entry and try again.";
                case MembershipCreateStatus.UserRejected:
                    return "The user creation request has been canceled. Please verify your entry and try again.";
                default:
                    return "An unknown error occurred. Please verify your entry and try again.";
            }
        }
    }
}
