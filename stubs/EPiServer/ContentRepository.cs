// Stand-in for the CMS host: the in-memory content store and the URL helpers of the EPiServer namespace.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Web;

namespace EPiServer
{
    public interface IContentRepository
    {
        T Get<T>(ContentReference contentLink) where T : IContentData;
        T Get<T>(ContentReference contentLink, ILanguageSelector selector) where T : IContentData;
        T GetDefault<T>(ContentReference parentLink) where T : IContentData;
        T GetDefault<T>(ContentReference parentLink, int contentTypeID) where T : IContentData;
        IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData;
        IContent GetBySegment(ContentReference parentLink, string urlSegment, ILanguageSelector selector);
        ContentReference Save(IContent content, SaveAction action);
        ContentReference Save(IContent content, SaveAction action, AccessLevel access);
        void Move(ContentReference contentLink, ContentReference destination);
        void Delete(ContentReference contentLink, bool forceDelete, AccessLevel access);
    }

    /// <summary>
    /// Keeps the saved copy of each content by id; Get hands out that copy, so callers clone it to edit.
    /// </summary>
    public class ContentRepository : IContentRepository
    {
        internal readonly Dictionary<int, ContentData> Contents = new Dictionary<int, ContentData>();
        private int lastId;

        public T Get<T>(ContentReference contentLink) where T : IContentData
        {
            ContentData content;
            if (ContentReference.IsNullOrEmpty(contentLink) || !Contents.TryGetValue(contentLink.ID, out content))
            {
                // A missing or empty link throws KeyNotFoundException in this stub, where
                // EPiServer throws ContentNotFoundException.
                throw new KeyNotFoundException(string.Format("Content {0} was not found", contentLink));
            }
            // The stored object itself comes back and stays writable here, whereas EPiServer hands
            // out read-only instances that throw when changed until cloned with
            // CreateWritableClone.
            return (T)(object)content;
        }

        public T Get<T>(ContentReference contentLink, ILanguageSelector selector) where T : IContentData
        {
            // The language selector is ignored in this stub; EPiServer uses it to choose the
            // language branch returned.
            return Get<T>(contentLink);
        }

        public T GetDefault<T>(ContentReference parentLink) where T : IContentData
        {
            return GetDefault<T>(parentLink, ServiceLocator.Current.GetInstance<IContentTypeRepository>().Load(typeof(T)).ID);
        }

        public T GetDefault<T>(ContentReference parentLink, int contentTypeID) where T : IContentData
        {
            var type = ServiceLocator.Current.GetInstance<IContentTypeRepository>().Load(contentTypeID);
            var content = (ContentData)Activator.CreateInstance(type.ModelType);
            content.ParentLink = parentLink;
            content.ContentTypeID = type.ID;
            content.Language = ContentReference.IsNullOrEmpty(parentLink) ? CultureInfo.GetCultureInfo("en") : Get<ContentData>(parentLink).Language;
            return (T)(object)content;
        }

        public IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData
        {
            return Contents.Values.Where(c => c.ParentLink == contentLink).OfType<T>().ToList();
        }

        public IContent GetBySegment(ContentReference parentLink, string urlSegment, ILanguageSelector selector)
        {
            return Contents.Values.FirstOrDefault(c => c.ParentLink == parentLink && string.Equals(c.RouteSegment, urlSegment, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Needs Create on the parent for new content, Edit otherwise, and Publish to publish.
        /// </summary>
        public ContentReference Save(IContent content, SaveAction action)
        {
            var access = ContentReference.IsNullOrEmpty(content.ContentLink) ? AccessLevel.Create : AccessLevel.Edit;
            return Save(content, action, (action & SaveAction.Publish) != 0 ? access | AccessLevel.Publish : access);
        }

        public ContentReference Save(IContent content, SaveAction action, AccessLevel access)
        {
            if (action == SaveAction.None)
            {
                return ContentReference.EmptyReference;
            }
            if (!content.QueryDistinctAccess(access))
            {
                throw new AccessDeniedException();
            }
            var data = (ContentData)content;
            if (ContentReference.IsNullOrEmpty(data.ContentLink))
            {
                data.ContentLink = new ContentReference(++lastId);
                data.ContentGuid = Guid.NewGuid();
                if (string.IsNullOrEmpty(data.RouteSegment))
                {
                    data.RouteSegment = Regex.Replace(data.Name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
                }
            }
            if ((action & SaveAction.Publish) != 0)
            {
                data.Status = VersionStatus.Published;
                data.StartPublish = data.StartPublish ?? DateTime.Now;
            }
            else
            {
                data.Status = (action & SaveAction.CheckIn) != 0 ? VersionStatus.CheckedIn : VersionStatus.CheckedOut;
            }
            Contents[data.ContentLink.ID] = data.CreateWritableClone();
            return data.ContentLink;
        }

        public void Move(ContentReference contentLink, ContentReference destination)
        {
            Get<ContentData>(contentLink).ParentLink = destination;
        }

        /// <summary>
        /// Removes the content with all its descendants.
        /// </summary>
        public void Delete(ContentReference contentLink, bool forceDelete, AccessLevel access)
        {
            // forceDelete is ignored in this stub; in EPiServer a false value makes the delete
            // fail while other content still links to the item.
            if (!Get<IContent>(contentLink).QueryDistinctAccess(access))
            {
                throw new AccessDeniedException();
            }
            foreach (var child in GetChildren<IContent>(contentLink))
            {
                Delete(child.ContentLink, forceDelete, AccessLevel.NoAccess);
            }
            Contents.Remove(contentLink.ID);
        }
    }

    public class UrlBuilder
    {
        /// <summary>
        /// A url starting with "/" is site-relative (Mono would read it as a file path).
        /// </summary>
        public UrlBuilder(string url)
        {
            Uri = new Uri(url, url.StartsWith("/") ? UriKind.Relative : UriKind.RelativeOrAbsolute);
        }

        public Uri Uri { get; set; }

        public override string ToString()
        {
            return Uri.ToString();
        }
    }

    public static class UriSupport
    {
        public static string Combine(string first, string second)
        {
            return first.TrimEnd('/') + "/" + second.TrimStart('/');
        }

        /// <summary>
        /// Resolves a path below the host's UI folder.
        /// </summary>
        public static string ResolveUrlFromUIBySettings(string path)
        {
            // The UI folder is fixed here, where EPiServer reads it from its configured settings.
            return Combine("~/EPiServer/CMS/", path);
        }
    }

    public static class Global
    {
        public static readonly UrlRewriteProvider UrlRewriteProvider = new UrlRewriteProvider();
    }

    public class SimplePage : System.Web.UI.Page
    {
    }
}
