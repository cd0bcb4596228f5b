/*
 * Creates, stores, reads and deletes output items of the kind passed to the constructor, keeping
 * them in the platform configuration under the plugin id KSDefinition.KSPluginId. SaveItem is the
 * common write path: Init, ValidateAndSaveUserControl and outside callers use it, and it retries
 * once after a refresh and then notifies the event server. The readers attach a map icon parsed
 * from each item's MapIconID property and drop items the user may not access. Operational state
 * and the status tooltip are worked out from the parent panel's SystemData XML by finding the
 * output whose ItemID matches the item's ObjectId. The platform's detail control calls go through
 * _userControl and CurrentItem, which are set by the Generate, Fill, Clear and Release methods.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Xml;
using CalroVan.Extension;
using CalroVan.Common;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using VideoOS.Platform.Background;
using VideoOS.Platform.Data;
namespace CalroVan.Admin
{
    /// <summary>
    /// Item manager for output items; every configuration query uses the kind held in the static
    /// OutKind.
    /// </summary>
    public class OutItemManager : ItemManager
    {
        #region private data
        /// <summary>
        /// Detail control made by GenerateDetailUserControl and set back to null by
        /// ReleaseUserControl; each user of it checks for null first.
        /// </summary>
        private ChildrenItemsUserControl _userControl;
        /// <summary>
        /// Started in Init; its elapsed milliseconds since that start are what Init writes under
        /// LAST_REFRESH_KEY, so the values are relative to plugin start and not clock times.
        /// </summary>
        internal System.Diagnostics.Stopwatch Cronometro = new System.Diagnostics.Stopwatch();
        internal const string SYSTEM_ID_KEY = "SystemID";
        internal const string ID_PROPERTY_KEY = "KS_ID";
        internal const string MAP_ICON_ID_KEY = "MapIconID";
        internal const string LAST_REFRESH_KEY = "LastRefresh";
        /// <summary>
        /// Sixty seconds in milliseconds, the same unit as the stopwatch readings stored under
        /// LAST_REFRESH_KEY.
        /// </summary>
        internal const long LAST_REFRESH_TIMEOUT = 60000;
        /// <summary>
        /// Id of the single event type returned by GetKnownEventTypes.
        /// </summary>
        internal static Guid IdOutActivated = new Guid("D6C733EA-3151-4256-B972-B23F36B65C2C");
        /// <summary>
        /// Static and assigned by every constructor call, so the most recently built manager sets
        /// the kind that all instances use for queries, new items and event types.
        /// </summary>
        private static Guid OutKind;
        #endregion
        /// <summary>
        /// Assigned by the constructor, so it refers to the most recently built manager; null until
        /// one exists.
        /// </summary>
        public static OutItemManager Instance
        {
            get;
            internal set;
        } = null;
        public OutItemManager(Guid kind)
        {
            Instance = this;
            OutKind = kind;
        }

        /// <summary>
        /// Stamps each accessible output with the stopwatch reading right after it starts, so the
        /// stamps are close to zero.
        /// </summary>
        public override void Init()
        {
            // Switched back off in Close.
            EnvironmentManager.Instance.EnableConfigurationChangedService = true;
            this.Cronometro.Start();
            foreach (Item item in this.GetItems())
            {
                if (item.Properties.ContainsKey(LAST_REFRESH_KEY))
                {
                    // Items that already have the property are updated in memory only and are not
                    // saved.
                    item.Properties[LAST_REFRESH_KEY] = this.Cronometro.ElapsedMilliseconds.ToString();
                }
                else
                {
                    item.Properties.Add(LAST_REFRESH_KEY, this.Cronometro.ElapsedMilliseconds.ToString());

                    // Only items that lacked the property are saved, and each save also refreshes
                    // the configuration and raises ItemStatusChanged.
                    this.SaveItem(item);
                }
            }
        }
        public override void Close()
        {
            EnvironmentManager.Instance.EnableConfigurationChangedService = false;
        }
        /// <summary>
        /// Create a new output group item
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        public Item CreateGroupItem(Item parent)
        {
            Item item;
            // parent is dereferenced without a check, so it must be non-null here; the group gets
            // a new GUID on the master site, and ObjectIdString holds the same GUID as text.
            FQID fqid = new FQID();

            fqid.ServerId = EnvironmentManager.Instance.MasterSite.ServerId;
            fqid.Kind = OutKind;
            fqid.ObjectId = Guid.NewGuid();
            fqid.ParentId = parent.FQID.ObjectId;
            fqid.ObjectIdString = fqid.ObjectId.ToString();

            item = new Item(fqid, Helper.resMgr.GetString("OutGroupItemName"));
            // The item is only built; nothing is persisted until SaveItem is called with it.
            item.Properties.Add(KSDefinition.ITEM_GROUP_PROPERTY_KEY, "Output Group");

            return item;
        }
        /// <summary>
        /// Create a new Output Item
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="name"></param>
        /// <returns></returns>      
        public Item CreateItem(Item parent, string name)
        {
            // A null parent gives null instead of an item.
            if (parent == null)
            {
                return     null;
            }Item item;
                
            // An empty or null name falls back to the localized default: CreateItem(p, "") gets
            // the resource text, while CreateItem(p, "Gate") is named "Gate".
            string defaultOutName = Helper.resMgr.GetString("DefaultOutName");
            if (!String.IsNullOrEmpty(name))
            {
                defaultOutName = name;
            }

            FQID fqid = new FQID();
            fqid.ServerId = EnvironmentManager.Instance.MasterSite.ServerId;
            fqid.ObjectId = Guid.NewGuid();
            fqid.Kind = OutKind;
            // Marked as a leaf, whereas CreateGroupItem leaves the folder type at its default.
            fqid.FolderType = FolderType.No;
            fqid.ParentId = parent.FQID.ObjectId;
            fqid.ObjectIdString = fqid.ObjectId.ToString();

            item = new Item(fqid, defaultOutName);

            // The readers parse MAP_ICON_ID_KEY with new Guid, so that property must hold a GUID
            // string or GetItems and GetItem throw for this item.
            item.Properties.Add(SYSTEM_ID_KEY, SYSTEM_ID_KEY);
            item.Properties.Add(ID_PROPERTY_KEY, "OUT ID");
            item.Properties.Add(MAP_ICON_ID_KEY, KSDefinition.OutIconQuietID.ToString());

            // Returned unsaved, like the group item.
            return item;
        }
        
        /// <summary>
        /// Delete the given output item
        /// </summary>
        /// <param name="item"></param>
        public void DeleteOut(Item item)
        {
            if (item == null)
            {
                return;
            }
            // DeleteItem checks for null again and removes the item from configuration without a
            // refresh or status notification.
            this.DeleteItem(item);
        }

        #region ItemManager implementation
        /// <summary>
        /// Get the name of the item selected on the tree
        /// </summary>
        /// <returns></returns>
        public override string GetItemName()
        {
            // Gives the empty string when no detail control exists; ValidateAndSaveUserControl
            // uses this value as the new item name.
            if (_userControl != null)
            {
                return _userControl.ItemName;
            }
            return string.Empty;
        }
        /// <summary>
        /// Sets the name of the item selected on the tree
        /// </summary>
        /// <param name="name"></param>
        public override void SetItemName(string name)
        {
            if (_userControl != null)
            {
                _userControl.ItemName = name;
            }
        }
        /// <summary>
        /// Save the output item on the configuration DB
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool SaveItem(Item item)
        {
            if (item == null)
            {
                return false;
            }

            // StackFrame(1) adds the calling method's name to the log line, for example Init or
            // ValidateAndSaveUserControl.
            Logger.Log(Logger.LogMsgType.Info, $"Saving Output \"{item.Name}\" (called by {new System.Diagnostics.StackFrame(1).GetMethod().Name})");

            bool bSave = true;
            // If the first save throws, the configuration for the item's kind is refreshed and the
            // save is tried once more; only a second failure logs an error, may show a warning and
            // returns false.
            try
            {
                Configuration.Instance.SaveItemConfiguration(KSDefinition.KSPluginId, item);
            }
            catch (Exception)
            {
                try
                {
                    Configuration.Instance.RefreshConfiguration(item.FQID.Kind);
                    Configuration.Instance.SaveItemConfiguration(KSDefinition.KSPluginId, item);
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogMsgType.Error, "Unable to Save Item \"" + item.Name + $"\" - Error: {ex.Message}");

                    // The warning box appears only in the Smart Client; other environment types
                    // get only the log entry.
                    if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.SmartClient)
                    {
                        System.Windows.Forms.MessageBox.Show(Helper.resMgr.GetString("msgResetConfig"),
                                                            "VALSANO - lares 4.0",
                                                            System.Windows.Forms.MessageBoxButtons.OK,
                                                            System.Windows.Forms.MessageBoxIcon.Warning);
                    }
                    bSave = false;
                }
            }
            finally
            {
                // The finally block runs after both success and failure, so OutKind is refreshed
                // and the event server is told of a status change even when nothing was saved; an
                // exception thrown here would propagate to the caller.
                Configuration.Instance.RefreshConfiguration(OutKind);
                EventServerControl.Instance.ItemStatusChanged(item);
            }

            return bSave;
        }
        /// <summary>
        /// Delete item from configuration
        /// </summary>
        /// <param name="item"></param>
        public override void DeleteItem(Item item)
        {
            if (item == null)
            {
                return;
            }
            // Unlike SaveItem, there is no refresh, notification or exception handling here.
            Configuration.Instance.DeleteItemConfiguration(KSDefinition.KSPluginId, item);
        }
        /// <summary>
        /// Retrieve the output items saved in the configuration of the execution user
        /// </summary>
        /// <returns></returns>
        public override List<Item> GetItems()
        {
            // Unlike GetItems(Item), the access check here is applied in every environment, Task
            // Agent included.
            var items = Configuration.Instance.GetItemConfigurations(KSDefinition.KSPluginId, null, OutKind);

            List<Item> list = new List<Item>();
            foreach (Item item in items)
            {
                if (item.IsAccessPermitted())
                {
                    // A missing MapIconID property or a value that is not a GUID throws and stops
                    // the whole listing.
                    item.MapIconKey = new Guid(item.Properties[MAP_ICON_ID_KEY]);
                    list.Add(item);
                }
            }
            // Sorted by Name with the default string comparison; the count check only skips
            // sorting an empty list.
            if (list.Count > 0)
                list = list.OrderBy<Item, string>(X => X.Name).ToList<Item>();

            return list;
        }
        /// <summary>
        /// Retrieve only the output items saved in the configuration with the given parent
        /// </summary>
        /// <param name="parentItem"></param>
        /// <returns></returns>
        public override List<Item> GetItems(Item parentItem)
        {
            var items = Configuration.Instance.GetItemConfigurations(KSDefinition.KSPluginId, parentItem, OutKind);

            List<Item> list = new List<Item>();

            // In the Task Agent environment every item is returned without an access check;
            // elsewhere only permitted items are returned.
            bool isTaskAgentEnv = EnvironmentManager.Instance.EnvironmentType.Equals(EnvironmentType.TaskAgent);

            foreach (Item item in items)
            {
                bool hasAccess = true;
                if (!isTaskAgentEnv)
                    hasAccess = item.IsAccessPermitted();

                if (hasAccess)
                {
                    item.MapIconKey = new Guid(item.Properties[MAP_ICON_ID_KEY]);
                    list.Add(item);
                }
            }
            if (list.Count > 0)
                list = list.OrderBy<Item, string>(X => X.Name).ToList<Item>();

            return list;
        }
        /// <summary>
        /// Retrieve one Output by means of fqid
        /// </summary>
        /// <param name="fqid"></param>
        /// <returns></returns>
        public override Item GetItem(FQID fqid)
        {
            // Only fqid.ObjectId is used; the kind is always OutKind, whatever kind fqid carries.
            Item item = Configuration.Instance.GetItemConfiguration(KSDefinition.KSPluginId, OutKind, fqid.ObjectId);
            if (item == null)
            {
                return null;
            }

            bool hasAccess = true;
            if (!EnvironmentManager.Instance.EnvironmentType.Equals(EnvironmentType.TaskAgent))
                hasAccess = item.IsAccessPermitted();

            // An item the user may not access comes back as null, the same result as an item that
            // does not exist.
            if (hasAccess)
            {
                item.MapIconKey = new Guid(item.Properties[MAP_ICON_ID_KEY]);
                return item;
            }
            return null;
        }
        /// <summary>
        /// Builds the known event groups collection
        /// Called by XProtect platform
        /// </summary>
        /// <param name="culture"></param>
        /// <returns></returns>
        public override Collection<EventGroup> GetKnownEventGroups(CultureInfo culture)
        {
            // Localizer
            var language = culture.TwoLetterISOLanguageName.ToUpper();
            // Only Italian has its own resource set, and every other culture falls back to
            // English. For example, "de-DE" gives "DE", which becomes "EN", and the lookup uses
            // "CalroVan.Languages.Lang_EN".
            if (!language.Equals("IT"))
            {
                language = "EN";
            }

            // Gives the base name Lang_IT or Lang_EN, which is resolved in this assembly.
            ResourceManager resourceManager = new ResourceManager("CalroVan.Languages.Lang_" + language, Assembly.GetExecutingAssembly());

            // Sets the name on the shared KSDefinition.eventGroup object, so the culture of the
            // latest call decides the name every holder of that object sees.
            KSDefinition.eventGroup.Name = resourceManager.GetString("PluginEventGroup");
            return new Collection<EventGroup>()
            {
                KSDefinition.eventGroup
            };
        }
        /// <summary>
        /// Builds the known event types collection
        /// Called by XProtect platform
        /// </summary>
        /// <param name="culture"></param>
        /// <returns></returns>
        public override Collection<EventType> GetKnownEventTypes(CultureInfo culture)
        {
            // Localizer
            var language = culture.TwoLetterISOLanguageName.ToUpper();
            // The same IT or EN fallback as in GetKnownEventGroups: "it-CH" uses Lang_IT, and
            // "fr-FR" uses Lang_EN.
            if (!language.Equals("IT"))
            {
                language = "EN";
            }

            ResourceManager resourceManager = new ResourceManager("CalroVan.Languages.Lang_" + language, Assembly.GetExecutingAssembly());

            return new Collection<EventType>()
            {
                //------------------ OUT EVENTS ------------------        
                new EventType
                {
                    // A single output activation event type, filed in the plugin's event group,
                    // with output items as both its default and its only source kind.
                    GroupID = KSDefinition.EventGroupId,
                    ID = IdOutActivated,
                    DefaultSourceKind = OutKind,
                    Message = resourceManager.GetString("OutActivationEvents"),
                    SourceKinds =new List<Guid>
                    {
                        OutKind
                    }
                }

            };
        }
        /// <summary>
        /// Retrieve the item status
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public override OperationalState GetOperationalState(Item item)
        {
            // Checks run in this order: a null item is Unknown, a disabled item is Disabled, a
            // missing parent is Unknown, a disabled parent is Disabled, SystemData that gives no
            // SecuritySystem is Unknown, and no matching entry in ElencoUscite is Unknown; in
            // every other case the result is Running, and the output's own status is not read.
            try
            {
                //Controlli preliminari
                if (item == null) return OperationalState.Unknown;
                if (!item.Enabled) return OperationalState.Disabled;
                Item securityPanel = item.GetParent();
                //Controlli preliminari
                if (securityPanel == null) return OperationalState.Unknown; //Parent non trovato
                if (!securityPanel.Enabled) return OperationalState.Disabled;//Parent in stato di disable

                // A missing SystemData key throws, and the catch block turns that into Unknown.
                SecuritySystem mySystemData = securityPanel.Properties["SystemData"].FromXML<SecuritySystem>();
                if (mySystemData == null) return OperationalState.Unknown; //Dati Sistema non disponibili
                Output myOutObject = mySystemData.ElencoUscite.Find(X => X.ItemID.Equals(item.FQID.ObjectId));
                if (myOutObject == null) return OperationalState.Unknown;

                return OperationalState.Running;
            }
            catch (Exception ex)
            {
                // Any exception is logged with the item name and reported as Unknown.
                Logger.Log(Logger.LogMsgType.Error, "Item \"" + item.Name + $"\" - Error: {ex.Message}");
                return OperationalState.Unknown;
            }
        }
        /// <summary>
        /// Retrieve the item status tooltip
        /// </summary>
        /// <param name="item"></param>
        /// <param name="language"></param>
        /// <returns></returns>
        public override string GetItemStatusDetails(Item item, string language)
        {
            // Builds a details element that carries the language attribute and holds one detail
            // element per row, each with a detailname attribute and a detail_string child, and
            // returns it as UTF-8 text.
            MemoryStream memoryStream = new MemoryStream();
            XmlTextWriter output = new XmlTextWriter(memoryStream, null) { Formatting = Formatting.None };

            output.WriteStartDocument();
            output.WriteStartElement("details");
            output.WriteAttributeString("language", language);

            // The first two characters choose the resources: "it-IT" gives IT, and "de-DE" gives
            // EN.
            var lang = language.Substring(0, 2).ToUpper();
            if (!lang.Equals("IT"))
            {
                lang = "EN";
            }

            ResourceManager resourceManager = new ResourceManager("CalroVan.Languages.Lang_" + lang, Assembly.GetExecutingAssembly());

            bool itemEnabled = item.Enabled;
            Item parent = item.GetParent();
            // A missing parent counts as disabled, so the status row shows the parent-disabled
            // text.
            bool parentEnabled = (parent != null) ? parent.Enabled : false;

            output.WriteStartElement("detail");
            output.WriteAttributeString("detailname", resourceManager.GetString("txtOutName"));
            output.WriteElementString("detail_string", item.Name);
            output.WriteEndElement();

            // When either is disabled, one status row gives the reason, and the parent comes
            // first: with both disabled, the parent text is shown.
            if (!parentEnabled || !itemEnabled)
            {
                output.WriteStartElement("detail");
                output.WriteAttributeString("detailname", resourceManager.GetString("lblComponentStatus"));
                if (!parentEnabled)
                {
                    output.WriteElementString("detail_string", resourceManager.GetString("txtParentComponentDisabled"));
                }
                else
                {
                    output.WriteElementString("detail_string", (itemEnabled ? resourceManager.GetString("txtComponentStatusEnabled") : resourceManager.GetString("txtComponentStatusDisabled")));
                }
                output.WriteEndElement();
            }

            // Only when both are enabled does the tooltip list the panel name and, if the output
            // is found in the parent's data, its operational state, partition mask and category.
            if (parentEnabled && itemEnabled)
            {
                if (parent != null)
                {
                    output.WriteStartElement("detail");
                    output.WriteAttributeString("detailname", resourceManager.GetString("DefaultSecurityPanelName"));
                    output.WriteElementString("detail_string", parent.Name);
                    output.WriteEndElement();
                }

                SecuritySystem mySystemData = item.GetParent().Properties["SystemData"].FromXML<SecuritySystem>();
                // If SystemData gives no SecuritySystem, the null-conditional leaves myOutObject
                // null and those three rows are left out.
                Output myOutObject = mySystemData?.ElencoUscite.Find(X => X.ItemID.Equals(item.FQID.ObjectId));
                if (myOutObject != null)
                {
                    output.WriteStartElement("detail");
                    output.WriteAttributeString("detailname", resourceManager.GetString("txtOperationalState"));
                    output.WriteElementString("detail_string", myOutObject.Status.OperativeStatus);
                    output.WriteEndElement();

                    output.WriteStartElement("detail");
                    output.WriteAttributeString("detailname", resourceManager.GetString("gvHeaderPartitionMask"));
                    output.WriteElementString("detail_string", myOutObject.Config.PartitionMask);
                    output.WriteEndElement();


                    output.WriteStartElement("detail");
                    output.WriteAttributeString("detailname", resourceManager.GetString("gvHeaderCategory"));
                    output.WriteElementString("detail_string", myOutObject.Config.Category);
                    output.WriteEndElement();

                }
            }
            output.WriteEndElement();
            output.WriteEndDocument();
            // Close flushes the writer into memoryStream, so it must come before ToArray, or the
            // string would be cut short.
            output.Close();
            return Encoding.UTF8.GetString(memoryStream.ToArray());
        }
        /// <summary>
        /// Retrieve command validation state
        /// </summary>
        /// <param name="command">Command to be valited</param>
        /// <returns></returns>
        public override bool IsContextMenuValid(string command)
        {
            // Only the exact, case-sensitive "DELETE" is refused, so "delete" or any other command
            // is allowed.
            if (command.Equals("DELETE"))
                return false;
            return true;
        }
        /// <summary>
        /// Create a new UserControl to display selected item properties
        /// </summary>
        /// <returns></returns>
        public override System.Windows.Forms.UserControl GenerateDetailUserControl()
        {
            // Each call makes a new control and subscribes the change handler, which
            // ReleaseUserControl removes again.
            _userControl = new ChildrenItemsUserControl();
            _userControl.ConfigurationChangedByUser += new EventHandler(ConfigurationChangedByUserHandler);
            return _userControl;
        }
        /// <summary>
        /// Create a new UserControl to display general info
        /// </summary>
        /// <returns></returns>
        public override ItemNodeUserControl GenerateOverviewUserControl()
        {
            SecurityPanelHelpPage securityPanelHelpPageUserControl = new SecurityPanelHelpPage();
            // The help message is a format string that receives the localized group name.
            securityPanelHelpPageUserControl.helpText = string.Format(Helper.resMgr.GetString("ChildrenItemsHelpPageMessage"), Helper.resMgr.GetString("OutGroupItemName"));
            return new VideoOS.Platform.UI.HelpUserControl(KSDefinition.PluginImage,
                Helper.resMgr.GetString("OutGroupItemName"), securityPanelHelpPageUserControl);
        }
        /// <summary>
        /// Release the selected UserControl
        /// </summary>
        public override void ReleaseUserControl()
        {
            if (_userControl != null)
            {
                // Removing the handler with a new delegate works because delegates compare equal
                // by target and method.
                _userControl.ConfigurationChangedByUser -= new EventHandler(ConfigurationChangedByUserHandler);
                _userControl.Close();
                _userControl = null;
            }
        }
        /// <summary>
        /// Clear all the UserControl contents
        /// </summary>
        public override void ClearUserControl()
        {
            // With CurrentItem cleared, ValidateAndSaveUserControl returns false until
            // FillUserControl sets an item again.
            CurrentItem = null;
            if (_userControl != null)
            {
                _userControl.ClearContent();
            }
        }
        /// <summary>
        /// Fill the UserControl contents with the given output values
        /// </summary>
        /// <param name="item"></param>
        public override void FillUserControl(Item item)
        {
            // This is the item that ValidateAndSaveUserControl later renames and saves.
            CurrentItem = item;
            if (_userControl != null)
            {
                _userControl.FillContent(item);
            }
        }
        /// <summary>
        /// Validate and save the given output
        /// </summary>
        /// <returns></returns>
        public override bool ValidateAndSaveUserControl()
        {
            // Steps run in order: take the name from the control, save the output, stamp and save
            // the parent, write the audit entry, then refill the control; if the output save
            // fails, none of the later steps run.
            if (CurrentItem == null)
            {
                return false;
            }
            CurrentItem.Name = GetItemName();
            if (!this.SaveItem(CurrentItem))
                return false;

            //To force Client refresh
            var parent = CurrentItem.GetParent();
            // The parent is used without a null check, so the output must have a parent; saving it
            // with a new LastUpdate makes clients reload the panel.
            parent.Properties["LastUpdate"] = Helper.GetCurrentDateTime();
            SecurityPanelItemManager.Instance.SaveItem(parent);
            // The audit entry is written only after both saves have been attempted.
            AuditLogManager.ItemEnableStateChange(CurrentItem);

            if (_userControl != null)
            {
                // Refilling shows the saved state of the item in the control.
                _userControl.FillContent(CurrentItem);
            }
            return true;
        }
        #endregion
    }
}
