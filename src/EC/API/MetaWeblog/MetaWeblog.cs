/*
 * Serves the Blogger and MetaWeblog XML-RPC methods over the site's pages, treating any page with
 * ShowPostList set as a blog post. Every method passes its work as a lambda to Run, which rejects
 * the call unless the user is a valid admin. Run then sets the thread principal to that user and
 * hands the lambda a fresh unit of work from the dependency resolver, disposing it afterwards.
 * FindPage, ToPost, TagsFor and Slugify are shared by the post methods. NewMediaObject also needs
 * HttpContext.Current to map the upload folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using CookComputing.XmlRpc;
using EC.Controllers;
using EC.Data;
using EC.Extensions;
using EC.Models;

namespace EC.API.MetaWeblog
{
    /// <summary>
    /// The MetaWeblog (and Blogger) XML-RPC API, served at metaweblog.axd. Every call needs the user
    /// name and password of an Admin; a failed check answers an XML-RPC fault.
    /// </summary>
    public class MetaWeblog : XmlRpcService
    {
        /// <summary>
        /// Uploaded media go here, below the web root.
        /// </summary>
        private const string UserFilesFolder = "~/Content/UserFiles";

        #region Blogger API

        [XmlRpcMethod("blogger.getUsersBlogs")]
        public BlogInfo[] GetUsersBlogs(string appKey, string username, string password)
        {
            return Run(username, password, unitOfWork =>
            {
                // The site is the one blog; its id is the SiteUrl setting, as the RSD document says.
                var siteUrl = unitOfWork.SiteSettingRepository[SiteSettingKey.SiteUrl];
                // Always answers exactly one blog, whatever blogid a client later sends.
                return new[]
                {
                    new BlogInfo { blogid = siteUrl, url = siteUrl, blogName = unitOfWork.SiteSettingRepository[SiteSettingKey.SiteTitle] }
                };
            });
        }

        [XmlRpcMethod("blogger.getUserInfo")]
        public UserInfo GetUserInfo(string appKey, string username, string password)
        {
            return Run(username, password, unitOfWork =>
            {
                // First throws if the site's user table has no row for a name that membership has
                // just accepted.
                var user = unitOfWork.UserRepository.Get().First(c => c.Username == username);
                // Splits at the first space only, so "John Ross Doe" gives first name "John" and
                // last name "Ross Doe", and a single word leaves the last name empty.
                var names = user.FullName.Split(new[] { ' ' }, 2);
                return new UserInfo
                {
                    userid = user.UserId.ToString(),
                    nickname = username,
                    firstname = names[0],
                    lastname = names.Length > 1 ? names[1] : string.Empty,
                    email = user.Email,
                    url = unitOfWork.SiteSettingRepository[SiteSettingKey.SiteUrl]
                };
            });
        }

        [XmlRpcMethod("blogger.deletePost")]
        public bool DeletePost(string appKey, string postid, string username, string password, bool publish)
        {
            return Run(username, password, unitOfWork =>
            {
                // FindPage loads the comments and tags eagerly so that they can be removed here.
                var page = FindPage(unitOfWork, postid);
                // Comments are not removed by cascade.
                foreach (var comment in page.Comments.ToList())
                {
                    unitOfWork.CommentRepository.Delete(comment);
                }
                // Clearing the tags removes the page's tag links before the page itself is
                // deleted. Save then commits the comment deletes, the link removals and the page
                // delete together.
                page.Tags.Clear();
                unitOfWork.PageRepository.Delete(page);
                unitOfWork.Save();
                return true;
            });
        }

        #endregion

        #region MetaWeblog API

        [XmlRpcMethod("metaWeblog.getCategories")]
        public CategoryInfo[] GetCategories(string blogid, string username, string password)
        {
            return Run(username, password, unitOfWork =>
            {
                var siteUrl = unitOfWork.SiteSettingRepository[SiteSettingKey.SiteUrl].TrimEnd('/');
                // ToList runs the query first, so the projection that calls ToString runs in
                // memory and is not translated into the query.
                return unitOfWork.TagRepository.Get().OrderBy(c => c.TagName).ToList()
                    .Select(c => new CategoryInfo
                    {
                        categoryid = c.TagId.ToString(),
                        title = c.TagName,
                        description = c.TagName,
                        htmlUrl = siteUrl + "/category/" + c.TagSlug,
                        rssUrl = siteUrl + "/feed"
                    })
                    .ToArray();
            });
        }

        [XmlRpcMethod("metaWeblog.newPost")]
        public string NewPost(string blogid, string username, string password, Post post, bool publish)
        {
            return Run(username, password, unitOfWork =>
            {
                // First throws unless a layout's name equals the DefaultLayoutName setting.
                var layoutName = unitOfWork.SiteSettingRepository[SiteSettingKey.DefaultLayoutName];
                var page = new Page
                {
                    Title = post.title,
                    ContentHtml = post.description,
                    Summary = post.excerpt,
                    IsPublish = publish,
                    Published = post.dateCreated == default(DateTime) ? DateTime.Now : post.dateCreated,
                    Created = DateTime.Now,
                    IsCommentable = true,
                    ShowPostList = true,
                    LayoutId = unitOfWork.LayoutRepository.Get().First(c => c.Name == layoutName).LayoutId,
                    Slug = string.IsNullOrEmpty(post.wp_slug) ? Slugify(post.title, false) : Slugify(post.wp_slug, true),
                    Tags = TagsFor(unitOfWork, post.categories ?? new string[0])
                };
                unitOfWork.PageRepository.Create(page);
                unitOfWork.Save();
                // The id is read after Save, so it is the key of the stored page.
                return page.PageId.ToString();
            });
        }

        [XmlRpcMethod("metaWeblog.editPost")]
        public bool EditPost(string postid, string username, string password, Post post, bool publish)
        {
            return Run(username, password, unitOfWork =>
            {
                var page = FindPage(unitOfWork, postid);
                // Members the client leaves out keep the post's current values.
                page.Title = post.title ?? page.Title;
                page.ContentHtml = post.description ?? page.ContentHtml;
                page.Summary = post.excerpt ?? page.Summary;
                // A slug sent back unchanged stays as it is.
                if (!string.IsNullOrEmpty(post.wp_slug) && post.wp_slug != page.Slug)
                {
                    page.Slug = Slugify(post.wp_slug, true);
                }
                if (post.dateCreated != default(DateTime))
                {
                    page.Published = post.dateCreated;
                }
                // A null categories array keeps the current tags, while an empty array clears them
                // all.
                if (post.categories != null)
                {
                    page.Tags.Clear();
                    TagsFor(unitOfWork, post.categories).ForEach(page.Tags.Add);
                }
                // Unlike the other members, IsPublish is always overwritten from the argument.
                page.IsPublish = publish;
                unitOfWork.PageRepository.Update(page);
                unitOfWork.Save();
                return true;
            });
        }

        [XmlRpcMethod("metaWeblog.getPost")]
        public Post GetPost(string postid, string username, string password)
        {
            return Run(username, password, unitOfWork => ToPost(FindPage(unitOfWork, postid)));
        }

        [XmlRpcMethod("metaWeblog.getRecentPosts")]
        public Post[] GetRecentPosts(string blogid, string username, string password, int numberOfPosts)
        {
            // Take is applied before ToList, so only numberOfPosts rows are loaded. Tags are
            // included because ToPost reads them.
            return Run(username, password, unitOfWork =>
                // Drafts are listed too; pages kept out of the post list are not posts.
                unitOfWork.PageRepository.Get(c => c.Tags)
                    .Where(c => c.ShowPostList)
                    .OrderByDescending(c => c.Published)
                    .Take(numberOfPosts)
                    .ToList()
                    .Select(ToPost)
                    .ToArray());
        }

        [XmlRpcMethod("metaWeblog.newMediaObject")]
        public MediaObjectInfo NewMediaObject(string blogid, string username, string password, MediaObject mediaObject)
        {
            return Run(username, password, unitOfWork =>
            {
                // MapPath needs a current HTTP request, and the folder is created if it is
                // missing.
                var path = Path.Combine(HttpContext.Current.Server.MapPath(UserFilesFolder), mediaObject.name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, mediaObject.bits);
                var folderUrl = unitOfWork.SiteSettingRepository[SiteSettingKey.SiteUrl].TrimEnd('/') + UserFilesFolder.Substring(1) + "/";
                return new MediaObjectInfo { url = new Uri(new Uri(folderUrl), mediaObject.name).AbsoluteUri };
            });
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Checks the credentials, then runs the call on its own unit of work as the given user, so
        /// the repositories record that user as the last modifier.
        /// </summary>
        private static T Run<T>(string username, string password, Func<IECUnitOfWork, T> call)
        {
            var adminRole = Enum.GetName(typeof(PortalRole), PortalRole.Admin);
            // The user needs both a valid password and the Admin role. On a failure the method
            // throws before the principal or a unit of work is touched.
            if (!new AccountMembershipService().ValidateUser(username, password) || !Roles.IsUserInRole(username, adminRole))
            {
                throw new MetaWeblogException("The user name or password is wrong, or the user is not an administrator.");
            }

            var previous = Thread.CurrentPrincipal;
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(username), new[] { adminRole });
            try
            {
                // The unit of work is disposed when call returns, so each call materializes its
                // results with ToList or ToArray inside the lambda.
                using (var unitOfWork = DependencyResolver.Current.GetService<IECUnitOfWork>())
                {
                    return call(unitOfWork);
                }
            }
            finally
            {
                // Runs even when call throws, so the caller's principal is always put back.
                Thread.CurrentPrincipal = previous;
            }
        }

        private static Page FindPage(IECUnitOfWork unitOfWork, string postid)
        {
            // A non-numeric id throws a FormatException, and an unknown id makes First throw.
            var id = long.Parse(postid);
            return unitOfWork.PageRepository.Get(c => c.Tags, c => c.Comments).First(c => c.PageId == id);
        }

        private static Post ToPost(Page page)
        {
            return new Post
            {
                postid = page.PageId.ToString(),
                title = page.Title,
                description = page.ContentHtml,
                excerpt = page.Summary,
                dateCreated = page.Published,
                wp_slug = page.Slug,
                userid = page.LastModifiedUser,
                categories = page.Tags.Select(c => c.TagName).ToArray(),
                // The post's address as the site links it.
                permalink = UrlHelpersExtensions.GetSlugUrl(null, page.Published, page.Slug)
            };
        }

        /// <summary>
        /// The site's tags with these names; a name the site does not know is left out.
        /// </summary>
        private static List<Tag> TagsFor(IECUnitOfWork unitOfWork, string[] categories)
        {
            // The query runs over the tag table, so a name sent twice still yields that tag only
            // once.
            return unitOfWork.TagRepository.Get().Where(c => categories.Contains(c.TagName)).ToList();
        }

        /// <summary>
        /// Lower-case letters and digits joined by hyphens; a slug the client chose keeps its "/",
        /// as custom pages use it.
        /// </summary>
        private static string Slugify(string text, bool keepSlashes)
        {
            // With keepSlashes, "About/Team Page" becomes "about/team-page". Runs of other
            // characters become one hyphen, and hyphens at either end are trimmed.
            return Regex.Replace(text.ToLowerInvariant(), keepSlashes ? @"[^\p{L}\p{Nd}/]+" : @"[^\p{L}\p{Nd}]+", "-").Trim('-');
        }

        #endregion
    }
}
