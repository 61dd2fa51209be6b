/*
 * Gives administrators a web file manager over the site folder, with listing, lazy tree expansion,
 * deletion, text editing and uploads. Index lists the site root, and AjaxLoading returns one
 * folder's children as tree nodes, marking folders with LoadOnDemand. Delete later reads that flag
 * back to choose between removing a folder and removing a file. Every client-supplied path goes
 * through GetSitePath, which resolves it and rejects anything outside the site root with a 403.
 * Messages and results reach Index through TempData across redirects.
 */
using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Text;
using Elmah;
using EC.Areas.Admin.Models;
using EC.Models;
using Telerik.Web.Mvc.UI;

namespace EC.Areas.Admin.Controllers
{
    /// <summary>
    /// Only admins reach these actions, and the MEF export with NonShared creation gives each
    /// import its own controller instance.
    /// </summary>
    [EC.Filters.Authorize(PortalRole.Admin)]
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class FileBrowserController : Controller
    {
        public ActionResult Index()
        {
            // Server.MapPath("/") is the physical site root, and the same root bounds every path
            // in GetSitePath.
            var siteRoot = Server.MapPath("/");
            var files = GetServerFiles(siteRoot);
            return View(files);
        }

        [HttpPost]
        public ActionResult AjaxLoading(TreeViewItem node)
        {
            // node.Value holds the full path sent by an earlier listing, and it is checked against
            // the site root before the folder is read.
            var baseDirectory = GetSitePath(node.Value);
            var files = GetServerFiles(baseDirectory);
            // A file's icon is named after the text following its last dot. For example, with
            // "report.pdf" LastIndexOf gives 6 and Substring(7, 10 - 1 - 6 = 3) gives "pdf", so
            // the icon is ~/Content/images/pdf.png. A name with no dot gives -1 and uses the whole
            // name.
            return new JsonResult
                {
                    Data = files.Select(a => new TreeViewItem
                        {
                            Text = a.Name,
                            Value = a.FullPath,
                            LoadOnDemand = a.IsDirectory,
                            Enabled = true,
                            ImageUrl = a.IsDirectory
                            ? Url.Content("~/Content/images/directory.png")
                            : Url.Content("~/Content/images/" + a.Name.Substring(a.Name.LastIndexOf(".", StringComparison.Ordinal) + 1,
                                a.Name.Length - 1 - a.Name.LastIndexOf(".", StringComparison.Ordinal)) + ".png")
                        })
                };
        }

        [HttpPost]
        public ActionResult Delete(List<TreeViewItem> fileBrowserCheckedNodes)
        {
            var message = string.Empty;
            if (fileBrowserCheckedNodes != null)
            {
                foreach (var checkedNode in fileBrowserCheckedNodes)
                {
                    // A node outside the site root throws a 403 here, and the nodes handled before
                    // it have already been deleted.
                    var nodePath = GetSitePath(checkedNode.Value);
                    message += checkedNode.Text + "<br/>";
                    // LoadOnDemand is set only for directories in AjaxLoading, so here it
                    // separates folders from files.
                    if (checkedNode.LoadOnDemand)
                        Directory.Delete(nodePath);
                    else System.IO.File.Delete(nodePath);
                }
            }

            // TempData survives the redirect below, so Index shows the message.
            TempData["message"] = message;
            // The checked-node list is handed to the next request along with the message.
            TempData["FileBrowser_checkedNodes"] = fileBrowserCheckedNodes;
            return RedirectToAction("Index");
        }

        public ActionResult Edit(string selectedPath)
        {
            try
            {
                // An empty path, a path outside the root, or a failed read all end in the "File
                // not found!" redirect, and exceptions are logged to ELMAH first.
                if (!string.IsNullOrEmpty(selectedPath))
                {
                    return View(new EditContentViewModel
                                    {
                                        Content = System.IO.File.ReadAllText(GetSitePath(selectedPath))
                                    });
                }
            }
            catch (Exception exception)
            {
                ErrorSignal.FromCurrentContext().Raise(exception);
            }

            TempData["message"] = "File not found!";
            return RedirectToAction("Index");
        }

        /// <summary>
        /// Request validation is off so that content containing markup can be posted. The text
        /// replaces the file's contents, written as UTF-8.
        /// </summary>
        [HttpPost]
        [ValidateInput(false)]
        public ActionResult Edit(string selectedPath, EditContentViewModel viewModel)
        {
            if (!string.IsNullOrEmpty(selectedPath))
            {
                System.IO.File.WriteAllText(GetSitePath(selectedPath), viewModel.Content, Encoding.UTF8);
                return RedirectToAction("Index");
            }

            // Without a path, this goes to the GET Edit action, which then redirects to Index with
            // the not-found message.
            return RedirectToAction("Edit", new{selectedPath});
        }

        [HttpPost]
        public ActionResult ProcessSubmit(IEnumerable<HttpPostedFileBase> attachments, string selectedPath)
        {
            if (attachments != null)
            {
                var attachmentList = attachments.ToList();
                // The summary is built before saving; null entries (empty file inputs) are skipped
                // by both.
                TempData["UploadedAttachments"] = GetFileInfo(attachmentList);

                foreach (var attachedFile in attachmentList.Where(a => a != null))
                {
                    // GetFileName keeps only the last segment of the client's file name and drops
                    // any folder part.
                    var fileName = Path.GetFileName(attachedFile.FileName);

                    if (fileName != null)
                    {
                        // The target folder and the combined file path are each checked against
                        // the site root.
                        var path = GetSitePath(Path.Combine(GetSitePath(selectedPath),fileName));

                        // An existing file with that name is removed before saving, so an upload
                        // replaces it.
                        if (System.IO.File.Exists(path))
                        {
                            System.IO.File.Delete(path);
                        }

                        attachedFile.SaveAs(path);
                    }
                }
            }

            return RedirectToAction("Index");
        }

        private string GetSitePath(string path)
        {
            var separator = Path.DirectorySeparatorChar.ToString();
            // The root is made to end with a separator so that a sibling folder whose name starts
            // with the root's name fails the check. With root C:\site\, the path C:\sitex\a
            // becomes C:\sitex\a\ and is rejected, while C:\site itself becomes C:\site\ and
            // passes.
            var root = Path.GetFullPath(Server.MapPath("/"));
            if (!root.EndsWith(separator, StringComparison.Ordinal))
                root += separator;
            var fullPath = Path.GetFullPath(path);
            var comparable = fullPath.EndsWith(separator, StringComparison.Ordinal) ? fullPath : fullPath + separator;
            // The prefix comparison ignores case.
            if (!comparable.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new HttpException(403, "The path is outside the site folder.");
            return fullPath;
        }

        private static IEnumerable<string> GetFileInfo(IEnumerable<HttpPostedFileBase> attachments)
        {
            // Yields one line per non-null upload, such as "notes.txt (120 bytes)", and the
            // sequence is evaluated lazily.
            return attachments.Where(a => a != null).Select(a => string.Format("{0} ({1} bytes)", Path.GetFileName(a.FileName), a.ContentLength));
        }

        private static IEnumerable<ServerFile> GetServerFiles(string baseDirectory)
        {
            // Only immediate children are listed, and directories come first in the result, then
            // files.
            var directories = Directory.GetDirectories(baseDirectory);
            var files = Directory.GetFiles(baseDirectory);

            var directoryFiles = directories
                .Select(c=>new ServerFile
                    {
                        IsDirectory = true,
                        Name = Path.GetFileName(c), //remove parent path, leave directory name, it will be used in TreeViewItem Text property
                        FullPath = Path.Combine(baseDirectory,c) //leave the parent path
                    })
                .ToList();

            var searchFilesOnly = files
                .Select(c => new ServerFile
                    {
                        IsDirectory = false,
                        Name = Path.GetFileName(c), //remove parent path, leave the filename, it will be used in TreeViewItem Text property
                        FullPath = Path.Combine(baseDirectory, c) //leave the parent path
                    });

            return directoryFiles.Union(searchFilesOnly);
        }
    }
}
