// Stand-in for the CMS host: content model, property values, categories on content and access checks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EPiServer.Security;
using EPiServer.ServiceLocation;

namespace EPiServer.Core
{
    public class ContentReference
    {
        public static readonly ContentReference EmptyReference = new ContentReference(0);

        public ContentReference(int id)
        {
            ID = id;
        }

        public int ID { get; private set; }

        public static bool IsNullOrEmpty(ContentReference link)
        {
            return link == null || link.ID == 0;
        }

        public static ContentReference Parse(string link)
        {
            // Only a plain integer is parsed in this stub, so the EPiServer form that adds a
            // version after an underscore, such as 5_12, throws FormatException here.
            return new ContentReference(int.Parse(link, CultureInfo.InvariantCulture));
        }

        public override string ToString()
        {
            return ID.ToString(CultureInfo.InvariantCulture);
        }

        public override bool Equals(object obj)
        {
            var other = obj as ContentReference;
            // Only the ID is compared in this stub; EPiServer's ContentReference also compares the
            // version (WorkID) and the provider name.
            return other != null && other.ID == ID;
        }

        public override int GetHashCode()
        {
            return ID;
        }

        public static bool operator ==(ContentReference a, ContentReference b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(ContentReference a, ContentReference b)
        {
            return !(a == b);
        }
    }

    public interface IContentData
    {
        PropertyDataCollection Property { get; }
    }

    public interface IContent : IContentData
    {
        string Name { get; set; }
        ContentReference ContentLink { get; set; }
        ContentReference ParentLink { get; set; }
        int ContentTypeID { get; set; }
    }

    public interface ILocalizable
    {
        CultureInfo Language { get; set; }
    }

    public interface ICategorizable
    {
        CategoryList Category { get; set; }
    }

    public interface IVersionable
    {
        DateTime? StartPublish { get; set; }
        VersionStatus Status { get; set; }
    }

    public interface IContentImage
    {
    }

    public enum VersionStatus
    {
        NotCreated,
        CheckedOut,
        CheckedIn,
        Published
    }

    /// <summary>
    /// Ids of the categories set on a content.
    /// </summary>
    public class CategoryList : List<int>
    {
        public CategoryList()
        {
        }

        public CategoryList(IEnumerable<int> ids) : base(ids)
        {
        }
    }

    /// <summary>
    /// A named value of a content; a MaxLength above zero rejects longer strings.
    /// </summary>
    public class PropertyData
    {
        private object value;

        public PropertyData(string name, int maxLength = 0)
        {
            Name = name;
            MaxLength = maxLength;
        }

        public string Name { get; private set; }

        public int MaxLength { get; private set; }

        public object Value
        {
            get { return value; }
            set
            {
                var text = value as string;
                if (MaxLength > 0 && text != null && text.Length > MaxLength)
                {
                    throw new InvalidPropertyValueException(string.Format("{0} takes at most {1} characters", Name, MaxLength));
                }
                this.value = value;
            }
        }

        internal PropertyData Copy()
        {
            return (PropertyData)MemberwiseClone();
        }
    }

    public class PropertyDataCollection : List<PropertyData>
    {
        public PropertyData this[string name]
        {
            get { return Find(p => p.Name == name); }
        }
    }

    /// <summary>
    /// Every content kind of the stand-in: content types are subclasses that add their properties.
    /// </summary>
    public class ContentData : IContent, ILocalizable, ICategorizable, IVersionable
    {
        public ContentData()
        {
            ContentLink = ParentLink = ContentReference.EmptyReference;
            Property = new PropertyDataCollection();
            Category = new CategoryList();
            AccessRights = new Dictionary<string, AccessLevel>();
        }

        public string Name { get; set; }
        public ContentReference ContentLink { get; set; }
        public ContentReference ParentLink { get; set; }
        public Guid ContentGuid { get; set; }
        public int ContentTypeID { get; set; }
        public string RouteSegment { get; set; }
        public PropertyDataCollection Property { get; private set; }
        public CultureInfo Language { get; set; }
        public CategoryList Category { get; set; }
        public DateTime? StartPublish { get; set; }
        public VersionStatus Status { get; set; }

        /// <summary>
        /// Rights by role or user name ("Everyone" for all); when empty, the parent's rights apply.
        /// </summary>
        public IDictionary<string, AccessLevel> AccessRights { get; private set; }

        public ContentData CreateWritableClone()
        {
            var clone = (ContentData)MemberwiseClone();
            clone.Property = new PropertyDataCollection();
            clone.Property.AddRange(Property.Select(p => p.Copy()));
            clone.Category = new CategoryList(Category);
            clone.AccessRights = new Dictionary<string, AccessLevel>(AccessRights);
            return clone;
        }
    }

    public class ContentFolder : ContentData
    {
    }

    public class MediaData : ContentData
    {
        public MediaData()
        {
            BinaryDataContainer = new Uri("epi.fx.blob://default/" + Guid.NewGuid().ToString("N"));
        }

        public Uri BinaryDataContainer { get; set; }

        public Framework.Blobs.Blob BinaryData { get; set; }
    }

    public interface ILanguageSelector
    {
    }

    public class LanguageSelector : ILanguageSelector
    {
        public static LanguageSelector AutoDetect()
        {
            return new LanguageSelector();
        }
    }

    public class NullLanguageSelector : ILanguageSelector
    {
        public static readonly NullLanguageSelector Instance = new NullLanguageSelector();
    }

    public class AccessDeniedException : Exception
    {
        public AccessDeniedException() : base("Access was denied")
        {
        }
    }

    public class InvalidPropertyValueException : Exception
    {
        public InvalidPropertyValueException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Media content types by the file extensions they take.
    /// </summary>
    public class ContentMediaResolver
    {
        private readonly List<KeyValuePair<string, Type>> types = new List<KeyValuePair<string, Type>>();

        public void Register(Type mediaType, params string[] extensions)
        {
            types.AddRange(extensions.Select(e => new KeyValuePair<string, Type>(e.TrimStart('.').ToLowerInvariant(), mediaType)));
        }

        public IEnumerable<Type> ListAllMatching(string extension)
        {
            return types.Where(t => t.Key == extension.TrimStart('.').ToLowerInvariant()).Select(t => t.Value);
        }
    }

    public static class ContentSecurityExtensions
    {
        /// <summary>
        /// True when the current principal holds every right in access on the content, from its own
        /// rights or, when it has none, from its nearest ancestor's.
        /// </summary>
        public static bool QueryDistinctAccess(this IContent content, AccessLevel access)
        {
            var repository = ServiceLocator.Current.GetInstance<IContentRepository>();
            var data = (ContentData)content;
            while (data.AccessRights.Count == 0 && !ContentReference.IsNullOrEmpty(data.ParentLink))
            {
                data = repository.Get<ContentData>(data.ParentLink);
            }
            var principal = PrincipalInfo.CurrentPrincipal;
            var held = AccessLevel.NoAccess;
            foreach (var right in data.AccessRights)
            {
                if (right.Key == "Everyone" || principal != null && (principal.Identity.Name == right.Key || principal.IsInRole(right.Key)))
                {
                    held |= right.Value;
                }
            }
            return (held & access) == access;
        }
    }
}
