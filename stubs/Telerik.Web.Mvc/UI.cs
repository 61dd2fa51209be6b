// Stand-in for Telerik's TreeView item and editor file browser (TelerikMvcExtensions is not served
// here). EditorFileBrowserController lists a folder under ContentPaths as JSON and saves an
// uploaded file into it; paths outside ContentPaths answer 403.
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Telerik.Web.Mvc.UI
{
    public class TreeViewItem
    {
        public string Text { get; set; }
        public string Value { get; set; }
        public bool LoadOnDemand { get; set; }
        public bool Enabled { get; set; }
        public string ImageUrl { get; set; }
    }

    public abstract class EditorFileBrowserController : Controller
    {
        public abstract string[] ContentPaths { get; }

        public virtual JsonResult Browse(string path)
        {
            var folder = Server.MapPath(Authorize(path));
            var entries = Directory.GetDirectories(folder).Select(d => new { name = Path.GetFileName(d), type = "d", size = 0L })
                .Concat(Directory.GetFiles(folder).Select(f => new { name = Path.GetFileName(f), type = "f", size = new FileInfo(f).Length }));
            return Json(new { path = Authorize(path), files = entries.ToList() }, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public virtual ActionResult Upload(string path, HttpPostedFileBase file)
        {
            var virtualPath = Authorize(path).TrimEnd('/') + "/" + Path.GetFileName(file.FileName);
            file.SaveAs(Server.MapPath(virtualPath));
            return Json(new { name = Path.GetFileName(file.FileName), url = Url.Content(virtualPath) });
        }

        /// <summary>Answers the path (a ContentPaths entry when empty) or throws 403 when it is outside ContentPaths.</summary>
        private string Authorize(string path)
        {
            var roots = ContentPaths.Select(p => VirtualPathUtility.AppendTrailingSlash(VirtualPathUtility.ToAbsolute(p, Request.ApplicationPath))).ToList();
            if (string.IsNullOrEmpty(path))
                return roots[0];
            var absolute = VirtualPathUtility.AppendTrailingSlash(VirtualPathUtility.ToAbsolute(path, Request.ApplicationPath));
            if (absolute.Contains("..") || !roots.Any(r => absolute.StartsWith(r, StringComparison.OrdinalIgnoreCase)))
                throw new HttpException(403, "The path is outside the content folders.");
            return absolute;
        }
    }
}
