/*
 * Handles sign-in, sign-out, registration and password changes, both by user name and password and
 * through OpenID. Authentication and membership work is delegated to FormsService and
 * MembershipService, and Initialize fills these with default implementations when nothing was
 * assigned beforehand. Registration also records a User with its OpenId in the injected unit of
 * work, which the controller disposes along with itself. OpenID sign-in passes through
 * Authenticate twice: first to redirect to the provider, then to handle the provider's response.
 */
using System;
using System.ComponentModel.Composition;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Security;
using DotNetOpenAuth.Messaging;
using DotNetOpenAuth.OpenId;
using DotNetOpenAuth.OpenId.RelyingParty;
using DotNetOpenAuth.OpenId.Extensions.SimpleRegistration;
using EC.Data;
using EC.Models;
using EC.ViewModels;

namespace EC.Controllers
{
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export]
    public class AccountController : Controller
    {
        /// <summary>
        /// The field is static, so one relying party is shared by every request and controller
        /// instance.
        /// </summary>
        private static readonly OpenIdRelyingParty Openid = new OpenIdRelyingParty();
        private readonly IECUnitOfWork unitOfWork;

        /// <summary>
        /// MEF supplies the unit of work, and this controller disposes it in Dispose.
        /// </summary>
        [ImportingConstructor]
        public AccountController(IECUnitOfWork unitOfWork)
        {
            this.unitOfWork = unitOfWork;
        }

        // **************************************
        // URL: /Account/LogOn
        // **************************************

        public IFormsAuthenticationService FormsService { get; set; }
        /// <summary>
        /// Both services can be assigned before Initialize runs; otherwise Initialize creates the
        /// default ones.
        /// </summary>
        public IMembershipService MembershipService { get; set; }

        public ActionResult LogOn()
        {
            return View();
        }

        [HttpPost]
        public ActionResult LogOn(LogOnViewModel model, string returnUrl)
        {
            if (ModelState.IsValid)
            {
                if (MembershipService.ValidateUser(model.UserName, model.Password))
                {
                    FormsService.SignIn(model.UserName, model.RememberMe);
                    // Only local return URLs are followed. For example, /Orders is used as given,
                    // but an absolute URL to another host leads to the Default route instead.
                    return Url.IsLocalUrl(returnUrl) ? Redirect(returnUrl) : (ActionResult) RedirectToRoute("Default");
                }
                ModelState.AddModelError("", Properties.ModelLocalization.AccountController_LogOn_The_user_name_or_password_provided_is_incorrect_);
            }

            // If we got this far, something failed, redisplay form
            return View(model);
        }

        // **************************************
        // URL: /Account/LogOff
        // **************************************

        public ActionResult LogOff()
        {
            FormsService.SignOut();

            return RedirectToRoute("Default");
        }

        // **************************************
        // URL: /Account/Register
        // **************************************

        public ActionResult Register(string openId)
        {
            ViewBag.PasswordLength = MembershipService.MinPasswordLength;
           
            // The openId query value reaches the registration view through ViewBag.
            ViewBag.OpenID = openId;
            return View();
        }

        [HttpPost]
        public ActionResult Register(RegisterViewModel model)
        {
            if (ModelState.IsValid)
            {
                // Attempt to register the user
                MembershipCreateStatus createStatus = MembershipService.CreateUser(model.UserName, model.Password, model.Email,model.OpenId, PortalRole.User);

                // The domain User is created only after the membership account succeeds. It copies
                // the user name into both FullName and Username, gets the User role, and links the
                // submitted OpenId.
                if (createStatus == MembershipCreateStatus.Success)
                {
                    unitOfWork.UserRepository.Create(new User {Email = model.Email, FullName = model.UserName, Username = model.UserName, PortalRole = PortalRole.User, OpenIds = new[] { new OpenId{OpenIdUrl = model.OpenId}}});
                    unitOfWork.Save();
                    FormsService.SignIn(model.UserName, false /* createPersistentCookie */);
                    return RedirectToRoute("Default");
                }
                else
                {
                    // Any other status becomes a message through
                    // AccountValidation.ErrorCodeToString.
                    ModelState.AddModelError("", Models.Validations.AccountValidation.ErrorCodeToString(createStatus));
                }
            }

            // If we got this far, something failed, redisplay form
            ViewBag.PasswordLength = MembershipService.MinPasswordLength;
            // The minimum length is set again because ViewBag values from the GET request are not
            // kept.
            return View(model);
        }

        // **************************************
        // URL: /Account/ChangePassword
        // **************************************

        [Authorize]
        public ActionResult ChangePassword()
        {
            ViewBag.PasswordLength = MembershipService.MinPasswordLength;
            return View();
        }

        [Authorize]
        [HttpPost]
        public ActionResult ChangePassword(ChangePasswordViewModel model)
        {
            if (ModelState.IsValid)
            {
                // ChangePassword will throw an exception rather
                // than return false in certain failure scenarios.
                if (MembershipService.ChangePassword(User.Identity.Name, model.OldPassword, model.NewPassword))
                {
                    return RedirectToAction("ChangePasswordSuccess");
                }
                ModelState.AddModelError("", Properties.ModelLocalization.AccountController_ChangePassword_The_current_password_is_incorrect_or_the_new_password_is_invalid_);
            }

            // If we got this far, something failed, redisplay form
            ViewBag.PasswordLength = MembershipService.MinPasswordLength;
            return View(model);
        }

        // **************************************
        // URL: /Account/ChangePasswordSuccess
        // **************************************

        public ActionResult ChangePasswordSuccess()
        {
            return View();
        }

        /// <summary>
        /// Request validation is off for this action.
        /// </summary>
        [ValidateInput(false)]
        public ActionResult Authenticate(string returnUrl)
        {
            // GetResponse returns null when the request carries no OpenID response, which is the
            // case on the first call from the sign-in form.
            var response = Openid.GetResponse();
            if (response == null)
            {
                Identifier id;
                // Only a parsable identifier starts the redirect to the provider; anything else
                // shows "Invalid identifier" on the LogOn view.
                if (Identifier.TryParse(Request.Form["openid_identifier"], out id))
                {
                    try
                    {
                        var request = Openid.CreateRequest(Request.Form["openid_identifier"]);
                        // no extensions here since no user info is needed.
                        return request.RedirectingResponse.AsActionResult();
                    }
                    catch (ProtocolException ex)
                    {
                        // Protocol errors raised while creating the request are shown on the LogOn
                        // view.
                        ViewBag.Message = ex.Message;
                        return View("LogOn");
                    }
                }
                ViewBag.Message = "Invalid identifier";
                return View("LogOn");
            }
            switch (response.Status)
            {
                case AuthenticationStatus.Authenticated:
                    // The claimed identifier is the key used to look up a local account.
                    var model = new LogOnViewModel {OpenId = response.ClaimedIdentifier};
                    var user = MembershipService.GetUser(model.OpenId);
                    // When no account has this identifier, the LogOn view is shown with the OpenId
                    // filled in and no user name, and no one is signed in.
                    if (user != null)
                    {
                        model.UserName = user.UserName;
                        FormsService.SignIn(user.UserName, false);
                    }
                    return View("LogOn", model);
                case AuthenticationStatus.Canceled:
                    ViewBag.Message = "Canceled at provider";
                    return View("LogOn");
                case AuthenticationStatus.Failed:
                    ViewBag.Message = response.Exception.Message;
                    return View("LogOn");
            }

            // Any status not handled above ends with an empty response.
            return new EmptyResult();
        }

        protected override void Dispose(bool disposing)
        {
            this.unitOfWork.Dispose();
            base.Dispose(disposing);
        }

        protected override void Initialize(RequestContext requestContext)
        {
            // Defaults are assigned before base.Initialize, so every action finds both services
            // set.
            if (FormsService == null) { FormsService = new FormsAuthenticationService(); }
            if (MembershipService == null) { MembershipService = new AccountMembershipService(); }

            base.Initialize(requestContext);
        }
    }
}
