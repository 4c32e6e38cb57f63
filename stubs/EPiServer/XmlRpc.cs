// Stand-in for the CMS host: a small XML-RPC server protocol (no XML-RPC package is served).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Linq;

namespace EPiServer.Labs.XmlRpc
{
    public enum MappingAction
    {
        Ignore,
        Error
    }

    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
    public class XmlRpcServiceAttribute : Attribute
    {
        public string Description { get; set; }
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class XmlRpcMethodAttribute : Attribute
    {
        public XmlRpcMethodAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class XmlRpcMissingMappingAttribute : Attribute
    {
        public XmlRpcMissingMappingAttribute(MappingAction action)
        {
            Action = action;
        }

        public MappingAction Action { get; }
    }

    public class XmlRpcHttpRequest
    {
        public XmlRpcHttpRequest(HttpRequest request)
        {
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            Body = body.ToArray();
        }

        public byte[] Body { get; }
    }

    public class XmlRpcHttpResponse
    {
        private readonly HttpResponse response;

        public XmlRpcHttpResponse(HttpResponse response)
        {
            this.response = response;
        }

        public void Write(XDocument document)
        {
            var body = new MemoryStream();
            using (var writer = XmlWriter.Create(body, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                document.Save(writer);
            }
            response.ContentType = "text/xml";
            response.ContentEncoding = Encoding.UTF8;
            response.OutputStream.Write(body.ToArray(), 0, (int)body.Length);
        }
    }

    public abstract class XmlRpcHttpServerProtocol
    {
        public const int ParseError = -32700, MethodNotFound = -32601, InvalidParams = -32602, ApplicationError = -32500;

        private static readonly string[] DateFormats = { "yyyyMMdd'T'HH:mm:ssK", "yyyyMMdd'T'HHmmssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK" };

        public void HandleHttpRequest(XmlRpcHttpRequest request, XmlRpcHttpResponse response)
        {
            XElement content;
            try
            {
                content = new XElement("params", new XElement("param", ToValue(Invoke(request.Body))));
            }
            catch (Exception ex)
            {
                var code = ex is FaultException ? ((FaultException)ex).Code : ApplicationError;
                content = new XElement("fault", new XElement("value", new XElement("struct",
                    Member("faultCode", code), Member("faultString", ex.Message))));
            }
            response.Write(new XDocument(new XElement("methodResponse", content)));
        }

        private object Invoke(byte[] body)
        {
            XElement call;
            try
            {
                call = XDocument.Load(new MemoryStream(body)).Root;
                if (call.Name.LocalName != "methodCall")
                {
                    throw new XmlException("the root element is not methodCall.");
                }
            }
            catch (Exception ex)
            {
                throw new FaultException(ParseError, "Unreadable XML-RPC request: " + ex.Message);
            }
            var name = ((string)call.Element("methodName") ?? "").Trim();
            var method = GetType().GetInterfaces().SelectMany(i => i.GetMethods())
                .FirstOrDefault(m => m.GetCustomAttributes(typeof(XmlRpcMethodAttribute), true)
                    .Cast<XmlRpcMethodAttribute>().Any(a => a.Name == name));
            if (method == null)
            {
                throw new FaultException(MethodNotFound, "Unknown XML-RPC method '" + name + "'.");
            }
            var parameters = method.GetParameters();
            var values = call.Elements("params").Elements("param").Select(p => p.Element("value")).ToArray();
            if (values.Length != parameters.Length || values.Contains(null))
            {
                throw new FaultException(InvalidParams, name + " takes " + parameters.Length + " parameters, got " + values.Length + ".");
            }
            var args = new object[parameters.Length];
            for (var i = 0; i < args.Length; i++)
            {
                try
                {
                    args[i] = FromValue(values[i], parameters[i].ParameterType);
                }
                catch (Exception ex)
                {
                    throw new FaultException(InvalidParams, "Parameter '" + parameters[i].Name + "' of " + name + ": " + ex.Message);
                }
            }
            try
            {
                return method.Invoke(this, args);
            }
            catch (TargetInvocationException ex)
            {
                throw new FaultException(ApplicationError, (ex.InnerException ?? ex).Message);
            }
        }

        private static object FromValue(XElement value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            var typed = value.Elements().FirstOrDefault();
            var kind = typed == null ? "string" : typed.Name.LocalName;
            var raw = typed == null ? value.Value : typed.Value;
            var text = raw.Trim();
            object result;
            // This stub handles no double value, so a double argument ends in the default case and
            // comes back as an InvalidParams fault; the XML-RPC spec defines double as a scalar
            // type.
            switch (kind)
            {
                case "string": result = raw; break;
                case "i4": case "int": result = int.Parse(text, CultureInfo.InvariantCulture); break;
                case "boolean": result = text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                case "dateTime.iso8601": result = ParseDate(text); break;
                case "base64": result = Convert.FromBase64String(text); break;
                case "struct": return ToStruct(typed, type);
                case "array": return ToArray(typed, type);
                default: throw new FormatException("Unsupported XML-RPC type '" + kind + "'.");
            }
            return type.IsInstanceOfType(result) ? result : Convert.ChangeType(result, type, CultureInfo.InvariantCulture);
        }

        private static DateTime ParseDate(string text)
        {
            var value = DateTimeOffset.ParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            var time = text.Substring(text.IndexOf('T') + 1);
            return time.IndexOfAny(new[] { 'Z', 'z', '+', '-' }) >= 0 ? value.UtcDateTime : value.DateTime;
        }

        private static object ToStruct(XElement element, Type type)
        {
            var members = new Dictionary<string, XElement>();
            foreach (var member in element.Elements("member"))
            {
                members[((string)member.Element("name") ?? "").Trim()] = member.Element("value") ?? new XElement("value");
            }
            var target = Activator.CreateInstance(type);
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && p.GetIndexParameters().Length == 0))
            {
                XElement value;
                if (members.TryGetValue(property.Name, out value))
                {
                    property.SetValue(target, FromValue(value, property.PropertyType), null);
                }
                else if (GetMissingMapping(property) != MappingAction.Ignore)
                {
                    throw new FormatException("Struct member '" + property.Name + "' of " + type.Name + " is missing.");
                }
            }
            return target;
        }

        private static MappingAction GetMissingMapping(PropertyInfo property)
        {
            var attribute = (XmlRpcMissingMappingAttribute)Attribute.GetCustomAttribute(property, typeof(XmlRpcMissingMappingAttribute));
            return attribute == null ? MappingAction.Error : attribute.Action;
        }

        private static object ToArray(XElement element, Type type)
        {
            var itemType = type.IsArray ? type.GetElementType() : typeof(object);
            var values = element.Elements("data").Elements("value").ToArray();
            var array = Array.CreateInstance(itemType, values.Length);
            for (var i = 0; i < values.Length; i++)
            {
                array.SetValue(FromValue(values[i], itemType), i);
            }
            return array;
        }

        private static XElement ToValue(object value)
        {
            return new XElement("value", ToTyped(value));
        }

        private static XElement ToTyped(object value)
        {
            if (value is string) return new XElement("string", value.ToString());
            if (value is bool) return new XElement("boolean", (bool)value ? "1" : "0");
            if (value is int) return new XElement("i4", value);
            if (value is DateTime)
            {
                return new XElement("dateTime.iso8601", ((DateTime)value).ToString("yyyyMMdd'T'HH:mm:ss", CultureInfo.InvariantCulture));
            }
            if (value is byte[]) return new XElement("base64", Convert.ToBase64String((byte[])value));
            var items = value as IEnumerable;
            if (items != null) return new XElement("array", new XElement("data", items.Cast<object>().Select(ToValue)));
            // A returned double, or any type not matched above, is written as a struct of its
            // public properties in this stub, while the XML-RPC spec gives double its own element.
            return new XElement("struct", value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .Select(p => new { p.Name, Value = p.GetValue(value, null) })
                .Where(p => p.Value != null)
                .Select(p => Member(p.Name, p.Value)));
        }

        private static XElement Member(string name, object value)
        {
            return new XElement("member", new XElement("name", name), ToValue(value));
        }

        private class FaultException : Exception
        {
            public FaultException(int code, string message) : base(message)
            {
                Code = code;
            }

            public int Code { get; }
        }
    }
}
