using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Web;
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
            Assert.Equal("OK", TestSite.Install().Data);
        }

        private static T Admin<T>(string url = "/Admin") where T : Controller
        {
            return TestSite.Controller<T>(url, TestSite.AdminName);
        }

        /// <summary>The grid's rows as the browser gets them in the JSON "data".</summary>
        private static List<Dictionary<string, object>> Rows(ActionResult result)
        {
            var serializer = new JavaScriptSerializer();
            return serializer.Deserialize<List<Dictionary<string, object>>>(serializer.Serialize(((GridModel)((ViewResult)result).Model).Data));
        }

        private static IEnumerable<Dictionary<string, object>> Items(object array)
        {
            return ((System.Collections.IEnumerable)array).Cast<Dictionary<string, object>>();
        }

        private static string[] History(Func<ECModelContext, IQueryable<CrudOperationWrapper>> operations)
        {
            using (var context = new ECModelContext())
                return operations(context).Select(c => c.Value).ToArray();
        }

        private static IECUnitOfWork Data()
        {
            return DependencyResolver.Current.GetService<IECUnitOfWork>();
        }

        [Fact]
        public void Pages_are_inserted_edited_and_deleted_with_their_tags_and_history()
        {
            var tags = Data().TagRepository.Get().ToList();
            var bloging = tags.Single(c => c.TagName == "bloging").TagId;
            var nextStep = tags.Single(c => c.TagName == "next step").TagId;
            var page = new Page { Title = "Admin post", Slug = "test-post", ContentHtml = "<p>hello</p>", LayoutId = 1, IsPublish = true, ShowPostList = true, Published = DateTime.Now.AddMinutes(-1) };
            using (var controller = Admin<PageController>())
                controller.Insert(page, new[] { new PageTag { TagId = bloging } });
            var row = Rows(Admin<PageController>().List()).Single(c => c["Slug"].Equals("test-post"));
            Assert.Equal(bloging, Convert.ToInt64(Items(row["Tags"]).Single()["TagId"]));

            page.Title = "Edited post";
            using (var controller = Admin<PageController>())
                controller.Edit(page, new[] { new PageTag { TagId = nextStep } });
            var stored = Data().PageRepository.Get(c => c.Tags).Single(c => c.PageId == page.PageId);
            Assert.Equal("Edited post", stored.Title);
            Assert.Equal(new[] { "next step" }, stored.Tags.Select(c => c.TagName));

            using (var controller = Admin<PageController>())
                controller.Delete(page.PageId);
            Assert.False(Data().PageRepository.Get().Any(c => c.PageId == page.PageId));
            Assert.Equal(new[] { "Create", "Update", "Delete" }, History(c => c.PageHistories.Where(h => h.PageId == page.PageId).OrderBy(h => h.PageHistoryId).Select(h => h.Operation)));
        }

        /// <summary>A layout with its own file names; LayoutController writes its files under the base directory.</summary>
        private static Layout NewLayout()
        {
            var name = Guid.NewGuid().ToString("N");
            return new Layout { Name = name, LayoutPath = "~/Views/Shared/" + name + ".cshtml", CssPath = "~/Content/" + name + ".css" };
        }

        private static string[] Files(Layout layout)
        {
            return new[] { layout.LayoutPath, layout.CssPath }.Select(c => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, c.Substring(2))).ToArray();
        }

        [Fact]
        public void Layouts_are_inserted_with_their_files_edited_and_deleted_with_history()
        {
            var layout = NewLayout();
            using (var controller = Admin<LayoutController>())
                controller.Insert(layout);
            Assert.All(Files(layout), c => Assert.True(File.Exists(c)));
            Assert.Contains(Rows(Admin<LayoutController>().LayoutList()), c => c["Name"].Equals(layout.Name));

            layout.Name += " edited";
            using (var controller = Admin<LayoutController>())
                controller.Edit(layout);
            Assert.Equal(layout.Name, Data().LayoutRepository.GetById(layout.LayoutId).Name);
            using (var controller = Admin<LayoutController>())
                controller.Delete((int)layout.LayoutId);
            Array.ForEach(Files(layout), File.Delete);
            Assert.Null(Data().LayoutRepository.GetById(layout.LayoutId));
            Assert.Equal(new[] { "Create", "Update", "Delete" }, History(c => c.LayoutHistories.Where(h => h.LayoutId == layout.LayoutId).OrderBy(h => h.LayoutHistoryId).Select(h => h.Operation)));
        }

        [Fact]
        public void The_default_layout_name_is_refused_and_the_default_layout_is_kept_while_others_exist()
        {
            var other = NewLayout();
            using (var controller = Admin<LayoutController>())
                controller.Insert(other);
            var defaultLayout = Data().LayoutRepository.Get().Single(c => c.Name == "Default Layout");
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
            var page = new Page { Title = "Laid out", Slug = "laid-out", ContentHtml = "<p>laid out</p>", LayoutId = layout.LayoutId, Published = DateTime.Now, Created = DateTime.Now, LastModified = DateTime.Now };
            unitOfWork.PageRepository.Create(page);
            unitOfWork.Save();

            using (var controller = Admin<LayoutController>())
            {
                controller.Delete((int)layout.LayoutId);
                Assert.Equal(500, controller.Response.StatusCode);
                Assert.StartsWith(string.Format(EC.Properties.ModelLocalization.SaveUnitOfWorkError, layout.LayoutId, ""), controller.Response.Headers["message"]);
            }
            Array.ForEach(Files(layout), File.Delete);
            Assert.NotNull(Data().LayoutRepository.GetById(layout.LayoutId));
            Assert.Equal(layout.LayoutId, Data().PageRepository.GetById(page.PageId).LayoutId);
        }

        [Fact]
        public void Tags_are_inserted_edited_and_deleted_with_history()
        {
            var tag = new Tag { TagName = "admin tag", TagSlug = "admin-tag" };
            using (var controller = Admin<TagController>())
                controller.Insert(tag);
            Assert.Contains(Rows(Admin<TagController>().List()), c => c["TagSlug"].Equals("admin-tag"));
            tag.TagName = "edited tag";
            using (var controller = Admin<TagController>())
                controller.Edit(tag);
            Assert.Equal("edited tag", Data().TagRepository.GetById(tag.TagId).TagName);
            using (var controller = Admin<TagController>())
                controller.Delete(tag.TagId, null);
            Assert.Null(Data().TagRepository.GetById(tag.TagId));
            Assert.Equal(new[] { "Create", "Update", "Delete" }, History(c => c.TagHistories.Where(h => h.TagId == tag.TagId).OrderBy(h => h.TagHistoryId).Select(h => h.Operation)));
        }

        [Fact]
        public void Settings_are_listed_without_SetupCompleted_and_a_changed_title_shows_at_once()
        {
            var rows = Rows(Admin<SettingController>().List());
            Assert.Contains(rows, c => c["SettingKey"].Equals("SiteTitle"));
            Assert.DoesNotContain(rows, c => c["SettingKey"].Equals("SetupCompleted"));
            var title = Data().SiteSettingRepository[SiteSettingKey.SiteTitle];
            Func<int> updates = () => History(c => c.SiteSettingHistories.Where(h => h.SettingKey == "SiteTitle").Select(h => h.Operation)).Count(c => c == "Update");
            var before = updates();

            foreach (var value in new[] { "Changed title", title })
            {
                using (var controller = Admin<SettingController>())
                    controller.Update(new SiteSetting { SettingKey = "SiteTitle", SettingValue = value });
                Assert.Equal(value, Data().SiteSettingRepository[SiteSettingKey.SiteTitle]);
            }
            Assert.Equal(before + 2, updates());
        }

        [Fact]
        public void Users_are_inserted_edited_and_deleted_with_history()
        {
            var user = new User { Username = "writer", FullName = "A Writer", Email = "writer@example.com", PortalRole = PortalRole.User };
            using (var controller = Admin<UserController>())
                controller.Insert(user);
            var byRole = new GridCommand();
            byRole.SortDescriptors.Add(new SortDescriptor { Member = "PortalRole.Value", SortDirection = ListSortDirection.Descending });
            var rows = Rows(Admin<UserController>().List(byRole));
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
        public void Duplicate_checks_answer_whether_a_value_is_free_and_admin_slugs_are_refused()
        {
            var post = Data().PageRepository.Get().Single(c => c.Slug == "wellcome-ec-blog");
            var tag = Data().TagRepository.Get().Single(c => c.TagName == "bloging");
            var layout = Data().LayoutRepository.Get().Single(c => c.Name == "Default Layout");
            var answers = new Func<ActionResult>[]
                {
                    () => Admin<PageController>().CheckDuplicateSlug("Wellcome-EC-blog", 0), () => Admin<PageController>().CheckDuplicateSlug("wellcome-ec-blog", post.PageId), () => Admin<PageController>().CheckDuplicateSlug("free-slug", 0),
                    () => Admin<TagController>().CheckDuplicateTagName("Bloging", 0), () => Admin<TagController>().CheckDuplicateTagName("bloging", tag.TagId),
                    () => Admin<TagController>().CheckDuplicateTagSlug(tag.TagSlug, 0),
                    () => Admin<LayoutController>().CheckDuplicateLayoutName("default layout", 0), () => Admin<LayoutController>().CheckDuplicateLayoutName("Default Layout", layout.LayoutId),
                    () => Admin<LayoutController>().CheckDuplicateLayoutPath(layout.LayoutPath, 0)
                };
            Assert.Equal(new object[] { false, true, true, false, true, false, false, true, false }, answers.Select(c => ((JsonResult)c()).Data));

            var results = new List<ValidationResult>();
            Assert.False(Validator.TryValidateProperty("Admin/page", new ValidationContext(post) { MemberName = "Slug" }, results));
            Assert.True(Validator.TryValidateProperty("about-admin", new ValidationContext(post) { MemberName = "Slug" }, results));
        }

        [Fact]
        public void A_grid_XMLHttpRequest_gets_the_requested_page_in_the_requested_order_as_JSON()
        {
            var names = Data().TagRepository.Get().Select(c => c.TagName).ToList().OrderByDescending(c => c, StringComparer.Ordinal).ToList();
            using (var controller = Admin<TagController>("/Admin/Tag/List?page=2&size=1&orderBy=TagName-desc&X-Requested-With=XMLHttpRequest"))
            {
                HttpContext.Current.Response.Output = new StringWriter();
                Assert.True(controller.ActionInvoker.InvokeAction(controller.ControllerContext, "List"));
                var answer = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(HttpContext.Current.Response.Output.ToString());
                Assert.Equal(names.Count, answer["total"]);
                Assert.Equal(names[1], Items(answer["data"]).Single()["TagName"]);
            }
        }
    }
}
