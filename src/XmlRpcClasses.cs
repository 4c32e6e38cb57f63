/*
 * Data shapes exchanged through IMetaWeblogAPI as XML-RPC structs; their lower-case property names
 * are used as member names. Members marked with XmlRpcMissingMapping Ignore may be absent from an
 * incoming struct without an error. BlogInfoX extends BlogInfo with the post URL that Settings
 * writes into the Office registry entries.
 */
using System;
using EPiServer.Labs.XmlRpc;

namespace EPiServer.OfficePublish
{
    public class BlogInfo
    {
        public string blogid { get; set; }

        public string blogName { get; set; }

        public string url { get; set; }
    }

    public class BlogInfoX : BlogInfo
    {
        /// <summary>
        /// Becomes the PostUrl value of an account in the generated registry file.
        /// </summary>
        public string posturl { get; set; }
    }

    public class UrlData
    {
        public string url { get; set; }
    }

    public class CategoryInfo
    {
        /// <summary>
        /// Sent as an XML-RPC int, not a string.
        /// </summary>
        public int categoryid { get; set; }

        public string title { get; set; }

        [XmlRpcMissingMapping(MappingAction.Ignore)]
        public string description { get; set; }

        [XmlRpcMissingMapping(MappingAction.Ignore)]
        public string htmlUrl { get; set; }

        [XmlRpcMissingMapping(MappingAction.Ignore)]
        public string rssUrl { get; set; }
    }

    public class MediaObject
    {
        public string name { get; set; }

        public string type { get; set; }

        /// <summary>
        /// Raw file content, carried as base64 on the wire.
        /// </summary>
        public byte[] bits { get; set; }
    }

    public class UserInfo
    {
        /// <summary>
        /// Only userid is required. The other members may be missing.
        /// </summary>
        public string userid { get; set; }

        [XmlRpcMissingMapping(MappingAction.Ignore)]
        public string firstname { get; set; }

        [XmlRpcMissingMapping(MappingAction.Ignore)]
        public string lastname { get; set; }

        [XmlRpcMissingMapping(MappingAction.Ignore)]
        public string nickname { get; set; }

        [XmlRpcMissingMapping(MappingAction.Ignore)]
        public string email { get; set; }

        [XmlRpcMissingMapping(MappingAction.Ignore)]
        public string url { get; set; }
    }

    /// <summary>
    /// A blog post on the wire. A client may leave out postid, categories, dateCreated (then
    /// DateTime.MinValue) and IsPublished; categories then stay empty.
    /// </summary>
    public class Post
    {
        public Post()
        {
            categories = new string[0];
        }

        [XmlRpcMissingMapping(MappingAction.Ignore)]
        public string postid { get; set; }

        /// <summary>
        /// title and description must always be present in an incoming post.
        /// </summary>
        public string title { get; set; }

        public string description { get; set; }

        [XmlRpcMissingMapping(MappingAction.Ignore)]
        public string[] categories { get; set; }

        [XmlRpcMissingMapping(MappingAction.Ignore)]
        public DateTime dateCreated { get; set; }

        [XmlRpcMissingMapping(MappingAction.Ignore)]
        public bool IsPublished { get; set; }
    }
}
