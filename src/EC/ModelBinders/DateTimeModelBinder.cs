using System;
using System.Web.Mvc;

namespace EC.ModelBinders
{
    public class DateTimeModelBinder : IModelBinder
    {
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            ValueProviderResult valueResult = bindingContext.ValueProvider.GetValue(bindingContext.ModelName);
            // No value for the name binds nothing, as MVC's own binder does.
            if (valueResult == null)
                return null;
            var modelState = new ModelState { Value = valueResult };
            object actualValue = null;
            try
            {
                // Parsed with the thread's current culture, like DecimalModelBinder.
                actualValue = Convert.ToDateTime(valueResult.AttemptedValue, System.Globalization.CultureInfo.CurrentCulture);
            }
            catch (FormatException e)
            {
                modelState.Errors.Add(e);
            }

            bindingContext.ModelState.Add(bindingContext.ModelName, modelState);
            return actualValue;
        }
    }
}
