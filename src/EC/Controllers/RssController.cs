/*
 * Builds the site's RSS feed and sitemap from stored settings and pages. CreateFeed takes the
 * title, slogan, URL, language and contact from site settings. It then adds the newest published
 * pages flagged for the post list, up to a count also read from settings. Feed wraps that result
 * for output. SiteMap lists every published page whose publish time has passed, newest first,
 * together with the site URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Syndication;
using System.Web.Mvc;
using EC.Data;
using EC.Extensions;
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

            // The limit setting must parse as an integer, or int.Parse throws. A value of zero
            // gives an empty feed.
            var numberOfVisiblePageInRss = int.Parse(unitOfWork.SiteSettingRepository[SiteSettingKey.NumberOfVisiblePageInRss]);
            // Pages dated in the future stay out until their publish time passes, and pages
            // without ShowPostList never appear in the feed.
            var rssPages = unitOfWork.PageRepository.Get().Where(c=>c.IsPublish && c.Published < DateTime.Now && c.ShowPostList)
                                                             .OrderByDescending(c=>c.Published)
                                                             .Take(numberOfVisiblePageInRss);


            foreach (Page p in rssPages)
            {
                // Feed links are the post's own address, as the site's pages give it.
                item = new SyndicationItem(p.Title, null,new Uri(Url.GetSlugUrl(p.Published, p.Slug)))
                {
                    // The summary carries the full page HTML and the item id is the slug. Its
                    // publish date is the page's creation time, while the ordering above uses
                    // Published.
                    Summary = new TextSyndicationContent(p.ContentHtml),
                    Id = p.Slug,
                    PublishDate = p.Created,
                };
                // The extra link repeats the post address with its title, the HTML media type, and
                // the HTML's character count as its length.
                item.Links.Add(new SyndicationLink
                                   {
                                       Title = p.Title,
                                       Uri = new Uri(Url.GetSlugUrl(p.Published, p.Slug)),
                                       Length = p.ContentHtml.Length,
                                       MediaType = "text/html",
                                   });
                postList.Add(item);
            }
            feed.Items = postList;
            return feed;
        }


        public ActionResult SiteMap()
        {

            // Unlike the feed, the sitemap ignores ShowPostList and has no size limit.
            List<Page> centeralPagesList = unitOfWork.PageRepository.Get()
                .Where(c => c.IsPublish && c.Published < DateTime.Now)
                .OrderByDescending(c => c.Published).ToList();
            return new SitemapActionResult(unitOfWork.SiteSettingRepository[SiteSettingKey.SiteUrl], centeralPagesList);
        }
    }
}
