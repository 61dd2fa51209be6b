/*
 * Exception for MetaWeblog API failures; each one constructed is raised to Elmah's error signal
 * for the current context.
 */
using System;

namespace EC.API.MetaWeblog
{
    [Serializable]
    public class MetaWeblogException : Exception
    {
        public MetaWeblogException (string message) : base (message)
        {
            Elmah.ErrorSignal.FromCurrentContext ().Raise (this);
        }
    }
}
