using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using VideoOS.Platform.Background;
using VideoOS.Platform.Data;
using System.Resources;
using System.Reflection;
using CalroVan.Common;
using System.Text;
using System.IO;
using System.Xml;
using System.Runtime.CompilerServices;
using VideoOS.Platform.Util;
using System.Windows.Forms;
using System.Linq;
using VideoOS.Platform.UI;

namespace CalroVan.Admin
{
    /// <summary>
    /// Item manager for panel zones: persists zone items, reports their operational state and
    /// detail tooltips, and declares the zone alarm and anomaly event types.
    /// </summary>
    public class ZoneItemManager : ItemManager
    {
        internal const string SYSTEM_ID_KEY = "SystemID";
        internal const string ID_PROPERTY_KEY = "KS_ID";
        internal const string IS_IP_ZONE_PROPERTY_KEY = "IsIpZone";
        internal const string IP_ZONE_TRIGGER = "IpZoneTrigger";
        internal const string MAP_ICON_ID_KEY = "MapIconID";

        /// <summary>
        /// LastRefresh values are milliseconds elapsed on Cronometro, not wall-clock times, so they
        /// restart near zero at every Init.
        /// </summary>
        internal const string LAST_REFRESH_KEY = "LastRefresh";
        internal const long LAST_REFRESH_TIMEOUT = 60000; // MILLISECONDS
        private ChildrenItemsUserControl _userControl;

        internal Stopwatch Cronometro = new Stopwatch();

        public static ZoneItemManager Instance { get; internal set; } = null;

        internal static Guid IdAlarmEvents = new Guid("9DFB0A1F-6502-45F4-B57A-B845456E5834");
        internal static Guid IdAnomalyEvents = new Guid("D9398015-451D-4758-A3DE-5CC16F151687");
        /// <summary>
        /// The unique id of the item, same as Kind property in item plugin
        /// </summary>
        private static Guid ZoneKind;

        public ZoneItemManager(Guid kind) : base()
        {
            Instance = this;
            ZoneKind = kind;
        }

        public override void Init()
        {
            // Configuration change notifications stay on from Init until Close turns them off.
            EnvironmentManager.Instance.EnableConfigurationChangedService = true;
            Cronometro.Start();

            foreach (Item i in GetItems())
            {
                // Items that already have the key are only updated in memory. Only items that lack
                // it are saved, so Init writes back just once per zone.
                if (i.Properties.ContainsKey(LAST_REFRESH_KEY))
                {
                    i.Properties[LAST_REFRESH_KEY] = Cronometro.ElapsedMilliseconds.ToString();
                }
                else
                {
                    i.Properties.Add(LAST_REFRESH_KEY, Cronometro.ElapsedMilliseconds.ToString());
                    SaveItem(i);
                }

            }
        }

        public override void Close()
        {
            EnvironmentManager.Instance.EnableConfigurationChangedService = false;
        }
        /// <summary>
        /// Create a single top level group item under parent.
        /// </summary>
        /// <returns>The group item. Null if failed</returns>
        public Item CreateGroupItem(Item parent)
        {
            FQID newFQID = new FQID() { ServerId = EnvironmentManager.Instance.MasterSite.ServerId, Kind = ZoneKind, ObjectId = Guid.NewGuid(), ParentId = parent.FQID.ObjectId };
            newFQID.ObjectIdString = newFQID.ObjectId.ToString();

            Item groupItem = new Item(newFQID, Helper.resMgr.GetString("ZoneGroupItemName"));
            groupItem.Properties.Add(KSDefinition.ITEM_GROUP_PROPERTY_KEY, "Zone Group");

            return groupItem;
        }

        public Item CreateItem(Item parent, string name)
        {
            if (parent == null)
                return null;

            string itemName = Helper.resMgr.GetString("DefaultZoneName");
            if (!String.IsNullOrEmpty(name))
            {
                itemName = name;
            }
            FQID newFQID = new FQID() { ServerId = EnvironmentManager.Instance.MasterSite.ServerId, ObjectId = Guid.NewGuid(), Kind = ZoneKind, FolderType = FolderType.No, ParentId = parent.FQID.ObjectId };
            newFQID.ObjectIdString = newFQID.ObjectId.ToString();
            Item item = new Item(newFQID, itemName);
            // Defaults every zone needs. MAP_ICON_ID_KEY must hold a Guid string because every
            // getter parses it with new Guid and would throw otherwise.
            item.Properties.Add(SYSTEM_ID_KEY, SYSTEM_ID_KEY);
            item.Properties.Add(ID_PROPERTY_KEY, "Zone ID");
            // IsIpZone is compared against "TRUE" after ToUpper, so any casing of TRUE counts and
            // everything else is false.
            item.Properties.Add(IS_IP_ZONE_PROPERTY_KEY, "FALSE");
            // Empty means no trigger; otherwise it holds a serialized Item whose name is shown in
            // the tooltip.
            item.Properties.Add(IP_ZONE_TRIGGER, "");
            item.Properties.Add(MAP_ICON_ID_KEY, KSDefinition.ZoneIconQuietID.ToString());
            return item;

        }


        public void DeleteZone(Item item)
        {
            // A null item is ignored rather than passed on.
            if (item == null)
                return;

            DeleteItem(item);
        }

        #region Zone item specific overrides of ItemManager

        /// <summary>
        /// The name comes from the detail control; with no control open it is empty.
        /// </summary>
        public override string GetItemName()
        {
            if (_userControl != null)
            {
                return _userControl.ItemName;
            }

            return String.Empty;
        }

        public override void SetItemName(string name)
        {
            if (_userControl != null)
            {
                _userControl.ItemName = name;
            }
        }

        /// <summary>
        /// Returns false only when the second save attempt also fails. The finally block always
        /// runs, so a refresh and a status notification are sent even after a failed save.
        /// </summary>
        public bool SaveItem(Item item, [CallerMemberName] string memberName = "",
[CallerFilePath] string fileName = "",
[CallerLineNumber] int lineNumber = 0)
        {
            if (item == null)
                return false;

            bool retval = true;

            // StackFrame(1) names the calling method in the log.
            Logger.Log(Logger.LogMsgType.Info, "Saving Zone \"" + item.Name + "\" (called by " + new StackFrame(1).GetMethod().Name + ")");

            try
            {
                Configuration.Instance.SaveItemConfiguration(KSDefinition.KSPluginId, item);
            }
            catch (Exception ex)
            {
                try
                {
                    // A first failure is retried once after reloading the configuration for the
                    // item's own kind.
                    Configuration.Instance.RefreshConfiguration(item.FQID.Kind);
                    Configuration.Instance.SaveItemConfiguration(KSDefinition.KSPluginId, item);
                }
                catch (Exception ex2)
                {
                    Logger.Log(Logger.LogMsgType.Error, "Unable to Save Item \"" + item.Name + "\" - Error: " + ex2.Message);
                    // The warning box is shown only in the Smart Client, not in other hosts.
                    if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.SmartClient)
                        MessageBox.Show(Helper.resMgr.GetString("msgResetConfig"), "VALSANO - lares 4.0", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    retval = false;                    
                }
            }
            finally
            {
                // Reloads the zone kind so that later reads see the saved state.
                Configuration.Instance.RefreshConfiguration(ZoneKind);
                EventServerControl.Instance.ItemStatusChanged(item);
            }
            return retval;
        }

        public override void DeleteItem(Item item)
        {
            if (item == null)
                return;

            Configuration.Instance.DeleteItemConfiguration(KSDefinition.KSPluginId, item);
        }

        /// <summary>
        /// Returns only zones flagged as IP zones, sorted by name. In a Standalone environment the
        /// access check is skipped. Every item must carry the IsIpZone and MapIconID properties.
        /// </summary>
        public List<Item> GetIpZones(Item parentItem)
        {
            List<Item> allItems = Configuration.Instance.GetItemConfigurations(KSDefinition.KSPluginId, parentItem, ZoneKind);
            List<Item> items = new List<Item>();

            bool pseudoUser = EnvironmentManager.Instance.EnvironmentType.Equals(EnvironmentType.Standalone);
            foreach (Item i in allItems)
            {
                if (i.Properties[IS_IP_ZONE_PROPERTY_KEY].ToUpper().Equals("TRUE"))
                {
                    bool hasAccess = true;
                    if (!pseudoUser)
                        hasAccess = Extension.MyExtensions.IsAccessPermitted(i);

                    if (hasAccess)
                    {
                        i.MapIconKey = new Guid(i.Properties[MAP_ICON_ID_KEY]);
                        items.Add(i);
                    }
                }
            }

            if (items.Count > 0)
                items = items.OrderBy(X => X.Name).ToList();

            return items;
        }

        /// <summary>
        /// Unlike the parent-scoped overloads, this one applies the access check in every
        /// environment, including Standalone.
        /// </summary>
        public override List<Item> GetItems()
        {
            List<Item> allItems = Configuration.Instance.GetItemConfigurations(KSDefinition.KSPluginId, null, ZoneKind);
            List<Item> items = new List<Item>();

            foreach (Item i in allItems)
            {
                if (Extension.MyExtensions.IsAccessPermitted(i))
                {
                    i.MapIconKey = new Guid(i.Properties[MAP_ICON_ID_KEY]);
                    items.Add(i);
                }
            }

            if (items.Count > 0)
                items = items.OrderBy(X => X.Name).ToList();

            return items;
        }

        /// <summary>
        /// Same filtering as GetIpZones but without the IP-zone flag: Standalone skips the access
        /// check, and results are sorted by name.
        /// </summary>
        public override List<Item> GetItems(Item parentItem)
        {
            List<Item> allItems = Configuration.Instance.GetItemConfigurations(KSDefinition.KSPluginId, parentItem, ZoneKind);
            List<Item> items = new List<Item>();

            bool pseudoUser = EnvironmentManager.Instance.EnvironmentType.Equals(EnvironmentType.Standalone);
            foreach (Item i in allItems)
            {
                bool hasAccess = true;
                if (!pseudoUser)
                    hasAccess = Extension.MyExtensions.IsAccessPermitted(i);

                if (hasAccess)
                {
                    i.MapIconKey = new Guid(i.Properties[MAP_ICON_ID_KEY]);
                    items.Add(i);
                }
            }

            if (items.Count > 0)
                items = items.OrderBy(X => X.Name).ToList();

            return items;
        }

        /// <summary>
        /// Returns null both when the item does not exist and when access is denied, so callers
        /// cannot tell the two apart.
        /// </summary>
        public override Item GetItem(FQID fqid)
        {
            Item item = Configuration.Instance.GetItemConfiguration(KSDefinition.KSPluginId, ZoneKind, fqid.ObjectId);

            if (item == null)
                return null;

            bool pseudoUser = EnvironmentManager.Instance.EnvironmentType.Equals(EnvironmentType.Standalone);

            bool hasAccess = true;
            if (!pseudoUser)
                hasAccess = Extension.MyExtensions.IsAccessPermitted(item);

            if (hasAccess)
            {
                item.MapIconKey = new Guid(item.Properties[MAP_ICON_ID_KEY]);
                return item;
            }

            return null;
        }

        /// <summary>
        /// Describes all event types supported by plugin
        /// </summary>
        /// <param name="culture">Culture information in the case there are user language variations</param>
        /// <returns></returns>
        public override Collection<EventGroup> GetKnownEventGroups(CultureInfo culture)
        {
            // Only Italian has its own resource set; every other language falls back to English,
            // e.g. "de" loads Lang_EN.
            var cult = culture.TwoLetterISOLanguageName.ToUpper();
            if (!cult.Equals("IT"))
                cult = "EN";

            ResourceManager resMgr = new ResourceManager("CalroVan.Languages.Lang_" + cult, Assembly.GetExecutingAssembly());
            // This writes the name onto the shared static event group, so the culture of the
            // latest call wins for every holder of that object.
            KSDefinition.eventGroup.Name = resMgr.GetString("PluginEventGroup");

            return new Collection<EventGroup>
            {
                KSDefinition.eventGroup
            };
        }

        /// <summary>
        /// Describes all event types supported by plugin
        /// </summary>
        /// <param name="culture">Culture information in the case there are user language variations</param>
        /// <returns></returns>
        public override Collection<EventType> GetKnownEventTypes(CultureInfo culture)
        {
            var cult = culture.TwoLetterISOLanguageName.ToUpper();
            if (!cult.Equals("IT"))
                cult = "EN";


            ResourceManager resMgr = new ResourceManager("CalroVan.Languages.Lang_" + cult, Assembly.GetExecutingAssembly());
            // Both event types use zones as their only source kind and share the plugin's event
            // group.
            return new Collection<EventType>
            {
                new EventType
                {
                    GroupID = KSDefinition.EventGroupId,
                    ID = IdAlarmEvents,
                    DefaultSourceKind = ZoneKind,
                    Message = resMgr.GetString("ZoneAlarmEvents"),
                    SourceKinds = new List<Guid> { ZoneKind },
                },
                new EventType
                {
                    GroupID = KSDefinition.EventGroupId,
                    ID = IdAnomalyEvents,
                    DefaultSourceKind = ZoneKind,
                    Message = resMgr.GetString("ZoneAnomalyEvents"),
                    SourceKinds = new List<Guid> { ZoneKind },
                }
            };
        }

        /// <summary>
        /// The current operational state of the item.
        /// This is typically indicated by icons in the management client.
        /// </summary>
        /// <param name="item">The item to get status for</param>
        /// <returns>OperationalState enum value indicating the operational state of the item</returns>
        public override OperationalState GetOperationalState(Item item)
        {
            // Checks run in order: zone disabled, parent missing, parent disabled, panel data
            // unreadable, zone not found in the panel data. Only a found zone with bypass "NO" and
            // operative status "R" reaches OkActive.
            try
            {
                if (item == null)
                    return OperationalState.Error;

                // spegnere Zone
                if (!item.Enabled)
                    return OperationalState.Disabled;

                // Item parent della zona
                Item parent = item.GetParent();
                // se itemto a null non mostrare nulla
                if (parent == null)
                    return OperationalState.Error;

                // spegnere la centrale
                if (!parent.Enabled)
                    return OperationalState.Disabled;

                // oggetto centrale allarme appartenente alla zona
                SecuritySystem securitySystem =  Extension.MyExtensions.FromXML<SecuritySystem>(parent.Properties["SystemData"]);

                if (securitySystem == null)
                    return OperationalState.Error;

                // The zone is matched by ItemID against this item's ObjectId, not by name.
                Zone z = securitySystem.ElencoZone.Find(X => X.ItemID.Equals(item.FQID.ObjectId));

                if (z == null || z.Status.OperativeStatus.Equals("E"))
                {
                    return OperationalState.Error;
                }
                else if (!z.Status.Bypass.Equals("NO"))
                {
                    return OperationalState.Warning;
                }
                else if (!z.Status.OperativeStatus.Equals("R"))
                {
                    // ALM, TMP, FLT, A, AA (in allarme, in allarme temporizzato, in fault, aperta, excluded per anomalia)
                    return OperationalState.Warning;
                }

                // running
            }
            catch (Exception e)
            {
                // The item is non-null here, because a null item returns before anything can
                // throw.
                Logger.Log(Logger.LogMsgType.Error, "Item \"" + item.Name + "\" - Error: " + e.Message);
                return OperationalState.Error;
            }


            return OperationalState.OkActive;
        }

        /// <summary>
        /// Constructs a detailed status xml string to be presented on XProtect Smart Client for the given item. Useful for adding information
        /// about communication not working, item in alarm state or similar relevant messages. 
        /// This details status xml will be shown as a tooltip hint over items in the Smart Client based on GetOperationalState(item) returns a
        /// non-OK state or if the item.Status value is not null or empty. Default returns null if omitted. 
        /// </summary> 
        /// <param name="item">The item to rebuild a details state for</param>
        /// <param name="language">ISO code for language/culture setting in xml string</param>
        /// <returns>The xml string to use for detailed item state, or null</returns>

        //< Details language = "iso code">
        //   < Detail detailname = "Label name for state data" >
        //       < Detail_string > Detailed state text </ Detail_string >
        //   </ Detail >
        //</Details>

        public override string GetItemStatusDetails(Item item, string language)
        {
            // A null encoding makes the writer emit UTF-8, which matches the UTF8 decode at the
            // end.
            MemoryStream memStream = new MemoryStream();
            XmlTextWriter xmlWriter = new XmlTextWriter(memStream, null);
            xmlWriter.Formatting = System.Xml.Formatting.None;
            xmlWriter.WriteStartDocument();

            xmlWriter.WriteStartElement("details");
            {
                xmlWriter.WriteAttributeString("language", language);
                // Only the first two letters of language decide the resource set, so language must
                // be at least two characters or Substring throws.
                var cult = language.Substring(0, 2).ToUpper();
                if (!cult.Equals("IT"))
                    cult = "EN";

                ResourceManager resMgr = new ResourceManager("CalroVan.Languages.Lang_" + cult, Assembly.GetExecutingAssembly());



                bool zoneAttiva = item.Enabled;
                Item panelItem = item.GetParent();
                // A missing parent is treated the same as a disabled panel.
                bool panelAttiva = panelItem != null ? panelItem.Enabled : false;

                {
                    xmlWriter.WriteStartElement("detail");
                    xmlWriter.WriteAttributeString("detailname", resMgr.GetString("txtZoneName"));
                    xmlWriter.WriteElementString("detail_string", item.Name);
                    xmlWriter.WriteEndElement();
                }

                // Stato Spento
                if (!panelAttiva || !zoneAttiva)
                {
                    xmlWriter.WriteStartElement("detail");
                    xmlWriter.WriteAttributeString("detailname", resMgr.GetString("lblComponentStatus"));
                    // When the panel is disabled, that message takes precedence over the zone's
                    // own state.
                    if (!panelAttiva)
                        xmlWriter.WriteElementString("detail_string", resMgr.GetString("txtParentComponentDisabled"));
                    else
                        xmlWriter.WriteElementString("detail_string", zoneAttiva ? resMgr.GetString("txtComponentStatusEnabled") : resMgr.GetString("txtComponentStatusDisabled"));

                    xmlWriter.WriteEndElement();
                }

                // stati attivi centrale e zona
                if (panelAttiva & zoneAttiva)
                {
                    {
                        if (panelItem != null)
                        {
                            xmlWriter.WriteStartElement("detail");
                            xmlWriter.WriteAttributeString("detailname", resMgr.GetString("DefaultSecurityPanelName"));
                            xmlWriter.WriteElementString("detail_string", panelItem.Name);
                            xmlWriter.WriteEndElement();

                        }
                    }


                    // panelItem is non-null here, because panelAttiva can only be true when a
                    // parent exists. The SystemData property must be present; unreadable data finds
                    // no zone.
                    Zone z = Extension.MyExtensions.FromXML<SecuritySystem>(panelItem.Properties["SystemData"])?.ElencoZone.Find(X => X.ItemID.Equals(item.FQID.ObjectId));

                    if (z != null)
                    {
                        // Stato bypass zona
                        {
                            xmlWriter.WriteStartElement("detail");
                            xmlWriter.WriteAttributeString("detailname", resMgr.GetString("ZoneBypassState"));
                            xmlWriter.WriteElementString("detail_string", z.Status.Bypass);
                            xmlWriter.WriteEndElement();
                        }

                        // Stato Zona
                        {
                            xmlWriter.WriteStartElement("detail");
                            xmlWriter.WriteAttributeString("detailname", resMgr.GetString("txtOperationalState"));
                            xmlWriter.WriteElementString("detail_string", z.Status.OperativeStatus);
                            xmlWriter.WriteEndElement();
                        }

                        // Partition Mask
                        {
                            xmlWriter.WriteStartElement("detail");
                            xmlWriter.WriteAttributeString("detailname", resMgr.GetString("gvHeaderPartitionMask"));
                            // 65535 (0xFFFF, all sixteen bits set) is shown as ALL; any other mask
                            // is shown as stored.
                            xmlWriter.WriteElementString("detail_string", (z.Config.PartitionMask == "65535") ? "ALL" : z.Config.PartitionMask);
                            xmlWriter.WriteEndElement();
                        }

                        // Category
                        {
                            xmlWriter.WriteStartElement("detail");
                            xmlWriter.WriteAttributeString("detailname", resMgr.GetString("gvHeaderCategory"));
                            xmlWriter.WriteElementString("detail_string", z.Config.Category);
                            xmlWriter.WriteEndElement();
                        }

                        // IpZone
                        {
                            bool isIpZone = item.Properties[IS_IP_ZONE_PROPERTY_KEY].ToUpper().Equals("TRUE");
                            xmlWriter.WriteStartElement("detail");
                            xmlWriter.WriteAttributeString("detailname", resMgr.GetString("DefaultIpZoneName"));
                            xmlWriter.WriteElementString("detail_string", isIpZone ? resMgr.GetString("ipZoneYes") : resMgr.GetString("ipZoneNo"));
                            xmlWriter.WriteEndElement();

                            // fornire il nome in caso sia ipzone
                            if (isIpZone)
                            {
                                xmlWriter.WriteStartElement("detail");
                                xmlWriter.WriteAttributeString("detailname", resMgr.GetString("txtTriggerEvent"));
                                // A non-empty trigger is deserialized as an Item so that its
                                // display name can be shown.
                                xmlWriter.WriteElementString("detail_string", string.IsNullOrEmpty(item.Properties[IP_ZONE_TRIGGER]) ? resMgr.GetString("txtTriggerMissing") : Item.Deserialize(item.Properties[IP_ZONE_TRIGGER]).Name);
                                xmlWriter.WriteEndElement();

                            }
                        }


                        if (z.Config.PeripheralType.Equals("DOMUS"))
                        {
                            List<Peripheral> lista = Extension.MyExtensions.FromXML<SecuritySystem>(panelItem.Properties["SystemData"]).ElencoPeriferiche.FindAll(X => X.Config.Type.Equals("DOMUS"));
                            // The zone's peripheral is found among DOMUS peripherals only, by
                            // matching KS_ID to the zone's PeripheralID.
                            Peripheral p = lista.Find(X => X.Config.KS_ID.Equals(z.Config.PeripheralID));
                            if (p != null)
                            {
                                // OtherInfo must have at least three comma-separated entries, in
                                // the order temperature, humidity, light. Each value is whatever
                                // follows the first colon.
                                var sensors = p.Status.OtherInfo.Split(',');
                                var value = sensors[0].Split(':')[1];
                                // This drops the first two characters and the last one, e.g. a
                                // 7-character value keeps 4. Values shorter than 3 characters
                                // throw. "NA" is kept without a unit.
                                value = value.Substring(2, value.Length - 3);
                                if (!value.Equals("NA")) value += " °C";

                                // Temperatura
                                xmlWriter.WriteStartElement("detail");
                                xmlWriter.WriteAttributeString("detailname", resMgr.GetString("valTemperature") + " " + p.Description);
                                xmlWriter.WriteElementString("detail_string", value);
                                xmlWriter.WriteEndElement();

                                value = sensors[1].Split(':')[1];
                                value = value.Substring(2, value.Length - 3);
                                if (!value.Equals("NA")) value += " RH";

                                // Umidità
                                xmlWriter.WriteStartElement("detail");
                                xmlWriter.WriteAttributeString("detailname", resMgr.GetString("valHumidity") + " " + p.Description);
                                xmlWriter.WriteElementString("detail_string", value);
                                xmlWriter.WriteEndElement();

                                value = sensors[2].Split(':')[1];
                                value = value.Substring(2, value.Length - 3);
                                if (!value.Equals("NA")) value +=  " LX";

                                // luminosità
                                xmlWriter.WriteStartElement("detail");
                                xmlWriter.WriteAttributeString("detailname", resMgr.GetString("valLight") + " " + p.Description);
                                xmlWriter.WriteElementString("detail_string", value);
                                xmlWriter.WriteEndElement();
                            }



                        }
                    }
                }

            }


            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndDocument();
            // Closing flushes the writer before the buffer is read; MemoryStream.ToArray still
            // works after close.
            xmlWriter.Close();

            // Copy data from Memory stream to byte-array, and return byte-array
            return (Encoding.UTF8.GetString(memStream.ToArray()));
        }

        /// <summary>
        /// Get a value indicating if the specified command should be shown on the item. An item will always show some
        /// standard commands like Refresh which is handled by core, but special items might require having special commands
        /// handled in the item manager.
        /// </summary>
        /// <param name="command">The command to check if valid</param>
        /// <returns>True if the command is supported by the plugin, otherwise false or not set.</returns>
        public override bool IsContextMenuValid(string command)
        {
            // Only an exact, case-sensitive "DELETE" is hidden; every other command stays
            // available.
            if (command.Equals("DELETE"))
                return false;
            return true;
        }

        #endregion

        #region ConfigurationChanged events handling

        /// <summary>
        /// Generates a user control that will present the settings for the hardware plugin level. 
        /// Only the name, description and plugin icon will be available to the user. Use a node user control class as base.
        /// </summary>
        /// <returns>User control based on NodeUserControl</returns>
        public override System.Windows.Forms.UserControl GenerateDetailUserControl()
        {
            // A new control is created and subscribed each time; ReleaseUserControl unsubscribes
            // and closes it.
            _userControl = new ChildrenItemsUserControl();
            _userControl.ConfigurationChangedByUser += ConfigurationChangedByUserHandler;

            return _userControl;
        }

        /// <summary>
        /// Generates a user control that will present the overview of all items of this particular item type.
        /// This overview will be selectable when selecting the top most item in admin plugins view (in the Management Client).
        /// </summary>
        /// <returns>User control based on NodeUserControl</returns>
        public override ItemNodeUserControl GenerateOverviewUserControl()
        {
            UserControl help = new SecurityPanelHelpPage() { helpText = String.Format(Helper.resMgr.GetString("ChildrenItemsHelpPageMessage"), Helper.resMgr.GetString("ZoneGroupItemName")) };
            return new HelpUserControl(KSDefinition.PluginImage, Helper.resMgr.GetString("ZoneGroupItemName"), help);
        }

        /// <summary>
        /// Called when the UserControl is no longer used and can be cleaned up.
        /// </summary>
        public override void ReleaseUserControl()
        {
            if (_userControl != null)
            {
                _userControl.ConfigurationChangedByUser -= ConfigurationChangedByUserHandler;
                _userControl.Close();
                _userControl = null;
            }
        }

        public override void ClearUserControl()
        {
            // CurrentItem is cleared together with the control, so a later save without
            // FillUserControl does nothing.
            CurrentItem = null;
            if (_userControl != null)
            {
                _userControl.ClearContent();
            }
        }

        /// <summary>
        /// Present data on user control
        /// </summary>
        /// <param name="item"></param>
        public override void FillUserControl(Item item)
        {
            CurrentItem = item;
            if (_userControl != null)
            {
                _userControl.FillContent(item);
            }
        }

        /// <summary>
        /// Validate and save content on user control. This needs to run outside UserControl values and issue an exception if
        /// validation is not succesfull. Saving must not be done from within NodeUserControl, except for property detail
        /// values mechanisms in Management Client.
        /// </summary>
        /// <returns>True if put item config action succeeded</returns>
        public override bool ValidateAndSaveUserControl()
        {
            // The zone is saved first; a failed save returns false. Then the parent panel gets a
            // new LastUpdate stamp and is saved, and the control is refilled from the saved item.
            // The zone must have a parent, or the stamp throws.
            if (CurrentItem == null)
                return false;

            CurrentItem.Name = GetItemName();

            if (!SaveItem(CurrentItem))
                return false;

            Item parent = CurrentItem.GetParent();
            parent.Properties["LastUpdate"] = Helper.GetCurrentDateTime();

            SecurityPanelItemManager.Instance.SaveItem(parent);

            AuditLogManager.ItemEnableStateChange(CurrentItem);

            if (_userControl != null)
            {
                _userControl.FillContent(CurrentItem);
            }
            return true;
        }

        #endregion
    }
}
