using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Script.Serialization;
using System.Web.Security;
using EC.Controllers;
using EC.Data;
using EC.Models;
using EC.ViewModels;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace EC.Tests
{
    /// <summary>
    /// One site for the whole test run, installed the way a person installs it: the wizard's
    /// values saved, the application started, then InstallController.Complete.
    /// </summary>
    public static class TestSite
    {
        /// <summary>Sets the site's copy up before any test reads configuration.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(TestSite).TypeHandle);
        }

        public const string AdminName = "admin";
        public const string AdminPassword = "secret1";
        private static readonly object Lock = new object();
        private static JsonResult installResult;

        public static InstallViewModel InstallModel()
        {
            return new InstallViewModel
                {
                    DataSource = "SqlCe", ConnectionString = @"Data Source = |DataDirectory|\EC.sdf",
                    AdminUserName = AdminName, AdminEmail = "admin@example.com", AdminPassword = AdminPassword, AdminConfirmPassword = AdminPassword,
                    SiteTitle = "Test blog", SiteSlogan = "slogan", SiteUrl = "http://127.0.0.1", SiteDescription = "description",
                    Author = "author", Copyright = "copyright"
                };
        }

        /// <summary>
        /// The site runs from a temporary copy of the web root, which the web configuration system
        /// reads as the application's folder, so the tracked Web.config and App_Data stay untouched.
        /// </summary>
        static TestSite()
        {
            Root = Path.Combine(Path.GetTempPath(), "ec-tests-" + Guid.NewGuid().ToString("N"));
            var source = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "EC"));
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var relative = file.Substring(source.Length + 1);
                if (relative.StartsWith("bin") || relative.StartsWith("obj") || relative.StartsWith("App_Data") && !relative.EndsWith(".sql"))
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, relative)));
                File.Copy(file, Path.Combine(Root, relative));
            }
            AppDomain.CurrentDomain.SetData(".appPath", Root + Path.DirectorySeparatorChar);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
            AppDomain.CurrentDomain.SetData("DataDirectory", Path.Combine(Root, "App_Data"));
            // What the wizard's SaveConfigAndRecyleApplication leaves before it recycles the
            // application: written here, before any configuration is read, since a test process
            // cannot be recycled.
            var web = File.ReadAllText(Path.Combine(Root, "Web.config")).Replace("<connectionStrings>",
                "<connectionStrings><add name=\"ECModelContext\" connectionString=\"" + InstallModel().ConnectionString + "\" providerName=\"System.Data.SqlServerCe.4.0\" />");
            File.WriteAllText(Path.Combine(Root, "Web.config"), web);
            File.WriteAllText(Path.Combine(Root, "App_Data", "install.txt"), new JavaScriptSerializer().Serialize(InstallModel()));
        }

        public static string Root { get; private set; }

        /// <summary>Installs the site once through the wizard and answers what Complete answered.</summary>
        public static JsonResult Install()
        {
            lock (Lock)
            {
                if (installResult != null)
                    return installResult;
                CreateMembershipTables();
                // The application starts with the saved configuration, as the host starts it.
                typeof(MvcApplication).GetMethod("Application_Start", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new MvcApplication(), null);
                installResult = (JsonResult)Controller<InstallController>().Complete(InstallModel());
                return installResult;
            }
        }

        /// <summary>
        /// A controller as MVC gets it (from the MEF resolver, else by its constructor), initialized
        /// for a request to url by the given signed-in user (none: signed out), posting form when
        /// given (as "name=value&amp;...").
        /// </summary>
        public static T Controller<T>(string url = "/", string user = null, string form = null) where T : Controller
        {
            var controller = DependencyResolver.Current.GetService<T>() ?? Activator.CreateInstance<T>();
            var uri = new Uri("http://127.0.0.1" + url);
            var context = new HttpContext(new WorkerRequest(uri.AbsolutePath.TrimStart('/'), uri.Query.TrimStart('?'), form));
            context.User = new GenericPrincipal(new GenericIdentity(user ?? string.Empty), user == null ? new string[0] : Roles.GetRolesForUser(user));
            HttpContext.Current = context;
            var wrapper = new HttpContextWrapper(context);
            var routeData = RouteTable.Routes.GetRouteData(wrapper) ?? new RouteData();
            typeof(Controller).GetMethod("Initialize", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(controller, new object[] { new RequestContext(wrapper, routeData) });
            return controller;
        }

        /// <summary>The post that the install seeds: the first page of the post list.</summary>
        public static Page SeededPost()
        {
            return DependencyResolver.Current.GetService<IECUnitOfWork>().PageRepository.Get().Where(c => c.ShowPostList).OrderBy(c => c.PageId).First();
        }

        private static void CreateMembershipTables()
        {
            var schema = File.ReadAllText(Path.Combine(Root, "App_Data", "aspnetdb.sql"));
            using (var connection = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(Root, "App_Data", "aspnetdb.sqlite")))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = schema;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>A request to the site's copy that maps virtual paths into it, as the host does.</summary>
        private class WorkerRequest : SimpleWorkerRequest
        {
            private readonly byte[] form;

            public WorkerRequest(string page, string query, string form) : base("/", Root, page, query, new StringWriter())
            {
                this.form = form == null ? null : Encoding.UTF8.GetBytes(form);
            }

            public override string MapPath(string path)
            {
                return Path.Combine(Root, path.TrimStart('~', '/'));
            }

            public override string GetHttpVerbName()
            {
                return form == null ? "GET" : "POST";
            }

            public override string GetKnownRequestHeader(int index)
            {
                if (form == null)
                    return base.GetKnownRequestHeader(index);
                if (index == HeaderContentType)
                    return "application/x-www-form-urlencoded";
                return index == HeaderContentLength ? form.Length.ToString() : base.GetKnownRequestHeader(index);
            }

            public override byte[] GetPreloadedEntityBody()
            {
                return form;
            }

            public override bool IsEntireEntityBodyIsPreloaded()
            {
                return form != null;
            }
        }
    }
}
