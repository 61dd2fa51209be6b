using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Web.Mvc;
using EC.Data;
using EC.Filters;
using EC.Models;
using EC.Properties;
using Elmah;
using Telerik.Web.Mvc;
using Telerik.Web.Mvc.Extensions;

namespace EC.Areas.Admin.Controllers
{
    /// <summary>
    /// Tag controller
    /// </summary>
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [EC.Filters.Authorize(PortalRole.Admin)]
    [Export]
    public class TagController : Controller
    {
        private readonly IECUnitOfWork unitOfWork;

        /// <summary>
        /// Initializes a new instance of the <see cref="TagController"/> class.
        /// </summary>
        /// <param name="unitOfWork">The unit of work.</param>
        [ImportingConstructor]
        public TagController(IECUnitOfWork unitOfWork)
        {
            this.unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Index page
        /// </summary>
        /// <returns></returns>
        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Lists the tags as a grid model.
        /// </summary>
        /// <param name="command">The grid command.</param>
        /// <returns></returns>
        [GridAction(EnableCustomBinding = true)]
        public ActionResult List(GridCommand command = null)
        {
            if (command == null)
            {
                command = new GridCommand();
            }

            IQueryable<Tag> tags = unitOfWork.TagRepository.Get();
            return View(tags.ToGridModel(command.Page, command.PageSize, command.SortDescriptors, command.FilterDescriptors, command.GroupDescriptors));

        }

        /// <summary>
        /// Inserts the specified tag.
        /// </summary>
        /// <param name="tag">The tag.</param>
        /// <param name="command">The command.</param>
        /// <returns></returns>
        [GridAction(EnableCustomBinding = true)]
        [HttpPost]
        public ActionResult Insert(Tag tag, GridCommand command = null)
        {
            if (ModelState.IsValid)
            {
                try
                {
                    unitOfWork.TagRepository.Create(tag);
                    unitOfWork.Save();
                }
                catch (Exception ex)
                {
                    ErrorSignal.FromCurrentContext().Raise(ex);
                    Response.StatusCode = 500;
                    Response.AppendHeader("message", string.Format(ModelLocalization.SaveUnitOfWorkError, tag.TagName, ex.Message));
                }
            }

            return List(command);
        }

        /// <summary>
        /// Edits the specified tag.
        /// </summary>
        /// <param name="tag">The tag.</param>
        /// <param name="command">The command.</param>
        /// <returns></returns>
        [GridAction(EnableCustomBinding = true)]
        [HttpPost]
        public ActionResult Edit(Tag tag, GridCommand command = null)
        {
            if (ModelState.IsValid)
            {
                try
                {
                    unitOfWork.TagRepository.Update(tag);
                    unitOfWork.Save();
                }
                catch (Exception ex)
                {
                    ErrorSignal.FromCurrentContext().Raise(ex);
                    Response.StatusCode = 500;
                    Response.AppendHeader("message", string.Format(ModelLocalization.SaveUnitOfWorkError, tag.TagName, ex.Message));
                }
            }

            return List(command);
        }

        /// <summary>
        /// Deletes the specified tag.
        /// </summary>
        /// <param name="tagId">The tag identifier.</param>
        /// <param name="command">The command.</param>
        /// <returns></returns>
        [GridAction(EnableCustomBinding = true)]
        [HttpPost]
        public ActionResult Delete(long tagId, GridCommand command)
        {
            if (ModelState.IsValid)
            {
                try
                {
                    unitOfWork.TagRepository.Delete(tagId);
                    unitOfWork.Save();
                }
                catch (Exception ex)
                {
                    ErrorSignal.FromCurrentContext().Raise(ex);
                    Response.StatusCode = 500;
                    Response.AppendHeader("message", string.Format(ModelLocalization.SaveUnitOfWorkError, tagId, ex.Message));
                }
            }

            return List(command);
        }

        /// <summary>
        /// Checks for duplicate name.
        /// </summary>
        /// <param name="tagName">Name of the tag.</param>
        /// <param name="tagId">The tag identifier.</param>
        /// <returns></returns>
        public ActionResult CheckDuplicateTagName(string tagName, long tagId)
        {
            var isValid = !unitOfWork.TagRepository.Get().Any(c => c.TagId != tagId && c.TagName.ToLower() == tagName.ToLower());
            return Json(isValid, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Checks for duplicate slug.
        /// </summary>
        /// <param name="tagSlug">Slug of the tag.</param>
        /// <param name="tagId">The tag identifier.</param>
        /// <returns></returns>
        public ActionResult CheckDuplicateTagSlug(string tagSlug, long tagId)
        {
            var isValid = !unitOfWork.TagRepository.Get().Any(c => c.TagId != tagId && c.TagSlug.ToLower() == tagSlug.ToLower());
            return Json(isValid, JsonRequestBehavior.AllowGet);
        }

        protected override void Dispose(bool disposing)
        {
            unitOfWork.Dispose();
            base.Dispose(disposing);
        }
    }
}
