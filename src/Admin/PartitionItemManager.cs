/*
 * Manages partition items, which are children of a security panel item, in the plugin's stored
 * configuration. Items are created in memory, persisted through SaveItem, and read back through
 * the GetItem methods. Those reads filter by access, turn the stored map-icon GUID string into
 * MapIconKey, and sort by name. Operational state and the status-details XML are worked out from
 * the parent item's "SystemData" XML, by finding the Partition whose ItemID equals the item's
 * ObjectId. The static Instance and PartitionKind are set by the constructor and shared by every
 * caller. The detail user control is created, filled, saved and released by the host, in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using CalroVan.Extension;
using CalroVan.Common;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using VideoOS.Platform.Data;
using VideoOS.Platform.UI;
using VideoOS.Platform.Background;
using System.Xml.Linq;
using Newtonsoft.Json;
using System.Media;
using CalroVan.Properties;

namespace CalroVan.Admin
{
    public class PartitionItemManager : ItemManager
    {
        /// <summary>
        /// Points to the most recently constructed manager and stays null until a constructor has
        /// run; other code reaches the manager through it.
        /// </summary>
        public static PartitionItemManager Instance { get; internal set; } = null;

        /// <summary>
        /// CreateItem stores the key name itself as the value of this property.
        /// </summary>
        internal const string SYSTEM_ID_KEY = "SystemID";
        /// <summary>
        /// Starts with the literal text "Partition ID"; the panel's own ID is shown from
        /// partition.Config.KS_ID in the status details.
        /// </summary>
        internal const string ID_PROPERTY_KEY = "KS_ID";
        /// <summary>
        /// Must hold a parsable GUID string, because GetItems and GetItem pass it to new Guid to
        /// set MapIconKey.
        /// </summary>
        internal const string MAP_ICON_ID_KEY = "MapIconID";
        /// <summary>
        /// Holds Cronometro.ElapsedMilliseconds as a string, so it counts from when Init started
        /// the stopwatch and not from a wall-clock time.
        /// </summary>
        internal const string LAST_REFRESH_KEY = "LastRefresh";
        /// <summary>
        /// In milliseconds, the same unit as the LastRefresh values: 60000 ms is 60 seconds.
        /// </summary>
        internal const long LAST_REFRESH_TIMEOUT = 60000;

        /// <summary>
        /// Fixed GUIDs give each event type the same ID on every run; GetKnownEventTypes publishes
        /// both of them.
        /// </summary>
        internal static Guid IdAlarmEvents = new Guid("71FE30BC-4C69-44C7-BF19-175FA9D79E33");
        internal static Guid IdAnomalyEvents = new Guid("C2628F11-8A9D-4B1E-B296-2D07F93D3DC3");

        /// <summary>
        /// Started once in Init; every LastRefresh stamp is relative to that start.
        /// </summary>
        internal Stopwatch Cronometro = new Stopwatch();

        /// <summary>
        /// Set by GenerateDetailUserControl and cleared by ReleaseUserControl; the item-name and
        /// fill methods skip it while it is null.
        /// </summary>
        private ChildrenItemsUserControl _userControl;
        /// <summary>
        /// Static, so all instances and the event-type definitions use the kind passed to the
        /// latest constructor.
        /// </summary>
        private static Guid PartitionKind;

        public PartitionItemManager(Guid kind)
        {
            // assign Static instance
            Instance = this;
            PartitionKind = kind;
        }

        public override void Init()
        {
            // Enable getting notifications when configuration changes (such as cameras added or removed)
            EnvironmentManager.Instance.EnableConfigurationChangedService = true;

            // Starting before the loop makes each stamp the few milliseconds elapsed since start.
            Cronometro.Start();

            foreach (var item in GetItems())
            {
                if (item.Properties.ContainsKey(LAST_REFRESH_KEY))
                {
                    // Updates only the in-memory item; items that already carry the key are not
                    // saved here.
                    item.Properties[LAST_REFRESH_KEY] = Cronometro.ElapsedMilliseconds.ToString();
                }
                else 
                { 
                    item.Properties.Add(LAST_REFRESH_KEY, Cronometro.ElapsedMilliseconds.ToString());
                    // Only items that lacked the key are persisted. Each save also refreshes the
                    // configuration and notifies the event server.
                    this.SaveItem(item);
                }
            }

        }

        public override void Close()
        {
            // disable getting notifications when configuration changes (such as cameras added or removed)
            EnvironmentManager.Instance.EnableConfigurationChangedService = false;
        }

        /// <summary>
        /// Builds a group node under the parent with a new ObjectId and returns it without saving;
        /// the caller must persist it.
        /// </summary>
        public Item CreateGroupItem(Item parent)
        {
            var fqid = new FQID()
            {
                ServerId = EnvironmentManager.Instance.MasterSite.ServerId,
                Kind = PartitionKind,
                ObjectId = Guid.NewGuid(),
                ParentId = parent.FQID.ObjectId
            };
            // Keeps the string form of the ObjectId in step with the new GUID.
            fqid.ObjectIdString = fqid.ObjectId.ToString();

            Item groupItem = new Item(fqid, Helper.resMgr.GetString("PartitionGroupItemName"));
            groupItem.Properties.Add(KSDefinition.ITEM_GROUP_PROPERTY_KEY, "Partition Group");

            return groupItem;
        }

        /// <summary>
        /// Returns an unsaved partition item, or null when parent is null. A null or empty name
        /// falls back to the localized default, e.g. name "" becomes the DefaultPartitionName
        /// string.
        /// </summary>
        public Item CreateItem(Item parent, String name)
        {
            if (parent == null)
            {
                return null;
            }

            string new_item_name = Helper.resMgr.GetString("DefaultPartitionName");
            if (!String.IsNullOrEmpty(name))
            {
                new_item_name = name;
            }

            var fqid = new FQID()
            {
                ServerId = EnvironmentManager.Instance.MasterSite.ServerId,
                ObjectId = Guid.NewGuid(),
                Kind = PartitionKind,
                FolderType = VideoOS.Platform.FolderType.No,
                ParentId = parent.FQID.ObjectId
            };
            fqid.ObjectIdString = fqid.ObjectId.ToString();

            Item item = new Item(fqid, new_item_name);

            item.Properties.Add(SYSTEM_ID_KEY, SYSTEM_ID_KEY);
            item.Properties.Add(ID_PROPERTY_KEY, "Partition ID");
            // New partitions start with the quiet icon; the getters parse this value into
            // MapIconKey.
            item.Properties.Add(MAP_ICON_ID_KEY, KSDefinition.PartitionIconQuietID.ToString());
            // "0" stays until Init stamps the item with the stopwatch time.
            item.Properties.Add(LAST_REFRESH_KEY, "0");

            return item;
        }

        /// <summary>
        /// Delete Partition
        /// </summary>
        /// <param name="item">Partition item</param>
        public void DeletePartition(Item item)
        {
            // A null item is ignored rather than passed on to DeleteItem.
            if (item != null)
            {
                DeleteItem(item);
            }
        }

        #region ItemManager - Overrides

        public override string GetItemName()
        {
            // The name lives in the detail control, so no control means an empty name.
            if (_userControl != null)
                return _userControl.ItemName;
            else
                return string.Empty;
        }

        public override void SetItemName(string name)
        {
            if (_userControl != null)
                _userControl.ItemName = name;
        }

        /// <summary>
        /// Returns false for a null item, or when both save attempts throw. Logs the name of the
        /// calling method taken from the stack frame one level up.
        /// </summary>
        public bool SaveItem(Item item)
        {
            if (item == null) return false;

            Logger.Log(Logger.LogMsgType.Info, "Saving Partition \"" + item.Name + "\" (called by " + new StackFrame(1).GetMethod().Name + ")");

            try
            {
                Configuration.Instance.SaveItemConfiguration(KSDefinition.KSPluginId, item);
                return true;
            }
            catch
            {
                // retry after refreshing the configuration
                try
                {
                    // Reloads this item's kind before one retry; a second exception ends in the
                    // catch below.
                    Configuration.Instance.RefreshConfiguration(item.FQID.Kind);
                    Configuration.Instance.SaveItemConfiguration(KSDefinition.KSPluginId, item);
                    return true;
                }
                catch (Exception exc)
                {
                    Logger.Log(Logger.LogMsgType.Error, "Unable to Save Item \"" + item.Name + "\" - Error: " + exc.Message);

                    // The warning box appears only in the administration environment, so other
                    // hosts just get the log entry and false.
                    if (EnvironmentManager.Instance.EnvironmentType == VideoOS.Platform.EnvironmentType.Administration)
                    {
                        MessageBox.Show(Helper.resMgr.GetString("msgResetConfig"), "VALSANO - lares 4.0", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }

                    return false;
                }
            }
            finally
            {
                // Runs after either successful save and after the final failure, but not for a
                // null item, which returns before the try.
                Configuration.Instance.RefreshConfiguration(PartitionKind);
                EventServerControl.Instance.ItemStatusChanged(item);
            }

        }
        public override void DeleteItem(Item item)
        {
            if (item != null)
            {
                Configuration.Instance.DeleteItemConfiguration(KSDefinition.KSPluginId, item);
            }
        }
        /// <summary>
        /// Reads every partition configuration whatever its parent. Any item with a missing or
        /// non-GUID MapIconID makes new Guid throw out of this method.
        /// </summary>
        public override List<Item> GetItems()
        {
            List<Item> items = new List<Item>();

            List<Item> configurations = Configuration.Instance.GetItemConfigurations(KSDefinition.KSPluginId, null, PartitionKind);

            foreach (Item item in configurations)
            {
                if (MyExtensions.IsAccessPermitted(item))
                {
                    item.MapIconKey = new Guid(item.Properties[MAP_ICON_ID_KEY]);
                    items.Add(item);
                }
            }

            if (items.Count > 0)
            {
                // Sorts with the default string comparer, which compares by the current culture;
                // an empty list is returned unsorted.
                items = items.OrderBy(X => X.Name).ToList<Item>();
            }

            return items;
        }

        /// <summary>
        /// Same as GetItems() but limited to one parent, and the access check is skipped in the
        /// ServerSingel environment, where every item is returned.
        /// </summary>
        public override List<Item> GetItems(Item parentItem)
        {
            List<Item> items = new List<Item>();

            List<Item> configurations = Configuration.Instance.GetItemConfigurations(KSDefinition.KSPluginId, parentItem, PartitionKind);

            // Computed once so that the loop does not query the environment type for each item.
            bool isServerSingelEnv = EnvironmentManager.Instance.EnvironmentType.Equals(VideoOS.Platform.EnvironmentType.ServerSingel);

            bool hasAccess;

            foreach (Item item in configurations)
            {

                hasAccess = true;

                if (!isServerSingelEnv)
                {
                    hasAccess = MyExtensions.IsAccessPermitted(item);
                }

                if (hasAccess)
                {
                    item.MapIconKey = new Guid(item.Properties[MAP_ICON_ID_KEY]);
                    items.Add(item);
                }
            }

            if (items.Count > 0)
            {
                items = items.OrderBy(X => X.Name).ToList<Item>();
            }

            return items;
        }

        /// <summary>
        /// Returns null when no configuration exists for the ObjectId or when access is denied; the
        /// access rule is the same as in GetItems(parentItem).
        /// </summary>
        public override Item GetItem(FQID fqid)
        {
            Item item = Configuration.Instance.GetItemConfiguration(KSDefinition.KSPluginId, PartitionKind, fqid.ObjectId);

            if (item == null) return null;

            bool hasAccess = true;

            if (!EnvironmentManager.Instance.EnvironmentType.Equals(VideoOS.Platform.EnvironmentType.ServerSingel))
            {
                hasAccess = MyExtensions.IsAccessPermitted(item);
            }

            if (hasAccess)
            {
                item.MapIconKey = new Guid(item.Properties[MAP_ICON_ID_KEY]);
                return item;
            }

            return null;
        }

        public override Collection<EventGroup> GetKnownEventGroups(CultureInfo culture)
        {
            // Only Italian keeps its own resources. For example "de" becomes "DE", then "EN".
            string lng = culture.TwoLetterISOLanguageName.ToUpper();
 
            if (!lng.Equals("IT"))
            {
                lng = "EN";
            }

            // Loads either the Lang_IT or the Lang_EN resource set from this assembly.
            ResourceManager rmanager = new ResourceManager("CalroVan.Languages.Lang_" + lng, Assembly.GetExecutingAssembly());

            // Set the name of the event group. Appears on the event tab of Rule Administration, as a title.
            KSDefinition.eventGroup.Name = rmanager.GetString("PluginEventGroup");
            return new Collection<EventGroup> {
                KSDefinition.eventGroup
            };
        }

        public override Collection<EventType> GetKnownEventTypes(CultureInfo culture)
        {
            string lng = culture.TwoLetterISOLanguageName.ToUpper();

            if (!lng.Equals("IT"))
            {
                lng = "EN";
            }

            ResourceManager rmanager = new ResourceManager("CalroVan.Languages.Lang_" + lng, Assembly.GetExecutingAssembly());
           
            // Change the event name to a name that is easier for the user to understand.
            // The name appears in the rule administration, in the list of events.
            return new Collection<EventType>() {
                new EventType() {
                    // Both event types sit in the plugin's group, and partitions are their only
                    // and default source kind.
                    GroupID = KSDefinition.EventGroupId,
                    ID = IdAlarmEvents,
                    DefaultSourceKind = PartitionKind,
                    Message = rmanager.GetString("PartitionAlarmEvents"),
                    SourceKinds = new List<Guid>()
                    {
                        PartitionKind
                    },
                },
                new EventType() {
                    GroupID = KSDefinition.EventGroupId,
                    ID = IdAnomalyEvents,
                    DefaultSourceKind = PartitionKind,
                    Message = rmanager.GetString("PartitionAnomalyEvents"),
                    SourceKinds = new List<Guid>()
                    {
                        PartitionKind
                    },

                }
            };
        }

        /// <summary>
        /// Checks in order: null item, disabled item, missing or disabled parent, unreadable panel
        /// data, then a partition not found in the panel; each gives Error or Disabled. Otherwise
        /// the partition's status decides between Success and Error.
        /// </summary>
        public override OperationalState GetOperationalState(Item item = null)
        {
            try
            {
                if (item == null)
                {
                    return OperationalState.Error;
                }

                if (!item.Enabled)
                {
                    return OperationalState.Disabled;
                }

                Item partitionParent = item.GetParent();
                if (partitionParent == null)
                {
                    return OperationalState.Error;
                }
                if (!partitionParent.Enabled)
                {
                    return OperationalState.Disabled;
                }

                // The parent panel keeps its live data as XML in the "SystemData" property, and
                // that XML is deserialized on each call.
                SecuritySystem systemPanel = partitionParent.Properties["SystemData"].FromXML<SecuritySystem>();
                if (systemPanel == null)
                {
                    return OperationalState.Error;
                }
                // get partition corresponding to item
                Partition partition = systemPanel.ElencoPartizioni.Find(X => X.ItemID.Equals(item.FQID.ObjectId));
                if (partition == null)
                {
                    return OperationalState.Error;
                }
                else
                {
                    //If Arming_state is Disarmed -> check Tampering-state (if not "OK" -> Status Error, else OK)
                    if (partition.Status.ArmingState.Equals("D"))
                    {
                        // Disarmed means exactly "D" here; then only tampering counts. For example
                        // TamperingState "OK" gives Success.
                        return partition.Status.TamperingState.Equals("OK") ? OperationalState.Success : OperationalState.Error;
                    }
                    //Else -> check Alarm-state (if not "OK" -> Status Error, else OK)
                    else
                    {
                        // Any ArmingState other than "D" is treated as armed, and then only the
                        // alarm state counts. For example AlarmState "ALARM" gives Error.
                        return partition.Status.AlarmState.Equals("OK") ? OperationalState.Success : OperationalState.Error;
                    }
                }
            }
            catch (Exception exc)
            {
                // item is non-null here, because a null item returns before any call that could
                // throw.
                Logger.Log(Logger.LogMsgType.Error, "Item \"" + item.Name + "\" - Error: " + exc.Message);

                return OperationalState.Error;
            }

            return OperationalState.NonOperational;
        }

        /// <summary>
        /// Writes a details element with the given language attribute, holding detail entries that
        /// pair a detailname attribute with a detail_string value. The name entry is always
        /// written. A disabled item or parent adds only a status entry, while an enabled pair adds
        /// the ID, panel name, arming, alarm, tampering, entry and exit entries.
        /// </summary>
        public override string GetItemStatusDetails(Item item, string language)
        {
            MemoryStream memStream = new MemoryStream();

            XmlTextWriter xmlTextWriter = new XmlTextWriter(memStream, null)
            {
                Formatting = System.Xml.Formatting.None
            };

            xmlTextWriter.WriteStartDocument();

            xmlTextWriter.WriteStartElement("details");

            xmlTextWriter.WriteAttributeString("language", language);

            // Needs at least two characters; for example "it-IT" gives "IT" and "fr-FR" falls back
            // to "EN".
            string lng = language.Substring(0, 2).ToUpper();
            if (!lng.Equals("IT"))
            {
                lng = "EN";
            }

            ResourceManager rmanager = new ResourceManager("CalroVan.Languages.Lang_" + lng, Assembly.GetExecutingAssembly());

            bool enabled = item.Enabled;
            Item parentItem = item.GetParent();
            // An item with no parent is handled as if its parent were disabled.
            bool parentEnabled = (parentItem != null) ? parentItem.Enabled : false;

            xmlTextWriter.WriteStartElement("detail");
            xmlTextWriter.WriteAttributeString("detailname", rmanager.GetString("txtPartitionName"));
            xmlTextWriter.WriteElementString("detail_string", item.Name);
            xmlTextWriter.WriteEndElement();

            if (!parentEnabled || !enabled)
            {
                xmlTextWriter.WriteStartElement("detail");
                xmlTextWriter.WriteAttributeString("detailname", rmanager.GetString("lblComponentStatus"));
                // The parent message wins. When the parent is enabled this branch runs only
                // because the item is disabled.
                if (!parentEnabled)
                    xmlTextWriter.WriteElementString("detail_string", rmanager.GetString("txtParentComponentDisabled"));
                else
                    xmlTextWriter.WriteElementString("detail_string", enabled ? rmanager.GetString("txtComponentStatusEnabled") : rmanager.GetString("txtComponentStatusDisabled"));
                xmlTextWriter.WriteEndElement();
            }

            if (parentEnabled && enabled)
            {
                Partition partition = null;
                if (parentItem != null)
                {
                    SecuritySystem systemPanel = parentItem.Properties["SystemData"].FromXML<SecuritySystem>();
                    // A null panel leaves partition null, which skips the ID and status entries,
                    // but the panel name entry is still written.
                    partition = systemPanel?.ElencoPartizioni.Find(X => X.ItemID.Equals(item.FQID.ObjectId));

                    if (partition != null)
                    {
                        xmlTextWriter.WriteStartElement("detail");
                        xmlTextWriter.WriteAttributeString("detailname", "ID");
                        xmlTextWriter.WriteElementString("detail_string", partition.Config.KS_ID);
                        xmlTextWriter.WriteEndElement();
                    }
                    xmlTextWriter.WriteStartElement("detail");
                    xmlTextWriter.WriteAttributeString("detailname", rmanager.GetString("DefaultSecurityPanelName"));
                    xmlTextWriter.WriteElementString("detail_string", parentItem.Name);
                    xmlTextWriter.WriteEndElement();
                }

                if (partition != null)
                {
                    xmlTextWriter.WriteStartElement("detail");
                    xmlTextWriter.WriteAttributeString("detailname", rmanager.GetString("SecurityPanelArmingState"));
                    // Concatenation binds tighter than ?:, so only the armed text gets the raw
                    // state appended. For example "A2" shows as Armed (A2), while "D" shows as
                    // Disarmed.
                    xmlTextWriter.WriteElementString("detail_string", (!partition.Status.ArmingState.Contains("A")) ? rmanager.GetString("txtDisarmed") : rmanager.GetString("txtArmed") + " (" + partition.Status.ArmingState + ")");
                    xmlTextWriter.WriteEndElement();

                    xmlTextWriter.WriteStartElement("detail");
                    xmlTextWriter.WriteAttributeString("detailname", rmanager.GetString("gvHeaderAlarmState"));
                    // "OK" is shown as "-", and any other alarm state is shown as it is.
                    xmlTextWriter.WriteElementString("detail_string", (partition.Status.AlarmState.Equals("OK")) ? "-" : partition.Status.AlarmState);
                    xmlTextWriter.WriteEndElement();

                    xmlTextWriter.WriteStartElement("detail");
                    xmlTextWriter.WriteAttributeString("detailname", rmanager.GetString("gvHeaderTamperingState"));
                    xmlTextWriter.WriteElementString("detail_string", (partition.Status.TamperingState.Equals("OK")) ? "-" : partition.Status.TamperingState);
                    xmlTextWriter.WriteEndElement();

                    xmlTextWriter.WriteStartElement("detail");
                    xmlTextWriter.WriteAttributeString("detailname", rmanager.GetString("gvHeaderTimeIN"));
                    xmlTextWriter.WriteElementString("detail_string", partition.Config.EntryTime);
                    xmlTextWriter.WriteEndElement();

                    xmlTextWriter.WriteStartElement("detail");
                    xmlTextWriter.WriteAttributeString("detailname", rmanager.GetString("gvHeaderTimeOUT"));
                    xmlTextWriter.WriteElementString("detail_string", partition.Config.ExitTime);
                    xmlTextWriter.WriteEndElement();

                }
            }

            xmlTextWriter.WriteEndElement();

            xmlTextWriter.WriteEndDocument();

            // Closing flushes the buffered XML into the stream; MemoryStream.ToArray still works
            // after the stream is closed.
            xmlTextWriter.Close();

            // The writer was given a null encoding, so it wrote UTF-8, and the bytes are decoded
            // with the same encoding.
            return UTF8Encoding.UTF8.GetString(memStream.ToArray());
        }
        #endregion

        #region Context menu commands
        public override bool IsContextMenuValid(string command)
        {
            // The comparison is case-sensitive: only "DELETE" is refused, and every other command
            // is allowed.
            if (command.Equals("DELETE")) return false;
            return true;
        }
        #endregion


        #region User Controls

        public override System.Windows.Forms.UserControl GenerateDetailUserControl()
        {
            // A new control is created on each call. Its event subscription is removed again in
            // ReleaseUserControl.
            _userControl = new ChildrenItemsUserControl();
            _userControl.ConfigurationChangedByUser += ConfigurationChangedByUserHandler;
            return _userControl;
        }

        public override ItemNodeUserControl GenerateOverviewUserControl()
        {
            // The {0} placeholder in the help message is filled with the localized group name.
            System.Windows.Forms.UserControl helpPage = new SecurityPanelHelpPage()
            {
                helpText = string.Format(Helper.resMgr.GetString("ChildrenItemsHelpPageMessage"), Helper.resMgr.GetString("PartitionGroupItemName"))
            };
            return new HelpUserControl(KSDefinition.PluginImage, Helper.resMgr.GetString("PartitionGroupItemName"), helpPage);
        }

        public override void ReleaseUserControl()
        {
            if (_userControl != null)
            {
                // Unsubscribing before Close stops the released control from calling back into
                // this manager.
                _userControl.ConfigurationChangedByUser -= ConfigurationChangedByUserHandler;
                _userControl.Close();
                _userControl = null;
            }
        }

        public override void ClearUserControl()
        {
            // CurrentItem is cleared even when no control exists, so a later
            // ValidateAndSaveUserControl returns false.
            CurrentItem = null;
            if (_userControl != null)
                _userControl.ClearContent();
        }

        public override void FillUserControl(Item item)
        {
            // CurrentItem is set before filling, so that a later save works on the same item the
            // control shows.
            CurrentItem = item;
            if (_userControl != null)
                _userControl.FillContent(item);
        }

        /// <summary>
        /// Saves the item edited in the User Control
        /// </summary>
        /// <returns>false if there is no current item or its save failed, true once it has been saved</returns>
        public override bool ValidateAndSaveUserControl()
        {
            if (CurrentItem == null) return false;

            // Steps in order: take the name from the control, save the item, then stamp and save
            // the parent panel, then audit, then refill. A failed SaveItem returns false before
            // the parent is touched.
            CurrentItem.Name = GetItemName();

            if (!this.SaveItem(CurrentItem))
                return false;

            Item parentItem = CurrentItem.GetParent();

            // Stamps the parent panel with the current date and time from Helper.
            parentItem.Properties["LastUpdate"] = Helper.GetCurrentDateTime();
            
            // Saved through the panel manager's static Instance, which must already have been
            // constructed.
            SecurityPanelItemManager.Instance.SaveItem(parentItem);

            // The audit entry is written only after both saves have been attempted, and the
            // control is refilled after it.
            AuditLogManager.ItemEnableStateChange(CurrentItem);

            if (_userControl != null)
                _userControl.FillContent(CurrentItem);

            return true;
        }
        #endregion

        
    }
}
