/*
 * Runs the first-time setup wizard. Index shows a form prefilled from the existing connection
 * string and database, or from defaults, and CheckConnection tests a chosen data source.
 * SaveConfigAndRecyleApplication writes the connection string to Web.config and a JSON copy of the
 * form to install.txt in the data directory, then recycles the application. After the restart,
 * Complete acts only when the posted form equals that stored copy: it migrates the database,
 * stores the site settings, creates the administrator in the membership store and the user table,
 * signs them in and deletes install.txt. The route table is rebuilt whenever setup is found or
 * made complete.
 */
using System;
using System.Configuration;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Security;
using EC.Data.Sql;
using EC.Migrations;
using EC.Models;
using EC.Models.Validations;
using EC.Properties;
using EC.ViewModels;
using System.Web.Script.Serialization;
using System.Web.Configuration;
using Configuration = EC.Migrations.Configuration;

namespace EC.Controllers
{
    public class InstallController : Controller
    {
        // GET: /Install/
        public ActionResult Index()
        {
            // Once setup is complete the wizard is closed: routes are rebuilt before redirecting
            // to the Default route.
            if (Configuration.HasSetupCompleted())
            {
                ReinstallRouteTable();
                return RedirectToRoute("Default");
            }

            // The data source choices come from the DataSource enum; the prefilled values come
            // from GenerateInstallViewModel.
            ViewData["DataSourceList"] = Data.Sql.Base.UnitOfWork.GetEnumKeyValueList<DataSource>();
            var installViewModel = GenerateInstallViewModel();

            return View("~/Views/Install/Index.cshtml", "~/Areas/Admin/Views/Shared/_InstallLayout.cshtml",installViewModel );
                
        }

        /// <summary>
        /// Echoes the submitted model into a partial view; nothing is validated or stored here.
        /// </summary>
        public ActionResult Confirm(InstallViewModel viewModel)
        {
            return PartialView(viewModel);
        }

        [HttpPost]
        public ActionResult Complete(InstallViewModel viewModel)
        {
            // An invalid model, a missing install.txt or a stored copy that differs from the
            // posted model all fall through to the plain Fail answer.
            if (ModelState.IsValid)
            {
                try
                {
                    // install.txt is written by SaveConfigAndRecyleApplication before the restart
                    // and ties this call to that earlier step.
                    string path = Path.Combine(AppDomain.CurrentDomain.GetData("DataDirectory").ToString(), "install.txt");
                    if (System.IO.File.Exists(path))
                    {
                        var json = new System.Web.Script.Serialization.JavaScriptSerializer();
                        var stredFile = System.IO.File.ReadAllText(path);
                        var install = json.Deserialize<InstallViewModel>(stredFile);
                        // The posted form must equal, as InstallViewModel.Equals decides, the copy
                        // saved together with the connection string.
                        if (install.Equals(viewModel))
                        {
                            ComplateInstallation(viewModel);
                            ReinstallRouteTable();
                            // The file is deleted only after a successful install, so a later
                            // Complete finds no file and answers Fail.
                            System.IO.File.Delete(path);
                            return Json(ModelLocalization.OK, JsonRequestBehavior.AllowGet);
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Errors from migration or user creation are returned with their message and
                    // not rethrown; install.txt is kept, so the step can be posted again.
                    return Json(ModelLocalization.Fail + ":" + ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            return Json(ModelLocalization.Fail, JsonRequestBehavior.AllowGet);

        }

        public ActionResult SaveConfigAndRecyleApplication(InstallViewModel viewModel)
        {
            // Once setup has completed, the wizard's steps are closed, as Index is.
            if (Configuration.HasSetupCompleted())
                return Json(ModelLocalization.Fail, JsonRequestBehavior.AllowGet);
            try
            {
                // Opens the root Web.config for editing; saving with
                // ConfigurationSaveMode.Modified writes only what changed.
                var web = WebConfigurationManager.OpenWebConfiguration("~");
                var connectionStringSetting = CreateConnectionStringSetting(viewModel.DataSource, viewModel.ConnectionString);

                // Removing the old ECModelContext entry before adding the new one keeps a single
                // entry under that name.
                web.ConnectionStrings.ConnectionStrings.Remove("ECModelContext");
                web.ConnectionStrings.ConnectionStrings.Add(connectionStringSetting);
                var json = new System.Web.Script.Serialization.JavaScriptSerializer();

                string path = Path.Combine(AppDomain.CurrentDomain.GetData("DataDirectory").ToString(), "install.txt");
                // The whole form is serialized so that Complete can compare the posted form
                // against it after the restart.
                var installStr = json.Serialize(viewModel);
                System.IO.File.WriteAllText(path, installStr);
                // Saving Web.config may restart the application at once on Mono, so install.txt is
                // written before; when Mono holds the restart back, the application is recycled
                // here, once this answer has been sent.
                web.Save(ConfigurationSaveMode.Modified);
                System.Threading.Tasks.Task.Delay(1000).ContinueWith(c => HttpRuntime.UnloadAppDomain());
                return Json(ModelLocalization.InstalationFirstStepOk, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                // Failures are logged through Elmah and reported with status 500, the exception
                // message in a "message" header and a Fail body.
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                Response.StatusCode = 500;
                Response.AppendHeader("message", ex.Message);
                return Json(ModelLocalization.Fail, JsonRequestBehavior.AllowGet);
            }
        }

        public ActionResult CheckConnection(string dataSource, string connectionString)
        {
            if (Configuration.HasSetupCompleted())
                return Json(ModelLocalization.Fail, JsonRequestBehavior.AllowGet);
            try
            {

                // For SqlCe a missing .sdf file is created first so that Open can succeed; the
                // flag records that this call made the file.
                var isCreatedDatabase = false;
                if (dataSource == "SqlCe")
                {
                    var filePath = GetSqlCeFilePath(connectionString);
                    if (!System.IO.File.Exists(filePath))
                    {
                        var engine = new SqlCeEngine(connectionString);
                        engine.CreateDatabase();
                        isCreatedDatabase = true;
                    }
                }
                // An unknown dataSource makes CreateConnection throw ArgumentOutOfRangeException,
                // which the catch turns into Fail, as it does for any failed Open.
                using (var connection = CreateConnection(dataSource, connectionString))
                {
                    connection.Open();
                    connection.Close();
                }
                if (dataSource == "SqlCe")
                {
                    // Only a file this test created is deleted, so after a successful test an
                    // existing SqlCe database is untouched and no new file is left behind.
                    if (isCreatedDatabase)
                    {
                        var filePath = GetSqlCeFilePath(connectionString);
                        System.IO.File.Delete(filePath);
                    }
                }
                return Json(ModelLocalization.OK, JsonRequestBehavior.AllowGet);
            }
            catch (Exception)
            {
                return Json(ModelLocalization.Fail, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Order matters: the database is migrated first because each setting below is found with
        /// First, which throws InvalidOperationException if the SiteSetting row for that key is
        /// absent.
        /// </summary>
        private static void ComplateInstallation(InstallViewModel viewModel)
        {
                // Initialize(true) forces the migrations initializer to run now, not on first use
                // of the context.
                Database.SetInitializer(new MigrateDatabaseToLatestVersion<ECModelContext, Configuration>());
                var db = new ECModelContext();
                var unitOfWork = new ECUnitOfWork(db);
                db.Database.Initialize(true);

                unitOfWork.SiteSettingRepository.Get().First(c => c.SettingKey == "SiteUrl").SettingValue = viewModel.SiteUrl;
                unitOfWork.SiteSettingRepository.Get().First(c => c.SettingKey == "SiteTitle").SettingValue = viewModel.SiteTitle;
                unitOfWork.SiteSettingRepository.Get().First(c => c.SettingKey == "SiteSlogan").SettingValue = viewModel.SiteSlogan;
                unitOfWork.SiteSettingRepository.Get().First(c => c.SettingKey == "SiteDescription").SettingValue = viewModel.SiteDescription;
                unitOfWork.SiteSettingRepository.Get().First(c => c.SettingKey == "Copyright").SettingValue = viewModel.Copyright;
                unitOfWork.SiteSettingRepository.Get().First(c => c.SettingKey == "Author").SettingValue = viewModel.Author;

                // The administrator's user name is stored as the AdminAuthenticationId setting.
                unitOfWork.SiteSettingRepository.Get().First(c => c.SettingKey == "AdminAuthenticationId").SettingValue = viewModel.AdminUserName;
                unitOfWork.SiteSettingRepository.Get().First(c => c.SettingKey == "Email").SettingValue = viewModel.AdminEmail;

                // true.ToString() stores the string "True".
                unitOfWork.SiteSettingRepository.Get().First(c => c.SettingKey == SiteSettingKey.SetupCompleted.ToString()).SettingValue = true.ToString();

                IMembershipService membershipService = new AccountMembershipService();
                // The membership account is created before anything is saved; a failed status
                // throws, so Save below is not called and the setting changes and User row are not
                // written through this unit of work.
                var createStatus = membershipService.CreateUser(viewModel.AdminUserName, viewModel.AdminPassword,
                                             viewModel.AdminEmail, null, PortalRole.Admin);
                if (createStatus != MembershipCreateStatus.Success)
                    throw new MembershipCreateUserException(AccountValidation.ErrorCodeToString(createStatus));

                // Adds the matching User row with the admin role; the site title serves as its
                // full name.
                unitOfWork.UserRepository.Create(new User
                                                     {
                                                         Username = viewModel.AdminUserName,
                                                         Email = viewModel.AdminEmail,
                                                         FullName = viewModel.SiteTitle,
                                                         PortalRole = PortalRole.Admin,
                                                         OpenIds = null
                                                     });
                unitOfWork.Save();
                unitOfWork.Dispose();
                IFormsAuthenticationService formsAuthenticationService = new FormsAuthenticationService();
                formsAuthenticationService.SignIn(viewModel.AdminUserName, true);
                ReinstallRouteTable();
            
        }

        /// <summary>
        /// Connection details come from Web.config when an ECModelContext entry has a non-empty
        /// string, otherwise a SqlCe file EC.sdf in the data directory; site values come from an
        /// existing database, otherwise from the migration defaults.
        /// </summary>
        private static InstallViewModel GenerateInstallViewModel()
        {
            var viewModel = new InstallViewModel();
            

            if (IsExistsConnectionString())
            {
                viewModel.DataSource = GetDataSource(WebConfigurationManager.ConnectionStrings["ECModelContext"].ProviderName);
                viewModel.ConnectionString = WebConfigurationManager.ConnectionStrings["ECModelContext"].ConnectionString;
            }
            else
            {
                viewModel.DataSource = "SqlCe";
                viewModel.ConnectionString = @"Data Source = |DataDirectory|\EC.sdf";
            }

            if (IsExistsDatabase())
            {
                var unitOfWork = new ECUnitOfWork(new ECModelContext());
                
                viewModel.SiteUrl = unitOfWork.SiteSettingRepository[SiteSettingKey.SiteUrl];
                viewModel.SiteDescription = unitOfWork.SiteSettingRepository[SiteSettingKey.SiteDescription];
                viewModel.SiteTitle = unitOfWork.SiteSettingRepository[SiteSettingKey.SiteTitle];
                viewModel.SiteSlogan = unitOfWork.SiteSettingRepository[SiteSettingKey.SiteSlogan];
                viewModel.Author = unitOfWork.SiteSettingRepository[SiteSettingKey.Author];
                viewModel.Copyright = unitOfWork.SiteSettingRepository[SiteSettingKey.Copyright];

                string adminRole = Enum.GetName(typeof(PortalRole), PortalRole.Admin);

                // The admin is the first user whose PortalRole value equals the enum name, e.g.
                // "Admin" for PortalRole.Admin; with none, the name defaults to "admin" and the
                // email stays unset.
                var admin = unitOfWork.UserRepository.Get().FirstOrDefault(c => c.PortalRole.Value == adminRole);
                if (admin != null)
                {
                    viewModel.AdminUserName = admin.Username;
                    viewModel.AdminEmail = admin.Email;
                }
                else
                    viewModel.AdminUserName = "admin";
                unitOfWork.Dispose();
            }
            else
            {
                viewModel.SiteUrl = Configuration.GetSiteDefault(SiteSettingKey.SiteUrl);
                viewModel.SiteDescription = Configuration.GetSiteDefault(SiteSettingKey.SiteDescription);
                viewModel.SiteTitle = Configuration.GetSiteDefault(SiteSettingKey.SiteTitle);
                viewModel.SiteSlogan = Configuration.GetSiteDefault(SiteSettingKey.SiteSlogan);
                viewModel.Author = Configuration.GetSiteDefault(SiteSettingKey.Author);
                viewModel.Copyright = Configuration.GetSiteDefault(SiteSettingKey.Copyright);
                viewModel.AdminUserName = "admin";
            }
            return viewModel;

        }

        /// <summary>
        /// Clearing first avoids registering the same routes twice, since adding a route under an
        /// existing name throws.
        /// </summary>
        private static void ReinstallRouteTable()
        {
            RouteTable.Routes.Clear();
            AreaRegistration.RegisterAllAreas();
            MvcApplication.RegisterRoutes(RouteTable.Routes);
        }

        /// <summary>
        /// Any provider other than the SqlServerCe 4.0 one maps to SqlServer; GetProviderName is
        /// the inverse, mapping any value other than "SqlCe" to System.Data.SqlClient.
        /// </summary>
        private static string GetDataSource(string providerName)
        {
            switch (providerName)
            {
                case "System.Data.SqlServerCe.4.0":
                    return DataSource.SqlCe.ToString();

                default:
                    return DataSource.SqlServer.ToString();
            }
        }

        private static string GetProviderName(string dataSource)
        {
            switch (dataSource)
            {
                case "SqlCe":
                    return "System.Data.SqlServerCe.4.0";
                default:
                    return "System.Data.SqlClient";
            }
        }

        /// <summary>
        /// A connection or configuration error counts as no database, so the form falls back to
        /// defaults.
        /// </summary>
        private static bool IsExistsDatabase()
        {
            try
            {
                using (var context = new ECModelContext())
                    return context.Database.Exists();
            }
            catch (Exception)
            {
                return false;
            }

        }
        /// <summary>
        /// A missing entry makes the indexer return null; the resulting exception is caught and
        /// read as false.
        /// </summary>
        private static bool IsExistsConnectionString()
        {
            try
            {
                return !string.IsNullOrEmpty(WebConfigurationManager.ConnectionStrings["ECModelContext"].ConnectionString);
            }
            catch (Exception)
            {
                return false;
            }
            
        }

        /// <summary>
        /// Only "SqlCe" and "SqlServer" are accepted; with forceCreate set, a missing SqlCe file is
        /// created first, and the connection is returned unopened.
        /// </summary>
        private static DbConnection CreateConnection(string dataSource, string connectionString, bool forceCreate = false)
        {
            switch (dataSource)
            {
                case "SqlCe":
                    if (forceCreate)
                    {
                        var filePath = GetSqlCeFilePath(connectionString);

                        if (!System.IO.File.Exists(filePath))
                        {
                            var engine = new SqlCeEngine(connectionString);
                            engine.CreateDatabase();
                        }
                    }
                    return new SqlCeConnection(connectionString);
               
                case "SqlServer":
                    return new SqlConnection(connectionString);
            }
            throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// The entry is named ECModelContext, the name that IsExistsConnectionString and
        /// GenerateInstallViewModel read back.
        /// </summary>
        private static ConnectionStringSettings CreateConnectionStringSetting(string dataSource, string connectionString)
        {
            var connectionStringSetting = new ConnectionStringSettings("ECModelContext", connectionString, GetProviderName(dataSource));
            return connectionStringSetting;
        }

        /// <summary>
        /// Takes the text from the first '=' through ".sdf", so Data Source must be the first key;
        /// the search lowercases, so ".SDF" matches too. With the data directory X, "Data Source =
        /// |DataDirectory|\EC.sdf" becomes "Data Source = X\EC.sdf": start is 13, ".sdf" is at 18,
        /// length is 18 - 13 + 4 = 9, and the trimmed result is "X\EC.sdf".
        /// </summary>
        private static string GetSqlCeFilePath(string connectionString)
        {
            var path = connectionString.Replace("|DataDirectory|", AppDomain.CurrentDomain.GetData("DataDirectory").ToString());
            var start = path.IndexOf('=') + 1;
            var lenght = path.ToLower().IndexOf(@".sdf", StringComparison.Ordinal) - start + 4;
            path = path.Substring(start, lenght).Trim();
            return path;
        }
    }

}
