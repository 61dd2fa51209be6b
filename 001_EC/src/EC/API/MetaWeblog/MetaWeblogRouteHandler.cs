using System.Web;
using System.Web.Routing;

namespace EC.API.MetaWeblog
{
    /// <summary>
    /// Hands a matched route to the MetaWeblog XML-RPC service.
    /// </summary>
    public class MetaWeblogRouteHandler : IRouteHandler
    {
        /// <summary>
        /// A new service serves each request, as it keeps no state between calls.
        /// </summary>
        /// <param name="requestContext">The request context.</param>
        /// <returns>The MetaWeblog service.</returns>
        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            return new MetaWeblog();
        }
    }
}
