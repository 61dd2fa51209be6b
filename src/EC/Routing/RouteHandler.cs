using System.Linq;
using System.Web.Mvc;
using System.Web.Routing;
namespace EC.Routing
{
    /// <summary>
    /// This is a subclassed MvcRouteHandler that only processes HTTP requests using
    /// MVC controllers. A RouteHandler can also handle other HTTP handlers.
    /// </summary>
    public class RouteHandler<THttpHandler> : MvcRouteHandler
        where THttpHandler : MvcHandler
    {
        /// <summary>
        /// Takes the controller factory so the base MvcRouteHandler can resolve controllers; Assign
        /// passes the one current at registration time.
        /// </summary>
        public RouteHandler(IControllerFactory controllerFactory)
            : base(controllerFactory)
        {
        }

        /// <summary>
        /// Ensures a new RouteHandler instance is assigned to each MVC-based 
        /// route by replacing that existing MvcRouteHandler with the 
        /// instance of another subclassed instance of MvcRouteHandler.
        /// </summary>
        public static void Assign(RouteCollection routes)
        {
            // The read lock lets other readers in while handlers are swapped; routes are changed
            // in place, not added or removed.
            using (routes.GetReadLock())
            {
                // One shared handler instance serves every matched route, so it must hold no
                // per-request state.
                RouteHandler<THttpHandler> routeHandler =
                    new RouteHandler<THttpHandler>(
                    ControllerBuilder.Current.GetControllerFactory());
                // Only Route entries whose handler is an MvcRouteHandler are replaced; ignore
                // routes and custom handlers such as the MetaWeblog one keep theirs.
                foreach (Route route in routes.OfType<Route>().Where(r => r.RouteHandler is MvcRouteHandler))
                {
                    // Assign must run after every route is registered, or routes added later keep
                    // the stock handler.
                    route.RouteHandler = routeHandler;
                }
            }
        }

        /// <summary>
        /// Ensures new instances of MVC HTTP handlers are created to 
        /// process requests. This method matches the base class's 
        /// signature.
        /// </summary>
        protected override System.Web.IHttpHandler GetHttpHandler(
            System.Web.Routing.RequestContext requestContext)
        {
            // Se session state behavior according to chosen route session behavior mode
            requestContext.HttpContext.SetSessionStateBehavior(GetSessionStateBehavior(requestContext));

            // Create a new instance of a handler to process the HTTP request.
            return (System.Web.IHttpHandler)System.Activator.CreateInstance(typeof(THttpHandler), requestContext);
        }
    }
}
