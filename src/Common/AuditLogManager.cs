/*
 * Registers a fixed set of audit message definitions with the platform's log client, in English
 * and Italian, and then writes audit entries that refer to them by id. Init must run first: it
 * registers both dictionaries and caches the first server item, which the login and logout entries
 * use as their related object. BuildDictionary turns each message id into a LogMessage whose text
 * is the shared prefix plus a culture-specific resource string. Each audit method sends one entry
 * with the Application and Component values used at registration, a message id, an item, an
 * argument dictionary and the result "Granted".
 */
using System.Collections.Generic;
using VideoOS.Platform;
using VideoOS.Platform.Log;

namespace CalroVan.Common
{
    internal class AuditLogManager
    {
        /// <summary>
        /// Application and Component appear in both dictionary registrations and in every
        /// AuditEntry call below. Keeping each in a single constant means the registration and the
        /// entries always carry the same values.
        /// </summary>
        private const string Application = "VALSANO - lares 4.0";
        private const string Component = "KSLogManager";
        /// <summary>
        /// Prefix placed before every localized message text built in BuildDictionary, so each text
        /// starts with this header even when the resource lookup yields nothing.
        /// </summary>
        private const string msgHeader = "VALSANO: ";

        /// <summary>
        /// Message ids. Each constant is used once as a dictionary key and as that LogMessage's Id,
        /// and again by exactly one audit method to pick the entry. The ids must stay distinct,
        /// because Dictionary.Add throws on a repeated key.
        /// </summary>
        private const string msgLogin = "VALSANO.UserLogin";
        private const string msgLogout = "VALSANO.UserLogout";

        /// <summary>
        /// Command ids for operations on panels, partitions, zones, outputs and scenarios. The
        /// matching audit methods pass the affected Item as the entry's related object.
        /// </summary>
        private const string msgResetAlarms = "VALSANO.COMMAND_SECURITYPANEL_RESET_ALARM";
        private const string msgResetFaults = "VALSANO.COMMAND_SECURITYPANEL_RESET_FAULTS";
        private const string msgResetComms = "VALSANO.COMMAND_SECURITYPANEL_RESET_COMMS";
        private const string msgAlarmBlock = "VALSANO.COMMAND_SECURITYPANEL_ALARM_BLOCK";
        private const string msgTotalBlock = "VALSANO.COMMAND_SECURITYPANEL_TOTAL_BLOCK";
        private const string msgUnblock = "VALSANO.COMMAND_SECURITYPANEL_UNBLOCK";
        private const string msgPartitionArm = "VALSANO.COMMAND_PARTITION_ARM";
        private const string msgPartitionDisarm = "VALSANO.COMMAND_PARTITION_DISARM";
        private const string msgZoneInclude = "VALSANO.COMMAND_ZONE_INCLUDE";
        private const string msgZoneExclude = "VALSANO.COMMAND_ZONE_EXCLUDE";
        private const string msgOutSet = "VALSANO.COMMAND_OUT_SET";
        private const string msgOutReset = "VALSANO.COMMAND_OUT_RESET";
        private const string msgOutToggle = "VALSANO.COMMAND_OUT_TOGGLE";
        private const string msgScenarioExecute = "VALSANO.COMMAND_SCENARIO_EXECUTE";

        /// <summary>
        /// Configuration ids, for creating, deleting and refreshing panels and for enabling or
        /// disabling items.
        /// </summary>
        private const string msgCreateSP = "VALSANO.CONFIG_SECURITYPANEL_CREATE";
        private const string msgDeleteSP = "VALSANO.CONFIG_SECURITYPANEL_DELETE";
        private const string msgItemEnabled = "VALSANO.CONFIG_ITEM_ENABLED";
        private const string msgItemDisabled = "VALSANO.CONFIG_ITEM_DISABLED";
        private const string msgRefreshSP = "VALSANO.CONFIG_SECURITYPANEL_REFRESH";

        /// <summary>
        /// Cached first item of Kind.Server, set by Init and used as the related object for login
        /// and logout entries. It stays null if Init was never called or failed before this
        /// assignment.
        /// </summary>
        private static Item ServerItem;
        /// <summary>
        /// Shared ResourceManager that is reassigned on each BuildDictionary call, so it only holds
        /// the culture built last. After RegisterLogMessages it refers to the Italian resources,
        /// which have already been released.
        /// </summary>
        private static System.Resources.ResourceManager resMgr;

        /// <summary>
        /// inizializza l'oggetto Log Manager.
        /// </summary>
        internal static void Init()
        {
            // Any failure is caught and logged, so the caller carries on even if registration or
            // the server lookup failed. The audit methods can still be called afterwards.
            try
            {
                // Registration runs before the server lookup, so an exception here also leaves
                // ServerItem unset.
                RegisterLogMessages();
                // Index 0 throws if no server item is configured. The catch then logs the message,
                // and ServerItem keeps its previous value.
                ServerItem = Configuration.Instance.GetItemsByKind(Kind.Server)[0];
            }
            catch (System.Exception e)
            {
                // The error is only written through Logger. Init returns normally and gives the
                // caller no sign of the failure.
                Logger.Log(Logger.LogMsgType.Error, "Error Init Log Manager: " + e.Message);
            }
        }

        /// <summary>
        /// registra i messaggi di audit con i vari linguaggi
        /// </summary>
        internal static void RegisterLogMessages()
        {
            // One dictionary per culture: the en-US registration takes its texts from the "en"
            // resources and the it-IT one from "it". Both use the same Application, Component and
            // message ids, so only the message text differs between them.
            LogMessageDictionary logMessages = new LogMessageDictionary(
                "en-US",
                "20.2.1",
                Application,
                Component,
                BuildDictionary("en"), "EXTERNAL");
            // Each dictionary is registered as soon as it is built. If building the Italian one
            // throws, the English one has already been registered.
            LogClient.Instance.RegisterDictionary(logMessages);

            LogMessageDictionary dictIT = new LogMessageDictionary(
                "it-IT",
                "20.2.1",
                Application,
                Component,
                BuildDictionary("it"), "EXTERNAL");
            LogClient.Instance.RegisterDictionary(dictIT);
        }

        // costruisce il dizionario dei vari linguaggi
        private static Dictionary<string, LogMessage> BuildDictionary(string culture)
        {
            // Builds one LogMessage per id. All messages share Group "Audit", Status "StatusQuo"
            // and RelatedObjectKind Kind.Server; only Category, Severity and the resource key vary
            // from message to message.
            Dictionary<string, LogMessage> dict = new Dictionary<string, LogMessage>();
            // Category names. Login, logout and the two block commands use SECURITY; scenario
            // execution and the configuration messages use MANAGEMENT; the remaining commands use
            // IOANDEVENTS.
            string SECURITY = "SECURITY";
            string MANAGEMENT = "MANAGEMENT";
            string IOANDEVENTS = "IOANDEVENTS";
            // The resource base name is built from the culture code. For example, "it" gives
            // "CalroVan.Languages.Lang_it", which must be embedded in this assembly. If GetString
            // finds no key it returns null, and the message text is then only "VALSANO: ".
            resMgr = new System.Resources.ResourceManager("CalroVan.Languages.Lang_" + culture, System.Reflection.Assembly.GetExecutingAssembly());

            // Besides ItemEnabled and ItemDisabled, login and logout are the only messages whose
            // audit calls pass a p1 argument. All other messages are written with an empty
            // argument dictionary.
            dict.Add(msgLogin, new LogMessage
            {
                Id = msgLogin,
                Category = SECURITY,
                Message = msgHeader + resMgr.GetString("AuditMsgUserLogin"),
                Group = "Audit",
                Severity = "Info",
                Status = "StatusQuo",
                RelatedObjectKind = Kind.Server
            });
            dict.Add(msgLogout, new LogMessage
            {
                Id = msgLogout,
                Category = SECURITY,
                Message = msgHeader + resMgr.GetString("AuditMsgUserLogout"),
                Group = "Audit",
                Severity = "Info",
                Status = "StatusQuo",
                RelatedObjectKind = Kind.Server
            });
            dict.Add(msgResetAlarms, new LogMessage
            {
                Id = msgResetAlarms,
                Category = IOANDEVENTS,
                Message = msgHeader + resMgr.GetString("AuditMsgResetAlarms"),
                Group = "Audit",
                Severity = "Info",
                Status = "StatusQuo",
                RelatedObjectKind = Kind.Server
            });
            dict.Add(msgResetFaults, new LogMessage
            {
                Id = msgResetFaults,
                Category = IOANDEVENTS,
                Message = msgHeader + resMgr.GetString("AuditMsgResetFaults"),
                Group = "Audit",
                Severity = "Info",
                Status = "StatusQuo",
                RelatedObjectKind = Kind.Server
            });
            dict.Add(msgResetComms, new LogMessage
            {
                Id = msgResetComms,
                Category = IOANDEVENTS,
                Message = msgHeader + resMgr.GetString("AuditMsgResetComms"),
                Group = "Audit",
                Severity = "Info",
                Status = "StatusQuo",
                RelatedObjectKind = Kind.Server
            });
            // Alarm block, total block, security panel deletion and item disabling are the four
            // messages with Severity "Warning"; every other message is "Info".
            dict.Add(msgAlarmBlock, new LogMessage
            {
                Id = msgAlarmBlock,
                Category = SECURITY,
                Message = msgHeader + resMgr.GetString("AuditMsgAlarmsBlock"),
                Group = "Audit",
                Severity = "Warning",
                Status = "StatusQuo",
                RelatedObjectKind = Kind.Server
            });
            dict.Add(msgTotalBlock, new LogMessage
            {
                Id = msgTotalBlock,
                Category = SECURITY,
                Message = msgHeader + resMgr.GetString("AuditMsgTotalBlock"),
                Group = "Audit",
                Severity = "Warning",
                Status = "StatusQuo",
                RelatedObjectKind = Kind.Server
            });
            // Unblock is in IOANDEVENTS with Info severity, unlike the two block messages, which
            // are SECURITY and Warning.
            dict.Add(msgUnblock, new LogMessage
            {
                Id = msgUnblock,
                Category = IOANDEVENTS,
                Message = msgHeader + resMgr.GetString("AuditMsgUnblock"),
                Group = "Audit",
                Severity = "Info",
                Status = "StatusQuo",
                RelatedObjectKind = Kind.Server
            });
            dict.Add(msgPartitionArm, new LogMessage
            {
                Id = msgPartitionArm,
                Category = IOANDEVENTS,
                Message = msgHeader + resMgr.GetString("AuditMsgPartitionArm"),
                Group = "Audit",
                Severity = "Info",
                Status = "StatusQuo",
                RelatedObjectKind = Kind.Server
            });
            dict.Add(msgPartitionDisarm, new LogMessage
            {
                Id = msgPartitionDisarm,
                Category = IOANDEVENTS,
                Message = msgHeader + resMgr.GetString("AuditMsgPartitionDisarm"),
                Group = "Audit",
                Severity = "Info",
                Status = "StatusQuo",
                RelatedObjectKind = Kind.Server
            });
            // The resource keys do not always repeat the id wording. Zone include and exclude read
            // AuditMsgZoneInclusion and AuditMsgZoneExclusion, and alarm block reads
            // AuditMsgAlarmsBlock, so a new language resource file must use these exact keys.
            dict.Add(msgZoneInclude, new LogMessage
            {
                Id = msgZoneInclude,
                Category = IOANDEVENTS,
                Message = msgHeader + resMgr.GetString("AuditMsgZoneInclusion"),
                Group = "Audit",
                Severity = "Info",
                Status = "StatusQuo",
                RelatedObjectKind = Kind.Server
            });
            dict.Add(msgZoneExclude, new LogMessage
            {
                Id = msgZoneExclude,
                Category = IOANDEVENTS,
                Message = msgHeader + resMgr.GetString("AuditMsgZoneExclusion"),
                Group = "Audit",
                Severity = "Info",
                Status = "StatusQuo",
                RelatedObjectKind = Kind.Server
            });
            dict.Add(msgOutSet, new LogMessage
            {
                Id = msgOutSet,
                Category = IOANDEVENTS,
                Message = msgHeader + resMgr.GetString("AuditMsgOutSet"),
                Group = "Audit",
                Severity = "Info",
                Status = "StatusQuo",
                RelatedObjectKind = Kind.Server
            });
            dict.Add(msgOutReset, new LogMessage
            {
                Id = msgOutReset,
                Category = IOANDEVENTS,
                Message = msgHeader + resMgr.GetString("AuditMsgOutReset"),
                Group = "Audit",
                Severity = "Info",
                Status = "StatusQuo",
                RelatedObjectKind = Kind.Server
            });
            dict.Add(msgOutToggle, new LogMessage
            {
                Id = msgOutToggle,
                Category = IOANDEVENTS,
                Message = msgHeader + resMgr.GetString("AuditMsgOutToggle"),
                Group = "Audit",
                Severity = "Info",
                Status = "StatusQuo",
                RelatedObjectKind = Kind.Server
            });
            dict.Add(msgScenarioExecute, new LogMessage
            {
                Id = msgScenarioExecute,
                Category = MANAGEMENT,
                Message = msgHeader + resMgr.GetString("AuditMsgScenarioExecute"),
                Group = "Audit",
                Severity = "Info",
                Status = "StatusQuo",
                RelatedObjectKind = Kind.Server
            });

            // configuration
            dict.Add(msgCreateSP, new LogMessage
            {
                Id = msgCreateSP,
                Category = MANAGEMENT,
                Message = msgHeader + resMgr.GetString("AuditMsgCreateSP"),
                Group = "Audit",
                Severity = "Info",
                Status = "StatusQuo",
                RelatedObjectKind = Kind.Server
            });
            dict.Add(msgDeleteSP, new LogMessage
            {
                Id = msgDeleteSP,
                Category = MANAGEMENT,
                Message = msgHeader + resMgr.GetString("AuditMsgDeleteSP"),
                Group = "Audit",
                Severity = "Warning",
                Status = "StatusQuo",
                RelatedObjectKind = Kind.Server
            });
            dict.Add(msgItemEnabled, new LogMessage
            {
                Id = msgItemEnabled,
                Category = MANAGEMENT,
                Message = msgHeader + resMgr.GetString("AuditMsgItemEnabled"),
                Group = "Audit",
                Severity = "Info",
                Status = "StatusQuo",
                RelatedObjectKind = Kind.Server
            });
            dict.Add(msgItemDisabled, new LogMessage
            {
                Id = msgItemDisabled,
                Category = MANAGEMENT,
                Message = msgHeader + resMgr.GetString("AuditMsgItemDisabled"),
                Group = "Audit",
                Severity = "Warning",
                Status = "StatusQuo",
                RelatedObjectKind = Kind.Server
            });
            dict.Add(msgRefreshSP, new LogMessage
            {
                Id = msgRefreshSP,
                Category = MANAGEMENT,
                Message = msgHeader + resMgr.GetString("AuditMsgRefreshSP"),
                Group = "Audit",
                Severity = "Info",
                Status = "StatusQuo",
                RelatedObjectKind = Kind.Server
            });
            // The resource set is released only after every GetString call has run. The texts
            // already copied into the LogMessage objects are kept in the returned dictionary.
            resMgr.ReleaseAllResources();
            return dict;
        }

        /// <summary>
        /// Audit user login
        /// </summary>
        /// <param name="Client"></param>
        internal static void UserLogin(string Client)
        {
            // UserLogin and UserLogout relate their entry to the cached ServerItem rather than to
            // an item argument, so they rely on Init having found a server. The client string is
            // passed under key p1.
            Dictionary<string, string> args = new Dictionary<string, string> { { "p1", Client } };
            // The last argument is the fixed string "Granted" in every call in this class; none of
            // the methods takes a result from its caller.
            LogClient.Instance.AuditEntry(Application, Component, msgLogin, ServerItem, args, "Granted");
        }

        /// <summary>
        /// Audit user LOGOUT
        /// </summary>
        /// <param name="Client"></param>
        internal static void UserLogout(string Client)
        {
            Dictionary<string, string> args = new Dictionary<string, string> { { "p1", Client } };
            LogClient.Instance.AuditEntry(Application, Component, msgLogout, ServerItem, args, "Granted");
        }

        /// <summary>
        /// Audit alarm reset
        /// </summary>
        /// <param name="SecurityPanel"></param>
        internal static void ResetAlarms(Item SecurityPanel)
        {
            // Command audits pass the acted-on item itself with an empty argument dictionary. The
            // item and the message text are the only context the entry carries, and the caller
            // decides which item is related.
            LogClient.Instance.AuditEntry(Application, Component, msgResetAlarms, SecurityPanel, new Dictionary<string, string>(), "Granted");
        }

        /// <summary>
        /// Audit fault reset
        /// </summary>
        /// <param name="SecurityPanel"></param>
        internal static void ResetFaults(Item SecurityPanel)
        {
            LogClient.Instance.AuditEntry(Application, Component, msgResetFaults, SecurityPanel, new Dictionary<string, string>(), "Granted");
        }

        /// <summary>
        /// Audit comms reset
        /// </summary>
        /// <param name="SecurityPanel"></param>
        internal static void ResetComms(Item SecurityPanel)
        {
            LogClient.Instance.AuditEntry(Application, Component, msgResetComms, SecurityPanel, new Dictionary<string, string>(), "Granted");
        }

        /// <summary>
        /// Audit total block
        /// </summary>
        /// <param name="SecurityPanel"></param>
        internal static void TotalBlock(Item SecurityPanel)
        {
            LogClient.Instance.AuditEntry(Application, Component, msgTotalBlock, SecurityPanel, new Dictionary<string, string>(), "Granted");
        }

        /// <summary>
        /// Audit alarms block
        /// </summary>
        /// <param name="SecurityPanel"></param>
        internal static void AlarmsBlock(Item SecurityPanel)
        {
            LogClient.Instance.AuditEntry(Application, Component, msgAlarmBlock, SecurityPanel, new Dictionary<string, string>(), "Granted");
        }

        /// <summary>
        /// Audit unblock
        /// </summary>
        /// <param name="SecurityPanel"></param>
        internal static void Unblock(Item SecurityPanel)
        {
            LogClient.Instance.AuditEntry(Application, Component, msgUnblock, SecurityPanel, new Dictionary<string, string>(), "Granted");
        }

        /// <summary>
        /// Audit zone inclusion
        /// </summary>
        /// <param name="Zone"></param>
        internal static void ZoneInclude(Item Zone)
        {
            LogClient.Instance.AuditEntry(Application, Component, msgZoneInclude, Zone, new Dictionary<string, string>(), "Granted");
        }

        /// <summary>
        /// Audit zone exclude
        /// </summary>
        /// <param name="Zone"></param>
        internal static void ZoneExclude(Item Zone)
        {
            LogClient.Instance.AuditEntry(Application, Component, msgZoneExclude, Zone, new Dictionary<string, string>(), "Granted");
        }

        /// <summary>
        /// Audit Partition Arm
        /// </summary>
        /// <param name="Partition"></param>
        internal static void PartitionArm(Item Partition)
        {
            LogClient.Instance.AuditEntry(Application, Component, msgPartitionArm, Partition, new Dictionary<string, string>(), "Granted");
        }

        /// <summary>
        /// Audit partition disarm
        /// </summary>
        /// <param name="Partition"></param>
        internal static void PartitionDisarm(Item Partition)
        {
            LogClient.Instance.AuditEntry(Application, Component, msgPartitionDisarm, Partition, new Dictionary<string, string>(), "Granted");
        }

        /// <summary>
        /// Audit output set
        /// </summary>
        /// <param name="Output"></param>
        internal static void OutSet(Item Output)
        {
            LogClient.Instance.AuditEntry(Application, Component, msgOutSet, Output, new Dictionary<string, string>(), "Granted");
        }

        /// <summary>
        /// Audit output reset
        /// </summary>
        /// <param name="Output"></param>
        internal static void OutReset(Item Output)
        {
            LogClient.Instance.AuditEntry(Application, Component, msgOutReset, Output, new Dictionary<string, string>(), "Granted");
        }

        /// <summary>
        /// Audit output toggle
        /// </summary>
        /// <param name="Output"></param>
        internal static void OutToggle(Item Output)
        {
            LogClient.Instance.AuditEntry(Application, Component, msgOutToggle, Output, new Dictionary<string, string>(), "Granted");
        }

        /// <summary>
        /// Audit scenario execute
        /// </summary>
        /// <param name="Scenario"></param>
        internal static void ScenarioExecute(Item Scenario)
        {
            LogClient.Instance.AuditEntry(Application, Component, msgScenarioExecute, Scenario, new Dictionary<string, string>(), "Granted");
        }



        /// <summary>
        /// Audit config create Security Panel
        /// </summary>
        /// <param name="SecurityPanel"></param>
        internal static void CreateSecurityPanel(Item SecurityPanel)
        {
            LogClient.Instance.AuditEntry(Application, Component, msgCreateSP, SecurityPanel, new Dictionary<string, string>(), "Granted");
        }

        /// <summary>
        /// Audit config delete Security Panel
        /// </summary>
        /// <param name="SecurityPanel"></param>
        internal static void DeleteSecurityPanel(Item SecurityPanel)
        {
            LogClient.Instance.AuditEntry(Application, Component, msgDeleteSP, SecurityPanel, new Dictionary<string, string>(), "Granted");
        }

        /// <summary>
        /// Audit config security Panel Items
        /// </summary>
        /// <param name="item"></param>
        internal static void ItemEnableStateChange(Item item)
        {
            string name = string.Empty;
            // Picks a localized default name for the item's kind from Helper's ResourceManager,
            // not from this class's resMgr. The checks run in order and stop at the first match.
            // For an item whose Kind matches none of the five kinds, name stays string.Empty and
            // is still sent as p1.
            if (item.FQID.Kind.Equals(KSDefinition.SecurityPanelKind))
            {
                name = Helper.resMgr.GetString("DefaultSecurityPanelName");
            }
            else if (item.FQID.Kind.Equals(KSDefinition.PartitionKind))
            {
                name = Helper.resMgr.GetString("DefaultPartitionName");
            }
            else if (item.FQID.Kind.Equals(KSDefinition.ZoneKind))
            {
                name = Helper.resMgr.GetString("DefaultZoneName");
            }
            else if (item.FQID.Kind.Equals(KSDefinition.OutKind))
            {
                name = Helper.resMgr.GetString("DefaultOutName");
            }
            else if (item.FQID.Kind.Equals(KSDefinition.ScenarioKind))
            {
                name = Helper.resMgr.GetString("DefaultScenarioName");
            }
            Dictionary<string, string> args = new Dictionary<string, string> { { "p1", name } };
            // The item's current Enabled value chooses the message: true logs CONFIG_ITEM_ENABLED
            // at Info, and false logs CONFIG_ITEM_DISABLED at Warning. The state is read at call
            // time, so the item must already hold its new Enabled value for the entry to match the
            // change.
            if (item.Enabled)
            {
                LogClient.Instance.AuditEntry(Application, Component, msgItemEnabled, item, args, "Granted");
            }
            else
            {
                LogClient.Instance.AuditEntry(Application, Component, msgItemDisabled, item, args, "Granted");
            }
        }

        /// <summary>
        /// Audit security panel refresh
        /// </summary>
        /// <param name="SecurityPanel"></param>
        internal static void RefreshSecurityPanel(Item SecurityPanel)
        {
            // Follows the same pattern as the other panel commands: the panel item is the related
            // object, and no arguments are sent.
            LogClient.Instance.AuditEntry(Application, Component, msgRefreshSP, SecurityPanel, new Dictionary<string, string>(), "Granted");
        }
    }
}
