// Stand-in for the reCAPTCHA MVC library (its challenge comes from a remote Google service that
// cannot be reached here). The helper shows a small sum as the challenge; the validator checks
// the posted answer against the challenge issued to this visitor and sets the action parameter
// "captchaValid". A challenge can be answered by everyone who was served it (a cached page
// serves it to many) until it expires.
using System;
using System.Web;
using System.Web.Caching;
using System.Web.Mvc;

namespace Recaptcha
{
    public static class RecaptchaControlMvc
    {
        private static readonly Random Random = new Random();

        public static string PublicKey { get; set; }

        public static string PrivateKey { get; set; }

        public static MvcHtmlString GenerateCaptcha(this HtmlHelper helper)
        {
            int first, second;
            lock (Random)
            {
                first = Random.Next(1, 10);
                second = Random.Next(1, 10);
            }
            var challenge = Guid.NewGuid().ToString("N");
            HttpRuntime.Cache.Insert(CacheKey(challenge), (first + second).ToString(), null, DateTime.Now.AddMinutes(20), Cache.NoSlidingExpiration);
            return MvcHtmlString.Create(string.Format(
                "<div class=\"captcha\"><label for=\"recaptcha_response_field\">{0} + {1} =</label> " +
                "<input type=\"hidden\" name=\"recaptcha_challenge_field\" value=\"{2}\" />" +
                "<input type=\"text\" id=\"recaptcha_response_field\" name=\"recaptcha_response_field\" autocomplete=\"off\" /></div>",
                first, second, challenge));
        }

        internal static bool Validate(string challenge, string response)
        {
            if (string.IsNullOrEmpty(challenge))
                return false;
            var answer = HttpRuntime.Cache.Get(CacheKey(challenge)) as string;
            return answer != null && answer == (response ?? string.Empty).Trim();
        }

        private static string CacheKey(string challenge)
        {
            return "#recaptcha#" + challenge;
        }
    }

    public class CaptchaValidatorAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            var form = filterContext.HttpContext.Request.Form;
            filterContext.ActionParameters["captchaValid"] =
                RecaptchaControlMvc.Validate(form["recaptcha_challenge_field"], form["recaptcha_response_field"]);
        }
    }
}
