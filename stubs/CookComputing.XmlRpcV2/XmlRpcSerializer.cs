// Stand-in for XML-RPC.NET (CookComputing.XmlRpc): reading of methodCall documents and writing of
// methodResponse documents, with the value types of the XML-RPC specification (string, int/i4,
// boolean, double, dateTime.iso8601, base64, array, struct).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace CookComputing.XmlRpc
{
    internal static class XmlRpcSerializer
    {
        private const int MaxDepth = 64;

        private const string DateTimeFormat = "yyyyMMdd'T'HH':'mm':'ss";

        /// <summary>
        /// Layouts seen from clients: the specification's compact form, the extended ISO 8601
        /// form, optional fractions of a second, and a time written without colons.
        /// </summary>
        private static readonly string[] DateTimeFormats =
        {
            "yyyyMMdd'T'HH':'mm':'ss",
            "yyyyMMdd'T'HH':'mm':'ss.FFFFFFF",
            "yyyyMMdd'T'HHmmss",
            "yyyy'-'MM'-'dd'T'HH':'mm':'ss",
            "yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFFFFF",
            "yyyyMMdd"
        };

        #region Reading

        public static void ReadMethodCall(Stream input, out string methodName, out List<XElement> paramValues)
        {
            XDocument document;
            try
            {
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null
                };
                using (XmlReader reader = XmlReader.Create(input, settings))
                {
                    // Whitespace is kept: it can be the content of a string value.
                    document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
                }
            }
            catch (XmlException ex)
            {
                throw new XmlRpcFaultException(XmlRpcService.ParseErrorCode, "The request is not well-formed XML: " + ex.Message);
            }

            XElement root = document.Root;
            if (root == null || root.Name.LocalName != "methodCall")
            {
                throw new XmlRpcFaultException(XmlRpcService.InvalidRequestCode, "The request is not an XML-RPC methodCall.");
            }

            XElement name = Child(root, "methodName");
            if (name == null || name.Value.Trim().Length == 0)
            {
                throw new XmlRpcFaultException(XmlRpcService.InvalidRequestCode, "The methodCall has no methodName.");
            }
            methodName = name.Value.Trim();

            paramValues = new List<XElement>();
            XElement parameters = Child(root, "params");
            if (parameters == null)
            {
                return;
            }
            foreach (XElement param in Children(parameters, "param"))
            {
                XElement value = Child(param, "value");
                if (value == null)
                {
                    throw new XmlRpcFaultException(XmlRpcService.InvalidRequestCode, "A param of the methodCall has no value.");
                }
                paramValues.Add(value);
            }
        }

        /// <summary>
        /// Converts a &lt;value&gt; element to <paramref name="target"/>. An object target takes
        /// the value's own type: string, int, bool, double, DateTime, byte[], object[] or
        /// Dictionary&lt;string, object&gt; for a struct.
        /// </summary>
        public static object ReadValue(XElement value, Type target, string where, int depth)
        {
            if (depth > MaxDepth)
            {
                throw Invalid(where, "values are nested too deeply");
            }

            Type type = Nullable.GetUnderlyingType(target) ?? target;
            XElement typed = value.Elements().FirstOrDefault();
            // A value without a type element is a string.
            string xmlType = typed == null ? "string" : typed.Name.LocalName;
            string text = typed == null ? value.Value : typed.Value;

            switch (xmlType)
            {
                case "string":
                    Expect(type, where, xmlType, typeof(string));
                    return text;

                case "i4":
                case "int":
                    int number;
                    if (!int.TryParse(text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number))
                    {
                        throw Invalid(where, "'" + text + "' is not an int");
                    }
                    // Clients differ on whether ids are strings or ints; a string target takes either.
                    if (type == typeof(string)) return number.ToString(CultureInfo.InvariantCulture);
                    if (type == typeof(long)) return (long)number;
                    if (type == typeof(double)) return (double)number;
                    Expect(type, where, xmlType, typeof(int));
                    return number;

                case "boolean":
                    Expect(type, where, xmlType, typeof(bool));
                    switch (text.Trim())
                    {
                        case "1":
                        case "true":
                            return true;
                        case "0":
                        case "false":
                            return false;
                        default:
                            throw Invalid(where, "'" + text + "' is not a boolean");
                    }

                case "double":
                    double real;
                    if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out real))
                    {
                        throw Invalid(where, "'" + text + "' is not a double");
                    }
                    Expect(type, where, xmlType, typeof(double));
                    return real;

                case "dateTime.iso8601":
                    Expect(type, where, xmlType, typeof(DateTime));
                    return ParseDateTime(text.Trim(), where);

                case "base64":
                    Expect(type, where, xmlType, typeof(byte[]));
                    try
                    {
                        return Convert.FromBase64String(text.Trim());
                    }
                    catch (FormatException)
                    {
                        throw Invalid(where, "the base64 content is not valid");
                    }

                case "nil":
                    if (type.IsValueType && type == target)
                    {
                        throw Invalid(where, "nil given where " + Describe(type) + " is expected");
                    }
                    return null;

                case "array":
                    return ReadArray(typed, type, where, depth);

                case "struct":
                    return ReadStruct(typed, type, where, depth);

                default:
                    throw Invalid(where, "unknown value type <" + xmlType + ">");
            }
        }

        private static object ReadArray(XElement array, Type type, string where, int depth)
        {
            Type elementType;
            if (type == typeof(object))
            {
                elementType = typeof(object);
            }
            else if (type.IsArray && type.GetArrayRank() == 1)
            {
                elementType = type.GetElementType();
            }
            else
            {
                throw Mismatch(where, "array", type);
            }

            XElement data = Child(array, "data");
            List<XElement> values = data == null ? new List<XElement>() : Children(data, "value").ToList();
            Array result = Array.CreateInstance(elementType, values.Count);
            for (int i = 0; i < values.Count; i++)
            {
                result.SetValue(ReadValue(values[i], elementType, where + "[" + i + "]", depth + 1), i);
            }
            return result;
        }

        private static object ReadStruct(XElement structure, Type type, string where, int depth)
        {
            if (type == typeof(object))
            {
                var dictionary = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (XElement member in Children(structure, "member"))
                {
                    string name = MemberName(member, where);
                    dictionary[name] = ReadValue(MemberValue(member, where, name), typeof(object), where + "." + name, depth + 1);
                }
                return dictionary;
            }

            if (type.IsPrimitive || type == typeof(string) || type.IsArray || type == typeof(DateTime) || type.IsAbstract || type.IsInterface)
            {
                throw Mismatch(where, "struct", type);
            }

            object result;
            try
            {
                result = Activator.CreateInstance(type);
            }
            catch (MissingMethodException)
            {
                throw Invalid(where, Describe(type) + " has no parameterless constructor");
            }

            Dictionary<string, MemberInfo> members = MappedMembers(type, forWriting: false);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (XElement member in Children(structure, "member"))
            {
                string name = MemberName(member, where);
                MemberInfo target;
                // Members the type does not know are skipped: clients send extra ones.
                if (!members.TryGetValue(name, out target))
                {
                    continue;
                }
                object memberValue = ReadValue(MemberValue(member, where, name), MemberType(target), where + "." + name, depth + 1);
                SetMember(target, result, memberValue);
                seen.Add(name);
            }

            foreach (KeyValuePair<string, MemberInfo> member in members)
            {
                if (!seen.Contains(member.Key) && ActionOf(member.Value, type) == MappingAction.Error)
                {
                    throw Invalid(where, "the struct has no member '" + member.Key + "', which " + Describe(type) + " requires");
                }
            }
            return result;
        }

        private static DateTime ParseDateTime(string text, string where)
        {
            string local = text;
            TimeSpan? offset = null;

            if (local.EndsWith("Z", StringComparison.OrdinalIgnoreCase))
            {
                offset = TimeSpan.Zero;
                local = local.Substring(0, local.Length - 1);
            }
            else
            {
                // An offset follows the time part: "...T10:00:00+02:00" or "...T10:00:00-0500".
                int t = local.IndexOf('T');
                int sign = t < 0 ? -1 : local.LastIndexOfAny(new[] { '+', '-' });
                if (sign > t && t >= 0)
                {
                    string zone = local.Substring(sign + 1).Replace(":", string.Empty);
                    int hours, minutes;
                    if (zone.Length != 4
                        || !int.TryParse(zone.Substring(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out hours)
                        || !int.TryParse(zone.Substring(2, 2), NumberStyles.None, CultureInfo.InvariantCulture, out minutes))
                    {
                        throw Invalid(where, "'" + text + "' is not a dateTime.iso8601");
                    }
                    var span = new TimeSpan(hours, minutes, 0);
                    offset = local[sign] == '-' ? span.Negate() : span;
                    local = local.Substring(0, sign);
                }
            }

            DateTime parsed;
            if (!DateTime.TryParseExact(local, DateTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                throw Invalid(where, "'" + text + "' is not a dateTime.iso8601");
            }

            // A time with a zone is given in the server's local time; one without is taken as is.
            return offset.HasValue ? new DateTimeOffset(parsed, offset.Value).LocalDateTime : parsed;
        }

        private static string MemberName(XElement member, string where)
        {
            XElement name = Child(member, "name");
            if (name == null)
            {
                throw Invalid(where, "a struct member has no name");
            }
            return name.Value;
        }

        private static XElement MemberValue(XElement member, string where, string name)
        {
            XElement value = Child(member, "value");
            if (value == null)
            {
                throw Invalid(where, "the struct member '" + name + "' has no value");
            }
            return value;
        }

        private static void Expect(Type type, string where, string xmlType, Type expected)
        {
            if (type != expected && type != typeof(object))
            {
                throw Mismatch(where, xmlType, type);
            }
        }

        private static Exception Mismatch(string where, string xmlType, Type type)
        {
            return Invalid(where, "expected " + Describe(type) + " but the call gives <" + xmlType + ">");
        }

        private static Exception Invalid(string where, string problem)
        {
            return new XmlRpcFaultException(XmlRpcService.InvalidParamsCode, where + ": " + problem + ".");
        }

        #endregion

        #region Writing

        public static void WriteResponse(Stream output, object result)
        {
            using (XmlWriter writer = CreateWriter(output))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("methodResponse");
                writer.WriteStartElement("params");
                writer.WriteStartElement("param");
                try
                {
                    // A void method answers an empty string: a response needs one value.
                    WriteValue(writer, result ?? string.Empty, "result", 0);
                }
                catch (XmlRpcFaultException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw new XmlRpcFaultException(XmlRpcService.InternalErrorCode, "The result cannot be written as XML-RPC: " + ex.Message);
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        public static void WriteFault(Stream output, int code, string message)
        {
            using (XmlWriter writer = CreateWriter(output))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("methodResponse");
                writer.WriteStartElement("fault");
                writer.WriteStartElement("value");
                writer.WriteStartElement("struct");
                WriteMemberStart(writer, "faultCode");
                WriteValue(writer, code, "faultCode", 0);
                WriteMemberEnd(writer);
                WriteMemberStart(writer, "faultString");
                WriteValue(writer, message ?? string.Empty, "faultString", 0);
                WriteMemberEnd(writer);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        private static XmlWriter CreateWriter(Stream output)
        {
            return XmlWriter.Create(output, new XmlWriterSettings
            {
                // No byte order mark: some clients do not expect one.
                Encoding = new UTF8Encoding(false),
                CloseOutput = false
            });
        }

        private static void WriteValue(XmlWriter writer, object value, string where, int depth)
        {
            if (depth > MaxDepth)
            {
                throw new XmlRpcFaultException(XmlRpcService.InternalErrorCode, where + ": values are nested too deeply.");
            }
            if (value == null)
            {
                throw new XmlRpcFaultException(XmlRpcService.InternalErrorCode, where + ": XML-RPC has no null value.");
            }

            writer.WriteStartElement("value");
            var text = value as string;
            if (text != null)
            {
                writer.WriteElementString("string", StripInvalidCharacters(text));
            }
            else if (value is int || value is short || value is byte || value is sbyte || value is ushort || value.GetType().IsEnum)
            {
                writer.WriteElementString("int", Convert.ToInt32(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            }
            else if (value is long || value is uint || value is ulong)
            {
                // Checked conversion: XML-RPC's int is 32 bits.
                writer.WriteElementString("int", Convert.ToInt32(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            }
            else if (value is bool)
            {
                writer.WriteElementString("boolean", (bool)value ? "1" : "0");
            }
            else if (value is double || value is float || value is decimal)
            {
                writer.WriteElementString("double", FormatDouble(Convert.ToDouble(value, CultureInfo.InvariantCulture), where));
            }
            else if (value is DateTime)
            {
                writer.WriteElementString("dateTime.iso8601", ((DateTime)value).ToString(DateTimeFormat, CultureInfo.InvariantCulture));
            }
            else if (value is byte[])
            {
                writer.WriteElementString("base64", Convert.ToBase64String((byte[])value));
            }
            else if (value is IDictionary)
            {
                writer.WriteStartElement("struct");
                foreach (DictionaryEntry entry in (IDictionary)value)
                {
                    string name = Convert.ToString(entry.Key, CultureInfo.InvariantCulture);
                    if (entry.Value == null)
                    {
                        continue;
                    }
                    WriteMemberStart(writer, name);
                    WriteValue(writer, entry.Value, where + "." + name, depth + 1);
                    WriteMemberEnd(writer);
                }
                writer.WriteEndElement();
            }
            else if (value is IEnumerable)
            {
                writer.WriteStartElement("array");
                writer.WriteStartElement("data");
                int index = 0;
                foreach (object item in (IEnumerable)value)
                {
                    WriteValue(writer, item, where + "[" + index++ + "]", depth + 1);
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            else
            {
                WriteStruct(writer, value, where, depth);
            }
            writer.WriteEndElement();
        }

        private static void WriteStruct(XmlWriter writer, object value, string where, int depth)
        {
            Type type = value.GetType();
            if (type.IsPrimitive || type == typeof(object))
            {
                throw new XmlRpcFaultException(XmlRpcService.InternalErrorCode, where + ": " + Describe(type) + " has no XML-RPC form.");
            }

            writer.WriteStartElement("struct");
            foreach (KeyValuePair<string, MemberInfo> member in MappedMembers(type, forWriting: true))
            {
                object memberValue = GetMember(member.Value, value);
                if (memberValue == null)
                {
                    if (ActionOf(member.Value, type) == MappingAction.Ignore)
                    {
                        continue;
                    }
                    throw new XmlRpcFaultException(XmlRpcService.InternalErrorCode, string.Format(
                        "{0}: the member '{1}' of {2} is null.", where, member.Key, Describe(type)));
                }
                WriteMemberStart(writer, member.Key);
                WriteValue(writer, memberValue, where + "." + member.Key, depth + 1);
                WriteMemberEnd(writer);
            }
            writer.WriteEndElement();
        }

        private static void WriteMemberStart(XmlWriter writer, string name)
        {
            writer.WriteStartElement("member");
            writer.WriteElementString("name", StripInvalidCharacters(name));
        }

        private static void WriteMemberEnd(XmlWriter writer)
        {
            writer.WriteEndElement();
        }

        /// <summary>
        /// Plain decimal notation: the specification allows no exponent, infinity or NaN.
        /// </summary>
        private static string FormatDouble(double value, string where)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new XmlRpcFaultException(XmlRpcService.InternalErrorCode, where + ": XML-RPC has no infinite or NaN double.");
            }
            string text = value.ToString("R", CultureInfo.InvariantCulture);
            if (text.IndexOfAny(new[] { 'E', 'e' }) >= 0)
            {
                text = value.ToString("0.0" + new string('#', 340), CultureInfo.InvariantCulture);
            }
            return text;
        }

        /// <summary>
        /// Characters XML cannot carry (most control characters) are dropped.
        /// </summary>
        private static string StripInvalidCharacters(string text)
        {
            if (text.All(XmlConvert.IsXmlChar))
            {
                return text;
            }
            var builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (XmlConvert.IsXmlChar(text[i]))
                {
                    builder.Append(text[i]);
                }
                else if (i + 1 < text.Length && XmlConvert.IsXmlSurrogatePair(text[i + 1], text[i]))
                {
                    builder.Append(text[i]).Append(text[i + 1]);
                    i++;
                }
            }
            return builder.ToString();
        }

        #endregion

        #region Members

        /// <summary>
        /// Public instance fields, then public properties (readable ones for writing, writable
        /// ones for reading), by their C# names.
        /// </summary>
        private static Dictionary<string, MemberInfo> MappedMembers(Type type, bool forWriting)
        {
            var members = new Dictionary<string, MemberInfo>(StringComparer.Ordinal);
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!field.IsInitOnly || forWriting)
                {
                    members[field.Name] = field;
                }
            }
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetIndexParameters().Length > 0 || members.ContainsKey(property.Name))
                {
                    continue;
                }
                if (forWriting ? property.CanRead && property.GetGetMethod() != null : property.CanWrite && property.GetSetMethod() != null)
                {
                    members[property.Name] = property;
                }
            }
            return members;
        }

        private static MappingAction ActionOf(MemberInfo member, Type type)
        {
            var attribute = member.GetCustomAttribute<XmlRpcMissingMappingAttribute>(true)
                ?? type.GetCustomAttribute<XmlRpcMissingMappingAttribute>(true);
            return attribute == null ? MappingAction.Error : attribute.Action;
        }

        private static Type MemberType(MemberInfo member)
        {
            var field = member as FieldInfo;
            return field != null ? field.FieldType : ((PropertyInfo)member).PropertyType;
        }

        private static object GetMember(MemberInfo member, object instance)
        {
            var field = member as FieldInfo;
            return field != null ? field.GetValue(instance) : ((PropertyInfo)member).GetValue(instance, null);
        }

        private static void SetMember(MemberInfo member, object instance, object value)
        {
            // A boxed struct is changed in place, so the caller's box holds the new value.
            var field = member as FieldInfo;
            if (field != null)
            {
                field.SetValue(instance, value);
            }
            else
            {
                ((PropertyInfo)member).SetValue(instance, value, null);
            }
        }

        #endregion

        private static XElement Child(XElement parent, string localName)
        {
            return parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
        }

        private static IEnumerable<XElement> Children(XElement parent, string localName)
        {
            return parent.Elements().Where(e => e.Name.LocalName == localName);
        }

        private static string Describe(Type type)
        {
            if (type == typeof(string)) return "string";
            if (type == typeof(int)) return "int";
            if (type == typeof(bool)) return "boolean";
            if (type == typeof(double)) return "double";
            if (type == typeof(DateTime)) return "dateTime.iso8601";
            if (type == typeof(byte[])) return "base64";
            if (type.IsArray) return "array";
            return type.Name;
        }
    }
}
