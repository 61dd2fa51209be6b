/*
 * Checks roles for MVC actions. Anonymous users are redirected to the logon page with the current
 * path as ReturnUrl. Signed-in users lacking the role given to the constructor are logged to Elmah
 * and answered with 401.
 */
using System;
using System.ComponentModel.Composition;
using System.Web.Mvc;
using EC.Models;
using Elmah;

namespace EC.Filters
{
    /// <summary>
    /// [Export] makes the filter available to MEF composition.
    /// </summary>
    [Export]
    public class AuthorizeAttribute : FilterAttribute, IAuthorizationFilter
    {
        private readonly PortalRole portalRole;

        public AuthorizeAttribute(PortalRole portalRole)
        {
            this.portalRole = portalRole;
        }

        public void OnAuthorization(AuthorizationContext filterContext)
        {
            try
            {
                if (!filterContext.HttpContext.User.Identity.IsAuthenticated)
                {
                    if (filterContext.HttpContext.Request.Url != null)
                    {
                        // Only the path is carried: AbsolutePath drops the query string.
                        var controllerPath = filterContext.HttpContext.Request.Url.AbsolutePath;
                        var redirectOnSuccess = @"~/Account/LogOn?ReturnUrl=" + controllerPath;
                        filterContext.Result = new RedirectResult(redirectOnSuccess);
                    }
                }
                else
                {
                    // Role names are the enum names, so PortalRole.Admin is checked as "Admin".
                    var portalRoleName = Enum.GetName(typeof(PortalRole), portalRole);
                    if (!filterContext.HttpContext.User.IsInRole(portalRoleName))
                    {
                        ErrorSignal.FromCurrentContext().Raise(new Exception("You are not authorized to view this page"));
                        filterContext.Result = new HttpUnauthorizedResult();
                    }
                }
            }
            catch (Exception ex)
            {
                // A user whose role cannot be read is refused, as one without the role is.
                ErrorSignal.FromCurrentContext().Raise(ex);
                filterContext.Result = new HttpUnauthorizedResult();
            }
        }
    }
}
