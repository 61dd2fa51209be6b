/*
 * Tests the install wizard against the shared TestSite. They check the list of data sources and
 * what Complete leaves behind: site settings, seeded pages with their history, a layout and an
 * admin user. They also check how CheckConnection, SaveConfigAndRecyleApplication and Complete
 * answer once setup has completed, for a taken admin name and for an invalid form. Every database
 * read goes through an IECUnitOfWork resolved from DependencyResolver.Current. The CheckConnection
 * test sets the SetupCompleted setting back to "False" for a while and restores it in a finally
 * block.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Web.Security;
using EC.Controllers;
using EC.Data;
using EC.Models;
using EC.Models.Validations;
using Xunit;

namespace EC.Tests
{
    public class InstallTests
    {
        [Fact]
        public void TheWizardOffersBothDataSourcesByTheirLocalizedNames()
        {
            // Each DataSource member is paired with a display name; the test expects them in enum
            // order and with their localized names.
            var sources = EC.Data.Sql.Base.UnitOfWork.GetEnumKeyValueList<DataSource>();

            Assert.Equal(new[] { "SqlCe", "SqlServer" }, sources.Select(s => s.Key));
            Assert.Equal(new[] { "SQL Server Compact", "SQL Server" }, sources.Select(s => s.Value));
        }

        [Fact]
        public void CompleteMigratesSeedsAndCreatesTheAdmin()
        {
            // Install's JsonResult data must be "OK"; other tests call Install again before their
            // own checks.
            Assert.Equal("OK", TestSite.Install().Data);

            using (var unitOfWork = DependencyResolver.Current.GetService<IECUnitOfWork>())
            {
                Assert.Equal("Test blog", unitOfWork.SiteSettingRepository.Get().First(c => c.SettingKey == "SiteTitle").SettingValue);
                Assert.Equal("True", unitOfWork.SiteSettingRepository.Get().First(c => c.SettingKey == "SetupCompleted").SettingValue);
                // The seeded post's slug plus four seeded page slugs: exactly five pages and five
                // history rows with Operation "Create" must match them.
                var slugs = new[] { TestSite.SeededPost().Slug, "/custom-page", "/archive", "/date-archive", "/contact" };
                Assert.Equal(5, unitOfWork.PageRepository.Get().Count(c => slugs.Contains(c.Slug)));
                Assert.Equal(5, unitOfWork.CreateHistoryRepository<PageHistory>().Get().Count(c => slugs.Contains(c.Slug) && c.Operation.Value == "Create"));
                Assert.True(unitOfWork.LayoutRepository.Get().Any(c => c.Name == "Default Layout"));
                Assert.Equal("Admin", unitOfWork.UserRepository.Get().Single(c => c.Username == TestSite.AdminName).PortalRole.Value);
            }
            // The admin is checked both in the site's user table and through the Membership and
            // Roles providers.
            Assert.True(Membership.ValidateUser(TestSite.AdminName, TestSite.AdminPassword));
            Assert.True(Roles.IsUserInRole(TestSite.AdminName, "Admin"));
            // Once setup is complete, Index redirects instead of returning the wizard view.
            Assert.IsType<RedirectToRouteResult>(TestSite.Controller<InstallController>().Index());
        }

        [Fact]
        public void CheckConnectionTellsASqlCeFileFromAMissingServerUntilSetupHasCompleted()
        {
            TestSite.Install();
            var controller = TestSite.Controller<InstallController>();
            // With setup completed, CheckConnection answers "Fail" even for a SqlCe file, and
            // SaveConfigAndRecyleApplication answers "Fail" without writing App_Data/install.txt.
            Assert.Equal("Fail", ((JsonResult)controller.CheckConnection("SqlCe", @"Data Source = |DataDirectory|\check.sdf")).Data);
            Assert.Equal("Fail", ((JsonResult)controller.SaveConfigAndRecyleApplication(TestSite.InstallModel())).Data);
            Assert.False(File.Exists(Path.Combine(TestSite.Root, "App_Data", "install.txt")));

            // The finally block restores "True" so the other tests keep seeing an installed site
            // even if an assertion here fails.
            SetupCompleted(false);
            try
            {
                // Before setup completes, a SqlCe connection string answers "OK", but no check.sdf
                // is left behind in App_Data.
                Assert.Equal("OK", ((JsonResult)controller.CheckConnection("SqlCe", @"Data Source = |DataDirectory|\check.sdf")).Data);
                Assert.False(File.Exists(Path.Combine(TestSite.Root, "App_Data", "check.sdf")));
                // A loopback server on port 1 with a one-second connect timeout fails quickly, so
                // the SqlServer branch answers "Fail".
                Assert.Equal("Fail", ((JsonResult)controller.CheckConnection("SqlServer", "Data Source=127.0.0.1,1;Connect Timeout=1")).Data);
            }
            finally
            {
                SetupCompleted(true);
            }
        }

        /// <summary>
        /// Writes SetupCompleted as bool text ("True"/"False") through its own unit of work and
        /// saves at once, so a controller's unit of work reads the new value.
        /// </summary>
        private static void SetupCompleted(bool value)
        {
            using (var unitOfWork = DependencyResolver.Current.GetService<IECUnitOfWork>())
            {
                unitOfWork.SiteSettingRepository.Get().First(c => c.SettingKey == "SetupCompleted").SettingValue = value.ToString();
                unitOfWork.Save();
            }
        }

        [Fact]
        public void CompleteAnswersFailForAnAdminNameThatIsTaken()
        {
            TestSite.Install();
            var path = Path.Combine(TestSite.Root, "App_Data", "install.txt");
            // Complete runs with an install.txt that holds the same model as JSON; the finally
            // deletes the file, since the CheckConnection test asserts it is absent.
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(TestSite.InstallModel()));
            try
            {
                var answer = ((JsonResult)TestSite.Controller<InstallController>().Complete(TestSite.InstallModel())).Data;
                // The answer is "Fail:" followed by the message for DuplicateUserName.
                Assert.Equal("Fail:" + AccountValidation.ErrorCodeToString(MembershipCreateStatus.DuplicateUserName), answer);
            }
            finally
            {
                File.Delete(path);
            }
            // Afterwards exactly one user still has the admin name, so the failed Complete added
            // no second one.
            using (var unitOfWork = DependencyResolver.Current.GetService<IECUnitOfWork>())
                Assert.Single(unitOfWork.UserRepository.Get().Where(c => c.Username == TestSite.AdminName));
        }

        [Fact]
        public void CompleteAnswersFailForAnInvalidForm()
        {
            var controller = TestSite.Controller<InstallController>();
            // A single ModelState error is enough for Complete to answer a bare "Fail", without
            // the colon and message.
            controller.ModelState.AddModelError("SiteTitle", "required");

            Assert.Equal("Fail", ((JsonResult)controller.Complete(TestSite.InstallModel())).Data);
        }
    }
}
