/*
 * Serves the public side of a blog over MVC: single pages found by slug or by date, paged post
 * lists (all posts, by tag, by month, by text search), a comment form and a contact form. Each
 * request reads its settings, such as page size, layout name and mail server, through the injected
 * unit of work's site-setting repository. The list actions count the matching published pages,
 * fetch one slice of them newest first, keep only published comments, and pass both to
 * DynamicPages, which works out the paging and renders one shared view. The single-page actions
 * end in DynamicPage in the same way. Comment and contact posts build a MailViewModel, which
 * SendMailWithMailView renders through the "Mail" partial and sends by SMTP.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Web.Mvc;
using EC.Extensions;
using EC.Models;
using EC.ViewModels;
using Elmah;
using Recaptcha;
using UrlHelper = System.Web.Mvc.UrlHelper;
using System.Linq.Expressions;
using EC.Data;
using Telerik.Web.Mvc.Extensions;

namespace EC.Controllers
{
    /// <summary>
    /// With the NonShared creation policy, MEF builds a new controller for each request of this
    /// export, so the unitOfWork field is never handed to a second instance.
    /// </summary>
    [Export, PartCreationPolicy(CreationPolicy.NonShared)]
    public class BlogController : Controller
    {
        /// <summary>
        /// All repositories and settings come from this one unit of work; it is the only state the
        /// controller keeps beyond what MVC provides.
        /// </summary>
        readonly IECUnitOfWork unitOfWork;

        [ImportingConstructor]
        public BlogController(IECUnitOfWork unitOfWork)
        {
            this.unitOfWork = unitOfWork;
            // The reCAPTCHA keys are static, so each time a controller is constructed it
            // overwrites them for the whole application with the current setting values.
            RecaptchaControlMvc.PrivateKey = unitOfWork.SiteSettingRepository[SiteSettingKey.RecaptchaPrivateKey];
            RecaptchaControlMvc.PublicKey = unitOfWork.SiteSettingRepository[SiteSettingKey.RecaptchaPublicKey];
        }

        /// <summary>
        /// Callers must have loaded Tags, Comments and Layout and already filtered the comments.
        /// The title reads as "site title | page title".
        /// </summary>
        public ActionResult DynamicPage(Page page)
        {
            ViewBag.Description = unitOfWork.SiteSettingRepository[SiteSettingKey.SiteDescription];
            ViewBag.SiteTitle = string.Format("{0} | {1}", unitOfWork.SiteSettingRepository[SiteSettingKey.SiteTitle], page.Title);
            return View("DynamicPage", page);
        }

        public ActionResult DynamicPageSlug(string pageSlug)
        {
            try
            {
                pageSlug = GetRawSlug(pageSlug);
                // The slug matches whole, with the leading "/" that DynamicPageRoute hands on or
                // without it, as the {pageSlug} route hands it on. First throws when nothing
                // matches, and the catch below turns that into the first page of the post list.
                var page = unitOfWork.PageRepository.Get(c => c.Tags, c => c.Comments, c => c.Layout).First(
                        c =>
                        (c.Slug == pageSlug || c.Slug == "/" + pageSlug) && c.Published < DateTime.Now && c.IsPublish);
                // The filtered list replaces the loaded collection for rendering, so only
                // published comments reach the view.
                page.Comments = page.Comments.Where(l => l.IsPublished).ToList();
                return DynamicPage(page);
            }
            catch (Exception ex)
            {
                // Any failure is logged to ELMAH and answered with the first page of the post list
                // instead of an error page. This covers a missing page as well as a bad setting
                // value.
                ErrorSignal.FromCurrentContext().Raise(ex);
                return BlogPosts(1);
            }
        }

        /// <summary>
        /// The rendered result is cached for 30 seconds, so a newly published page can take that
        /// long to appear.
        /// </summary>
        [OutputCache(Duration = 30)]
        public ActionResult BlogPost(int year, int? month, int? day, string slug)
        {
            // Month and day are optional: a null value matches any month or day, so year 2012 with
            // no month matches the slug anywhere in that year. Unlike DynamicPageSlug, the slug
            // must match exactly, with no leading "/" variant.
            slug = GetRawSlug(slug);
            var pageCount =
                unitOfWork.PageRepository.Get().Count(
                    c =>
                    c.Published.Year == year && (c.Published.Month == month || month == null) &&
                    (c.Published.Day == day || day == null) && c.Slug == slug && c.Published < DateTime.Now &&
                    c.IsPublish);

            // Only a single match is rendered. Zero matches, or several pages with this slug in
            // the period, send the reader to Search with the slug as the search term. This keeps
            // First below from picking one of several pages arbitrarily.
            if (pageCount != 1)
            {
                return RedirectToAction("Search", new { searchKey = slug });
            }

            // This is the same predicate as the count, now loading Tags, Comments and Layout. A
            // count of exactly one is why First is expected to find the page.
            var page =
                unitOfWork.PageRepository.Get(c => c.Tags, c => c.Comments, c => c.Layout).First(
                    c =>
                    c.Published.Year == year && (c.Published.Month == month || month == null) &&
                    (c.Published.Day == day || day == null) && c.Slug == slug && c.Published < DateTime.Now &&
                    c.IsPublish);
            page.Comments = page.Comments.Where(l => l.IsPublished).ToList();
            return DynamicPage(page);
        }

        /// <summary>
        /// count is the total number of matching pages, while pages holds only the current slice.
        /// paging is the route prefix that the view extends with page numbers.
        /// </summary>
        public ActionResult DynamicPages(List<Page> pages, int count, int pageNo, int pageSize, string paging, string filter)
        {
            ViewBag.Description = unitOfWork.SiteSettingRepository[SiteSettingKey.SiteDescription];
            var defaultLayoutName = unitOfWork.SiteSettingRepository[SiteSettingKey.DefaultLayoutName];
            // First throws when no layout carries the configured default name, and nothing here
            // catches it.
            var layout = unitOfWork.LayoutRepository.Get().First(c => c.Name == defaultLayoutName);
            var urlSuffix = unitOfWork.SiteSettingRepository[SiteSettingKey.UrlSuffix];

            // Rounds up: a count of 21 with a pageSize of 10 gives 3 pages, and a count of 0 gives
            // 0. pageSize must not be zero, because decimal division by zero throws.
            var pageCount = (int)Math.Ceiling((decimal)count / pageSize);

            // ShowNext recomputes the same total: on page 2 of 3 it is true, and on page 3 it is
            // false. A null or empty filter leaves FilterDescription null. Otherwise it reads like
            // "filter - Page 2 / 3", using the localized word for page.
            return View("DynamicPages", new DynamicPagesViewModel
                                            {
                                                Pages = pages,
                                                Layout = layout,
                                                ShowPrevious = pageNo > 1,
                                                TotalPage = pageCount,
                                                CurrentPage = pageNo,
                                                ShowNext = (int)Math.Ceiling((decimal)count / pageSize) > pageNo,
                                                Paging =
                                                    paging + urlSuffix,
                                                FilterDescription =
                                                    string.IsNullOrEmpty(filter)
                                                    ? null
                                                    : filter + " - " + EC.Properties.ModelLocalization.Page + pageNo + " / " + pageCount
                                            });
        }

        public ActionResult TagPosts(string tagSlug, int pageNo = 1)
        {
            tagSlug = GetRawSlug(tagSlug);
            // The setting must parse as an int, or int.Parse throws.
            var pageSize = int.Parse(unitOfWork.SiteSettingRepository[SiteSettingKey.NumberOfVisiblePageInWeb]);
            // First throws when no tag has this slug, so an unknown tag slug does not reach the
            // list.
            var tagName = unitOfWork.TagRepository.Get().Where(c => c.TagSlug == tagSlug).Select(c => c.TagName).First();
            ViewBag.SiteTitle = string.Format("{0} | {1}", unitOfWork.SiteSettingRepository[SiteSettingKey.SiteTitle], tagName);
            // The count uses the same filter as the paged query below, so the page total and the
            // slices agree.
            var pageCount =
                unitOfWork.TagRepository.Get(c => c.Pages)
                .Where(t => t.TagSlug == tagSlug)
                .SelectMany(c => c.Pages)
                .Where(c => c.ShowPostList && c.IsPublish && c.Published < DateTime.Now).Count();
            // The Include calls after SelectMany load each page's own Tags and Comments. Skip and
            // Take pick the slice: pageNo 3 with a pageSize of 10 skips 30 and takes 10.
            var pages = unitOfWork.TagRepository.Get(c => c.Pages)
                .Where(t => t.TagSlug == tagSlug)
                .SelectMany(c => c.Pages)
                .Where(c => c.ShowPostList && c.IsPublish && c.Published < DateTime.Now)
                .AsQueryable().Include(c => c.Tags).Include(c => c.Comments)
                .OrderByDescending(c => c.Published).Skip(pageSize * (pageNo - 1)).Take(pageSize).ToList();

            // Each runs the lambda on every page in the slice, so only published comments are
            // shown.
            pages.Each(c => c.Comments = c.Comments.Where(l => l.IsPublished).ToList());
            return DynamicPages(pages,
                                pageCount, pageNo, pageSize, "category/" + tagSlug,
                                string.Format(EC.Properties.ModelLocalization.TagArchive, tagName));
        }

        //
        // GET: /Blog/BlogPosts
        public ActionResult BlogPosts(int pageNo = 1)
        {
            // The page size comes from the same setting that TagPosts, BlogPostArchives and Search
            // use, so every list pages alike.
            var pageSize = int.Parse(unitOfWork.SiteSettingRepository[SiteSettingKey.NumberOfVisiblePageInWeb]);
            var pageCount =
                unitOfWork.PageRepository.Get().Count(c => c.ShowPostList && c.IsPublish && c.Published < DateTime.Now);
            // Ordering before Where still yields the newest posts first; only posts marked
            // ShowPostList, published and dated in the past are listed.
            var pages = unitOfWork.PageRepository.Get(c => c.Tags, c => c.Comments).OrderByDescending(c => c.Published).Where(
                    c => c.ShowPostList && c.IsPublish && c.Published < DateTime.Now).Skip(pageSize * (pageNo - 1)).Take(pageSize).ToList();

            pages.Each(c => c.Comments = c.Comments.Where(l => l.IsPublished).ToList());
            // The archive caption appears only from page 2 on. On page 1 the empty string makes
            // DynamicPages leave FilterDescription null.
            return DynamicPages(pages,
                                pageCount, pageNo, pageSize, "page",
                                pageNo > 1 ? EC.Properties.ModelLocalization.PostArchive : string.Empty);
        }

        public ActionResult BlogPostArchives(int year, int month, int pageNo = 1)
        {
            var pageSize = int.Parse(unitOfWork.SiteSettingRepository[SiteSettingKey.NumberOfVisiblePageInWeb]);
            // Unlike BlogPost, the month here is required and must match exactly.
            var pageCount =
                unitOfWork.PageRepository.Get().Count(c => c.Published.Year == year && c.Published.Month == month && c.Published < DateTime.Now && c.ShowPostList && c.IsPublish);
            var pages = unitOfWork.PageRepository.Get(c => c.Tags, c => c.Comments).OrderByDescending(c => c.Published).Where(
                    c =>
                    c.ShowPostList && c.IsPublish && c.Published.Year == year && c.Published.Month == month && c.Published < DateTime.Now).Skip(pageSize * (pageNo - 1)).Take(pageSize).ToList();
            pages.Each(c => c.Comments = c.Comments.Where(l => l.IsPublished).ToList());
            // The paging prefix looks like "archive/2012/5", without zero padding.
            return DynamicPages(pages,
                                pageCount, pageNo, pageSize,
                                "archive/" + year + "/" + month + "",
                                string.Format(EC.Properties.ModelLocalization.DateArchive, year + " / " + month));
        }

        public ActionResult Search(string searchKey, int pageNo = 1)
        {
            // A missing or empty key shows the first page of all posts instead of an empty result.
            if (string.IsNullOrEmpty(searchKey))
            {
                return RedirectToAction("BlogPosts");
            }

            var pageSize = int.Parse(unitOfWork.SiteSettingRepository[SiteSettingKey.NumberOfVisiblePageInWeb]);
            // Contains runs against the raw ContentHtml, so text inside markup also counts as a
            // match. The ordering has no effect on the count.
            var pageCount =
                unitOfWork.PageRepository.Get().OrderByDescending(c => c.Published).Count(
                    c =>
                    c.ShowPostList && c.IsPublish && c.ContentHtml.Contains(searchKey) && c.Published < DateTime.Now);
            var pages = unitOfWork.PageRepository.Get(c => c.Tags, c => c.Comments).OrderByDescending(c => c.Published).Where(
                    c =>
                    c.ShowPostList && c.IsPublish && c.ContentHtml.Contains(searchKey) && c.Published < DateTime.Now).Skip(pageSize * (pageNo - 1)).Take(pageSize).ToList();
            pages.Each(c => c.Comments = c.Comments.Where(l => l.IsPublished).ToList());
            return DynamicPages(pages,
                                pageCount, pageNo, pageSize, "search/" + searchKey,
                                string.Format(EC.Properties.ModelLocalization.SearchResults, searchKey));
        }

        //
        // GET: /Blog/Error
        public ActionResult Error(string url)
        {
            return View();
        }

        /// <summary>
        /// This can be rendered only from inside another view as a child action. It shows an empty
        /// comment form bound to the given page id.
        /// </summary>
        [ChildActionOnly]
        public ActionResult NewComment(long pageId)
        {
            return PartialView(new NewCommentViewModel
            {
                PageId = pageId,
                Comment = new Comment()
            });
        }

        /// <summary>
        /// CaptchaValidator supplies captchaValid from the posted reCAPTCHA answer.
        /// </summary>
        [HttpPost, CaptchaValidator]
        public ActionResult NewComment(NewCommentViewModel viewModel, bool? captchaValid)
        {
            // Only an explicit false rejects the comment. The form then comes back empty with the
            // invalid-captcha message and the same page id.
            if (captchaValid.HasValue && !captchaValid.Value)
            {
                return PartialView(new NewCommentViewModel
                                       {
                                           PageId = viewModel.PageId,
                                           Comment = new Comment(),
                                           Message = EC.Properties.ModelLocalization.NewComment_Invalid
                                       });
            }

            // A form that does not validate (a mistyped email, say) could not be stored: it is
            // shown again with its messages.
            if (!ModelState.IsValid)
            {
                return PartialView(viewModel);
            }

            // This fetches only the slug and title needed for the alert mail. First throws if the
            // page id does not exist, before anything is stored.
            var page =
                unitOfWork.PageRepository.Get().Where(
                    c => c.PageId == viewModel.PageId).Select(c => new
                    {
                        c.Slug,
                        c.Title
                    }).First();
            // The page id comes from the view model, not from anything posted on the comment
            // itself.
            viewModel.Comment.PageId = viewModel.PageId;
            // Publication state is reset to the default of a new Comment, so whatever the form
            // posted for it is discarded.
            viewModel.Comment.IsPublished = new Comment().IsPublished;
            unitOfWork.CommentRepository.Create(viewModel.Comment);
            // The comment is saved before any mail is attempted. Send errors are caught inside
            // SendMailWithMailView and do not undo the save.
            unitOfWork.Save();
            // bool.Parse accepts only "true" or "false" (in any case). Any other value throws
            // after the comment is already saved.
            var sendAlertMail = bool.Parse(unitOfWork.SiteSettingRepository[SiteSettingKey.SendAlertMailOnNewComment]);
            if (sendAlertMail)
            {
                SendAlertMail(unitOfWork.SiteSettingRepository[SiteSettingKey.CommentAlertEMail], viewModel.Comment.CommentHtml + Environment.NewLine, page.Slug, page.Title);
            }
            return PartialView(new NewCommentViewModel
            {
                PageId = viewModel.PageId,
                Comment = new Comment(),
                Message = EC.Properties.ModelLocalization.NewComment_Sended
            });
        }

        public ActionResult Contact()
        {
            ViewBag.Status = string.Empty;
            ViewBag.ContactMessage = unitOfWork.SiteSettingRepository[SiteSettingKey.ContactMessage];
            return View(new ContactViewModel());
        }

        [HttpPost, CaptchaValidator]
        public ActionResult Contact(ContactViewModel viewModel, bool? captchaValid)
        {
            // Mail is sent only when the model is valid and the captcha result is present and
            // true. Otherwise the form is shown again with what was entered.
            if (ModelState.IsValid && captchaValid != null && captchaValid.Value)
            {
                // The mail goes from the site's own address to the comment-alert address. The
                // visitor's name and email appear only at the start of the text, as "Name ( email
                // ) :".
                var mail = new MailViewModel
                               {
                                   From = unitOfWork.SiteSettingRepository[SiteSettingKey.Email],
                                   Message = viewModel.Name + " ( " + viewModel.Email + " ) : " + Environment.NewLine + viewModel.Message,
                                   PageTitle = EC.Properties.ModelLocalization.ContactViewTitle,
                                   PageUrl = unitOfWork.SiteSettingRepository[SiteSettingKey.SiteUrl],
                                   Subject = viewModel.Title,
                                   To = unitOfWork.SiteSettingRepository[SiteSettingKey.CommentAlertEMail]
                               };
                // Send failures are logged inside SendMailWithMailView, which answers whether the
                // mail went, and the reader sees that status.
                ViewBag.Status = SendMailWithMailView(mail)
                    ? EC.Properties.ModelLocalization.BlogController_Contact_Message_has_been_send
                    : EC.Properties.ModelLocalization.Fail;
            }
            // ViewBag does not carry over from the GET request, so the contact message is read
            // again here.
            ViewBag.ContactMessage = unitOfWork.SiteSettingRepository[SiteSettingKey.ContactMessage];
            return View(viewModel);
        }

        public bool SendMailWithMailView(MailViewModel viewModel)
        {
            ViewEngineResult viewEngine = null;
            // Each registered view engine is asked for the "Mail" partial in turn, and the first
            // one that returns a view wins.
            foreach (IViewEngine engines in ViewEngines.Engines)
            {
                viewEngine = engines.FindPartialView(this.ControllerContext, "Mail", false);

                if (viewEngine.View != null)
                {
                    break;
                }
            }

            // viewEngine stays null when no engines are registered. Both that case and a view that
            // was not found are logged and reported as false.
            if (viewEngine == null || viewEngine.View == null)
            {
                ErrorSignal.FromCurrentContext().Raise(new Exception("Mail view not found."));
                return false;
            }

            // The message is built before the try, so an address that MailMessage or MailAddress
            // rejects throws to the caller instead of returning false.
            var message = new MailMessage(viewModel.From, viewModel.To)
                              {
                                  Subject = viewModel.Subject,
                                  Body = RenderViewAsString(viewEngine.View, viewModel),
                                  BodyEncoding = Encoding.UTF8,
                                  IsBodyHtml = true,
                                  From = new MailAddress(viewModel.From)
                              };

            var client = new SmtpClient();
            try
            {
                // The settings are read inside the try, so an unparsable port or SSL flag is
                // logged and answered with false, like a send failure.
                client.Host = unitOfWork.SiteSettingRepository[SiteSettingKey.EmailHost];
                client.Port = int.Parse(unitOfWork.SiteSettingRepository[SiteSettingKey.EmailPort]);
                client.EnableSsl = bool.Parse(unitOfWork.SiteSettingRepository[SiteSettingKey.EmailEnableSsl]);
                client.Credentials = new NetworkCredential(unitOfWork.SiteSettingRepository[SiteSettingKey.EmailUserName], unitOfWork.SiteSettingRepository[SiteSettingKey.EmailUserPassword]);
                client.Send(message);
                return true;
            }
            catch (Exception exception)
            {
                ErrorSignal.FromCurrentContext().Raise(exception);
                return false;
            }
            finally
            {
                // Both the message and the client are released whether the send succeeded or
                // failed.
                message.Dispose();
                client.Dispose();
            }
        }

        private void SendAlertMail(string to, string comment, string slug, string title)
        {
            // The page is looked up again only for its Published date, which GetSlugUrl needs to
            // build the link in the alert.
            var page = unitOfWork.PageRepository.Get().First(x => x.Slug == slug);
            var viewModel = new MailViewModel
            {
                From = unitOfWork.SiteSettingRepository[SiteSettingKey.Email],
                Message = comment,
                PageTitle = title,
                PageUrl = UrlHelpersExtensions.GetSlugUrl(null, page.Published, slug, string.Empty),
                Subject = unitOfWork.SiteSettingRepository[SiteSettingKey.CommentAlertMailSubject],
                To = to
            };

            // The result is ignored here, because a failure has already been logged inside
            // SendMailWithMailView.
            SendMailWithMailView(viewModel);
        }

        private string RenderViewAsString(IView view, MailViewModel model)
        {
            using (StringWriter writer = new StringWriter())
            {
                // The controller's own ViewData is borrowed: its model is swapped for the mail
                // model during rendering and restored afterwards.
                var tmpModel = ViewData.Model;
                ViewData.Model = model;
                ViewContext viewContext = new ViewContext(ControllerContext, view, ViewData, TempData, writer);
                view.Render(viewContext, writer);
                ViewData.Model = tmpModel;

                // The whole rendered view, written into the StringWriter, becomes the mail body.
                return writer.GetStringBuilder().ToString();
            }
        }

        private string GetRawSlug(string slug)
        {
            var useHttpInSlugAddress = bool.Parse(unitOfWork.SiteSettingRepository[SiteSettingKey.UseHttpInSlugAddress]);
            return useHttpInSlugAddress && slug.StartsWith("http") ? slug.Replace("http://", string.Empty).Replace("https://", string.Empty) : slug;
        }
    }
}
