// Stand-in for Telerik's grid binding (TelerikMvcExtensions is not served here): the grid's state
// (page, page size, sort order) is bound from the request, ToGridModel pages and sorts a query,
// and GridAction answers an XMLHttpRequest with the grid model as JSON ("data" and "total", and the
// ModelState's error messages in "errors").
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Mvc;

namespace Telerik.Web.Mvc
{
    public class SortDescriptor
    {
        public string Member { get; set; }
        public ListSortDirection SortDirection { get; set; }
    }

    /// <summary>
    /// IFilterDescriptor and GroupDescriptor have no members here, unlike Telerik's. The binder
    /// never fills these lists and ToGridModel never reads them, so rows are never filtered or
    /// grouped and Total is the count of the whole query.
    /// </summary>
    public interface IFilterDescriptor
    {
    }

    public class GroupDescriptor
    {
    }

    /// <summary>
    /// Bound from the request fields "page", "size" and "orderBy" (members joined by '~', each
    /// with "-asc" or "-desc", e.g. "TagName-desc"). A page size of 0 shows every row.
    /// </summary>
    [ModelBinder(typeof(GridCommandBinder))]
    public class GridCommand
    {
        public GridCommand()
        {
            Page = 1;
            SortDescriptors = new List<SortDescriptor>();
            FilterDescriptors = new List<IFilterDescriptor>();
            GroupDescriptors = new List<GroupDescriptor>();
        }

        public int Page { get; set; }
        public int PageSize { get; set; }
        public IList<SortDescriptor> SortDescriptors { get; private set; }
        public IList<IFilterDescriptor> FilterDescriptors { get; private set; }
        public IList<GroupDescriptor> GroupDescriptors { get; private set; }
    }

    public class GridCommandBinder : IModelBinder
    {
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            var command = new GridCommand();
            int number;
            if (int.TryParse(Value(bindingContext, "page"), out number) && number > 0)
                command.Page = number;
            if (int.TryParse(Value(bindingContext, "size"), out number) && number > 0)
                command.PageSize = number;
            foreach (var part in (Value(bindingContext, "orderBy") ?? string.Empty).Split(new[] { '~' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var pieces = part.Split('-');
                command.SortDescriptors.Add(new SortDescriptor
                    {
                        Member = pieces[0],
                        SortDirection = pieces.Length > 1 && pieces[1] == "desc" ? ListSortDirection.Descending : ListSortDirection.Ascending
                    });
            }
            return command;
        }

        private static string Value(ModelBindingContext bindingContext, string name)
        {
            var result = bindingContext.ValueProvider.GetValue(name);
            return result == null ? null : result.AttemptedValue;
        }
    }

    public class GridModel
    {
        public IEnumerable Data { get; set; }
        public int Total { get; set; }
    }

    public class GridActionAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// This stub ignores the value. The attribute only turns a GridModel view result into JSON
        /// for Ajax requests, whereas Telerik's attribute pages and sorts the model itself when
        /// this is false.
        /// </summary>
        public bool EnableCustomBinding { get; set; }

        public override void OnActionExecuted(ActionExecutedContext filterContext)
        {
            var view = filterContext.Result as ViewResultBase;
            var model = view == null ? null : view.ViewData.Model as GridModel;
            if (model != null && filterContext.HttpContext.Request.IsAjaxRequest())
            {
                filterContext.Result = new JsonResult
                    {
                        Data = new { data = model.Data, total = model.Total, errors = view.ViewData.ModelState.Values.SelectMany(c => c.Errors).Select(c => c.ErrorMessage) },
                        JsonRequestBehavior = JsonRequestBehavior.AllowGet
                    };
            }
        }
    }
}

namespace Telerik.Web.Mvc.Extensions
{
    public static class QueryableExtensions
    {
        /// <summary>
        /// Sorts by the descriptors (members may be paths, e.g. "PortalRole.Value"; the first property when
        /// paging unsorted rows), then takes the page.
        /// </summary>
        public static GridModel ToGridModel<T>(this IQueryable<T> queryable, int page, int pageSize, IList<SortDescriptor> sortDescriptors, IEnumerable<IFilterDescriptor> filterDescriptors, IEnumerable<GroupDescriptor> groupDescriptors)
        {
            var total = queryable.Count();
            var sorts = sortDescriptors.ToList();
            if (sorts.Count == 0 && pageSize > 0)
                sorts.Add(new SortDescriptor { Member = typeof(T).GetProperties()[0].Name });
            for (var i = 0; i < sorts.Count; i++)
            {
                var parameter = Expression.Parameter(typeof(T), "c");
                var property = sorts[i].Member.Split('.').Aggregate((Expression)parameter, Expression.Property);
                var method = (i == 0 ? "OrderBy" : "ThenBy") + (sorts[i].SortDirection == ListSortDirection.Descending ? "Descending" : string.Empty);
                queryable = queryable.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), method, new[] { typeof(T), property.Type },
                    queryable.Expression, Expression.Quote(Expression.Lambda(property, parameter))));
            }
            if (pageSize > 0)
                queryable = queryable.Skip((Math.Max(page, 1) - 1) * pageSize).Take(pageSize);
            return new GridModel { Data = queryable.ToList(), Total = total };
        }

        public static void Each<T>(this IEnumerable<T> instance, Action<T> action)
        {
            foreach (var item in instance)
                action(item);
        }
    }
}
