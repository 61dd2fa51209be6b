/*
 * Serves the admin grid of site settings. List loads every setting except the setup-completed flag
 * and lets the grid page, sort and filter them. Update writes one edited value back and then
 * returns the refreshed grid through List. Both actions share the unit of work from the container,
 * and Dispose releases it. Saving the culture setting also switches the current thread's culture
 * for the rest of that request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web.Mvc;
using EC.Data;
using EC.Data.Infrastructure;
using EC.Filters;
using EC.Models;
using Telerik.Web.Mvc;
using EC.Properties;
using Elmah;
using System.ComponentModel.Composition;
using Telerik.Web.Mvc.Extensions;

namespace EC.Areas.Admin.Controllers
{
    /// <summary>
    /// Only users in the admin portal role reach these actions. NonShared makes the container build
    /// a new controller, with its own unit of work, on each resolution.
    /// </summary>
    [EC.Filters.Authorize(PortalRole.Admin)]
    [Export,PartCreationPolicy(CreationPolicy.NonShared)]
    public class SettingController : Controller
    {
        private readonly IECUnitOfWork unitOfWork;

        [ImportingConstructor]
        public  SettingController(IECUnitOfWork unitOfWork)
        {
            this.unitOfWork = unitOfWork;
        }

        public ActionResult Index()
        {
            return View();
        }

        [GridAction(EnableCustomBinding = true)]
        public ActionResult List(GridCommand command = null)
        {
            // Grid calls without a command, such as a first plain load, get defaults so
            // ToGridModel still receives page, size and descriptors.
            if(command==null)
            {
                command= new GridCommand();
            }
            // Both sides are lowered, so the setup flag stays hidden even if its key is stored in
            // another case.
            var setupKey = Enum.GetName(typeof(SiteSettingKey), SiteSettingKey.SetupCompleted);
            var settings =
                unitOfWork.SiteSettingRepository.Get().Where(c => c.SettingKey.ToLower() != setupKey.ToLower());

            return View(settings.ToGridModel(command.Page, command.PageSize, command.SortDescriptors, command.FilterDescriptors, command.GroupDescriptors));
        }

        [HttpPost]
        [GridAction(EnableCustomBinding = true)]
        public ActionResult Update(SiteSetting setting, GridCommand command = null)
        {
            if (ModelState.IsValid)
            {
                try
                {
                    // First throws when no stored setting has this key. The catch below turns that
                    // into a 500 reply, so an unknown key is never inserted.
                    SiteSetting originalSetting =
                        unitOfWork.SiteSettingRepository.Get().First(s => s.SettingKey == setting.SettingKey);
                    originalSetting.SettingValue = setting.SettingValue;
                    unitOfWork.SiteSettingRepository.Update(originalSetting);
                    ConfigurationProvider.DestoryCacheDependency();
                    unitOfWork.Save();
                    // The culture is applied only after Save succeeds, so a failed save leaves the
                    // thread culture as it was.
                    if (setting.SettingKey ==Enum.GetName(typeof(SiteSettingKey), SiteSettingKey.Culture))
                    {
                        ChangeCulture(setting.SettingValue);
                    }
                }
                catch (Exception ie)
                {
                    ErrorSignal.FromCurrentContext().Raise(ie);
                    
                    // The grid reads the failure from the status code and from the message header,
                    // which carries the key and the exception text.
                    Response.StatusCode = 500;
                    Response.AppendHeader("message", string.Format(ModelLocalization.SaveUnitOfWorkError, setting.SettingKey, ie.Message));
                }
                
            }
            // Whether the model is invalid, saved or failed, the grid always gets the current list
            // back.
            return List(command);
        }
        protected override void Dispose(bool disposing)
        {
            unitOfWork.Dispose();
            base.Dispose(disposing);
        }

        private void ChangeCulture(string cultureName)
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo(cultureName);
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(cultureName);
        }

    }
}
