using System;
using System.ComponentModel.Composition.Hosting;
using AutoMapper;
using System.Collections.Generic;
using System.Data.Entity;
using System.Web;
using System.Web.Mvc;
using System.Web.Optimization;
using System.Web.Routing;
using EC.API.MetaWeblog;
using EC.Composition;
using EC.Data;
using EC.Data.Sql;
using EC.Filters;
using EC.Migrations;
using EC.ModelBinders;
using EC.Models;
using EC.Routing;

namespace EC
{
    // Note: For instructions on enabling IIS6 or IIS7 classic mode, 
    // visit http://go.microsoft.com/?LinkId=9394801
    public class MvcApplication : System.Web.HttpApplication
    {
        /// <summary>
        /// Adds the project's own HandleErrorAttribute from EC.Filters to every controller action.
        /// </summary>
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new Filters.HandleErrorAttribute());
            filters.Add(new ActionNameCasingFilter());
        }

        /// <summary>
        /// Route order matters: the first match wins, so fixed ignore and feed routes come before
        /// the catch-all slug and page routes.
        /// </summary>
        public static void RegisterRoutes(RouteCollection routes)
        {
            // Empties the whole HttpRuntime cache so values cached before routes are rebuilt, such
            // as settings, are reread.
            ClearCache();

            // Keeps .axd resource handlers out of MVC routing at any depth up to two leading
            // segments.
            routes.IgnoreRoute("{controller}/{resource}.axd/{*pathInfo}");
            routes.IgnoreRoute("{controller}/{action}/{resource}.axd/{*pathInfo}");
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            routes.IgnoreRoute("Content/{*pathInfo}");
            routes.IgnoreRoute("favicon.ico");
            routes.IgnoreRoute("elmah.axd");
            routes.IgnoreRoute("robots.txt");
            // sitemap.xml and sitemap-news.xml both go to Rss.SiteMap and are mapped before setup,
            // so they answer even during installation.
            routes.MapRoute("sitemap", "sitemap.xml", new { controller = "Rss", action = "SiteMap" });
            routes.MapRoute("newssitemap", "sitemap-news.xml", new { controller = "Rss", action = "SiteMap" });
            routes.MapRoute("feed", "feed", new { controller = "Rss", action = "Feed" });

            // Check if setup has completed
            bool hasSetupCompleted = Configuration.HasSetupCompleted();
            // If not, use welcome routes
            if (!hasSetupCompleted)
            {
                // Before setup only the install controller route exists; every other route below
                // is skipped.
                routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "install", action = "index", id = UrlParameter.Optional });
                return;
            }

            // Get data access instance
            var data = DependencyResolver.Current.GetService<IECUnitOfWork>();
            // Get global settings
            string slugUrlFormat = data.SiteSettingRepository[SiteSettingKey.SlugUrlFormat];
            // urlSuffix is appended to every content route, so a suffix of ".html" turns
            // "page/{pageNo}" into "page/{pageNo}.html".
            string urlSuffix = data.SiteSettingRepository[SiteSettingKey.UrlSuffix];

            // Add our dynamic page route handling for any pages that were created by users.
            routes.Add(new DynamicPageRoute());
            // "{weblog}" matches any single-segment URL, so it can capture requests before the
            // slug routes that follow.
            routes.Add(new Route("{weblog}", null, new RouteValueDictionary(new { controller = "blogapi" }), new MetaWeblogRouteHandler()));

            /* NOTES:
               "category/cool-stuff/1" would be the same as "category/cool-stuff/"
               ex: /category/cool-stuff/         
               or  /category/cool-stuff/2
            */
            routes.MapRoute("TagPosts", "category/{tagSlug}/{pageNo}" + urlSuffix, new { controller = "Blog", action = "TagPosts", pageNo = 1 });

            /* NOTES:
               "page/1/" would be the same as "page/"
               ex: /page/        
               or  /page/2
            */
            routes.MapRoute("BlogPost1", "page/{pageNo}" + urlSuffix, new { controller = "Blog", action = "BlogPosts", pageNo = 1 });

            /* NOTES:
                 ex: /archive/2009/8/    
                 or  /archive/1822/8/
            */
            routes.MapRoute("BlogPosts2", "archive/{year}/{month}/{pageNo}" + urlSuffix, new { controller = "Blog", action = "BlogPostArchives", pageNo = 1 });

            /* NOTES:
                 ex: /search/Hello-World/       
                 or /search/Hello-World/3/
            */
            routes.MapRoute("BlogSearch", "search/{searchKey}/{pageNo}" + urlSuffix, new { controller = "Blog", action = "Search", pageNo = 1 });

            /* NOTES:
               Any incoming URL with post/ as the first URL segment will be dispatched to the BlogPost action of the Blog controller.
               ex: /post/500/
            */
            routes.MapRoute("BlogPost", "post/" + slugUrlFormat + urlSuffix, new { controller = "Blog", action = "BlogPost" });
            
            /* NOTES:
               ex: /67
            */
            routes.MapRoute( "Default", "{pageNo}" + urlSuffix, new { controller = "Blog", action = "BlogPosts", pageNo = 1 }, new { pageNo = @"\d*" });

            /* NOTES:
               Dynamic page url
             */
            routes.MapRoute("DefaultSlug", "{pageSlug}" + urlSuffix, new { controller = "Blog", action = "DynamicPageSlug" });

            // NOTES:
            // Default controller/action route, falling back to WidgetController.TagList()
            routes.MapRoute("DefaultController", "{controller}/{action}/{id}", new { controller = "Widget", action = "TagList", id = UrlParameter.Optional });
        }

        /// <summary>
        /// Builds a MEF resolver over the assembly holding PageRepository, chained to the previous
        /// resolver as a fallback.
        /// </summary>
        public void CreateDependencyContainer()
        {
            // AggregateCatalog robs the ability to perform 2-way initialization 
            // so we have to give it a reference to the current dependency resolver.
            var catalog = new AggregateCatalog(new AssemblyCatalog(typeof(PageRepository).Assembly));
            // Must run before anything calls DependencyResolver.Current for EC services, because
            // RegisterRoutes asks it for IECUnitOfWork.
            var resolver = new CompositionDependencyResolver(catalog, DependencyResolver.Current);

            // Because we're a web application, we have to set the dependency resolver for MVC framework.
            DependencyResolver.SetResolver(resolver);
        }

        /// <summary>
        /// The resolver is created first because route registration reads site settings through it.
        /// </summary>
        protected void Application_Start()
        {
            CreateDependencyContainer();

            // Areas register before the main routes so their routes take priority over the
            // catch-all patterns.
            AreaRegistration.RegisterAllAreas();
            RegisterTypeMappings();
            // Sets the initializer to migrate the database to the latest version when the context
            // is first used, which may happen while routes read settings.
            Database.SetInitializer(new MigrateDatabaseToLatestVersion<ECModelContext, Configuration>());
            RegisterGlobalFilters(GlobalFilters.Filters);
            RegisterRoutes(RouteTable.Routes);
            RegisterModelBinders();


            // Registers the default template bundles for System.Web.Optimization.
            BundleTable.Bundles.RegisterTemplateBundles();
        }
        /// <summary>
        /// Keys are copied out first because removing entries while enumerating the cache itself
        /// could disturb the enumeration.
        /// </summary>
        private static void ClearCache()
        {
            var cacheEnumerator = HttpRuntime.Cache.GetEnumerator();
            var defaultCacheKeys = new List<string>();
            while (cacheEnumerator.MoveNext()) defaultCacheKeys.Add(cacheEnumerator.Key.ToString());
            foreach (var cacheKey in defaultCacheKeys)
            HttpRuntime.Cache.Remove(cacheKey);
        }
        /// <summary>
        /// Replaces default binding for decimal and DateTime in all actions with the project's
        /// binders.
        /// </summary>
        private static void RegisterModelBinders()
        {
            System.Web.Mvc.ModelBinders.Binders.Add(typeof(decimal), new DecimalModelBinder());
            System.Web.Mvc.ModelBinders.Binders.Add(typeof(DateTime), new DateTimeModelBinder());
        }
        /// <summary>
        /// Each history type is filled from its live entity via AutoMapper; PageHistory gets the
        /// matching fields of Page.
        /// </summary>
        private void RegisterTypeMappings()
        {
            Mapper.Initialize(cfg =>
            {
                cfg.CreateMap<Comment, CommentHistory>();
                cfg.CreateMap<Layout, LayoutHistory>();
                cfg.CreateMap<Page, PageHistory>();
                cfg.CreateMap<SiteSetting, SiteSettingHistory>();
                cfg.CreateMap<Tag, TagHistory>();
                cfg.CreateMap<User, UserHistory>();
            });
        }
    }
}
