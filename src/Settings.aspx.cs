/*
 * Settings page that lists Office publishing content channels and produces a Windows registry file
 * that registers the chosen channels as blog accounts for Office. OnInit requires edit access and
 * fills a checkbox list with every channel, all pre-selected. It wires the button only when there
 * is at least one channel. On click, each selected channel whose root the user may create under,
 * and which yields blog info, gets an account key. The first of these becomes the default account.
 * The text is sent as a downloadable attachment and the response is ended.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using EPiServer;
using EPiServer.ContentChannels;
using EPiServer.Core;
using EPiServer.Security;
using EPiServer.Shell.Modules;
using EPiServer.Web;

namespace EPiServer.OfficePublish
{
    public partial class Settings : SimplePage
    {
        /// <summary>
        /// Formatted once with the blog ID of the first written account.
        /// </summary>
        private string defaultAccountTemplate =
        @"[HKEY_CURRENT_USER\Software\Microsoft\Office\Common\Blog]
                                        ""DefaultAccount""=""{0}""
                                        ";

        /// <summary>
        /// {0} is the blog ID, used both as the key name and as BlogName. {1} is the post URL, {2}
        /// the escaped friendly name and {3} the browse URL.
        /// </summary>
        private string registrationTemplate =
        @"[HKEY_CURRENT_USER\Software\Microsoft\Office\Common\Blog\Accounts\{0}]
                                        ""ImageHost""=""BlogProviderNM""
                                        ""PostUrl""=""{1}""
                                        ""API""=dword:00000001
                                        ""FriendlyName""=""{2}""
                                        ""BlogName""=""{0}""
                                        ""BrowseUrl""=""{3}""
                                        ";

        #region Event

        protected override void OnPreInit(EventArgs e)
        {
            base.OnPreInit(e);
            // ASP.NET accepts a master page change only up to PreInit, so it is set here.
            this.MasterPageFile = UriSupport.ResolveUrlFromUIBySettings("MasterPages/ShellSettings.Master");
        }

        protected override void OnInit(EventArgs e)
        {
            // The check runs before any channel data is loaded into the page.
            if (!PrincipalInfo.HasEditAccess)
            {
                throw new AccessDeniedException();
            }

            foreach (ContentChannel channel in ContentChannelAdministration.Instance.OfficePublishChannels())
            {
                var item = new ListItem()
                {
                    Selected = true,
                    Text = channel.Name,
                    Value = channel.ChannelId
                };
                this.SelectedContentChannels.Items.Add(item);
            }
            // With no channels, the message is shown and the button is disabled, so no empty
            // registry file can be requested.
            this.NoContentChannels.Visible = (0 == this.SelectedContentChannels.Items.Count);
            this.GenerateRegFile.Enabled = !this.NoContentChannels.Visible;
            if (this.GenerateRegFile.Enabled)
            {
                this.GenerateRegFile.Click += new EventHandler(this.GenerateRegFile_Click);
            }
            base.OnInit(e);
        }

        protected void GenerateRegFile_Click(object sender, EventArgs e)
        {
            var reg = new StringBuilder();
            // A .reg file must start with this header line followed by a blank line.
            reg.AppendFormat("Windows Registry Editor Version 5.00\r\n\r\n");
            bool isFirst = true;
            foreach (ListItem li in this.SelectedContentChannels.Items)
            {
                ContentChannel channel;
                // The channel is looked up again by ID at click time, and IDs that no longer
                // resolve are skipped.
                if (li.Selected && ContentChannelAdministration.Instance.TryGetValue(li.Value, out channel))
                {
                    IContent root = channel.GetRootContent();
                    // Only channels whose root content the current user can create under are
                    // registered.
                    if (root.QueryDistinctAccess(AccessLevel.Create))
                    {
                        BlogInfoX blog = channel.GetBlogInfo(root);
                        if (blog != null)
                        {
                            if (isFirst)
                            {
                                // The default is the first channel actually written, which is not
                                // necessarily the first in the list.
                                reg.AppendFormat(this.defaultAccountTemplate, blog.blogid).AppendLine().AppendLine();
                                isFirst = false;
                            }
                            // Backslashes are doubled before quotes are escaped, so the
                            // backslashes added for quotes are not doubled again. For example, the
                            // name a\"b becomes a\\\"b.
                            reg.AppendFormat(this.registrationTemplate, blog.blogid, blog.posturl, blog.blogName.Replace(@"\", @"\\").Replace("\"", "\\\""), blog.url).AppendLine().AppendLine();
                        }
                    }
                }
            }

            HttpResponse response = this.Response;
            response.ContentType = "text/plain";
            // The file name is the namespace, giving "EPiServer.OfficePublish.reg".
            response.AppendHeader("content-disposition", string.Format("attachment; filename={0}.reg", typeof(Settings).Namespace));
            response.Write(reg.ToString());
            // Ending the response stops the page from rendering its markup after the registry
            // text.
            response.End();
        }

        #endregion Event

        #region Helper
        protected string ModuleHelpUrl
        {
            get
            {
                ShellModule module = ModuleHelper.GetShellModule();
                if (module == null)
                {
                    // No registered module means no help link.
                    return string.Empty;
                }
                return module.GetHelpUrl();
            }
        }

        protected string HandlerUrl
        {
            get { return ModuleHelper.ResolveUrlFromModulePath("Handler.ashx"); }
        }
        #endregion Helper
    }
}
