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
            // MVC's filter lets non-500 HTTP errors through by wrapping the exception, which Mono
            // answers with 500 whatever the inner code; so a 403 or 404 is passed on here.
            if (context.Exception is HttpException && ((HttpException)context.Exception).GetHttpCode() != 500)
                return;
            base.OnException(context);
            
            // Only errors the base filter turned into an error view are logged here.
            if (context.ExceptionHandled) {
                ErrorSignal.FromCurrentContext().Raise(context.Exception);
            }            
        }
    }
}
