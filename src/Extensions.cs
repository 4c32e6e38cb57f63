/*
 * Extension methods that turn a content channel into the blog description used by the XML-RPC
 * publishing endpoint, and read a content item's categories from the category tree. The channel's
 * root is resolved in steps: stored root id to content link, link to content, content to an
 * edit-mode URL. GetBlogInfo and OfficePublishChannels both depend on that URL, so a channel whose
 * root cannot be found yields no blog info and is left out of the channel list. The category
 * helpers each fetch the category root from the service locator on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Routing;
using System.Xml.Linq;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.ContentChannels;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.Labs.XmlRpc;
using EPiServer.Security;
using EPiServer.Shell.Navigation;
using EPiServer.Web;
using EPiServer.Web.Routing;

namespace EPiServer.OfficePublish
{
    public static class Extensions
    {
        /// <summary>
        /// Maps the channel's stored root id through the permanent link mapper; if no mapping is
        /// found, or it is not a content link map, the empty reference is returned.
        /// </summary>
        public static ContentReference GetRootContentLink(this ContentChannel channel)
        {
            var permanentLink = PermanentLinkMapper.Instance.Find(channel.RootPageId) as PermanentContentLinkMap;
            if (permanentLink != null)
            {
                return permanentLink.ContentReference;
            }
            return ContentReference.EmptyReference;
        }

        /// <summary>
        /// Returns null when the channel has no resolvable root content, so callers can treat null
        /// or empty as "channel unusable".
        /// </summary>
        public static string GetRootContentUrl(this ContentChannel channel)
        {
            var rootContent = channel.GetRootContent();
            if(rootContent == null)
            {
                return null;
            }
            var localizable = rootContent as ILocalizable;
            // Content without a language, or that is not localizable, is resolved with an empty
            // language name.
            var language = localizable != null && localizable.Language != null ? localizable.Language.Name : string.Empty;
            return ServiceLocator.Current.GetInstance<UrlResolver>().GetUrl(rootContent.ContentLink, language, new VirtualPathArguments { ContextMode = ContextMode.Edit });
        }

        public static IContent GetRootContent(this ContentChannel channel)
        {
            var rootLink = channel.GetRootContentLink();
            if (!ContentReference.IsNullOrEmpty(rootLink))
            {
                return ServiceLocator.Current.GetInstance<IContentRepository>().Get<IContent>(rootLink);
            }
            return null;
        }

        public static BlogInfoX GetBlogInfo(this ContentChannel channel, IContent blogContent)
        {
            if(channel == null || blogContent == null)
            {
                return null;
            }
            var channelRootUrl = channel.GetRootContentUrl();
            if (string.IsNullOrEmpty(channelRootUrl)) return null;

            var builder = new UrlBuilder(channelRootUrl);
            // Rewrites the builder, which starts from the root URL, into the external URL of the
            // blog content.
            Global.UrlRewriteProvider.ConvertToExternal(builder, blogContent.ContentLink, Encoding.UTF8);
            var uri = SiteDefinition.Current.SiteUrl;
            var uriComponents = UriComponents.Scheme | UriComponents.Host | (uri.Port == 80 ? 0 : UriComponents.Port);
            var server = uri.GetComponents(uriComponents, UriFormat.Unescaped);
            
            return new BlogInfoX
                {
                    blogid = channel.Id.ToString(),
                    blogName = channel.Name,
                    url = UriSupport.Combine(server,builder.ToString()),
                    posturl = ModuleHelper.ResolveUrlFromModulePath("Handler.ashx")
                };

        }

        /// <summary>
        /// Describes the channel as a blog rooted at its own root content.
        /// </summary>
        public static BlogInfoX GetBlogInfo(this ContentChannel channel)
        {
            return channel.GetBlogInfo(channel.GetRootContent());
        }


        
        /// <summary>
        /// Lists each assigned category followed by its direct children only, not deeper levels, so
        /// a category that is both assigned and a child of another assigned one is listed twice.
        /// </summary>
        public static IList<Category> GetChildCategories(this IContent content)
        {
            var categoryList = new List<Category>();
            var root = ServiceLocator.Current.GetInstance<CategoryRepository>().GetRoot();
            var categorizable= content as ICategorizable;
            if (categorizable != null && categorizable.Category != null)
            {
                foreach (var categoryId in categorizable.Category)
                {
                    // A category id deleted from the tree is skipped.
                    var category = root.FindChild(categoryId);
                    if (category == null) continue;
                    categoryList.Add(category);
                    foreach (var child in category.Categories)
                    {
                        categoryList.Add(child);
                    }
                    
                }
            }
            return categoryList;
        }
        
        /// <summary>
        /// Same lookup as GetChildCategories, without adding children.
        /// </summary>
        public static IList<Category> GetCategories(this IContent content)
        {
            var categoryList = new List<Category>();
            var root = ServiceLocator.Current.GetInstance<CategoryRepository>().GetRoot();
            var categorizable = content as ICategorizable;
            if (categorizable != null && categorizable.Category != null)
            {
                foreach (var categoryId in categorizable.Category)
                {
                    var category = root.FindChild(categoryId);
                    if (category == null) continue;
                    categoryList.Add(category);
                }
            }
            return categoryList;
        }

        /// <summary>
        /// Looks only at the first assigned category id and returns whatever the tree finds for it,
        /// null included; content with no categories also gives null.
        /// </summary>
        public static Category GetContentCategoryRoot(this IContent content)
        {
            var root = ServiceLocator.Current.GetInstance<CategoryRepository>().GetRoot();
            var categorizable = content as ICategorizable;
            if (categorizable != null && categorizable.Category != null)
            {
                foreach (var categoryId in categorizable.Category)
                {
                    var category = root.FindChild(categoryId);
                    return category;
                }
            }
            return null;
        }

        public static IEnumerable<ContentChannel> OfficePublishChannels(this ContentChannelAdministration contentChannelAdministration)
        {
            // Reads the channels from the shared administration instance rather than the receiver,
            // keeping those with a non-blank default content type and a root that resolves to a
            // URL; this resolves each channel's root on every call.
            return ContentChannelAdministration.Instance.Channels.Where(c => !string.IsNullOrWhiteSpace(c.DefaultContentTypeName) && !string.IsNullOrEmpty(c.GetRootContentUrl()));
        }
    }
}
