// Stand-in for the CMS host: site settings, permanent links and content URLs made from route segments.
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Web.Routing;

namespace EPiServer.Web
{
    public enum ContextMode
    {
        Undefined,
        Default,
        Edit
    }

    public class SiteDefinition
    {
        public static SiteDefinition Current { get; set; } = new SiteDefinition { SiteUrl = new Uri("http://localhost/") };

        public Uri SiteUrl { get; set; }
        public ContentReference StartPage { get; set; }
        public ContentReference GlobalAssetsRoot { get; set; }
    }

    public class PermanentContentLinkMap
    {
        public ContentReference ContentReference { get; set; }
    }

    public class PermanentLinkMapper
    {
        public static readonly PermanentLinkMapper Instance = new PermanentLinkMapper();

        /// <summary>
        /// Null when no content has the guid.
        /// </summary>
        public PermanentContentLinkMap Find(Guid guid)
        {
            var content = ServiceLocator.Current.GetInstance<ContentRepository>().Contents.Values.FirstOrDefault(c => c.ContentGuid == guid);
            return content == null ? null : new PermanentContentLinkMap { ContentReference = content.ContentLink };
        }
    }

    public class UrlRewriteEventArgs : EventArgs
    {
        public UrlBuilder Url { get; set; }
        public bool IsModified { get; set; }
    }

    public class UrlRewriteProvider
    {
        /// <summary>
        /// Points the url at the content's public address.
        /// </summary>
        public bool ConvertToExternal(UrlBuilder url, ContentReference contentLink, Encoding encoding)
        {
            url.Uri = new UrlBuilder(ServiceLocator.Current.GetInstance<UrlResolver>().GetUrl(contentLink, null, new VirtualPathArguments())).Uri;
            return true;
        }

        public HtmlRewriteToExternal GetHtmlRewriter()
        {
            return new HtmlRewriteToExternal();
        }
    }

    public class HtmlRewriteToExternal
    {
        public event EventHandler<UrlRewriteEventArgs> HtmlRewroteUrl;

        /// <summary>
        /// Raises HtmlRewroteUrl for each href and src link in the html, and writes back the links
        /// that a handler modified.
        /// </summary>
        public string RewriteString(UrlBuilder contentUrl, UrlBuilder baseUrl, Encoding encoding, string html)
        {
            return Regex.Replace(html, "\\b(href|src)=\"([^\"]*)\"", m =>
            {
                var e = new UrlRewriteEventArgs { Url = new UrlBuilder(m.Groups[2].Value) };
                HtmlRewroteUrl?.Invoke(this, e);
                return e.IsModified ? string.Format("{0}=\"{1}\"", m.Groups[1].Value, e.Url) : m.Value;
            }, RegexOptions.IgnoreCase);
        }
    }
}

namespace EPiServer.Web.Routing
{
    public class VirtualPathArguments
    {
        public ContextMode ContextMode { get; set; }
    }

    public class UrlResolver
    {
        /// <summary>
        /// The route segments from below the start page down to the content, as a site-relative path.
        /// </summary>
        public string GetUrl(ContentReference contentLink, string language, VirtualPathArguments arguments)
        {
            var repository = ServiceLocator.Current.GetInstance<IContentRepository>();
            var path = "/";
            for (var content = repository.Get<ContentData>(contentLink); content.ContentLink != SiteDefinition.Current.StartPage && !ContentReference.IsNullOrEmpty(content.ParentLink); content = repository.Get<ContentData>(content.ParentLink))
            {
                path = "/" + content.RouteSegment + path;
            }
            return path;
        }
    }
}
