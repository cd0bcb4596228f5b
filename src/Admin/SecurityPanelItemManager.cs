/*
 * Manages security-panel items in the VideoOS administration framework: creating, validating,
 * saving, listing and deleting them in the platform's item configuration store, and reporting
 * their status, operational state and event types. Each item keeps its panel data as XML under
 * SYSTEM_DATA_KEY. ValidateAndSaveUserControl deserializes that XML into CurrentSystem, copies the
 * detail control's fields into it, writes it back and then calls SaveItem. SaveItem is the save
 * path used by Init, CreateItem and the validate step; in the Administration environment it also
 * licenses or unlicenses the panel. The listing methods filter by access permission outside the
 * Smart Client and set each item's map icon.
 */
using CalroVan.Common;
using CalroVan.Extension;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using System.Xml;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using VideoOS.Platform.Background;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.UI;


namespace CalroVan.Admin
{
    /// <summary>
    /// Item manager for one item kind, whose Guid the constructor receives and every query here
    /// uses as the configuration kind.
    /// </summary>
    public class SecurityPanelItemManager : ItemManager
    {
        /// <summary>
        /// Keys into item.Properties; SYSTEM_DATA_KEY holds the serialized SecuritySystem, and the
        /// others hold plain string values written by the methods below.
        /// </summary>
        internal const string SYSTEM_ID_KEY = "SystemID";
        internal const string SYSTEM_DATA_KEY = "SystemData";

        internal const string LAST_REFRESH_DATE_KEY = "LastUpdate";
        internal const string CONFIG_RELOADED_KEY = "ConfigReloaded";

        internal const string REALTIME_PROCESSING_KEY = "RealTimeProcessing";

        internal const string MODEL_PROPERTY_KEY = "KS_Model";
        internal const string MAP_ICON_ID_KEY = "MapIconID";

        internal const string IS_LICENSED_KEY = "IsLicensed";

        internal const string LAST_REFRESH_KEY = "LastRefresh";

        /// <summary>
        /// Equals 60000; Init writes LAST_REFRESH_KEY values in Cronometro milliseconds, so on that
        /// scale this is one minute.
        /// </summary>
        internal const long LAST_REFRESH_TIMEOUT = 60 * 1000;

        /// <summary>
        /// Fixed IDs of the three event types published by GetKnownEventTypes.
        /// </summary>
        internal static Guid IdAlarmEvents = new Guid("7B9D00ED-F6B8-4A2A-920B-08F1D62D7F1D");
        internal static Guid IdAnomalyEvents = new Guid("E1A54DD1-D343-4F1B-847A-47AF6080BE32");
        internal static Guid IdCommsEvents = new Guid("35B4DBBF-863A-4976-9124-7A3C24F02A9F");

        /// <summary>
        /// Detail control; it stays null until GenerateDetailUserControl runs and again after
        /// ReleaseUserControl, so every user of it checks for null first.
        /// </summary>
        private SecurityPanelUserControl _userControl = null;

        /// <summary>
        /// Static, so each new construction overwrites the kind for every instance, just as it
        /// overwrites Instance.
        /// </summary>
        private static Guid SecurityPanelKind;
        public SecurityPanelItemManager(Guid kind)
        {
            Instance = this;
            SecurityPanelKind = kind;
        }

        public static SecurityPanelItemManager Instance { get; internal set; } = null;

        /// <summary>
        /// Working copy of the panel data: InitSecurityPanel replaces it with a new system,
        /// ValidateAndSaveUserControl reloads it from the item's XML, and
        /// DeleteSecurityPanelDependencies clears it.
        /// </summary>
        private SecuritySystem CurrentSystem;

        /// <summary>
        /// Started in Init; its elapsed milliseconds are the values stamped under LAST_REFRESH_KEY.
        /// </summary>
        internal Stopwatch Cronometro = new Stopwatch();

        /// <summary>
        /// Turns on configuration-change notifications, which Close turns off again, then stamps
        /// every visible item with the stopwatch reading, close to zero at this point.
        /// </summary>
        public override void Init()
        {
            EnvironmentManager.Instance.EnableConfigurationChangedService = true;
            Cronometro.Start();
            // Items that already have the key are updated only in memory; only items that get the
            // key for the first time are saved.
            foreach (Item item in this.GetItems())
                if (item.Properties.ContainsKey(LAST_REFRESH_KEY)) item.Properties[LAST_REFRESH_KEY] = Cronometro.ElapsedMilliseconds.ToString();
                else
                {
                    item.Properties.Add(LAST_REFRESH_KEY, Cronometro.ElapsedMilliseconds.ToString());
                    SaveItem(item);
                }
        }

        public override void Close() { EnvironmentManager.Instance.EnableConfigurationChangedService = false; }

        public override System.Windows.Forms.UserControl GenerateAddUserControl(Item parentItem, FQID suggestedFqid)
        {
            // The add control supplies the name that ValidateAddUserControl checks and CreateItem
            // uses.
            return new SecurityPanelAddUserControl();
        }

        public override UserControl GenerateDetailUserControl()
        {
            // The reference is kept so that fill, clear and validate can reach the control's
            // fields; the handler subscribed here is removed in ReleaseUserControl.
            _userControl = new SecurityPanelUserControl();
            _userControl.ConfigurationChangedByUser += new EventHandler(ConfigurationChangedByUserHandler);
            return _userControl;
        }

        public override ItemNodeUserControl GenerateOverviewUserControl()
        {
            UserControl userControl = new SecurityPanelHelpPage { helpText = Helper.resMgr.GetString("SecurityPanelHelpPageMessage") };
            return new HelpUserControl(KSDefinition.PluginImage, Helper.resMgr.GetString("SecurityPanelHelpTitle"), userControl);
        }

        public override void ReleaseUserControl()
        {
            if (_userControl != null)
            {
                // Removal works with a new delegate because delegate equality compares target and
                // method.
                _userControl.ConfigurationChangedByUser -= new EventHandler(ConfigurationChangedByUserHandler);
                _userControl.Close();
                _userControl = null;
            }
        }

        public override void ClearUserControl()
        {
            // Clearing CurrentItem makes a later ValidateAndSaveUserControl return false without
            // saving.
            CurrentItem = null;

            if (_userControl != null)
                _userControl.ClearContent();
        }

        public override void FillUserControl(Item item)
        {

            CurrentItem = item;

            if (_userControl != null)
                _userControl.FillContent(item);
        }

        public override bool ValidateAndSaveUserControl()
        {
            // With no item selected there is nothing to save, so the platform is told the save
            // failed.
            if (CurrentItem == null)
                return false;

            System.Net.IPAddress ipAddress;
            if (!System.Net.IPAddress.TryParse(_userControl.txtIpAddress.Text, out ipAddress))
                if (!_userControl.txtIpAddress.Text.Equals(string.Empty))
                {
                    MessageBox.Show(Helper.resMgr.GetString("BadIpAddress"), "VALSANO - lares 4.0", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

            CurrentItem.Name = GetItemName();


            // The stored XML is loaded first, so panel fields the control does not edit, such as
            // Model and FwVersion, keep their saved values; only the connection settings below are
            // overwritten.
            CurrentSystem = CurrentItem.Properties[SYSTEM_DATA_KEY].FromXML<SecuritySystem>();
            CurrentSystem.Centrale.Description = CurrentItem.Name;
            CurrentSystem.Centrale.ItemID = CurrentItem.FQID.ObjectId;
            CurrentSystem.Centrale.Config.IpAddress = _userControl.txtIpAddress.Text;
            CurrentSystem.Centrale.Config.IpPort = _userControl.txtIpPort.Text;
            CurrentSystem.Centrale.Config.UserPIN = _userControl.txtUserPIN.Text;
            CurrentSystem.Centrale.Config.InstallerPIN = _userControl.txtInstallerPIN.Text;
            // The TLS radio button decides IsWSS, which the status details later show as "TLS" or
            // "NO".
            CurrentSystem.Centrale.Config.IsWSS = _userControl.rbtTLS.Checked;

            CurrentItem.Properties[LAST_REFRESH_DATE_KEY] = Helper.GetCurrentDateTime();
            // The model is copied into its own property, so GetItemStatusDetails can read it
            // without parsing the XML.
            CurrentItem.Properties[MODEL_PROPERTY_KEY] = CurrentSystem.Centrale.Config.Model;

            if (!CurrentItem.Properties.ContainsKey(REALTIME_PROCESSING_KEY))
                CurrentItem.Properties.Add(REALTIME_PROCESSING_KEY, "");
            // Stored as "True" or "False" through bool.ToString().
            CurrentItem.Properties[REALTIME_PROCESSING_KEY] = (_userControl.ckbEnableRealTime.CheckState == CheckState.Checked).ToString();

            // The updated XML must be written back before SaveItem, or the control's changes would
            // not reach the stored configuration.
            CurrentItem.Properties[SYSTEM_DATA_KEY] = CurrentSystem.ToXML();

            // If any IP zone of this panel has no IpZoneTrigger and the panel is enabled, a
            // warning is shown; the save still continues.
            List<Item> IpZones = ZoneItemManager.Instance.GetIpZones(CurrentItem);
            if (IpZones.Count > 0)
            {
                bool bStopZones = false;
                foreach (Item ipZone in IpZones)
                    if (string.IsNullOrEmpty(ipZone.Properties["IpZoneTrigger"]))
                        bStopZones = true;

                if (bStopZones && CurrentItem.Enabled)
                    MessageBox.Show(Helper.resMgr.GetString("NoTriggerIpZone") + Environment.NewLine + Helper.resMgr.GetString("NoActionPerformed"), "VALSANO - lares 4.0", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            //Saving Item in Milestone Config Database
            bool bSyncSaveItem = SaveItem(CurrentItem);

            //Sending Message to Milestone Environment in order to update items tree
            EnvironmentManager.Instance.SendMessage(new VideoOS.Platform.Messaging.Message(MessageId.System.ApplicationRefreshTreeViewCommand) { Data = CurrentItem.FQID.Kind });

            //Refreshing User Controls Panel updating items
            if (_userControl != null)
                _userControl.FillContent(CurrentItem);

            // Reports the result of SaveItem, which is false only when both of its save attempts
            // failed.
            return bSyncSaveItem;
        }

        public override bool ValidateAddUserControl(UserControl addUserControl)
        {
            string _name = ((SecurityPanelAddUserControl)addUserControl).ItemName;

            // An empty name is rejected before any lookup.
            if (_name.Length == 0)
            {
                MessageBox.Show(Helper.resMgr.GetString("BadItemName"), "VALSANO - lares 4.0", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Names are compared case-insensitively, so "Panel1" clashes with "panel1"; the check
            // runs over GetItems, which outside the Smart Client holds only items the user may
            // access.
            if (GetItems().Find((Item X) => { return X.Name.Equals(_name, StringComparison.OrdinalIgnoreCase); }) != null)
            {
                MessageBox.Show(string.Format(Helper.resMgr.GetString("NameAlreadyExist"), _name), "VALSANO - lares 4.0", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }

        public override Item CreateItem(Item parentItem, FQID suggestedFQID, UserControl addUserControl)
        {
            // The new item takes the suggested server, parent and object IDs, the name typed in
            // the add control and this manager's kind, then InitSecurityPanel adds the default
            // properties.
            CurrentItem = InitSecurityPanel(new Item(suggestedFQID.ServerId, suggestedFQID.ParentId, suggestedFQID.ObjectId, ((SecurityPanelAddUserControl)addUserControl).ItemName, FolderType.No, SecurityPanelKind));

            // Saving comes before the audit entry and before the detail control is refreshed with
            // the new item.
            SaveItem(CurrentItem);
            AuditLogManager.CreateSecurityPanel(CurrentItem);

            if (_userControl != null)
                _userControl.FillContent(CurrentItem);

            return CurrentItem;
        }

        /// <summary>
        /// A null item is ignored; otherwise the child items are removed, the license is released
        /// and the panel's configuration is deleted, the configuration and tree view are refreshed,
        /// and the deletion is audited.
        /// </summary>
        public override void DeleteItem(Item item)
        {
            if (item != null)
            {
                DeleteSecurityPanelDependencies(item);
                LicenseHandler.UnLicenseSecurityPanel(item);
                Configuration.Instance.DeleteItemConfiguration(KSDefinition.KSPluginId, item);
                Configuration.Instance.RefreshConfiguration(item.FQID.Kind);
                EnvironmentManager.Instance.SendMessage(new VideoOS.Platform.Messaging.Message(MessageId.System.ApplicationRefreshTreeViewCommand) { Data = item.FQID.Kind });
                AuditLogManager.DeleteSecurityPanel(item);
            }
        }

        /// <summary>
        /// Returns false for a null item or when both save attempts fail; otherwise true, even if
        /// the licensing save that follows fails.
        /// </summary>
        public bool SaveItem(Item item)
        {
            if (item == null) return false;

            // StackFrame(1) is the caller's frame, so the log names the method that asked for the
            // save.
            Logger.Log(Logger.LogMsgType.Info, "Saving Security Panel \"" + item.Name + "\" (called by " + new StackFrame(1).GetMethod().Name + ")");

            bool bResult = true;

            try { Configuration.Instance.SaveItemConfiguration(KSDefinition.KSPluginId, item); }//Serialize the Item
            catch (Exception)
            {
                try
                {
                    // The first failure is handled by refreshing the configuration of the item's
                    // kind and retrying the save once; a second failure is logged, shown to the
                    // user only in the Normal environment, and makes the result false.
                    Configuration.Instance.RefreshConfiguration(item.FQID.Kind);
                    Configuration.Instance.SaveItemConfiguration(KSDefinition.KSPluginId, item);
                }
                catch (Exception ex2)
                {
                    Logger.Log(Logger.LogMsgType.Error, "Unable to Save Item \"" + item.Name + "\" - Error: " + ex2.Message);
                    if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.Normal)
                        MessageBox.Show(Helper.resMgr.GetString("msgResetConfig"), "VALSANO - lares 4.0", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    bResult = false;
                }
            }
            finally
            {
                // Runs after success and failure alike, so the configuration is reloaded and the
                // event server is told of a status change either way.
                Configuration.Instance.RefreshConfiguration(SecurityPanelKind);
                EventServerControl.Instance.ItemStatusChanged(item);
            }

            // Licensing runs only after a successful save and only in the Administration environment.
            // IS_LICENSED_KEY is written as "True" or "False" to mirror item.Enabled.
            if (bResult)
                if (EnvironmentManager.Instance.EnvironmentType.Equals(EnvironmentType.Administration))
                {
                    if (item.Enabled)
                    {
                        LicenseHandler.LicenseSecurityPanel(item);
                        if (item.Properties.ContainsKey(IS_LICENSED_KEY)) item.Properties[IS_LICENSED_KEY] = "True";
                        else item.Properties.Add(IS_LICENSED_KEY, "True");
                    }
                    else
                    {
                        LicenseHandler.UnLicenseSecurityPanel(item);
                        if (item.Properties.ContainsKey(IS_LICENSED_KEY)) item.Properties[IS_LICENSED_KEY] = "False";
                        else item.Properties.Add(IS_LICENSED_KEY, "False");
                    }

                    // A second save stores the IS_LICENSED_KEY value; its failure is swallowed and
                    // does not change the result.
                    try { Configuration.Instance.SaveItemConfiguration(KSDefinition.KSPluginId, item); }//Save Item property IsLicensed in ManagementServer Data Base
                    catch (Exception) { }
                    finally
                    {
                        Configuration.Instance.RefreshConfiguration(SecurityPanelKind);
                    }
                }
            return bResult;
        }

        public override string GetItemName()
        {
            // Without a detail control the name is empty.
            return _userControl != null ? _userControl.ItemName : string.Empty;
        }

        public override void SetItemName(string name)
        {
            if (_userControl != null)
                _userControl.ItemName = name;
        }

        /// <summary>
        /// Gives a new item a fresh SecuritySystem, storing its ID and its XML, plus defaults: the
        /// quiet map icon, "???" as the last update until a save stamps the current date, an empty
        /// model until ValidateAndSaveUserControl copies it from the config, and real-time
        /// processing on.
        /// </summary>
        public Item InitSecurityPanel(Item item)
        {
            CurrentSystem = new SecuritySystem();

            item.Properties.Add("Description", "MIP Plugin per il Controllo delle Centrali Anti-Intrusione lares 4.0 della CalroVan");
            item.Properties.Add("Copyright", "© Copyright CalroVan 2020-2030. All rights reserved");
            item.Properties.Add("Author", "Jordan");
            item.Properties.Add(SYSTEM_ID_KEY, CurrentSystem.ID.ToString());
            item.Properties.Add(SYSTEM_DATA_KEY, CurrentSystem.ToXML());
            item.Properties.Add(MAP_ICON_ID_KEY, KSDefinition.SecurityPanelIconQuietID.ToString());
            item.Properties.Add(LAST_REFRESH_DATE_KEY, "???");
            item.Properties.Add(CONFIG_RELOADED_KEY, "FALSE");
            item.Properties.Add(MODEL_PROPERTY_KEY, "");
            item.Properties.Add(REALTIME_PROCESSING_KEY, "True");
            return item;
        }

        /// <summary>
        /// Deletes the stored configuration of every zone, out, partition and scenario child of the
        /// panel, then clears CurrentSystem; a null panel does nothing.
        /// </summary>
        public void DeleteSecurityPanelDependencies(Item securityPanel)
        {
            if (securityPanel != null)
            {

                List<Item> itemList = ZoneItemManager.Instance.GetItems(securityPanel);
                foreach (Item item in itemList)
                    Configuration.Instance.DeleteItemConfiguration(KSDefinition.KSPluginId, item);

                itemList = OutItemManager.Instance.GetItems(securityPanel);
                foreach (Item item in itemList)
                    Configuration.Instance.DeleteItemConfiguration(KSDefinition.KSPluginId, item);

                itemList = PartitionItemManager.Instance.GetItems(securityPanel);
                foreach (Item item in itemList)
                    Configuration.Instance.DeleteItemConfiguration(KSDefinition.KSPluginId, item);

                itemList = ScenarioItemManager.Instance.GetItems(securityPanel);
                foreach (Item item in itemList)
                    Configuration.Instance.DeleteItemConfiguration(KSDefinition.KSPluginId, item);

                if (CurrentSystem != null)
                    CurrentSystem = null;
            }
        }

        /// <summary>
        /// Builds a details element tagged with the language, with one detail element per shown
        /// value, each holding a detailname attribute and a detail_string text, and returns it as a
        /// UTF-8 string.
        /// </summary>
        public override string GetItemStatusDetails(Item item, string language)
        {
            var memoryStream = new System.IO.MemoryStream();
            // A null encoding makes the writer emit UTF-8, which matches the decoding in the
            // return statement.
            var xmlText = new XmlTextWriter(memoryStream, null);
            xmlText.Formatting = Formatting.None;

            xmlText.WriteStartDocument();
            xmlText.WriteStartElement("details");
            xmlText.WriteAttributeString("language", language);

            // Only the first two letters count: "it-IT" becomes "IT" and selects the Italian
            // resources, while "de-DE" falls back to "EN"; the language string must have at least
            // two characters.
            string langCode = language.Substring(0, 2).ToUpper();
            if (!langCode.Equals("IT")) langCode = "EN";
            ResourceManager resMgr = new ResourceManager("CalroVan.Languages.Lang_" + langCode, Assembly.GetExecutingAssembly());

            bool bComponentEnabled = item.Enabled;
            // A disabled item reports only its component status.
            if (!bComponentEnabled)
            {
                xmlText.WriteStartElement("detail");
                xmlText.WriteAttributeString("detailname", resMgr.GetString("lblComponentStatus"));
                xmlText.WriteElementString("detail_string", bComponentEnabled ? resMgr.GetString("txtComponentStatusEnabled") : resMgr.GetString("txtComponentStatusDisabled"));
                xmlText.WriteEndElement();
            }
            else
            {
                // For an enabled item whose XML holds no panel, no detail is added and the result
                // is an empty details element.
                SecurityPanel securityPanel = item.Properties[SYSTEM_DATA_KEY].FromXML<SecuritySystem>()?.Centrale;
                if (securityPanel != null)
                {
                    //Connection State
                    xmlText.WriteStartElement("detail");
                    xmlText.WriteAttributeString("detailname", resMgr.GetString("SecurityPanelConnectionState"));
                    xmlText.WriteElementString("detail_string", securityPanel.IsOnline ?
                        resMgr.GetString("ConnectionStateON") : resMgr.GetString("ConnectionStateOFF"));
                    xmlText.WriteEndElement();

                    //Arming State
                    xmlText.WriteStartElement("detail");
                    xmlText.WriteAttributeString("detailname", resMgr.GetString("SecurityPanelArmingState"));
                    // Only "D" counts as disarmed; any other arming value is shown as armed.
                    xmlText.WriteElementString("detail_string", securityPanel.Status.ArmingState.Equals("D") ? resMgr.GetString("txtDisarmed") : resMgr.GetString("txtArmed"));
                    xmlText.WriteEndElement();

                    //Alarm State
                    xmlText.WriteStartElement("detail");
                    xmlText.WriteAttributeString("detailname", resMgr.GetString("SecurityPanelAlarmState"));
                    // Empty status strings are shown as "-", and the same holds for freeze, tamper
                    // and fault below.
                    xmlText.WriteElementString("detail_string", securityPanel.Status.SystemAlarm.Equals(string.Empty) ? "-" : securityPanel.Status.SystemAlarm);
                    xmlText.WriteEndElement();

                    //Freezing State
                    xmlText.WriteStartElement("detail");
                    xmlText.WriteAttributeString("detailname", resMgr.GetString("SecurityPanelFreezeState"));
                    xmlText.WriteElementString("detail_string", securityPanel.Status.SystemFreeze.Equals(string.Empty) ? "-" : securityPanel.Status.SystemFreeze);
                    xmlText.WriteEndElement();

                    //Tampering State
                    xmlText.WriteStartElement("detail");
                    xmlText.WriteAttributeString("detailname", resMgr.GetString("SecurityPanelTamperingState"));
                    xmlText.WriteElementString("detail_string", securityPanel.Status.SystemTamper.Equals(string.Empty) ? "-" : securityPanel.Status.SystemTamper);
                    xmlText.WriteEndElement();

                    //Fault in System
                    xmlText.WriteStartElement("detail");
                    xmlText.WriteAttributeString("detailname", resMgr.GetString("SecurityPanelFaultState"));
                    xmlText.WriteElementString("detail_string", securityPanel.Status.SystemFault.Equals(string.Empty) ? "-" : securityPanel.Status.SystemFault);
                    xmlText.WriteEndElement();

                    //Model
                    xmlText.WriteStartElement("detail");
                    xmlText.WriteAttributeString("detailname", resMgr.GetString("SecurityPanelModel"));
                    // The model comes from its own property, not from the XML.
                    xmlText.WriteElementString("detail_string", item.Properties[MODEL_PROPERTY_KEY]);
                    xmlText.WriteEndElement();

                    //Firmware Version
                    xmlText.WriteStartElement("detail");
                    xmlText.WriteAttributeString("detailname", resMgr.GetString("SecurityPanelFwVersion"));
                    xmlText.WriteElementString("detail_string", securityPanel.Config.FwVersion);
                    xmlText.WriteEndElement();

                    //Ip Address
                    xmlText.WriteStartElement("detail");
                    xmlText.WriteAttributeString("detailname", resMgr.GetString("lblIpAddress"));
                    xmlText.WriteElementString("detail_string", securityPanel.Config.IpAddress);
                    xmlText.WriteEndElement();

                    //TLS ?
                    xmlText.WriteStartElement("detail");
                    xmlText.WriteAttributeString("detailname", resMgr.GetString("lblProtocol"));
                    xmlText.WriteElementString("detail_string", securityPanel.Config.IsWSS ? "TLS" : "NO");
                    xmlText.WriteEndElement();
                }
            }
            xmlText.WriteEndElement();
            xmlText.WriteEndDocument();
            // Closing flushes the writer, so the stream holds the whole document before ToArray
            // reads it.
            xmlText.Close();

            return System.Text.Encoding.UTF8.GetString(memoryStream.ToArray());
        }

        /// <summary>
        /// Reads every item of this kind; the Smart Client gets all of them, and other environments
        /// get only items the user may access. The result is sorted by name.
        /// </summary>
        public override List<Item> GetItems()
        {
            var itemList = Configuration.Instance.GetItemConfigurations(KSDefinition.KSPluginId, null, SecurityPanelKind);
            var sortedItemList = new List<Item>();
            bool bIsSmartClient = EnvironmentManager.Instance.EnvironmentType.Equals(EnvironmentType.SmartClient);
            foreach (var item in itemList)
            {
                bool bAccessPermitted = true;
                if (!bIsSmartClient)
                    bAccessPermitted = item.IsAccessPermitted();
                if (bAccessPermitted)
                {
                    // Each returned item must hold a valid GUID string under MAP_ICON_ID_KEY, as
                    // written by InitSecurityPanel, or the Guid constructor throws.
                    item.MapIconKey = new Guid(item.Properties[MAP_ICON_ID_KEY]);
                    sortedItemList.Add(item);
                }
            }
            if (sortedItemList.Count > 0)
            {
                sortedItemList = sortedItemList.OrderBy(X => X.Name).ToList();
            }

            return sortedItemList;
        }

        public List<Item> GetEnabledItems()
        {
            // Enabled subset of GetItems, so it is access-filtered and sorted the same way.
            return GetItems().FindAll(X => X.Enabled);
        }

        /// <summary>
        /// Same filtering, icon setup and name sort as GetItems, limited to children of parentItem.
        /// </summary>
        public override List<Item> GetItems(Item parentItem)
        {
            var itemList = Configuration.Instance.GetItemConfigurations(KSDefinition.KSPluginId, parentItem, SecurityPanelKind);
            var sortedItemList = new List<Item>();
            bool bIsSmartClient = EnvironmentManager.Instance.EnvironmentType.Equals(EnvironmentType.SmartClient);
            foreach (var item in itemList)
            {
                bool bAccessPermitted = true;
                if (!bIsSmartClient)
                    bAccessPermitted = item.IsAccessPermitted();
                if (bAccessPermitted)
                {
                    item.MapIconKey = new Guid(item.Properties[MAP_ICON_ID_KEY]);
                    sortedItemList.Add(item);
                }
            }

            if (sortedItemList.Count > 0)
                sortedItemList = sortedItemList.OrderBy(X => X.Name).ToList();


            return sortedItemList;
        }

        /// <summary>
        /// Returns null when the object ID is unknown or when, outside the Smart Client, access is
        /// not permitted.
        /// </summary>
        public override Item GetItem(FQID fqid)
        {
            var item = Configuration.Instance.GetItemConfiguration(KSDefinition.KSPluginId, SecurityPanelKind, fqid.ObjectId);
            if (item == null)
            {
                return null;
            }
            var bIsSmartClient = EnvironmentManager.Instance.EnvironmentType.Equals(EnvironmentType.SmartClient);
            if (bIsSmartClient || (item.IsAccessPermitted()))
            {
                item.MapIconKey = new Guid(item.Properties[MAP_ICON_ID_KEY]);
                return item;
            }
            return null;
        }

        public override System.Collections.ObjectModel.Collection<EventGroup> GetKnownEventGroups(System.Globalization.CultureInfo culture)
        {
            string sCulture = culture.TwoLetterISOLanguageName.ToUpper();
            if (!sCulture.Equals("IT")) sCulture = "EN";
            ResourceManager resMgr = new ResourceManager("CalroVan.Languages.Lang_" + sCulture, Assembly.GetExecutingAssembly());
            // Sets the name on the shared KSDefinition.eventGroup, so the name stays in the
            // language of the last culture asked for.
            KSDefinition.eventGroup.Name = resMgr.GetString("PluginEventGroup");
            var eventGroups = new System.Collections.ObjectModel.Collection<EventGroup>();
            eventGroups.Add(KSDefinition.eventGroup);
            return eventGroups;
        }

        /// <summary>
        /// Publishes anomaly, communication and alarm event types in the plugin's event group, each
        /// with this kind as its only source kind; "it" cultures get Italian messages, all others
        /// English.
        /// </summary>
        public override System.Collections.ObjectModel.Collection<EventType> GetKnownEventTypes(System.Globalization.CultureInfo culture)
        {
            string sCulture = culture.TwoLetterISOLanguageName.ToUpper();
            if (!sCulture.Equals("IT")) sCulture = "EN";
            ResourceManager resMgr = new ResourceManager("CalroVan.Languages.Lang_" + sCulture, Assembly.GetExecutingAssembly());

            var eventAnomalies = new EventType()
            {
                GroupID = KSDefinition.EventGroupId,
                ID = SecurityPanelItemManager.IdAnomalyEvents,
                DefaultSourceKind = SecurityPanelKind,
                Message = resMgr.GetString("SecurityPanelAnomalyEvents"),
                SourceKinds = new List<Guid> { SecurityPanelKind }
            };
            var eventCommunication = new EventType()
            {
                GroupID = KSDefinition.EventGroupId,
                ID = SecurityPanelItemManager.IdCommsEvents,
                DefaultSourceKind = SecurityPanelKind,
                Message = resMgr.GetString("SecurityPanelCommsEvents"),
                SourceKinds = new List<Guid> { SecurityPanelKind }
            };
            var eventAlarms = new EventType()
            {
                GroupID = KSDefinition.EventGroupId,
                ID = SecurityPanelItemManager.IdAlarmEvents,
                DefaultSourceKind = SecurityPanelKind,
                Message = resMgr.GetString("SecurityPanelAlarmEvents"),
                SourceKinds = new List<Guid> { SecurityPanelKind }
            };

            var eventTypes = new System.Collections.ObjectModel.Collection<EventType>();
            eventTypes.Add(eventAnomalies);
            eventTypes.Add(eventCommunication);
            eventTypes.Add(eventAlarms);
            return eventTypes;
        }

        /// <summary>
        /// Maps an item to a state: null, unreadable data, no panel or offline gives Unknown;
        /// disabled gives Disabled; online with any non-empty freeze, fault or tamper string gives
        /// Starting; otherwise Running.
        /// </summary>
        public override OperationalState GetOperationalState(Item item)
        {
            try
            {
                if (item == null)
                    return OperationalState.Unknown;

                if (!item.Enabled)
                    return OperationalState.Disabled;

                SecuritySystem securitySystem = item.Properties[SYSTEM_DATA_KEY].FromXML<SecuritySystem>();
                if (securitySystem == null)
                    return OperationalState.Unknown;

                SecurityPanel securityPanel = securitySystem.Centrale;
                if (securityPanel == null)
                    return OperationalState.Unknown;

                if (!securityPanel.IsOnline)
                    return OperationalState.Unknown;

                // For example, an online panel with SystemFault "X" and the other two flags empty
                // returns Starting.
                if ((!securityPanel.Status.SystemFreeze.Equals(string.Empty)) || (!securityPanel.Status.SystemFault.Equals(string.Empty)) || (!securityPanel.Status.SystemTamper.Equals(string.Empty)))
                    return OperationalState.Starting;
            }
            catch (Exception ex)
            {
                // Any exception while reading the item is logged and reported as Unknown instead
                // of being thrown.
                Logger.Log(Logger.LogMsgType.Error, "Item \"" + item.Name + "\" - Error: " + ex.Message);
                return OperationalState.Unknown;
            }
            return OperationalState.Running;
        }
    }
}
