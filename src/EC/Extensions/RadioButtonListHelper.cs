using System;
using System.Linq.Expressions;
using System.Web.Mvc;
using System.Web.Mvc.Html;

namespace EC.Extensions
{
    /// <summary>
    /// Helpers rendering a property as radio buttons through the "RadioButtonList" editor template.
    /// </summary>
    public static class RadioButtonListHelper
    {
        /// <summary>
        /// Creates the radio button list.
        /// </summary>
        /// <typeparam name="TModel">The type of the model.</typeparam>
        /// <typeparam name="TProperty">The type of the property.</typeparam>
        /// <param name="htmlHelper">The HTML helper.</param>
        /// <param name="expression">The expression.</param>
        /// <param name="items">The items.</param>
        /// <returns>string</returns>
        public static MvcHtmlString RadioButtonListFor<TModel, TProperty>(
            this HtmlHelper<TModel> htmlHelper,
            Expression<Func<TModel, TProperty>> expression,
            params string[] items)
        {
            // Plain strings become a SelectList whose items use each string as both value and
            // text.
            return RadioButtonListFor(htmlHelper, expression, new SelectList(items));
        }

        /// <summary>
        /// Creates the radio button list.
        /// </summary>
        /// <typeparam name="TModel">The type of the model.</typeparam>
        /// <typeparam name="TProperty">The type of the property.</typeparam>
        /// <param name="htmlHelper">The HTML helper.</param>
        /// <param name="expression">The expression.</param>
        /// <param name="items">The items.</param>
        /// <returns>string</returns>
        public static MvcHtmlString RadioButtonListFor<TModel, TProperty>(
            this HtmlHelper<TModel> htmlHelper,
            Expression<Func<TModel, TProperty>> expression,
            System.Collections.Generic.IEnumerable<SelectListItem> items)
        {
            // The expression is compiled and run on the model to find the current value, so a null
            // model makes the call fail.
            var func = expression.Compile();
            var selectedValue = func.Invoke(htmlHelper.ViewData.Model);
            // The current value becomes the selected item, so the template can mark the matching
            // radio button as checked.
            var selectList = new SelectList(items, "Value", "Text", selectedValue);
            // Needs an editor template named "RadioButtonList" that reads "selectList" from its
            // view data.
            return EditorExtensions
                       .EditorFor(htmlHelper, expression, "RadioButtonList",
                                  new { selectList = selectList });
        }
    }
}
