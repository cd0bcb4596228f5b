/*
 * Builds peripheral items on the fly from panel data; they are not loaded from stored
 * configuration. GetItems() asks SecurityPanelItemManager for every panel item. For each panel it
 * reads the SystemData XML into a SecuritySystem and creates one new item per peripheral, named
 * after that peripheral's description. Each created item gets a new random ObjectId, so repeated
 * calls return items with different ids. The constructor writes the kind into a static field, so
 * all later items carry the kind from the most recently built manager.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using Newtonsoft.Json;
using VideoOS.Platform.Background;
using System.Text;
using VideoOS.Platform.UI;
using CalroVan.Common;
using System.Resources;
using System.Management.Instrumentation;
using VideoOS.Platform.Util;

namespace CalroVan.Admin
{
    public class PeripheralItemManager : ItemManager
    {
        internal const string SECURITY_PANEL_KEY = "SecurityPanel";

        /// <summary>
        /// The unique id of the item, same as Kind property in item plugin
        /// </summary>
        private static Guid PeripheralKind;

        public static PeripheralItemManager Instance { get; internal set; }

        public PeripheralItemManager(Guid kind) : base()
        {
            // Instance always refers to the last manager constructed.
            Instance = this;
            PeripheralKind = kind;

        }

        /// <summary>
        /// Create a single top level group item under parent.
        /// </summary>
        /// <returns>The group item. Null if failed</returns>
        public Item CreateGroupItem(Item parent)
        {
            // ParentId links the group to the panel's ObjectId, and the next line stores the same
            // Guid as text.
            FQID newFQID = new FQID() { ServerId = EnvironmentManager.Instance.MasterSite.ServerId, Kind = PeripheralKind, ObjectId = Guid.NewGuid(), ParentId = parent.FQID.ObjectId };
            newFQID.ObjectIdString = newFQID.ObjectId.ToString();

            Item groupItem = new Item(newFQID, Helper.resMgr.GetString("PeripheralGroupItemName"));
            groupItem.Properties.Add(KSDefinition.ITEM_GROUP_PROPERTY_KEY, "Peripheral Group");
            // The whole parent panel item is stored serialized, so the group keeps a copy of its
            // panel.
            groupItem.Properties.Add(SECURITY_PANEL_KEY, parent.Serialize());
            return groupItem;
        }

        public Item CreateItem(Item parent, string name)
        {
            if (parent == null)
                return null;

            // The localized default applies when name is null or empty, for example a peripheral
            // whose description is empty.
            string itemName = Helper.resMgr.GetString("DefaultPeripheralName");
            if (!String.IsNullOrEmpty(name))
            {
                itemName = name;
            }
            FQID newFQID = new FQID() { ServerId = EnvironmentManager.Instance.MasterSite.ServerId, ObjectId = Guid.NewGuid(), Kind = PeripheralKind, FolderType = FolderType.No, ParentId = parent.FQID.ObjectId };
            newFQID.ObjectIdString = newFQID.ObjectId.ToString();

            Item item = new Item(newFQID, itemName);
            item.Properties.Add(PeripheralItemManager.SECURITY_PANEL_KEY, parent.Serialize());

            return item;
        }




        public List<Item> GetItems(Item parent)
        {
            List<Item> items = new List<Item>();
            // The parent must have a SystemData property, because the indexer reads it directly;
            // its XML supplies the panel's peripheral list.
            SecuritySystem securitySystem = Extension.MyExtensions.FromXML<SecuritySystem>(parent.Properties["SystemData"]);
            List<Peripheral> elencoPeriferiche = securitySystem.ElencoPeriferiche;

            // A panel without a peripheral list adds no items.
            if(elencoPeriferiche == null) 
                return items;

            foreach (Peripheral peripheral in elencoPeriferiche)
            {
                items.Add(CreateItem(parent, peripheral.Description));
            }

            return items;
        }

        public List<Item> GetItems()
        {
            List<Item> items = new List<Item>();

            List<Item> listaCentrali = SecurityPanelItemManager.Instance.GetItems();
            // Items from all panels are appended in the order the panels are returned.
            foreach (Item item in listaCentrali)
                items.AddRange(GetItems(item));

            return items;
        }
    }
}
