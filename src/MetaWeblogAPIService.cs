/*
 * Exposes a MetaWeblog-style XML-RPC endpoint as an ASP.NET HTTP handler, so that blog clients can
 * list blogs, read, create, edit and delete posts, fetch categories and upload images as CMS
 * content. Each API method checks the caller's credentials through Impersonate and does its work
 * under that user's principal, so the repository's access checks apply to the caller. A blog id is
 * a content channel id, and new posts are created under the channel's root content. A dynamic data
 * store record ties each post's content link to its channel id, and GetChannel, GetRecentPosts and
 * EditPost rely on that record. GetChannelPropertyMap decides which content properties receive or
 * supply the post's title and description.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Configuration;
using System.Web.Security;
using System.Web.SessionState;
using EPiServer.Core;
using EPiServer.ContentChannels;
using EPiServer.Data.Dynamic;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Framework.Blobs;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;
using EPiServer.Logging;
using EPiServer.Labs.XmlRpc;
using EPiServer.Security;
using EPiServer.Web;
using EPiServer.Web.Routing;

namespace EPiServer.OfficePublish
{
    public class MetaWeblogAPIService : XmlRpcHttpServerProtocol, IHttpHandler, IRequiresSessionState, IMetaWeblogAPI
    {
        /// <summary>
        /// Lower-case keys of the map built by GetChannelPropertyMap; channel setting names are
        /// lower-cased before being compared with them.
        /// </summary>
        protected const string MappingTitleFieldName = "title";
        protected const string MappingDescriptionFieldName = "description";

        private static readonly ILogger _logger = LogManager.GetLogger();  

        /// <summary>
        /// Resolved again on every access; it holds POMChannel records, each linking one content
        /// link to one channel id.
        /// </summary>
        private DynamicDataStore POMStore
        {
            get { return DynamicDataStoreFactory.Instance.GetStore(typeof(POMChannel)); }
        }

        #region IHttpHandler
        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            // Wraps the ASP.NET request and response so the inherited XML-RPC protocol code can
            // read the call and write the reply.
            var request = new XmlRpcHttpRequest(context.Request);
            var response = new XmlRpcHttpResponse(context.Response);

            HandleHttpRequest(request, response);
        }
        bool IHttpHandler.IsReusable
        {
            // True lets ASP.NET reuse one instance across requests, so the instance fields set at
            // construction (BlobFactory, ContentMediaResolver) are shared by those requests.
            get { return true; }
        }
        #endregion IHttpHandler

        #region CustomMethods
        protected ContentChannel GetChannel(string channelId)
        {
            // Matches on the string form of the channel id; First throws InvalidOperationException
            // when no channel matches, so an unknown blog id ends the call with an error.
            return ContentChannelAdministration.Instance.Channels.First(c => c.Id.ToString() == channelId);
        }

        protected ContentChannel GetChannel(IContent content)
        {
            // Scans every stored record for one whose content link equals the post's; content with
            // no record yields an empty id, which then matches no channel in GetChannel(string).
            POMChannel postChannel = POMStore.LoadAll<POMChannel>().FirstOrDefault(f => !ContentReference.IsNullOrEmpty(f.ContentLink) && f.ContentLink.Equals(content.ContentLink));

            string channelId = postChannel != null ? postChannel.ChannelID : string.Empty;
            return GetChannel(channelId);
        }

        protected void SetChannel(IContent content, ContentChannel channel)
        {
            // Written after a post's first save so later edits and listings can find which channel
            // the post belongs to.
            POMChannel postChannel = new POMChannel { ContentLink = content.ContentLink, ChannelID = channel.Id.ToString() };
            POMStore.Save(postChannel);
        }

        protected IDictionary<string, IList<string>> GetChannelPropertyMap(ContentChannel channel)
        {
            // Both keys are added up front, so callers can index either key without a missing-key
            // error even when the channel is null or has no settings.
            Dictionary<string, IList<string>> fieldMap = new Dictionary<string, IList<string>>();
            fieldMap[MappingTitleFieldName] = new List<string>();
            fieldMap[MappingDescriptionFieldName] = new List<string>();

            if (channel == null)
            {
                return fieldMap;
            }

            IDictionary<string, ListWrapper> publishChannelSettings;
            // Settings are looked up under the channel's default content type name; if none exist,
            // both lists stay empty.
            if (channel.TryGetValue(channel.DefaultContentTypeName, out publishChannelSettings))
            {
                foreach (string fieldName in publishChannelSettings.Keys)
                {
                    // Compared in lower case, so a setting named "Title" or "DESCRIPTION" also
                    // matches; any other setting name is ignored.
                    switch (fieldName.ToLower())
                    {
                        case MappingTitleFieldName:
                            // Only the first property of each matching setting is taken, so each
                            // matching setting adds exactly one property name.
                            fieldMap[MappingTitleFieldName].Add(publishChannelSettings[fieldName].PropertyList[0]);
                            break;

                        case MappingDescriptionFieldName:
                            fieldMap[MappingDescriptionFieldName].Add(publishChannelSettings[fieldName].PropertyList[0]);
                            break;

                        default:
                            break;
                    }
                }
            }

            return fieldMap;
        }
        #endregion

        #region IMetaWeblogAPI
        public BlogInfo[] GetUsersBlogs(string key, string username, string password)
        {
            _logger.Debug("Calling GetUsersBlogs - key: {0}, username: {1}", key, username);

            // The lambda runs only after the credentials are valid and the user has edit access,
            // and its read checks are made as that user.
            return Impersonate<BlogInfo[]>(username, password,
             () =>
             {
                 List<BlogInfo> rs = new List<BlogInfo>();
                 foreach (var channel in ContentChannelAdministration.Instance.OfficePublishChannels())
                 {
                     var rootContent = channel.GetRootContent();
                     // A channel is listed only if the impersonated user can read its root content
                     // and the channel yields blog info for it.
                     if (rootContent.QueryDistinctAccess(AccessLevel.Read))
                     {
                         var blogInfo = channel.GetBlogInfo(rootContent);
                         if (blogInfo != null)
                         {
                             rs.Add(blogInfo);
                         }
                     }
                 }
                 _logger.Debug("Done GetUsersBlogs - key: {0}, username: {1}, return: {2}", key, username, rs.Count);
                 return rs.ToArray();
             });
        }

        public UserInfo GetUserInfo(string key, string username, string password)
        {
            _logger.Debug("Calling GetUserInfo - key: {0}, username: {1}", key, username);

            return Impersonate<UserInfo>(username, password,
                () =>
                {
                    // Read while the impersonated principal is in place; the returned user id is
                    // the supplied username, not a value taken from the membership user.
                    MembershipUser user = Membership.GetUser();
                    UserInfo rs = new UserInfo()
                    {
                        userid = username,
                        email = user.Email
                    };
                    _logger.Debug("Done GetUserInfo - key: {0}, username: {1}, user id: {2}, email: {3} ", key, username, rs.userid, rs.email);
                    return rs;
                });
        }

        /// <summary>
        /// Runs the action as the given user: the membership provider validates the password, the
        /// principal is swapped in, the action runs only if that principal has edit access, and the
        /// previous principal is then put back. Failed validation and missing edit access each log
        /// and throw InvalidOperationException.
        /// </summary>
        protected T Impersonate<T>(string username, string password,Func<T> action)
        {
            // impersonate the user to ensure they have permissions to edit etc
            if (Membership.Provider.ValidateUser(username, password))
            {
                var currentPrincipal = PrincipalInfo.CurrentPrincipal;
                var newPrincipal = PrincipalInfo.CreatePrincipal(username);

                PrincipalInfo.CurrentPrincipal = newPrincipal;
                // Checked after the swap, so this tests the impersonated user's rights rather than
                // the caller's original identity.
                if (PrincipalInfo.HasEditAccess)
                {
                    var result = action();
                    PrincipalInfo.CurrentPrincipal = currentPrincipal;
                    return result;
                }

                // restore, then abort
                PrincipalInfo.CurrentPrincipal = currentPrincipal;

                string error = string.Format("User {0} does not has EditAccess", username);
                _logger.Error(error);
                throw new InvalidOperationException(error);
            }

            string errorValidate = string.Format("Failed impersonating user {0}", username);
            _logger.Error(errorValidate);
            throw new InvalidOperationException(errorValidate);
        }

        internal Injected<IContentRepository> ContentRepository { get; set; }
        internal Injected<IContentTypeRepository> ContentTypeRepository { get; set; }
        internal Injected<CategoryRepository> CategoryRepository { get; set; }
        internal Injected<ContentTypeAvailabilityService> ContentTypeAvailabilityService { get; set; }
        internal Injected<IAvailableSettingsRepository> AvailableSettingsRepository { get; set; }
        /// <summary>
        /// Resolved once when the instance is built, unlike the Injected properties above, which
        /// resolve their service when it is used.
        /// </summary>
        internal BlobFactory BlobFactory = ServiceLocator.Current.GetInstance<BlobFactory>();
        internal ContentMediaResolver ContentMediaResolver = ServiceLocator.Current.GetInstance<ContentMediaResolver>();


        public string NewPost(string blogId, string username, string password, Post postData, bool publish)
        {
            _logger.Debug("Calling NewPost - blogId: {0}, username: {1}, title: {2}, publish: {3}", blogId, username, postData.title, publish.ToString());

            return Impersonate<string>(username, password,
                () =>
                {
                    // The blog id selects the channel; the post is created with the channel's
                    // default content type.
                    ContentChannel channel = GetChannel(blogId);
                    if (string.IsNullOrWhiteSpace(channel.DefaultContentTypeName))
                    {
                        string error = "The current channel configuration has an empty DefaultpageTypeName property.";
                        _logger.Error(error);
                        throw new InvalidOperationException(error);
                    }

                    var contentType = ContentTypeRepository.Service.Load(channel.DefaultContentTypeName);
                    // The new content is placed directly under the channel's root content.
                    var newContent = ContentRepository.Service.GetDefault<IContent>(channel.GetRootContentLink(), contentType.ID);
                    // SavePost fills the content from the post data and saves it at the most
                    // restrictive allowed save action.
                    var contentReference = SavePost(newContent, postData, channel, publish);
                    string result = contentReference.ToString();
                    // Records the post-to-channel link so GetRecentPosts and EditPost can later
                    // tie this post back to the blog.
                    SetChannel(newContent, channel);
                    _logger.Debug("Done NewPost - blogId: {0}, username: {1}, title: {2}, publish: {3} - page reference: {4}", blogId, username, postData.title, publish.ToString(), result);
                    return result;
                });
        }

        public string EditPost(string postId, string username, string password, Post postData, bool publish)
        {
            _logger.Debug("Calling EditPost - postId: {0}, username: {1}, title: {2}, publish: {3}", postId, username, postData.title, publish.ToString());

            return Impersonate<string>(username, password,
                () =>
                {
                    // A writable clone is needed because the content is modified and saved; the
                    // cast gives null when the loaded data is not IContent, which the check below
                    // turns into an error.
                    var existingContent = ContentRepository.Service.Get<ContentData>(ContentReference.Parse(postId)).CreateWritableClone() as IContent;
                    if (existingContent == null || !existingContent.QueryDistinctAccess(AccessLevel.Edit))
                    {
                        string error = string.Format("User {0} does not have edit access to content {1}", username, postId);
                        _logger.Error(error);
                        throw new InvalidOperationException(error);
                    }
                    // The channel comes from the stored link record, not from the content's
                    // location in the tree.
                    ContentChannel channel = GetChannel(existingContent);

                    ContentReference res = SavePost(existingContent, postData, channel, publish);
                    // if the blog was moved on the backend and not published update it
                    if (!ContentReference.IsNullOrEmpty(res) && existingContent.ParentLink != channel.GetRootContentLink())
                    {
                        ContentRepository.Service.Move(res, channel.GetRootContentLink());
                    }

                    var result = res.ToString();
                    _logger.Debug("Done EditPost - postId: {0}, username: {1}, title: {2}, publish: {3} - page reference: {4}", postId, username, postData.title, publish.ToString(), result);
                    return result;
                });
        }

        public Post GetPost(string postId, string username, string password)
        {
            _logger.Debug("Calling GetPost - postId: {0}, username: {1}", postId, username);

            return Impersonate<Post>(username, password,
                () =>
                {
                    // Loaded as stored, not as a writable clone, since the post is only read.
                    IContent page = ContentRepository.Service.Get<IContent>(ContentReference.Parse(postId));
                    if (!page.QueryDistinctAccess(AccessLevel.Read))
                    {
                        string error = string.Format("User {0} does not have read access to content {1}", username, postId);
                        _logger.Error(error);
                        throw new InvalidOperationException(error);
                    }
                    // The channel found through the stored record decides which property supplies
                    // the description.
                    Post rs = PopulatePost(page, GetChannel(page));
                    _logger.Debug("Done GetPost - postId: {0}, username: {1}, post title: {2}", postId, username, rs.title);
                    return rs;
                });
        }

        public CategoryInfo[] GetCategories(string blogId, string username, string password)
        {
            _logger.Debug("Calling GetCategories - blogId: {0}, username: {1}", blogId, username);

            return Impersonate<CategoryInfo[]>(username, password,
                () =>
                {
                    var rootContent = GetChannel(blogId).GetRootContent();
                    // Categories are the child categories of the channel root content, mapped to
                    // id, name and description.
                    CategoryInfo[] rs = rootContent.GetChildCategories().Select(c => new CategoryInfo { categoryid = c.ID, title = c.Name, description = c.Description }).ToArray();
                    _logger.Debug("Done GetCategories -blogId: {0}, username: {1}, returned: {2} categories", blogId, username, rs.Length);
                    return rs;
                });
        }

        public Post[] GetRecentPosts(string blogId, string username, string password, int numberOfPosts)
        {
            _logger.Debug("Calling GetRecentPosts - blogId: {0}, username: {1}, numberOfPosts: {2}", blogId, username, numberOfPosts);

            return Impersonate<Post[]>(username, password,
                () =>
                {
                    var channel = GetChannel(blogId);
                    List<Post> rs = new List<Post>();
                    int counter = 0;
                    var content = channel.GetRootContent();
                    _logger.Debug("GetRecentPosts: scanning Root: {0}, Name: {1}", content.ContentLink.ToString(), content.Name);

                    // Children are ordered newest first by StartPublish; the cast assumes each
                    // child is IVersionable.
                    foreach (var page in ContentRepository.Service.GetChildren<IContent>(channel.GetRootContentLink()).OrderByDescending(pd => (pd as IVersionable).StartPublish))
                    {
                        POMChannel postChannel = POMStore.Find<POMChannel>("ContentLink", page.ContentLink.ToString()).FirstOrDefault();
                        // Only children whose stored link names this same blog id are returned, so
                        // other content under the root is skipped.
                        if (postChannel != null && postChannel.ChannelID == blogId)
                        {
                            var post = PopulatePost(page, channel);
                            rs.Add(post);
                            _logger.Debug("GetRecentPosts {0} : postId: {1}, title: {2}", counter + 1, post.postid, post.title);

                            // Stops once the requested count is reached; with numberOfPosts 3 the
                            // third matching post breaks the loop, while zero or a negative count
                            // never equals the incremented counter, so every matching post is
                            // returned.
                            if (++counter == numberOfPosts)
                                break;
                        }
                    }

                    _logger.Debug("Done GetRecentPosts - blogId: {0}, username: {1}, numberOfPosts: {2}, returned {3}", blogId, username, numberOfPosts, counter);
                    return rs.ToArray();
                });
        }

        /// <summary>
        /// Static, so the folder reference found or created by the first upload is reused by later
        /// uploads in the same application domain.
        /// </summary>
        public static ContentReference RootFolderForPublishOfficeMedia { get; set; }

        private ContentReference CreateRootFolderForPublishOfficeMedia()
        {
            // Loads the content type of the site's start page, which is given permission to hold
            // content folders.
            var startPageType = ContentTypeRepository.Service.Load(ContentRepository.Service.Get<IContent>(SiteDefinition.Current.StartPage, NullLanguageSelector.Instance).ContentTypeID);
            var contentFolderType = ContentTypeRepository.Service.Load(typeof(ContentFolder));

            //Allow contentFolder to be created and set as child under startpage
            AllowContentTypeRelation(startPageType, contentFolderType);

            //Create folder by path: "/global/AddOn/OfficePublish"
            return CreateContentFolderByPath(SiteDefinition.Current.GlobalAssetsRoot, "/AddOn/OfficePublish");
        }

        ///Get content folder by name with parent content link, if not exists then create new
        private ContentReference GetOrCreateContentFolder(ContentReference parent, string folderName)
        {
            //Try get content at path
            var content = ContentRepository.Service.GetBySegment(parent, folderName, LanguageSelector.AutoDetect());
            if (content != null)
            {
                return content.ContentLink;
            }

            //Content not exits, so create
            var contentFolder = ContentRepository.Service.GetDefault<ContentFolder>(parent);
            // Name and route segment are set to the same text so a later GetBySegment call with
            // this name finds the folder.
            contentFolder.Name = contentFolder.RouteSegment = folderName;
            // Saved and published at once, requiring Create access for the current principal.
            return ContentRepository.Service.Save(contentFolder, SaveAction.Save | SaveAction.Publish, AccessLevel.Create);
        }

        /// Create content folder by full path, not exists folder will be created
        private ContentReference CreateContentFolderByPath(ContentReference root, string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                return ContentReference.EmptyReference;
            }
            // Empty pieces are dropped, so "/AddOn/OfficePublish" becomes two segments, "AddOn"
            // then "OfficePublish", each found or created under the previous one; the last
            // folder's reference is returned.
            var folderSegments = folderPath.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            var parentRef = root;
            foreach (var folderSegment in folderSegments)
            {
                parentRef = GetOrCreateContentFolder(parentRef, folderSegment);
            }
            return parentRef;
        }

        ///Allow parent - child relation
        private void AllowContentTypeRelation(ContentType parent, ContentType child)
        {
            // Only changes settings when the relation is not yet allowed; the parent's
            // availability is switched to Specific and the child type is added to its allowed
            // list.
            if (!ContentTypeAvailabilityService.Service.IsAllowed(parent.Name, child.Name))
            {
                AvailableSetting setting = ContentTypeAvailabilityService.Service.GetSetting(parent.Name);
                setting.Availability = Availability.Specific;
                setting.AllowedContentTypeNames.Add(child.Name);
                AvailableSettingsRepository.Service.RegisterSetting(parent, setting);
            }
        }

        public UrlData NewMediaObject(string blogId, string username, string password, MediaObject mediaObject)
        {
            _logger.Debug("Calling NewMediaObject - blogId: {0}, username: {1}, mediaObjectName: {2}", blogId, username, mediaObject.name);

            return Impersonate<UrlData>(username, password,
                () =>
                {
                    // Content Manager - Default File Upload path is "~/global/AddOn/OfficePublish/{yyyyMMdd}/filename.ext"     

                    string filename = mediaObject.name.Replace('/', '_');
                    // Taken from the sanitized name; it picks the media type and is used as the
                    // blob's extension.
                    string extension = Path.GetExtension(filename);

                    //try get root office publish media folder
                    if (ContentReference.IsNullOrEmpty(RootFolderForPublishOfficeMedia))
                    {
                        // Created or found on the first upload and then cached in the static
                        // property.
                        RootFolderForPublishOfficeMedia = CreateRootFolderForPublishOfficeMedia();
                    }

                    //assign current date as default folder name
                    string sPath = DateTime.UtcNow.ToString("yyyyMMdd");

                    //try extract folder name in file name
                    Match match = Regex.Match(filename, "_([^_]+?)\\..+", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                    // Groups always holds at least the whole-match group, so this check passes
                    // even without a match; the captured value is then empty and the date folder
                    // name stays.
                    if (match.Groups != null && match.Groups.Count > 0)
                    {
                        // Digits and whitespace are stripped, turning "Holiday 3" into "Holiday";
                        // a capture made only of digits or spaces leaves an empty string and the
                        // date folder is kept.
                        var folderName = Regex.Replace(match.Groups[1].Value, @"[\d\s]", string.Empty, RegexOptions.Compiled);
                        if (!string.IsNullOrWhiteSpace(folderName))
                        {
                            sPath = folderName;
                        }
                    }

                    //create path
                    var mediaRoot = GetOrCreateContentFolder(RootFolderForPublishOfficeMedia, sPath);

                    //get file extension to detect file type
                    Type contentType = (from type in ContentMediaResolver.ListAllMatching(extension)
                                        where typeof(IContentImage).IsAssignableFrom(type)
                                        orderby type.FullName ascending
                                        select type).FirstOrDefault();
                    if (contentType != null)
                    {
                        ContentType type = ContentTypeRepository.Service.Load(contentType);
                        var imageData = ContentRepository.Service.GetDefault<MediaData>(mediaRoot, type.ID);
                        imageData.Name = filename;

                        //save the image
                        var blob = BlobFactory.CreateBlob(imageData.BinaryDataContainer, extension);
                        using (var stream = blob.OpenWrite())
                        {
                            stream.Write(mediaObject.bits, 0, mediaObject.bits.Length);
                            stream.Flush();
                        }
                        imageData.BinaryData = blob;
                        ContentReference contRef = ContentRepository.Service.Save(imageData, SaveAction.Save | SaveAction.Publish);

                        // Combines the container path, the extension and the new content id, for
                        // example "/link" + path + ".png" + "?id=" + id.
                        string url = string.Format("/link{0}{1}?id={2}", imageData.BinaryDataContainer.AbsolutePath, extension, contRef.ID);

                        _logger.Debug("Done NewMediaObject - blogId: {0}, username: {1}, mediaObjectName: {2}, returned file Url: {3}", blogId, username, mediaObject.name, url);
                                                                     
                        return new UrlData { url = url };
                    }

                    _logger.Error("Failed NewMediaObject - there is no content type for upload image");
                    // Extensions with no image media type are not saved; the client receives an
                    // empty URL and an error is logged.
                    return new UrlData { url = string.Empty };
                });
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool DeletePost(string key, string postId, string username, string password, bool publish)
        {
            _logger.Debug("Calling DeletePost - key: {0}, postId: {1}, username: {2}", key, postId, username);

            return Impersonate<bool>(username, password,
                () =>
                {
                    bool rs = false;
                    // The delete proceeds only if the impersonated user has Delete access;
                    // otherwise nothing is removed and false is returned.
                    var existingContent = ContentRepository.Service.Get<ContentData>(ContentReference.Parse(postId)).CreateWritableClone() as IContent;
                    if (existingContent.QueryDistinctAccess(AccessLevel.Delete))
                    {
                        ContentRepository.Service.Delete(existingContent.ContentLink, true, AccessLevel.Delete);
                        rs = true;
                    }

                    // The publish flag is only logged; it does not affect the delete.
                    _logger.Debug("Done DeletePost - key: {0}, postId: {1}, username: {2}, publish: {3}, status: {4}", key, postId, username, publish, rs);
                    return rs;
                });
        }
        #endregion

        #region Inner Methods
        protected ContentReference SavePost(IContent content, Post postData, ContentChannel channel, bool isPublishFromAPI)
        {
            // A channel save action of None disables saving: no properties are filled and an empty
            // reference is returned.
            if (channel.SaveAction == SaveAction.None)
            {
                return ContentReference.EmptyReference;
            }

            PopulatePageData(content, postData, channel);
            // Takes the numerically lowest of three candidates: the channel's save action,
            // Save|Publish or CheckIn according to the caller's publish flag, and Save|Publish or
            // CheckIn according to the user's publish access on the channel root. Each of the
            // three can only narrow the action to that lowest value.
            SaveAction policyLimit = (SaveAction)new int[] {(int)channel.SaveAction ,  
                                                            isPublishFromAPI ? (int)(SaveAction.Save | SaveAction.Publish): (int)SaveAction.CheckIn,
                                                            channel.GetRootContent().QueryDistinctAccess(AccessLevel.Publish) ? (int)(SaveAction.Save | SaveAction.Publish): (int)SaveAction.CheckIn
                                                          }.Min();

            ContentReference rs;
            try
            {
                rs = ContentRepository.Service.Save(content, policyLimit);
            }
            catch (AccessDeniedException adde)
            {
                _logger.Error(
                    "Current user: {0}, Exception detail: {1}",
                    PrincipalInfo.CurrentPrincipal == null ? string.Empty : PrincipalInfo.CurrentPrincipal.Identity.Name,
                    adde.Message);
                // Rethrown after logging the user's name, so the client still receives the access
                // failure.
                throw;
            }
            return rs;
        }

        protected Post PopulatePost(IContent content, ContentChannel channel)
        {
            Post rs = new Post();
            rs.postid = content.ContentLink.ToString();
            rs.title = content.Name;

            var versionable = content as IVersionable;
            if (versionable != null)
            {
                // StartPublish is left unset on the post when the content has none.
                if (versionable.StartPublish != null)
                {
                    rs.dateCreated = versionable.StartPublish.Value;
                }
                rs.IsPublished = versionable.Status == VersionStatus.Published;
            }

            var fieldMap = GetChannelPropertyMap(channel);
            var information = content as ILocalizable;
            var lang = information != null && information.Language != null ? information.Language.Name : string.Empty;
            // Resolves the content's URL in its own language when it is localizable, otherwise
            // with an empty language name.
            var url = ServiceLocator.Current.GetInstance<UrlResolver>().GetUrl(content.ContentLink, lang, new VirtualPathArguments { ContextMode = ContextMode.Default });
            // use the a local one so we can set the baseUrl
            var baseUrl = new UrlBuilder(url);
            var refsUrl = new UrlBuilder(url);
            var rewriter = Global.UrlRewriteProvider.GetHtmlRewriter();
            // Any relative link found while rewriting the description is made absolute against the
            // site URL, so the blog client gets links it can follow.
            EventHandler<UrlRewriteEventArgs> handler = (sender, e) =>
            {
                if (!e.Url.Uri.IsAbsoluteUri)
                {
                    e.Url.Uri = new Uri(SiteDefinition.Current.SiteUrl, e.Url.ToString());
                    e.IsModified = true;
                }
            };

            // add an event handler get external facing url links
            rewriter.HtmlRewroteUrl += handler;
            try
            {
                // Only the first mapped description property is used because of the break below;
                // when no description property is mapped, description and categories are left
                // unset.
                foreach (var descriptionFieldName in fieldMap[MappingDescriptionFieldName])
                {
                    string description = Convert.ToString(content.Property[descriptionFieldName].Value);
                    Global.UrlRewriteProvider.ConvertToExternal(baseUrl, content.ContentLink, Encoding.UTF8);
                    if (!String.IsNullOrEmpty(description))
                    {
                        // Only non-empty HTML is run through the rewriter; any other value becomes
                        // an empty string.
                        description = rewriter.RewriteString(refsUrl, baseUrl, Encoding.UTF8, description);
                    }
                    else
                    {
                        description = string.Empty;
                    }
                    rs.description = description;
                    rs.categories = content.GetCategories().Select(c => c.Name).ToArray();
                    break;
                }
            }
            finally
            {
                rewriter.HtmlRewroteUrl -= handler;
            }
            return rs;
        }

        protected void PopulatePageData(IContent content, Post post, ContentChannel channel)
        {
            var fieldMap = GetChannelPropertyMap(channel);
            var title = post.title;
            // An empty title is replaced by the localized default title.
            if (string.IsNullOrEmpty(title))
            {
                title = LocalizationService.Current.GetString("/officepublish/defaulttitle");
            }

            // DateTime.MinValue means the client sent no date, so StartPublish is left unchanged.
            if (post.dateCreated != DateTime.MinValue)
            {
                var versionable = content as IVersionable;
                if (versionable != null)
                {
                    versionable.StartPublish = post.dateCreated.ToLocalTime();
                }
            }
            // The content name gets the HTML-decoded title, while the mapped title properties
            // below get the title as received.
            content.Name = HttpUtility.HtmlDecode(title);

            // A mapping to the "Name" property is skipped because the name was already set just
            // above.
            foreach (var titleFieldName in fieldMap[MappingTitleFieldName].Where(p => p != "Name"))
            {
                TrySetValue(content, titleFieldName, title);
            }

            foreach (var descriptionFieldName in fieldMap[MappingDescriptionFieldName])
            {
                TrySetValue(content, descriptionFieldName, post.description);
            }


            var siteRootContent = channel.GetRootContent();
            var rootCategories = siteRootContent.GetChildCategories();
            var categorizable = content as ICategorizable;
            if (categorizable != null)
            {
                // Categories are rebuilt from the post on every save, so ones the client omitted
                // are removed.
                categorizable.Category.Clear();
                foreach (var categoryName in post.categories)
                {
                    // Matched case-insensitively by name against the channel root's child
                    // categories.
                    var category = rootCategories.FirstOrDefault(c => 0 == String.Compare(c.Name, categoryName, true));

                    if (category == null)
                    {
                        category = new EPiServer.DataAbstraction.Category(categoryName, categoryName);
                        category.Parent = siteRootContent.GetContentCategoryRoot();

                        // Without a content category root the new category is neither saved nor
                        // added, and the loop moves on.
                        if (category.Parent == null) continue;//there is no content categories built yet

                        CategoryRepository.Service.Save(category);
                    }

                    // Uses the id of the matched category, or of the one just saved.
                    categorizable.Category.Add(category.ID);
                }
            }
        }

        private static void TrySetValue(IContent content, string propName, string value)
        {
            try
            {
                // Only InvalidPropertyValueException is caught: a value the property rejects is
                // logged with the content type name and the post is still saved without it.
                content.Property[propName].Value = value;
            }
            catch (InvalidPropertyValueException)
            {
                var type = ServiceLocator.Current.GetInstance<IContentTypeRepository>().Load(content.ContentTypeID);
                _logger.Error(
                    "Mapping error - Content Type: {0}, propertyName: {1}, value: {2}",
                    type != null ? type.Name : string.Empty, 
                    propName, value);
            }
        }

        #endregion
    }
}
