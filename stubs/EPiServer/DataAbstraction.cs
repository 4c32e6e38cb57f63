// Stand-in for the CMS host: categories, content types, which types may sit under which, and save actions.
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.DataAbstraction
{
    public class Category
    {
        public Category()
        {
            Categories = new List<Category>();
        }

        public Category(string name, string description) : this()
        {
            Name = name;
            Description = description;
        }

        public int ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Category Parent { get; set; }
        public IList<Category> Categories { get; private set; }

        /// <summary>
        /// Searches all descendants; null when none has the id.
        /// </summary>
        public Category FindChild(int id)
        {
            foreach (var child in Categories)
            {
                var found = child.ID == id ? child : child.FindChild(id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public class CategoryRepository
    {
        private readonly Category root = new Category("Root", string.Empty) { ID = 1 };
        private int lastId = 1;

        public Category GetRoot()
        {
            return root;
        }

        /// <summary>
        /// A new category gets an id and joins its parent's children, the root's without a parent.
        /// </summary>
        public void Save(Category category)
        {
            if (category.ID == 0)
            {
                category.ID = ++lastId;
                category.Parent = category.Parent ?? root;
                category.Parent.Categories.Add(category);
            }
        }
    }

    public class ContentType
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public Type ModelType { get; set; }
    }

    public interface IContentTypeRepository
    {
        ContentType Load(string name);
        ContentType Load(int id);
        ContentType Load(Type modelType);
        void Save(ContentType contentType);
    }

    public class ContentTypeRepository : IContentTypeRepository
    {
        private readonly List<ContentType> types = new List<ContentType>();

        public ContentType Load(string name)
        {
            return types.FirstOrDefault(t => t.Name == name);
        }

        public ContentType Load(int id)
        {
            return types.FirstOrDefault(t => t.ID == id);
        }

        public ContentType Load(Type modelType)
        {
            return types.FirstOrDefault(t => t.ModelType == modelType);
        }

        public void Save(ContentType contentType)
        {
            if (contentType.ID == 0)
            {
                contentType.ID = types.Count + 1;
                types.Add(contentType);
            }
        }
    }

    public enum Availability
    {
        All,
        Specific
    }

    public class AvailableSetting
    {
        public AvailableSetting()
        {
            AllowedContentTypeNames = new List<string>();
        }

        public Availability Availability { get; set; }
        public IList<string> AllowedContentTypeNames { get; private set; }
    }

    public interface IAvailableSettingsRepository
    {
        AvailableSetting GetSetting(string contentTypeName);
        void RegisterSetting(ContentType contentType, AvailableSetting setting);
    }

    public class AvailableSettingsRepository : IAvailableSettingsRepository
    {
        private readonly Dictionary<string, AvailableSetting> settings = new Dictionary<string, AvailableSetting>();

        /// <summary>
        /// A type without a setting allows all.
        /// </summary>
        public AvailableSetting GetSetting(string contentTypeName)
        {
            AvailableSetting setting;
            return settings.TryGetValue(contentTypeName, out setting) ? setting : new AvailableSetting();
        }

        public void RegisterSetting(ContentType contentType, AvailableSetting setting)
        {
            settings[contentType.Name] = setting;
        }
    }

    public class ContentTypeAvailabilityService
    {
        public AvailableSetting GetSetting(string contentTypeName)
        {
            return ServiceLocation.ServiceLocator.Current.GetInstance<IAvailableSettingsRepository>().GetSetting(contentTypeName);
        }

        public bool IsAllowed(string parentContentTypeName, string childContentTypeName)
        {
            var setting = GetSetting(parentContentTypeName);
            return setting.Availability == Availability.All || setting.AllowedContentTypeNames.Contains(childContentTypeName);
        }
    }
}

namespace EPiServer.DataAccess
{
    /// <summary>
    /// Flags; CheckIn is below Save | Publish, so the least of several actions never publishes
    /// when one of them only checks in.
    /// </summary>
    [Flags]
    public enum SaveAction
    {
        None = 0,
        Save = 1,
        CheckIn = 2,
        Publish = 4
    }
}
