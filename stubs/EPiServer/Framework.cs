// Stand-in for the CMS host: services, blobs, localization, the dynamic data store and logging.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace EPiServer.ServiceLocation
{
    /// <summary>
    /// One shared instance of each service, made on first use.
    /// </summary>
    public class ServiceLocator
    {
        private static readonly Dictionary<Type, Type> Implementations = new Dictionary<Type, Type>
        {
            { typeof(IContentRepository), typeof(ContentRepository) },
            { typeof(IContentTypeRepository), typeof(ContentTypeRepository) },
            { typeof(IAvailableSettingsRepository), typeof(AvailableSettingsRepository) }
        };
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public static ServiceLocator Current { get; } = new ServiceLocator();

        public T GetInstance<T>()
        {
            Type type;
            object instance;
            if (!Implementations.TryGetValue(typeof(T), out type))
            {
                // A type missing from the map is made with its parameterless constructor, and
                // every type gets one shared instance, whatever lifetime EPiServer's container
                // would register it with.
                type = typeof(T);
            }
            lock (instances)
            {
                if (!instances.TryGetValue(type, out instance))
                {
                    instances[type] = instance = Activator.CreateInstance(type);
                }
            }
            return (T)instance;
        }
    }

    public struct Injected<T>
    {
        public T Service
        {
            get { return ServiceLocator.Current.GetInstance<T>(); }
        }
    }
}

namespace EPiServer.Framework.Blobs
{
    public class Blob
    {
        public Blob(Uri id)
        {
            ID = id;
        }

        public Uri ID { get; private set; }

        public Stream OpenWrite()
        {
            // Written bytes go to a fresh MemoryStream and are dropped in this stub, unlike
            // EPiServer, where the blob keeps what is written to it.
            return new MemoryStream();
        }
    }

    public class BlobFactory
    {
        public Blob CreateBlob(Uri container, string extension)
        {
            return new Blob(new Uri(container + "/" + Guid.NewGuid().ToString("N") + extension));
        }
    }
}

namespace EPiServer.Framework.Localization
{
    /// <summary>
    /// Reads the strings of every language file (root element "languages") below the application folder.
    /// </summary>
    public class LocalizationService
    {
        private readonly List<XElement> languages = new List<XElement>();

        public LocalizationService(string folder)
        {
            foreach (var file in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories))
            {
                var root = XDocument.Load(file).Root;
                if (root.Name == "languages")
                {
                    languages.AddRange(root.Elements("language"));
                }
            }
        }

        public static LocalizationService Current { get; set; } = new LocalizationService(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// The text at the key's path, such as "/officepublish/defaulttitle"; the key itself when missing.
        /// </summary>
        public string GetString(string key)
        {
            // The current culture plays no part here: the first language element holding the key
            // answers, where EPiServer picks the text for the current UI culture.
            var element = languages.Select(l => l.XPathSelectElement("." + key)).FirstOrDefault(e => e != null);
            return element != null ? element.Value : key;
        }
    }
}

namespace EPiServer.Data
{
    public class Identity
    {
        public Guid ExternalId { get; set; }

        public static Identity NewIdentity()
        {
            return new Identity { ExternalId = Guid.NewGuid() };
        }
    }
}

namespace EPiServer.Data.Dynamic
{
    public interface IDynamicData
    {
        Identity Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class EPiServerDataStoreAttribute : Attribute
    {
        public bool AutomaticallyCreateStore { get; set; }
        public bool AutomaticallyRemapStore { get; set; }
    }

    public class DynamicDataStoreFactory
    {
        private readonly Dictionary<Type, DynamicDataStore> stores = new Dictionary<Type, DynamicDataStore>();

        public static DynamicDataStoreFactory Instance { get; } = new DynamicDataStoreFactory();

        /// <summary>
        /// The type's store; made on first use when the type asks for it, else null until then.
        /// </summary>
        public DynamicDataStore GetStore(Type type)
        {
            DynamicDataStore store;
            var attribute = (EPiServerDataStoreAttribute)Attribute.GetCustomAttribute(type, typeof(EPiServerDataStoreAttribute));
            if (!stores.TryGetValue(type, out store) && attribute != null && attribute.AutomaticallyCreateStore)
            {
                stores[type] = store = new DynamicDataStore();
            }
            return store;
        }
    }

    public class DynamicDataStore
    {
        private readonly List<IDynamicData> items = new List<IDynamicData>();

        public Identity Save(object value)
        {
            var data = (IDynamicData)value;
            if (data.Id == null)
            {
                data.Id = Identity.NewIdentity();
                // Items live only in this in-memory list and are gone when the process ends,
                // unlike EPiServer's database-backed store.
                items.Add(data);
            }
            return data.Id;
        }

        public IEnumerable<T> LoadAll<T>()
        {
            return items.OfType<T>().ToList();
        }

        /// <summary>
        /// The items whose property has the value, compared by their text.
        /// </summary>
        public IEnumerable<T> Find<T>(string propertyName, object value)
        {
            var property = typeof(T).GetProperty(propertyName);
            return items.OfType<T>().Where(i => Convert.ToString(property.GetValue(i)) == Convert.ToString(value)).ToList();
        }
    }
}

namespace EPiServer.Logging
{
    public interface ILogger
    {
        void Debug(string format, params object[] args);
        void Error(string format, params object[] args);
    }

    public static class LogManager
    {
        /// <summary>
        /// A logger named after the calling class, handing on to log4net.
        /// </summary>
        public static ILogger GetLogger()
        {
            return new Log4NetLogger(log4net.LogManager.GetLogger(new StackFrame(1).GetMethod().DeclaringType));
        }

        private class Log4NetLogger : ILogger
        {
            private readonly log4net.ILog log;

            public Log4NetLogger(log4net.ILog log)
            {
                this.log = log;
            }

            public void Debug(string format, params object[] args)
            {
                log.DebugFormat(format, args);
            }

            public void Error(string format, params object[] args)
            {
                log.ErrorFormat(format, args);
            }
        }
    }
}
