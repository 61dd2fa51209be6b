/*
 * Drives AccountController and the Admin area's guard inside the test host, checking sign-in,
 * sign-out, registration, password change, OpenID sign-in and role checks against the membership
 * and role stores. Each test first calls TestSite.Install, then builds a controller for a site
 * path and, where given, a signed-in user name, and reads cookies, redirects and model state from
 * the result and from HttpContext.Current.Response. PostForm writes into the current request's
 * form, so every caller creates the controller for that request first and posts the form after.
 * Authorize runs an action's filters through the Invoker subclass, so a test sees both the result
 * the guard produced and whether the action body was reached.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using EC.Areas.Admin.Controllers;
using EC.Controllers;
using EC.Data;
using EC.Models;
using EC.Models.Validations;
using EC.Properties;
using EC.ViewModels;
using Xunit;

namespace EC.Tests
{
    public class AccountTests
    {
        [Fact]
        public void LogOnSignsInWithTheRightPasswordOnlyAndLogOffSignsOut()
        {
            TestSite.Install();
            // The return URL is a local path, so LogOn redirects to it; the forms cookie is then
            // decrypted to check that its ticket was issued for the admin.
            var result = (RedirectResult)TestSite.Controller<AccountController>("/Account/LogOn")
                .LogOn(new LogOnViewModel { UserName = TestSite.AdminName, Password = TestSite.AdminPassword }, "/Admin/Tag");
            Assert.Equal("/Admin/Tag", result.Url);
            Assert.Equal(TestSite.AdminName, FormsAuthentication.Decrypt(HttpContext.Current.Response.Cookies[FormsAuthentication.FormsCookieName].Value).Name);

            // Same right password, but the return URL is absolute and points to another host:
            // LogOn answers with a redirect to the Default route, not to the given URL.
            var foreign = (RedirectToRouteResult)TestSite.Controller<AccountController>("/Account/LogOn")
                .LogOn(new LogOnViewModel { UserName = TestSite.AdminName, Password = TestSite.AdminPassword }, "http://example.com/");
            Assert.Equal("Default", foreign.RouteName);

            // A wrong password with no return URL gives the view back, with exactly one error
            // stored under the empty model-state key, which holds errors that belong to no single
            // field.
            var wrong = (ViewResult)TestSite.Controller<AccountController>("/Account/LogOn")
                .LogOn(new LogOnViewModel { UserName = TestSite.AdminName, Password = "wrong" }, null);
            Assert.Equal(ModelLocalization.AccountController_LogOn_The_user_name_or_password_provided_is_incorrect_, wrong.ViewData.ModelState[""].Errors.Single().ErrorMessage);

            // LogOff for the signed-in admin; the forms cookie in the response has its expiry set
            // in the past, which makes the browser drop it.
            var off = (RedirectToRouteResult)TestSite.Controller<AccountController>("/Account/LogOff", TestSite.AdminName).LogOff();
            Assert.Equal("Default", off.RouteName);
            Assert.True(HttpContext.Current.Response.Cookies[FormsAuthentication.FormsCookieName].Expires < DateTime.Now);
        }

        [Fact]
        public void RegisterWithAnOpenIdCreatesTheUserInRoleUserAndRefusesATakenName()
        {
            TestSite.Install();
            // The OpenID is written with its trailing slash, and the same text is compared against
            // the stored OpenIdUrl below.
            var model = new RegisterViewModel { OpenId = "http://alice.example.com/", UserName = "alice", Email = "alice@example.com", Password = "secret2", ConfirmPassword = "secret2" };
            var result = (RedirectToRouteResult)TestSite.Controller<AccountController>("/Account/Register").Register(model);
            Assert.Equal("Default", result.RouteName);
            // GetUser is given the OpenID URL, not the user name, so this checks that the OpenID
            // was linked to the new account.
            Assert.Equal("alice", new AccountMembershipService().GetUser(model.OpenId).UserName);
            Assert.Equal(new[] { "User" }, Roles.GetRolesForUser("alice"));
            using (var unitOfWork = DependencyResolver.Current.GetService<IECUnitOfWork>())
            {
                // The user's OpenIds are read inside the using block, before the unit of work is
                // disposed.
                var user = unitOfWork.UserRepository.Get("OpenIds").Single(u => u.Username == "alice");
                Assert.Equal(model.OpenId, user.OpenIds.Single().OpenIdUrl);
            }

            // The same model is posted again with a new OpenID but the name "alice", so the user
            // name is the only clash; the expected error is the text that ErrorCodeToString gives
            // for DuplicateUserName.
            model.OpenId = "http://alice2.example.com/";
            var taken = (ViewResult)TestSite.Controller<AccountController>("/Account/Register").Register(model);
            Assert.Equal(AccountValidation.ErrorCodeToString(MembershipCreateStatus.DuplicateUserName), taken.ViewData.ModelState[""].Errors.Single().ErrorMessage);

            // Without an OpenID, as the admin too was made.
            var passwordOnly = new RegisterViewModel { UserName = "frank", Email = "frank@example.com", Password = "secret2", ConfirmPassword = "secret2" };
            // A registration with no OpenID also succeeds, and ValidateUser proves the password
            // was stored for "frank".
            Assert.Equal("Default", ((RedirectToRouteResult)TestSite.Controller<AccountController>("/Account/Register").Register(passwordOnly)).RouteName);
            Assert.True(Membership.ValidateUser("frank", "secret2"));
        }

        [Fact]
        public void ChangePasswordNeedsTheRightOldPassword()
        {
            TestSite.Install();
            // The arguments are user name, password, email, OpenID and role, as the other
            // CreateUser calls in these tests pass them.
            new AccountMembershipService().CreateUser("carol", "secret2", "carol@example.com", "http://carol.example.com/", PortalRole.User);
            // The controller is created with "carol" signed in, so ChangePassword acts on her
            // account; a wrong old password gives the view back with one model-level error.
            var wrong = (ViewResult)TestSite.Controller<AccountController>("/Account/ChangePassword", "carol")
                .ChangePassword(new ChangePasswordViewModel { OldPassword = "wrong", NewPassword = "secret3", ConfirmPassword = "secret3" });
            Assert.Equal(ModelLocalization.AccountController_ChangePassword_The_current_password_is_incorrect_or_the_new_password_is_invalid_, wrong.ViewData.ModelState[""].Errors.Single().ErrorMessage);

            // With the right old password the result is a redirect to the ChangePasswordSuccess
            // action, and only the new password validates afterwards.
            var result = (RedirectToRouteResult)TestSite.Controller<AccountController>("/Account/ChangePassword", "carol")
                .ChangePassword(new ChangePasswordViewModel { OldPassword = "secret2", NewPassword = "secret3", ConfirmPassword = "secret3" });
            Assert.Equal("ChangePasswordSuccess", result.RouteValues["action"]);
            Assert.True(Membership.ValidateUser("carol", "secret3"));
        }

        [Fact]
        public void AuthenticateSignsInARegisteredOpenIdAndOffersAnUnknownOneToRegister()
        {
            TestSite.Install();
            new AccountMembershipService().CreateUser("dave", "secret2", "dave@example.com", "http://dave.example.com/", PortalRole.User);
            var known = (LogOnViewModel)OpenIdSignIn("dave.example.com").Model;
            Assert.Equal("dave", known.UserName);
            Assert.Equal("dave", FormsAuthentication.Decrypt(HttpContext.Current.Response.Cookies[FormsAuthentication.FormsCookieName].Value).Name);

            var unknown = (LogOnViewModel)OpenIdSignIn("erin.example.com").Model;
            Assert.Equal("http://erin.example.com/", unknown.OpenId);
            Assert.Null(unknown.UserName);
        }

        [Fact]
        public void AuthenticateRefusesAnInvalidIdentifier()
        {
            TestSite.Install();
            var controller = TestSite.Controller<AccountController>("/Account/Authenticate");
            PostForm("openid_identifier", "not an identifier");
            // Authenticate reads the identifier from the posted form, not from its argument, which
            // is why PostForm runs first and null is passed here.
            var result = (ViewResult)controller.Authenticate(null);
            Assert.Equal("LogOn", result.ViewName);
            Assert.Equal("Invalid identifier", result.ViewBag.Message);
        }

        [Fact]
        public void AdminGuardSendsSignedOutVisitorsToLogOnAndRefusesUsersWithoutRoleAdmin()
        {
            TestSite.Install();
            // A signed-out visitor gets a redirect to LogOn, and executing that redirect puts the
            // full target, with the requested path as ReturnUrl, into RedirectLocation.
            var signedOut = Authorize(null);
            Assert.False(signedOut.ActionRan);
            Assert.IsType<RedirectResult>(signedOut.Result);
            Assert.Equal("/Account/LogOn?ReturnUrl=/Admin/Tag/List", HttpContext.Current.Response.RedirectLocation);
            // "carl" is signed in but has no Admin role, so the guard answers with a 401 result
            // and the action does not run.
            var refused = Authorize("carl");
            Assert.False(refused.ActionRan);
            Assert.IsType<HttpUnauthorizedResult>(refused.Result);
            Assert.True(Authorize(TestSite.AdminName).ActionRan);
            // A principal whose IsInRole throws still gets a 401 result: Authorize asserts that
            // InvokeAction returned, so the exception was not let through.
            var unreadable = Authorize(TestSite.AdminName, new RolesUnreadable());
            Assert.False(unreadable.ActionRan);
            Assert.IsType<HttpUnauthorizedResult>(unreadable.Result);
        }

        /// <summary>A signed-in admin whose roles cannot be read, as when the role store is unreachable.</summary>
        private class RolesUnreadable : GenericPrincipal
        {
            /// <summary>
            /// Roles are passed as null; they are never read, because IsInRole is overridden.
            /// </summary>
            public RolesUnreadable() : base(new GenericIdentity(TestSite.AdminName), null)
            {
            }

            public override bool IsInRole(string role)
            {
                // ProviderException is the type the membership and role provider framework throws.
                throw new System.Configuration.Provider.ProviderException("Operation aborted");
            }
        }

        /// <summary>Posts the OpenID form to Authenticate and follows its redirect back to Authenticate.</summary>
        private static ViewResult OpenIdSignIn(string identifier)
        {
            var controller = TestSite.Controller<AccountController>("/Account/Authenticate");
            PostForm("openid_identifier", identifier);
            var redirect = (RedirectResult)controller.Authenticate(null);
            // The first call answers with a redirect; the redirect's path and query become the
            // next request's URL, as a sign-in coming back to Authenticate would arrive.
            // PathAndQuery drops the scheme and host because TestSite.Controller takes a
            // site-relative path.
            var result = (ViewResult)TestSite.Controller<AccountController>(new Uri(redirect.Url).PathAndQuery).Authenticate(null);
            Assert.Equal("LogOn", result.ViewName);
            return result;
        }

        private static void PostForm(string name, string value)
        {
            var form = HttpContext.Current.Request.Form;
            // Request.Form is a read-only NameValueCollection, so setting an item would throw; the
            // non-public IsReadOnly flag on NameObjectCollectionBase is cleared by reflection
            // first.
            typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, false, null);
            form[name] = value;
        }

        /// <summary>Runs an action's filters as MVC does, noting whether the action itself ran.</summary>
        private class Invoker : ControllerActionInvoker
        {
            public bool ActionRan { get; private set; }

            public ActionResult Result { get; private set; }

            /// <summary>
            /// Stands in for the action call: reaching it means every authorization filter let the
            /// request through, and an EmptyResult is returned without running List.
            /// </summary>
            protected override ActionResult InvokeActionMethod(ControllerContext controllerContext, ActionDescriptor actionDescriptor, IDictionary<string, object> parameters)
            {
                ActionRan = true;
                return new EmptyResult();
            }

            /// <summary>
            /// Records the result that the filters or the action produced before the base class
            /// executes it; executing a RedirectResult is what sets Response.RedirectLocation,
            /// which the guard test reads.
            /// </summary>
            protected override void InvokeActionResult(ControllerContext controllerContext, ActionResult actionResult)
            {
                Result = actionResult;
                base.InvokeActionResult(controllerContext, actionResult);
            }
        }

        /// <summary>Requests the Admin area's tag list by user (null: signed out), or as principal, through the area's guard.</summary>
        private static Invoker Authorize(string user, IPrincipal principal = null)
        {
            var controller = TestSite.Controller<TagController>("/Admin/Tag/List", user);
            // When signed out, User becomes a principal whose identity has an empty name, which
            // GenericIdentity reports as not authenticated; otherwise the given principal replaces
            // the one the controller was built with.
            if (user == null || principal != null)
                HttpContext.Current.User = principal ?? new GenericPrincipal(new GenericIdentity(""), new string[0]);
            var invoker = new Invoker();
            // InvokeAction returns true whenever an action named "List" is found, even if a filter
            // stops it, so ActionRan and Result tell the outcomes apart.
            Assert.True(invoker.InvokeAction(controller.ControllerContext, "List"));
            return invoker;
        }
    }
}
