/*
 * Adds one item to the CMS user settings menu that links to the module's Settings.aspx page,
 * titled from a localized string. The item is sorted at index 100 and shown only to users with
 * edit access, checked on each request.
 */
using System.Collections.Generic;
using EPiServer.Framework.Localization;
using EPiServer.Security;
using EPiServer.Shell.Navigation;

namespace EPiServer.OfficePublish
{
    [MenuProvider]
    public class MenuProvider : IMenuProvider
    {
        #region IMenuProvider Members

        public IEnumerable<MenuItem> GetMenuItems()
        {
            var items = new List<MenuItem>();
            items.Add(new UrlMenuItem(LocalizationService.Current.GetString("/officepublish/settings/menutitle"), "/global/user/settings/cms/officepublish", UriSupport.Combine(ModuleHelper.MyModulePath, "Settings.aspx")) { SortIndex = 100, IsAvailable = request => PrincipalInfo.HasEditAccess });
            return items;
        }
        
        #endregion
    }
}
