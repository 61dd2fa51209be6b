// Stand-in for XML-RPC.NET (CookComputing.XmlRpc): the attributes that steer dispatch and struct
// mapping, written from the XML-RPC specification and from the callers in this repository.
using System;

namespace CookComputing.XmlRpc
{
    /// <summary>
    /// What happens when a struct member has no counterpart: a member missing from a received
    /// struct, or a null member of a struct being sent.
    /// </summary>
    public enum MappingAction
    {
        /// <summary>A missing member keeps its default value; a null member is left out.</summary>
        Ignore,

        /// <summary>A missing or null member makes the call fail with a fault.</summary>
        Error
    }

    /// <summary>
    /// Sets the <see cref="MappingAction"/> of a struct, class or single member. Without it the
    /// action is <see cref="MappingAction.Error"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class XmlRpcMissingMappingAttribute : Attribute
    {
        public XmlRpcMissingMappingAttribute(MappingAction action)
        {
            Action = action;
        }

        public MappingAction Action { get; }
    }

    /// <summary>
    /// Exposes a public method of an <see cref="XmlRpcService"/> (or of an interface it implements)
    /// under the given XML-RPC method name, such as "metaWeblog.newPost".
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class XmlRpcMethodAttribute : Attribute
    {
        public XmlRpcMethodAttribute(string method)
        {
            if (string.IsNullOrEmpty(method)) throw new ArgumentException("An XML-RPC method name is required.", "method");
            Method = method;
        }

        public string Method { get; }
    }
}
