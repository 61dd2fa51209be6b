// Stand-in for XML-RPC.NET (CookComputing.XmlRpc): the attributes that steer dispatch and struct
// mapping, written from the XML-RPC specification and from the callers in this repository.
using System;

namespace CookComputing.XmlRpc
{
    /// <summary>
    /// What happens when a received struct lacks a member of the struct type it is read into.
    /// </summary>
    public enum MappingAction
    {
        /// <summary>The member keeps its default value.</summary>
        Ignore
    }

    /// <summary>
    /// Sets the <see cref="MappingAction"/> of a struct; every struct that the service receives
    /// has Ignore, which is how this stand-in reads each struct.
    /// </summary>
    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class XmlRpcMissingMappingAttribute : Attribute
    {
        public XmlRpcMissingMappingAttribute(MappingAction action)
        {
        }
    }

    /// <summary>
    /// Exposes a public method of an <see cref="XmlRpcService"/> under the given XML-RPC method
    /// name, such as "metaWeblog.newPost".
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class XmlRpcMethodAttribute : Attribute
    {
        public XmlRpcMethodAttribute(string method)
        {
            Method = method;
        }

        public string Method { get; }
    }
}
