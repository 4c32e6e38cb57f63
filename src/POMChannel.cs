/*
 * Stores, in the Dynamic Data Store, a link between a content reference and a content channel ID.
 * The store is created and remapped automatically.
 */
using EPiServer.Core;
using EPiServer.Data;
using EPiServer.Data.Dynamic;

namespace EPiServer.OfficePublish
{
    [EPiServerDataStore(AutomaticallyCreateStore = true, AutomaticallyRemapStore = true)]
    internal class POMChannel : IDynamicData
    {
        public Identity Id { get; set; }
        public ContentReference ContentLink { get; set; }
        public string ChannelID { get; set; }
    }
}
