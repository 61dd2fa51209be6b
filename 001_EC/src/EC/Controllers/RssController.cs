using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Syndication;
using System.Web.Mvc;
using EC.Data;
using EC.Models;
using System.ComponentModel.Composition;

namespace EC.Controllers
{
    [Export,PartCreationPolicy(CreationPolicy.NonShared)]
    public class RssController : Controller
    {

        private readonly IECUnitOfWork unitOfWork;

        [ImportingConstructor]
        public RssController(IECUnitOfWork unitOfWork)
        {
            this.unitOfWork = unitOfWork;
        }

        public SyndicationFeedResult Feed()
        {
            SyndicationFeed feed = CreateFeed();
            return new SyndicationFeedResult(feed);
        }

        public SyndicationFeed CreateFeed()
        {
            // This holds the URL suffix that is appended to every post link.
            var siteSlug = unitOfWork.SiteSettingRepository[SiteSettingKey.UrlSuffix];
            //Initilize Feed:
            var feed = new SyndicationFeed(unitOfWork.SiteSettingRepository[SiteSettingKey.SiteTitle],
                                              unitOfWork.SiteSettingRepository[SiteSettingKey.SiteSlogan],
                                              new Uri(unitOfWork.SiteSettingRepository[SiteSettingKey.SiteUrl]));


            feed.Categories.Add(new SyndicationCategory("Blog"));
            feed.Language = unitOfWork.SiteSettingRepository[SiteSettingKey.FeedLanguage];
            feed.Copyright = new TextSyndicationContent(string.Concat(DateTime.Now.Year, " ",
                                                                      unitOfWork.SiteSettingRepository[
                                                                          SiteSettingKey.SiteTitle]));
            feed.LastUpdatedTime = DateTime.Now;
            feed.Authors.Add(new SyndicationPerson
            {
                Name = unitOfWork.SiteSettingRepository[SiteSettingKey.SiteTitle],
                Email = unitOfWork.SiteSettingRepository[SiteSettingKey.Email]
            });


            //Loop through the posts and add them to the feed:
            var postList = new List<SyndicationItem>();
            SyndicationItem item;

            // int.Parse throws if the setting is not an integer. A value of 0 gives a feed with no
            // items.
            var numberOfVisiblePageInRss = int.Parse(unitOfWork.SiteSettingRepository[SiteSettingKey.NumberOfVisiblePageInRss]);
            // Only published, past-dated pages with ShowPostList set are included, newest first.
            // The query runs when the loop enumerates it.
            var rssPages = unitOfWork.PageRepository.Get().Where(c=>c.IsPublish && c.Published < DateTime.Now && c.ShowPostList)
                                                             .OrderByDescending(c=>c.Published)
                                                             .Take(numberOfVisiblePageInRss);


            foreach (Page p in rssPages)
            {
                // Feed links always use year/month/day/slug and ignore SlugUrlFormat. Published
                // 2012-03-05 with slug "hello" and suffix ".html" gives SiteUrl +
                // "/post/2012/3/5/hello.html".
                item = new SyndicationItem(p.Title, null,new Uri(
                    
                    string.Concat(unitOfWork.SiteSettingRepository[SiteSettingKey.SiteUrl],"/post/",p.Published.Year,"/",p.Published.Month,"/", p.Published.Day, "/", p.Slug, siteSlug)))
                {
                    // The full HTML goes into the summary. PublishDate uses Created rather than
                    // Published.
                    Summary = new TextSyndicationContent(p.ContentHtml),
                    Id = p.Slug,
                    PublishDate = p.Created,
                };
                item.Links.Add(new SyndicationLink
                                   {
                                       Title = p.Title,
                                       Uri = new Uri(string.Concat(unitOfWork.SiteSettingRepository[SiteSettingKey.SiteUrl],
                                            "/post/",p.Published.Year,"/",p.Published.Month,"/", p.Published.Day, "/", p.Slug, siteSlug)),
                                       Length = p.ContentHtml.Length,
                                       MediaType = "html",
                                   });
                postList.Add(item);
            }
            feed.Items = postList;
            return feed;
        }


        public ActionResult SiteMap()
        {
            var siteUrl = (unitOfWork.SiteSettingRepository[SiteSettingKey.SlugUrlFormat]);
            var urlSuffix = (unitOfWork.SiteSettingRepository[SiteSettingKey.UrlSuffix]);

            // All matching pages are loaded into memory. ShowPostList is not checked here.
            List<Page> centeralPagesList = unitOfWork.PageRepository.Get()
                .Where(c => c.IsPublish && c.Published < DateTime.Now)
                .OrderByDescending(c => c.Published).ToList();
            return new SitemapActionResult(unitOfWork.SiteSettingRepository[SiteSettingKey.SiteUrl], centeralPagesList,siteUrl,urlSuffix);
        }
    }
}
