/*
 * Keeps panel scenarios as plug-in configuration items of the kind given to the constructor and
 * answers the host's item-manager calls for them. Items are built unsaved by CreateItem or
 * CreateGroupItem and stored through SaveItem, which retries once after a configuration refresh
 * and always ends with a refresh and a status notification. Every read fills MapIconKey from the
 * MapIconID property and filters by access permission, except that per-panel and single reads skip
 * the check in the TaskAgent environment. Operational state and the status tooltip XML are derived
 * from the parent panel's enabled flag and its SystemData scenario list. The detail control made
 * by GenerateDetailUserControl carries the edited name, which ValidateAndSaveUserControl writes
 * back before stamping and saving the parent panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Xml;
using CalroVan.Extension;
using CalroVan.Common;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using VideoOS.Platform.Background;
using VideoOS.Platform.UI;

namespace CalroVan.Admin
{
    /// <summary>
    /// Item manager for panel scenarios. Scenario items are created by the configuration download
    /// (ItemUpdate.Scenario); a scenario has no status, only the execute command.
    /// </summary>
    public class ScenarioItemManager : ItemManager
    {
        #region private data
        /// <summary>
        /// The one detail control last generated; the name accessors and Fill/Clear go to it. It is
        /// null before GenerateDetailUserControl and after ReleaseUserControl.
        /// </summary>
        private ChildrenItemsUserControl _userControl;
        /// <summary>
        /// Started in Init, so LastRefresh values are milliseconds since Init, not clock times.
        /// </summary>
        internal Stopwatch Cronometro = new Stopwatch();
        internal const string SYSTEM_ID_KEY = "SystemID";
        internal const string ID_PROPERTY_KEY = "KS_ID";
        internal const string MAP_ICON_ID_KEY = "MapIconID";
        internal const string LAST_REFRESH_KEY = "LastRefresh";
        /// <summary>
        /// Static and overwritten by each constructed instance, as Instance is.
        /// </summary>
        private static Guid ScenarioKind;
        #endregion

        public static ScenarioItemManager Instance { get; internal set; } = null;

        public ScenarioItemManager(Guid kind)
        {
            // Both statics are replaced by every construction, so the last instance's kind is the
            // one all scenario lookups and new FQIDs use.
            Instance = this;
            ScenarioKind = kind;
        }

        /// <summary>
        /// Stamps every scenario with the stopwatch time. Only items lacking the key are saved.
        /// </summary>
        public override void Init()
        {
            EnvironmentManager.Instance.EnableConfigurationChangedService = true;
            Cronometro.Start();
            // Items that already have LastRefresh are updated in memory only. Only those that gain
            // the key are saved, each through SaveItem with its refresh and status notification.
            foreach (Item item in GetItems())
            {
                if (item.Properties.ContainsKey(LAST_REFRESH_KEY))
                {
                    item.Properties[LAST_REFRESH_KEY] = Cronometro.ElapsedMilliseconds.ToString();
                }
                else
                {
                    item.Properties.Add(LAST_REFRESH_KEY, Cronometro.ElapsedMilliseconds.ToString());
                    SaveItem(item);
                }
            }
        }

        public override void Close()
        {
            // Turns the configuration-changed service back off after Init turned it on.
            EnvironmentManager.Instance.EnableConfigurationChangedService = false;
        }

        /// <summary>
        /// Create the scenario group item shown under a panel. It is not saved.
        /// </summary>
        public Item CreateGroupItem(Item parent)
        {
            // FolderType is left at its default here, unlike CreateItem, and the item carries the
            // group property instead of the scenario properties.
            FQID fqid = new FQID()
            {
                ServerId = EnvironmentManager.Instance.MasterSite.ServerId,
                Kind = ScenarioKind,
                ObjectId = Guid.NewGuid(),
                ParentId = parent.FQID.ObjectId
            };
            fqid.ObjectIdString = fqid.ObjectId.ToString();

            Item item = new Item(fqid, Helper.resMgr.GetString("ScenarioGroupItemName"));
            item.Properties.Add(KSDefinition.ITEM_GROUP_PROPERTY_KEY, "Scenario Group");

            return item;
        }

        /// <summary>
        /// Create a new scenario item under the given panel. Returns null for a null parent. The
        /// item is not saved: the caller fills SystemID and KS_ID and calls SaveItem.
        /// </summary>
        public Item CreateItem(Item parent, string name)
        {
            if (parent == null)
            {
                return null;
            }

            // A null or empty name falls back to the localized default scenario name.
            string itemName = Helper.resMgr.GetString("DefaultScenarioName");
            if (!String.IsNullOrEmpty(name))
            {
                itemName = name;
            }

            FQID fqid = new FQID()
            {
                ServerId = EnvironmentManager.Instance.MasterSite.ServerId,
                ObjectId = Guid.NewGuid(),
                Kind = ScenarioKind,
                FolderType = FolderType.No,
                ParentId = parent.FQID.ObjectId
            };
            fqid.ObjectIdString = fqid.ObjectId.ToString();

            Item item = new Item(fqid, itemName);

            // MapIconID must hold a Guid string: GetItems and GetItem parse it.
            item.Properties.Add(SYSTEM_ID_KEY, SYSTEM_ID_KEY);
            item.Properties.Add(ID_PROPERTY_KEY, "Scenario ID");
            item.Properties.Add(MAP_ICON_ID_KEY, KSDefinition.ScenarioIconQuietID.ToString());

            return item;
        }

        #region ItemManager implementation
        public override string GetItemName()
        {
            // Without a detail control the name reads as empty, and SetItemName is ignored.
            if (_userControl != null)
            {
                return _userControl.ItemName;
            }
            return string.Empty;
        }

        public override void SetItemName(string name)
        {
            if (_userControl != null)
            {
                _userControl.ItemName = name;
            }
        }

        /// <summary>
        /// Save the scenario item. A failed save is retried once after refreshing the
        /// configuration; false is returned for a null item or a second failure.
        /// </summary>
        public bool SaveItem(Item item)
        {
            if (item == null)
            {
                return false;
            }

            // StackFrame(1) puts the calling method's name in the log, for example Init or
            // ValidateAndSaveUserControl.
            Logger.Log(Logger.LogMsgType.Info, "Saving Scenario \"" + item.Name + "\" (called by " + new StackFrame(1).GetMethod().Name + ")");

            bool bSave = true;
            try
            {
                Configuration.Instance.SaveItemConfiguration(KSDefinition.KSPluginId, item);
            }
            catch (Exception)
            {
                try
                {
                    // The second attempt runs after reloading the configuration of the item's
                    // kind; only its failure is logged and turned into false.
                    Configuration.Instance.RefreshConfiguration(item.FQID.Kind);
                    Configuration.Instance.SaveItemConfiguration(KSDefinition.KSPluginId, item);
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogMsgType.Error, "Unable to Save Item \"" + item.Name + "\" - Error: " + ex.Message);

                    // The warning box appears only in the SmartClient environment; elsewhere the
                    // failure is only logged.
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
                // Runs on success and failure alike: the scenario kind's configuration is reloaded
                // and the item's status change is reported.
                Configuration.Instance.RefreshConfiguration(ScenarioKind);
                EventServerControl.Instance.ItemStatusChanged(item);
            }

            return bSave;
        }

        public override void DeleteItem(Item item)
        {
            if (item == null)
            {
                return;
            }
            // A null item is ignored; otherwise the configuration is deleted without the refresh
            // or status notification that SaveItem does.
            Configuration.Instance.DeleteItemConfiguration(KSDefinition.KSPluginId, item);
        }

        /// <summary>
        /// Permitted scenario items of every panel, sorted by name.
        /// </summary>
        public override List<Item> GetItems()
        {
            // A null parent asks for scenarios under every panel.
            var items = Configuration.Instance.GetItemConfigurations(KSDefinition.KSPluginId, null, ScenarioKind);

            List<Item> list = new List<Item>();
            foreach (Item item in items)
            {
                if (item.IsAccessPermitted())
                {
                    // Every returned item must hold a Guid string under MapIconID; a missing key
                    // or a bad value makes the whole call throw.
                    item.MapIconKey = new Guid(item.Properties[MAP_ICON_ID_KEY]);
                    list.Add(item);
                }
            }
            // Sorted by Name with the default string comparer; an empty list is returned as is.
            if (list.Count > 0)
                list = list.OrderBy(X => X.Name).ToList();

            return list;
        }

        /// <summary>
        /// Scenario items of the given panel, sorted by name. The Task Agent skips the permission
        /// check.
        /// </summary>
        public override List<Item> GetItems(Item parentItem)
        {
            var items = Configuration.Instance.GetItemConfigurations(KSDefinition.KSPluginId, parentItem, ScenarioKind);

            List<Item> list = new List<Item>();
            // In the TaskAgent environment every scenario of the panel is returned without the
            // permission check.
            bool isTaskAgentEnv = EnvironmentManager.Instance.EnvironmentType.Equals(EnvironmentType.TaskAgent);

            foreach (Item item in items)
            {
                if (isTaskAgentEnv || item.IsAccessPermitted())
                {
                    item.MapIconKey = new Guid(item.Properties[MAP_ICON_ID_KEY]);
                    list.Add(item);
                }
            }
            if (list.Count > 0)
                list = list.OrderBy(X => X.Name).ToList();

            return list;
        }

        /// <summary>
        /// Null when the item does not exist or access is denied.
        /// </summary>
        public override Item GetItem(FQID fqid)
        {
            // Looked up by ObjectId under the scenario kind only; the other FQID fields are not
            // used.
            Item item = Configuration.Instance.GetItemConfiguration(KSDefinition.KSPluginId, ScenarioKind, fqid.ObjectId);
            if (item == null)
            {
                return null;
            }

            // Null comes back both for an unknown ObjectId and for a denied item outside
            // TaskAgent, so callers cannot tell the two apart.
            if (EnvironmentManager.Instance.EnvironmentType.Equals(EnvironmentType.TaskAgent) || item.IsAccessPermitted())
            {
                item.MapIconKey = new Guid(item.Properties[MAP_ICON_ID_KEY]);
                return item;
            }
            return null;
        }

        /// <summary>
        /// A scenario has no status: it is Running when it and its panel are enabled and the
        /// panel's SystemData lists it.
        /// </summary>
        public override OperationalState GetOperationalState(Item item)
        {
            try
            {
                // Checks run in order and the first that decides wins. For example, an enabled
                // scenario under a disabled panel is Disabled, and one whose panel's SystemData
                // does not list its ObjectId is Unknown.
                if (item == null) return OperationalState.Unknown;
                if (!item.Enabled) return OperationalState.Disabled;
                Item securityPanel = item.GetParent();
                if (securityPanel == null) return OperationalState.Unknown;
                if (!securityPanel.Enabled) return OperationalState.Disabled;

                // A missing SystemData property throws and ends as Unknown through the catch
                // below.
                SecuritySystem systemData = securityPanel.Properties["SystemData"].FromXML<SecuritySystem>();
                if (systemData == null) return OperationalState.Unknown;
                Scenario scenario = systemData.ElencoScenari.Find(X => X.ItemID.Equals(item.FQID.ObjectId));
                if (scenario == null) return OperationalState.Unknown;

                return OperationalState.Running;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogMsgType.Error, "Item \"" + item.Name + "\" - Error: " + ex.Message);
                return OperationalState.Unknown;
            }
        }

        /// <summary>
        /// Status tooltip: name, component status when something is disabled, otherwise panel
        /// name and the scenario configuration.
        /// </summary>
        public override string GetItemStatusDetails(Item item, string language)
        {
            MemoryStream memoryStream = new MemoryStream();
            // A null encoding makes the writer produce UTF-8, which the last line decodes back
            // into the returned string.
            XmlTextWriter output = new XmlTextWriter(memoryStream, null) { Formatting = Formatting.None };

            output.WriteStartDocument();
            output.WriteStartElement("details");
            output.WriteAttributeString("language", language);

            // The first two letters choose the resource set: "it-IT" gives IT, and any other
            // language, such as "de", falls back to EN. The language must have at least two
            // characters.
            var lang = language.Substring(0, 2).ToUpper();
            if (!lang.Equals("IT"))
            {
                lang = "EN";
            }

            ResourceManager resourceManager = new ResourceManager("CalroVan.Languages.Lang_" + lang, Assembly.GetExecutingAssembly());

            bool itemEnabled = item.Enabled;
            Item parent = item.GetParent();
            // A missing parent counts as disabled, so the panel-name branch below always has a
            // parent.
            bool parentEnabled = (parent != null) ? parent.Enabled : false;

            output.WriteStartElement("detail");
            output.WriteAttributeString("detailname", resourceManager.GetString("txtScenarioName"));
            output.WriteElementString("detail_string", item.Name);
            output.WriteEndElement();

            // A disabled panel is reported ahead of a disabled scenario. Only when both are
            // enabled are the panel name and the configuration rows written.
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
                    output.WriteElementString("detail_string", resourceManager.GetString("txtComponentStatusDisabled"));
                }
                output.WriteEndElement();
            }
            else
            {
                output.WriteStartElement("detail");
                output.WriteAttributeString("detailname", resourceManager.GetString("DefaultSecurityPanelName"));
                output.WriteElementString("detail_string", parent.Name);
                output.WriteEndElement();

                SecuritySystem systemData = parent.Properties["SystemData"].FromXML<SecuritySystem>();
                Scenario scenario = systemData?.ElencoScenari.Find(X => X.ItemID.Equals(item.FQID.ObjectId));
                // The ID, partition mask and actions rows appear only when the panel's SystemData
                // lists this scenario.
                if (scenario != null)
                {
                    output.WriteStartElement("detail");
                    output.WriteAttributeString("detailname", "ID");
                    output.WriteElementString("detail_string", scenario.Config.KS_ID);
                    output.WriteEndElement();

                    output.WriteStartElement("detail");
                    output.WriteAttributeString("detailname", resourceManager.GetString("gvHeaderPartitionMask"));
                    output.WriteElementString("detail_string", scenario.Config.PartitionMask);
                    output.WriteEndElement();

                    output.WriteStartElement("detail");
                    output.WriteAttributeString("detailname", resourceManager.GetString("gvHeaderActions"));
                    output.WriteElementString("detail_string", scenario.Config.Actions);
                    output.WriteEndElement();
                }
            }
            output.WriteEndElement();
            output.WriteEndDocument();
            output.Close();
            return Encoding.UTF8.GetString(memoryStream.ToArray());
        }

        /// <summary>
        /// Scenarios are created and removed by the configuration download, so DELETE is hidden.
        /// </summary>
        public override bool IsContextMenuValid(string command)
        {
            // Exact, case-sensitive match: only "DELETE" is refused, and every other command is
            // allowed.
            if (command.Equals("DELETE"))
                return false;
            return true;
        }

        public override System.Windows.Forms.UserControl GenerateDetailUserControl()
        {
            // A new control is made on each call and subscribed to ConfigurationChangedByUser;
            // ReleaseUserControl undoes both.
            _userControl = new ChildrenItemsUserControl();
            _userControl.ConfigurationChangedByUser += ConfigurationChangedByUserHandler;
            return _userControl;
        }

        public override ItemNodeUserControl GenerateOverviewUserControl()
        {
            SecurityPanelHelpPage helpPage = new SecurityPanelHelpPage()
            {
                helpText = string.Format(Helper.resMgr.GetString("ChildrenItemsHelpPageMessage"), Helper.resMgr.GetString("ScenarioGroupItemName"))
            };
            return new HelpUserControl(KSDefinition.PluginImage, Helper.resMgr.GetString("ScenarioGroupItemName"), helpPage);
        }

        public override void ReleaseUserControl()
        {
            if (_userControl != null)
            {
                // Unsubscribed before closing so the handler is no longer attached to the closed
                // control. Nulling the field makes the name accessors return empty.
                _userControl.ConfigurationChangedByUser -= ConfigurationChangedByUserHandler;
                _userControl.Close();
                _userControl = null;
            }
        }

        public override void ClearUserControl()
        {
            CurrentItem = null;
            if (_userControl != null)
            {
                _userControl.ClearContent();
            }
        }

        public override void FillUserControl(Item item)
        {
            // CurrentItem is kept even without a control, since ValidateAndSaveUserControl saves
            // it.
            CurrentItem = item;
            if (_userControl != null)
            {
                _userControl.FillContent(item);
            }
        }

        /// <summary>
        /// Saves the name and enabled state edited in the control, then stamps and saves the
        /// parent panel so that clients notice the change.
        /// </summary>
        public override bool ValidateAndSaveUserControl()
        {
            if (CurrentItem == null)
            {
                return false;
            }
            // The scenario is saved first. The panel is stamped and saved, and the audit entry
            // written, only if that save succeeded.
            CurrentItem.Name = GetItemName();
            if (!SaveItem(CurrentItem))
                return false;

            Item parent = CurrentItem.GetParent();
            // The panel is stamped with Helper's current date-time and saved through
            // SecurityPanelItemManager's instance.
            parent.Properties["LastUpdate"] = Helper.GetCurrentDateTime();
            SecurityPanelItemManager.Instance.SaveItem(parent);
            AuditLogManager.ItemEnableStateChange(CurrentItem);

            if (_userControl != null)
            {
                // The control is refilled from the saved item so it shows what was stored.
                _userControl.FillContent(CurrentItem);
            }
            return true;
        }
        #endregion
    }
}
