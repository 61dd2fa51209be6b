// Stand-in for XML-RPC.NET (CookComputing.XmlRpc): the server base class. A derived class marks its
// public methods with XmlRpcMethod; this class reads the POSTed methodCall, calls the method and
// writes the methodResponse or a fault.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Linq;

namespace CookComputing.XmlRpc
{
    /// <summary>
    /// Base class of an XML-RPC service served as an HTTP handler.
    /// </summary>
    public class XmlRpcService : IHttpHandler
    {
        /// <summary>The fault code of every failure.</summary>
        public const int ErrorCode = -32500;

        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            // Faults are answered with 200 as well, as the XML-RPC specification asks.
            context.Response.ContentType = "text/xml";
            Invoke(context.Request.InputStream).CopyTo(context.Response.OutputStream);
        }

        /// <summary>
        /// Reads a methodCall from the stream, calls the method and returns the methodResponse
        /// (a result or a fault) as a stream positioned at its start.
        /// </summary>
        public Stream Invoke(Stream requestStream)
        {
            XElement response;
            try
            {
                // Whitespace is kept: it can be the content of a string value.
                XElement call = XDocument.Load(requestStream, LoadOptions.PreserveWhitespace).Root;
                string name = call.Element("methodName").Value;
                MethodInfo method = GetType().GetMethods().FirstOrDefault(c => c.GetCustomAttribute<XmlRpcMethodAttribute>()?.Method == name);
                if (method == null)
                {
                    throw new MissingMethodException("Unsupported method: " + name);
                }
                XElement[] values = call.Elements("params").Elements("param").Elements("value").ToArray();
                object[] args = method.GetParameters().Select((c, i) => XmlRpcSerializer.ReadValue(values[i], c.ParameterType)).ToArray();
                response = new XElement("params", new XElement("param", XmlRpcSerializer.WriteValue(method.Invoke(this, args))));
            }
            catch (Exception ex)
            {
                // The method's own exceptions arrive wrapped in a TargetInvocationException.
                Exception error = ex is TargetInvocationException ? ex.InnerException : ex;
                response = new XElement("fault", new XElement("value", new XElement("struct",
                    XmlRpcSerializer.Member("faultCode", ErrorCode),
                    XmlRpcSerializer.Member("faultString", error.Message))));
            }

            var output = new MemoryStream();
            // No byte order mark: some clients do not expect one.
            using (XmlWriter writer = XmlWriter.Create(output, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                new XDocument(new XElement("methodResponse", response)).Save(writer);
            }
            output.Position = 0;
            return output;
        }
    }
}
