using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Mvc;
using System.Web.Security;
using EC.Controllers;
using EC.Data;
using EC.Models;
using Xunit;

namespace EC.Tests
{
    public class InstallTests
    {
        [Fact]
        public void TheWizardOffersBothDataSourcesByTheirLocalizedNames()
        {
            var sources = EC.Data.Sql.Base.UnitOfWork.GetEnumKeyValueList<DataSource>();

            Assert.Equal(new[] { "SqlCe", "SqlServer" }, sources.Select(s => s.Key));
            Assert.Equal(new[] { "SQL Server Compact", "SQL Server" }, sources.Select(s => s.Value));
        }

        [Fact]
        public void CompleteMigratesSeedsAndCreatesTheAdmin()
        {
            Assert.Equal("OK", TestSite.Install().Data);

            using (var unitOfWork = DependencyResolver.Current.GetService<IECUnitOfWork>())
            {
                Assert.Equal("Test blog", unitOfWork.SiteSettingRepository.Get().First(c => c.SettingKey == "SiteTitle").SettingValue);
                Assert.Equal("True", unitOfWork.SiteSettingRepository.Get().First(c => c.SettingKey == "SetupCompleted").SettingValue);
                var slugs = new[] { TestSite.SeededPost().Slug, "/custom-page", "/archive", "/date-archive", "/contact" };
                Assert.Equal(5, unitOfWork.PageRepository.Get().Count(c => slugs.Contains(c.Slug)));
                Assert.Equal(5, unitOfWork.CreateHistoryRepository<PageHistory>().Get().Count(c => slugs.Contains(c.Slug) && c.Operation.Value == "Create"));
                Assert.True(unitOfWork.LayoutRepository.Get().Any(c => c.Name == "Default Layout"));
                Assert.Equal("Admin", unitOfWork.UserRepository.Get().Single(c => c.Username == TestSite.AdminName).PortalRole.Value);
            }
            Assert.True(Membership.ValidateUser(TestSite.AdminName, TestSite.AdminPassword));
            Assert.True(Roles.IsUserInRole(TestSite.AdminName, "Admin"));
            Assert.IsType<RedirectToRouteResult>(TestSite.Controller<InstallController>().Index());
        }

        [Fact]
        public void CheckConnectionTellsASqlCeFileFromAMissingServer()
        {
            var controller = TestSite.Controller<InstallController>();

            Assert.Equal("OK", ((JsonResult)controller.CheckConnection("SqlCe", @"Data Source = |DataDirectory|\check.sdf")).Data);
            Assert.False(File.Exists(Path.Combine(TestSite.Root, "App_Data", "check.sdf")));
            Assert.Equal("Fail", ((JsonResult)controller.CheckConnection("SqlServer", "Data Source=127.0.0.1,1;Connect Timeout=1")).Data);
        }

        [Fact]
        public void CompleteAnswersFailForAnInvalidForm()
        {
            var controller = TestSite.Controller<InstallController>();
            controller.ModelState.AddModelError("SiteTitle", "required");

            Assert.Equal("Fail", ((JsonResult)controller.Complete(TestSite.InstallModel())).Data);
        }
    }
}
