// Stand-in for XML-RPC.NET (CookComputing.XmlRpc): the exception a service method throws to answer
// with a given XML-RPC fault.
using System;

namespace CookComputing.XmlRpc
{
    /// <summary>
    /// Thrown by a service method, it becomes a &lt;fault&gt; response with this code and the
    /// exception's message as the fault string.
    /// </summary>
    public class XmlRpcFaultException : Exception
    {
        public XmlRpcFaultException(int faultCode, string faultString)
            : base(faultString)
        {
            FaultCode = faultCode;
        }

        public int FaultCode { get; }
    }
}
