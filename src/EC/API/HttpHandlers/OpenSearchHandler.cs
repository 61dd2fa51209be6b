/*
 * Serves an OpenSearch 1.1 description document as indented XML, built from the site title,
 * description and URL held in the site settings. The constructor pulls the unit of work from the
 * static composition resolver. ProcessRequest writes the document straight to the response output
 * stream, then sets UTF-8 text/xml headers and a 30-day cache lifetime.
 */
using System;
using System.Text;
using System.Web;
using System.Xml;
using EC.Composition;
using EC.Data;
using EC.Models;

namespace EC.API.HttpHandlers
{
    /// <summary>
    /// Open search handler
    /// </summary>
    public class OpenSearchHandler : IHttpHandler
    {
        private readonly IECUnitOfWork unitOfWork;
        public OpenSearchHandler()
        {
            unitOfWork = CompositionDependencyResolver.StaticFactory.GetService(typeof(IECUnitOfWork)) as IECUnitOfWork;
        }

        #region IHttpHandler Members

        public bool IsReusable
        {
            // False makes ASP.NET create a new handler, and so resolve a new unit of work, for
            // each request.
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            var settings = new XmlWriterSettings {Indent = true};
            using (XmlWriter writer = XmlWriter.Create(context.Response.OutputStream, settings))
            {
                writer.WriteStartDocument();

                writer.WriteStartElement("OpenSearchDescription", "http://a9.com/-/spec/opensearch/1.1/");

                writer.WriteAttributeString("xmlns", "http://a9.com/-/spec/opensearch/1.1/");
                writer.WriteElementString("ShortName", unitOfWork.SiteSettingRepository[SiteSettingKey.SiteTitle]);
                writer.WriteElementString("Description", unitOfWork.SiteSettingRepository[SiteSettingKey.SiteDescription]);

                writer.WriteStartElement("Image");
                writer.WriteAttributeString("height", "16");
                writer.WriteAttributeString("width", "16");
                writer.WriteAttributeString("type", "image/vnd.microsoft.icon");
                // SiteUrl is used as given with "/Content/favicon.ico" appended, so a value ending
                // in a slash yields a double slash in the icon URL.
                writer.WriteValue(string.Format("{0}/Content/favicon.ico", unitOfWork.SiteSettingRepository[SiteSettingKey.SiteUrl]));
                writer.WriteEndElement();

                writer.WriteStartElement("Url");
                writer.WriteAttributeString("type", "text/html");
                // The doubled braces escape string.Format, so the template keeps the literal
                // {searchTerms} placeholder that OpenSearch clients replace with the query.
                writer.WriteAttributeString("template",
                                            string.Format("{0}/Blog/Search?searchKey={{searchTerms}}", unitOfWork.SiteSettingRepository[SiteSettingKey.SiteUrl]));
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
            context.Response.ContentEncoding = Encoding.UTF8;
            context.Response.ContentType = "text/xml";
            context.Response.Charset = "UTF-8";
            context.Response.Cache.SetValidUntilExpires(true);
            context.Response.Cache.SetExpires(DateTime.Now.AddDays(30));
            context.Response.Cache.SetETag(Guid.NewGuid().ToString());
        }

        #endregion
    }
}
