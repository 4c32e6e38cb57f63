using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Security;
using DemoSite;
using EPiServer.ContentChannels;
using EPiServer.Security;
using log4net.Appender;
using log4net.Config;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EPiServer.OfficePublish.Tests
{
    /// <summary>
    /// Runs each test in a request of the demo site, as the host would.
    /// </summary>
    public abstract class DemoSiteTest
    {
        protected static readonly MemoryAppender LogEvents = new MemoryAppender();

        static DemoSiteTest()
        {
            BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(Log).Assembly), LogEvents);
            // Mono reads the membership section only from a hosted site's web.config, so the provider
            // that the demo site configures there is put in place here.
            var provider = new InMemoryMembershipProvider();
            provider.Initialize("InMemory", new NameValueCollection());
            typeof(Membership).GetField("provider", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, provider);
            DemoData.Load();
        }

        protected DemoSiteTest()
        {
            HttpContext.Current = new HttpContext(new HttpRequest(string.Empty, "http://localhost/", string.Empty), new HttpResponse(TextWriter.Null));
            LogEvents.Clear();
        }

        protected static ContentChannel Channel
        {
            get { return ContentChannelAdministration.Instance[DemoData.ChannelId]; }
        }

        protected static string[] LoggedMessages
        {
            get { return LogEvents.GetEvents().Select(e => e.RenderedMessage).ToArray(); }
        }
    }
}
