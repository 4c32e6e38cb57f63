// Stand-in for the CMS host: module paths, the module table, menu types and the content channels.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Routing;
using EPiServer.DataAccess;

namespace EPiServer.Shell
{
    public static class Paths
    {
        /// <summary>
        /// The site path of a file in the module that holds the type: /modules/{assembly name}/{path}.
        /// </summary>
        public static string ToResource(Type moduleType, string path)
        {
            return "/modules/" + moduleType.Assembly.GetName().Name + "/" + path;
        }
    }
}

namespace EPiServer.Shell.Modules
{
    public class ShellModule
    {
        public Assembly Assembly { get; set; }
        public string HelpUrl { get; set; }

        public string GetHelpUrl()
        {
            return HelpUrl;
        }
    }

    /// <summary>
    /// The modules that the site registered.
    /// </summary>
    public class ModuleTable
    {
        public ModuleTable()
        {
            Modules = new List<ShellModule>();
        }

        public IList<ShellModule> Modules { get; private set; }

        public ShellModule GetModuleOrDefault(Assembly assembly)
        {
            return Modules.FirstOrDefault(m => m.Assembly == assembly);
        }
    }
}

namespace EPiServer.Shell.Navigation
{
    public interface IMenuProvider
    {
        IEnumerable<MenuItem> GetMenuItems();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class MenuProviderAttribute : Attribute
    {
    }

    public class MenuItem
    {
        public MenuItem(string text, string path)
        {
            Text = text;
            Path = path;
            IsAvailable = request => true;
        }

        public string Text { get; set; }
        public string Path { get; set; }
        public string Url { get; set; }
        public int SortIndex { get; set; }
        public Func<RequestContext, bool> IsAvailable { get; set; }
    }

    public class UrlMenuItem : MenuItem
    {
        public UrlMenuItem(string text, string path, string url) : base(text, path)
        {
            Url = url;
        }
    }
}

namespace EPiServer.ContentChannels
{
    public class ListWrapper
    {
        public ListWrapper()
        {
            PropertyList = new List<string>();
        }

        public List<string> PropertyList { get; private set; }
    }

    /// <summary>
    /// A channel into which outside clients publish; maps each content type name to the channel
    /// fields and the properties that receive them.
    /// </summary>
    public class ContentChannel : Dictionary<string, IDictionary<string, ListWrapper>>
    {
        public ContentChannel()
        {
            Id = Guid.NewGuid();
            SaveAction = SaveAction.Save | SaveAction.Publish;
        }

        public Guid Id { get; set; }
        public string ChannelId { get; set; }
        public string Name { get; set; }
        public Guid RootPageId { get; set; }
        public string DefaultContentTypeName { get; set; }
        public SaveAction SaveAction { get; set; }
    }

    /// <summary>
    /// The channels by ChannelId.
    /// </summary>
    public class ContentChannelAdministration : Dictionary<string, ContentChannel>
    {
        public static readonly ContentChannelAdministration Instance = new ContentChannelAdministration();

        public IEnumerable<ContentChannel> Channels
        {
            get { return Values; }
        }
    }
}
