/*
 * Checks the demo site over HTTP while it runs as a separate process. RunningSite is the xUnit
 * class fixture, so one site process is started before SiteTests runs and stopped after its tests
 * finish. Each test logs in through a form post, and the handler's cookie container keeps the
 * session for that test's later requests. The tests cover the editor menu link, the downloaded
 * .reg file, the refusal of a reader, and a raw XML-RPC call to the handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace EPiServer.OfficePublish.Tests
{
    /// <summary>
    /// Starts the demo site with stubs/site/run for the tests of this class and stops it after them.
    /// </summary>
    public sealed class RunningSite : IDisposable
    {
        /// <summary>
        /// The port here must match the PORT variable given to the start script.
        /// </summary>
        public const string Url = "http://localhost:18080/";
        private readonly Process site;

        public RunningSite()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries until it finds the folder holding "stubs". TrimEnd
            // makes GetDirectoryName drop a real path segment each time, not just a trailing
            // slash.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            var start = new ProcessStartInfo("bash", Path.Combine(root, "stubs", "site", "run")) { UseShellExecute = false };
            start.EnvironmentVariables["PORT"] = "18080";
            site = Process.Start(start);
            using (var client = new HttpClient())
            {
                // Polls Default.aspx every 500 ms while the process is alive. Connection errors
                // are ignored for the first 600 attempts, about five minutes, and after that they
                // propagate. If the process exits, the loop ends and the constructor throws.
                for (var waited = 0; !site.HasExited; waited++)
                {
                    try
                    {
                        if (client.GetAsync(Url + "Default.aspx").Result.IsSuccessStatusCode)
                        {
                            return;
                        }
                    }
                    catch (AggregateException) when (waited < 600)
                    {
                    }
                    Thread.Sleep(500);
                }
            }
            throw new InvalidOperationException("The demo site did not start");
        }

        public void Dispose()
        {
            // Sends SIGTERM with kill so the script can shut down, then waits up to 30 seconds for
            // it to exit.
            Process.Start("kill", "-TERM " + site.Id).WaitForExit();
            site.WaitForExit(30000);
        }
    }

    public class SiteTests : IClassFixture<RunningSite>
    {
        private const string SettingsPath = "modules/EPiServer.OfficePublish/Settings.aspx";
        /// <summary>
        /// xUnit builds a new SiteTests for each test, so each test starts with its own empty
        /// cookie container and logs in again.
        /// </summary>
        private readonly HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(RunningSite.Url) };

        /// <summary>
        /// The demo users' passwords equal their names. The returned HTML is the page shown after
        /// login.
        /// </summary>
        private string LogIn(string user)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "username", user }, { "password", user } });
            return client.PostAsync("Login.aspx", form).Result.Content.ReadAsStringAsync().Result;
        }

        private static string Field(string html, string name)
        {
            // Finds the input with that exact name and captures its value attribute. If there is
            // no match, Groups[1].Value is an empty string.
            return Regex.Match(html, "name=\"" + Regex.Escape(name) + "\"[^>]*value=\"([^\"]*)\"").Groups[1].Value;
        }

        [Fact]
        public void EditorDownloadsTheRegFileThroughTheMenu()
        {
            var menuItem = Regex.Match(LogIn("editor"), "<a href=\"([^\"]+)\">Blog publishing from Word</a>");
            Assert.Equal("/" + SettingsPath, menuItem.Groups[1].Value);
            var page = client.GetStringAsync(menuItem.Groups[1].Value).Result;
            // Posts back the WebForms state fields, the first channel checkbox and the
            // GenerateRegFile button value, so the postback counts as a click on that button with
            // the channel selected.
            var form = new Dictionary<string, string>
            {
                { "__VIEWSTATE", Field(page, "__VIEWSTATE") },
                { "__EVENTVALIDATION", Field(page, "__EVENTVALIDATION") },
                { "ctl00$FullRegion$SelectedContentChannels$0", Field(page, "ctl00$FullRegion$SelectedContentChannels$0") },
                { "ctl00$FullRegion$GenerateRegFile", Field(page, "ctl00$FullRegion$GenerateRegFile") }
            };
            var response = client.PostAsync(SettingsPath, new FormUrlEncodedContent(form)).Result;
            var reg = response.Content.ReadAsStringAsync().Result;
            Assert.Equal("EPiServer.OfficePublish.reg", response.Content.Headers.ContentDisposition.FileName);
            Assert.Contains("\"FriendlyName\"=\"Demo blog\"", reg);
            Assert.Contains("\"PostUrl\"=\"" + RunningSite.Url + "modules/EPiServer.OfficePublish/Handler.ashx\"", reg);
        }

        [Fact]
        public void ReaderSeesNoMenuItemAndIsRefusedTheSettings()
        {
            Assert.Contains("Signed in as reader", LogIn("reader"));
            Assert.DoesNotContain(SettingsPath, client.GetStringAsync("Default.aspx").Result);
            Assert.Equal(HttpStatusCode.Forbidden, client.GetAsync(SettingsPath).Result.StatusCode);
        }

        [Fact]
        public void HandlerAnswersAPostedGetUsersBlogs()
        {
            var call = "<methodCall><methodName>blogger.getUsersBlogs</methodName><params><param><value>key</value></param><param><value>editor</value></param><param><value>editor</value></param></params></methodCall>";
            var response = client.PostAsync("modules/EPiServer.OfficePublish/Handler.ashx", new StringContent(call, Encoding.UTF8, "text/xml")).Result.Content.ReadAsStringAsync().Result;
            // The XML-RPC reply should include a blogName member and the blog url built on the
            // running site's address.
            Assert.Contains("<name>blogName</name><value><string>Demo blog</string></value>", response);
            Assert.Contains("<string>" + RunningSite.Url + "blog/</string>", response);
        }
    }
}
