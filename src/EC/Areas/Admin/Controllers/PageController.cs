using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Web.Mvc;
using EC.Areas.Admin.Models;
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
    /// Page controller: posts and pages with their tags and layout.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [EC.Filters.Authorize(PortalRole.Admin)]
    [Export]
    public class PageController : Controller
    {
        private readonly IECUnitOfWork unitOfWork;

        /// <summary>
        /// Initializes a new instance of the <see cref="PageController"/> class.
        /// </summary>
        /// <param name="unitOfWork">The unit of work.</param>
        [ImportingConstructor]
        public PageController(IECUnitOfWork unitOfWork)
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
        /// Lists the pages as a grid model, each with the ids of its tags.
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

            // Projected, so the rows carry their tags as PageTag and not the page-tag-page cycle
            // that JSON cannot write.
            var pages = unitOfWork.PageRepository.Get().Select(c => new
                {
                    c.PageId, c.Title, c.Slug, c.ContentHtml, c.Summary, c.LayoutId, c.IsCommentable, c.IsPublish,
                    c.Published, c.Created, c.ShowPostList,
                    Tags = c.Tags.Select(t => new PageTag { TagId = t.TagId })
                });
            return View(pages.ToGridModel(command.Page, command.PageSize, command.SortDescriptors, command.FilterDescriptors, command.GroupDescriptors));
        }

        /// <summary>
        /// Inserts the specified page with its tags.
        /// </summary>
        /// <param name="model">The page ("page" is the grid's page number).</param>
        /// <param name="pageTags">The page's tags.</param>
        /// <param name="command">The command.</param>
        /// <returns></returns>
        [GridAction(EnableCustomBinding = true)]
        [HttpPost]
        [ValidateInput(false)]
        public ActionResult Insert(Page model, IEnumerable<PageTag> pageTags, GridCommand command = null)
        {
            if (ModelState.IsValid)
            {
                try
                {
                    model.Created = DateTime.Now;
                    model.Tags = GetTags(pageTags);
                    unitOfWork.PageRepository.Create(model);
                    unitOfWork.Save();
                }
                catch (Exception ex)
                {
                    ErrorSignal.FromCurrentContext().Raise(ex);
                    Response.StatusCode = 500;
                    Response.AppendHeader("message", string.Format(ModelLocalization.SaveUnitOfWorkError, model.Title, ex.Message));
                }
            }

            return List(command);
        }

        /// <summary>
        /// Edits the specified page and replaces its tags.
        /// </summary>
        /// <param name="model">The page.</param>
        /// <param name="pageTags">The page's tags.</param>
        /// <param name="command">The command.</param>
        /// <returns></returns>
        [GridAction(EnableCustomBinding = true)]
        [HttpPost]
        [ValidateInput(false)]
        public ActionResult Edit(Page model, IEnumerable<PageTag> pageTags, GridCommand command = null)
        {
            if (ModelState.IsValid)
            {
                try
                {
                    unitOfWork.PageRepository.Update(model);
                    // The query answers the attached page with its stored tags, so the tags' change
                    // is saved with it.
                    var tags = unitOfWork.PageRepository.Get(c => c.Tags).First(c => c.PageId == model.PageId).Tags;
                    tags.Clear();
                    foreach (var tag in GetTags(pageTags))
                    {
                        tags.Add(tag);
                    }
                    unitOfWork.Save();
                }
                catch (Exception ex)
                {
                    ErrorSignal.FromCurrentContext().Raise(ex);
                    Response.StatusCode = 500;
                    Response.AppendHeader("message", string.Format(ModelLocalization.SaveUnitOfWorkError, model.Title, ex.Message));
                }
            }

            return List(command);
        }

        /// <summary>
        /// Deletes the specified page with its comments and tag links.
        /// </summary>
        /// <param name="pageId">The page identifier.</param>
        /// <param name="command">The command.</param>
        /// <returns></returns>
        [GridAction(EnableCustomBinding = true)]
        [HttpPost]
        public ActionResult Delete(long pageId, GridCommand command = null)
        {
            if (ModelState.IsValid)
            {
                try
                {
                    var page = unitOfWork.PageRepository.Get(c => c.Tags, c => c.Comments).First(c => c.PageId == pageId);
                    foreach (var comment in page.Comments.ToList())
                    {
                        unitOfWork.CommentRepository.Delete(comment);
                    }
                    page.Tags.Clear();
                    unitOfWork.PageRepository.Delete(page);
                    unitOfWork.Save();
                }
                catch (Exception ex)
                {
                    ErrorSignal.FromCurrentContext().Raise(ex);
                    Response.StatusCode = 500;
                    Response.AppendHeader("message", string.Format(ModelLocalization.SaveUnitOfWorkError, pageId, ex.Message));
                }
            }

            return List(command);
        }

        /// <summary>
        /// Checks for duplicate slug.
        /// </summary>
        /// <param name="slug">Slug of the page.</param>
        /// <param name="pageId">The page identifier.</param>
        /// <returns></returns>
        public ActionResult CheckDuplicateSlug(string slug, long pageId)
        {
            var isValid = !unitOfWork.PageRepository.Get().Any(c => c.PageId != pageId && c.Slug.ToLower() == slug.ToLower());
            return Json(isValid, JsonRequestBehavior.AllowGet);
        }

        protected override void Dispose(bool disposing)
        {
            unitOfWork.Dispose();
            base.Dispose(disposing);
        }

        private List<Tag> GetTags(IEnumerable<PageTag> pageTags)
        {
            var tagIds = (pageTags ?? new PageTag[0]).Select(c => c.TagId).ToList();
            return unitOfWork.TagRepository.Get().Where(c => tagIds.Contains(c.TagId)).ToList();
        }
    }
}
