/*
 * Exercises the Admin area's controllers for pages, layouts, tags, site settings and users as the
 * signed-in admin, then checks the stored rows, the grid JSON the browser would get, and the
 * history rows written for each change. Every test starts from a fresh install, because xUnit
 * builds a new instance of the class for each test and the constructor installs the site.
 * Controller actions run inside using blocks, so each controller is disposed before the stored
 * state is read back through a separate unit of work from the dependency resolver or through a new
 * ECModelContext for history tables. Layout tests write real view and stylesheet files under the
 * base directory and delete them themselves at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using EC.Areas.Admin.Controllers;
using EC.Areas.Admin.Models;
using EC.Data;
using EC.Data.Sql;
using EC.Models;
using Telerik.Web.Mvc;
using Xunit;

namespace EC.Tests
{
    public class AdminTests
    {
        public AdminTests()
        {
            // Install returns a result whose Data is "OK" when it succeeds; a failure stops every
            // test here, before it starts.
            Assert.Equal("OK", TestSite.Install().Data);
        }

        /// <summary>
        /// Every admin controller here is built as the admin signed in, by default for the "/Admin"
        /// path.
        /// </summary>
        private static T Admin<T>(string url = "/Admin") where T : Controller
        {
            return TestSite.Controller<T>(url, TestSite.AdminName);
        }

        /// <summary>The grid's rows as the browser gets them in the JSON "data".</summary>
        private static List<Dictionary<string, object>> Rows(ActionResult result)
        {
            var serializer = new JavaScriptSerializer();
            // The GridModel's rows are serialized and then read back, so they take the shapes JSON
            // gives: objects become dictionaries, arrays become lists, and numbers come back as
            // int or long, hence Convert.ToInt64 and Items below.
            return serializer.Deserialize<List<Dictionary<string, object>>>(serializer.Serialize(((GridModel)((ViewResult)result).Model).Data));
        }

        private static IEnumerable<Dictionary<string, object>> Items(object array)
        {
            // A nested JSON array such as a row's Tags comes back as a non-generic list, so its
            // elements are cast one by one to dictionaries.
            return ((System.Collections.IEnumerable)array).Cast<Dictionary<string, object>>();
        }

        private static string[] History(Func<ECModelContext, IQueryable<CrudOperationWrapper>> operations)
        {
            // ToArray runs inside the using block, because the query cannot run once the context
            // is disposed.
            using (var context = new ECModelContext())
                return operations(context).Select(c => c.Value).ToArray();
        }

        private static IECUnitOfWork Data()
        {
            return DependencyResolver.Current.GetService<IECUnitOfWork>();
        }

        [Fact]
        public void PagesAreInsertedEditedAndDeletedWithTheirTagsAndHistory()
        {
            // "bloging" and "next step" are tags that the install seeds.
            var tags = Data().TagRepository.Get().ToList();
            var bloging = tags.Single(c => c.TagName == "bloging").TagId;
            var nextStep = tags.Single(c => c.TagName == "next step").TagId;
            // Published is set a minute in the past.
            var page = new Page { Title = "Admin post", Slug = "test-post", ContentHtml = "<p>hello</p>", LayoutId = 1, IsPublish = true, ShowPostList = true, Published = DateTime.Now.AddMinutes(-1) };
            using (var controller = Admin<PageController>())
                controller.Insert(page, new[] { new PageTag { TagId = bloging } });
            // Row values are compared with Equals, because JSON gives them back as object.
            var row = Rows(Admin<PageController>().List()).Single(c => c["Slug"].Equals("test-post"));
            Assert.Equal(bloging, Convert.ToInt64(Items(row["Tags"]).Single()["TagId"]));

            page.Title = "Edited post";
            using (var controller = Admin<PageController>())
                controller.Edit(page, new[] { new PageTag { TagId = nextStep } });
            var stored = Data().PageRepository.Get(c => c.Tags).Single(c => c.PageId == page.PageId);
            Assert.Equal("Edited post", stored.Title);
            Assert.Equal(new[] { "next step" }, stored.Tags.Select(c => c.TagName));

            // A comment is stored on the page through its own unit of work before the page is
            // deleted, so the delete has a child row to handle.
            var data = Data();
            var comment = new Comment { PageId = page.PageId, UserName = "reader", Email = "reader@example.com", CommentHtml = "on the admin post" };
            data.CommentRepository.Create(comment);
            data.Save();
            using (var controller = Admin<PageController>())
                controller.Delete(page.PageId);
            // Deleting the page removes its comments as well, and both kinds of history record it:
            // the comment's Create then Delete, and the page's Create, Update and Delete, ordered
            // by history id.
            Assert.False(Data().PageRepository.Get().Any(c => c.PageId == page.PageId));
            Assert.False(Data().CommentRepository.Get().Any(c => c.PageId == page.PageId));
            Assert.Equal(new[] { "Create", "Delete" }, History(c => c.CommentHistories.Where(h => h.CommentId == comment.CommentId).OrderBy(h => h.CommentHistoryId).Select(h => h.Operation)));
            Assert.Equal(new[] { "Create", "Update", "Delete" }, History(c => c.PageHistories.Where(h => h.PageId == page.PageId).OrderBy(h => h.PageHistoryId).Select(h => h.Operation)));
        }

        /// <summary>A layout with its own file names; LayoutController writes its files under the base directory.</summary>
        private static Layout NewLayout()
        {
            // The "N" format is 32 hex digits with no hyphens, so each test gets a layout name and
            // file names of its own.
            var name = Guid.NewGuid().ToString("N");
            return new Layout { Name = name, LayoutPath = "~/Views/Shared/" + name + ".cshtml", CssPath = "~/Content/" + name + ".css" };
        }

        private static string[] Files(Layout layout)
        {
            // Substring(2) drops the leading "~/", so "~/Content/x.css" becomes Content/x.css
            // under the base directory.
            return new[] { layout.LayoutPath, layout.CssPath }.Select(c => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, c.Substring(2))).ToArray();
        }

        [Fact]
        public void LayoutsAreInsertedWithTheirFilesEditedAndDeletedWithHistory()
        {
            var layout = NewLayout();
            using (var controller = Admin<LayoutController>())
                controller.Insert(layout);
            // Insert has written both the view file and the stylesheet.
            Assert.All(Files(layout), c => Assert.True(File.Exists(c)));
            Assert.Contains(Rows(Admin<LayoutController>().LayoutList()), c => c["Name"].Equals(layout.Name));

            layout.Name += " edited";
            using (var controller = Admin<LayoutController>())
                controller.Edit(layout);
            Assert.Equal(layout.Name, Data().LayoutRepository.GetById(layout.LayoutId).Name);
            // Delete takes an int id, so LayoutId is cast.
            using (var controller = Admin<LayoutController>())
                controller.Delete((int)layout.LayoutId);
            // The files are removed here, after the layout is deleted, and the row is then checked
            // to be gone with its three history entries.
            Array.ForEach(Files(layout), File.Delete);
            Assert.Null(Data().LayoutRepository.GetById(layout.LayoutId));
            Assert.Equal(new[] { "Create", "Update", "Delete" }, History(c => c.LayoutHistories.Where(h => h.LayoutId == layout.LayoutId).OrderBy(h => h.LayoutHistoryId).Select(h => h.Operation)));
        }

        [Fact]
        public void TheDefaultLayoutNameIsRefusedAndTheDefaultLayoutIsKeptWhileOthersExist()
        {
            // A second layout is inserted first, so the default layout is not the only one while
            // it is being refused.
            var other = NewLayout();
            using (var controller = Admin<LayoutController>())
                controller.Insert(other);
            var defaultLayout = Data().LayoutRepository.Get().Single(c => c.Name == "Default Layout");
            // Three refusals: a new layout named "Default Layout", any edit of the default layout,
            // and deleting it; each ends with status 500 on the response.
            var refusals = new Func<LayoutController, ActionResult>[]
                {
                    c => c.Insert(new Layout { Name = "Default Layout", LayoutPath = other.LayoutPath, CssPath = other.CssPath }),
                    c => c.Edit(defaultLayout),
                    c => c.Delete((int)defaultLayout.LayoutId)
                };
            foreach (var refusal in refusals)
            {
                using (var controller = Admin<LayoutController>())
                {
                    refusal(controller);
                    Assert.Equal(500, controller.Response.StatusCode);
                }
            }
            // After the refusals there is still exactly one default layout.
            Assert.Single(Data().LayoutRepository.Get().Where(c => c.Name == "Default Layout"));

            using (var controller = Admin<LayoutController>())
                controller.Delete((int)other.LayoutId);
            Array.ForEach(Files(other), File.Delete);
        }

        [Fact]
        public void LayoutThatAPageUsesIsNotDeleted()
        {
            var layout = NewLayout();
            using (var controller = Admin<LayoutController>())
                controller.Insert(layout);
            var unitOfWork = Data();
            // The page uses the new layout, so deleting that layout must fail.
            var page = new Page { Title = "Laid out", Slug = "laid-out", ContentHtml = "<p>laid out</p>", LayoutId = layout.LayoutId, Published = DateTime.Now, Created = DateTime.Now, LastModified = DateTime.Now };
            unitOfWork.PageRepository.Create(page);
            unitOfWork.Save();

            using (var controller = Admin<LayoutController>())
            {
                controller.Delete((int)layout.LayoutId);
                Assert.Equal(500, controller.Response.StatusCode);
                // The message header must begin with SaveUnitOfWorkError formatted with the
                // layout's id and an empty second argument; StartsWith lets whatever comes after
                // that text vary.
                Assert.StartsWith(string.Format(EC.Properties.ModelLocalization.SaveUnitOfWorkError, layout.LayoutId, ""), controller.Response.Headers["message"]);
            }
            // The files are removed even though the layout row stays, and both the layout and the
            // page's link to it are checked to be unchanged.
            Array.ForEach(Files(layout), File.Delete);
            Assert.NotNull(Data().LayoutRepository.GetById(layout.LayoutId));
            Assert.Equal(layout.LayoutId, Data().PageRepository.GetById(page.PageId).LayoutId);
        }

        [Fact]
        public void TagsAreInsertedEditedAndDeletedWithHistory()
        {
            var tag = new Tag { TagName = "admin tag", TagSlug = "admin-tag" };
            using (var controller = Admin<TagController>())
                controller.Insert(tag);
            Assert.Contains(Rows(Admin<TagController>().List()), c => c["TagSlug"].Equals("admin-tag"));
            tag.TagName = "edited tag";
            using (var controller = Admin<TagController>())
                controller.Edit(tag);
            Assert.Equal("edited tag", Data().TagRepository.GetById(tag.TagId).TagName);
            // Deleting the tag is followed by checks that it is gone and that history holds
            // Create, Update and Delete in that order.
            using (var controller = Admin<TagController>())
                controller.Delete(tag.TagId, null);
            Assert.Null(Data().TagRepository.GetById(tag.TagId));
            Assert.Equal(new[] { "Create", "Update", "Delete" }, History(c => c.TagHistories.Where(h => h.TagId == tag.TagId).OrderBy(h => h.TagHistoryId).Select(h => h.Operation)));
        }

        [Fact]
        public void SettingsAreListedWithoutSetupCompletedAndAChangedTitleShowsAtOnce()
        {
            var rows = Rows(Admin<SettingController>().List());
            Assert.Contains(rows, c => c["SettingKey"].Equals("SiteTitle"));
            // The settings grid leaves out SetupCompleted while listing SiteTitle.
            Assert.DoesNotContain(rows, c => c["SettingKey"].Equals("SetupCompleted"));
            var title = Data().SiteSettingRepository[SiteSettingKey.SiteTitle];
            // Update history rows for SiteTitle are counted before and after, so rows already
            // there do not matter; one update must add exactly one.
            Func<int> updates = () => History(c => c.SiteSettingHistories.Where(h => h.SettingKey == "SiteTitle").Select(h => h.Operation)).Count(c => c == "Update");
            var before = updates();

            using (var controller = Admin<SettingController>())
                controller.Update(new SiteSetting { SettingKey = "SiteTitle", SettingValue = "Changed title" });
            // A fresh read through the repository indexer already gives the new title.
            Assert.Equal("Changed title", Data().SiteSettingRepository[SiteSettingKey.SiteTitle]);
            Assert.Equal(before + 1, updates());
            using (var controller = Admin<SettingController>())
                controller.Update(new SiteSetting { SettingKey = "SiteTitle", SettingValue = title });
        }

        [Fact]
        public void UsersAreInsertedEditedAndDeletedWithHistory()
        {
            var user = new User { Username = "writer", FullName = "A Writer", Email = "writer@example.com", PortalRole = PortalRole.User };
            using (var controller = Admin<UserController>())
                controller.Insert(user);
            var byRole = new GridCommand();
            // The grid is sorted on the member path "PortalRole.Value", descending; the test
            // expects the writer to come before the admin in that order.
            byRole.SortDescriptors.Add(new SortDescriptor { Member = "PortalRole.Value", SortDirection = ListSortDirection.Descending });
            var rows = Rows(Admin<UserController>().List(byRole));
            // Where keeps the grid's order, so this compares the two users' positions relative to
            // each other, whatever other rows exist.
            Assert.Equal(new[] { "writer", TestSite.AdminName }, rows.Select(c => c["Username"]).Where(c => c.Equals("writer") || c.Equals(TestSite.AdminName)));
            user.FullName = "Edited Writer";
            using (var controller = Admin<UserController>())
                controller.Edit(user);
            Assert.Equal("Edited Writer", Data().UserRepository.GetById(user.UserId).FullName);
            using (var controller = Admin<UserController>())
                controller.Delete((int)user.UserId);
            Assert.Null(Data().UserRepository.GetById(user.UserId));
            Assert.Equal(new[] { "Create", "Update", "Delete" }, History(c => c.UserHistories.Where(h => h.UserId == user.UserId).OrderBy(h => h.UserHistoryId).Select(h => h.Operation)));
        }

        [Fact]
        public void DuplicateChecksAnswerWhetherAValueIsFreeAndAdminSlugsAreRefused()
        {
            var post = TestSite.SeededPost();
            var tag = Data().TagRepository.Get().Single(c => c.TagName == "bloging");
            var layout = Data().LayoutRepository.Get().Single(c => c.Name == "Default Layout");
            // Each duplicate check answers with JSON data that is true when the value is free. An
            // existing slug given in upper case with id 0 is taken (false), so the check ignores
            // case. The same slug with the post's own id is free (true), because the record itself
            // is left out. "free-slug" is free. The tag name and layout name checks follow the
            // same pattern, and an existing tag slug or layout path with id 0 is taken.
            var answers = new Func<ActionResult>[]
                {
                    () => Admin<PageController>().CheckDuplicateSlug(post.Slug.ToUpper(), 0), () => Admin<PageController>().CheckDuplicateSlug(post.Slug, post.PageId), () => Admin<PageController>().CheckDuplicateSlug("free-slug", 0),
                    () => Admin<TagController>().CheckDuplicateTagName("Bloging", 0), () => Admin<TagController>().CheckDuplicateTagName("bloging", tag.TagId),
                    () => Admin<TagController>().CheckDuplicateTagSlug(tag.TagSlug, 0),
                    () => Admin<LayoutController>().CheckDuplicateLayoutName("default layout", 0), () => Admin<LayoutController>().CheckDuplicateLayoutName("Default Layout", layout.LayoutId),
                    () => Admin<LayoutController>().CheckDuplicateLayoutPath(layout.LayoutPath, 0)
                };
            Assert.Equal(new object[] { false, true, true, false, true, false, false, true, false }, answers.Select(c => ((JsonResult)c()).Data));

            var results = new List<ValidationResult>();
            // Validating only the Slug property: "Admin/page" is refused, while "about-admin",
            // which merely contains the word, is accepted.
            Assert.False(Validator.TryValidateProperty("Admin/page", new ValidationContext(post) { MemberName = "Slug" }, results));
            Assert.True(Validator.TryValidateProperty("about-admin", new ValidationContext(post) { MemberName = "Slug" }, results));
        }
    }
}
