/*
 * Defines the plugin's entry point for the VideoOS.Platform host: shared identifiers, icon tables,
 * message and command strings, and per-kind context menus that other classes read statically. Init
 * builds the item tree under a single security-panel node. It registers background, workspace,
 * toolbar or options plugins depending on the host environment, and gates the client environments
 * on a license. For the smart client, SendEventServerRequest opens the server messaging channel
 * and registers a listener for replies. It then posts a request as an analytics event, and
 * incoming replies are shown to the user before the trees are refreshed. Close undoes these steps
 * per environment.
 */
using CalroVan.Admin;
using CalroVan.Background;
using CalroVan.Client;
using CalroVan.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using VideoOS.Platform.Background;
using VideoOS.Platform.Client;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;

namespace CalroVan
{
    /// <summary>
    /// Static members are read by the rest of the plugin as shared definitions, so the localized
    /// names written into them by Init are seen by all later readers in the same process.
    /// </summary>
    public class KSDefinition : PluginDefinition
    {
        /// <summary>
        /// Key looked up in each configuration dictionary returned by
        /// PluginConfiguration.ReadAppConfig during Init.
        /// </summary>
        internal const string DEBUG_MSG_KEY = "ShowDebugMessages";
        /// <summary>
        /// Stays false unless Init finds DEBUG_MSG_KEY with a value equal to "true" in any letter
        /// case.
        /// </summary>
        internal static bool ShowDebugMessages = false;

        /// <summary>
        /// Returned by the Id override, so it identifies the plugin to the host.
        /// </summary>
        internal static Guid KSPluginId { get; } = new Guid("B78A617D-A0DA-4275-9554-8548044FC365");

        /// <summary>
        /// Kind of the top-level item node built in Init; the zone, partition, output and scenario
        /// nodes name it as their parent kind.
        /// </summary>
        internal static Guid SecurityPanelKind { get; } = new Guid("7DF25206-01BA-421B-BB53-8098213CB534");

        internal static Guid ZoneKind { get; } = new Guid("6136AE38-957A-4841-9E14-566555C936A7");

        internal static Guid OutKind { get; } = new Guid("92173464-775E-44E6-9E08-DF96AF84DE40");

        internal static Guid PeripheralKind { get; } = new Guid("721B3596-0A46-430B-A035-220F690AF723");

        internal static Guid PartitionKind { get; } = new Guid("11BA2962-4E8D-4586-BDA6-0D333BC78533");

        internal static Guid ScenarioKind { get; } = new Guid("23C2E860-F1F6-4B19-A127-C7F4210B8A2F");

        /// <summary>
        /// Kind-to-label map whose initial texts are placeholders: Init overwrites all six entries
        /// with localized strings from Helper.resMgr.
        /// </summary>
        internal static Dictionary<Guid, string> ManagedKinds = new Dictionary<Guid, string>(){
            { SecurityPanelKind, "SECURTY_PANELS" },
            { ZoneKind, "ZONES" },
            { OutKind, "OUTPUTS" },
            { PeripheralKind, "PERIPHERALS" },
            { PartitionKind, "PARTITIONS" },
            { ScenarioKind, "SCENARIOS" },
        };

        /// <summary>
        /// Property key name held as a static string; no code here reads it.
        /// </summary>
        internal static string ITEM_GROUP_PROPERTY_KEY = "IsItemsGroup";

        // Nested plugins
        internal static Guid CommandUserControlPlugin { get; } = new Guid("96804EFE-B300-4A0F-B3ED-8431DF8A413E");
        /// <summary>
        /// Identifiers of the nested plugins; the Id overrides of those plugin classes are expected
        /// to match these values.
        /// </summary>
        internal static Guid KSTreePluginId { get; } = new Guid("59693D49-F39D-47B4-BC1B-8C5BBD4FDAD6");
        internal static Guid KSBackgroundPluginId { get; } = new Guid("5614A98B-97BF-4E31-92F3-F4B953B06A04");
        internal static Guid KSWorkSpacePluginId { get; } = new Guid("75BEDB93-1094-4FCB-8972-077671EEA647");
        internal static Guid TabUserControlPluginId { get; } = new Guid("81FEA748-2FAE-448B-A987-030837562DE5");
        internal static Guid KSViewLayoutId { get; } = new Guid("72BC416B-78B6-42E4-8599-2D1DBF604CDB");
        internal static Guid MCToolsOptionDialogPluginId { get; } = new Guid("E0F47F68-E778-4EFE-989E-3F14A665A028");
        internal static Guid KSWorkSpaceToolbarPluginId { get; } = new Guid("2B9DC238-FC18-4C04-ABB1-D27F93FE9DC9");

        //ITEM ICONS
        internal static Dictionary<Guid, Image> ItemIcons = new Dictionary<Guid, Image>()
        {
            { SecurityPanelKind, Properties.Resources.SecurityPanel },
            { ZoneKind,          Properties.Resources.IN },
            { OutKind,           Properties.Resources.OUT },
            { PartitionKind,     Properties.Resources.Partition },
            { PeripheralKind,    Properties.Resources.Peripheral },
            { ScenarioKind,      Properties.Resources.Scenario },
        };

        /// <summary>
        /// Same keys as ItemIcons, mapping each kind to the image used when the item is disabled.
        /// </summary>
        internal static Dictionary<Guid, Image> ItemDisabledIcons = new Dictionary<Guid, Image>()
        {
            { SecurityPanelKind, Properties.Resources.imgSecurityPanelDisabled },
            { ZoneKind,          Properties.Resources.imgInDisabled },
            { OutKind,           Properties.Resources.imgOutDisabled },
            { PartitionKind,     Properties.Resources.imgPartitionDisabled },
            { PeripheralKind,    Properties.Resources.imgPeripheralDisabled },
            { ScenarioKind,      Properties.Resources.imgScenarioDisabled },
        };

        /// <summary>
        /// Same keys as ItemIcons, mapping each kind to the image used when the item is in an
        /// anomaly state.
        /// </summary>
        internal static Dictionary<Guid, Image> ItemAnomalyIcons = new Dictionary<Guid, Image>()
        {
            { SecurityPanelKind, Properties.Resources.imgSecurityPanelAnomaly },
            { ZoneKind,          Properties.Resources.imgInAnomaly },
            { OutKind,           Properties.Resources.imgOutAnomaly },
            { PartitionKind,     Properties.Resources.imgPartitionAnomaly },
            { PeripheralKind,    Properties.Resources.imgPeripheralAnomaly },
            { ScenarioKind,      Properties.Resources.imgScenarioAnomaly },
        };

        //ITEM MAPS ICONS
        internal static Guid SecurityPanelIconTamperingID = new Guid("F3D5CE9F-6E8F-4FF8-87A4-69D4120F87C8");
        /// <summary>
        /// Each map-icon ID below is a key into SecurityPanelMapIcon; the ID picks one icon image
        /// for a panel drawn on a map.
        /// </summary>
        internal static Guid SecurityPanelIconAlarmID = new Guid("B2C2671C-6FC2-4341-8D91-ED38D2B47A56");
        internal static Guid SecurityPanelIconFailureID = new Guid("551B2F7B-6D7C-400A-A78D-B445C431C0FE");
        internal static Guid SecurityPanelIconQuietID = new Guid("8610DA6B-18B8-4A4B-B54C-6B7298691747");
        internal static Guid SecurityPanelIconDisarmedID = new Guid("0CDF8CE5-A09F-4D63-A96B-C54C06D6928E");
        internal static Guid SecurityPanelIconOfflineID = new Guid("F140C344-A039-45D7-AEC0-72B6B884BAD2");
        internal static Guid SecurityPanelIconDisabledID = new Guid("024E851B-910E-4630-A861-EA9A44226F97");
        internal static Guid SecurityPanelIconBlockedID = new Guid("046D863A-66F0-4170-973E-2FF1AC87B45C");
        /// <summary>
        /// Eight icon IDs mapped to eight icons; Init sets the panel node's default MapIcon to the
        /// entry for SecurityPanelIconQuietID.
        /// </summary>
        internal static Dictionary<Guid, System.Drawing.Icon> SecurityPanelMapIcon = new Dictionary<Guid, System.Drawing.Icon>()
        {
            { SecurityPanelIconTamperingID,  Properties.Resources.icoLaresTampering },
            { SecurityPanelIconAlarmID,      Properties.Resources.icoLaresAlarm },
            { SecurityPanelIconFailureID,    Properties.Resources.icoLaresFailure },
            { SecurityPanelIconQuietID,      Properties.Resources.icoLaresQuiet },
            { SecurityPanelIconDisarmedID,   Properties.Resources.icoLaresDisarmed },
            { SecurityPanelIconOfflineID,    Properties.Resources.icoLaresOffline },
            { SecurityPanelIconDisabledID,   Properties.Resources.icoLaresDisabled },
            { SecurityPanelIconBlockedID,    Properties.Resources.icoLaresBlocked },
        };

        /// <summary>
        /// Keys into ZoneMapIcon, one per zone state shown on a map.
        /// </summary>
        internal static Guid ZoneIconAlarmID = new Guid("6E8A2D39-35C0-40D6-AC01-C0A7FC2EA3D0");
        internal static Guid ZoneIconTamperingID = new Guid("D200DCD2-A33D-41A4-9437-45617243CC57");
        internal static Guid ZoneIconFaultID = new Guid("6E838170-E1B5-4348-BD65-36DEE0ED9750");
        internal static Guid ZoneIconQuietID = new Guid("283DD0E5-CFCB-4D09-B079-750703C8A24F");
        internal static Guid ZoneIconDisabledID = new Guid("1BB1EE53-228F-4E30-9CC7-239765BA077E");
        /// <summary>
        /// Five zone icons; Init uses the ZoneIconQuietID entry as the zone node's default map
        /// icon.
        /// </summary>
        internal static Dictionary<Guid, System.Drawing.Icon> ZoneMapIcon = new Dictionary<Guid, System.Drawing.Icon>()
        {
            { ZoneIconAlarmID,      Properties.Resources.icoZonaAlarm },
            { ZoneIconTamperingID,  Properties.Resources.icoZonaTampering },
            { ZoneIconFaultID,      Properties.Resources.icoZonaFailure },
            { ZoneIconQuietID,      Properties.Resources.icoZonaQuiet },
            { ZoneIconDisabledID,   Properties.Resources.icoZonaDisabled },
        };

        /// <summary>
        /// Keys into PartitionMapIcon, one per partition state shown on a map.
        /// </summary>
        internal static Guid PartitionIconQuietID = new Guid("2DA9D89B-2E35-4A67-BF55-0A6DEA94B3AF");
        internal static Guid PartitionIconDisabledID = new Guid("442557B6-7ABC-4CE3-A803-5F089BF574D1");
        internal static Guid PartitionIconAlarmID = new Guid("5FE1E138-5B07-4F3D-AD81-AD61670E5F0A");
        internal static Guid PartitionIconTamperingID = new Guid("D8B52B08-B075-4569-866B-166049902D0B");
        internal static Guid PartitionIconArmedID = new Guid("3C716F6D-51FE-4326-9DE0-A4F992B5E8FD");
        internal static Guid PartitionIconDisarmedID = new Guid("226B4E80-4A68-4141-B08D-2521E1F647D8");
        /// <summary>
        /// Six entries, but PartitionIconQuietID and PartitionIconDisarmedID both map to the
        /// disarmed icon resource, so those two states look the same on a map.
        /// </summary>
        internal static Dictionary<Guid, System.Drawing.Icon> PartitionMapIcon = new Dictionary<Guid, System.Drawing.Icon>()
        {
            { PartitionIconQuietID,      Properties.Resources.icoPartitionDisarmed },
            { PartitionIconDisabledID,   Properties.Resources.icoPartitionDisabled },
            { PartitionIconAlarmID,      Properties.Resources.icoPartitionAlarm },
            { PartitionIconTamperingID,  Properties.Resources.icoPartitionTampering },
            { PartitionIconArmedID,      Properties.Resources.icoPartitionArmed },
            { PartitionIconDisarmedID,   Properties.Resources.icoPartitionDisarmed },
        };

        /// <summary>
        /// Keys into OutMapIcon, one per output state shown on a map.
        /// </summary>
        internal static Guid OutIconActiveID = new Guid("4A5B212C-0D4C-4C10-BFC5-9BC5BABD287D");
        internal static Guid OutIconQuietID = new Guid("E7AEA0AF-AA61-4F7C-9859-20AD655CE16F");
        internal static Guid OutIconDisabledID = new Guid("0FB88BAC-63E2-4C86-B53A-E3A1E7BFE0B8");
        /// <summary>
        /// Three output icons; Init uses the OutIconQuietID entry as the output node's default map
        /// icon.
        /// </summary>
        internal static Dictionary<Guid, System.Drawing.Icon> OutMapIcon = new Dictionary<Guid, System.Drawing.Icon>()
        {
            { OutIconActiveID,      Properties.Resources.icoUscitaActive },
            { OutIconQuietID,      Properties.Resources.icoUscitaQuiet },
            { OutIconDisabledID,      Properties.Resources.icoUscitaDisabled },
        };

        /// <summary>
        /// Keys into ScenarioMapIcon, the only two scenario map states.
        /// </summary>
        internal static Guid ScenarioIconQuietID = new Guid("839FF45A-91AB-4D9F-9A29-11D3A3137F8F");
        internal static Guid ScenarioIconDisabledID = new Guid("7D116A65-0B08-4A3A-9E26-AC3AEA250C7A");
        /// <summary>
        /// Two scenario icons; Init uses the ScenarioIconQuietID entry as the scenario node's
        /// default map icon.
        /// </summary>
        internal static Dictionary<Guid, System.Drawing.Icon> ScenarioMapIcon = new Dictionary<Guid, System.Drawing.Icon>()
        {
            { ScenarioIconQuietID,      Properties.Resources.icoScenarioQuiet },
            { ScenarioIconDisabledID,      Properties.Resources.icoScenarioDisabled },
        };

        /// <summary>
        /// Per-kind lookup of the map-icon tables above; PeripheralKind has no entry, so indexing
        /// it with that kind throws KeyNotFoundException, whereas TryGetValue returns false.
        /// </summary>
        internal static Dictionary<Guid, Dictionary<Guid, System.Drawing.Icon>> ItemMapsIcon = new Dictionary<Guid, Dictionary<Guid, System.Drawing.Icon>>()
        {
            { SecurityPanelKind, SecurityPanelMapIcon },
            { ZoneKind, ZoneMapIcon },
            { PartitionKind, PartitionMapIcon },
            { OutKind, OutMapIcon },
            { ScenarioKind, ScenarioMapIcon },
        };

        /// <summary>
        /// Request and notification type strings; SendEventServerRequest copies the one it is given
        /// into EventHeader.Type and EventSource.Description of the posted event.
        /// </summary>
        internal const string RefreshConfigurationsRequest = "REFRESH_CONFIGURATIONS_REQUEST";
        internal const string RefreshConfigurationsResponse = "REFRESH_CONFIGURATIONS_RESPONSE";
        internal const string StopRealtimeRequest = "STOP_REALTIME_REQUEST";
        internal const string StartRealtimeRequest = "START_REALTIME_REQUEST";
        internal const string NewConfigAvailable = "NEW_CONFIG_AVAILABLE";
        /// <summary>
        /// Communication ID that SendEventServerRequest filters on, so only messages sent under
        /// this ID reach EventServerMessageReceiver.
        /// </summary>
        internal const string EventServerMessage = "EVENT_SERVER_MESSAGE";

        // Gruppo degli stati degli Items
        internal const string StatusItemQuiet = "STATUS_ITEM_QUIET";
        /// <summary>
        /// Status strings; StatusItemLine and StatusItemBlocked are not among the ManagedEvents
        /// keys, unlike the others in this group.
        /// </summary>
        internal const string StatusItemDisabled = "STATUS_ITEM_DISABLED";
        internal const string StatusItemLine = "STATUS_ITEM_LINE";
        internal const string StatusItemAlarm = "STATUS_ITEM_ALARM";
        internal const string StatusItemBlocked = "STATUS_ITEM_BLOCKED";
        internal const string StatusItemTampering = "STATUS_ITEM_TAMPERING";
        internal const string StatusItemFault = "STATUS_ITEM_FAULT";
        internal const string StatusItemArmed = "STATUS_ITEM_ARMED";
        internal const string StatusItemDisarmed = "STATUS_ITEM_DISARMED";
        internal const string StatusItemON = "STATUS_ITEM_ON";

        // Gruppo dei comandi Panel
        internal const string CommandSecurityPanelResetAlarms = "COMMAND_SECURITYPANEL_RESET_ALARM";
        /// <summary>
        /// Panel command strings; CommandSecurityPanelSystemBlock is neither in the panel context
        /// menu nor in ManagedEvents.
        /// </summary>
        internal const string CommandSecurityPanelResetFaults = "COMMAND_SECURITYPANEL_RESET_FAULTS";
        internal const string CommandSecurityPanelResetComms = "COMMAND_SECURITYPANEL_RESET_COMMS";
        internal const string CommandSecurityPanelSystemBlock = "COMMAND_SECURITYPANEL_SYSTEM_BLOCK";
        internal const string CommandSecurityPanelTotalBlock = "COMMAND_SECURITYPANEL_TOTAL_BLOCK";
        internal const string CommandSecurityPanelAlarmBlock = "COMMAND_SECURITYPANEL_ALARM_BLOCK";
        internal const string CommandSecurityPanelUnblock = "COMMAND_SECURITYPANEL_UNBLOCK";

        // Gruppo dei Configuration Panel
        internal const string ConfigSecurityPanelCreate = "CONFIG_SECURITYPANEL_CREATE";
        /// <summary>
        /// Configuration action strings, separate from the command strings, and not keys of
        /// ManagedEvents.
        /// </summary>
        internal const string ConfigSecurityPanelDelete = "CONFIG_SECURITYPANEL_DELETE";
        internal const string ConfigSecurityPanelRefresh = "CONFIG_SECURITYPANEL_REFRESH";
        internal const string ConfigItemEnable = "CONFIG_ITEM_ENABLED";
        internal const string ConfigItemDisable = "CONFIG_ITEM_DISABLED";

        /// <summary>
        /// Six entries built with empty display names; Init fills them by index 0 to 5, so
        /// inserting or reordering an entry here shifts which localized name lands on which
        /// command.
        /// </summary>
        internal static Collection<MapAlarmContextMenu> SecurityPanelContextMenu = new Collection<MapAlarmContextMenu>()
        {
            new MapAlarmContextMenu(string.Empty, CommandSecurityPanelResetAlarms, Properties.Resources.icoResetAlarm),
            new MapAlarmContextMenu(string.Empty, CommandSecurityPanelResetFaults, Properties.Resources.icoResetFaults),
            new MapAlarmContextMenu(string.Empty, CommandSecurityPanelResetComms, Properties.Resources.icoResetComms),
            new MapAlarmContextMenu(string.Empty, CommandSecurityPanelAlarmBlock, Properties.Resources.icoAlarmBlock),
            new MapAlarmContextMenu(string.Empty, CommandSecurityPanelTotalBlock, Properties.Resources.icoTotalBlock),
            new MapAlarmContextMenu(string.Empty, CommandSecurityPanelUnblock, Properties.Resources.icoUnblock),
        };

        // Gruppo dei Comandi Zone
        internal const string CommandZoneInclude = "COMMAND_ZONE_INCLUDE";
        /// <summary>
        /// Zone command strings, each also mapped to ZoneKind in ManagedEvents.
        /// </summary>
        internal const string CommandZoneExclude = "COMMAND_ZONE_EXCLUDE";

        /// <summary>
        /// Index 0 is include and index 1 is exclude; Init names them by these positions.
        /// </summary>
        internal static Collection<MapAlarmContextMenu> ZoneContextMenu = new Collection<MapAlarmContextMenu>()
        {
            new MapAlarmContextMenu(string.Empty, CommandZoneInclude, Properties.Resources.icoDisarm),
            new MapAlarmContextMenu(string.Empty, CommandZoneExclude, Properties.Resources.icoArm),
        };

        // Gruppo dei comandi Partition
        internal const string CommandPartitionArm = "COMMAND_PARTITION_ARM";
        /// <summary>
        /// Partition command strings, each mapped to PartitionKind in ManagedEvents.
        /// </summary>
        internal const string CommandPartitionDisarm = "COMMAND_PARTITION_DISARM";

        /// <summary>
        /// Index 0 is arm and index 1 is disarm; Init names them by these positions.
        /// </summary>
        internal static Collection<MapAlarmContextMenu> PartitionContextMenu = new Collection<MapAlarmContextMenu>()
        {
            new MapAlarmContextMenu(string.Empty, CommandPartitionArm, Properties.Resources.icoArm),
            new MapAlarmContextMenu(string.Empty, CommandPartitionDisarm, Properties.Resources.icoDisarm),
        };

        // Gruppo dei comandi Out
        internal const string CommandOutSet = "COMMAND_OUT_SET";
        /// <summary>
        /// Output command strings, each mapped to OutKind in ManagedEvents.
        /// </summary>
        internal const string CommandOutReset = "COMMAND_OUT_RESET";
        internal const string CommandOutToggle = "COMMAND_OUT_TOGGLE";

        /// <summary>
        /// Index 0 set, 1 reset, 2 toggle; Init assigns display names in that order.
        /// </summary>
        internal static Collection<MapAlarmContextMenu> OutContextMenu = new Collection<MapAlarmContextMenu>()
        {
            new MapAlarmContextMenu(string.Empty, CommandOutSet, Properties.Resources.icoOUT_ON),
            new MapAlarmContextMenu(string.Empty, CommandOutReset, Properties.Resources.icoOUT_OFF),
            new MapAlarmContextMenu(string.Empty, CommandOutToggle, Properties.Resources.icoOutToggle),
        };

        // Gruppo dei comandi Scenario
        internal const string CommandScenarioExecute = "COMMAND_SCENARIO_EXECUTE";

        /// <summary>
        /// Single entry, named at index 0 by Init.
        /// </summary>
        internal static Collection<MapAlarmContextMenu> ScenarioContextMenu = new Collection<MapAlarmContextMenu>()
        {
            new MapAlarmContextMenu(string.Empty, CommandScenarioExecute, Properties.Resources.icoExecuteScenario),
        };


        // I comandi per ogni Item
        internal static Dictionary<Guid, Collection<MapAlarmContextMenu>> ItemContextualMenu = new Dictionary<Guid, Collection<MapAlarmContextMenu>>()
        {
            { SecurityPanelKind, SecurityPanelContextMenu },
            { ZoneKind, ZoneContextMenu },
            { PartitionKind, PartitionContextMenu },
            { OutKind, OutContextMenu },
            { ScenarioKind, ScenarioContextMenu },
        };

        /// <summary>
        /// Maps each handled message string to the kind it acts on. Requests and statuses carry
        /// Guid.Empty because they are not tied to one kind, while each command carries its item
        /// kind, for example CommandOutToggle maps to OutKind. Strings missing here, such as
        /// StatusItemBlocked, have no entry, so indexing with them throws.
        /// </summary>
        internal static Dictionary<string, Guid> ManagedEvents = new Dictionary<string, Guid>(){

            { RefreshConfigurationsRequest, Guid.Empty },

            { StartRealtimeRequest, Guid.Empty },
            { StopRealtimeRequest, Guid.Empty },

            { NewConfigAvailable, Guid.Empty },

            // Stati Items
            { StatusItemQuiet,      Guid.Empty },
            { StatusItemDisabled,   Guid.Empty },
            { StatusItemAlarm,      Guid.Empty },
            { StatusItemTampering,  Guid.Empty },
            { StatusItemFault,      Guid.Empty },
            { StatusItemArmed,      Guid.Empty },
            { StatusItemDisarmed,   Guid.Empty },
            { StatusItemON,         Guid.Empty },

            // Comandi
            { CommandSecurityPanelResetAlarms,  SecurityPanelKind },
            { CommandSecurityPanelResetFaults,  SecurityPanelKind },
            { CommandSecurityPanelResetComms,   SecurityPanelKind },
            { CommandSecurityPanelAlarmBlock,   SecurityPanelKind },
            { CommandSecurityPanelTotalBlock,   SecurityPanelKind },
            { CommandSecurityPanelUnblock,      SecurityPanelKind },

            { CommandZoneInclude,    ZoneKind },
            { CommandZoneExclude,    ZoneKind },

            { CommandPartitionArm,   PartitionKind },
            { CommandPartitionDisarm,PartitionKind },
                                     
            { CommandOutSet,		 OutKind },
            { CommandOutReset,       OutKind },
            { CommandOutToggle,      OutKind },

            { CommandScenarioExecute,ScenarioKind },
        };

        /// <summary>
        /// Identifier assigned to eventGroup below; Init later sets the group's Name from
        /// resources.
        /// </summary>
        internal static Guid EventGroupId = new Guid("E014C080-E5C0-49B5-93EF-8EFE6C913DED");
        /// <summary>
        /// Created with only its ID; the display name is set during Init after language resources
        /// are loaded.
        /// </summary>
        internal static EventGroup eventGroup = new EventGroup { ID = EventGroupId };

        /// <summary>
        /// Security action IDs; Init builds a read and a write SecurityAction for each of the five
        /// item nodes from these two strings.
        /// </summary>
        internal const string PERMISSION_READ_ACCESS = "GENERIC_READ";
        internal const string PERMISSION_WRITE_ACCESS = "GENERIC_WRITE";

        /// <summary>
        /// Set in the static constructor; exposed to the host through the Icon override.
        /// </summary>
        internal static Image TreeNodeImage { get; private set; }
        /// <summary>
        /// Set in the static constructor to the 48-pixel resource.
        /// </summary>
        internal static Image PluginImage { get; private set; }

        /// <summary>
        /// Maps a panel model string to an integer weight of 1, 2, 4 or 8; keys use the default
        /// case-sensitive comparer, so a lookup must match the text exactly.
        /// </summary>
        internal static Dictionary<string, int> SecurityPanelLicenseWeight = new Dictionary<string, int>()
        {
            { "lares S 16IP", 1 },
            { "lares 4.0 16IP", 1 },
            { "lares 4.0 40IP", 2 },
            { "lares 4.0 40IP wls", 2 },
            { "lares 4.0 wls 96", 2 },
            { "lares S 128IP", 4 },
            { "lares 4.0 140IP wls", 4 },
            { "lares 4.0 644IP wls", 8 },
            { "lares 4.0 800IP wls", 8 },
        };

        /// <summary>
        /// Holds the first license returned by PluginLicenseRequest once Init accepts it; stays
        /// null in environments other than Administration and SmartClient.
        /// </summary>
        internal static VideoOS.Platform.License.LicenseInformation _myLicense = null;

        /// <summary>
        /// Folder name appended to the common application data path to form EventRecordsPath.
        /// </summary>
        internal const string EVENT_SHARED_DIR = "KS_Data";
        /// <summary>
        /// Share name passed with EventRecordsPath to Helper.CheckSharedFolder during Init.
        /// </summary>
        internal const string EVENT_SHARE_NAME = "KS_SharedRecords";

        /// <summary>
        /// Built once when the class is initialized: the common application data folder, the
        /// platform directory separator, then KS_Data.
        /// </summary>
        internal static string EventRecordsPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                                                  System.IO.Path.DirectorySeparatorChar +
                                                  EVENT_SHARED_DIR;

        /// <summary>
        /// Composite format string; string.Format with a DateTime yields an eight-digit
        /// year-month-day prefix followed by " - KS_Events.dat", giving one file name per day.
        /// </summary>
        internal const string EventFileNameFormat = "{0:yyyyMMdd} - KS_Events.dat";

        /// <summary>
        /// Public delegate field for subscribers; nothing in this class invokes it.
        /// </summary>
        public System.EventHandler<NewVariationEvent> OnNewEventRecord;
        /// <summary>
        /// Shared lock object for code that touches the current event file; nothing in this class
        /// locks on it.
        /// </summary>
        internal static readonly object CurrentEventFileLock = new object();

        /////////////////////////////////////////////////////////////////////////////
        public KSDefinition()
        {
        }

        /// <summary>
        /// Each list below is returned as-is by the matching override; Init fills only the lists
        /// that fit the current environment, and the rest stay empty.
        /// </summary>
        private readonly List<BackgroundPlugin> _backgroundPlugins = new List<BackgroundPlugin>();
        private readonly List<ViewItemPlugin> _viewItemPlugins = new List<ViewItemPlugin>();
        private readonly List<ItemNode> _pluginItemNodes = new List<ItemNode>();
        private readonly List<string> _messageIdStrings = new List<string>();
        private readonly List<WorkSpacePlugin> _workSpacePlugins = new List<WorkSpacePlugin>();
        private readonly List<ViewItemToolbarPlugin> _viewItemToolbarPlugins = new List<ViewItemToolbarPlugin>();
        private readonly List<WorkSpaceToolbarPlugin> _workSpaceToolbarPlugins = new List<WorkSpaceToolbarPlugin>();
        private readonly List<ViewLayout> _viewLayouts = new List<ViewLayout>();
        private readonly List<ToolsOptionsDialogPlugin> _toolsOptionsDialogPlugins = new List<ToolsOptionsDialogPlugin>();

        /// <summary>
        /// Created in Init and closed in Close only for the Service environment.
        /// </summary>
        private PeripheralItemManager _PeripheralItemManager;

        /// <summary>
        /// Attached to AppDomain.UnhandledException by the static constructor; it only logs and
        /// cannot stop termination.
        /// </summary>
        private static void KsExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            // Logs the exception type, whether the runtime is terminating, and the exception's
            // text.
            Logger.Log(Logger.LogMsgType.Error, "Eccezione non gestita: " + e.ExceptionObject.GetType().FullName
                                                + " - Chiusura App = " + e.IsTerminating.ToString()
                                                + " - " + e.ExceptionObject + "");
        }

        /// <summary>
        /// Runs once per AppDomain before the first use of the class, so the handler is attached
        /// only once however many instances are made.
        /// </summary>
        static KSDefinition()
        {
            // Defaults: 48-pixel plugin image and 16-pixel tree node image.
            PluginImage = Properties.Resources.KS48;
            TreeNodeImage = Properties.Resources.KS16;

            // In the administration host the tree node image is replaced with the 48-pixel
            // resource.
            if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.Administration)
            {
                TreeNodeImage = Properties.Resources.KS48;
            }

            // Process-wide subscription; it is never removed in the shown code.
            AppDomain.CurrentDomain.UnhandledException += KsExceptionHandler;
        }

        ///////////////////////////////////////////////////////////////////////////////////
        ///   PLUGIN START
        ///////////////////////////////////////////////////////////////////////////////////
        public override void Init()
        {
            // Logger and language resources are set up first because every later step logs or
            // reads Helper.resMgr.
            Logger.Init();

            // Must precede any Helper.resMgr.GetString call below, including the license messages.
            Helper.InitLanguageResource();

            // In offline player mode nothing is registered; Close checks the same flag so it does
            // not tear down what was never built.
            if (EnvironmentManager.Instance.SmartClientInOfflineMode)
            {
                Logger.Log(Logger.LogMsgType.Info, "Modalità Player, Plugin disabilitato");
                // Leaves ItemNodes and all plugin lists empty.
                return;
            }

            // Any exception below is only logged, so Init can end with some nodes or plugins
            // registered and others not.
            try
            {

                //leggo la configurazione dell'app
                List<Dictionary<string, string>> keyValuePairs = PluginConfiguration.ReadAppConfig();

                // The first configuration dictionary containing DEBUG_MSG_KEY decides the flag;
                // later dictionaries are ignored because of the break.
                foreach (Dictionary<string, string> appConfig in keyValuePairs)
                {
                    if (appConfig.ContainsKey(DEBUG_MSG_KEY))
                    {
                        // ToUpper makes "true", "True" or "TRUE" all enable messages; any other
                        // value disables them, and a null value throws and is caught below.
                        ShowDebugMessages = appConfig[DEBUG_MSG_KEY].ToUpper().Equals("TRUE");
                        break;
                    }
                }

                // License gating applies only to the two interactive clients; the Service
                // environment skips it.
                if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.Administration
                    || EnvironmentManager.Instance.EnvironmentType == EnvironmentType.SmartClient)
                {
                    // Check per la cartella dei files di Event Samples
                    Helper.CheckSharedFolder(EVENT_SHARE_NAME, EventRecordsPath);

                    // LICENSE
                    _myLicense = null;
                    // Each read of PluginLicenseRequest calls
                    // LicenseHandler.GetLicenseInformations again; only the first entry is
                    // considered.
                    Collection<VideoOS.Platform.License.LicenseInformation> licences = PluginLicenseRequest;
                    // An empty collection, or a first entry whose CustomData is "Fake License",
                    // leaves _myLicense null.
                    if (licences.Count > 0 && !licences[0].CustomData.Equals("Fake License"))
                        _myLicense = licences[0];

                    // Missing license: an error dialog is shown and Init returns before any item
                    // node or plugin is registered.
                    if (_myLicense == null)
                    {
                        Logger.Log(Logger.LogMsgType.Error, "License Not Found: Plugin aborted");
                        MessageBox.Show(Helper.resMgr.GetString("msgInvalidLicense") + Environment.NewLine + Environment.NewLine +
                                        Helper.resMgr.GetString("msgAbort"),
                                        "KS - lares 4.0", MessageBoxButton.OK, MessageBoxImage.Error);
                        // Returning here also skips the audit login and the item-node setup below.
                        return;
                    }
                    else if (_myLicense.Expire < DateTime.UtcNow)
                    {
                        // Expiry is compared against UTC time, so Expire is expected in UTC.
                        Logger.Log(Logger.LogMsgType.Error, "License Expired: Plugin aborted");
                        MessageBox.Show(Helper.resMgr.GetString("msgExpiredLicense") + Environment.NewLine + Environment.NewLine +
                                        Helper.resMgr.GetString("msgAbort"),
                                        "KS - lares 4.0", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                // The Service environment only logs a start trace and never runs the license
                // check.
                if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.Service)
                    Logger.Log(Logger.LogMsgType.Trace, "Starting Plugin");

                // KSEVENT
                if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.SmartClient
                    || EnvironmentManager.Instance.EnvironmentType == EnvironmentType.Administration)
                {
                    // Audit logging is initialized only for the two interactive clients, before
                    // UserLogin is called below.
                    AuditLogManager.Init();
                }

                if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.SmartClient)
                {
                    Logger.Log(Logger.LogMsgType.Trace, "Starting Smart Client");

                    // The "SC" and "MC" tags passed here match the tags used by UserLogout in
                    // Close.
                    AuditLogManager.UserLogin("SC");

                }
                else if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.Administration)
                {
                    Logger.Log(Logger.LogMsgType.Trace, "Starting Management Client");

                    AuditLogManager.UserLogin("MC");
                }

                // Five lists with the same two read and write actions, one new list for each item
                // node.
                List<SecurityAction> panelSecurityActions = new List<SecurityAction>()
                {
                    new SecurityAction(PERMISSION_READ_ACCESS, Helper.resMgr.GetString("txtGenericRead")),
                    new SecurityAction(PERMISSION_WRITE_ACCESS, Helper.resMgr.GetString("txtGenericWrite")),
                };

                List<SecurityAction> zoneSecurityActions = new List<SecurityAction>()
                {
                    new SecurityAction(PERMISSION_READ_ACCESS, Helper.resMgr.GetString("txtGenericRead")),
                    new SecurityAction(PERMISSION_WRITE_ACCESS, Helper.resMgr.GetString("txtGenericWrite")),
                };

                List<SecurityAction> partitionSecurityActions = new List<SecurityAction>()
                {
                    new SecurityAction(PERMISSION_READ_ACCESS, Helper.resMgr.GetString("txtGenericRead")),
                    new SecurityAction(PERMISSION_WRITE_ACCESS, Helper.resMgr.GetString("txtGenericWrite")),
                };

                List<SecurityAction> outSecurityActions = new List<SecurityAction>()
                {
                    new SecurityAction(PERMISSION_READ_ACCESS, Helper.resMgr.GetString("txtGenericRead")),
                    new SecurityAction(PERMISSION_WRITE_ACCESS, Helper.resMgr.GetString("txtGenericWrite")),
                };

                List<SecurityAction> sceneriSecurityActions = new List<SecurityAction>()
                {
                    new SecurityAction(PERMISSION_READ_ACCESS, Helper.resMgr.GetString("txtGenericRead")),
                    new SecurityAction(PERMISSION_WRITE_ACCESS, Helper.resMgr.GetString("txtGenericWrite")),
                };

                // ESPLORATORE & MC & PLUGIN

                SecurityPanelContextMenu[0].DisplayName = Helper.resMgr.GetString("cmdSecurityPanelResetAlarm");
                // Indexes must line up with the order of SecurityPanelContextMenu's initializer.
                SecurityPanelContextMenu[1].DisplayName = Helper.resMgr.GetString("cmdSecurityPanelResetFault");
                SecurityPanelContextMenu[2].DisplayName = Helper.resMgr.GetString("cmdSecurityPanelResetComms");
                SecurityPanelContextMenu[3].DisplayName = Helper.resMgr.GetString("cmdSecurityPanelAlarmBlock");
                SecurityPanelContextMenu[4].DisplayName = Helper.resMgr.GetString("cmdSecurityPanelTotalBlock");
                SecurityPanelContextMenu[5].DisplayName = Helper.resMgr.GetString("cmdSecurityPanelUnblock");

                ZoneContextMenu[0].DisplayName = Helper.resMgr.GetString("cmdZoneInclude");
                ZoneContextMenu[1].DisplayName = Helper.resMgr.GetString("cmdZoneExclude");

                PartitionContextMenu[0].DisplayName = Helper.resMgr.GetString("cmdPartitionArm");
                PartitionContextMenu[1].DisplayName = Helper.resMgr.GetString("cmdPartitionDisarm");

                OutContextMenu[0].DisplayName = Helper.resMgr.GetString("cmdOutSet");
                OutContextMenu[1].DisplayName = Helper.resMgr.GetString("cmdOutReset");
                OutContextMenu[2].DisplayName = Helper.resMgr.GetString("cmdOutToggle");

                ScenarioContextMenu[0].DisplayName = Helper.resMgr.GetString("cmdScenarioExecute");

                // Runs after resources are loaded, so the event group name is localized.
                eventGroup.Name = Helper.resMgr.GetString("PluginEventGroup");

                // Replaces the placeholder labels set in the static initializer of ManagedKinds.
                ManagedKinds[SecurityPanelKind] = Helper.resMgr.GetString("PluginChildren");
                ManagedKinds[ZoneKind] = Helper.resMgr.GetString("ZoneGroupItemName");
                ManagedKinds[OutKind] = Helper.resMgr.GetString("OutGroupItemName");
                ManagedKinds[PeripheralKind] = Helper.resMgr.GetString("PeripheralGroupItemName");
                ManagedKinds[PartitionKind] = Helper.resMgr.GetString("PartitionGroupItemName");
                ManagedKinds[ScenarioKind] = Helper.resMgr.GetString("ScenarioGroupItemName");

                // livello 3
                ItemNode zone = new ItemNode(ZoneKind, SecurityPanelKind, Helper.resMgr.GetString("ZoneGroupItemName"), Properties.Resources.IN,
                                                Helper.resMgr.GetString("ZoneGroupItemName"), Properties.Resources.IN, Category.Text,
                                                true, ItemsAllowed.Many, new ZoneItemManager(ZoneKind), null, zoneSecurityActions, ZoneContextMenu)
                { MapIconDictionary = ZoneMapIcon, MapIcon = ZoneMapIcon[ZoneIconQuietID] };

                // Child node of the panel kind; its default map icon is the quiet entry of
                // PartitionMapIcon.
                ItemNode partition = new ItemNode(PartitionKind, SecurityPanelKind, Helper.resMgr.GetString("PartitionGroupItemName"), Properties.Resources.Partition,
                                               Helper.resMgr.GetString("PartitionGroupItemName"), Properties.Resources.Partition, Category.Text, true,
                                               ItemsAllowed.Many, new PartitionItemManager(PartitionKind), null, partitionSecurityActions, PartitionContextMenu)
                { MapIconDictionary = PartitionMapIcon, MapIcon = PartitionMapIcon[PartitionIconQuietID] };

                // Child node of the panel kind; its default map icon is the quiet entry of
                // OutMapIcon.
                ItemNode output = new ItemNode(OutKind, SecurityPanelKind, Helper.resMgr.GetString("OutGroupItemName"), Properties.Resources.OUT,
                                               Helper.resMgr.GetString("OutGroupItemName"), Properties.Resources.OUT, Category.Text, true,
                                               ItemsAllowed.Many, new OutItemManager(OutKind), null, outSecurityActions, OutContextMenu)
                { MapIconDictionary = OutMapIcon, MapIcon = OutMapIcon[OutIconQuietID] };

                // Child node of the panel kind; its default map icon is the quiet entry of
                // ScenarioMapIcon.
                ItemNode scenario = new ItemNode(ScenarioKind, SecurityPanelKind, Helper.resMgr.GetString("ScenarioGroupItemName"), Properties.Resources.Scenario,
                                               Helper.resMgr.GetString("ScenarioGroupItemName"), Properties.Resources.Scenario, Category.Text, true,
                                               ItemsAllowed.Many, new ScenarioItemManager(ScenarioKind), null, sceneriSecurityActions, ScenarioContextMenu)
                { MapIconDictionary = ScenarioMapIcon, MapIcon = ScenarioMapIcon[ScenarioIconQuietID] };

                // livello 2
                _pluginItemNodes.Add(new ItemNode(SecurityPanelKind, Guid.Empty, Helper.resMgr.GetString("PluginChildren"), Properties.Resources.SecurityPanel,
                                             Helper.resMgr.GetString("PluginChildren"), Properties.Resources.SecurityPanel, Category.Text, true,
                                             ItemsAllowed.Many, new SecurityPanelItemManager(SecurityPanelKind), new List<ItemNode>() { partition, zone, output, scenario },
                                             panelSecurityActions, SecurityPanelContextMenu)
                { MapIconDictionary = SecurityPanelMapIcon, MapIcon = SecurityPanelMapIcon[SecurityPanelIconQuietID] });

                // livello 1
                _PeripheralItemManager = new PeripheralItemManager(PeripheralKind);

                //BACKGROUND
                if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.Service)
                    _backgroundPlugins.Add(new KSBackgroundPlugin());

                // CLIENT
                if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.SmartClient)
                {
                    // Client-only plugins; Close clears these same three lists for the smart
                    // client.
                    _workSpacePlugins.Add(new KSWorkSpacePlugin());
                    _viewItemPlugins.Add(new TabUserControlPlugin());
                    _workSpaceToolbarPlugins.Add(new KSWorkSpaceToolbarPlugin());

                    // Run on a worker task because SendEventServerRequest can poll for up to 30
                    // seconds before giving up.
                    Task.Factory.StartNew(() =>
                    {
                        SendEventServerRequest(RefreshConfigurationsRequest);
                    });
                }

                // MC
                if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.Administration)
                {
                    // Options dialog registered only in the administration host.
                    _toolsOptionsDialogPlugins.Add(new MCToolsOptionDialogPlugin());

                    // Update delle configurazioni dei SecurityPanelItems presenti sul server
                    foreach (Item item in SecurityPanelItemManager.Instance.GetItems())
                    {
                        // bool.ToString gives "True" or "False", so IsLicensed mirrors Enabled as
                        // text.
                        string val = item.Enabled.ToString();

                        // Overwrites the property if present, otherwise adds it, so repeated Init
                        // calls never duplicate the key.
                        if (item.Properties.ContainsKey("IsLicensed"))
                            item.Properties["IsLicensed"] = val;
                        else
                            item.Properties.Add("IsLicensed", val);

                        // Each panel item is saved back even when the value did not change.
                        SecurityPanelItemManager.Instance.SaveItem(item);
                    }
                }

                // CHECK LICENSE
                if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.Administration
                    || EnvironmentManager.Instance.EnvironmentType == EnvironmentType.SmartClient)
                {
                    // Here _myLicense is non-null, because the earlier checks return when it is
                    // null.
                    LicenseHandler.ChekForUpdateItemsUsed(_myLicense);

                    // Trial licenses get a greeting with counter, usage and local expiry; other
                    // licenses skip this block.
                    if (_myLicense.TrialMode)
                    {
                        // Counter is the licensed amount and ItemIdentifications.Count is the
                        // amount in use, both shown in the log and the greeting.
                        int counter = _myLicense.Counter;
                        DateTime expire = _myLicense.Expire.ToLocalTime();

                        EnvironmentManager.Instance.Log(false, "KS - lares 4.0 >>>", "Demo License: Counter = " + counter.ToString()
                                                                                    + ", Used = " + _myLicense.ItemIdentifications.Count.ToString()
                                                                                    + " - Expires: " + expire.ToShortDateString());

                        string msg1 = Helper.resMgr.GetString("msgGreetings_1");
                        string msg2 = string.Format(Helper.resMgr.GetString("msgGreetings_2"), counter, _myLicense.ItemIdentifications.Count);
                        // The expiry is converted to local time before it is formatted for
                        // display.
                        string msg3 = string.Format(Helper.resMgr.GetString("msgGreetings_3"), expire.ToShortDateString());

                        string greetings = string.Empty;
                        // The administration host gets a multi-line dialog text; the smart client
                        // gets one line joined with ". ".
                        if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.Administration)
                            greetings = msg1 + Environment.NewLine + Environment.NewLine +
                                        msg2 + Environment.NewLine +
                                        msg3;
                        else
                            greetings = msg1 + ". " + msg2 + ". " + msg3;

                        // I clienti col CustomData == SilentMode non ricevono alcun messaggio di Greetings
                        if (!_myLicense.CustomData.Trim(' ').Equals("SilentMode"))
                        {
                            // In the administration host the dialog is raised from a background
                            // task, so Init is not blocked by the 5-second wait in Greetings.
                            if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.Administration)
                                Task.Run(() => Greetings(greetings)); // Chiamo in modo asincrono
                            else
                                Helper.ShowInfoMessage(greetings, SmartClientMessageDataType.ErrorMajor);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogMsgType.Error, "Init Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Waits 5 seconds, then shows a modal dialog marshalled onto the UI thread through
        /// ClientControl.
        /// </summary>
        private void Greetings(string message)
        {
            // Blocks only the task thread it runs on, delaying the dialog until after startup.
            Thread.Sleep(5000);

            // ServiceNotification makes the message box show even without an active window owner.
            ClientControl.Instance.CallOnUiThread(() =>
                MessageBox.Show(message, "KS - lares 4.0", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification)
            );
        }

        ///////////////////////////////////////////////////////////////////////////////////
        ///   PLUGIN STOP
        ///////////////////////////////////////////////////////////////////////////////////
        public override void Close()
        {
            // Mirrors the offline check in Init; nothing was built, so nothing is torn down.
            if (EnvironmentManager.Instance.SmartClientInOfflineMode)
                return;

            // Each environment undoes only what Init created for it.
            if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.SmartClient)
            {
                Logger.Log(Logger.LogMsgType.Trace, "Closing Smart Client");
                AuditLogManager.UserLogout("SC");

                // Short pause after the audit logout call before messaging is shut down.
                Thread.Sleep(500);
                // Chiudo l'unico MessageReceiver
                if (_MsgCommHandler != null)
                {
                    // The receiver is unregistered before the handler is disposed; only the last
                    // registered receiver is held in _EventServerReceiver.
                    if (_EventServerReceiver != null)
                        _MsgCommHandler.UnRegisterCommunicationFilter(_EventServerReceiver);
                    _MsgCommHandler.Dispose();
                }
                // Stops the messaging channel that SendEventServerRequest started for the master
                // site's server.
                MessageCommunicationManager.Stop(EnvironmentManager.Instance.MasterSite.ServerId);

                // Clears the three client plugin lists filled by Init.
                _workSpacePlugins.Clear();
                _viewItemPlugins.Clear();
                _workSpaceToolbarPlugins.Clear();
            }
            else if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.Administration)
            {
                // Administration teardown: audit logout, a short pause, then the options dialog
                // list is cleared.
                Logger.Log(Logger.LogMsgType.Trace, "Closing Management Client");
                AuditLogManager.UserLogout("MC");

                Thread.Sleep(500);
                _toolsOptionsDialogPlugins.Clear();
            }
            else if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.Service)
            {
                // Service teardown clears the background plugins and item nodes and closes the
                // peripheral manager.
                Logger.Log(Logger.LogMsgType.Trace, "Closing Plugin");
                // Dispose controllers

                _backgroundPlugins.Clear();
                _pluginItemNodes.Clear();
                // Set in Init, so Close relies on Init having reached the line that creates it.
                _PeripheralItemManager.Close();
            }
        }

        /// <summary>
        /// Set by SendEventServerRequest and released in Close for the smart client.
        /// </summary>
        MessageCommunication _MsgCommHandler = null;
        /// <summary>
        /// Token returned by RegisterCommunicationFilter, needed to unregister the receiver in
        /// Close.
        /// </summary>
        object _EventServerReceiver = null;

        /// <summary>
        /// Invoked by the messaging layer for messages matching the EventServerMessage filter; it
        /// expects message.Data to be a string.
        /// </summary>
        private object EventServerMessageReceiver(VideoOS.Platform.Messaging.Message message, FQID destination, FQID source)
        {
            Logger.Log(Logger.LogMsgType.Info, "Received ES Message: " + message.Data);

            try
            {
                // The cast and the display run on the UI thread; an exception thrown there is not
                // caught by this try.
                ClientControl.Instance.CallOnUiThread(() =>
                        Helper.ShowInfoMessage((string)message.Data, SmartClientMessageDataType.ErrorMajor)
                );

                // Asks the tab user control to refresh its trees after the message is shown.
                KSTabUserControl.CheckUpdateTrees();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogMsgType.Error, "Error: " + ex.Message);
            }

            // The messaging layer gets no reply payload.
            return null;
        }

        /// <summary>
        /// Starts messaging for the master site, waits for a connection, registers the reply
        /// listener, then posts the request as an analytics event.
        /// </summary>
        public void SendEventServerRequest(string requestType)
        {
            MessageCommunicationManager.Start(EnvironmentManager.Instance.MasterSite.ServerId);
            // The handler obtained here is kept in _MsgCommHandler for later cleanup in Close.
            _MsgCommHandler = MessageCommunicationManager.Get(EnvironmentManager.Instance.MasterSite.ServerId);

            Logger.Log(Logger.LogMsgType.Info, "Sending ES Request: " + requestType);

            Stopwatch timer = new Stopwatch();
            timer.Start();
            // Polls every 100 ms; after more than 30000 ms, about 300 polls, it warns and gives
            // up.
            while (!_MsgCommHandler.IsConnected)
            {
                Thread.Sleep(100);

                // Aspetta max 30 sec
                if (timer.ElapsedMilliseconds > 30000)
                {
                    Logger.Log(Logger.LogMsgType.Error, "Communication Channel not ready");

                    MessageBox.Show(Helper.resMgr.GetString("msgCommsChannelNotReady"), "KS - lares 4.0",
                        MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);

                    // Returns before registering the listener or posting the request.
                    return;
                }
            }
            timer.Stop();

            // Register message receiver
            CommunicationIdFilter fltr = new CommunicationIdFilter(EventServerMessage);

            // Each call registers a new receiver and overwrites the stored token.
            _EventServerReceiver = _MsgCommHandler.RegisterCommunicationFilter(new MessageReceiver(EventServerMessageReceiver), fltr);

            try
            {
                // Waits up to 10 seconds; a timeout is logged and the request is still posted.
                _MsgCommHandler.WaitForCommunicationFilterRegistration(fltr, new TimeSpan(0, 0, 10));
            }
            catch (Exception)
            {
                Logger.Log(Logger.LogMsgType.Error, "Timeout Registering ES Listener");
            }

            // Item named "KS" under the master site, used for the event's Name and Source.
            var item = new VideoOS.Platform.Item(EnvironmentManager.Instance.MasterSite, "KS");

            try
            {
                // A new event ID is generated on every call; CustomTag carries the UI language as
                // a lowercase two-letter code.
                AnalyticsEvent analyticsEvent = new AnalyticsEvent()
                {
                    EventHeader = new EventHeader
                    {
                        ID = Guid.NewGuid(),
                        Class = "Operational",
                        Type = requestType,                                     //Questo codice viene poi ricevuto su tutti i client
                        Timestamp = DateTime.Now,
                        Message = "KS.EventServerRequest",
                        Name = item.Name,                                       // Obbligatorio perchè diventa la chiave di ricerca sul ES
                        Source = new EventSource()
                        {
                            FQID = item.FQID,
                            Name = item.Name,
                            Description = requestType,
                        },
                        MessageId = Guid.Empty,
                        CustomTag = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower()
                    }
                };

                // Posted as a new-event command addressed to the item's FQID.
                EnvironmentManager.Instance.PostMessage(new VideoOS.Platform.Messaging.Message(MessageId.Server.NewEventCommand, null, analyticsEvent), null, item.FQID);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogMsgType.Error, "Error: " + ex.Message);
            }
        }

        #region PluginDefinition members

        /// <summary>
        /// The list is never filled, so the plugin defines no message IDs.
        /// </summary>
        public override List<string> PluginDefinedMessageIds => _messageIdStrings;

        public override List<BackgroundPlugin> BackgroundPlugins => _backgroundPlugins;

        public override List<ToolsOptionsDialogPlugin> ToolsOptionsDialogPlugins => _toolsOptionsDialogPlugins;

        public override Guid Id => KSPluginId;

        public override string Name => "KS";

        public override Image Icon => TreeNodeImage;

        public override AdminPlacementHint AdminPlacementHint => AdminPlacementHint.General;

        public override Guid SharedNodeId => Guid.Empty;

        public override string SharedNodeName => "CalroVan";

        public override string Manufacturer => "CalroVan";

        public override string VersionString => "1.0.1.0";

        /// <summary>
        /// Recomputed on every read through LicenseHandler, as Init relies on.
        /// </summary>
        public override Collection<VideoOS.Platform.License.LicenseInformation> PluginLicenseRequest => Common.LicenseHandler.GetLicenseInformations();

        /// <summary>
        /// Empty until Init reaches the item-node setup, and cleared again by Close in the Service
        /// environment.
        /// </summary>
        public override List<ItemNode> ItemNodes => _pluginItemNodes;

        /// <summary>
        /// The administration host shows a HelpPage instance for the plugin node.
        /// </summary>
        public override System.Windows.Forms.UserControl GenerateUserControl()
        {
            return new HelpPage();
        }

        /// <summary>
        /// The help page does not fill the whole panel.
        /// </summary>
        public override bool UserControlFillEntirePanel => false;

        #endregion

        #region ClientPluginDefinition members

        /// <summary>
        /// Filled only in the smart client; ViewItemToolbarPlugins and ViewLayouts below stay
        /// empty.
        /// </summary>
        public override List<ViewItemPlugin> ViewItemPlugins => _viewItemPlugins;

        public override List<WorkSpacePlugin> WorkSpacePlugins => _workSpacePlugins;

        public override List<ViewItemToolbarPlugin> ViewItemToolbarPlugins => _viewItemToolbarPlugins;

        public override List<WorkSpaceToolbarPlugin> WorkSpaceToolbarPlugins => _workSpaceToolbarPlugins;

        public override List<ViewLayout> ViewLayouts => _viewLayouts;

        #endregion

        /// <summary>
        /// Returns the same collection as SecurityPanelContextMenu, so it shares the names filled
        /// in Init.
        /// </summary>
        internal static Collection<MapAlarmContextMenu> MapAlarmContextMenuList => SecurityPanelContextMenu;

        /// <summary>
        /// Event arguments carrying one element ID for subscribers of OnNewEventRecord.
        /// </summary>
        public class NewVariationEvent : EventArgs
        {
            public Guid ElementoID { get; set; }

            public NewVariationEvent() { }
        }
    }
}
