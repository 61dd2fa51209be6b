using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using EC.Controllers;
using EC.Models;
using EC.ViewModels;
using Xunit;

namespace EC.Tests
{
    public class InstallTests
    {
        [Fact]
        public void IndexOffersTheDataSourcesAndTheSiteDefaults()
        {
            var result = (ViewResult)new InstallController().Index();

            var sources = (List<KeyValue>)result.ViewData["DataSourceList"];
            Assert.Equal(new[] { "SqlCe", "SqlServer" }, sources.Select(s => s.Key));
            Assert.Equal("SQL Server Compact", sources[0].Value);
            var model = (InstallViewModel)result.Model;
            Assert.Equal("SqlCe", model.DataSource);
            Assert.Equal("Enter your site title", model.SiteTitle);
            Assert.Equal("admin", model.AdminUserName);
        }
    }
}
