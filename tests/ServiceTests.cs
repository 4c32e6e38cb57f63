/*
 * Checks the MetaWeblog service in process against the demo site from DemoSiteTest, using its
 * Channel and its LoggedMessages. Each test calls the service directly with demo users whose
 * password equals the user name. It then reads the stored content back through IContentRepository,
 * either to check how post fields, categories, media and save state were mapped or to check what
 * the service sends back. Tests that change the shared channel, root page or channel save action
 * put them back in a finally block, so that later tests see the same setup.
 */
using System;
using System.Linq;
using DemoSite;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Xunit;

namespace EPiServer.OfficePublish.Tests
{
    public class ServiceTests : DemoSiteTest
    {
        private readonly MetaWeblogAPIService service = new MetaWeblogAPIService();
        private readonly IContentRepository repository = ServiceLocator.Current.GetInstance<IContentRepository>();

        /// <summary>
        /// The service identifies the blog by the channel id in string form, so every call that
        /// takes a blog id uses this value.
        /// </summary>
        private string BlogId
        {
            get { return Channel.Id.ToString(); }
        }

        /// <summary>
        /// Sends the user name as the password too. It wraps the title in a paragraph so the body
        /// mapping can be checked against a known value. A post id string is returned, which Load
        /// can parse.
        /// </summary>
        private string NewPost(string user, string title, bool publish = true, params string[] categories)
        {
            return service.NewPost(BlogId, user, user, new Post { title = title, description = "<p>" + title + "</p>", categories = categories }, publish);
        }

        /// <summary>
        /// Parses the post id returned by the service as a ContentReference and loads it typed as
        /// BlogPost.
        /// </summary>
        private BlogPost Load(string postId)
        {
            return repository.Get<BlogPost>(ContentReference.Parse(postId));
        }

        [Fact]
        public void GetUsersBlogsListsTheDemoBlog()
        {
            // Assert.Single also checks that the editor is offered exactly one blog.
            var blog = Assert.Single(service.GetUsersBlogs("key", "editor", "editor"));
            Assert.Equal(BlogId, blog.blogid);
            Assert.Equal("Demo blog", blog.blogName);
            Assert.Equal("http://localhost/blog/", blog.url);
        }

        [Fact]
        public void GetUserInfoGivesTheMembershipEmail()
        {
            var user = service.GetUserInfo("key", "writer", "writer");
            Assert.Equal("writer", user.userid);
            Assert.Equal("writer@example.com", user.email);
        }

        [Fact]
        public void NewPostSavesAMappedPostUnderTheChannelRoot()
        {
            var postId = NewPost("editor", "Hello", true, "News");
            var post = Load(postId);
            // New posts are expected under the channel's root content, with the title filling both
            // Name and Heading and the description going to MainBody.
            Assert.Equal(Channel.GetRootContentLink(), post.ParentLink);
            Assert.Equal("Hello", post.Name);
            Assert.Equal("Hello", post.Property["Heading"].Value);
            Assert.Equal("<p>Hello</p>", post.Property["MainBody"].Value);
            Assert.Equal(VersionStatus.Published, post.Status);
            Assert.Equal(new[] { "News" }, post.GetCategories().Select(c => c.Name));
            Assert.Equal("Hello", service.GetPost(postId, "editor", "editor").title);
        }

        [Fact]
        public void NewPostWithoutCategoriesOrTitleSaves()
        {
            // Title and categories are left null here. The post is still expected to save with the
            // name "Untitled post" and no categories.
            var postId = service.NewPost(BlogId, "editor", "editor", new Post { description = "text" }, true);
            Assert.Equal("Untitled post", Load(postId).Name);
            Assert.Empty(Load(postId).Category);
        }

        [Fact]
        public void EditPostChangesThePostAndMovesItBackUnderTheChannelRoot()
        {
            var postId = NewPost("editor", "Before");
            // Moves the post away first, so the test can show that EditPost puts it back under the
            // channel root.
            repository.Move(ContentReference.Parse(postId), SiteDefinition.Current.StartPage);
            service.EditPost(postId, "editor", "editor", new Post { title = "After", description = "new" }, true);
            var post = Load(postId);
            Assert.Equal("After", post.Name);
            Assert.Equal("new", post.Property["MainBody"].Value);
            Assert.Equal(Channel.GetRootContentLink(), post.ParentLink);
        }

        [Fact]
        public void GetPostMakesLinksAbsoluteAndListsCategories()
        {
            var postId = service.NewPost(BlogId, "editor", "editor", new Post { title = "Links", description = "<a href=\"/about/\">a</a><img src=\"http://cdn.test/x.png\">", categories = new[] { "Technology" } }, true);
            var post = service.GetPost(postId, "editor", "editor");
            // A root-relative href gets the site host prefixed, while an already absolute img src
            // is left unchanged.
            Assert.Equal("<a href=\"http://localhost/about/\">a</a><img src=\"http://cdn.test/x.png\">", post.description);
            Assert.Equal(new[] { "Technology" }, post.categories);
            Assert.True(post.IsPublished);
        }

        [Fact]
        public void GetPostOfAPostWithNoBodyAndADeletedCategoryGivesWhatIsLeft()
        {
            // Clears MainBody and adds category id 9999, which this test treats as not in the
            // category tree. It saves through the repository, not the service, so GetPost must
            // cope with both.
            var post = (BlogPost)Load(NewPost("editor", "Bare", true, "News")).CreateWritableClone();
            post.Property["MainBody"].Value = null;
            post.Category.Add(9999);
            repository.Save(post, SaveAction.Publish, AccessLevel.NoAccess);
            var result = service.GetPost(post.ContentLink.ToString(), "editor", "editor");
            // A null body comes back as an empty description, and the unknown category is dropped
            // rather than returned as null.
            Assert.Equal(string.Empty, result.description);
            Assert.Equal(new[] { "News" }, result.categories);
        }

        [Fact]
        public void GetRecentPostsGivesTheNewestFirstUpToTheCount()
        {
            // Creates posts dated 2101, 2103 and 2102 in that order. Newest first with a count of
            // 2 should give 2103 then 2102, which are ids[1] and ids[2].
            var ids = new[] { 2101, 2103, 2102 }.Select(year => service.NewPost(BlogId, "editor", "editor", new Post { title = "Year " + year, description = "d", dateCreated = new DateTime(year, 1, 1) }, true)).ToArray();
            var posts = service.GetRecentPosts(BlogId, "editor", "editor", 2);
            Assert.Equal(new[] { ids[1], ids[2] }, posts.Select(p => p.postid));
        }

        [Fact]
        public void GetRecentPostsLeavesOutContentNotPostedToTheChannel()
        {
            // Saved straight into the channel root without going through the service. Its
            // far-future StartPublish means ordering alone would not leave it out.
            var other = repository.GetDefault<BlogPost>(Channel.GetRootContentLink());
            other.Name = "Not posted";
            other.StartPublish = new DateTime(2200, 1, 1);
            other.Property["MainBody"].Value = "x";
            repository.Save(other, SaveAction.Publish, AccessLevel.NoAccess);
            Assert.DoesNotContain("Not posted", service.GetRecentPosts(BlogId, "editor", "editor", 0).Select(p => p.title));
        }

        [Fact]
        public void GetCategoriesListsTheRootCategoryAndItsChildren()
        {
            var titles = service.GetCategories(BlogId, "editor", "editor").Select(c => c.title).ToArray();
            // Only the first three titles are compared, because other tests may add categories
            // such as Gardening after them.
            Assert.Equal(new[] { "Blog", "News", "Technology" }, titles.Take(3));
        }

        [Fact]
        public void ACategoryDeletedFromTheTreeIsLeftOutOfTheBlogsCategories()
        {
            // Adds category id 9999 to the channel root page. Neither the blog's category list nor
            // a new post's categories should then contain a null entry.
            var root = repository.Get<StandardPage>(Channel.GetRootContentLink()).CreateWritableClone();
            root.Category.Add(9999);
            repository.Save(root, SaveAction.Publish, AccessLevel.NoAccess);
            try
            {
                Assert.DoesNotContain(null, service.GetCategories(BlogId, "editor", "editor").Select(c => c.title));
                Assert.Equal(new[] { "News" }, Load(NewPost("editor", "Filed", true, "News")).GetCategories().Select(c => c.Name));
            }
            finally
            {
                // Restores the root page so later tests see its original categories.
                root.Category.Remove(9999);
                repository.Save(root, SaveAction.Publish, AccessLevel.NoAccess);
            }
        }

        [Fact]
        public void NewMediaObjectStoresAnImageUnderTheMediaFolder()
        {
            var url = service.NewMediaObject(BlogId, "editor", "editor", new MediaObject { name = "photo_holiday.png", type = "image/png", bits = new byte[] { 1, 2, 3 } }).url;
            // The returned url is a /link/ address ending in "?id=" and a content id. The id is
            // parsed from after that marker so the stored image can be loaded.
            var id = int.Parse(url.Substring(url.IndexOf("?id=") + 4));
            var image = repository.Get<ImageFile>(new ContentReference(id));
            Assert.StartsWith("/link/", url);
            Assert.Equal("photo_holiday.png", image.Name);
            // The image is expected in a folder named holiday, which sits inside a folder named
            // OfficePublish.
            var folder = repository.Get<ContentFolder>(image.ParentLink);
            Assert.Equal("holiday", folder.Name);
            Assert.Equal("OfficePublish", repository.Get<ContentFolder>(folder.ParentLink).Name);
            Assert.True(ServiceLocator.Current.GetInstance<ContentTypeAvailabilityService>().IsAllowed("StandardPage", "ContentFolder"));
            // A text file with no content type gets no url, as the empty string shows.
            Assert.Equal(string.Empty, service.NewMediaObject(BlogId, "editor", "editor", new MediaObject { name = "notes.txt", bits = new byte[1] }).url);
        }

        [Fact]
        public void DeletePostRemovesThePost()
        {
            var postId = NewPost("editor", "Doomed");
            Assert.True(service.DeletePost("key", postId, "editor", "editor", true));
            // Once deleted, loading the id should throw instead of returning content.
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => Load(postId));
        }

        [Fact]
        public void DeletePostWithoutDeleteAccessAnswersFalse()
        {
            var post = Load(NewPost("editor", "Kept")).CreateWritableClone();
            // The WebEditors group gets only read and edit here, with no delete right. DeletePost
            // should then answer false, and the post should stay.
            post.AccessRights["WebEditors"] = AccessLevel.Read | AccessLevel.Edit;
            repository.Save(post, SaveAction.Publish, AccessLevel.NoAccess);
            Assert.False(service.DeletePost("key", post.ContentLink.ToString(), "editor", "editor", true));
            Assert.Equal("Kept", Load(post.ContentLink.ToString()).Name);
        }

        [Fact]
        public void CallersNeedValidCredentialsAndEditAccess()
        {
            // A wrong password throws with a message naming the user. A valid reader is also
            // refused.
            var wrongPassword = Assert.Throws<InvalidOperationException>(() => service.GetUsersBlogs("key", "editor", "wrong"));
            Assert.Equal("Failed impersonating user editor", wrongPassword.Message);
            Assert.Throws<InvalidOperationException>(() => service.GetUsersBlogs("key", "reader", "reader"));
        }

        [Fact]
        public void CategoriesMatchWithoutCaseAndUnknownOnesAreCreatedUnderTheRootCategory()
        {
            var categories = ServiceLocator.Current.GetInstance<CategoryRepository>();
            // The mixed-case "tECHNOLOGY" should match the existing Technology category. The
            // unknown "Gardening" should be created.
            var post = Load(NewPost("editor", "Tagged", true, "tECHNOLOGY", "Gardening"));
            var names = post.GetCategories().Select(c => c.Name).ToArray();
            Assert.Equal(new[] { "Technology", "Gardening" }, names);
            // Category[1] is the new Gardening category. Its parent should be the root "Blog"
            // category, which still holds only one Technology, so no duplicate was made.
            Assert.Equal("Blog", categories.GetRoot().FindChild(post.Category[1]).Parent.Name);
            Assert.Single(categories.GetRoot().FindChild(post.Category[1]).Parent.Categories, c => c.Name == "Technology");
        }

        [Fact]
        public void SaveActionIsTheLeastOfChannelRequestAndPublishRight()
        {
            // Each row shows one limit. The editor publishing gives Published. Publish set to
            // false gives CheckedIn. The writer, who may not publish, gives CheckedIn. A channel
            // allowing only Save gives CheckedOut.
            Assert.Equal(VersionStatus.Published, Load(NewPost("editor", "Published")).Status);
            Assert.Equal(VersionStatus.CheckedIn, Load(NewPost("editor", "Draft", false)).Status);
            Assert.Equal(VersionStatus.CheckedIn, Load(NewPost("writer", "No right")).Status);
            Channel.SaveAction = SaveAction.Save;
            try
            {
                Assert.Equal(VersionStatus.CheckedOut, Load(NewPost("editor", "Saved only")).Status);
            }
            finally
            {
                // Restores the channel's default of Save with Publish so other tests publish
                // again.
                Channel.SaveAction = SaveAction.Save | SaveAction.Publish;
            }
        }

        [Fact]
        public void ARejectedPropertyValueIsLoggedAndTheRestSaves()
        {
            // A 60-character title should be refused by the Heading property. Name and MainBody
            // still take it, and the refusal shows up in LoggedMessages.
            var title = new string('t', 60);
            var post = Load(NewPost("editor", title));
            Assert.Equal(title, post.Name);
            Assert.Null(post.Property["Heading"].Value);
            Assert.Equal("<p>" + title + "</p>", post.Property["MainBody"].Value);
            Assert.Contains("Mapping error - Content Type: BlogPost, propertyName: Heading, value: " + title, LoggedMessages);
        }
    }
}
