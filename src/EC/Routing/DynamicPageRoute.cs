/*
 * Maps a request to the Blog controller's DynamicPageSlug action, with pageSlug set, when its raw
 * URL (query string included) equals a stored page slug. A unit of work is resolved from the
 * container on each call. On any miss the route returns null so other routes can match, and it
 * never generates outgoing URLs.
 */
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using EC.Composition;
using EC.Data;
using EC.Models;

namespace EC.Routing {
    public class DynamicPageRoute : RouteBase {
        public override RouteData GetRouteData(HttpContextBase httpContext) {
            //  Find the URI page
            var _unitOfWork = CompositionDependencyResolver.StaticFactory.GetService(typeof(IECUnitOfWork)) as IECUnitOfWork;
            if (_unitOfWork == null)
                return null;

            var rh = new MvcRouteHandler();
            var route = new Route("{*URI}", rh);
            var data = new RouteData(route, rh);
            
            var slug = httpContext.Request.RawUrl;
            // The URL is cut to 255 characters before the comparison, so a longer URL matches only
            // a slug equal to its first 255 characters.
            if (slug.Length > 255)
                slug = slug.Substring(0, 255);

            var query =
                from c in _unitOfWork.PageRepository.Get("")
                where c.Slug == slug
                select c;

            var page = query.FirstOrDefault();

            if (page != null) {
                data.Values["controller"] = "Blog";
                data.Values["action"] = "DynamicPageSlug";
                data.Values["pageSlug"] = slug;
                return data;
            };

            return null;
        }

        public override VirtualPathData GetVirtualPath(RequestContext requestContext, RouteValueDictionary values) {
            return null;
        }
    }
}
