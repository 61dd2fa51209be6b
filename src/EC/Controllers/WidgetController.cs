/*
 * Renders sidebar partial views about tags: a weighted tag cloud and two tag lists. Each action is
 * output-cached for 10 or 30 seconds, so repeated requests skip the database, and each loads tags
 * with their pages included.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using EC.Data;
using EC.Data.Infrastructure;
using EC.Filters;
using EC.Models;
using EC.Models.Validations;
using EC.Properties;
using EC.Resources;
using System.ComponentModel.Composition;
using EC.ViewModels;

namespace EC.Controllers
{
    [Export,PartCreationPolicy(CreationPolicy.NonShared)]
    public class WidgetController : Controller
    {
        private readonly IECUnitOfWork unitOfWork;

        [ImportingConstructor]
        public  WidgetController(IECUnitOfWork unitOfWork)
        {
            this.unitOfWork = unitOfWork;
        }
        [OutputCache(Duration = 10)]
        public ActionResult TagCloud()
        {            
            var totalPageCount = unitOfWork.PageRepository.Get().Count();

            // With no pages the division below would be by zero, so the divisor becomes 1.
            if (totalPageCount == 0)
            {
                totalPageCount = 1;
            }

            // Weight is the tag's page count times 20 over all pages, using integer division. A
            // tag on 3 of 10 pages gets 3*20/10 = 6, and one on every page gets 20.
            var tags = unitOfWork.TagRepository.Get(c => c.Pages).Select(c => new TagCloudViewModel
                                                                  {
                                                                      Slug = c.TagSlug,
                                                                      TagName = c.TagName,
                                                                      Weight = c.Pages.Count()*20/totalPageCount
                                                                  }).ToList();
            return PartialView(tags);
        }

        [OutputCache(Duration=30)]
        public ActionResult TagList(string tagSlug="")
        {
            var tags =
                unitOfWork.TagRepository.Get(c => c.Pages).ToList();
            // An empty slug lists every tag; otherwise only exact matches remain. The filtering
            // happens in memory, after all tags are loaded.
            if (!string.IsNullOrEmpty(tagSlug))
            {
                tags = tags.Where(c => c.TagSlug == tagSlug).ToList();
            }
            return PartialView(tags);
        }

        [OutputCache(Duration=30)]
        public ActionResult TagListByDate()
        {
            var tags =
                unitOfWork.TagRepository.Get(c => c.Pages).ToList();
            return PartialView(tags);
        }
    }
}
