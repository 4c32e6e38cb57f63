/*
 * Declares the XML-RPC service contract that blog clients call, covering the Blogger and
 * MetaWeblog protocols. Each method is bound by attribute to its wire method name, such as
 * "metaWeblog.newPost", and every call carries a username and password. The Blogger methods also
 * take a leading key. Parameters and results use the classes in XmlRpcClasses.cs.
 */
using EPiServer.Labs.XmlRpc;

namespace EPiServer.OfficePublish
{
    [XmlRpcService(Description = "EPiServer AddOns OfficePublish", Name = "EPiServer.OfficePublish")]

    public interface IMetaWeblogAPI
    {
        [XmlRpcMethod("blogger.getUsersBlogs")]
        BlogInfo[] GetUsersBlogs(string key, string username, string password);

        /// <summary>
        /// The publish flag is part of the Blogger call signature even though a delete has nothing
        /// to publish.
        /// </summary>
        [XmlRpcMethod("blogger.deletePost")]
        bool DeletePost(string key, string postId, string username, string password, bool publish);

        [XmlRpcMethod("blogger.getUserInfo")]
        UserInfo GetUserInfo(string key, string username, string password);

        [XmlRpcMethod("metaWeblog.newPost")]
        string NewPost(string blogId, string username, string password, Post content, bool publish);

        [XmlRpcMethod("metaWeblog.editPost")]
        string EditPost(string postId, string username, string password, Post content, bool publish);

        [XmlRpcMethod("metaWeblog.getPost")]
        Post GetPost(string postId, string username, string password);

        [XmlRpcMethod("metaWeblog.getCategories")]
        CategoryInfo[] GetCategories(string blogId, string username, string password);

        /// <summary>
        /// numberOfPosts is the count the client asks for.
        /// </summary>
        [XmlRpcMethod("metaWeblog.getRecentPosts")]
        Post[] GetRecentPosts(string blogId, string username, string password, int numberOfPosts);

        /// <summary>
        /// Returns the URL at which the uploaded bytes can be reached.
        /// </summary>
        [XmlRpcMethod("metaWeblog.newMediaObject")]
        UrlData NewMediaObject(string blogId, string username, string password, MediaObject mediaObject);
    }
}
