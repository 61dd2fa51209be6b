using System.IO;
using System.ServiceModel.Syndication;
using System.Text;
using System.Web.Mvc;
using System.Xml;

namespace EC.Controllers
{
    /// <summary>
    /// A XML feed result
    /// </summary>
    public class SyndicationFeedResult : ContentResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SyndicationFeedResult" /> class.
        /// </summary>
        /// <param name="feed">The feed to render</param>
        public SyndicationFeedResult(SyndicationFeed feed)
        {
            // The XML is buffered in memory and stored as a string, so the result can be run more
            // than once.
            using (var mStream = new MemoryStream())
            {
                using (var writer = new XmlTextWriter(mStream, Encoding.UTF8))
                {
                    feed.SaveAsRss20(writer);
                    // Flush before rewinding, or text still held in the writer would be missing
                    // from the content.
                    writer.Flush();

                    mStream.Position = 0;
                    // StreamReader detects the UTF-8 byte-order mark and skips it, so the mark
                    // does not appear in Content.
                    Content = new StreamReader(mStream).ReadToEnd();
                    ContentType = "application/rss+xml";
                }
            }


        }
    }
}
