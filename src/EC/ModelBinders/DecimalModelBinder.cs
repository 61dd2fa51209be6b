using System;
using System.Web.Mvc;

namespace EC.ModelBinders
{
    public class DecimalModelBinder : IModelBinder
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
                // The value is parsed with the thread's current culture, so the decimal separator
                // depends on it. "1,5" means 1.5 under a comma culture. On a format or overflow
                // error, null is returned and the error is kept in model state.
                actualValue = Convert.ToDecimal(valueResult.AttemptedValue, System.Globalization.CultureInfo.CurrentCulture);
            }
            catch (FormatException e)
            {
                modelState.Errors.Add(e);
            }
            catch (OverflowException e)
            {
                modelState.Errors.Add(e);
            }

            // Model state is added even on success, so the attempted value can be shown again.
            bindingContext.ModelState.Add(bindingContext.ModelName, modelState);
            return actualValue;
        }
    }
}
