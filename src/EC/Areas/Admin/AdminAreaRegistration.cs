/*
 * Registers the Admin area and maps Admin/{controller}/{action}/{id}, so a bare /Admin URL goes to
 * the Page controller's Index action with no id.
 */
using System.Web.Mvc;

namespace EC.Areas.Admin
{
    public class AdminAreaRegistration : AreaRegistration 
    {
        public override string AreaName 
        {
            get 
            {
                return "Admin";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context) 
        {
            context.MapRoute(
                "Admin_default",
                "Admin/{controller}/{action}/{id}",
                new { action = "Index", controller = "Page", id = UrlParameter.Optional }
            );
        }
    }
}
