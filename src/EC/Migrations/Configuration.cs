/*
 * Configures Entity Framework migrations for ECModelContext and seeds a fresh database with
 * default site settings, a layout, tags and sample pages. Seed wraps the migration's context in a
 * unit of work and runs the steps in a fixed order, because later steps read rows that earlier
 * steps saved. Each step first checks for existing rows, so running the seed again leaves data
 * already present alone. The static helpers let other code look up a setting's default text and
 * ask whether setup has been marked complete.
 */
using System;
using System.Linq;
using System.Data.Entity.Migrations;
using EC.Data;
using EC.Data.Sql;
using EC.Data.Base;
using EC.Models;

namespace EC.Migrations
{
    internal sealed class Configuration : DbMigrationsConfiguration<ECModelContext>
    {

        public Configuration()
        {
            // Schema changes apply without explicit migration classes. Because data loss is not
            // allowed, a model change that would drop a column or table makes the migration fail
            // instead of applying.
            AutomaticMigrationsEnabled = true;
            AutomaticMigrationDataLossAllowed = false;
        }

        // add default settings
        public static void AddDefaultSettings(IECUnitOfWork unitOfWork) {
            // Walks every name in SiteSettingKey. A key that already has a row keeps its stored
            // value, so values edited later survive a rerun; only missing keys get their default.
            foreach (var name in Enum.GetNames(typeof(SiteSettingKey))) {
                if (!unitOfWork.SiteSettingRepository.Get().Any(c => c.SettingKey == name)) {
                    unitOfWork.SiteSettingRepository.Create(new SiteSetting { SettingKey = name, SettingValue = GetSiteDefault(name) });
                }
                // Save runs once per key, even when nothing was created for that key.
                unitOfWork.Save();
            }
        }

        // default setting values
        public static string GetSiteDefault(SiteSettingKey key) {
            // Turns the enum value into its name and reuses the string overload. For a value not
            // defined in the enum, Enum.GetName gives null, which the switch sends to its default
            // case, so the result is an empty string.
            return GetSiteDefault(Enum.GetName(typeof(SiteSettingKey), key));
        }

        public static bool HasSetupCompleted() {
            try {
                using (var contex = new ECModelContext()) {
                    // Passing true forces the database initializer to run even if it already ran
                    // in this application domain, so the schema is current before the query.
                    contex.Database.Initialize(true);
                    var setting = contex.SiteSettings.FirstOrDefault(c => c.SettingKey == "SetupCompleted");
                    // A missing row counts as false. A stored value other than "True" or "False"
                    // (case-insensitive) makes bool.Parse throw, and the catch below turns that
                    // into false.
                    return bool.Parse(setting == null ? bool.FalseString : setting.SettingValue);
                }
            } catch (System.Exception) {
                // Any failure, including an unreachable database, reports setup as not completed.
                return false;
            }
        }

        /// <summary>
        /// Maps a setting name to the text stored when the key is first seeded; values are always
        /// strings. Flags use "true"/"false" so bool.Parse can read them, and unknown names fall
        /// through to an empty string.
        /// </summary>
        public static string GetSiteDefault(string name) {
            switch (name) {
                case "SiteTitle":
                    return "Enter your site title";
                case "SiteSlogan":
                    return "Enter your site slogan";
                case "SiteUrl":
                    return "http://yoursite.com";
                case "AdminAuthenticationId":
                    return "admin";
                case "Email":
                    return "Enter your site mail adress";
                case "EmailHost":
                    return "Enter your site mail host adress";
                case "EmailPort":
                    return "Enter your site mail host port";
                case "EmailUserName":
                    return "Enter your site mail user name";
                case "EmailUserPassword":
                    return "Enter your site mail password";
                case "DateFormat":
                    return "dd/MM/yyyy";
                case "TimeFormat":
                    return "HH:mm";
                case "NumberOfVisiblePageInWeb":
                    return "5";
                case "NumberOfVisiblePageInRss":
                    return "10";
                case "CommentAlertMailMessage":
                    return "A new comment has been added";
                case "CommentAlertMailSubject":
                    return "A new comment has been added";
                case "CommentAlertEMail":
                    return "Enter your comment alert mail adress";
                case "SiteDescription":
                    return "Enter your site description";
                case "Author":
                    return "Enter your author name";
                case "Copyright":
                    return "Copyright (c) 2011 www.yoursite.com";
                case "RssUrl":
                    return "Enter your rss url";
                case "GoogleSiteVerificationKey":
                    return string.Empty;
                case "BingSiteVerificationCode":
                    return string.Empty;
                case "YahooSiteVerificationCode":
                    return string.Empty;
                case "GoogleAnalyticsCode":
                    return string.Empty;
                case "FacebookLink":
                    return string.Empty;
                case "TwitterUserName":
                    return string.Empty;
                case "RssLink":
                    return string.Empty;
                case "UseHttpInSlugAddress":
                    return "false";
                case "UrlSuffix":
                    return string.Empty;
                case "DefaultLayoutName":
                    return "Default Layout";
                case "SendAlertMailOnNewComment":
                    return "false";
                case "EmailEnableSsl":
                    return "false";
                case "FeedLanguage":
                    return "en-GL";
                case "SlugUrlFormat":
                    return "{year}/{month}/{slug}";
                case "BlogRpcId":
                    return string.Empty;
                case "UseSocialiconsInExtra":
                    return "true";
                case "SetupCompleted":
                    // HasSetupCompleted reads this value, so a new site reports setup as not
                    // completed until the setting is changed.
                    return "false";
                case "Culture":
                    return "en-GL";
                case "ContactMessage":
                    return "Contact for me";
                default:
                    return string.Empty;
            }
        }

        protected override void Seed(ECModelContext context) {
            base.Seed(context);
            // The order matters. Settings come first because AddDefaultLayout reads
            // DefaultLayoutName from them, and tags come before pages because the pages attach
            // tags that are already saved.
            var unitOfWork = new ECUnitOfWork(context);
            AddDefaultSettings(unitOfWork);
            AddDefaultLayout(unitOfWork);
            AddDefaultTags(unitOfWork);
            AddDefaultPages(unitOfWork);
        }

        private static void AddDefaultLayout(IECUnitOfWork unitOfWork) {
            // add default layout
            string defaultLayoutName = unitOfWork.SiteSettingRepository[SiteSettingKey.DefaultLayoutName];
            // Skips when a layout already has the name stored in the DefaultLayoutName setting;
            // else the default layout is made under that name, so the next run finds it.
            if (unitOfWork.LayoutRepository.Get().Any(c => c.Name.Equals(defaultLayoutName)))
                return;
            unitOfWork.LayoutRepository.Create(new Layout {
                CssPath = "~/Content/Layout.css",
                LayoutPath = "~/Views/Shared/_Layout.cshtml",
                Name = defaultLayoutName
            });
            // Saving here puts the layout in the database before AddDefaultTags and
            // AddDefaultPages run.
            unitOfWork.Save();
        }

        private static void AddDefaultTags(IECUnitOfWork unitOfWork) {
            // Tags are added only when both the page table and the tag table are empty. If pages
            // remain after their tags are removed, no tags are recreated.
            if (unitOfWork.PageRepository.Get().Any() || unitOfWork.TagRepository.Get().Any())
                return;
            // add default tags
            unitOfWork.TagRepository.Create(new Tag { TagName = "bloging", TagSlug = "bloging" });
            unitOfWork.TagRepository.Create(new Tag { TagName = "next step", TagSlug = "next-step" });
            unitOfWork.Save();
        }

        private static void AddDefaultPages(IECUnitOfWork unitOfWork) {

            // Any existing page skips the whole step, so the five pages are created together or
            // not at all.
            if (unitOfWork.PageRepository.Get().Any())
                return; // has already any sample datas
            // add default pages
            unitOfWork.PageRepository.Create(new Page {
                Title = "Wellcome ecBlog",
                Slug = "wellcome-ec-blog",
                ContentHtml = "<p>Now your&nbsp;instalation is completed. </p><h1>Wellcome ecBlog</h1><p>ecBlog is a easy blog platform. Just run and use it.</p><h2>with <a href=\"http://project-docs.example/documentation\" target=\"_blank\">ecBlog</a></h2><p>You can send post with html editor,&nbsp;&nbsp;create custom pages for custom urls and change every things in run time.&nbsp; You'll manage your site on <a href=\"../admin\">admin panel</a>. </p><p></p>",
                LayoutId = 1,
                IsCommentable = true,
                IsPublish = true,
                LastModified = DateTime.Now,
                Published = DateTime.Now,
                Created = DateTime.Now,
                ShowPostList = true,
                Summary = "wellcome ecBlog",
                Tags = unitOfWork.TagRepository.Get().ToList()
            });
            // Reaching this point means no pages existed, so AddDefaultTags either found tags or
            // saved two. That leaves at least one row, so First() has a tag to return. The welcome
            // page above was given every stored tag.
            unitOfWork.PageRepository.Create(new Page {
                Title = "Custom Page",
                Slug = "/custom-page",
                ContentHtml = "<p>This is a custom page.</p>",
                LayoutId = 1,
                IsCommentable = true,
                IsPublish = true,
                LastModified = DateTime.Now,
                Published = DateTime.Now,
                Created = DateTime.Now,
                ShowPostList = false,
                Summary = "custom page",
                Tags = new Tag[] { unitOfWork.TagRepository.Get().First() }
            });
            // The page body is a script that loads the tag list widget into the div, so the page's
            // content comes from that endpoint rather than from stored HTML.
            unitOfWork.PageRepository.Create(new Page {
                Title = "Tags",
                Slug = "/archive",
                ContentHtml = "<script type=\"text/javascript\">$(function() { $('#tagList').load('/widget/taglist'); });</script><div class=\"widget\" id=\"tagList\"></div>",
                LayoutId = 1,
                IsCommentable = false,
                IsPublish = true,
                LastModified = DateTime.Now,
                Published = DateTime.Now,
                Created = DateTime.Now,
                ShowPostList = false,
                Summary = "tags"
            });
            // Same pattern as the Tags page, loading the by-date list into a div that reuses the
            // id tagList.
            unitOfWork.PageRepository.Create(new Page {
                Title = "Archive",
                Slug = "/date-archive",
                ContentHtml = "<script type=\"text/javascript\">$(function() { $('#tagList').load('/widget/taglistbydate'); });</script><div class=\"widget\" id=\"tagList\"></div>",
                LayoutId = 1,
                IsCommentable = false,
                IsPublish = true,
                LastModified = DateTime.Now,
                Published = DateTime.Now,
                Created = DateTime.Now,
                ShowPostList = false,
                Summary = "date archive"
            });
            // Loads the contact endpoint into its div. Like the other widget pages it takes no
            // comments and shows no post list.
            unitOfWork.PageRepository.Create(new Page {
                Title = "Contact",
                Slug = "/contact",
                ContentHtml = "<script type=\"text/javascript\">$(function() { $('#contact').load('/blog/contact'); });</script><div class=\"widget\" id=\"contact\"></div>",
                LayoutId = 1,
                IsCommentable = false,
                IsPublish = true,
                LastModified = DateTime.Now,
                Published = DateTime.Now,
                Created = DateTime.Now,
                ShowPostList = false,
                Summary = "contact"
            });
            // One Save commits all five pages, stamped with the DateTime.Now values taken while
            // they were built.
            unitOfWork.Save();
        }
    }
}
