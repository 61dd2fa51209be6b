using System.Web;
using System.Web.Routing;

namespace EC.API.MetaWeblog
{
    /// <summary>
    /// Hands a matched route to the MetaWeblog XML-RPC service, a new one for each request.
    /// </summary>
    public class MetaWeblogRouteHandler : IRouteHandler
    {
        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            return new MetaWeblog();
        }
    }
}
