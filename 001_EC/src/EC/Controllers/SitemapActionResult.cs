using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Mvc;
using System.Xml;
using EC.Models;

namespace EC.Controllers
{
    /// <summary>
    /// Writes a sitemaps.org XML sitemap: the home page first, then one entry per page.
    /// </summary>
    public class SitemapActionResult : ActionResult
    {
        private readonly string siteUrl;
        private readonly List<Page> pages;
        private readonly string urlSlugFormat;
        private readonly string urlSuffix;

        /// <summary>
        /// urlSlugFormat uses the {siteurl}, {year}, {month}, {day} and {slug} tokens.
        /// </summary>
        public SitemapActionResult(string siteUrl, List<Page> pages, string urlSlugFormat, string urlSuffix)
        {
            this.siteUrl = siteUrl;
            this.pages = pages;
            this.urlSlugFormat = urlSlugFormat;
            this.urlSuffix = urlSuffix;
        }

        public override void ExecuteResult(ControllerContext context)
        {
            context.HttpContext.Response.ContentType = "text/xml";
            using (var writer = XmlWriter.Create(context.HttpContext.Response.Output))
            {
                writer.WriteStartElement("urlset", "http://www.sitemaps.org/schemas/sitemap/0.9");
                writer.WriteStartElement("url");
                writer.WriteElementString("loc", siteUrl);
                // The home page always reports today's date as lastmod, using server local time.
                writer.WriteElementString("lastmod", DateTime.Now.ToString("yyyy-MM-dd"));
                writer.WriteElementString("changefreq", "daily");
                writer.WriteElementString("priority", "1.0");
                writer.WriteEndElement();

                foreach (Page page in pages)
                {
                    // The whole format is lower-cased before the tokens are replaced, so the
                    // tokens match in any case. Month and day are not zero-padded:
                    // "{siteurl}/{year}/{month}/{slug}" with a 2011-03-05 page "intro" gives
                    // "site/2011/3/intro" plus the suffix.
                    string pageUrl = urlSlugFormat.ToLower().Replace("{siteurl}", siteUrl)
                        .Replace("{year}", page.Published.Year.ToString(CultureInfo.InvariantCulture))
                        .Replace("{month}", page.Published.Month.ToString(CultureInfo.InvariantCulture))
                        .Replace("{day}", page.Published.Day.ToString(CultureInfo.InvariantCulture))
                        .Replace("{slug}", page.Slug) + urlSuffix;
                    writer.WriteStartElement("url");
                    writer.WriteElementString("loc", pageUrl);
                    writer.WriteElementString("lastmod", page.LastModified.ToString("yyyy-MM-dd"));
                    writer.WriteElementString("changefreq", "daily");
                    writer.WriteElementString("priority", "0.5");
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.Flush();
                writer.Close();
            }
        }
    }
}
