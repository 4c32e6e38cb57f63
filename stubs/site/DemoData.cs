// Stand-in for the CMS host: the demo site's content types, content, categories, channel and users.
using System.Collections.Generic;
using EPiServer;
using EPiServer.ContentChannels;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Web;

namespace DemoSite
{
    public class StandardPage : ContentData
    {
    }

    public class BlogPost : ContentData
    {
        public BlogPost()
        {
            Property.Add(new PropertyData("Heading", 50));
            Property.Add(new PropertyData("MainBody"));
        }
    }

    public class ImageFile : MediaData, IContentImage
    {
    }

    public static class DemoData
    {
        public const string ChannelId = "demoblog";
        private static bool loaded;

        /// <summary>
        /// Loads the demo once: a start page with a blog below it, the global assets folder, the
        /// blog channel, and the users editor (publishes), writer (edits only) and reader.
        /// </summary>
        public static void Load()
        {
            lock (typeof(DemoData))
            {
                if (loaded)
                {
                    return;
                }
                loaded = true;
                var types = ServiceLocator.Current.GetInstance<IContentTypeRepository>();
                foreach (var model in new[] { typeof(StandardPage), typeof(BlogPost), typeof(ImageFile), typeof(ContentFolder) })
                {
                    types.Save(new ContentType { Name = model.Name, ModelType = model });
                }
                var startSetting = new AvailableSetting { Availability = Availability.Specific };
                startSetting.AllowedContentTypeNames.Add("StandardPage");
                ServiceLocator.Current.GetInstance<IAvailableSettingsRepository>().RegisterSetting(types.Load(typeof(StandardPage)), startSetting);
                ServiceLocator.Current.GetInstance<ContentMediaResolver>().Register(typeof(ImageFile), "jpg", "jpeg", "png", "gif");

                var categories = ServiceLocator.Current.GetInstance<CategoryRepository>();
                var blogCategory = new Category("Blog", "Blog posts");
                categories.Save(blogCategory);
                foreach (var name in new[] { "News", "Technology" })
                {
                    categories.Save(new Category(name, name) { Parent = blogCategory });
                }

                var start = Create<StandardPage>(ContentReference.EmptyReference, "Start");
                start.AccessRights["Everyone"] = AccessLevel.Read;
                start.AccessRights["WebEditors"] = AccessLevel.Read | AccessLevel.Create | AccessLevel.Edit | AccessLevel.Delete;
                start.AccessRights["Publishers"] = AccessLevel.Publish;
                SiteDefinition.Current.StartPage = Save(start);
                var blog = Create<StandardPage>(start.ContentLink, "Blog");
                blog.Category.Add(blogCategory.ID);
                Save(blog);
                var assets = Create<ContentFolder>(ContentReference.EmptyReference, "Global Assets");
                assets.AccessRights["Everyone"] = AccessLevel.Read;
                assets.AccessRights["WebEditors"] = AccessLevel.FullAccess;
                SiteDefinition.Current.GlobalAssetsRoot = Save(assets);

                var channel = new ContentChannel { ChannelId = ChannelId, Name = "Demo blog", RootPageId = blog.ContentGuid, DefaultContentTypeName = "BlogPost" };
                channel["BlogPost"] = new Dictionary<string, ListWrapper>
                {
                    { "Title", new ListWrapper { PropertyList = { "Heading" } } },
                    { "Description", new ListWrapper { PropertyList = { "MainBody" } } }
                };
                ContentChannelAdministration.Instance.Add(ChannelId, channel);

                InMemoryMembershipProvider.AddUser("editor", "editor", "editor@example.com", "WebEditors", "Publishers");
                InMemoryMembershipProvider.AddUser("writer", "writer", "writer@example.com", "WebEditors");
                InMemoryMembershipProvider.AddUser("reader", "reader", "reader@example.com");
            }
        }

        private static T Create<T>(ContentReference parent, string name) where T : ContentData
        {
            var content = ServiceLocator.Current.GetInstance<IContentRepository>().GetDefault<T>(parent);
            content.Name = name;
            return content;
        }

        private static ContentReference Save(ContentData content)
        {
            return ServiceLocator.Current.GetInstance<IContentRepository>().Save(content, SaveAction.Publish, AccessLevel.NoAccess);
        }
    }
}
