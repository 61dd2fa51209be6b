/*
 * Tests the public blog on the installed TestSite: the home list, paging, post and page addresses,
 * comments, tag and month archives, search with its OpenSearch description, the RSS feed, the
 * sitemap, slug URLs, the RSD document, the tag widgets and error handling. The constructor
 * installs the site and keeps the seeded post's slug. TestSite.Controller<T>(address) gives a
 * controller whose RouteData the tests compare with the action they call. Answer runs a handler or
 * result on a SimpleWorkerRequest and returns its text. PageAt follows an absolute link through
 * routing and the Invoker to the page it shows, so feed and sitemap links are checked end to end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Xml.Linq;
using EC.API.HttpHandlers;
using EC.Controllers;
using EC.Data;
using EC.Extensions;
using EC.Models;
using EC.ViewModels;
using Xunit;

namespace EC.Tests
{
    /// <summary>
    /// Reading the blog on the installed test site: pages, posts, tags, feeds and the widgets.
    /// </summary>
    public class ReadingTests
    {
        /// <summary>
        /// Slug of the post the install seeds; the list, tag, search and sitemap tests expect to
        /// find it.
        /// </summary>
        private readonly string postSlug;

        public ReadingTests()
        {
            TestSite.Install();
            postSlug = TestSite.SeededPost().Slug;
        }

        private static IECUnitOfWork UnitOfWork()
        {
            return DependencyResolver.Current.GetService<IECUnitOfWork>();
        }

        /// <summary>
        /// Casts a list action's ViewResult model; a redirect or partial result makes this throw
        /// InvalidCastException.
        /// </summary>
        private static DynamicPagesViewModel List(ActionResult result)
        {
            return (DynamicPagesViewModel)((ViewResult)result).Model;
        }

        /// <summary>What a request to page answers when write fills its response.</summary>
        private static string Answer(string page, Action<HttpContext> write)
        {
            var output = new StringWriter();
            // SimpleWorkerRequest writes the response body into output, and Flush pushes buffered
            // content there before it is read.
            var context = new HttpContext(new SimpleWorkerRequest(page, "", output));
            write(context);
            context.Response.Flush();
            // Any leading U+FEFF byte order mark is trimmed so the text begins with the XML
            // itself.
            return output.ToString().TrimStart('\uFEFF');
        }

        [Fact]
        public void HomeListsThePublishedPosts()
        {
            // The address is routed, so the "/" root must select the BlogPosts action.
            var controller = TestSite.Controller<BlogController>("/");
            Assert.Equal("BlogPosts", controller.RouteData.Values["action"]);

            var model = List(controller.BlogPosts());

            Assert.Contains(postSlug, model.Pages.Select(c => c.Slug));
            Assert.DoesNotContain("/custom-page", model.Pages.Select(c => c.Slug));
            Assert.Equal("Default Layout", model.Layout.Name);
            // The first page has no previous link, paging links use the "page" prefix, and the
            // plain home list has no filter heading.
            Assert.False(model.ShowPrevious);
            Assert.Equal("page", model.Paging);
            Assert.Null(model.FilterDescription);
        }

        [Fact]
        public void PagingRoundsThePageCountUp()
        {
            var controller = TestSite.Controller<BlogController>("/page/2");
            Assert.Equal("2", controller.RouteData.Values["pageNo"]);

            // With 21 items, page 2 and 10 per page, 21/10 = 2.1 rounds up to 3 pages, so page 2
            // has a page before and after it, and the heading gets " - Page 2 / 3".
            var model = List(controller.DynamicPages(new List<Page>(), 21, 2, 10, "page", "Post archive"));
            Assert.Equal(3, model.TotalPage);
            Assert.True(model.ShowPrevious);
            Assert.True(model.ShowNext);
            Assert.Equal("Post archive - Page 2 / 3", model.FilterDescription);

            // 20 items divide evenly into 2 pages, so page 2 is the last and ShowNext is false.
            model = List(controller.DynamicPages(new List<Page>(), 20, 2, 10, "page", ""));
            Assert.Equal(2, model.TotalPage);
            Assert.False(model.ShowNext);
        }

        [Fact]
        public void PostAddressShowsThePostWithItsTagsInItsLayout()
        {
            var published = UnitOfWork().PageRepository.Get().First(c => c.Slug == postSlug).Published;
            // Post addresses are /post/year/month/slug, with the month unpadded, as the int prints
            // it.
            var controller = TestSite.Controller<BlogController>("/post/" + published.Year + "/" + published.Month + "/" + postSlug);
            Assert.Equal("BlogPost", controller.RouteData.Values["action"]);

            // The post is shown through the DynamicPage view, with its layout and tags loaded on
            // the model.
            var result = (ViewResult)controller.BlogPost(published.Year, published.Month, null, postSlug);

            Assert.Equal("DynamicPage", result.ViewName);
            var page = (Page)result.Model;
            Assert.Equal("~/Views/Shared/_Layout.cshtml", page.Layout.LayoutPath);
            Assert.Equal("~/Content/Layout.css", page.Layout.CssPath);
            // The tags are sorted first so the check does not depend on the order the page's tags
            // come in.
            Assert.Equal(new[] { "bloging", "next step" }, page.Tags.Select(c => c.TagName).OrderBy(c => c));
        }

        [Fact]
        public void PostSlugMatchingNoSinglePageRedirectsToSearch()
        {
            var published = UnitOfWork().PageRepository.Get().First(c => c.Slug == postSlug).Published;

            // A slug that matches no page redirects to Search, carrying the slug as searchKey.
            var result = (RedirectToRouteResult)TestSite.Controller<BlogController>().BlogPost(published.Year, published.Month, null, "no-such-post");

            Assert.Equal("Search", result.RouteValues["action"]);
            Assert.Equal("no-such-post", result.RouteValues["searchKey"]);
        }

        [Fact]
        public void PageAddressShowsThePageThatLoadsItsWidget()
        {
            var controller = TestSite.Controller<BlogController>("/archive");
            Assert.Equal("DynamicPageSlug", controller.RouteData.Values["action"]);

            // The page slug is taken from the route data, as routing extracted it from "/archive".
            var page = (Page)((ViewResult)controller.DynamicPageSlug((string)controller.RouteData.Values["pageSlug"])).Model;

            Assert.Equal("Tags", page.Title);
            // The page's content loads the tag list widget with an AJAX call to /widget/taglist.
            Assert.Contains("$('#tagList').load('/widget/taglist')", page.ContentHtml);
        }

        [Fact]
        public void PageAndPostAddressesShowThePageWithTheirWholeSlug()
        {
            var unitOfWork = UnitOfWork();
            var published = DateTime.Now.AddDays(-1);
            // A leading slash plus 254 letters gives 255 characters.
            var longest = "/" + new string('a', 254);
            // Slugs starting with "/" are pages (ShowPostList false) and the others are posts;
            // each short slug has a longer one that starts with it, so only an exact match returns
            // the expected page.
            foreach (var slug in new[] { "/whole-longer", "/whole", "whole-post-longer", "whole-post", longest })
                unitOfWork.PageRepository.Create(new Page { Title = slug, Slug = slug, ContentHtml = "<p>whole</p>", LayoutId = 1, IsPublish = true, ShowPostList = !slug.StartsWith("/"), Published = published, Created = published, LastModified = published });
            unitOfWork.Save();

            Assert.Equal("/whole", ((Page)((ViewResult)TestSite.Controller<BlogController>("/whole").DynamicPageSlug("/whole")).Model).Slug);
            // The query string plays no part, and a slug passed without its leading "/" still
            // finds "/whole".
            Assert.Equal("/whole", ((Page)((ViewResult)TestSite.Controller<BlogController>("/whole?from=feed").DynamicPageSlug("whole")).Model).Slug);
            Assert.Equal("whole-post", ((Page)((ViewResult)TestSite.Controller<BlogController>().BlogPost(published.Year, published.Month, null, "whole-post")).Model).Slug);
            // An address longer than the 255 characters of a slug is cut to them.
            Assert.Equal(longest, TestSite.Controller<BlogController>(longest + "?from=feed").RouteData.Values["pageSlug"]);
        }

        [Fact]
        public void PageShowsOnlyItsPublishedComments()
        {
            var unitOfWork = UnitOfWork();
            var pageId = unitOfWork.PageRepository.Get().First(c => c.Slug == "/custom-page").PageId;
            // One published and one unpublished comment go on /custom-page; only the published one
            // may appear.
            foreach (var published in new[] { true, false })
            {
                unitOfWork.CommentRepository.Create(new Comment { PageId = pageId, IsPublished = published, UserName = "reader", Email = "reader@example.com", CommentHtml = "published " + published });
            }
            unitOfWork.Save();

            var page = (Page)((ViewResult)TestSite.Controller<BlogController>("/custom-page").DynamicPageSlug("/custom-page")).Model;

            Assert.Contains("published True", page.Comments.Select(c => c.CommentHtml));
            Assert.All(page.Comments, c => Assert.True(c.IsPublished));
        }

        [Fact]
        public void TagShowsItsPostsUnderTheTagArchiveHeading()
        {
            var controller = TestSite.Controller<BlogController>("/category/bloging");
            Assert.Equal("TagPosts", controller.RouteData.Values["action"]);

            // The tag archive's heading names the tag and the page count, and its paging links use
            // "category/bloging".
            var model = List(controller.TagPosts("bloging"));

            Assert.Contains(postSlug, model.Pages.Select(c => c.Slug));
            Assert.DoesNotContain("/custom-page", model.Pages.Select(c => c.Slug));
            Assert.StartsWith("Tag archive: bloging - Page 1 / ", model.FilterDescription);
            Assert.Equal("category/bloging", model.Paging);
        }

        [Fact]
        public void MonthShowsItsPosts()
        {
            var published = UnitOfWork().PageRepository.Get().First(c => c.Slug == postSlug).Published;
            // Month archive addresses are /archive/year/month.
            var controller = TestSite.Controller<BlogController>("/archive/" + published.Year + "/" + published.Month);
            Assert.Equal("BlogPostArchives", controller.RouteData.Values["action"]);

            var model = List(controller.BlogPostArchives(published.Year, published.Month));

            Assert.Contains(postSlug, model.Pages.Select(c => c.Slug));
            Assert.StartsWith("Date archive: " + published.Year + " / " + published.Month + " - Page 1 / ", model.FilterDescription);
            // The same month one year earlier has no posts, so that list is empty.
            Assert.Empty(List(controller.BlogPostArchives(published.Year - 1, published.Month)).Pages);
        }

        [Fact]
        public void SearchFindsPostsByContentAndTheBrowserFindsTheSearch()
        {
            var controller = TestSite.Controller<BlogController>("/search/instalation");
            Assert.Equal("Search", controller.RouteData.Values["action"]);

            var model = List(controller.Search("instalation"));
            Assert.Contains(postSlug, model.Pages.Select(c => c.Slug));
            Assert.StartsWith("Search results for: instalation - Page 1 / ", model.FilterDescription);
            // An empty search key redirects to the home list.
            Assert.Equal("BlogPosts", ((RedirectToRouteResult)controller.Search("")).RouteValues["action"]);

            // The OpenSearch document's short name is the site title, and its URL template puts
            // {searchTerms} into searchKey.
            var openSearch = XDocument.Parse(Answer("opensearch.axd", new OpenSearchHandler().ProcessRequest));
            XNamespace ns = "http://a9.com/-/spec/opensearch/1.1/";
            Assert.Equal("Test blog", openSearch.Root.Element(ns + "ShortName").Value);
            Assert.Equal("http://127.0.0.1/Blog/Search?searchKey={searchTerms}", openSearch.Root.Element(ns + "Url").Attribute("template").Value);
        }

        /// <summary>Runs an action the way MVC does, its parameters bound from the request.</summary>
        private class Invoker : ControllerActionInvoker
        {
            /// <summary>
            /// Finds the action named in the route data on the controller's descriptor and binds
            /// its parameters from the request and route values, as MVC's invoker does before it
            /// runs an action; no filters run and no result is executed.
            /// </summary>
            public object Run(ControllerContext context)
            {
                var action = FindAction(context, new ReflectedControllerDescriptor(context.Controller.GetType()), (string)context.RouteData.Values["action"]);
                return action.Execute(context, GetParameterValues(context, action));
            }
        }

        /// <summary>The page that the site shows at an absolute address of the test site.</summary>
        private static Page PageAt(string address)
        {
            // Only absolute links to the test site are accepted; the host part is cut off, leaving
            // the path that routing resolves.
            Assert.StartsWith("http://127.0.0.1/", address);
            var controller = TestSite.Controller<BlogController>(address.Substring("http://127.0.0.1".Length));
            // Throws InvalidCastException when the address leads to a redirect or any other result
            // type, so each link must end on a page.
            return (Page)((ViewResult)new Invoker().Run(controller.ControllerContext)).Model;
        }

        [Fact]
        public void FeedIsRssOfThePublishedPostsLinkedToTheirAddresses()
        {
            var unitOfWork = UnitOfWork();
            // Eleven posts dated 1 to 11 January 2001, with slugs old-post-01 to old-post-11;
            // together with the seeded post there are at least 12 published posts, while the feed
            // holds 10 items.
            for (var i = 1; i <= 11; i++)
            {
                var published = new DateTime(2001, 1, i);
                unitOfWork.PageRepository.Create(new Page { Title = "Old post " + i, Slug = "old-post-" + i.ToString("00"), ContentHtml = "<p>old</p>", LayoutId = 1, IsPublish = true, ShowPostList = true, Published = published, Created = published, LastModified = published });
            }
            unitOfWork.Save();

            var result = TestSite.Controller<RssController>("/feed").Feed();

            Assert.Equal("application/rss+xml", result.ContentType);
            var rss = XDocument.Parse(result.Content).Root;
            Assert.Equal("2.0", rss.Attribute("version").Value);
            var items = rss.Descendants("item").ToList();
            Assert.Equal(10, items.Count);
            // /custom-page, titled Custom Page, is not a post and must stay out of the feed.
            Assert.DoesNotContain("Custom Page", items.Select(c => c.Element("title").Value));
            // Each item's link, followed through routing, must show the page carrying the item's
            // title.
            Assert.All(items, c => Assert.Equal(c.Element("title").Value, PageAt(c.Element("link").Value).Title));
        }

        [Fact]
        public void SitemapListsTheHomePageAndEveryPublishedPageAtItsAddress()
        {
            var unitOfWork = UnitOfWork();
            // A draft (IsPublish left false) and a post published tomorrow must both be missing
            // from the sitemap.
            unitOfWork.PageRepository.Create(new Page { Title = "Draft", Slug = "sitemap-draft", ContentHtml = "<p>draft</p>", LayoutId = 1, Published = DateTime.Now.AddDays(-1), Created = DateTime.Now, LastModified = DateTime.Now });
            unitOfWork.PageRepository.Create(new Page { Title = "Later", Slug = "sitemap-later", ContentHtml = "<p>later</p>", LayoutId = 1, IsPublish = true, Published = DateTime.Now.AddDays(1), Created = DateTime.Now, LastModified = DateTime.Now });
            unitOfWork.Save();
            var controller = TestSite.Controller<RssController>("/sitemap.xml");
            Assert.Equal("SiteMap", controller.RouteData.Values["action"]);

            // The result is executed into a real response, because an ActionResult writes its
            // output only in ExecuteResult.
            var sitemap = Answer("sitemap.xml", c => controller.SiteMap().ExecuteResult(new ControllerContext(new HttpContextWrapper(c), controller.RouteData, controller)));

            XNamespace ns = "http://www.sitemaps.org/schemas/sitemap/0.9";
            var locations = XDocument.Parse(sitemap).Root.Elements(ns + "url").Select(c => c.Element(ns + "loc").Value).ToList();
            // The first location is the home page, with no trailing slash.
            Assert.Equal("http://127.0.0.1", locations[0]);
            var slugs = locations.Skip(1).Select(c => PageAt(c).Slug).ToList();
            // The remaining locations must resolve to pages, and they must include the five seeded
            // slugs.
            Assert.Subset(new HashSet<string>(slugs), new HashSet<string> { postSlug, "/custom-page", "/archive", "/date-archive", "/contact" });
            Assert.DoesNotContain("sitemap-draft", slugs);
            Assert.DoesNotContain("sitemap-later", slugs);
        }

        [Fact]
        public void PostAddressesFollowTheSlugUrlFormat()
        {
            var controller = TestSite.Controller<BlogController>();
            var published = new DateTime(2011, 3, 5);

            // The setting SlugUrlFormat is "{year}/{month}/{slug}"; a slug with "/" skips it.
            Assert.Equal("http://127.0.0.1/post/2011/3/Intro", controller.Url.GetSlugUrl(published, "Intro"));
            // A fragment is appended after "#", and the slug keeps its case.
            Assert.Equal("http://127.0.0.1/post/2011/3/intro#comments", controller.Url.GetSlugUrl(published, "intro", "comments"));
            Assert.Equal("http://127.0.0.1/post/2011/intro", controller.Url.GetSlugUrl(published, "2011/intro"));
        }

        [Fact]
        public void RsdNamesTheMetaWeblogApi()
        {
            // The RSD document names exactly one API, MetaWeblog, with its link at metaweblog.axd
            // under the site root.
            var rsd = XDocument.Parse(Answer("rsd.axd", new RsdHandler().ProcessRequest));

            var api = rsd.Descendants("api").Single();
            Assert.Equal("MetaWeblog", api.Attribute("name").Value);
            Assert.Equal("http://127.0.0.1/metaweblog.axd", api.Attribute("apiLink").Value);
        }

        [Fact]
        public void WidgetsListTheTagsWithTheirPages()
        {
            // A tag on half of all pages (drafts that it brings) weighs 10 of 20; a tag on none weighs 0.
            var unitOfWork = UnitOfWork();
            var half = new Tag { TagName = "half", TagSlug = "half", Pages = new List<Page>() };
            // With n existing pages, n drafts are added under the tag, giving 2n pages with n of
            // them on "half": n/2n is half, or 10 on the scale of 20.
            for (var i = unitOfWork.PageRepository.Get().Count(); i > 0; i--)
                half.Pages.Add(new Page { Title = "Draft " + i, Slug = "cloud-draft-" + i, ContentHtml = "<p>draft</p>", LayoutId = 1, Published = DateTime.Now, Created = DateTime.Now, LastModified = DateTime.Now });
            unitOfWork.TagRepository.Create(half);
            unitOfWork.TagRepository.Create(new Tag { TagName = "none", TagSlug = "none" });
            unitOfWork.Save();
            var controller = TestSite.Controller<WidgetController>("/widget/tagcloud");
            // Read before the widget calls, so TagListByDate can be compared with the full tag
            // count.
            var tags = UnitOfWork().TagRepository.Get().ToList();

            // Both tags are new, so their weights depend only on the page counts set up above.
            var cloud = (List<TagCloudViewModel>)((PartialViewResult)controller.TagCloud()).Model;
            Assert.Equal(10, cloud.Single(c => c.Slug == "half").Weight);
            Assert.Equal(0, cloud.Single(c => c.Slug == "none").Weight);

            var list = (List<Tag>)((PartialViewResult)controller.TagList()).Model;
            Assert.Contains(postSlug, list.First(c => c.TagSlug == "next-step").Pages.Select(c => c.Slug));
            // Passing a tag slug narrows TagList to that one tag.
            Assert.Equal(new[] { "next-step" }, ((List<Tag>)((PartialViewResult)controller.TagList("next-step")).Model).Select(c => c.TagSlug));
            // TagListByDate lists every tag.
            Assert.Equal(tags.Count, ((List<Tag>)((PartialViewResult)controller.TagListByDate()).Model).Count);
        }

        /// <summary>
        /// Wraps the current context but reports custom errors as enabled, so the error filter
        /// takes the path it takes on a site with custom errors on.
        /// </summary>
        private class CustomErrorsOn : HttpContextWrapper
        {
            public CustomErrorsOn(HttpContext context) : base(context)
            {
            }

            public override bool IsCustomErrorEnabled
            {
                get { return true; }
            }
        }

        [Fact]
        public void ActionThatThrowsShowsTheErrorViewAndIsLogged()
        {
            var controller = TestSite.Controller<BlogController>("/category/no-such-tag");
            // TagPosts for an unknown tag throws; ThrowsAny accepts any exception type.
            var exception = Assert.ThrowsAny<Exception>(() => controller.TagPosts("no-such-tag"));
            var context = new ExceptionContext(new ControllerContext(new CustomErrorsOn(HttpContext.Current), controller.RouteData, controller), exception);
            var log = new StringWriter();
            var standardError = Console.Error;
            // Console.Error is redirected so the log can be read, and the finally block puts the
            // original writer back even if an assertion fails.
            Console.SetError(log);
            try
            {
                new EC.Filters.HandleErrorAttribute().OnException(context);
                // A part that cannot be made is not made, and why is logged too.
                Assert.Null(DependencyResolver.Current.GetService(typeof(EC.Filters.AuthorizeAttribute)));
            }
            finally
            {
                Console.SetError(standardError);
            }

            // The filter replaced the result with the Error view, and its HandleErrorInfo names
            // the failing action.
            var result = (ViewResult)context.Result;
            Assert.Equal("Error", result.ViewName);
            Assert.Equal("TagPosts", ((HandleErrorInfo)result.Model).ActionName);
            // The log line holds the request address ending in no-such-tag, followed by the
            // exception's full type name.
            Assert.Contains("no-such-tag): " + exception.GetType().FullName, log.ToString());
            // The failed attempt to resolve AuthorizeAttribute adds a second log line, this one
            // naming CompositionException.
            Assert.Contains("no-such-tag): System.ComponentModel.Composition.CompositionException", log.ToString());
        }
    }
}
