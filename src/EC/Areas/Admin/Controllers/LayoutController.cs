/*
 * Admin-only MVC controller that lists, creates, edits and deletes layout records through an
 * injected unit of work and feeds them to a Telerik grid. Every write action returns the refreshed
 * grid list, so the client gets grid data even when a write is refused or fails. Refusals and
 * errors are reported as HTTP status 500 with a "message" response header. After a successful
 * insert or edit, empty layout and CSS files are created on disk under the application base
 * directory if they are missing, and two JSON actions check name and path uniqueness.
 */
#region Using Directives

using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Web.Mvc;

using EC.Data;
using EC.Data.Base;
using EC.Filters;
using EC.Models;
using EC.Properties;
using Elmah;
using Telerik.Web.Mvc;
using Telerik.Web.Mvc.Extensions;

#endregion

namespace EC.Areas.Admin.Controllers {
    /// <summary>
    /// NonShared makes MEF build a fresh controller for every import, which matters because Dispose
    /// tears down the injected unit of work.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [EC.Filters.Authorize(PortalRole.Admin)]
    [Export]
    public class LayoutController    : Controller {
        #region Fields

        /// <summary>
        /// Injected by MEF through the importing constructor and disposed in Dispose, so it must
        /// not be used after the controller is disposed.
        /// </summary>
        private readonly IECUnitOfWork unitOfWork;

        #endregion
        
        #region Constructors and Destructors

        [ImportingConstructor]
        public LayoutController(IECUnitOfWork unitOfWork) {
            this.unitOfWork = unitOfWork;
        }

        #endregion

        #region Public methods
        public ActionResult Index() {
            return View();
        }
        
        [GridAction(EnableCustomBinding = true)]
        public ActionResult LayoutList(
            GridCommand command = null) {
            if (command == null) {
                command = new GridCommand();
            }
            // With custom binding, paging, sorting, filtering and grouping come from the grid
            // command and are applied here by ToGridModel. The null check above lets the write
            // actions pass a missing command straight through.
            var model = unitOfWork.LayoutRepository.Get("").ToGridModel(command.Page, command.PageSize, command.SortDescriptors, command.FilterDescriptors, command.GroupDescriptors);
            return View(model);
        }

        [HttpPost]
        [GridAction(EnableCustomBinding = true)]
        public ActionResult Insert(
            Layout layout, 
            GridCommand command = null) {
            // An invalid model state skips the write and sets no error header, but the grid list
            // is still returned.
            if (ModelState.IsValid) {
                try {
                    var defaultLayoutName = unitOfWork.SiteSettingRepository[SiteSettingKey.DefaultLayoutName];
                    // A layout whose name equals the default-layout site setting is refused with
                    // status 500 and a message header, and nothing is saved or written to disk.
                    if (layout.Name == defaultLayoutName) {
                        Response.StatusCode = 500;
                        Response.AppendHeader("message", string.Format(ModelLocalization.DefaultLayoutDeleteError, layout.Name));
                    }
                    else {
                        unitOfWork.LayoutRepository.Create(layout);
                        unitOfWork.Save();  
						// Files are created only after the save succeeds; if file creation throws,
						// the record stays saved but the catch below still answers with status
						// 500.
						CreateFiles(layout);
                    }
                }
                catch (Exception e) {
                    // The exception is logged through ELMAH and then reported to the grid client
                    // as status 500 with the formatted message in a header, instead of being
                    // rethrown.
                    ErrorSignal.FromCurrentContext().Raise(e);
                    Response.StatusCode = 500;
                    Response.AppendHeader("message", string.Format(ModelLocalization.SaveUnitOfWorkError, layout.Name, e.Message));
                }
            }
            // Returned in every case so the grid reloads its data after the insert, the refusal or
            // the error.
            return LayoutList(command);
        }

        [GridAction]
        [HttpPost]
        public ActionResult Edit(
            Layout layout, 
            GridCommand command = null) {
            if (ModelState.IsValid) {
                try {
                    var defaultLayoutName = unitOfWork.SiteSettingRepository[SiteSettingKey.DefaultLayoutName];
                    // Any edit whose submitted name equals the default layout name is refused,
                    // including edits to the default layout itself.
                    if (layout.Name == defaultLayoutName) {
                        Response.StatusCode = 500;
                        Response.AppendHeader("message", string.Format(ModelLocalization.DefaultLayoutDeleteError, layout.Name));
                    }
                    else {
                        unitOfWork.LayoutRepository.Update(layout);
                        unitOfWork.Save();
						CreateFiles(layout);
                    }
                }
                catch (Exception e) {
                    ErrorSignal.FromCurrentContext().Raise(e);
                    Response.StatusCode = 500;
                    Response.AppendHeader("message", string.Format(ModelLocalization.SaveUnitOfWorkError, layout.Name, e.Message));
                }
            }
            return LayoutList(command);
        }

        [GridAction(EnableCustomBinding = true)]
        [HttpPost]
        public ActionResult Delete(int layoutId, GridCommand command = null) {
            if (ModelState.IsValid) {
                try {        
                    var defaultLayoutName = unitOfWork.SiteSettingRepository[SiteSettingKey.DefaultLayoutName];
                    var layout = unitOfWork.LayoutRepository.GetById(layoutId);
                    var countLayout = unitOfWork.LayoutRepository.Get("").Count();
                    // The default layout may be deleted only when it is the last layout. For
                    // example, with three layouts, deleting the default is refused with status
                    // 500; with one layout it is deleted. Non-default layouts are always deleted.
                    if (layout.Name == defaultLayoutName && countLayout > 1) {
                        Response.StatusCode = 500;
                        Response.AppendHeader("message", string.Format(ModelLocalization.DeleteSubItemFirst, layout.Name));
                    }
                    else {
                        unitOfWork.LayoutRepository.Delete(layout);
                        unitOfWork.Save();
                    }
                }
                catch (Exception e) {
                    ErrorSignal.FromCurrentContext().Raise(e);
                    Response.StatusCode = 500;
                    // The id is used here because the layout may not have been loaded when the
                    // exception occurred.
                    Response.AppendHeader("message", string.Format(ModelLocalization.SaveUnitOfWorkError, layoutId, e.Message));
                }
            }
            return LayoutList(command);
        }
         
		public ActionResult CheckDuplicateLayoutName(string name, long layoutId) {
            // The comparison is case-insensitive, and the row with the given id is excluded so an
            // edited layout does not clash with its own name. The result is true when no other
            // layout has this name.
            var isValid = !(unitOfWork.LayoutRepository.Get("").Any(c => c.LayoutId != layoutId && c.Name.ToLower() == name.ToLower()));
            return Json(isValid, JsonRequestBehavior.AllowGet);
        }
		
		public ActionResult CheckDuplicateLayoutPath(string layoutPath, long layoutId) {
            // Same rule as the name check, applied to the layout path.
            var isValid = !(unitOfWork.LayoutRepository.Get("").Any(c => c.LayoutId != layoutId && c.LayoutPath.ToLower() == layoutPath.ToLower()));
            return Json(isValid, JsonRequestBehavior.AllowGet);
        }

        #endregion

        #region Methods

        protected override void Dispose(bool disposing) {
            // The unit of work is disposed before the base controller.
            unitOfWork.Dispose();
            base.Dispose(disposing);
        }

        private static void CreateFiles(Layout layout) {
            // The layout file is handled first; if its path resolves outside the base directory,
            // the method returns and the CSS file is not created either.
            var layoutPlace = GetPathInBaseDirectory(layout.LayoutPath);
            if (layoutPlace == null) {
                return;
            }
            var directoryLayout = Path.GetDirectoryName(layoutPlace);
            if (directoryLayout == null) {
                return;
            }
            if (!Directory.Exists(directoryLayout)) {
                Directory.CreateDirectory(directoryLayout);
            }
            if (!System.IO.File.Exists(layoutPlace)) {
                // Appending empty text creates a zero-length file, and the check above keeps
                // existing files untouched.
                System.IO.File.AppendAllText(layoutPlace, string.Empty);
            }

            var cssPlace = GetPathInBaseDirectory(layout.CssPath);
            if (cssPlace == null) {
                return;
            }
            var directoryCss = Path.GetDirectoryName(cssPlace);
            if (directoryCss == null) {
                return;
            }
            if (!Directory.Exists(directoryCss)) {
                Directory.CreateDirectory(directoryCss);
            }
            if (!System.IO.File.Exists(cssPlace)) {
                System.IO.File.AppendAllText(cssPlace, string.Empty);
            }
        }

        private static string GetPathInBaseDirectory(string virtualPath) {
            // A trailing separator is added so the prefix test below cannot match a sibling
            // folder: base C:\app\ does not prefix C:\app2\x.
            var baseDirectory = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString())) {
                baseDirectory += Path.DirectorySeparatorChar;
            }
            // Every "~/" is removed and the rest is resolved against the base, so
            // "~/Views/Site.cshtml" becomes the base plus Views\Site.cshtml. Segments like ".." or
            // a rooted path, which Path.Combine returns unchanged, can land outside the base; the
            // prefix test then yields null and the caller skips that file.
            var fullPath = Path.GetFullPath(Path.Combine(baseDirectory, virtualPath.Replace("~/", string.Empty)));
            return fullPath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
        }
        #endregion
    }
}
