// Stand-in for the CMS host: the XML-RPC server types.
using System;
using System.Web;

namespace EPiServer.Labs.XmlRpc
{
    public enum MappingAction
    {
        Ignore,
        Error
    }

    public class XmlRpcServiceAttribute : Attribute
    {
        public string Description { get; set; }
        public string Name { get; set; }
    }

    public class XmlRpcMethodAttribute : Attribute
    {
        public XmlRpcMethodAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class XmlRpcMissingMappingAttribute : Attribute
    {
        public XmlRpcMissingMappingAttribute(MappingAction action)
        {
            Action = action;
        }

        public MappingAction Action { get; private set; }
    }

    public class XmlRpcHttpRequest
    {
        public XmlRpcHttpRequest(HttpRequest request)
        {
        }
    }

    public class XmlRpcHttpResponse
    {
        public XmlRpcHttpResponse(HttpResponse response)
        {
        }
    }

    public abstract class XmlRpcHttpServerProtocol
    {
        public void HandleHttpRequest(XmlRpcHttpRequest request, XmlRpcHttpResponse response)
        {
            throw new NotImplementedException();
        }
    }
}
