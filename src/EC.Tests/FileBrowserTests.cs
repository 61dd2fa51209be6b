/*
 * Tests the admin file browser and picture browser controllers against a throwaway folder under
 * the temp directory, which is created for each test instance and deleted in Dispose. Each test
 * wraps a fresh controller with Controller<T>. That gives it a fake HttpContextBase whose
 * Server.MapPath joins the folder with the path after stripping its leading '~' and '/'
 * characters, so site-relative paths land inside the temp folder. The constructor seeds
 * Content/empty and Content/Layout.css. The tests cover listing, lazy expansion, editing, uploads,
 * deletion, the 403 answer for paths outside the folder, and the picture browser's UserFiles area.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Script.Serialization;
using EC.Areas.Admin.Controllers;
using EC.Areas.Admin.Models;
using Telerik.Web.Mvc.UI;
using Xunit;

namespace EC.Tests
{
    /// <summary>
    /// The file and picture browsers on a temporary site folder: the request's Server maps
    /// "/" and "~/..." into it.
    /// </summary>
    public class FileBrowserTests : IDisposable
    {
        /// <summary>
        /// A GUID in "N" form (32 hex digits, no hyphens) gives each test instance its own folder,
        /// so the instances xUnit creates per test never share files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "ec-files-" + Guid.NewGuid().ToString("N"));

        public FileBrowserTests()
        {
            // CreateDirectory also makes Content, which ends up holding exactly one empty folder
            // and one file; the listing and delete tests depend on these two entries.
            Directory.CreateDirectory(Path.Combine(root, "Content", "empty"));
            File.WriteAllText(Path.Combine(root, "Content", "Layout.css"), "body {}");
        }

        public void Dispose()
        {
            // The recursive delete also removes whatever a test added, such as uploads or the
            // UserFiles folder.
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Gives a controller a request context built on the fake Context, so Server.MapPath
        /// resolves into root, and a UrlHelper over that same context; the route data stays empty.
        /// </summary>
        private T Controller<T>(T controller) where T : Controller
        {
            var context = new RequestContext(new Context(root), new RouteData());
            controller.ControllerContext = new ControllerContext(context, controller);
            controller.Url = new UrlHelper(context);
            return controller;
        }

        [Fact]
        public void IndexListsTheSiteAndAFolderExpandsThroughAjaxLoading()
        {
            // Index's model lists the root's entries; only Content exists there, so Single
            // succeeds.
            var files = (IEnumerable<ServerFile>)((ViewResult)Controller(new FileBrowserController()).Index()).Model;
            Assert.Equal("Content", files.Single().Name);
            Assert.True(files.Single().IsDirectory);

            // AjaxLoading takes the node to expand by its Value, here the full path of Content as
            // the listing reported it.
            var json = (JsonResult)Controller(new FileBrowserController()).AjaxLoading(new TreeViewItem { Value = files.Single().FullPath });
            var items = ((IEnumerable<TreeViewItem>)json.Data).ToList();
            // The expected order is the folder and then the file; the folder is marked
            // LoadOnDemand so the tree can fetch its children later, while the file is not.
            Assert.Equal(new[] { "empty", "Layout.css" }, items.Select(i => i.Text));
            Assert.Equal(new[] { true, false }, items.Select(i => i.LoadOnDemand));
            // A node's Value holds the absolute path, which is what the Edit and Delete actions
            // take.
            Assert.Equal(Path.Combine(root, "Content", "Layout.css"), items[1].Value);
        }

        [Fact]
        public void EditShowsAFileAndSavesItBack()
        {
            var path = Path.Combine(root, "Content", "Layout.css");
            // The GET overload of Edit takes the absolute path and puts the file's text into
            // EditContentViewModel.Content.
            var view = (ViewResult)Controller(new FileBrowserController()).Edit(path);
            Assert.Equal("body {}", ((EditContentViewModel)view.Model).Content);

            // The POST overload writes Content back to the same path and redirects to Index; the
            // file is read afterwards to confirm the write.
            var result = (RedirectToRouteResult)Controller(new FileBrowserController()).Edit(path, new EditContentViewModel { Content = "body { color: red; }" });
            Assert.Equal("Index", result.RouteValues["action"]);
            Assert.Equal("body { color: red; }", File.ReadAllText(path));
        }

        [Fact]
        public void EditOfAMissingFileGoesBackToIndex()
        {
            // A path that does not exist redirects to Index.
            var result = (RedirectToRouteResult)Controller(new FileBrowserController()).Edit(Path.Combine(root, "missing.txt"));
            Assert.Equal("Index", result.RouteValues["action"]);
        }

        [Fact]
        public void ProcessSubmitSavesTheUploadsIntoTheSelectedFolder()
        {
            // An empty file input binds as null.
            var controller = Controller(new FileBrowserController());
            // The null entry has to be skipped without error; the second file is saved into the
            // folder given as the second argument.
            controller.ProcessSubmit(new[] { null, new PostedFile("notes.txt", "hello") }, Path.Combine(root, "Content"));

            Assert.Equal("hello", File.ReadAllText(Path.Combine(root, "Content", "notes.txt")));
            // TempData holds one "name (length bytes)" line per saved file: "hello" has length 5,
            // and the null entry adds no line.
            Assert.Equal(new[] { "notes.txt (5 bytes)" }, (IEnumerable<string>)controller.TempData["UploadedAttachments"]);
        }

        [Fact]
        public void DeleteRemovesTheCheckedFilesAndFoldersPostedByTheForm()
        {
            // The form posts the checked entries' keys as fileBrowserCheckedNodes.Index.
            var form = new NameValueCollection
                {
                    { "fileBrowserCheckedNodes.Index", "a" }, { "fileBrowserCheckedNodes.Index", "c" },
                    { "fileBrowserCheckedNodes[a].Value", Path.Combine(root, "Content", "empty") }, { "fileBrowserCheckedNodes[a].LoadOnDemand", "true" },
                    { "fileBrowserCheckedNodes[b].Value", root }, { "fileBrowserCheckedNodes[b].LoadOnDemand", "true" },
                    { "fileBrowserCheckedNodes[c].Value", Path.Combine(root, "Content", "Layout.css") }, { "fileBrowserCheckedNodes[c].LoadOnDemand", "false" }
                };
            var controller = Controller(new FileBrowserController());
            // Binds the list the way MVC binds the posted form: with explicit Index keys a and c,
            // the binder reads only entries a and c, so entry b, the site root itself, is never
            // bound.
            var nodes = (List<TreeViewItem>)new DefaultModelBinder().BindModel(controller.ControllerContext, new ModelBindingContext
                {
                    ModelName = "fileBrowserCheckedNodes",
                    ModelMetadata = ModelMetadataProviders.Current.GetMetadataForType(null, typeof(List<TreeViewItem>)),
                    ValueProvider = new NameValueCollectionValueProvider(form, CultureInfo.InvariantCulture)
                });

            // Delete gets the folder entry (LoadOnDemand true) and the file entry (LoadOnDemand
            // false).
            controller.Delete(nodes);

            // Content must still exist and be empty; had entry b been bound and deleted, root
            // would be gone and this call would throw.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "Content")));
        }

        [Fact]
        public void PathsOutsideTheSiteAnswer403()
        {
            // The parent of root lies outside the site, and root + "2" is a sibling whose path
            // begins with root's text, so a check that only compares string prefixes would accept
            // it; 403 is expected for both.
            var outside = Path.GetDirectoryName(root);
            var sibling = root + "2";
            // Each action is expected to throw HttpException with code 403 instead of touching the
            // file system.
            Assert.Equal(403, Assert.Throws<HttpException>(() => Controller(new FileBrowserController()).AjaxLoading(new TreeViewItem { Value = outside })).GetHttpCode());
            Assert.Equal(403, Assert.Throws<HttpException>(() => Controller(new FileBrowserController()).Edit(Path.Combine(sibling, "a.txt"), new EditContentViewModel { Content = "x" })).GetHttpCode());
            Assert.Equal(403, Assert.Throws<HttpException>(() => Controller(new FileBrowserController()).ProcessSubmit(new[] { new PostedFile("a.txt", "x") }, outside)).GetHttpCode());
            // A path that climbs out through ".." counts as outside, even though its text begins
            // with root.
            Assert.Equal(403, Assert.Throws<HttpException>(() => Controller(new FileBrowserController()).Delete(new List<TreeViewItem> { new TreeViewItem { Value = Path.Combine(root, "..", "a.txt") } })).GetHttpCode());
            // The rejected Edit must not have created the file in the sibling folder.
            Assert.False(File.Exists(Path.Combine(sibling, "a.txt")));
        }

        [Fact]
        public void PictureBrowserListsAndTakesUploadsUnderUserFiles()
        {
            // Content/UserFiles does not exist before this call, so Upload has to create it under
            // the mapped root; the first argument is null.
            Controller(new PictureBrowserController()).Upload(null, new PostedFile("photo.png", "png"));
            Assert.Equal("png", File.ReadAllText(Path.Combine(root, "Content", "UserFiles", "photo.png")));

            // Browse takes a site-relative path; its JSON data is serialized so the test can look
            // for an entry named photo.png.
            var browse = Controller(new PictureBrowserController()).Browse("/Content/UserFiles");
            Assert.Contains("\"name\":\"photo.png\"", new JavaScriptSerializer().Serialize(browse.Data));
            // Browsing Content, the parent of UserFiles, answers 403, so the picture browser is
            // confined to UserFiles.
            Assert.Equal(403, Assert.Throws<HttpException>(() => Controller(new PictureBrowserController()).Browse("/Content")).GetHttpCode());
        }

        /// <summary>
        /// Only Server, Request, Response and Items are overridden; any other HttpContextBase
        /// member keeps the base behavior of throwing NotImplementedException.
        /// </summary>
        private class Context : HttpContextBase
        {
            private readonly Server server;
            private readonly Request request = new Request();
            private readonly Response response = new Response();
            /// <summary>
            /// Items is a plain dictionary, so code that stores per-request values has a working
            /// place to put them.
            /// </summary>
            private readonly Dictionary<object, object> items = new Dictionary<object, object>();

            public Context(string root)
            {
                server = new Server(root);
            }

            public override HttpServerUtilityBase Server { get { return server; } }
            public override HttpRequestBase Request { get { return request; } }
            public override HttpResponseBase Response { get { return response; } }
            public override System.Collections.IDictionary Items { get { return items; } }
        }

        private class Server : HttpServerUtilityBase
        {
            private readonly string root;

            public Server(string root)
            {
                this.root = root;
            }

            /// <summary>
            /// TrimStart removes every leading '~' and '/': "~/Content/UserFiles" maps to
            /// root\Content\UserFiles, and "/" trims to an empty string, which Path.Combine turns
            /// into root itself.
            /// </summary>
            public override string MapPath(string path)
            {
                return Path.Combine(root, path.TrimStart('~', '/'));
            }
        }

        private class Request : HttpRequestBase
        {
            /// <summary>
            /// Fixed answers for a request at the application root.
            /// </summary>
            public override string ApplicationPath { get { return "/"; } }
            public override string AppRelativeCurrentExecutionFilePath { get { return "~/"; } }
            public override string PathInfo { get { return string.Empty; } }
            /// <summary>
            /// Each read returns a new, empty collection.
            /// </summary>
            public override NameValueCollection ServerVariables { get { return new NameValueCollection(); } }
        }

        private class Response : HttpResponseBase
        {
            /// <summary>
            /// Returns the path unchanged, with no cookieless session segment added.
            /// </summary>
            public override string ApplyAppPathModifier(string virtualPath)
            {
                return virtualPath;
            }
        }

        /// <summary>
        /// A posted file backed by a string: ContentLength is the string's character count, and
        /// SaveAs writes the text to the target path.
        /// </summary>
        private class PostedFile : HttpPostedFileBase
        {
            private readonly string fileName;
            private readonly string content;

            public PostedFile(string fileName, string content)
            {
                this.fileName = fileName;
                this.content = content;
            }

            public override string FileName { get { return fileName; } }
            public override int ContentLength { get { return content.Length; } }

            public override void SaveAs(string filename)
            {
                File.WriteAllText(filename, content);
            }
        }
    }
}
