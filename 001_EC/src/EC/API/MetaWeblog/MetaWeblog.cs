using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;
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
        private const string AdminRole = "Admin";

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
                string siteUrl = Setting(unitOfWork, SiteSettingKey.SiteUrl);
                return new[]
                {
                    new BlogInfo
                    {
                        blogid = siteUrl,
                        url = siteUrl,
                        blogName = Setting(unitOfWork, SiteSettingKey.SiteTitle)
                    }
                };
            });
        }

        [XmlRpcMethod("blogger.getUserInfo")]
        public UserInfo GetUserInfo(string appKey, string username, string password)
        {
            return Run(username, password, unitOfWork =>
            {
                User user = unitOfWork.UserRepository.Get().FirstOrDefault(c => c.Username == username);
                MembershipUser member = Membership.GetUser(username);

                string fullName = user != null && user.FullName != null ? user.FullName.Trim() : string.Empty;
                int space = fullName.IndexOf(' ');

                return new UserInfo
                {
                    userid = user != null ? user.UserId.ToString(CultureInfo.InvariantCulture) : username,
                    nickname = username,
                    firstname = space < 0 ? fullName : fullName.Substring(0, space),
                    lastname = space < 0 ? string.Empty : fullName.Substring(space + 1).Trim(),
                    email = user != null && !string.IsNullOrEmpty(user.Email)
                        ? user.Email
                        : (member != null ? member.Email : null) ?? string.Empty,
                    url = Setting(unitOfWork, SiteSettingKey.SiteUrl)
                };
            });
        }

        [XmlRpcMethod("blogger.deletePost")]
        public bool DeletePost(string appKey, string postid, string username, string password, bool publish)
        {
            return Run(username, password, unitOfWork =>
            {
                Page page = FindPage(unitOfWork, postid);

                // Comments are not removed by cascade, and the page's tag links go with the tags
                // cleared here.
                foreach (Comment comment in (page.Comments ?? new List<Comment>()).ToList())
                {
                    unitOfWork.CommentRepository.Delete(comment);
                }
                if (page.Tags != null)
                {
                    page.Tags.Clear();
                }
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
                string siteUrl = SiteUrl(unitOfWork);
                string rssUrl = siteUrl + "/feed";
                return unitOfWork.TagRepository.Get()
                    .OrderBy(c => c.TagName)
                    .ToList()
                    .Select(c => new CategoryInfo
                    {
                        categoryid = c.TagId.ToString(CultureInfo.InvariantCulture),
                        title = c.TagName,
                        description = c.TagName,
                        htmlUrl = siteUrl + "/category/" + c.TagSlug,
                        rssUrl = rssUrl
                    })
                    .ToArray();
            });
        }

        [XmlRpcMethod("metaWeblog.newPost")]
        public string NewPost(string blogid, string username, string password, Post post, bool publish)
        {
            return Run(username, password, unitOfWork =>
            {
                if (string.IsNullOrWhiteSpace(post.title))
                {
                    throw new MetaWeblogException("A post needs a title.");
                }

                DateTime now = DateTime.Now;
                var page = new Page
                {
                    Title = post.title,
                    ContentHtml = post.description,
                    Summary = post.excerpt,
                    IsPublish = publish,
                    Published = post.dateCreated == default(DateTime) ? now : post.dateCreated,
                    Created = now,
                    IsCommentable = true,
                    ShowPostList = true,
                    LayoutId = DefaultLayoutId(unitOfWork),
                    Slug = string.IsNullOrWhiteSpace(post.wp_slug)
                        ? UniqueSlug(unitOfWork, post.title, false, 0)
                        : UniqueSlug(unitOfWork, post.wp_slug, true, 0),
                    Tags = TagsFor(unitOfWork, post.categories)
                };

                unitOfWork.PageRepository.Create(page);
                unitOfWork.Save();
                return page.PageId.ToString(CultureInfo.InvariantCulture);
            });
        }

        [XmlRpcMethod("metaWeblog.editPost")]
        public bool EditPost(string postid, string username, string password, Post post, bool publish)
        {
            return Run(username, password, unitOfWork =>
            {
                Page page = FindPage(unitOfWork, postid);

                // Members the client leaves out keep the post's current values.
                if (!string.IsNullOrWhiteSpace(post.title))
                {
                    page.Title = post.title;
                }
                if (post.description != null)
                {
                    page.ContentHtml = post.description;
                }
                if (post.excerpt != null)
                {
                    page.Summary = post.excerpt;
                }
                // A slug sent back unchanged stays as it is, even where it differs from what a new
                // slug would be made of.
                if (!string.IsNullOrWhiteSpace(post.wp_slug) && post.wp_slug != page.Slug)
                {
                    page.Slug = UniqueSlug(unitOfWork, post.wp_slug, true, page.PageId);
                }
                if (post.dateCreated != default(DateTime))
                {
                    page.Published = post.dateCreated;
                }
                if (post.categories != null)
                {
                    if (page.Tags == null)
                    {
                        page.Tags = new List<Tag>();
                    }
                    page.Tags.Clear();
                    foreach (Tag tag in TagsFor(unitOfWork, post.categories))
                    {
                        page.Tags.Add(tag);
                    }
                }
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
            return Run(username, password, unitOfWork =>
            {
                // Drafts are listed too; pages kept out of the post list are not posts.
                IQueryable<Page> pages = unitOfWork.PageRepository.Get(c => c.Tags)
                    .Where(c => c.ShowPostList)
                    .OrderByDescending(c => c.Published);
                if (numberOfPosts > 0)
                {
                    pages = pages.Take(numberOfPosts);
                }
                return pages.ToList().Select(ToPost).ToArray();
            });
        }

        [XmlRpcMethod("metaWeblog.newMediaObject")]
        public MediaObjectInfo NewMediaObject(string blogid, string username, string password, MediaObject mediaObject)
        {
            return Run(username, password, unitOfWork =>
            {
                string folder = MapPath(UserFilesFolder);
                string[] segments = SafeSegments(mediaObject.name);
                if (segments.Length == 0)
                {
                    throw new MetaWeblogException("The media object has no usable name.");
                }

                string path = Path.Combine(new[] { folder }.Concat(segments).ToArray());
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, mediaObject.bits ?? new byte[0]);

                return new MediaObjectInfo
                {
                    url = SiteUrl(unitOfWork) + UserFilesFolder.Substring(1) + "/" + string.Join("/", segments.Select(Uri.EscapeDataString))
                };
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
            Authenticate(username, password);

            IPrincipal previous = Thread.CurrentPrincipal;
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(username), new[] { AdminRole });
            try
            {
                using (var unitOfWork = DependencyResolver.Current.GetService<IECUnitOfWork>())
                {
                    return call(unitOfWork);
                }
            }
            finally
            {
                Thread.CurrentPrincipal = previous;
            }
        }

        private static void Authenticate(string username, string password)
        {
            bool valid;
            try
            {
                valid = new AccountMembershipService().ValidateUser(username, password);
            }
            catch (ArgumentException)
            {
                // An empty user name or password.
                valid = false;
            }

            if (!valid || !Roles.IsUserInRole(username, AdminRole))
            {
                throw new MetaWeblogException("The user name or password is wrong, or the user is not an administrator.");
            }
        }

        private static Page FindPage(IECUnitOfWork unitOfWork, string postid)
        {
            long id;
            Page page = null;
            if (long.TryParse(postid, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
            {
                page = unitOfWork.PageRepository.Get(c => c.Tags, c => c.Comments).FirstOrDefault(c => c.PageId == id);
            }
            if (page == null)
            {
                throw new MetaWeblogException(string.Format("There is no post with id {0}.", postid));
            }
            return page;
        }

        private static Post ToPost(Page page)
        {
            return new Post
            {
                postid = page.PageId.ToString(CultureInfo.InvariantCulture),
                title = page.Title,
                description = page.ContentHtml,
                excerpt = page.Summary,
                dateCreated = page.Published,
                wp_slug = page.Slug,
                userid = page.LastModifiedUser,
                categories = (page.Tags ?? new List<Tag>()).Select(c => c.TagName).ToArray(),
                permalink = Permalink(page)
            };
        }

        /// <summary>
        /// The post's address as the site itself links it; it needs the current request.
        /// </summary>
        private static string Permalink(Page page)
        {
            if (HttpContext.Current == null)
            {
                return null;
            }
            var url = new UrlHelper(new RequestContext(new HttpContextWrapper(HttpContext.Current), new RouteData()));
            return url.GetSlugUrl(page.Published, page.Slug);
        }

        /// <summary>
        /// Tags by name; a name the site does not know yet becomes a new tag.
        /// </summary>
        private static List<Tag> TagsFor(IECUnitOfWork unitOfWork, IEnumerable<string> categories)
        {
            var tags = new List<Tag>();
            if (categories == null)
            {
                return tags;
            }

            List<Tag> known = unitOfWork.TagRepository.Get().ToList();
            foreach (string name in categories.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                Tag tag = known.FirstOrDefault(c => string.Equals(c.TagName, name, StringComparison.OrdinalIgnoreCase));
                if (tag == null)
                {
                    string tagName = name.Length > 50 ? name.Substring(0, 50) : name;
                    string slug = Slugify(tagName, false, 50);
                    string candidate = slug;
                    for (int i = 2; known.Any(c => string.Equals(c.TagSlug, candidate, StringComparison.OrdinalIgnoreCase)); i++)
                    {
                        string suffix = "-" + i.ToString(CultureInfo.InvariantCulture);
                        candidate = slug.Substring(0, Math.Min(slug.Length, 50 - suffix.Length)) + suffix;
                    }
                    tag = new Tag { TagName = tagName, TagSlug = candidate };
                    unitOfWork.TagRepository.Create(tag);
                    known.Add(tag);
                }
                tags.Add(tag);
            }
            return tags;
        }

        /// <summary>
        /// A slug no other page has: "-2", "-3", ... are added when needed.
        /// </summary>
        private static string UniqueSlug(IECUnitOfWork unitOfWork, string text, bool keepSlashes, long pageId)
        {
            string slug = Slugify(text, keepSlashes, 255);
            List<string> taken = unitOfWork.PageRepository.Get()
                .Where(c => c.PageId != pageId)
                .Select(c => c.Slug)
                .ToList();

            string candidate = slug;
            for (int i = 2; taken.Any(c => string.Equals(c, candidate, StringComparison.OrdinalIgnoreCase)); i++)
            {
                candidate = slug + "-" + i.ToString(CultureInfo.InvariantCulture);
            }
            return candidate;
        }

        /// <summary>
        /// Lower-case letters and digits joined by hyphens. A slug the client chose keeps its "/",
        /// as custom pages use it. A slug may not start with "admin", which the admin area owns.
        /// </summary>
        private static string Slugify(string text, bool keepSlashes, int maxLength)
        {
            var builder = new StringBuilder();
            foreach (char c in (text ?? string.Empty).Trim().ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(c) || (keepSlashes && c == '/'))
                {
                    builder.Append(c);
                }
                else if (builder.Length > 0 && builder[builder.Length - 1] != '-')
                {
                    builder.Append('-');
                }
            }

            string slug = builder.ToString().Trim('-');
            if (slug.Length > maxLength - 10)
            {
                slug = slug.Substring(0, maxLength - 10).Trim('-');
            }
            if (slug.Length == 0)
            {
                slug = "post";
            }
            if (slug.StartsWith("admin", StringComparison.Ordinal))
            {
                slug = "post-" + slug;
            }
            return slug;
        }

        private static long DefaultLayoutId(IECUnitOfWork unitOfWork)
        {
            string name = Setting(unitOfWork, SiteSettingKey.DefaultLayoutName);
            Layout layout = unitOfWork.LayoutRepository.Get().FirstOrDefault(c => c.Name == name)
                ?? unitOfWork.LayoutRepository.Get().OrderBy(c => c.LayoutId).FirstOrDefault();
            if (layout == null)
            {
                throw new MetaWeblogException("The site has no layout for new posts.");
            }
            return layout.LayoutId;
        }

        private static string Setting(IECUnitOfWork unitOfWork, SiteSettingKey key)
        {
            return unitOfWork.SiteSettingRepository[key] ?? string.Empty;
        }

        private static string SiteUrl(IECUnitOfWork unitOfWork)
        {
            return Setting(unitOfWork, SiteSettingKey.SiteUrl).TrimEnd('/');
        }

        private static string MapPath(string virtualPath)
        {
            string path = HostingEnvironment.MapPath(virtualPath);
            if (path == null && HttpContext.Current != null)
            {
                path = HttpContext.Current.Server.MapPath(virtualPath);
            }
            if (path == null)
            {
                throw new MetaWeblogException("The upload folder cannot be found outside the web site.");
            }
            return path;
        }

        /// <summary>
        /// The client's file name split into folder and file names, without empty, "." or ".."
        /// parts and without characters a file name cannot hold, so the file stays in the upload
        /// folder.
        /// </summary>
        private static string[] SafeSegments(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            return (name ?? string.Empty)
                .Split('/', '\\')
                .Select(c => new string(c.Where(x => !invalid.Contains(x) && x != ':').ToArray()).Trim())
                .Where(c => c.Length > 0 && c.Trim('.').Length > 0)
                .ToArray();
        }

        #endregion
    }
}
