/*
 * Contract for signing a user in by user name, optionally with a persistent cookie, and for
 * signing out.
 */
using System.Web;
using System.Web.Security;
using DotNetOpenAuth.OpenId.RelyingParty;
using DotNetOpenAuth.OpenId.Extensions.SimpleRegistration;
using EC.Models;

namespace EC.Controllers
{
	public interface IFormsAuthenticationService
	{
		void SignIn(string userName, bool createPersistentCookie);
		void SignOut();
	}
}
