/*
 * Shows one alarm-system element as a name label plus a state icon, with a context menu of
 * commands for its kind. The constructor draws the element and, for enabled items, adds one menu
 * entry per command defined for the item's kind. DrawElement picks the icon from the item's kind
 * and HasAnomaly; for partitions it uses the state stored as XML in the parent panel's SystemData
 * property. Opening the menu reads that same XML to enable or disable entries by position.
 * Clicking an entry posts a command event that carries the matched command, the item and the UI
 * language.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;
using CalroVan.Common;
using CalroVan.Extension;

namespace CalroVan.Client
{
    public partial class ElementItem : UserControl
    {
        /// <summary>
        /// The constructor sets this, and DrawElement may then replace it with the item currently
        /// held in the configuration.
        /// </summary>
        public Item CurrentItem { get; internal set; }
        /// <summary>
        /// When true, most kinds show their anomaly icon instead of the state icon; partitions and
        /// disabled items ignore it.
        /// </summary>
        public bool HasAnomaly { get; internal set; }
        //================
        public ElementItem Instance { get; internal set; }

        /// <summary>
        /// A null item returns before InitializeComponent, which leaves the control without content
        /// and with CurrentItem and Instance null.
        /// </summary>
        public ElementItem(Item item, bool hasAnomaly)
        {
            //qui non arriverebbe mai ma non si sa mai
            if (item == null)
                return;

            Instance = this;
            CurrentItem = item;
            HasAnomaly = hasAnomaly;

            InitializeComponent();
            DrawElement();
            // Disabled items are drawn but get no menu entries, and the menu handlers also check
            // this before they touch ItemMenu.
            if (!item.Enabled) return;

            if (KSDefinition.ItemContextualMenu.ContainsKey(item.FQID.Kind))
            {
                // Entries are added in collection order, and the menu-opening handler enables them
                // by index, so this order fixes which command sits at positions 0, 1 and 2.
                Collection<MapAlarmContextMenu> ColMenu = KSDefinition.ItemContextualMenu[item.FQID.Kind];
                if (ColMenu.Count > 0) //se non c'è neanche un comando non c'è neanche il menù
                {
                    foreach (MapAlarmContextMenu Comando in ColMenu)
                    {
                        MenuItem mi = new MenuItem
                        {
                            Header = Comando.DisplayName,
                            Icon = new Image
                            {
                                Height = 16,
                                Width = 16,
                                Source = Comando.Icon.ToBitmap().ToSource()
                            }
                        };
                        // All entries share one handler, which tells them apart by their header
                        // text.
                        mi.Click += MenuItem_Clicked;
                        ItemMenu.Items.Add(mi);
                    }
                }
            }
        }

        public void DrawElement()
        {
            // Group items and peripherals are drawn as given; every other item is first refreshed
            // from the configuration so its name, Enabled flag and map icon key are current.
            if (!CurrentItem.Properties.ContainsKey(KSDefinition.ITEM_GROUP_PROPERTY_KEY))
                if (!CurrentItem.FQID.Kind.Equals(KSDefinition.PeripheralKind))
                {
                    // An item no longer in the configuration keeps the one shown.
                    Item configured = Configuration.Instance.GetItem(CurrentItem.FQID);
                    if (configured == null) return;
                    CurrentItem = configured;
                }

            lblName.Content = CurrentItem.Name;
            lblName.FontStyle = System.Windows.FontStyles.Normal;
            lblName.FontWeight = System.Windows.FontWeights.Normal;
            // Only panels get a bold label; the two lines before reset the style because this
            // public method can redraw the same control.
            if (CurrentItem.FQID.Kind.Equals(KSDefinition.SecurityPanelKind))
                lblName.FontWeight = System.Windows.FontWeights.Bold;

            if (!CurrentItem.Enabled)
            {
                // Disabled items stop here, before any state is looked up.
                imgIcon.Source = KSDefinition.ItemDisabledIcons[CurrentItem.FQID.Kind].ToSource();
                return;
            }

            //Gruppi
            if (CurrentItem.Properties.ContainsKey(KSDefinition.ITEM_GROUP_PROPERTY_KEY))
            {
                // Group items show only the generic kind icon or its anomaly variant.
                imgIcon.Source = HasAnomaly
                          ? KSDefinition.ItemAnomalyIcons[CurrentItem.FQID.Kind].ToSource()
                          : KSDefinition.ItemIcons[CurrentItem.FQID.Kind].ToSource();
                return;
            }

            //Icone degli oggetti secondo loro stato
            Item itemConfigParent = CurrentItem;
            // Only partitions below read from this parent, whose SystemData XML holds the system
            // state.
            if (!CurrentItem.FQID.Kind.Equals(KSDefinition.SecurityPanelKind))
                itemConfigParent = CurrentItem.GetParent();

            // The item's map icon key indexes the per-kind icon tables used below for panels,
            // zones, outputs and scenarios.
            Guid IconID = CurrentItem.MapIconKey;
            if (CurrentItem.FQID.Kind.Equals(KSDefinition.SecurityPanelKind)) //************************ PANNELLO
            {
                imgIcon.Source = HasAnomaly
                          ? KSDefinition.ItemAnomalyIcons[CurrentItem.FQID.Kind].ToSource()
                          : KSDefinition.SecurityPanelMapIcon[IconID].ToBitmap().ToSource();
            }
            else    if (CurrentItem.FQID.Kind.Equals(KSDefinition.ZoneKind)) //************************ ZONE
            {
                imgIcon.Source = HasAnomaly
                          ? KSDefinition.ItemAnomalyIcons[CurrentItem.FQID.Kind].ToSource()
                          : KSDefinition.ZoneMapIcon[IconID].ToBitmap().ToSource();
            }
            else    if (CurrentItem.FQID.Kind.Equals(KSDefinition.OutKind)) //************************ OUTPUT
            {
                imgIcon.Source = HasAnomaly
                        ? KSDefinition.ItemAnomalyIcons[CurrentItem.FQID.Kind].ToSource()
                        : KSDefinition.OutMapIcon[IconID].ToBitmap().ToSource();
            }
            else    if (CurrentItem.FQID.Kind.Equals(KSDefinition.PartitionKind)) //************************ PARTIZIONI
            {
                // Partitions ignore HasAnomaly and MapIconKey; their icon comes from the partition
                // record whose ItemID matches the item's ObjectId, and no match leaves the
                // previous icon.
                SecuritySystem securitySystem = itemConfigParent.Properties["SystemData"].FromXML<SecuritySystem>();
                Partition evPart = securitySystem.ElencoPartizioni.Find(X => X.ItemID.Equals(CurrentItem.FQID.ObjectId));
                if (evPart == null) return;

                if (evPart.Status.ArmingState.Contains("T"))
                    return; //situazione contemplata ma non dovrebbe mai accadere (non viene mandato mai su T)

                // For example, ArmingState "D" with a TamperingState other than "OK" gives the
                // tampering icon, and "D" with "OK" gives disarmed; any other arming state gives
                // the alarm icon when AlarmState contains "A", and the armed icon otherwise.
                if (evPart.Status.ArmingState.Equals("D"))
                {
                    if (!evPart.Status.TamperingState.Equals("OK"))
                        imgIcon.Source = KSDefinition.PartitionMapIcon[KSDefinition.PartitionIconTamperingID].ToBitmap().ToSource();
                    else
                        imgIcon.Source = KSDefinition.PartitionMapIcon[KSDefinition.PartitionIconDisarmedID].ToBitmap().ToSource();
                }
                else //se non è disarmata o in tamper, settiamo arm o alr in base allo stato di allarme
                {
                    if (evPart.Status.AlarmState.Contains("A"))
                        imgIcon.Source = KSDefinition.PartitionMapIcon[KSDefinition.PartitionIconAlarmID].ToBitmap().ToSource();
                    else
                        imgIcon.Source = KSDefinition.PartitionMapIcon[KSDefinition.PartitionIconArmedID].ToBitmap().ToSource();
                }
            }
            else if (CurrentItem.FQID.Kind.Equals(KSDefinition.ScenarioKind)) //************************ SCENARIO
            {
                imgIcon.Source = HasAnomaly
                         ? KSDefinition.ItemAnomalyIcons[CurrentItem.FQID.Kind].ToSource()
                         : KSDefinition.ScenarioMapIcon[IconID].ToBitmap().ToSource();
            }
            else //************************ TUTTO IL RESTO (non dovrebbe accadere)
            {
                // Kinds without a specific table fall back to the generic icon tables, as groups
                // do.
                if (CurrentItem.Enabled)
                    imgIcon.Source = HasAnomaly
                              ? KSDefinition.ItemAnomalyIcons[CurrentItem.FQID.Kind].ToSource()
                              : KSDefinition.ItemIcons[CurrentItem.FQID.Kind].ToSource();
                else
                    imgIcon.Source = KSDefinition.ItemDisabledIcons[CurrentItem.FQID.Kind].ToSource();
            }
        }

        private void MenuItem_Clicked(object sender, RoutedEventArgs e)
        {
            // This matches the constructor: disabled items have no usable commands.
            if (!CurrentItem.Enabled) return;

            MenuItem mi = (MenuItem)sender;
            string clickName = mi.Header as string;
            // A refusal is logged and shown in a message box run on the UI thread, and no event is
            // posted.
            if (!CurrentItem.AreCommandsPermitted())
            {
                Logger.Log(Logger.LogMsgType.Info, $"Context Menu Command Refused: {clickName} - Item: \"{CurrentItem.Name}\" User not Permitted");
                ClientControl.Instance.CallOnUiThread(() =>
                    MessageBox.Show(
                        Helper.resMgr.GetString("cmdNotPermitted"),
                        "VALSANO - lares 4.0",
                        System.Windows.MessageBoxButton.OK,
                        MessageBoxImage.Warning,
                        MessageBoxResult.OK,
                        MessageBoxOptions.DefaultDesktopOnly));
                return;
            }

            //della cosa generale si occupa quella in basso
            Collection<MapAlarmContextMenu> MenuElements = KSDefinition.ItemContextualMenu[CurrentItem.FQID.Kind];
            string command = string.Empty;
            foreach (MapAlarmContextMenu el in MenuElements)
            {
                if (el.DisplayName.Equals(clickName))
                {
                    command = el.Command;
                    break;
                }
            }
            if (string.IsNullOrEmpty(command))
                return;

            // A fresh ID and the local time mark each request; Type carries the command, Source
            // the item, and CustomTag the lower-case two-letter UI language, such as "it" for an
            // Italian UI.
            EventHeader eventHeader = new EventHeader()
            {
                ID = Guid.NewGuid(),
                Class = "Operational",
                Type = command,
                Timestamp = DateTime.Now,
                Message = "VALSANO.Command",
                Name = CurrentItem.Name,
                Source = new EventSource
                {
                    FQID = CurrentItem.FQID,
                    Name = CurrentItem.Name
                },
                CustomTag = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower()
            };
            EventData eventData = new EventData { EventHeader = eventHeader };

            // The command goes out as a NewEventCommand message through the environment manager
            // instead of being carried out here.
            EnvironmentManager.Instance.PostMessage(new VideoOS.Platform.Messaging.Message
                 (MessageId.Server.NewEventCommand, eventData));
        }

        public override string ToString()
        {
            return CurrentItem.Name;
        }

        //rimozione/ripristino x i commandi di partizioni/zone/uscite
        private void spItemTree_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            // A missing or disabled item has no menu entries, so indexing ItemMenu would fail.
            if (CurrentItem == null || !CurrentItem.Enabled)
                return;

            Guid ItemKind = CurrentItem.FQID.Kind;

            // Each branch deserializes the parent's SystemData, finds the record with the item's
            // ObjectId and toggles entries 0 and 1 as an exclusive pair; a missing record disables
            // them, and a null system leaves them as they were.
            if (ItemKind.Equals(KSDefinition.PartitionKind))
            {
                SecuritySystem securitySystem = CurrentItem.GetParent().Properties["SystemData"].FromXML<SecuritySystem>();
                if (securitySystem != null)
                {
                    Partition evPart = securitySystem.ElencoPartizioni.Find(X => X.ItemID.Equals(CurrentItem.FQID.ObjectId));
                    if (evPart != null)
                    {
                        // A disarmed partition ("D") enables only entry 0; any other arming state
                        // enables only entry 1.
                        if (evPart.Status.ArmingState.Equals("D"))
                        {
                            ((MenuItem)ItemMenu.Items[0]).IsEnabled = true;
                            ((MenuItem)ItemMenu.Items[1]).IsEnabled = false;
                        }
                        else
                        {
                            ((MenuItem)ItemMenu.Items[0]).IsEnabled = false;
                            ((MenuItem)ItemMenu.Items[1]).IsEnabled = true;
                        }
                    }
                    else
                    {
                        ((MenuItem)ItemMenu.Items[0]).IsEnabled = false;
                        ((MenuItem)ItemMenu.Items[1]).IsEnabled = false;
                    }
                }
            }
            else if (ItemKind.Equals(KSDefinition.ZoneKind))
            {
                SecuritySystem securitySystem = CurrentItem.GetParent().Properties["SystemData"].FromXML<SecuritySystem>();
                if (securitySystem != null)
                {
                    Zone evZona = securitySystem.ElencoZone.Find(X => X.ItemID.Equals(CurrentItem.FQID.ObjectId));
                    if (evZona != null)
                    {
                        // A zone whose Bypass is anything other than "NO" enables only entry 0;
                        // "NO" enables only entry 1.
                        if (!evZona.Status.Bypass.Equals("NO"))
                        {
                            ((MenuItem)ItemMenu.Items[0]).IsEnabled = true;
                            ((MenuItem)ItemMenu.Items[1]).IsEnabled = false;
                        }
                        else
                        {
                            ((MenuItem)ItemMenu.Items[0]).IsEnabled = false;
                            ((MenuItem)ItemMenu.Items[1]).IsEnabled = true;
                        }
                    }
                    else
                    {
                        ((MenuItem)ItemMenu.Items[0]).IsEnabled = false;
                        ((MenuItem)ItemMenu.Items[1]).IsEnabled = false;
                    }
                }
            }
            else if (ItemKind.Equals(KSDefinition.OutKind))
            {
                SecuritySystem securitySystem = CurrentItem.GetParent().Properties["SystemData"].FromXML<SecuritySystem>();
                if (securitySystem != null)
                {
                    Output evUscita = securitySystem.ElencoUscite.Find(X => X.ItemID.Equals(CurrentItem.FQID.ObjectId));
                    if (evUscita != null)
                    {
                        // An output with OperativeStatus "OFF" enables only entry 0, otherwise
                        // only entry 1; a missing output also disables entry 2, so output menus
                        // must hold at least three entries.
                        if (evUscita.Status.OperativeStatus.Equals("OFF"))
                        {
                            ((MenuItem)ItemMenu.Items[0]).IsEnabled = true;
                            ((MenuItem)ItemMenu.Items[1]).IsEnabled = false;
                        }
                        else
                        {
                            ((MenuItem)ItemMenu.Items[0]).IsEnabled = false;
                            ((MenuItem)ItemMenu.Items[1]).IsEnabled = true;
                        }
                    }
                    else
                    {
                        ((MenuItem)ItemMenu.Items[0]).IsEnabled = false;
                        ((MenuItem)ItemMenu.Items[1]).IsEnabled = false;
                        ((MenuItem)ItemMenu.Items[2]).IsEnabled = false;
                    }
                }
            }
            else if (ItemKind.Equals(KSDefinition.ScenarioKind))
            {
                SecuritySystem securitySystem = CurrentItem.GetParent().Properties["SystemData"].FromXML<SecuritySystem>();
                if (securitySystem != null)
                {
                    Scenario evScenario = securitySystem.ElencoScenari.Find(X => X.ItemID.Equals(CurrentItem.FQID.ObjectId));
                    // A missing scenario disables entry 0; an existing one leaves it unchanged.
                    if (evScenario == null)
                        ((MenuItem)ItemMenu.Items[0]).IsEnabled = false;
                }
            }
        }
    } //class ElementItem
} //CalroVan.Client
