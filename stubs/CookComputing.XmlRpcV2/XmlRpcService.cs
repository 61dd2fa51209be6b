// Stand-in for XML-RPC.NET (CookComputing.XmlRpc): the server base class. A derived class marks its
// public methods (or those of an interface it implements) with XmlRpcMethod; this class reads the
// POSTed methodCall, calls the method and writes the methodResponse or a fault.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web;
using System.Xml.Linq;

namespace CookComputing.XmlRpc
{
    /// <summary>
    /// Base class of an XML-RPC service served as an HTTP handler.
    /// </summary>
    public class XmlRpcService : IHttpHandler
    {
        /// <summary>The request is not well-formed XML.</summary>
        public const int ParseErrorCode = -32700;

        /// <summary>The XML is not an XML-RPC methodCall.</summary>
        public const int InvalidRequestCode = -32600;

        /// <summary>No method of the service has the requested name.</summary>
        public const int MethodNotFoundCode = -32601;

        /// <summary>Wrong number or types of parameters.</summary>
        public const int InvalidParamsCode = -32602;

        /// <summary>The method's result cannot be written as XML-RPC.</summary>
        public const int InternalErrorCode = -32603;

        /// <summary>Any other exception thrown by the method.</summary>
        public const int ApplicationErrorCode = -32500;

        private static readonly ConcurrentDictionary<Type, Dictionary<string, MethodInfo>> MethodCache =
            new ConcurrentDictionary<Type, Dictionary<string, MethodInfo>>();

        /// <summary>
        /// A new handler serves each request.
        /// </summary>
        public virtual bool IsReusable
        {
            get { return false; }
        }

        /// <summary>
        /// Answers a POSTed methodCall; other verbs get 405.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            if (!string.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = 405;
                context.Response.AppendHeader("Allow", "POST");
                context.Response.ContentType = "text/plain";
                context.Response.Write("This is an XML-RPC service: POST a methodCall to it.");
                return;
            }

            using (Stream response = Invoke(context.Request.InputStream))
            {
                // Faults are answered with 200 as well, as the XML-RPC specification asks.
                context.Response.ContentType = "text/xml";
                context.Response.Charset = "utf-8";
                response.CopyTo(context.Response.OutputStream);
            }
        }

        /// <summary>
        /// Reads a methodCall from the stream, calls the method and returns the methodResponse
        /// (a result or a fault) as a stream positioned at its start.
        /// </summary>
        public Stream Invoke(Stream requestStream)
        {
            var output = new MemoryStream();
            try
            {
                string methodName;
                List<XElement> paramValues;
                XmlRpcSerializer.ReadMethodCall(requestStream, out methodName, out paramValues);

                MethodInfo method = FindMethod(methodName);
                object[] args = ReadArguments(method, paramValues);
                object result = Call(method, args);

                XmlRpcSerializer.WriteResponse(output, result);
            }
            catch (Exception ex)
            {
                int code;
                string message;
                DescribeFault(ex, out code, out message);
                // Drops anything a failed write may have left.
                output.SetLength(0);
                XmlRpcSerializer.WriteFault(output, code, message);
            }
            output.Position = 0;
            return output;
        }

        /// <summary>
        /// The method's own exceptions arrive wrapped in TargetInvocationException; DescribeFault
        /// unwraps them.
        /// </summary>
        private object Call(MethodInfo method, object[] args)
        {
            return method.Invoke(this, args);
        }

        private static void DescribeFault(Exception ex, out int code, out string message)
        {
            while (ex is TargetInvocationException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }

            var fault = ex as XmlRpcFaultException;
            if (fault != null)
            {
                code = fault.FaultCode;
                message = fault.FaultString ?? string.Empty;
                return;
            }

            code = ApplicationErrorCode;
            message = string.IsNullOrEmpty(ex.Message) ? ex.GetType().Name : ex.Message;
        }

        private static object[] ReadArguments(MethodInfo method, List<XElement> paramValues)
        {
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != paramValues.Count)
            {
                throw new XmlRpcFaultException(InvalidParamsCode, string.Format(
                    "{0} takes {1} parameter(s) but the call has {2}.",
                    method.Name, parameters.Length, paramValues.Count));
            }

            var args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                string where = string.Format("parameter {0} ({1})", i + 1, parameters[i].Name);
                args[i] = XmlRpcSerializer.ReadValue(paramValues[i], parameters[i].ParameterType, where, 0);
            }
            return args;
        }

        private MethodInfo FindMethod(string methodName)
        {
            Dictionary<string, MethodInfo> methods = MethodCache.GetOrAdd(GetType(), CollectMethods);
            MethodInfo method;
            if (!methods.TryGetValue(methodName, out method))
            {
                throw new XmlRpcFaultException(MethodNotFoundCode, string.Format("Unsupported method: {0}", methodName));
            }
            return method;
        }

        /// <summary>
        /// Methods of the class itself come first; a name taken there is not replaced by an
        /// interface's method.
        /// </summary>
        private static Dictionary<string, MethodInfo> CollectMethods(Type type)
        {
            var methods = new Dictionary<string, MethodInfo>(StringComparer.Ordinal);

            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                var attribute = method.GetCustomAttribute<XmlRpcMethodAttribute>(true);
                if (attribute != null && !methods.ContainsKey(attribute.Method))
                {
                    methods.Add(attribute.Method, method);
                }
            }

            foreach (Type contract in type.GetInterfaces())
            {
                foreach (MethodInfo method in contract.GetMethods())
                {
                    var attribute = method.GetCustomAttribute<XmlRpcMethodAttribute>(true);
                    if (attribute != null && !methods.ContainsKey(attribute.Method))
                    {
                        // Invoking the interface's method reaches the class's implementation, explicit
                        // or not.
                        methods.Add(attribute.Method, method);
                    }
                }
            }

            return methods;
        }
    }
}
