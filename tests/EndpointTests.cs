/*
 * Each test sends a real XML-RPC call to the MetaWeblogAPIService handler. Call builds a
 * methodCall document, feeds it to the handler through a hand-made POST worker request, and parses
 * the bytes the handler wrote back. Login gives the demo user's credentials, and Fault pulls out
 * the faultString when the call fails. The tests rely on the demo channel and the user "editor",
 * whose password is also "editor".
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;
using Xunit;

namespace EPiServer.OfficePublish.Tests
{
    public class EndpointTests : DemoSiteTest
    {
        private static XElement Call(string method, params string[] values)
        {
            // Each value is a raw XML fragment placed inside a value element, so
            // "<string>x</string>" sends a typed string, while bare text such as "Over the wire"
            // has no typed child and is read as a string too.
            var body = new XElement("methodCall", new XElement("methodName", method), new XElement("params", Array.ConvertAll(values, v => new XElement("param", XElement.Parse("<value>" + v + "</value>")))));
            var request = new PostedRequest(body.ToString());
            // Building the context from PostedRequest makes the handler read its body and write
            // its response through that worker request.
            var context = new HttpContext(request);
            ((IHttpHandler)new MetaWeblogAPIService()).ProcessRequest(context);
            Assert.Equal("text/xml", context.Response.ContentType);
            // Flushing pushes the buffered response into PostedRequest.Output; without it, Output
            // could still be empty when it is parsed.
            context.Response.Flush();
            return XElement.Parse(Encoding.UTF8.GetString(request.Output.ToArray()));
        }

        /// <summary>
        /// The user name is always "editor", so Login("editor") gives the right password and any
        /// other argument gives a wrong one.
        /// </summary>
        private static string[] Login(string password)
        {
            return new[] { "<string>editor</string>", "<string>" + password + "</string>" };
        }

        /// <summary>
        /// Returns null for a successful response; Single throws unless the fault holds exactly one
        /// faultString member.
        /// </summary>
        private static string Fault(XElement response)
        {
            var fault = response.Element("fault");
            return fault == null ? null : (string)fault.Descendants("member").Single(m => (string)m.Element("name") == "faultString").Element("value");
        }

        [Fact]
        public void PostedNewPostThenGetPostRoundTrips()
        {
            // The blog id sent is the channel's Guid Id, not its ChannelId text.
            var blogId = "<string>" + Channel.Id + "</string>";
            var post = "<struct><member><name>title</name><value>Over the wire</value></member><member><name>description</name><value><string>&lt;p&gt;body&lt;/p&gt;</string></value></member>"
                + "<member><name>categories</name><value><array><data><value>News</value></data></array></value></member></struct>";
            // The final boolean 1 is the publish flag, so the post is saved and published by a
            // user in Publishers.
            var created = Call("metaWeblog.newPost", blogId, Login("editor")[0], Login("editor")[1], post, "<boolean>1</boolean>");
            // The new post's id comes back as the single param's value text and is then passed to
            // getPost.
            var postId = (string)created.Element("params").Element("param").Element("value");
            var fetched = Call("metaWeblog.getPost", "<string>" + postId + "</string>", Login("editor")[0], Login("editor")[1]);
            var members = fetched.Element("params").Element("param").Element("value").Element("struct");
            Assert.Contains("<member><name>title</name><value><string>Over the wire</string></value></member>", members.ToString(SaveOptions.DisableFormatting));
            Assert.Contains("<boolean>1</boolean>", members.ToString());
            Assert.Contains("<value><string>News</string></value>", members.ToString(SaveOptions.DisableFormatting));
        }

        [Fact]
        public void BadCallsComeBackAsFaults()
        {
            var wrongPassword = Call("blogger.getUsersBlogs", "<string>key</string>", Login("wrong")[0], Login("wrong")[1]);
            Assert.Equal("Failed impersonating user editor", Fault(wrongPassword));
            // A post struct without a title member must come back as a fault whose message
            // mentions title.
            var untitled = Call("metaWeblog.newPost", "<string>" + Channel.Id + "</string>", Login("editor")[0], Login("editor")[1], "<struct><member><name>description</name><value>x</value></member></struct>", "<boolean>1</boolean>");
            Assert.Contains("title", Fault(untitled));
            Assert.NotNull(Fault(Call("blogger.noSuchMethod")));
        }

        private class PostedRequest : SimpleWorkerRequest
        {
            private readonly byte[] body;

            public PostedRequest(string body) : base("/", AppDomain.CurrentDomain.BaseDirectory, "Handler.ashx", string.Empty, TextWriter.Null)
            {
                this.body = Encoding.UTF8.GetBytes(body);
            }

            public MemoryStream Output { get; } = new MemoryStream();

            public override string GetHttpVerbName() => "POST";
            /// <summary>
            /// Reporting Content-Length lets the request read the whole preloaded body; other
            /// headers fall back to the base class.
            /// </summary>
            public override string GetKnownRequestHeader(int index) => index == HeaderContentLength ? body.Length.ToString() : base.GetKnownRequestHeader(index);
            public override byte[] GetPreloadedEntityBody() => body;
            public override bool IsEntireEntityBodyIsPreloaded() => true;
            /// <summary>
            /// Captures the response bytes in Output so that Call can parse them.
            /// </summary>
            public override void SendResponseFromMemory(byte[] data, int length) => Output.Write(data, 0, length);
        }
    }
}
