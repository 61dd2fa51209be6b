/*
 * Builds absolute links for posts, tag categories, archives and static pages, rooted at the scheme
 * and host of the current request. Post links also follow the slug format and suffix kept in site
 * settings. Those settings are read through a unit of work resolved from the MVC dependency
 * resolver on each access.
 */
using System;
using System.Globalization;
using System.Security.Policy;
using System.Web;
using System.Web.Mvc;
using EC.Data;
using EC.Models;

namespace EC.Extensions
{
    public static class UrlHelpersExtensions
    {

        private static Uri SiteAdress
        {
            get
            {
                // Keeps only the scheme, host and port, so every link starts at the request's
                // server whatever the current path is.
                return new Uri(HttpContext.Current.Request.Url.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped));
            }
        }

        private static IECUnitOfWork UnitOfWork
        {
            get {
                return DependencyResolver.Current.GetService<IECUnitOfWork>();
            }

        }

        public static string GetSlugUrl(this UrlHelper url, DateTime publishDate, string slug, string anchor = "")
        {
            var siteUrl = (UnitOfWork.SiteSettingRepository[SiteSettingKey.SlugUrlFormat]);
            var urlSuffix = (UnitOfWork.SiteSettingRepository[SiteSettingKey.UrlSuffix]);

            // The format is lowercased before placeholders are filled, so {Year} also matches, and
            // numbers get no padding. For example, format {month}/{slug} with month 3 and slug
            // hello gives 3/hello, which becomes post/3/hello plus the suffix and anchor.
            var parmater = siteUrl
                .ToLower()
                .Replace("{year}", publishDate.Year.ToString(CultureInfo.InvariantCulture))
                .Replace("{month}", publishDate.Month.ToString(CultureInfo.InvariantCulture))
                .Replace("{day}", publishDate.Day.ToString(CultureInfo.InvariantCulture))
                .Replace("{slug}", slug);
            anchor = string.IsNullOrEmpty(anchor) ? string.Empty : "#" + anchor;
            // A slug that already contains a slash skips the format and is used as it is under
            // /post/.
            Uri uriResult = new Uri(SiteAdress, slug.Contains("/")?"/post/"+slug+urlSuffix+anchor:"post/"+parmater + urlSuffix + anchor);

            return uriResult.ToString();
        }

        public static string GetTagSlugUrl(this UrlHelper url, string slug)
        {
            var uriResult = new Uri(SiteAdress,"/category/" + slug);
            return uriResult.ToString();
        }

        public static string GetArchiveUrl(this UrlHelper url, int year, int month)
        {
            var uriResult = new Uri(SiteAdress, "/archive/" +year+"/"+month);
            return uriResult.ToString();
        }

        public static string GetStaticPageUrl(this UrlHelper url, string slug)
        {
            var uriResult = new Uri(SiteAdress,slug);
            return uriResult.ToString();
        }
    }
}
