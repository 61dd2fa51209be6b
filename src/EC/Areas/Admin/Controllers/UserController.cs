using System;
using System.ComponentModel.Composition;
using System.Web.Mvc;
using EC.Data;
using EC.Filters;
using EC.Models;
using EC.Properties;
using Elmah;
using Telerik.Web.Mvc;
using Telerik.Web.Mvc.Extensions;

namespace EC.Areas.Admin.Controllers
{
    /// <summary>
    /// Controller.
    /// </summary>
    [EC.Filters.Authorize(PortalRole.Admin)]
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class UserController : Controller
    {
        /// <summary>
        /// Created per controller instance because of NonShared; it is disposed together with the
        /// controller.
        /// </summary>
        private readonly IECUnitOfWork unitOfWork;

        /// <summary>
        /// Initializes a new instance of the <see cref="UserController"/> class.
        /// </summary>
        /// <param name="unitOfWork">The unit of work.</param>
        [ImportingConstructor]
        public UserController(IECUnitOfWork unitOfWork)
        {
            this.unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Gets the index view.
        /// </summary>
        /// <returns></returns>
        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Lists the specified command.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <returns></returns>
        [GridAction(EnableCustomBinding = true)]
        public ActionResult List(GridCommand command = null)
        {
            // First page load or plain requests bind no grid command, so the defaults are used.
            if (command == null)
            {
                command = new GridCommand();
            }
            var model = unitOfWork.UserRepository.Get();

            // Paging, sorting and filtering are applied to the query, so only the requested page
            // is read.
            return View(model.ToGridModel(command.Page, command.PageSize,
                                          command.SortDescriptors,
                                          command.FilterDescriptors,
                                          command.GroupDescriptors));
        }

        /// <summary>
        /// Inserts the specified user result.
        /// </summary>
        /// <param name="user">The user result.</param>
        /// <param name="command">The command.</param>
        /// <returns>An action result.</returns>
        [HttpPost]
        [GridAction(EnableCustomBinding=true)]
        public ActionResult Insert(User user, GridCommand command = null)
        {
            if (ModelState.IsValid)
            {
                try
                {
                    // Create and its history row are written by the single Save call below.
                    unitOfWork.UserRepository.Create(user);
                    unitOfWork.Save();
                }
                catch (Exception ex)
                {
                    // Logged through ELMAH and reported to the grid as status 500 plus a "message"
                    // header, while the list is still returned as the body.
                    ErrorSignal.FromCurrentContext().Raise(ex);
                    Response.StatusCode = 500;
                    Response.AppendHeader("message", string.Format(ModelLocalization.SaveUnitOfWorkError, user.FullName, ex.Message));
                }
            }

            // Every outcome, valid or not, answers with the refreshed grid page.
            return List(command);
        }

        /// <summary>
        /// Edits the specified user result.
        /// </summary>
        /// <param name="user">The user result.</param>
        /// <param name="command">The command.</param>
        /// <returns></returns>
        [HttpPost]
        [GridAction(EnableCustomBinding = true)]
        public ActionResult Edit(User user, GridCommand command = null)
        {
            if (ModelState.IsValid)
            {
                try
                {
                    // Update marks every column modified, so the posted user must carry all fields
                    // or they are overwritten.
                    unitOfWork.UserRepository.Update(user);
                    unitOfWork.Save();
                }
                catch (Exception ex)
                {
                    ErrorSignal.FromCurrentContext().Raise(ex);
                    Response.StatusCode = 500;
                    Response.AppendHeader("message", string.Format(ModelLocalization.SaveUnitOfWorkError, user.FullName, ex.Message));
                }
            }

            return List(command);
        }

        /// <summary>
        /// Deletes the specified user id.
        /// </summary>
        /// <param name="userId">The user id.</param>
        /// <param name="command">The command.</param>
        /// <returns></returns>
        [HttpPost]
        [GridAction(EnableCustomBinding = true)]
        public ActionResult Delete(int userId, GridCommand command = null)
        {
            // Only the route-bound int is validated here, so this holds unless userId failed to
            // bind.
            if (ModelState.IsValid)
            {
                try
                {
                    // Deleting by id loads the row first; a missing id passes null on and fails
                    // inside the try block.
                    unitOfWork.UserRepository.Delete(userId);
                    unitOfWork.Save();
                }
                catch (Exception ex)
                {
                    ErrorSignal.FromCurrentContext().Raise(ex);
                    Response.StatusCode = 500;
                    Response.AppendHeader("message", string.Format(ModelLocalization.SaveUnitOfWorkError, userId, ex.Message));
                }
            }

            return List(command);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposed before the base class, whether or not disposing is true.
            unitOfWork.Dispose();
            base.Dispose(disposing);
        }

    }
}
