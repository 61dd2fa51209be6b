/*
 * Tests the blog's comment and contact actions inside the test host: what each captcha outcome and
 * each model error leads to, what is stored with its history, and which mails are sent. Captcha
 * outcomes are made by solving the challenge that RecaptchaControlMvc renders and running the
 * answer through CaptchaValidatorAttribute, so the bool passed to an action is the one that filter
 * gives. Because actions are called directly, without model binding, model errors are produced by
 * running the model's validators by hand and adding them to ModelState. Mails go to SmtpListener,
 * a loopback SMTP server; Settings writes its host and port into the site settings, and then calls
 * ConfigurationProvider.DestoryCacheDependency, before an action runs. MailView stands in for the
 * mail's Razor view, so the mail body is one predictable line.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using EC.Controllers;
using EC.Data;
using EC.Data.Infrastructure;
using EC.Models;
using EC.Properties;
using EC.ViewModels;
using Recaptcha;
using Xunit;

namespace EC.Tests
{
    public class CommentTests
    {
        public CommentTests()
        {
            // ViewEngines.Engines is static, so MailView would be added again for every test
            // without the check; it goes first so that its "Mail" view is found before any other
            // engine's.
            TestSite.Install();
            // Razor views compile only inside a web host, so the mail body comes from MailView.
            if (!ViewEngines.Engines.OfType<MailView>().Any())
                ViewEngines.Engines.Insert(0, new MailView());
        }

        [Fact]
        public void RightAnswerStoresTheCommentUnpublishedWithItsHistory()
        {
            var pageId = TestSite.SeededPost().PageId;

            // The captcha result is passed as a bool, so Answer(true) stands for a correctly
            // solved challenge.
            var result = (PartialViewResult)TestSite.Controller<BlogController>("/Blog/NewComment").NewComment(NewComment(pageId, "stored"), Answer(true));

            Assert.Equal(ModelLocalization.NewComment_Sended, ((NewCommentViewModel)result.Model).Message);
            using (var unitOfWork = DependencyResolver.Current.GetService<IECUnitOfWork>())
            {
                var comment = unitOfWork.CommentRepository.Get().Single(c => c.CommentHtml == "stored");
                Assert.Equal(pageId, comment.PageId);
                // NewComment sets IsPublished to true in the model, yet the stored comment is
                // unpublished.
                Assert.False(comment.IsPublished);
                // The history row is found by its text and must point at the stored comment, with
                // the Create operation name as its value.
                var history = unitOfWork.CreateHistoryRepository<CommentHistory>().Get().Single(c => c.CommentHtml == "stored");
                Assert.Equal(comment.CommentId, history.CommentId);
                Assert.Equal(CrudOperation.Create.ToString(), history.Operation.Value);
            }
        }

        [Fact]
        public void WrongAnswerStoresNothingAndGivesTheInvalidMessage()
        {
            var result = (PartialViewResult)TestSite.Controller<BlogController>("/Blog/NewComment").NewComment(NewComment(TestSite.SeededPost().PageId, "refused"), Answer(false));

            Assert.Equal(ModelLocalization.NewComment_Invalid, ((NewCommentViewModel)result.Model).Message);
            using (var unitOfWork = DependencyResolver.Current.GetService<IECUnitOfWork>())
                Assert.False(unitOfWork.CommentRepository.Get().Any(c => c.CommentHtml == "refused"));
        }

        [Fact]
        public void InvalidFormIsShownAgainAndStoresNothing()
        {
            var model = NewComment(TestSite.SeededPost().PageId, "mistyped");
            // An address with no dot after the @; the validators run below are expected to refuse
            // it.
            model.Comment.Email = "reader@example";
            var controller = TestSite.Controller<BlogController>("/Blog/NewComment");
            var metadata = ModelMetadataProviders.Current.GetMetadataForType(() => model.Comment, typeof(Comment));
            foreach (var error in ModelValidator.GetModelValidator(metadata, controller.ControllerContext).Validate(null))
                controller.ModelState.AddModelError("Comment." + error.MemberName, error.Message);

            var result = (PartialViewResult)controller.NewComment(model, Answer(true));

            // The action gives back the very model it was passed, so the form can be shown again
            // as typed.
            Assert.Same(model, result.Model);
            using (var unitOfWork = DependencyResolver.Current.GetService<IECUnitOfWork>())
                Assert.False(unitOfWork.CommentRepository.Get().Any(c => c.CommentHtml == "mistyped"));
        }

        [Fact]
        public void WebAddressIsCheckedAtOnce()
        {
            // A long run of letters before a character that the pattern refuses.
            var comment = new Comment { UserName = "reader", Email = "reader@example.com", CommentHtml = "web", Web = "http://" + new string('a', 40) + "!" };
            var controller = TestSite.Controller<BlogController>("/Blog/NewComment");
            var metadata = ModelMetadataProviders.Current.GetMetadataForType(() => comment, typeof(Comment));

            // Only the Comment's own validators run, and exactly one error is expected, the one
            // for Web.
            var errors = ModelValidator.GetModelValidator(metadata, controller.ControllerContext).Validate(null).ToList();

            Assert.Equal(ModelLocalization.Comment_Web_You_need_to_fill_in_an_web_address, errors.Single().Message);
        }

        [Theory]
        [InlineData(false, 0)]
        [InlineData(true, 1)]
        public void AlertMailIsSentOnlyWhenSendAlertMailOnNewCommentIsTrue(bool send, int mails)
        {
            using (var listener = new SmtpListener())
            {
                Settings(listener, "SendAlertMailOnNewComment", send.ToString(), "CommentAlertEMail", "alert@example.com");

                // The captcha is passed as true directly; only the SendAlertMailOnNewComment
                // setting changes between the two cases.
                TestSite.Controller<BlogController>("/Blog/NewComment").NewComment(NewComment(TestSite.SeededPost().PageId, "alert " + send), true);

                Assert.Equal(mails, listener.Mails.Count);
                if (send)
                    Assert.Contains("To: alert@example.com", listener.Mails[0]);
            }
        }

        [Fact]
        public void ContactMailReachesTheListenerWithTheMailView()
        {
            using (var listener = new SmtpListener())
            {
                Settings(listener, "CommentAlertEMail", "author@example.com");
                var controller = TestSite.Controller<BlogController>("/Blog/Contact");

                // The challenge is solved correctly, and the mail goes to the CommentAlertEMail
                // address.
                controller.Contact(new ContactViewModel { Name = "Reader", Email = "reader@example.com", Title = "Hello", Message = "A question" }, Answer(true));

                Assert.Equal(ModelLocalization.BlogController_Contact_Message_has_been_send, controller.ViewBag.Status);
                var mail = listener.Mails.Single();
                Assert.Contains("To: author@example.com", mail);
                Assert.Contains("Subject: Hello", mail);
                // The body follows the first blank line after the headers and is Base64 of UTF-8
                // text; Trim drops the surrounding line breaks, and FromBase64String skips any
                // inside.
                var body = Encoding.UTF8.GetString(Convert.FromBase64String(mail.Substring(mail.IndexOf("\r\n\r\n")).Trim()));
                // MailView's format is title|URL|message: the title "Contact", the site root, then
                // the sender's name and email, a line break and the text.
                Assert.Equal("Contact|http://127.0.0.1|Reader ( reader@example.com ) : " + Environment.NewLine + "A question", body);
            }
        }

        [Fact]
        public void ContactWithAnInvalidFormShowsTheMessagesAndSendsNoMail()
        {
            using (var listener = new SmtpListener())
            {
                Settings(listener, "CommentAlertEMail", "author@example.com");
                var controller = TestSite.Controller<BlogController>("/Blog/Contact");
                // Name is left out, so the validators below give a Name error.
                var model = new ContactViewModel { Email = "reader@example.com", Title = "Hello", Message = "A question" };
                var metadata = ModelMetadataProviders.Current.GetMetadataForType(() => model, typeof(ContactViewModel));
                foreach (var error in ModelValidator.GetModelValidator(metadata, controller.ControllerContext).Validate(null))
                    controller.ModelState.AddModelError(error.MemberName, error.Message);

                controller.Contact(model, true);

                Assert.Equal(ModelLocalization.ContactViewModel_Name_You_need_to_fill_in_a_name, controller.ModelState["Name"].Errors.Single().ErrorMessage);
                // With model errors the action sets no status and no mail reaches the listener.
                Assert.Null(controller.ViewBag.Status);
                Assert.Empty(listener.Mails);
            }
        }

        private static NewCommentViewModel NewComment(long pageId, string text)
        {
            // IsPublished is set to true so that the test on stored comments can show the stored
            // comment ignores it.
            return new NewCommentViewModel { PageId = pageId, Comment = new Comment { UserName = "reader", Email = "reader@example.com", CommentHtml = text, IsPublished = true } };
        }

        private static void Settings(SmtpListener listener, params string[] keysAndValues)
        {
            using (var unitOfWork = DependencyResolver.Current.GetService<IECUnitOfWork>())
            {
                // EmailHost and EmailPort always point at the listener; the pairs that follow are
                // key, value, key, value, and a pair may override these two.
                var values = new Dictionary<string, string> { { "EmailHost", "127.0.0.1" }, { "EmailPort", listener.Port.ToString() } };
                for (var i = 0; i < keysAndValues.Length; i += 2)
                    values[keysAndValues[i]] = keysAndValues[i + 1];
                foreach (var value in values)
                    unitOfWork.SiteSettingRepository.Get().First(c => c.SettingKey == value.Key).SettingValue = value.Value;
                unitOfWork.Save();
            }
            // Called after saving, so the action that runs next sees the changed settings.
            ConfigurationProvider.DestoryCacheDependency();
        }

        /// <summary>What the captcha check gives for the right (or a wrong) sum to the challenge that the helper shows.</summary>
        private static bool Answer(bool right)
        {
            // Takes two single digits around " + " and the value attribute after them; .* is
            // greedy and . stops at line breaks, so it is the last value="…" on that line. For "3
            // + 4 = … value="abc"" the sum is 7: the right answer posts "7", the wrong one "8".
            var match = Regex.Match(RecaptchaControlMvc.GenerateCaptcha(null).ToString(), @"(\d) \+ (\d) =.*value=""(\w+)""");
            var sum = int.Parse(match.Groups[1].Value) + int.Parse(match.Groups[2].Value);
            return Validate(match.Groups[3].Value, (right ? sum : sum + 1).ToString());
        }

        /// <summary>What CaptchaValidator hands the action for a posted challenge and answer.</summary>
        private static bool Validate(string challenge, string answer)
        {
            // These are the form field names that the validator reads for the challenge and the
            // answer.
            var form = new NameValueCollection { { "recaptcha_challenge_field", challenge }, { "recaptcha_response_field", answer } };
            // ActionParameters starts empty, so the validator can add its "captchaValid" entry.
            var context = new ActionExecutingContext { HttpContext = new FormContext(form), ActionParameters = new Dictionary<string, object>() };
            new CaptchaValidatorAttribute().OnActionExecuting(context);
            return (bool)context.ActionParameters["captchaValid"];
        }

        /// <summary>
        /// Only Request is overridden; any other HttpContextBase member the filter touched would
        /// throw NotImplementedException, the base class's default.
        /// </summary>
        private sealed class FormContext : HttpContextBase
        {
            private readonly FormRequest request = new FormRequest();

            public FormContext(NameValueCollection form)
            {
                request.Posted = form;
            }

            public override HttpRequestBase Request { get { return request; } }
        }

        private sealed class FormRequest : HttpRequestBase
        {
            public NameValueCollection Posted;

            public override NameValueCollection Form { get { return Posted; } }
        }

        /// <summary>Renders the mail's model in place of Views/Blog/Mail.cshtml.</summary>
        private sealed class MailView : IViewEngine, IView
        {
            public ViewEngineResult FindPartialView(ControllerContext controllerContext, string partialViewName, bool useCache)
            {
                // Only the partial view "Mail" is found; every other name, and every full view, is
                // left to the other engines.
                return partialViewName == "Mail" ? new ViewEngineResult(this, this) : new ViewEngineResult(new string[0]);
            }

            public ViewEngineResult FindView(ControllerContext controllerContext, string viewName, string masterName, bool useCache)
            {
                return new ViewEngineResult(new string[0]);
            }

            public void ReleaseView(ControllerContext controllerContext, IView view)
            {
            }

            public void Render(ViewContext viewContext, TextWriter writer)
            {
                var mail = (MailViewModel)viewContext.ViewData.Model;
                // The mail body is written as title, page URL and message, joined by "|".
                writer.Write(mail.PageTitle + "|" + mail.PageUrl + "|" + mail.Message);
            }
        }

        /// <summary>An SMTP server on 127.0.0.1 that keeps the text of each mail it is given.</summary>
        private sealed class SmtpListener : IDisposable
        {
            /// <summary>
            /// Port 0 lets the operating system pick a free port, which Port reads back once the
            /// listener has started.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// One entry per DATA block: the header and body lines, each ended with CRLF.
            /// </summary>
            public readonly List<string> Mails = new List<string>();

            public SmtpListener()
            {
                listener.Start();
                // A background thread does not keep the process alive while it waits in
                // AcceptTcpClient.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

            /// <summary>
            /// Serves one connection at a time: the greeting is 220, each command line gets 250,
            /// DATA gets 354 and the lines up to a lone "." are stored, and QUIT or a closed stream
            /// ends the session with 221.
            /// </summary>
            private void Serve()
            {
                try
                {
                    while (true)
                        using (var client = listener.AcceptTcpClient())
                        {
                            var reader = new StreamReader(client.GetStream());
                            var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                            writer.WriteLine("220 127.0.0.1");
                            for (var line = reader.ReadLine(); line != null && !line.StartsWith("QUIT"); line = reader.ReadLine())
                            {
                                if (line.StartsWith("DATA"))
                                {
                                    writer.WriteLine("354 go on");
                                    var mail = new StringBuilder();
                                    for (line = reader.ReadLine(); line != "."; line = reader.ReadLine())
                                        mail.Append(line).Append("\r\n");
                                    Mails.Add(mail.ToString());
                                }
                                writer.WriteLine("250 OK");
                            }
                            writer.WriteLine("221 bye");
                        }
                }
                catch (SocketException)
                {
                    // Dispose stopped the listener.
                }
            }

            public void Dispose()
            {
                // Stopping the listener makes the waiting AcceptTcpClient throw SocketException,
                // which ends Serve.
                listener.Stop();
            }
        }
    }
}
