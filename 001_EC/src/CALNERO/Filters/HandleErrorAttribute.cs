using System;
using System.ComponentModel.Composition;
using System.Web;
using System.Web.Mvc;
using Elmah;

namespace EC.Filters {
    /// <summary>
    /// Exported so MEF can supply this filter in place of the MVC default.
    /// </summary>
    [Export]
    public class HandleErrorAttribute : System.Web.Mvc.HandleErrorAttribute {
        public override void OnException(ExceptionContext context) {
            base.OnException(context);
            
            // Only errors the base filter turned into an error view are logged here.
            if (context.ExceptionHandled) {
                ErrorSignal.FromCurrentContext().Raise(context.Exception);
            }            
        }
    }
}
