using System.Text;
using System.Web;
using System.Xml;
using EC.Composition;
using EC.Data;
using EC.Models;

namespace EC.API.HttpHandlers
{
    /// <summary>
    /// Handles RSD requests
    /// </summary>
    public class RsdHandler : IHttpHandler
    {
        private readonly IECUnitOfWork unitOfWork;

        /// <summary>
        /// Initializes a new instance of the <see cref="RsdHandler"/> class.
        /// </summary>
        public RsdHandler()
        {
            // Resolved once per request, since IsReusable is false and each request builds a new
            // handler.
            unitOfWork = CompositionDependencyResolver.StaticFactory.GetService(typeof(IECUnitOfWork)) as IECUnitOfWork;
        }

        /// <summary>
        /// Gets a value indicating whether another request can use the <see cref="T:System.Web.IHttpHandler" /> instance.
        /// </summary>
        /// <returns>
        /// true if the <see cref="T:System.Web.IHttpHandler" /> instance is reusable; otherwise, false.
        /// </returns>
        public bool IsReusable
        {
            get { return false; }
        }


        /// <summary>
        /// Processes the request.
        /// </summary>
        /// <param name="context">The context.</param>
        public void ProcessRequest(HttpContext context)
        {
            // The content type must be set before any bytes go to the output stream.
            context.Response.ContentType = "text/xml";

            // Disposing the writer also closes the response output stream, so nothing may be
            // written after this block.
            using (var writer = new XmlTextWriter(context.Response.OutputStream, Encoding.UTF8))
            {
                writer.Formatting = System.Xml.Formatting.Indented;

                writer.WriteStartDocument();

                writer.WriteStartElement("rsd");
                writer.WriteAttributeString("version", "1.0");

                writer.WriteStartElement("service");

                writer.WriteElementString("engineName", "1.0");
                writer.WriteElementString("engineLink", "http://blog-engine.example/");
                // The same SiteUrl setting serves as the home page link, the API link base and the
                // blog id.
                writer.WriteElementString("homePageLink", unitOfWork.SiteSettingRepository[SiteSettingKey.SiteUrl]);

                writer.WriteStartElement("apis");

                writer.WriteStartElement("api");
                writer.WriteAttributeString("name", "MetaWeblog");
                writer.WriteAttributeString("preferred", "true");
                // Without a trailing slash in SiteUrl this gives ".../metaweblog.axd"; with one,
                // the path gets a double slash.
                writer.WriteAttributeString("apiLink", string.Format("{0}/metaweblog.axd", unitOfWork.SiteSettingRepository[SiteSettingKey.SiteUrl]));
                writer.WriteAttributeString("blogID", unitOfWork.SiteSettingRepository[SiteSettingKey.SiteUrl]);

                writer.WriteEndElement(); // api

                writer.WriteEndElement(); // apis

                writer.WriteEndElement(); // service

                writer.WriteEndElement(); // rsd

                // Closes any elements still open, so the document stays well formed.
                writer.WriteEndDocument();
            }
        }
    }
}
