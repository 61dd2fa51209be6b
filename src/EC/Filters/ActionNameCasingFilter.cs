using System.Web.Mvc;

namespace EC.Filters
{
    /// <summary>
    /// Sets the controller and action route values to their declared names, so that a view is
    /// found on a case-sensitive file system whatever the casing of the address:
    /// "/widget/taglist" renders Views/Widget/TagList.cshtml.
    /// </summary>
    public class ActionNameCasingFilter : IActionFilter
    {
        public void OnActionExecuting(ActionExecutingContext filterContext)
        {
            filterContext.RouteData.Values["controller"] = filterContext.ActionDescriptor.ControllerDescriptor.ControllerName;
            filterContext.RouteData.Values["action"] = ((ReflectedActionDescriptor)filterContext.ActionDescriptor).MethodInfo.Name;
        }

        public void OnActionExecuted(ActionExecutedContext filterContext)
        {
        }
    }
}
