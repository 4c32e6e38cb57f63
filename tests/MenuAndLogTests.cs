/*
 * Checks the module's single menu item, which links to its settings page and shows only for users
 * with edit access, and checks that Log.AddEntryLog sends each LogType to the module's logger at
 * the matching log4net level.
 */
using System.Linq;
using EPiServer.Security;
using log4net.Core;
using Xunit;

namespace EPiServer.OfficePublish.Tests
{
    public class MenuAndLogTests : DemoSiteTest
    {
        [Fact]
        public void MenuItemPointsAtSettingsAndShowsOnlyWithEditAccess()
        {
            var item = Assert.Single(new MenuProvider().GetMenuItems());
            Assert.Equal("Blog publishing from Word", item.Text);
            // The Url is /modules/{assembly name}/Settings.aspx, so the provider must sit in the
            // EPiServer.OfficePublish assembly.
            Assert.Equal("/modules/EPiServer.OfficePublish/Settings.aspx", item.Url);
            // Writer is in WebEditors, which may edit, while reader has no role and so gets only
            // Everyone's read access.
            PrincipalInfo.CurrentPrincipal = PrincipalInfo.CreatePrincipal("writer");
            Assert.True(item.IsAvailable(null));
            PrincipalInfo.CurrentPrincipal = PrincipalInfo.CreatePrincipal("reader");
            Assert.False(item.IsAvailable(null));
        }

        [Fact]
        public void AddEntryLogWritesEachSeverityToTheModuleLogger()
        {
            foreach (var type in new[] { LogType.Debug, LogType.Info, LogType.Warning, LogType.Error, LogType.Fatal })
            {
                Log.AddEntryLog(type, "entry {0}", type);
            }
            var events = LogEvents.GetEvents().Where(e => e.LoggerName == "EPiServer.OfficePublish").ToArray();
            // Only events from this test are present, because the base constructor clears the
            // appender; LogType.Warning maps to Level.Warn.
            Assert.Equal(new[] { Level.Debug, Level.Info, Level.Warn, Level.Error, Level.Fatal }, events.Select(e => e.Level));
            Assert.Equal("entry Warning", events[2].RenderedMessage);
        }
    }
}
