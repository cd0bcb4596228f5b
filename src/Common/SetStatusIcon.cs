/*
 * Keeps the map icon of a security panel and of its zones, outputs, partitions and scenarios in
 * step with the live status held in a SecuritySystem. Init creates the single shared instance on
 * first use and then runs ItemIcon. ItemIcon finds the panel item matching the system's Centrale
 * and refreshes the panel, then every zone, output, partition and scenario the item managers
 * return for it. Each per-item method picks one icon by testing states in a fixed priority order
 * and returns true at once when the item already shows that icon. Otherwise it stores the new
 * icon, saves the item, posts a TriggerCommand message carrying a STATUS_ITEM_* event name, logs
 * the change and tells EventServerControl. One volatile busy flag per item kind makes a call that
 * arrives while another of the same kind is running log its caller and return false.
 */
using System;
using System.Diagnostics;
using VideoOS.Platform;
using VideoOS.Platform.Background;
using VideoOS.Platform.Messaging;

using CalroVan.Admin;

namespace CalroVan.Common
{
    /// <summary>
    /// Instances come only from Init, since the constructor is private; Init fills the static
    /// Instance and Dispose(true) clears it.
    /// </summary>
    internal class SetStatusIcon : IDisposable
    {
        /// <summary>
        /// Null before the first Init and again after Dispose(true); a later Init then builds a
        /// fresh object.
        /// </summary>
        public static SetStatusIcon Instance { get; internal set; }

        /// <summary>
        /// Each flag is set on entry to the matching per-item method and cleared on every return
        /// path after it was set, the catch block included. While it is true, a second call for the
        /// same kind logs and returns false instead of waiting. The kinds are independent, so a
        /// zone update can run while a partition update is in progress.
        /// </summary>
        private volatile bool IsSecurityPanelBusy = false;
        private volatile bool IsZoneBusy = false;
        private volatile bool IsOutputBusy = false;
        private volatile bool IsPartitionBusy = false;
        private volatile bool IsScenarioBusy = false;

        /// <summary>
        /// Private so that the only way to get an instance is through Init.
        /// </summary>
        private SetStatusIcon() { } // Constructor

        /// <summary>
        /// Creates the shared instance only when none exists, so repeated calls reuse it, and then
        /// refreshes every icon that belongs to sysElement.
        /// </summary>
        public static void Init(GlobalSystemElement sysElement)
        {
            if (Instance == null)
                Instance = new SetStatusIcon();

            Instance.ItemIcon(sysElement);
        }

        /// <summary>
        /// Does nothing when sysElement is null or not connected. Otherwise the panel item is
        /// looked up among the enabled security panel items by matching its ObjectId to the ItemID
        /// of the system's Centrale. With no match, nothing is refreshed.
        /// </summary>
        public void ItemIcon(GlobalSystemElement sysElement)
        {
            if (sysElement == null || !sysElement.IsConnected)
                return;

            // The match compares FQID.ObjectId with Centrale.ItemID, and Find returns the first
            // enabled item that matches.
            var SecurityPanel = SecurityPanelItemManager.Instance.GetEnabledItems().Find(X => X.FQID.ObjectId.Equals(sysElement.System.Centrale.ItemID));

            // The panel is refreshed before its child items. The child refreshes run whatever the
            // panel call returns, and that result is ignored.
            if (SecurityPanel != null)
            {
                this.SecurityPanel(sysElement.System, SecurityPanel);
                AllZones(sysElement.System, SecurityPanel);
                AllOutputs(sysElement.System, SecurityPanel);
                AllPartitions(sysElement.System, SecurityPanel);
                AllScenarios(sysElement.System, SecurityPanel);
            }
        }
        #region Status Security Panel
        /// <summary>
        /// Returns false when an argument is null, when another panel update is running, when
        /// SystemData is empty, when the system has no Centrale, or when the update throws. Returns
        /// true both when the icon already matched and when it was changed.
        /// </summary>
        public bool SecurityPanel(SecuritySystem Sistema, Item securityPanel)
        {
            if (Sistema == null || securityPanel == null)
                return false;

            if (IsSecurityPanelBusy)
            {
                // StackFrame(1) names the method that called this one, so the log shows which
                // caller was turned away, together with the current environment type.
                Logger.Log(Logger.LogMsgType.Info, "Set Security Panel Icon Busy (" + (new StackFrame(1)).GetMethod().Name + " - " + Enum.GetName(typeof(EnvironmentType), EnvironmentManager.Instance.EnvironmentType) + ")");
                return false;
            }
            IsSecurityPanelBusy = true;

            // An empty SystemData property stops the update here with false, before any status
            // field is read.
            if (string.IsNullOrEmpty(securityPanel.Properties["SystemData"]))
            {
                IsSecurityPanelBusy = false;
                return false;
            }

            var Centrale = Sistema.Centrale;
            if (Centrale == null)
            {
                IsSecurityPanelBusy = false;
                return false;
            }

            // Each status text counts as active when it is anything other than the empty string;
            // the arming state must equal exactly "D".
            bool IsAlarming = !Centrale.Status.SystemAlarm.Equals(string.Empty);
            bool IsBlocked = !Centrale.Status.SystemFreeze.Equals(string.Empty);
            bool IsFailure = !Centrale.Status.SystemFault.Equals(string.Empty);
            bool IsTampering = !Centrale.Status.SystemTamper.Equals(string.Empty);
            bool IsDisarmed = Centrale.Status.ArmingState.Equals("D");

            // Stays empty only on the early-return paths; every branch that changes the icon
            // assigns an event name before the save.
            string eventType = string.Empty;
            try
            {
                // Branches are tested in priority order: disabled, offline, alarm, blocked,
                // tampering, fault, disarmed, then quiet, and only the first match is applied. For
                // example, an enabled, online panel whose SystemFreeze and SystemTamper are both
                // non-empty gets the blocked icon, because blocked is tested before tampering.
                if (!securityPanel.Enabled)
                {
                    // Comparing with the current key before writing means an unchanged state costs
                    // no save, message or log. Each branch repeats this check for its own icon.
                    if (securityPanel.MapIconKey == KSDefinition.SecurityPanelIconDisabledID)
                    {
                        IsSecurityPanelBusy = false;
                        return true;
                    }
                    eventType = "STATUS_ITEM_DISABLED";
                    // The icon ID is written both into the MapIconID property, as text, and into
                    // MapIconKey, so the stored property and the live key agree after SaveItem.
                    securityPanel.Properties["MapIconID"] = KSDefinition.SecurityPanelIconDisabledID.ToString();
                    securityPanel.MapIconKey = KSDefinition.SecurityPanelIconDisabledID;
                }
                else if (!Centrale.IsOnline)
                {
                    // An offline Centrale outranks every alarm, freeze, tamper and fault value,
                    // which are not looked at in this case.
                    if (securityPanel.MapIconKey == KSDefinition.SecurityPanelIconOfflineID)
                    {
                        IsSecurityPanelBusy = false;
                        return true;
                    }
                    eventType = "STATUS_ITEM_LINE";
                    securityPanel.Properties["MapIconID"] = KSDefinition.SecurityPanelIconOfflineID.ToString();
                    securityPanel.MapIconKey = KSDefinition.SecurityPanelIconOfflineID;
                }
                else if (IsAlarming)
                {
                    if (securityPanel.MapIconKey == KSDefinition.SecurityPanelIconAlarmID)
                    {
                        IsSecurityPanelBusy = false;
                        return true;
                    }
                    eventType = "STATUS_ITEM_ALARM";
                    securityPanel.Properties["MapIconID"] = KSDefinition.SecurityPanelIconAlarmID.ToString();
                    securityPanel.MapIconKey = KSDefinition.SecurityPanelIconAlarmID;
                }
                else if (IsBlocked)
                {
                    if (securityPanel.MapIconKey == KSDefinition.SecurityPanelIconBlockedID)
                    {
                        IsSecurityPanelBusy = false;
                        return true;
                    }
                    eventType = "STATUS_ITEM_BLOCKED";
                    securityPanel.Properties["MapIconID"] = KSDefinition.SecurityPanelIconBlockedID.ToString();
                    securityPanel.MapIconKey = KSDefinition.SecurityPanelIconBlockedID;
                }
                else if (IsTampering)
                {
                    if (securityPanel.MapIconKey == KSDefinition.SecurityPanelIconTamperingID)
                    {
                        IsSecurityPanelBusy = false;
                        return true;
                    }
                    eventType = "STATUS_ITEM_TAMPERING";
                    securityPanel.Properties["MapIconID"] = KSDefinition.SecurityPanelIconTamperingID.ToString();
                    securityPanel.MapIconKey = KSDefinition.SecurityPanelIconTamperingID;
                }
                else if (IsFailure)
                {
                    if (securityPanel.MapIconKey == KSDefinition.SecurityPanelIconFailureID)
                    {
                        IsSecurityPanelBusy = false;
                        return true;
                    }
                    eventType = "STATUS_ITEM_FAULT";
                    securityPanel.Properties["MapIconID"] = KSDefinition.SecurityPanelIconFailureID.ToString();
                    securityPanel.MapIconKey = KSDefinition.SecurityPanelIconFailureID;
                }
                else if (IsDisarmed)
                {
                    if (securityPanel.MapIconKey == KSDefinition.SecurityPanelIconDisarmedID)
                    {
                        IsSecurityPanelBusy = false;
                        return true;
                    }
                    eventType = "STATUS_ITEM_DISARMED";
                    securityPanel.Properties["MapIconID"] = KSDefinition.SecurityPanelIconDisarmedID.ToString();
                    securityPanel.MapIconKey = KSDefinition.SecurityPanelIconDisarmedID;
                }
                else
                {
                    if (securityPanel.MapIconKey == KSDefinition.SecurityPanelIconQuietID)
                    {
                        IsSecurityPanelBusy = false;
                        return true;
                    }
                    eventType = "STATUS_ITEM_QUIET";
                    securityPanel.Properties["MapIconID"] = KSDefinition.SecurityPanelIconQuietID.ToString();
                    securityPanel.MapIconKey = KSDefinition.SecurityPanelIconQuietID;
                }

                // Saving, posting, logging and notifying run only after a branch changed the icon.
                // If any of them throws, the catch logs the message, clears the flag and returns
                // false, while the icon fields set above stay changed on the in-memory item.
                SecurityPanelItemManager.Instance.SaveItem(securityPanel);

                // The TriggerCommand message carries the STATUS_ITEM_* event name as Data and the
                // item's FQID, so whoever receives it can tell which item changed and to what.
                Message message = new Message(VideoOS.Platform.Messaging.MessageId.Control.TriggerCommand)
                {
                    Data = eventType,
                    RelatedFQID = securityPanel.FQID,
                    Reason = "UserAction",
                };

                // The message is posted after SaveItem, so a save that throws means no message is
                // sent for that change.
                EnvironmentManager.Instance.PostMessage(message);

                Logger.Log(Logger.LogMsgType.Info, "Modified Security Panel Icon \"" + securityPanel.Name + "\": " + eventType);

                EventServerControl.Instance.ItemStatusChanged(securityPanel);
            }
            catch (Exception ex)
            {
                // Only the exception text is logged, without the item name; the partition handler
                // is the one that adds the name.
                Logger.Log(Logger.LogMsgType.Error, "Error: " + ex.Message);
                IsSecurityPanelBusy = false;
                return false;
            }

            IsSecurityPanelBusy = false;
            return true;
        }
        #endregion

        #region Status All Zones
        /// <summary>
        /// Calls Zone for each item the zone manager returns for this panel. Results are ignored,
        /// so an item turned away because another zone update was running is not retried here.
        /// </summary>
        public void AllZones(SecuritySystem Sistema, Item securityPanel)
        {
            var toChangeList = ZoneItemManager.Instance.GetItems(securityPanel);

            foreach (var toChange in toChangeList)
                Zone(Sistema, toChange);
        }
        #endregion

        #region Status Zone
        /// <summary>
        /// Returns false for null arguments, a busy zone update, a zone item with no entry in
        /// ElencoZone whose ItemID equals its ObjectId, or an exception. Returns true when the icon
        /// already matched or was changed.
        /// </summary>
        public bool Zone(SecuritySystem Sistema, Item zoneItem)
        {
            if (Sistema == null || zoneItem == null)
                return false;

            if (IsZoneBusy)
            {
                Logger.Log(Logger.LogMsgType.Info, "Set Zone Icon Busy (" + (new StackFrame(1)).GetMethod().Name + " - " + Enum.GetName(typeof(EnvironmentType), EnvironmentManager.Instance.EnvironmentType) + ")");
                return false;
            }
            IsZoneBusy = true;

            var Zona = Sistema.ElencoZone.Find(X => X.ItemID.Equals(zoneItem.FQID.ObjectId));
            if (Zona == null)
            {
                IsZoneBusy = false;
                return false;
            }

            string eventType = string.Empty;
            try
            {
                // Order is disabled first, then OperativeStatus "A" for alarm, "T" for tampering
                // and "FM" for fault. Any other value falls to the quiet icon, and the comparisons
                // are exact and case-sensitive, so for example "a" or "F" both end up quiet.
                if (!zoneItem.Enabled)
                {
                    if (zoneItem.MapIconKey == KSDefinition.ZoneIconDisabledID)
                    {
                        IsZoneBusy = false;
                        return true;
                    }
                    eventType = "STATUS_ITEM_DISABLED";
                    zoneItem.Properties["MapIconID"] = KSDefinition.ZoneIconDisabledID.ToString();
                    zoneItem.MapIconKey = KSDefinition.ZoneIconDisabledID;
                }
                else if (Zona.Status.OperativeStatus.Equals("A"))
                {
                    if (zoneItem.MapIconKey == KSDefinition.ZoneIconAlarmID)
                    {
                        IsZoneBusy = false;
                        return true;
                    }
                    eventType = "STATUS_ITEM_ALARM";
                    zoneItem.Properties["MapIconID"] = KSDefinition.ZoneIconAlarmID.ToString();
                    zoneItem.MapIconKey = KSDefinition.ZoneIconAlarmID;
                }
                else if (Zona.Status.OperativeStatus.Equals("T"))
                {
                    if (zoneItem.MapIconKey == KSDefinition.ZoneIconTamperingID)
                    {
                        IsZoneBusy = false;
                        return true;
                    }
                    eventType = "STATUS_ITEM_TAMPERING";
                    zoneItem.Properties["MapIconID"] = KSDefinition.ZoneIconTamperingID.ToString();
                    zoneItem.MapIconKey = KSDefinition.ZoneIconTamperingID;
                }
                else if (Zona.Status.OperativeStatus.Equals("FM"))
                {
                    if (zoneItem.MapIconKey == KSDefinition.ZoneIconFaultID)
                    {
                        IsZoneBusy = false;
                        return true;
                    }
                    eventType = "STATUS_ITEM_FAULT";
                    zoneItem.Properties["MapIconID"] = KSDefinition.ZoneIconFaultID.ToString();
                    zoneItem.MapIconKey = KSDefinition.ZoneIconFaultID;
                }
                else
                {
                    if (zoneItem.MapIconKey == KSDefinition.ZoneIconQuietID)
                    {
                        IsZoneBusy = false;
                        return true;
                    }
                    eventType = "STATUS_ITEM_QUIET";
                    zoneItem.Properties["MapIconID"] = KSDefinition.ZoneIconQuietID.ToString();
                    zoneItem.MapIconKey = KSDefinition.ZoneIconQuietID;
                }
                                
                // Same save, message, log and notify sequence as for the panel, using the zone's
                // own FQID.
                ZoneItemManager.Instance.SaveItem(zoneItem);

                Message message = new Message(VideoOS.Platform.Messaging.MessageId.Control.TriggerCommand)
                {
                    Data = eventType,
                    RelatedFQID = zoneItem.FQID,
                    Reason = "UserAction",
                };

                EnvironmentManager.Instance.PostMessage(message);

                Logger.Log(Logger.LogMsgType.Info, "Modified Icon \"" + zoneItem.Name + "\": " + eventType);

                EventServerControl.Instance.ItemStatusChanged(zoneItem);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogMsgType.Error, "Error: " + ex.Message);
                IsZoneBusy = false;
                return false;
            }

            IsZoneBusy = false;
            return true;
        }
        #endregion

        #region Status All Outputs
        /// <summary>
        /// Calls Output for each output item the manager returns for this panel, ignoring the
        /// results, so a call refused while busy is not retried.
        /// </summary>
        public void AllOutputs(SecuritySystem Sistema, Item securityPanel)
        {
            var toChangeList = OutItemManager.Instance.GetItems(securityPanel);

            foreach (var toChange in toChangeList)
                Output(Sistema, toChange);
        }
        #endregion

        #region Status Out
        /// <summary>
        /// Same contract as Zone, with the entry looked up in ElencoUscite by matching ItemID to
        /// the item's ObjectId.
        /// </summary>
        public bool Output(SecuritySystem Sistema, Item outItem)
        {
            if (Sistema == null || outItem == null)
                return false;

            if (IsOutputBusy)
            {
                Logger.Log(Logger.LogMsgType.Info, "Set Output Icon Busy (" + (new StackFrame(1)).GetMethod().Name + " - " + Enum.GetName(typeof(EnvironmentType), EnvironmentManager.Instance.EnvironmentType) + ")");
                return false;
            }
            IsOutputBusy = true;

            var Uscita = Sistema.ElencoUscite.Find(X => X.ItemID.Equals(outItem.FQID.ObjectId));
            if (Uscita == null)
            {
                IsOutputBusy = false;
                return false;
            }

            string eventType = string.Empty;
            try
            {
                if (!outItem.Enabled)
                {
                    if (outItem.MapIconKey == KSDefinition.OutIconDisabledID)
                    {
                        IsOutputBusy = false;
                        return true;
                    }
                    eventType = "STATUS_ITEM_DISABLED";
                    outItem.Properties["MapIconID"] = KSDefinition.OutIconDisabledID.ToString();
                    outItem.MapIconKey = KSDefinition.OutIconDisabledID;
                }
                else if (Uscita.Status.OperativeStatus.Equals("OFF") || Uscita.Status.OperativeStatus.Equals("CLOSE"))
                {
                    if (outItem.MapIconKey == KSDefinition.OutIconQuietID)
                    {
                        IsOutputBusy = false;
                        return true;
                    }
                    eventType = "STATUS_ITEM_QUIET";
                    outItem.Properties["MapIconID"] = KSDefinition.OutIconQuietID.ToString();
                    outItem.MapIconKey = KSDefinition.OutIconQuietID;
                }
                else
                {
                    if (outItem.MapIconKey == KSDefinition.OutIconActiveID)
                    {
                        IsOutputBusy = false;
                        return true;
                    }
                    eventType = "STATUS_ITEM_ON";
                    outItem.Properties["MapIconID"] = KSDefinition.OutIconActiveID.ToString();
                    outItem.MapIconKey = KSDefinition.OutIconActiveID;
                }

                // Reached only after a branch changed the icon; an unchanged output returns before
                // this point.
                OutItemManager.Instance.SaveItem(outItem);

                Message message = new Message(VideoOS.Platform.Messaging.MessageId.Control.TriggerCommand)
                {
                    Data = eventType,
                    RelatedFQID = outItem.FQID,
                    Reason = "UserAction",
                };

                EnvironmentManager.Instance.PostMessage(message);

                Logger.Log(Logger.LogMsgType.Info, "Modified Icon \"" + outItem.Name + "\": " + eventType);

                EventServerControl.Instance.ItemStatusChanged(outItem);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogMsgType.Error, "Error: " + ex.Message);
                IsOutputBusy = false;
                return false;
            }

            IsOutputBusy = false;
            return true;
        }
        #endregion

        #region Status All Partitions
        /// <summary>
        /// Calls Partition for each partition item the manager returns for this panel, ignoring the
        /// results.
        /// </summary>
        public void AllPartitions(SecuritySystem Sistema, Item securityPanel)
        {
            var toChangeList = PartitionItemManager.Instance.GetItems(securityPanel);

            foreach (var toChange in toChangeList)
                Partition(Sistema, toChange);
        }
        #endregion

        #region Status Partition
        /// <summary>
        /// Here the busy flag is tested before the null checks, and the null checks and the setting
        /// of the flag run inside lock(this). Each state branch saves and notifies through
        /// SetPartition and returns on its own, instead of falling through to a shared tail.
        /// </summary>
        public bool Partition(SecuritySystem Sistema, Item partitionItem)
        {
            if (IsPartitionBusy)
            {
                Logger.Log(Logger.LogMsgType.Info, "Set Partition Icon Busy (" + (new StackFrame(1)).GetMethod().Name + " - " + Enum.GetName(typeof(EnvironmentType), EnvironmentManager.Instance.EnvironmentType) + ")");
                return false;
            }
            lock (this)
            {
                // Returning here leaves IsPartitionBusy as it was, since it has not been set yet.
                if (Sistema == null || partitionItem == null)
                    return false;

                IsPartitionBusy = true;
            }

            // The entry is looked up in ElencoPartizioni by matching ItemID to the item's
            // ObjectId; with no entry, the flag is cleared and false is returned.
            var Partizione = Sistema.ElencoPartizioni.Find(X => X.ItemID.Equals(partitionItem.FQID.ObjectId));
            if (Partizione == null)
            {
                IsPartitionBusy = false;
                return false;
            }

            string eventType = string.Empty;
            try
            {
                // Disabled takes precedence over every partition status value.
                if (!partitionItem.Enabled)
                {
                    if (partitionItem.MapIconKey == KSDefinition.PartitionIconDisabledID)
                    {
                        IsPartitionBusy = false;
                        return true;
                    }
                    eventType = "STATUS_ITEM_DISABLED";
                    partitionItem.Properties["MapIconID"] = KSDefinition.PartitionIconDisabledID.ToString();
                    partitionItem.MapIconKey = KSDefinition.PartitionIconDisabledID;
                    SetPartition(partitionItem, eventType);
                    IsPartitionBusy = false;
                    return true;
                }

                // Any ArmingState containing "T" leaves the icon as it is and returns true,
                // without reading the alarm or tamper state.
                if (Partizione.Status.ArmingState.Contains("T"))
                {
                    IsPartitionBusy = false;
                    return true;
                }

                // With ArmingState exactly "D", the tamper state decides: anything other than "OK"
                // gives the tampering icon, and "OK" gives the disarmed icon. The alarm state is
                // not consulted in this case.
                if (Partizione.Status.ArmingState.Equals("D"))
                {
                    if (!Partizione.Status.TamperingState.Equals("OK"))
                    {
                        if (partitionItem.MapIconKey == KSDefinition.PartitionIconTamperingID)
                        {
                            IsPartitionBusy = false;
                            return true;
                        }
                        eventType = "STATUS_ITEM_TAMPERING";
                        partitionItem.Properties["MapIconID"] = KSDefinition.PartitionIconTamperingID.ToString();
                        partitionItem.MapIconKey = KSDefinition.PartitionIconTamperingID;
                        SetPartition(partitionItem, eventType);
                        IsPartitionBusy = false;
                        return true;
                    }
                    else
                    {
                        if (partitionItem.MapIconKey == KSDefinition.PartitionIconDisarmedID)
                        {
                            IsPartitionBusy = false;
                            return true;
                        }
                        eventType = "STATUS_ITEM_DISARMED";
                        partitionItem.Properties["MapIconID"] = KSDefinition.PartitionIconDisarmedID.ToString();
                        partitionItem.MapIconKey = KSDefinition.PartitionIconDisarmedID;
                        SetPartition(partitionItem, eventType);
                        IsPartitionBusy = false;
                        return true;
                    }
                }

                // Reached only when ArmingState neither equals "D" nor contains "T". An AlarmState
                // containing "A" gives the alarm icon; otherwise the partition is shown as armed.
                // For example, ArmingState "A1" with AlarmState "" passes both earlier tests and
                // ends at the armed icon.
                if (Partizione.Status.AlarmState.Contains("A"))
                {
                    if (partitionItem.MapIconKey == KSDefinition.PartitionIconAlarmID)
                    {
                        IsPartitionBusy = false;
                        return true;
                    }
                    eventType = "STATUS_ITEM_ALARM";
                    partitionItem.Properties["MapIconID"] = KSDefinition.PartitionIconAlarmID.ToString();
                    partitionItem.MapIconKey = KSDefinition.PartitionIconAlarmID;

                    SetPartition(partitionItem, eventType);
                    IsPartitionBusy = false;
                    return true;
                }

                if (partitionItem.MapIconKey == KSDefinition.PartitionIconArmedID)
                {
                    IsPartitionBusy = false;
                    return true;
                }
                eventType = "STATUS_ITEM_ARMED";
                partitionItem.Properties["MapIconID"] = KSDefinition.PartitionIconArmedID.ToString();
                partitionItem.MapIconKey = KSDefinition.PartitionIconArmedID;

                SetPartition(partitionItem, eventType);
                IsPartitionBusy = false;
                return true;
            }
            catch (Exception ex)
            {
                // This log names the partition item; partitionItem cannot be null here, because
                // the null check ran before the try.
                Logger.Log(Logger.LogMsgType.Error, "Set \"" + partitionItem.Name + "\" Icon - Error: " + ex.Message);
                IsPartitionBusy = false;
                return false;
            }
        }

        /// <summary>
        /// Shared tail of every partition branch that changed the icon. It saves the item, posts
        /// the TriggerCommand message, notifies EventServerControl and only then logs, so the log
        /// line is written only if the earlier steps did not throw. It leaves IsPartitionBusy
        /// alone, and the caller clears it.
        /// </summary>
        private void SetPartition(Item partitionItem, string eventType)
        {
            PartitionItemManager.Instance.SaveItem(partitionItem);

            Message message = new Message(VideoOS.Platform.Messaging.MessageId.Control.TriggerCommand)
            {
                Data = eventType,
                RelatedFQID = partitionItem.FQID,
                Reason = "UserAction",
            };

            EnvironmentManager.Instance.PostMessage(message);
            EventServerControl.Instance.ItemStatusChanged(partitionItem);
            Logger.Log(Logger.LogMsgType.Info, "Modified Icon \"" + partitionItem.Name + "\": " + eventType);
        }
        #endregion

        #region Status All Scenarios
        /// <summary>
        /// Calls Scenario for each scenario item the manager returns for this panel, ignoring the
        /// results.
        /// </summary>
        public void AllScenarios(SecuritySystem Sistema, Item securityPanel)
        {
            var toChangeList = ScenarioItemManager.Instance.GetItems(securityPanel);

            foreach (var toChange in toChangeList)
                Scenario(Sistema, toChange);
        }
        #endregion

        #region Status Scenario
        /// <summary>
        /// Same contract as Zone, with the entry looked up in ElencoScenari. The entry is only
        /// checked for existence, because the chosen icon depends solely on whether the item is
        /// enabled.
        /// </summary>
        public bool Scenario(SecuritySystem Sistema, Item scenarioItem)
        {
            if (Sistema == null || scenarioItem == null)
                return false;

            if (IsScenarioBusy)
            {
                Logger.Log(Logger.LogMsgType.Info, "Set Scenario Icon Busy (" + (new StackFrame(1)).GetMethod().Name + " - " + Enum.GetName(typeof(EnvironmentType), EnvironmentManager.Instance.EnvironmentType) + ")");
                return false;
            }
            IsScenarioBusy = true;

            var Scenario = Sistema.ElencoScenari.Find(X => X.ItemID.Equals(scenarioItem.FQID.ObjectId));
            if (Scenario == null)
            {
                IsScenarioBusy = false;
                return false;
            }

            string eventType = string.Empty;
            try
            {
                // Only two icons exist for scenarios: disabled, or quiet for every enabled item
                // whatever its status.
                if (!scenarioItem.Enabled)
                {
                    if (scenarioItem.MapIconKey == KSDefinition.ScenarioIconDisabledID)
                    {
                        IsScenarioBusy = false;
                        return true;
                    }
                    eventType = "STATUS_ITEM_DISABLED";
                    scenarioItem.Properties["MapIconID"] = KSDefinition.ScenarioIconDisabledID.ToString();
                    scenarioItem.MapIconKey = KSDefinition.ScenarioIconDisabledID;
                }
                else
                {
                    if (scenarioItem.MapIconKey == KSDefinition.ScenarioIconQuietID)
                    {
                        IsScenarioBusy = false;
                        return true;
                    }
                    eventType = "STATUS_ITEM_QUIET";
                    scenarioItem.Properties["MapIconID"] = KSDefinition.ScenarioIconQuietID.ToString();
                    scenarioItem.MapIconKey = KSDefinition.ScenarioIconQuietID;
                }
                                
                // Reached only when the icon changed between disabled and quiet; repeated
                // refreshes of an unchanged scenario stop at the key check above.
                ScenarioItemManager.Instance.SaveItem(scenarioItem);

                Message message = new Message(VideoOS.Platform.Messaging.MessageId.Control.TriggerCommand)
                {
                    Data = eventType,
                    RelatedFQID = scenarioItem.FQID,
                    Reason = "UserAction",
                };
                
                EnvironmentManager.Instance.PostMessage(message);

                Logger.Log(Logger.LogMsgType.Info, "Modified Icon \"" + scenarioItem.Name + "\": " + eventType);

                EventServerControl.Instance.ItemStatusChanged(scenarioItem);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogMsgType.Error, "Error: " + ex.Message);
                IsScenarioBusy = false;
                return false;
            }

            IsScenarioBusy = false;
            return true;
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Clears the shared Instance through Dispose(true), so the next Init creates a new object.
        /// The busy flags and the items are not touched.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected bool Disposed { get; private set; }

        /// <summary>
        /// Called with false, it only sets Disposed and leaves Instance as it was.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                Instance = null;

            Disposed = true;
        }
        #endregion
    }
}
