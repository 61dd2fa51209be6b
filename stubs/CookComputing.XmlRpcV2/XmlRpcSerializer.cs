// Stand-in for XML-RPC.NET (CookComputing.XmlRpc): reading and writing of XML-RPC <value> elements
// with the value types of the XML-RPC specification that the service's methods take and give
// (string, int/i4, boolean, dateTime.iso8601, base64 read, array, struct).
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace CookComputing.XmlRpc
{
    internal static class XmlRpcSerializer
    {
        private const string DateTimeFormat = "yyyyMMdd'T'HH':'mm':'ss";

        /// <summary>
        /// Converts a &lt;value&gt; element to <paramref name="type"/>: an array to the type's
        /// element type, a struct to the type's public fields, any other value to its own type.
        /// </summary>
        public static object ReadValue(XElement value, Type type)
        {
            XElement typed = value.Elements().FirstOrDefault();
            if (typed == null)
            {
                // A value without a type element is a string.
                return value.Value;
            }

            switch (typed.Name.LocalName)
            {
                case "string":
                    return typed.Value;
                case "i4":
                case "int":
                    return XmlConvert.ToInt32(typed.Value);
                case "boolean":
                    return XmlConvert.ToBoolean(typed.Value);
                case "dateTime.iso8601":
                    // "K" also takes a zone ("Z", "+02:00"), which some clients add; such a time is
                    // given in the server's local time.
                    return DateTime.ParseExact(typed.Value.Trim(), DateTimeFormat + "K", CultureInfo.InvariantCulture, DateTimeStyles.None);
                case "base64":
                    return Convert.FromBase64String(typed.Value);
                case "array":
                    XElement[] values = typed.Elements("data").Elements("value").ToArray();
                    Array array = Array.CreateInstance(type.GetElementType(), values.Length);
                    for (int i = 0; i < values.Length; i++)
                    {
                        array.SetValue(ReadValue(values[i], type.GetElementType()), i);
                    }
                    return array;
                case "struct":
                    return ReadStruct(typed, type);
                default:
                    throw new NotSupportedException("Unknown value type " + typed.Name + ".");
            }
        }

        private static object ReadStruct(XElement structure, Type type)
        {
            object result = Activator.CreateInstance(type);
            foreach (FieldInfo field in type.GetFields())
            {
                // A missing member keeps its default value (MappingAction.Ignore).
                XElement member = structure.Elements("member").FirstOrDefault(c => (string)c.Element("name") == field.Name);
                if (member != null)
                {
                    // A boxed struct is changed in place.
                    field.SetValue(result, ReadValue(member.Element("value"), field.FieldType));
                }
            }
            return result;
        }

        /// <summary>
        /// Writes a value as a &lt;value&gt; element; any other object than those of the XML-RPC
        /// types becomes a struct of its public fields, null ones left out.
        /// </summary>
        public static XElement WriteValue(object value)
        {
            return new XElement("value",
                value is string ? new XElement("string", value)
                : value is int ? new XElement("int", value)
                : value is bool ? new XElement("boolean", (bool)value ? 1 : 0)
                : value is DateTime ? new XElement("dateTime.iso8601", ((DateTime)value).ToString(DateTimeFormat, CultureInfo.InvariantCulture))
                : value is Array ? new XElement("array", new XElement("data", ((Array)value).Cast<object>().Select(WriteValue)))
                : new XElement("struct", value.GetType().GetFields()
                    .Where(c => c.GetValue(value) != null)
                    .Select(c => Member(c.Name, c.GetValue(value)))));
        }

        public static XElement Member(string name, object value)
        {
            return new XElement("member", new XElement("name", name), WriteValue(value));
        }
    }
}
