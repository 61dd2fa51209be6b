// Stand-in for ELMAH's ErrorSignal (ELMAH is not served here): instead of handing the exception
// to ELMAH's error log modules, it writes the exception with its stack trace to the trace and
// to standard error. It works with or without a current HttpContext.
using System;
using System.Diagnostics;
using System.Web;

namespace Elmah
{
    public sealed class ErrorSignal
    {
        private readonly HttpContext context;

        private ErrorSignal(HttpContext context)
        {
            this.context = context;
        }

        public static ErrorSignal FromCurrentContext()
        {
            return new ErrorSignal(HttpContext.Current);
        }

        public void Raise(Exception exception)
        {
            var url = context == null ? string.Empty : " (" + context.Request.RawUrl + ")";
            var text = "ELMAH error" + url + ": " + exception;
            Trace.TraceError(text);
            Console.Error.WriteLine(text);
        }
    }
}
