/*
 * Writes an XML sitemap in the sitemaps.org 0.9 schema straight to the response. The first entry
 * is the site root, dated today with priority 1.0; each page in the list then follows, dated by
 * its LastModified with priority 0.5. Both kinds use daily as the change frequency.
 */
using System;
using System.Collections.Generic;
using System.Web.Mvc;
using System.Xml;
using EC.Extensions;
using EC.Models;

namespace EC.Controllers
{
    public class SitemapActionResult : ActionResult
    {
        private readonly string siteUrl;
        private readonly List<Page> pages;

        public SitemapActionResult(string siteUrl, List<Page> pages)
        {
            this.siteUrl = siteUrl;
            this.pages = pages;
        }

        public override void ExecuteResult(ControllerContext context)
        {
            context.HttpContext.Response.ContentType = "text/xml";
            // The writer wraps the response's output writer, so the XML goes straight into the
            // response body.
            using (var writer = XmlWriter.Create(context.HttpContext.Response.Output))
            {
                writer.WriteStartElement("urlset", "http://www.sitemaps.org/schemas/sitemap/0.9");
                writer.WriteStartElement("url");
                writer.WriteElementString("loc", siteUrl);
                // Uses the server's local date, in the yyyy-MM-dd form the sitemap format accepts.
                writer.WriteElementString("lastmod", DateTime.Now.ToString("yyyy-MM-dd"));
                writer.WriteElementString("changefreq", "daily");
                writer.WriteElementString("priority", "1.0");
                writer.WriteEndElement();

                // A slug starting with "/", such as "/about", is built as a static page URL; any
                // other slug, such as "my-post", is combined with the page's Published value. Both
                // helpers are called with a null first argument. Entries follow the list's order.
                foreach (Page page in pages)
                {
                    // Each entry is the address the site's own pages give the post or page.
                    string pageUrl = page.Slug.StartsWith("/") ? UrlHelpersExtensions.GetStaticPageUrl(null, page.Slug)
                        : UrlHelpersExtensions.GetSlugUrl(null, page.Published, page.Slug);
                    writer.WriteStartElement("url");
                    writer.WriteElementString("loc", pageUrl);
                    writer.WriteElementString("lastmod", page.LastModified.ToString("yyyy-MM-dd"));
                    writer.WriteElementString("changefreq", "daily");
                    writer.WriteElementString("priority", "0.5");
                    writer.WriteEndElement();
                }
                // Closes urlset, the root element.
                writer.WriteEndElement();
                writer.Flush();
                writer.Close();
            }
        }
    }
}
