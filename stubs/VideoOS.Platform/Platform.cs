// Stand-in for the host's SDK assembly VideoOS.Platform (the video-management system cannot be had
// here). It holds only the members the CalroVan plug-in calls, with plain working behaviour:
// in-process message routing, items kept in one XML file shared by processes, a licence server that
// always refuses. It is not a rebuild of the host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using VideoOS.Platform.Messaging;

namespace VideoOS.Platform
{
    public enum EnvironmentType { Normal, Service, Administration, SmartClient, Standalone, ServerSingel, TaskAgent }

    public enum FolderType { No, SystemDefined }

    public enum ItemsAllowed { Many }

    public static class Kind
    {
        public static readonly Guid Server = new Guid("4A45B8B6-6F8C-4D1B-9C1E-000000000001");
        public static readonly Guid TriggerEvent = new Guid("4A45B8B6-6F8C-4D1B-9C1E-000000000002");
        public static readonly Guid Relative = new Guid("4A45B8B6-6F8C-4D1B-9C1E-000000000003");
    }

    public class ServerId
    {
        public Guid Id { get; set; }
    }

    public class FQID
    {
        public ServerId ServerId { get; set; }
        public Guid ParentId { get; set; }
        public Guid ObjectId { get; set; }
        public string ObjectIdString { get; set; }
        public FolderType FolderType { get; set; }
        public Guid Kind { get; set; }

        public FQID() { }

        public FQID(ServerId serverId, Guid parentId, Guid objectId, FolderType folderType, Guid kind)
        {
            ServerId = serverId; ParentId = parentId; ObjectId = objectId; FolderType = folderType; Kind = kind;
        }

        public override string ToString() => $"{Kind}/{ObjectId}";
    }

    public class Item
    {
        public FQID FQID { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; } = true;
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
        public Guid MapIconKey { get; set; }

        public Item() { FQID = new FQID(); }

        public Item(FQID fqid, string name) { FQID = fqid; Name = name; }

        public Item(ServerId serverId, Guid parentId, Guid objectId, string name, FolderType folderType, Guid kind)
            : this(new FQID(serverId, parentId, objectId, folderType, kind), name) { }

        public virtual Item GetParent() => Configuration.Instance.Find(FQID.ParentId);

        public virtual List<Item> GetChildren() => Configuration.Instance.ChildrenOf(FQID.ObjectId);

        internal XElement ToXElement()
        {
            return new XElement("Item",
                new XAttribute("Name", Name ?? ""),
                new XAttribute("Enabled", Enabled),
                new XAttribute("ObjectId", FQID.ObjectId),
                new XAttribute("ParentId", FQID.ParentId),
                new XAttribute("Kind", FQID.Kind),
                new XAttribute("FolderType", FQID.FolderType),
                new XAttribute("ObjectIdString", FQID.ObjectIdString ?? ""),
                Properties.Select(p => new XElement("Property", new XAttribute("Key", p.Key), p.Value ?? "")));
        }

        internal static Item FromXElement(XElement e)
        {
            var fqid = new FQID(EnvironmentManager.Instance.MasterSite.ServerId,
                Guid.Parse((string)e.Attribute("ParentId")), Guid.Parse((string)e.Attribute("ObjectId")),
                (FolderType)Enum.Parse(typeof(FolderType), (string)e.Attribute("FolderType")), Guid.Parse((string)e.Attribute("Kind")));
            fqid.ObjectIdString = (string)e.Attribute("ObjectIdString");
            var item = new Item(fqid, (string)e.Attribute("Name")) { Enabled = (bool)e.Attribute("Enabled") };
            foreach (var p in e.Elements("Property"))
                item.Properties[(string)p.Attribute("Key")] = p.Value;
            return item;
        }

        public string Serialize() => ToXElement().ToString(SaveOptions.DisableFormatting);

        public static Item Deserialize(string xml) => FromXElement(XElement.Parse(xml));

        public override string ToString() => Name;
    }

    /// <summary>The management server's configuration: items and user-defined events in one XML
    /// file, named by the environment variable VIDEOOS_CONFIGURATION (default host-configuration.xml).</summary>
    public class Configuration
    {
        public static Configuration Instance { get; } = new Configuration();

        readonly object sync = new object();
        // pluginId per item; Guid.Empty for the host's own items (server, events).
        readonly List<KeyValuePair<Guid, Item>> items = new List<KeyValuePair<Guid, Item>>();
        DateTime loadedStamp = DateTime.MinValue;
        string loadedPath;

        public static string FilePath =>
            Environment.GetEnvironmentVariable("VIDEOOS_CONFIGURATION") ?? Path.GetFullPath("host-configuration.xml");

        void Load()
        {
            var stamp = File.Exists(FilePath) ? File.GetLastWriteTimeUtc(FilePath) : DateTime.MinValue;
            if (stamp == loadedStamp && loadedPath == FilePath && items.Count > 0) return;
            items.Clear();
            if (File.Exists(FilePath))
            {
                XDocument doc = null;
                for (int i = 0; doc == null; i++)
                    try { doc = XDocument.Load(FilePath); }
                    catch (IOException) when (i < 20) { System.Threading.Thread.Sleep(50); }
                foreach (var e in doc.Root.Elements("Item"))
                    items.Add(new KeyValuePair<Guid, Item>(Guid.Parse((string)e.Attribute("Plugin") ?? Guid.Empty.ToString()), Item.FromXElement(e)));
            }
            loadedStamp = stamp;
            loadedPath = FilePath;
            EnsureServer();
        }

        void EnsureServer()
        {
            if (items.Any(p => p.Value.FQID.Kind == Kind.Server)) return;
            var site = EnvironmentManager.Instance.MasterSite;
            items.Add(new KeyValuePair<Guid, Item>(Guid.Empty, new Item(new FQID(site.ServerId, Guid.Empty, site.ServerId.Id, FolderType.No, Kind.Server), "Management Server")));
            items.Add(new KeyValuePair<Guid, Item>(Guid.Empty, new Item(new FQID(site.ServerId, site.ServerId.Id, Guid.NewGuid(), FolderType.SystemDefined, Kind.TriggerEvent), "User-defined Events")));
            Save();
        }

        void Save()
        {
            var doc = new XDocument(new XElement("Configuration", items.Select(p =>
            {
                var e = p.Value.ToXElement();
                e.Add(new XAttribute("Plugin", p.Key));
                return e;
            })));
            string tmp = FilePath + ".tmp";
            doc.Save(tmp);
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null); else File.Move(tmp, FilePath);
            loadedStamp = File.GetLastWriteTimeUtc(FilePath);
        }

        static Item Copy(Item i) => Item.Deserialize(i.Serialize());

        internal Item Find(Guid objectId)
        {
            lock (sync) { Load(); var p = items.FirstOrDefault(x => x.Value.FQID.ObjectId == objectId); return p.Value == null ? null : Copy(p.Value); }
        }

        internal List<Item> ChildrenOf(Guid objectId)
        {
            lock (sync) { Load(); return items.Where(x => x.Value.FQID.ParentId == objectId && objectId != Guid.Empty).Select(x => Copy(x.Value)).ToList(); }
        }

        public List<Item> GetItemConfigurations(Guid pluginId, Item parentItem, Guid kind)
        {
            lock (sync)
            {
                Load();
                return items.Where(p => p.Key == pluginId && p.Value.FQID.Kind == kind
                        && (parentItem == null || p.Value.FQID.ParentId == parentItem.FQID.ObjectId))
                    .Select(p => Copy(p.Value)).ToList();
            }
        }

        public Item GetItemConfiguration(Guid pluginId, Guid kind, Guid objectId)
        {
            lock (sync)
            {
                Load();
                var p = items.FirstOrDefault(x => x.Key == pluginId && x.Value.FQID.Kind == kind && x.Value.FQID.ObjectId == objectId);
                return p.Value == null ? null : Copy(p.Value);
            }
        }

        public void SaveItemConfiguration(Guid pluginId, Item item)
        {
            lock (sync)
            {
                Load();
                int i = items.FindIndex(x => x.Value.FQID.ObjectId == item.FQID.ObjectId);
                var entry = new KeyValuePair<Guid, Item>(pluginId, Copy(item));
                if (i < 0) items.Add(entry); else items[i] = entry;
                Save();
            }
            EnvironmentManager.Instance.PostMessage(new Message(MessageId.Server.ConfigurationChangedIndication) { Data = item.FQID.Kind, RelatedFQID = item.FQID });
        }

        public void DeleteItemConfiguration(Guid pluginId, Item item)
        {
            lock (sync)
            {
                Load();
                items.RemoveAll(x => x.Value.FQID.ObjectId == item.FQID.ObjectId);
                Save();
            }
            EnvironmentManager.Instance.PostMessage(new Message(MessageId.Server.ConfigurationChangedIndication) { Data = item.FQID.Kind, RelatedFQID = item.FQID });
        }

        /// <summary>
        /// The kind argument is ignored in this stub: clearing the stamp makes Load re-read the
        /// whole file, whereas the real method refreshes the configuration of that kind.
        /// </summary>
        public void RefreshConfiguration(Guid kind)
        {
            lock (sync) { loadedStamp = DateTime.MinValue; Load(); }
        }

        /// <summary>The host's top-level items (the management server).</summary>
        public List<Item> GetItems()
        {
            lock (sync) { Load(); return items.Where(p => p.Value.FQID.ParentId == Guid.Empty).Select(p => Copy(p.Value)).ToList(); }
        }

        public Item GetItem(FQID fqid) => Find(fqid.ObjectId);

        public List<Item> GetItemsByKind(Guid kind)
        {
            lock (sync) { Load(); return items.Where(p => p.Value.FQID.Kind == kind).Select(p => Copy(p.Value)).ToList(); }
        }

        /// <summary>Every item of the configuration (what the host's own tools list).</summary>
        public List<Item> AllItems()
        {
            lock (sync) { Load(); return items.Select(p => Copy(p.Value)).ToList(); }
        }

        /// <summary>Adds a user-defined event to the host's configuration (what an administrator does in the host).</summary>
        public Item AddUserDefinedEvent(string name)
        {
            Item folder;
            lock (sync) { Load(); folder = items.First(p => p.Value.FQID.Kind == Kind.TriggerEvent && p.Value.FQID.FolderType != FolderType.No).Value; }
            var ev = new Item(new FQID(folder.FQID.ServerId, folder.FQID.ObjectId, Guid.NewGuid(), FolderType.No, Kind.TriggerEvent), name);
            ev.Properties["SubType"] = "UserDefined";
            SaveItemConfiguration(Guid.Empty, ev);
            return ev;
        }
    }
}
