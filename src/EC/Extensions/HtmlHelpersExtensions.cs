/*
 * Razor view helpers: one reads the UI theme name from session with a fallback, and the other
 * HTML-decodes a string.
 */
using System.Web;
using System.Web.Mvc;

namespace EC.Extensions
{
    public static class HtmlHelpersExtensions
    {
        public static string GetCurrentTheme(this HtmlHelper html)
        {
            if (html.ViewContext.HttpContext.Session != null)
            {
                // Stores the default on first read; without a session, the default is returned and
                // nothing is stored.
                if (html.ViewContext.HttpContext.Session["Theme"] == null)
                    html.ViewContext.HttpContext.Session["Theme"] = "Vista";
                return html.ViewContext.HttpContext.Session["Theme"].ToString();
            }
            return "Vista";
        }

        public static string Decode(this HtmlHelper html, string htmlEncodedString)
        {
            return HttpUtility.HtmlDecode(htmlEncodedString);
        }
    }
}
