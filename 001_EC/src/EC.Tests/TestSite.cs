using System;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Script.Serialization;
using System.Web.Security;
using EC.Controllers;
using EC.ViewModels;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EC.Tests
{
    /// <summary>
    /// One site for the whole test run, installed the way a person installs it: a temporary
    /// App_Data, the wizard's values saved as install.txt, then InstallController.Complete.
    /// </summary>
    public static class TestSite
    {
        public const string AdminName = "admin";
        public const string AdminPassword = "secret1";
        private static readonly object Lock = new object();
        private static JsonResult installResult;

        public static string DataDirectory { get; private set; }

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

        /// <summary>Installs the site once and answers what Complete answered.</summary>
        public static JsonResult Install()
        {
            lock (Lock)
            {
                if (installResult != null)
                    return installResult;
                DataDirectory = Path.Combine(Path.GetTempPath(), "ec-tests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(DataDirectory);
                AppDomain.CurrentDomain.SetData("DataDirectory", DataDirectory);
                CreateMembershipTables();
                var application = new MvcApplication();
                typeof(MvcApplication).GetMethod("RegisterTypeMappings", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(application, null);
                application.CreateDependencyContainer();
                var model = InstallModel();
                File.WriteAllText(Path.Combine(DataDirectory, "install.txt"), new JavaScriptSerializer().Serialize(model));
                installResult = (JsonResult)Controller<InstallController>().Complete(model);
                return installResult;
            }
        }

        /// <summary>
        /// A controller as MVC gets it (from the MEF resolver, else by its constructor), initialized
        /// for a request to url by the given signed-in user.
        /// </summary>
        public static T Controller<T>(string url = "/", string user = null) where T : Controller
        {
            var controller = DependencyResolver.Current.GetService<T>() ?? Activator.CreateInstance<T>();
            var uri = new Uri("http://127.0.0.1" + url);
            var context = new HttpContext(new HttpRequest("", uri.GetLeftPart(UriPartial.Path), uri.Query.TrimStart('?')), new HttpResponse(new StringWriter()));
            if (user != null)
                context.User = new GenericPrincipal(new GenericIdentity(user), Roles.GetRolesForUser(user));
            HttpContext.Current = context;
            var wrapper = new HttpContextWrapper(context);
            var routeData = RouteTable.Routes.GetRouteData(wrapper) ?? new RouteData();
            typeof(Controller).GetMethod("Initialize", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(controller, new object[] { new RequestContext(wrapper, routeData) });
            return controller;
        }

        private static void CreateMembershipTables()
        {
            var schema = File.ReadAllText(Path.Combine(WebRoot, "App_Data", "aspnetdb.sql"));
            using (var connection = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(DataDirectory, "aspnetdb.sqlite")))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = schema;
                    command.ExecuteNonQuery();
                }
            }
        }

        public static string WebRoot
        {
            get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "EC")); }
        }
    }
}
