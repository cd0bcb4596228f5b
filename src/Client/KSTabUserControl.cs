/*
 * Shows the plugin's security panels as two trees and lists the parameters of the item picked in
 * either one. The logical tree holds panel, then a group per element type, then elements; the
 * physical tree holds panel, zones and outputs wired to the central unit, then each peripheral
 * with its own zones and outputs. DrawTrees builds both off the UI thread and passes each control
 * change to the UI thread. Extractor records reach UpdateTreeIcons through the static Instance: it
 * redraws when counts differ from the logical tree, and otherwise re-evaluates anomaly icons
 * through UpdateTrees. Configuration messages and tab switches re-list ShowedItem.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Timers;
using System.Windows.Controls;
using System.Windows.Input;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;
using FQID = VideoOS.Platform.FQID;
using System.IO;
using System.Xml.Serialization;
using VideoOS.Platform.Admin;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Threading;
using System.Windows;
using System.ComponentModel;
using CalroVan.Background;
using CalroVan.Common;
using System.Linq;
using CalroVan.Admin;
using CalroVan.Extension;

namespace CalroVan.Client
{
    /// <summary>
    /// Interaction logic for KSTabUserControl.xaml
    /// </summary>
    public partial class KSTabUserControl : ViewItemWpfUserControl
    {
        /// <summary>
        /// Init binds the extractor's tree callback to the control held here at that moment, and a
        /// delegate once created keeps that target, so later changes to this field do not rebind
        /// it.
        /// </summary>
        public static KSTabUserControl Instance;
        /// <summary>
        /// Deep copy of the last item whose status was listed, set only by ShowItemStatus once the
        /// panel's SystemData has parsed. The Selected setter, tab switches, configuration
        /// messages, extractor records and variation events all re-list the status from it.
        /// </summary>
        internal Item ShowedItem;

        /// <summary>
        /// Invoked by the export menu with a null EventArgs; while it has no subscriber, the menu
        /// is disabled as its context menu opens.
        /// </summary>
        public EventHandler OnExportMenuActivated;
        /// <summary>
        /// Token returned by RegisterReceiver in Init and handed back to UnRegisterReceiver in
        /// Close; it is null before Init and after Close.
        /// </summary>
        private object ConfigurationChangedReceiverInstance = null;

        // Timer causale per aggiornamento forzato elementi
        System.Timers.Timer PeriodicTimer = new System.Timers.Timer();

        // Intervallo di Attesa fra un ciclo e l'altro ---> 1 Minuto
        private const long SCHEDULE_TIMEOUT = 60 * /*Seconds*/ 1000;

        /// <summary>
        /// Set for the span of one UpdateTrees call. A call that arrives while it is set is logged
        /// and dropped rather than queued, so its changes only show on a later update.
        /// </summary>
        private bool IsUpdating = false;

        //######################## PROPRIETA' ########################
        public override bool ShowToolbar
        {
            // No platform toolbar is shown above this view item.
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Maximizable and Selectable both report true, so the view item can be maximized and
        /// selected, and selection goes through the Selected setter below.
        /// </summary>
        public override bool Maximizable
        {
            get
            {
                return true;
            }
        }

        public override bool Selectable
        {
            get
            {
                return true;
            }
        }

        public override bool Selected 
        {
            get 
            {
                return base.Selected; 
            }
            // Setting the selection first re-lists the status of ShowedItem and only then passes
            // the value to the base; with nothing shown yet, ShowItemStatus returns at once.
            set 
            {
                ShowItemStatus(ShowedItem);

                base.Selected = value;
            }
        }

        //######################## COSTRUTTORE ########################
        public KSTabUserControl()
        {
            // InitializeComponent must run first, because it creates the named controls that the
            // lines below use.
            this.InitializeComponent();

            // Only the first control becomes Instance, until Close; static callers such as
            // CheckUpdateTrees and the extractor reach that one.
            if (Instance == null)
                Instance = this;

            // Headers and menu text come from Helper.resMgr, so they follow the UI culture in
            // effect when the control is created.
            TabEventsHeader.Content = Helper.resMgr.GetString("TabEventHeader");
            TabStructureHeader.Content = Helper.resMgr.GetString("TabStructureHeader");

            TabLogicHeader.Text = Helper.resMgr.GetString("TabLogicHeader");
            TabPhysicHeader.Text = Helper.resMgr.GetString("TabPhysicHeader");

            LogicalTextHeader.Text = Helper.resMgr.GetString("SystemComponentsParameters");

            ExportMenu.Header = Helper.resMgr.GetString("exportMenuItem");

            // The structure tab starts out selected; ConfigurationChangedReceiver and the tab
            // change handler re-list the status only while it is selected.
            TabStructure.IsSelected = true;

            // Forzo il disegno degli alberi al caricamento dello UserControl
            Task.Factory.StartNew(() =>
            {
                // DrawTrees runs on a pool thread because it sleeps between steps and sends each
                // control change to the UI thread itself; the constructor returns before the trees
                // exist.
                DrawTrees();
            });
        }

        //######################## INIZIALIZZAZIONE ########################
        public override void Init()
        {
            // Repeats the constructor's claim for the case where the previous Instance was closed
            // after this control was built.
            if (Instance == null)
                Instance = this;

            // ReportViewManager is set up first because the second extractor callback is bound to
            // ReportViewManager.Instance just below, and binding a delegate to a null instance
            // throws.
            if (ReportViewManager.Instance == null)
                ReportViewManager.Init();

            if (ReportExtractor.Instance == null)
            {
                // The extractor is created and started only when none exists yet. It gets two
                // callbacks: one refreshes tree icons on the control that is Instance right now,
                // and the other adds the record to the report view.
                ReportExtractor.Init(
                                      new Action<object, ReportExtractor.NewEventRecordEvent>(KSTabUserControl.Instance.UpdateTreeIcons),
                                      new Action<object, ReportExtractor.NewEventRecordEvent>(ReportViewManager.Instance.AddNewRecordEvent)
                                    );

                ReportExtractor.Instance.Start();
            }

            // Register a receiver to pick up event matching our filter
            EnvironmentManager.Instance.EnableConfigurationChangedService = true;

            // Only messages with the configuration-changed id reach ConfigurationChangedReceiver;
            // the returned token is kept so that Close can unregister it.
            ConfigurationChangedReceiverInstance =
                EnvironmentManager.Instance.RegisterReceiver(
                                                                new MessageReceiver(ConfigurationChangedReceiver),
                                                                new MessageIdFilter("Server.ConfigurationChangedIndication")
                                                            );

            PeriodicTimer.Interval = SCHEDULE_TIMEOUT;
            PeriodicTimer.Elapsed += OnElapsedTime;
        }

        //######################## CLOSE ########################
        public override void Close()
        {
            // Deregister the receiver again
            EnvironmentManager.Instance.UnRegisterReceiver(ConfigurationChangedReceiverInstance);
            ConfigurationChangedReceiverInstance = null;

            // The next view's Init takes its place as Instance.
            if (Instance == this)
                Instance = null;
        }

        //######################## RICEZIONE CONFIGURAZIONE MODIFICATA ########################
        private object ConfigurationChangedReceiver(Message message, FQID destination, FQID source)
        {
            Guid Kind;
            // A message with no related FQID throws here and is ignored. The receiver returns null
            // whatever the message is.
            try
            {
                Kind = message.RelatedFQID.Kind;
            }
            catch (Exception)
            {
                return null;
            }

            // Non sono oggetti gestiti dal plugin
            if (!KSDefinition.ManagedKinds.ContainsKey(Kind))
                return null;

            // Disegno le proprietà dell'elemento selezionato
            if (ShowedItem != null)
            {
                // Control access, the tab's state included, is marshalled to the UI thread.
                ClientControl.Instance.CallOnUiThread(() =>
                {
                    // Only the structure tab shows the status; while the other tab is open, the
                    // refresh waits for TabControl_SelectionChanged.
                    if (TabStructure.IsSelected)
                        ShowItemStatus(ShowedItem);
                });
            }

            return null;
        }

        //######################## TIMER ########################
        private void OnElapsedTime(object sender, ElapsedEventArgs e)
        {
            PeriodicTimer.Stop();
            PeriodicTimer.Interval = SCHEDULE_TIMEOUT;
            PeriodicTimer.Start();
        }

        //######################## SERIALIZZAZIONE ########################
        public static bool SerializeTypeToXmlFile<T>(string fileName, T value)
        {
            // Writes value as XML to fileName and overwrites any existing file, since
            // FileMode.Create truncates it. An exception while opening or writing yields false;
            // the serializer is built before the try, so an error while building it propagates to
            // the caller.
            var serializer = new XmlSerializer(typeof(T));
            try
            {
                using (FileStream fileStream = File.Open(fileName, FileMode.Create))
                {
                    serializer.Serialize(fileStream, value);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        //######################## CREAZIONE ALBERI ########################
        private void DrawTrees()
        {
            // Avrvio la cursore di attesa
            ClientControl.Instance.CallOnUiThread(() =>
            {
                // Runs on the UI thread: the structure tab is brought forward and laid out before
                // the wait cursor is set, and the Sleep here blocks the UI thread for 100 ms.
                TabStructure.IsSelected = true;
                TabStructure.UpdateLayout();

                Thread.Sleep(100);
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            });

            // The pool thread pauses 100 ms. DrawLogicalTree then reads the panels on this thread
            // and posts the node building to the UI thread.
            Thread.Sleep(100);
            DrawLogicalTree();

            // Between the two trees, the layout pass is repeated and the wait cursor is set again.
            ClientControl.Instance.CallOnUiThread(() =>
            {
                TabStructure.UpdateLayout();

                Thread.Sleep(100);
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            });

            Thread.Sleep(100);
            DrawPhysicalTree();

            // Spengo la cursore di attesa
            ClientControl.Instance.CallOnUiThread(() =>
            {
                // Clears the status rows and restores the normal cursor, so after a redraw no rows
                // are listed until an item is picked or re-listed again.
                StatusPanel.Children.Clear();
                StatusPanel.VerticalAlignment = VerticalAlignment.Top;
                StatusPanel.HorizontalAlignment = HorizontalAlignment.Stretch;

                TabStructure.UpdateLayout();

                System.Windows.Input.Mouse.OverrideCursor = null;
            });
        }

        /// <summary>
        /// Returns true when an item should be flagged as anomalous. Panels, partitions, zones and
        /// outputs ask their item manager for the operational state and count Warning or Disabled
        /// as anomalous. Peripherals are checked in their panel's SystemData: a category starting
        /// with "WLS" is quiet only when OperativeStatus parses as an integer ("3" is quiet, "X" is
        /// not), and any other peripheral is quiet only when its status is "IL". Other kinds, a
        /// missing panel or system, an unknown peripheral and any exception all give false.
        /// </summary>
        private bool NotQuietState(Item CurrentItem)
        {
            try
            {
                if (CurrentItem.FQID.Kind.Equals(KSDefinition.SecurityPanelKind))
                {
                    VideoOS.Platform.Admin.OperationalState s = SecurityPanelItemManager.Instance.GetOperationalState(CurrentItem);
                    return (s == OperationalState.Warning || s == OperationalState.Disabled);
                }

                if (CurrentItem.FQID.Kind.Equals(KSDefinition.PartitionKind))
                {
                    VideoOS.Platform.Admin.OperationalState s = PartitionItemManager.Instance.GetOperationalState(CurrentItem);
                    return (s == OperationalState.Warning || s == OperationalState.Disabled);
                }

                if (CurrentItem.FQID.Kind.Equals(KSDefinition.ZoneKind))
                {
                    VideoOS.Platform.Admin.OperationalState s = ZoneItemManager.Instance.GetOperationalState(CurrentItem);
                    return (s == OperationalState.Warning || s == OperationalState.Disabled);
                }

                if (CurrentItem.FQID.Kind.Equals(KSDefinition.OutKind))
                {
                    VideoOS.Platform.Admin.OperationalState s = OutItemManager.Instance.GetOperationalState(CurrentItem);
                    return (s == OperationalState.Warning || s == OperationalState.Disabled);
                }

                if (CurrentItem.FQID.Kind.Equals(KSDefinition.PeripheralKind))
                {
                    // The panel is stored as a serialized Item in the peripheral's SecurityPanel
                    // property. If two peripherals share a description, Find returns the first
                    // one, so the item takes that peripheral's status.
                    Item securityPanel = Item.Deserialize(CurrentItem.Properties["SecurityPanel"]);
                    if (securityPanel == null)
                        return false;

                    SecuritySystem Sistema = MyExtensions.FromXML<SecuritySystem>(securityPanel.Properties["SystemData"]);
                    if (Sistema == null)
                        return false;

                    Peripheral Perif = Sistema.ElencoPeriferiche.Find(X => X.Description.Equals(CurrentItem.Name));
                    if (Perif != null)
                    {
                        if (Perif.Config.Category.StartsWith("WLS"))
                        {
                            return (!int.TryParse(Perif.Status.OperativeStatus, out int channel));
                        }
                        else
                            return (!Perif.Status.OperativeStatus.Equals("IL"));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogMsgType.Error, "Item \"" +  CurrentItem.Name + "\" - Error: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Builds a group node with one row per item, each row flagged by NotQuietState. The group
        /// header is made last because its flag is true when any child is flagged. An empty list
        /// gives a childless, unflagged group, and the header Item comes from the caller's
        /// CreateGroupItem.
        /// </summary>
        private TreeViewItem CreateGroupNode(Item groupItem, List<Item> childrenItem)
        {
            var node = new TreeViewItem { Margin = new Thickness(0, 4, 0, 4) };
            Thickness RowMargin = new Thickness(0, 2, 0, 2);

            bool GroupAnomaly = false;
            foreach (Item Element in childrenItem)
            {
                TreeViewItem ElementNode = new TreeViewItem { Margin = RowMargin };
                if (NotQuietState(Element))
                {
                    GroupAnomaly = true;
                    ElementNode.Header = new ElementItem(Element, true);
                }
                else
                    ElementNode.Header = new ElementItem(Element, false);
                
                node.Items.Add(ElementNode);
            }

            node.Header = new ElementItem(groupItem, GroupAnomaly);
            return node;
        }

        /// <summary>
        /// Rebuilds the logical tree from scratch: panels are read on the calling thread, while
        /// clearing and adding nodes happens in the UI-thread callback. Every panel is expanded and
        /// flagged by NotQuietState. Only enabled panels get group nodes, always five of them, in
        /// the order zones, outputs, partitions, scenarios, peripherals. QuantitiesAreDifferent and
        /// UpdateTrees rely on this three-level shape of panel, group and element.
        /// </summary>
        private void DrawLogicalTree()
        {
            try
            {
                Stopwatch sWatch = new Stopwatch();
                sWatch.Start();

                // Lista Centrali
                List<Item> SecurityPanels = SecurityPanelItemManager.Instance.GetItems();

                // NotQuietState for each panel and each element runs inside this callback, on the
                // UI thread.
                ClientControl.Instance.CallOnUiThread(() =>
                {
                    LogicalTreeView.Items.Clear();

                    foreach (Item SecurityPanel in SecurityPanels)
                    {
                        TreeViewItem securityPanelNode = new TreeViewItem
                        {
                            Header = new ElementItem(SecurityPanel, NotQuietState(SecurityPanel)),
                            IsExpanded = true,
                            Margin = new Thickness(0, 8, 0, 0)
                        };

                        // Disabled panels stay leaf nodes, which matches QuantitiesAreDifferent
                        // counting the elements of enabled panels only.
                        if (SecurityPanel.Enabled)
                        {
                            // Groups                
                            securityPanelNode.Items.Add(CreateGroupNode(ZoneItemManager.Instance.CreateGroupItem(SecurityPanel), ZoneItemManager.Instance.GetItems(SecurityPanel)));
                            securityPanelNode.Items.Add(CreateGroupNode(OutItemManager.Instance.CreateGroupItem(SecurityPanel), OutItemManager.Instance.GetItems(SecurityPanel)));
                            securityPanelNode.Items.Add(CreateGroupNode(PartitionItemManager.Instance.CreateGroupItem(SecurityPanel), PartitionItemManager.Instance.GetItems(SecurityPanel)));
                            securityPanelNode.Items.Add(CreateGroupNode(ScenarioItemManager.Instance.CreateGroupItem(SecurityPanel), ScenarioItemManager.Instance.GetItems(SecurityPanel)));
                            securityPanelNode.Items.Add(CreateGroupNode(PeripheralItemManager.Instance.CreateGroupItem(SecurityPanel), PeripheralItemManager.Instance.GetItems(SecurityPanel)));
                        }

                        LogicalTreeView.Items.Add(securityPanelNode);
                    }

                    LogicalTreeView.BringIntoView();
                    LogicalTreeView.UpdateLayout();
                });

                sWatch.Stop();
                Logger.Log(Logger.LogMsgType.Info, "Disegno Alberatura Logica in " + sWatch.ElapsedMilliseconds.ToString() + " ms");
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogMsgType.Error, "Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the physical tree. A platform item is tied to a SystemData record when the
        /// item's ObjectId equals the record's ItemID, and wiring is read from the record's ID in
        /// the Children list of the central unit or of a peripheral. Panel nodes start collapsed
        /// with their flag false; only UpdateTrees evaluates it later. Each enabled panel gets a
        /// zone group and an output group for elements wired to the central unit, then one node per
        /// peripheral with its own zone and output groups.
        /// </summary>
        private void DrawPhysicalTree()
        {
            try
            {
                Stopwatch sWatch = new Stopwatch();
                sWatch.Start();

                // Lista Centrali
                List<Item> SecurityPanels = SecurityPanelItemManager.Instance.GetItems();

                ClientControl.Instance.CallOnUiThread(() =>
                {
                    PhysicalTreeView.Items.Clear();

                    foreach (Item SecurityPanel in SecurityPanels)
                    {
                        TreeViewItem securityPanelNode = new TreeViewItem
                        {
                            Header = new ElementItem(SecurityPanel, false),
                            IsExpanded = false,
                            Margin = new Thickness(0, 8, 0, 0)
                        };

                        if (SecurityPanel.Enabled) 
                        {
                            // SystemData holds the XML of a SecuritySystem for enabled panels. A
                            // panel whose data is unreadable or lacks the central unit or a list is
                            // left out; the next panels are still drawn.
                            SecuritySystem Sistema = SecurityPanel.Properties["SystemData"].FromXML<SecuritySystem>();
                            SecurityPanel Centrale = Sistema?.Centrale;
                            if (Centrale == null)
                                continue;

                            // Lista Elementi Centrale Presenti
                            List<Item> ZoneItems = ZoneItemManager.Instance.GetItems(SecurityPanel);
                            List<Item> OutItems = OutItemManager.Instance.GetItems(SecurityPanel);
                            // One list is reused for every group below. CreateGroupNode only reads
                            // it, so it is cleared between uses.
                            List<Item> Children = new List<Item>();

                            // Zone
                            List<Zone> ElencoZone = Sistema.ElencoZone;
                            if (ElencoZone == null)
                                continue;

                            // Example: a zone item whose ObjectId equals a record's ItemID joins
                            // the panel's zone group only when that record's ID is in
                            // Centrale.Children; an item with no matching record is dropped.
                            foreach (Item zoneItem in ZoneItems)
                            {
                                Zone CurrentZone = ElencoZone.Find(X => (X.ItemID.Equals(zoneItem.FQID.ObjectId)));
                                if ((CurrentZone != null) && (Centrale.Children.Contains(CurrentZone.ID)))
                                    Children.Add(zoneItem);
                            }

                            // Empty groups are not added, unlike in the logical tree, so a panel's
                            // first child can be an output group or a peripheral.
                            if (Children.Count > 0)
                                securityPanelNode.Items.Add(CreateGroupNode(ZoneItemManager.Instance.CreateGroupItem(SecurityPanel), Children));
                            Children.Clear();
                         
                            // Uscite
                            List<Output> ElencoUscite = Sistema.ElencoUscite;
                            if (ElencoUscite == null)
                                continue;

                            foreach (Item OutItem in OutItems)
                            {
                                Output CurrentOut = ElencoUscite.Find(X => (X.ItemID.Equals(OutItem.FQID.ObjectId)));
                                // Outputs use the same ItemID-then-ID matching as zones.
                                if ((CurrentOut != null) && (Centrale.Children.Contains(CurrentOut.ID)))
                                    Children.Add(OutItem);
                            }

                            if (Children.Count > 0)
                                securityPanelNode.Items.Add(CreateGroupNode(OutItemManager.Instance.CreateGroupItem(SecurityPanel), Children));

                            // Periferiche
                            List<Item> PeriItems = PeripheralItemManager.Instance.GetItems(SecurityPanel);
                            // As in NotQuietState, peripherals are matched by description equal to
                            // item name; an item with no record gets no node.
                            List<Peripheral> ElencoPeriferiche = Sistema.ElencoPeriferiche;
                            if (ElencoPeriferiche == null)
                                continue;

                            foreach (Item Item in PeriItems)
                            {
                                Peripheral CurrentPeri = ElencoPeriferiche.Find(X => (X.Description.Equals(Item.Name)));
                                if (CurrentPeri != null)
                                {
                                    // Unlike panels, peripheral nodes are flagged at once and
                                    // start expanded; their group headers come from the same
                                    // CreateGroupItem calls used at panel level.
                                    TreeViewItem periNode = new TreeViewItem
                                    {
                                        Header = new ElementItem(Item, NotQuietState(Item)),
                                        IsExpanded = true,
                                        Margin = new Thickness(0, 0, 0, 0)
                                    };

                                    // Zone
                                    Children.Clear();
                                    // A peripheral's zones and outputs are the panel's items
                                    // filtered by the peripheral's own Children. The same ObjectId
                                    // can therefore also sit in the panel-level group when both
                                    // Children lists name it.
                                    foreach (Item zoneItem in ZoneItems)
                                    {
                                        Zone CurrentZone = ElencoZone.Find(X => (X.ItemID.Equals(zoneItem.FQID.ObjectId)));
                                        if ((CurrentZone != null) && (CurrentPeri.Children.Contains(CurrentZone.ID)))
                                            Children.Add(zoneItem);
                                    }

                                    if (Children.Count > 0)
                                        periNode.Items.Add(CreateGroupNode(ZoneItemManager.Instance.CreateGroupItem(SecurityPanel), Children));

                                    // Uscite
                                    Children.Clear();
                                    foreach (Item OutItem in OutItems)
                                    {
                                        Output CurrentOut = ElencoUscite.Find(X => (X.ItemID.Equals(OutItem.FQID.ObjectId)));
                                        if ((CurrentOut != null) && (CurrentPeri.Children.Contains(CurrentOut.ID)))
                                            Children.Add(OutItem);
                                    }

                                    if (Children.Count > 0)
                                        periNode.Items.Add(CreateGroupNode(OutItemManager.Instance.CreateGroupItem(SecurityPanel), Children));

                                    securityPanelNode.Items.Add(periNode);
                                }
                            }
                        }

                        // Disabled panels are added with no children.
                        PhysicalTreeView.Items.Add(securityPanelNode);
                    }
                });

                sWatch.Stop();
                Logger.Log(Logger.LogMsgType.Info, "Disegno Alberatura Fisica in " + sWatch.ElapsedMilliseconds.ToString() + " ms");
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogMsgType.Error, "Error: " + ex.Message);
            }
        }

        // Formattazione Data Viasualizzata
        private void OnAutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // DateTime columns that the DataGrid generates are shown as day/month/year and 24-hour
            // time with milliseconds; other columns keep their default binding.
            if (e.PropertyType == typeof(DateTime))
            {
                (e.Column as DataGridTextColumn).Binding.StringFormat = "dd/MM/yyyy HH:mm:ss.fff";
            }
        }

        #region Interazione Utente

        /// <summary>
        /// Runs a full refresh on the current Instance. A null record skips the command filter and
        /// the per-element lookup in UpdateTreeIcons, so either both trees are redrawn or every
        /// icon is re-evaluated. It does nothing while no control is Instance.
        /// </summary>
        public static void CheckUpdateTrees()
        {
            Instance?.UpdateTreeIcons(null, null);
        }

        /// <summary>
        /// Handles one extractor record, or none for a full refresh. Records whose type or status
        /// mentions the command word are ignored. Otherwise the logical tree's counts are checked:
        /// a mismatch redraws both trees on a pool thread, and a match re-evaluates icons through
        /// UpdateTrees, either for the element the record names or for all of them. Last, the
        /// status is re-listed when the shown item is not a group and is either the named element
        /// or covered by a full refresh.
        /// </summary>
        private void UpdateTreeIcons(object sender, ReportExtractor.NewEventRecordEvent e)
        {
            // Luoghi dove non ci sono controlli per anomalie
            string commandoUpper = "COMANDO";

            // =======  Comando  ============
            // (Gestito Separatamente modifica collegati, altrimenti rallento comandi)
            if (Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToUpper().Equals("EN"))
                commandoUpper = "COMMAND";

            // The word depends on the UI culture: "COMMAND" for English and "COMANDO" for any
            // other language. Both sides are upper-cased, so case in the record does not matter.
            if (e != null && (e.Evento.EventType.ToUpper().Contains(commandoUpper) || e.Evento.EventStatus.ToUpper().Contains(commandoUpper)))
            {
                Logger.Log(Logger.LogMsgType.Info, "Trees not Updated");
                return;
            }

            // Panel items are refreshed first so the count check sees the current configuration.
            // The check runs only when the logical tree has nodes, so an empty tree takes the icon
            // path below.
            Configuration.Instance.RefreshConfiguration(KSDefinition.SecurityPanelKind);
            // Check quantità
            if (LogicalTreeView.Items.Count > 0 && QuantitiesAreDifferent())
            {
                Logger.Log(Logger.LogMsgType.Info, "Quantities Are Different");

                Task.Factory.StartNew(() =>
                {
                    DrawTrees();
                });
            }
            else
            {
                // modifiedItem stays null, which means a full icon pass, when there is no record,
                // when the upper-cased element type matches none of the localized default names,
                // or when no element of that type has the record's element name.
                Item modifiedItem = null;
                if (e != null) // DA EVENTO
                {
                    // Recupero Il Sistema
                    Item securityPanel = SecurityPanelItemManager.Instance.GetItems().Find(X => X.Name.Equals(e.Evento.SystemName));
                    // A record whose system name matches no panel ends the call here, with no icon
                    // or status update.
                    if (securityPanel == null)
                        return;

                    // Recupero l'Item che mi interessa
                    string eType = e.Evento.ElementType.ToUpper();

                    //  Centrale
                    if (eType.Equals(Helper.resMgr.GetString("DefaultSecurityPanelName").ToUpper()))
                        modifiedItem = securityPanel;
                    // Zona
                    else if (eType.Equals(Helper.resMgr.GetString("DefaultZoneName").ToUpper()))
                    {
                        // Zones, outputs, partitions and scenarios have their kind's configuration
                        // refreshed before the lookup; panels and peripherals do not. Element
                        // names are compared exactly, case included.
                        Configuration.Instance.RefreshConfiguration(KSDefinition.ZoneKind);
                        modifiedItem = ZoneItemManager.Instance.GetItems(securityPanel).Find(X => X.Name.Equals(e.Evento.ElementName));
                    }
                    // Uscita
                    else if (eType.Equals(Helper.resMgr.GetString("DefaultOutName").ToUpper()))
                    {
                        Configuration.Instance.RefreshConfiguration(KSDefinition.OutKind);
                        modifiedItem = OutItemManager.Instance.GetItems(securityPanel).Find(X => X.Name.Equals(e.Evento.ElementName));
                    }
                    // Partizione
                    else if (eType.Equals(Helper.resMgr.GetString("DefaultPartitionName").ToUpper()))
                    {
                        Configuration.Instance.RefreshConfiguration(KSDefinition.PartitionKind);
                        modifiedItem = PartitionItemManager.Instance.GetItems(securityPanel).Find(X => X.Name.Equals(e.Evento.ElementName));
                    }
                    // Scenario
                    else if (eType.Equals(Helper.resMgr.GetString("DefaultScenarioName").ToUpper()))
                    {
                        Configuration.Instance.RefreshConfiguration(KSDefinition.ScenarioKind);
                        modifiedItem = ScenarioItemManager.Instance.GetItems(securityPanel).Find(X => X.Name.Equals(e.Evento.ElementName));
                    }
                    // Periferica
                    else if (eType.Equals(Helper.resMgr.GetString("DefaultPeripheralName").ToUpper()))
                        modifiedItem = PeripheralItemManager.Instance.GetItems(securityPanel).Find(X => X.Name.Equals(e.Evento.ElementName));
                }

                // Audit delle icone degli elementi se non sotto SoS
                Logger.Log(Logger.LogMsgType.Info, "Update Trees --> " + ((modifiedItem==null)?"ALL":modifiedItem.Name));
                // UpdateTrees runs on a pool thread; if another pass is still running, this one is
                // dropped there.
                Task.Factory.StartNew(() =>
                {
                    UpdateTrees(modifiedItem);
                });

                // Aggiorno i parametri nella finestra dell'elemento selezionato
                if (Instance.ShowedItem != null && !ShowedItem.Properties.ContainsKey(KSDefinition.ITEM_GROUP_PROPERTY_KEY))
                {
                    // A null modifiedItem means a full pass, so the status is always re-listed;
                    // otherwise it is re-listed only when the shown item has the same ObjectId.
                    if (modifiedItem == null || ShowedItem.FQID.ObjectId.Equals(modifiedItem.FQID.ObjectId))
                    {
                        ClientControl.Instance.CallOnUiThread(() =>
                        {
                            ShowItemStatus(ShowedItem);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Handles variation events: it re-lists the status on the UI thread when the shown item's
        /// ObjectId equals the event's ElementoID. The trees are left untouched, and a null event
        /// is ignored.
        /// </summary>
        public void UpdateTreeValues(object sender, KSDefinition.NewVariationEvent ev)
        {
            string elementoID;

            // Recupero Evento
            if (ev != null)
                elementoID = ev.ElementoID.ToString();
            else
                return;

            if (Instance.ShowedItem != null)
            {
                if (ShowedItem.FQID.ObjectId.Equals(ev.ElementoID))
                {
                    ClientControl.Instance.CallOnUiThread(() =>
                    {
                        ShowItemStatus(ShowedItem);
                    });
                }
            }
        }

        /// <summary>
        /// Counts the logical tree's panel nodes and third-level element nodes and compares them
        /// with the item managers. The panel count is checked against all panels, and the element
        /// count against the sum of partitions, zones, outputs, scenarios and peripherals of
        /// enabled panels. Example: two panels, one enabled with 3 zones, 2 outputs, 1 partition
        /// and 1 peripheral, expect 2 panel nodes and 7 element nodes; a new zone gives 8 against 7
        /// and triggers a redraw. A rename keeps the counts equal and causes no redraw.
        /// </summary>
        private bool QuantitiesAreDifferent()
        {
            int numCentrale = 0;
            int numGruppi = 0;
            int numElementi = 0;

            foreach (TreeViewItem securityPanelNode in LogicalTreeView.Items)
            {
                numCentrale++;
                foreach (TreeViewItem elementGroupNode in securityPanelNode.Items)
                {
                    numGruppi++;
                    foreach (TreeViewItem elementItemNode in elementGroupNode.Items)
                    {
                        numElementi++;
                    }
                }
            }

            // Lista Centrali
            List<Item> SecurityPanels = SecurityPanelItemManager.Instance.GetItems();
            int numCentrali = SecurityPanels.Count;

            int numElementiTotali = 0;
            foreach (Item SecurityPanel in SecurityPanels)
            {
                if (SecurityPanel.Enabled)
                {
                    // Partizioni
                    numElementiTotali += PartitionItemManager.Instance.GetItems(SecurityPanel).Count;

                    // Zone
                    numElementiTotali += ZoneItemManager.Instance.GetItems(SecurityPanel).Count;

                    // Uscite
                    numElementiTotali += OutItemManager.Instance.GetItems(SecurityPanel).Count;

                    // Scenari
                    numElementiTotali += ScenarioItemManager.Instance.GetItems(SecurityPanel).Count;

                    // Periferiche
                    numElementiTotali += PeripheralItemManager.Instance.GetItems(SecurityPanel).Count;
                }
            }

            return ((numCentrale != numCentrali) || (numElementi != numElementiTotali));
        }

        /// <summary>
        /// Re-evaluates anomaly flags on the nodes that DrawLogicalTree and DrawPhysicalTree built,
        /// without adding or removing nodes. With a null modifiedItem, every panel, element and
        /// group is re-evaluated and redrawn. Otherwise nodes are matched by ObjectId and only
        /// matches are re-evaluated, the search in each tree stopping at the first element match.
        /// Group flags are still recomputed from the stored element flags and redrawn only when
        /// they change.
        /// </summary>
        public void UpdateTrees(Item modifiedItem)
        {
            if (IsUpdating)
            {
                Logger.Log(Logger.LogMsgType.Info, "Tree Elements Update Busy");
                return;
            }

            IsUpdating = true;

            bool HasAnomaly;
            bool ForAll = (modifiedItem == null);
            bool IsModifiedItemElement = false;

            ClientControl.Instance.CallOnUiThread(() =>
            {
                // Albero Logico
                LogicalTreeView.BeginInit();
                foreach (TreeViewItem securityPanelNode in LogicalTreeView.Items)
                {
                    // Headers are the ElementItem objects made by the Draw methods; this pass
                    // reads and writes their flags through Instance.
                    ElementItem securityPanelItem = (securityPanelNode.Header as ElementItem);

                    // A panel match ends the whole logical pass, since a panel is never also an
                    // element. The groups of earlier panels have still been recomputed by then.
                    if (ForAll || securityPanelItem.Instance.CurrentItem.FQID.ObjectId.Equals(modifiedItem.FQID.ObjectId))
                    {
                        securityPanelItem.Instance.HasAnomaly = NotQuietState(securityPanelItem.Instance.CurrentItem);
                        securityPanelItem.Instance.DrawElement();

                        if (!ForAll)
                            break;
                    }

                    foreach (TreeViewItem elementGroupNode in securityPanelNode.Items)
                    {
                        ElementItem elementGroupItem = (elementGroupNode.Header as ElementItem);
                        // Reset for each group, then replaced after the element loop by the flag
                        // computed over all of the group's elements.
                        HasAnomaly = false;

                        foreach (TreeViewItem elementItemNode in elementGroupNode.Items)
                        {
                            ElementItem elementItem = (elementItemNode.Header as ElementItem);
                            // IsModifiedItemElement keeps the value for the last element looked
                            // at, so after a match it stays true and ends the group loop below.
                            IsModifiedItemElement = (!ForAll) ? elementItem.Instance.CurrentItem.FQID.ObjectId.Equals(modifiedItem.FQID.ObjectId) : false;

                            if (ForAll || IsModifiedItemElement)
                            {
                                elementItem.Instance.HasAnomaly = NotQuietState(elementItem.Instance.CurrentItem);
                                if (elementItem.Instance.HasAnomaly)
                                    HasAnomaly = true;

                                elementItem.Instance.DrawElement();

                                if (!ForAll)
                                    break;
                            }
                        }

                        // In a full pass every group header is redrawn; in a targeted pass a group
                        // is redrawn only when its anomaly flag changes.
                        // The flag follows all the group's elements, not only those just re-evaluated.
                        HasAnomaly = elementGroupNode.Items.Cast<TreeViewItem>().Any(n => (n.Header as ElementItem).Instance.HasAnomaly);
                        if (ForAll || elementGroupItem.Instance.HasAnomaly != HasAnomaly)
                        {
                            elementGroupItem.Instance.HasAnomaly = HasAnomaly;
                            elementGroupItem.Instance.DrawElement();
                        }

                        // After the matched element's group, the remaining groups of that panel
                        // are skipped, but later panels are still walked with no element matching.
                        if (IsModifiedItemElement)
                            break;
                    }
                }

                LogicalTreeView.EndInit();
                LogicalTreeView.InvalidateVisual();
                LogicalTreeView.UpdateLayout();

                // Albero Fisico
                PhysicalTreeView.BeginInit();
                foreach (TreeViewItem securityPanelNode in PhysicalTreeView.Items)
                {
                    ElementItem securityPanelItem = (securityPanelNode.Header as ElementItem);

                    // Panel matching works as in the logical tree, and a panel match ends the
                    // physical pass.
                    if (ForAll || securityPanelItem.Instance.CurrentItem.FQID.ObjectId.Equals(modifiedItem.FQID.ObjectId))
                    {
                        securityPanelItem.Instance.HasAnomaly = NotQuietState(securityPanelItem.Instance.CurrentItem);
                        securityPanelItem.Instance.DrawElement();

                        if (!ForAll)
                            break;
                    }

                    foreach (TreeViewItem elementGroupNode in securityPanelNode.Items)
                    {
                        ElementItem elementGroupItem = (elementGroupNode.Header as ElementItem);
                        // A second-level node is either a peripheral node, recognized by its
                        // item's kind, which holds zone and output subgroups, or a zone or output
                        // group of the central unit, which holds elements directly.
                        if (elementGroupItem.Instance.CurrentItem.FQID.Kind.Equals(KSDefinition.PeripheralKind))
                        {
                            // A matching peripheral is re-evaluated but does not stop the walk;
                            // only an element match sets IsModifiedItemElement.
                            if (ForAll || elementGroupItem.Instance.CurrentItem.FQID.ObjectId.Equals(modifiedItem.FQID.ObjectId))
                            {
                                elementGroupItem.Instance.HasAnomaly = NotQuietState(elementGroupItem.Instance.CurrentItem);
                                elementGroupItem.Instance.DrawElement();
                            }

                            HasAnomaly = false;
                            foreach (TreeViewItem subgroupItemNode in elementGroupNode.Items)
                            {
                                ElementItem subgroupItem = (subgroupItemNode.Header as ElementItem);
                                // Reset for each subgroup so that an empty subgroup does not carry
                                // over a previous value.
                                IsModifiedItemElement = false;

                                foreach (TreeViewItem elementItemNode in subgroupItemNode.Items)
                                {
                                    ElementItem elementItem = (elementItemNode.Header as ElementItem);
                                    IsModifiedItemElement = (!ForAll) ? elementItem.Instance.CurrentItem.FQID.ObjectId.Equals(modifiedItem.FQID.ObjectId) : false;

                                    if (ForAll || IsModifiedItemElement)
                                    {
                                        elementItem.Instance.HasAnomaly = NotQuietState(elementItem.Instance.CurrentItem);
                                        if (elementItem.Instance.HasAnomaly)
                                            HasAnomaly = true;

                                        elementItem.Instance.DrawElement();

                                        if (!ForAll)
                                            break;
                                    }
                                }

                                // The flag follows all the group's elements, not only those just re-evaluated.
                                HasAnomaly = subgroupItemNode.Items.Cast<TreeViewItem>().Any(n => (n.Header as ElementItem).Instance.HasAnomaly);
                                if (ForAll || subgroupItem.Instance.HasAnomaly != HasAnomaly)
                                {
                                    subgroupItem.Instance.HasAnomaly = HasAnomaly;
                                    subgroupItem.Instance.DrawElement();
                                }

                                // A match inside a peripheral's subgroup ends the subgroup,
                                // peripheral and panel loops through this check and the two that
                                // follow.
                                if (IsModifiedItemElement)
                                    break;
                            }
                        }
                        else
                        {
                            HasAnomaly = false;
                            IsModifiedItemElement = false;
                            foreach (TreeViewItem subgroupItemNode in elementGroupNode.Items)
                            {
                                ElementItem elementItem = (subgroupItemNode.Header as ElementItem);
                                // Every element sets IsModifiedItemElement before the skip test,
                                // so after a loop with no match it holds false from the last
                                // element.
                                IsModifiedItemElement = (!ForAll) ? elementItem.Instance.CurrentItem.FQID.ObjectId.Equals(modifiedItem.FQID.ObjectId) : false;
                            
                                if (!ForAll && !elementItem.Instance.CurrentItem.FQID.ObjectId.Equals(modifiedItem.FQID.ObjectId))
                                    continue;

                                elementItem.Instance.HasAnomaly = NotQuietState(elementItem.Instance.CurrentItem);
                                if (elementItem.Instance.HasAnomaly)
                                    HasAnomaly = true;

                                elementItem.Instance.DrawElement();

                                if (!ForAll)
                                    break;
                            }

                            // The flag follows all the group's elements, not only those just re-evaluated.
                            HasAnomaly = elementGroupNode.Items.Cast<TreeViewItem>().Any(n => (n.Header as ElementItem).Instance.HasAnomaly);
                            if (ForAll || elementGroupItem.Instance.HasAnomaly != HasAnomaly)
                            {
                                elementGroupItem.Instance.HasAnomaly = HasAnomaly;
                                elementGroupItem.Instance.DrawElement();
                            }

                            if (IsModifiedItemElement)
                                break;
                        }

                        if (IsModifiedItemElement)
                            break;
                    }

                    if (IsModifiedItemElement)
                        break;
                }

                PhysicalTreeView.EndInit();
                PhysicalTreeView.InvalidateVisual();
                PhysicalTreeView.UpdateLayout();
            });

            IsUpdating = false;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// The left button raises the platform click through FireClickEvent, the right button
        /// raises RightClickEvent only when it has subscribers, and other buttons do nothing.
        /// </summary>
        private void TabUserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                FireClickEvent();
            }
            else
            {
                if (e.ChangedButton == MouseButton.Right && null != RightClickEvent)
                {
                    FireRightClickEvent(e);
                }
            }
        }
        
        public event EventHandler RightClickEvent;
        
        /// <summary>
        /// Passes the mouse event args on, with this control as sender.
        /// </summary>
        protected virtual void FireRightClickEvent(EventArgs e)
        {
            if (RightClickEvent != null)
            {
                RightClickEvent(this, e);
            }
        }

        /// <summary>
        /// Only a left double-click goes on to FireDoubleClickEvent.
        /// </summary>
        private void TabUserControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                FireDoubleClickEvent();
            }
        }
        protected virtual void FireDoubleClickEvent(EventArgs e = null)
        {
        }

        // Visualizza lo stato dell'elemento selezionato
        private void ShowItemStatus(Item item)
        {
            // Finds the item's panel: the item itself, the panel serialized in a peripheral's
            // SecurityPanel property, or the parent for other kinds. It reloads that panel from
            // the configuration and parses its SystemData; if any step yields null, it returns and
            // leaves the previous rows and ShowedItem untouched. Then it stores a copy of the
            // item, clears the rows, sets the header text for a group, enabled or disabled item,
            // and hands off to the Show method for the item's kind. A kind with no Show method
            // gets only the header.
            if (item == null)
                return;

            Item securityPanel = null;

            if (item.FQID.Kind.Equals(KSDefinition.SecurityPanelKind))
                securityPanel = item; 
            else if (item.FQID.Kind.Equals(KSDefinition.PeripheralKind))
                securityPanel = Item.Deserialize(item.Properties["SecurityPanel"]);
            else
                securityPanel = item.GetParent();

            if (securityPanel == null)
                return;

            // Recupero il Sistema
            securityPanel = Configuration.Instance.GetItemConfiguration(KSDefinition.KSPluginId, KSDefinition.SecurityPanelKind, securityPanel.FQID.ObjectId);
            if (securityPanel == null)
                return;

            SecuritySystem Sistema = securityPanel.Properties["SystemData"].FromXML<SecuritySystem>();
            if (Sistema == null)
                return;

            // Later re-lists driven by ShowedItem reuse this copy's properties and Enabled flag,
            // while the panel's SystemData is reloaded each time.
            ShowedItem = Item.Deserialize(item.Serialize()); // Copia profonda

            // Creo Lista
            StatusPanel.Children.Clear();
            if (item.Properties.ContainsKey(KSDefinition.ITEM_GROUP_PROPERTY_KEY)) // GRUPPO
                LogicalTextHeader.Text = Helper.resMgr.GetString("SystemComponentsParameters");
            else if (item.Enabled)
                LogicalTextHeader.Text = String.Format(Helper.resMgr.GetString("ItemComponentParameters"), item.Name);
            else
                LogicalTextHeader.Text = String.Format(Helper.resMgr.GetString("DisabledComponentStatus"), item.Name);

            // Panels receive the reloaded panel item; other kinds receive the original item
            // together with the parsed system.
            if (item.FQID.Kind.Equals(KSDefinition.SecurityPanelKind)) // CENTRALE
                ShowSecurityPanelStatus(securityPanel);
            else if (item.FQID.Kind.Equals(KSDefinition.ZoneKind)) // ZONA
                ShowZoneStatus(item, Sistema);
            else if (item.FQID.Kind.Equals(KSDefinition.OutKind)) // USCITA
                ShowOutStatus(item, Sistema);
            else if (item.FQID.Kind.Equals(KSDefinition.PartitionKind)) // PARTIZIONE
                ShowPartitionStatus(item, Sistema);
            else if (item.FQID.Kind.Equals(KSDefinition.ScenarioKind)) // SCENARIO
                ShowScenarioStatus(item, Sistema);
            else if (item.FQID.Kind.Equals(KSDefinition.PeripheralKind))  // PERIFERICA
                ShowPeripheralStatus(item, Sistema);

            StatusPanel.InvalidateVisual();
        }

        /// <summary>
        /// Lists a panel's rows in sections: general parameters, then, for enabled panels, link,
        /// voltages and temperatures, operative state, faults, tampering, and the zones and outputs
        /// wired to the central unit. Section headers are rows with "*" as value and true as third
        /// argument. The item is fetched again by FQID from SecurityPanelItemManager before its
        /// SystemData is read.
        /// </summary>
        private void ShowSecurityPanelStatus(Item item)
        {
            item = SecurityPanelItemManager.Instance.GetItem(item.FQID);
            SecurityPanel securityPanel = item.Properties["SystemData"].FromXML<SecuritySystem>().Centrale;

            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("StatusGeneralParameters"), "*", true, true));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("lblIpAddress"), securityPanel.Config.IpAddress, false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("lblProtocol"), (securityPanel.Config.IsWSS) ? "TLS" : "NO", false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("SecurityPanelModel"), securityPanel.Config.Model, false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("SecurityPanelFwVersion"), securityPanel.Config.FwVersion, false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("lblMacAddress"), securityPanel.Config.MacAddress, false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("lblOtherInfo"), securityPanel.Config.OtherParms, false, false));

            // A disabled panel stops after its configuration rows; everything below is listed only
            // for enabled panels.
            if (!item.Enabled)
                return;

            // Stato
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("SecurityPanelNetLink"), securityPanel.Status.NetLink, false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("SecurityPanelMainVoltage"), securityPanel.Status.MainVoltage, false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("SecurityPanelBatteryVoltage"), securityPanel.Status.BatteryVoltage, false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("SecurityPanelIntTemp"), securityPanel.Status.IntTemperature, false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("SecurityPanelExtTemp"), securityPanel.Status.ExtTemperature, false, false));

            if (item.Enabled)
            {
                StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("StatusOperativeParameters"), "*", true, false));
                StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("SecurityPanelConnectionState"), ((securityPanel.IsOnline) ? Helper.resMgr.GetString("ConnectionStateON") : Helper.resMgr.GetString("ConnectionStateOFF")), false, false));
                // An ArmingState of "D" shows disarmed; any other value shows armed. Empty alarm,
                // freeze, tamper and fault strings show as "-".
                StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("SecurityPanelArmingState"), ((securityPanel.Status.ArmingState.Equals("D")) ? Helper.resMgr.GetString("txtDisarmed") : Helper.resMgr.GetString("txtArmed")), false, false));
                StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("SecurityPanelAlarmState"), ((securityPanel.Status.SystemAlarm.Equals(String.Empty)) ? "-" : securityPanel.Status.SystemAlarm), false, false));
                StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("SecurityPanelFreezeState"), ((securityPanel.Status.SystemFreeze.Equals(String.Empty)) ? "-" : securityPanel.Status.SystemFreeze), false, false));
                StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("SecurityPanelTamperingState"), ((securityPanel.Status.SystemTamper.Equals(String.Empty)) ? "-" : securityPanel.Status.SystemTamper), false, false));
                StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("SecurityPanelFaultState"), ((securityPanel.Status.SystemFault.Equals(String.Empty)) ? "-" : securityPanel.Status.SystemFault), false, false));
            }

            // Guasti
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("StatusFaultList"), "*", true, false));
            // The fault and tamper sections list every entry, with empty ones as "-"; the three
            // lost-peripheral labels are used in both sections.
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("FaultPowerFailure"), ((securityPanel.Status.Guasti.PowerFailure.Equals(String.Empty)) ? "-" : securityPanel.Status.Guasti.PowerFailure), false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("FaultLowPower"), ((securityPanel.Status.Guasti.LowPower.Equals(String.Empty)) ? "-" : securityPanel.Status.Guasti.LowPower), false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("FaultChargerFault"), ((securityPanel.Status.Guasti.ChargerFault.Equals(String.Empty)) ? "-" : securityPanel.Status.Guasti.ChargerFault), false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("FaultOpenFuse"), ((securityPanel.Status.Guasti.OpenFuse.Equals(String.Empty)) ? "-" : securityPanel.Status.Guasti.OpenFuse), false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("FaultLowBattery"), ((securityPanel.Status.Guasti.LowBattery.Equals(String.Empty)) ? "-" : securityPanel.Status.Guasti.LowBattery), false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("FaultBadBattery"), ((securityPanel.Status.Guasti.BadBattery.Equals(String.Empty)) ? "-" : securityPanel.Status.Guasti.BadBattery), false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("FaultLostBusPeripheral"), ((securityPanel.Status.Guasti.LostBusPeripheral.Equals(String.Empty)) ? "-" : securityPanel.Status.Guasti.LostBusPeripheral), false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("FaultLostWlsPeripheral"), ((securityPanel.Status.Guasti.LostWlsPeripheral.Equals(String.Empty)) ? "-" : securityPanel.Status.Guasti.LostWlsPeripheral), false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("FaultLostIpPeripheral"), ((securityPanel.Status.Guasti.LostIpPeripheral.Equals(String.Empty)) ? "-" : securityPanel.Status.Guasti.LostIpPeripheral), false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("FaultZoneFault"), ((securityPanel.Status.Guasti.ZoneFault.Equals(String.Empty)) ? "-" : securityPanel.Status.Guasti.ZoneFault), false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("FaultCommsFault"), ((securityPanel.Status.Guasti.CommunicationFault.Equals(String.Empty)) ? "-" : securityPanel.Status.Guasti.CommunicationFault), false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("FaultSystemFault"), ((securityPanel.Status.Guasti.SystemFault.Equals(String.Empty)) ? "-" : securityPanel.Status.Guasti.SystemFault), false, false));

            // Manomissioni
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("StatusTamperList"), "*", true, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("TamperSecurityPanel"), ((securityPanel.Status.Sabotaggi.SecurityPanel.Equals(String.Empty)) ? "-" : securityPanel.Status.Sabotaggi.SecurityPanel), false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("TamperBusPeripheral"), ((securityPanel.Status.Sabotaggi.PeripheralBus.Equals(String.Empty)) ? "-" : securityPanel.Status.Sabotaggi.PeripheralBus), false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("TamperWlsPeripheral"), ((securityPanel.Status.Sabotaggi.PeripheralWls.Equals(String.Empty)) ? "-" : securityPanel.Status.Sabotaggi.PeripheralWls), false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("TamperIpPeripheral"), ((securityPanel.Status.Sabotaggi.PeripheralIP.Equals(String.Empty)) ? "-" : securityPanel.Status.Sabotaggi.PeripheralIP), false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("TamperRadioJamming"), ((securityPanel.Status.Sabotaggi.RadioJamming.Equals(String.Empty)) ? "-" : securityPanel.Status.Sabotaggi.RadioJamming), false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("FaultLostBusPeripheral"), ((securityPanel.Status.Sabotaggi.LostBusPeripheral.Equals(String.Empty)) ? "-" : securityPanel.Status.Sabotaggi.LostBusPeripheral), false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("FaultLostWlsPeripheral"), ((securityPanel.Status.Sabotaggi.LostWlsPeripheral.Equals(String.Empty)) ? "-" : securityPanel.Status.Sabotaggi.LostWlsPeripheral), false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("FaultLostIpPeripheral"), ((securityPanel.Status.Sabotaggi.LostIpPeripheral.Equals(String.Empty)) ? "-" : securityPanel.Status.Sabotaggi.LostIpPeripheral), false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("TamperZoneTamper"), ((securityPanel.Status.Sabotaggi.ZoneTampering.Equals(String.Empty)) ? "-" : securityPanel.Status.Sabotaggi.ZoneTampering), false, false));

            // IO Figli
            if (securityPanel.Children.Count > 0)
            {
                StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("StatusConnectedIO"), "*", true, false));
                // Each child ID is looked up first among zones and then among outputs, with
                // SystemData parsed again for every lookup; an ID found in neither list gets no
                // row.
                foreach (Guid child in securityPanel.Children)
                {
                    if (MyExtensions.FromXML<SecuritySystem>(item.Properties["SystemData"]).ElencoZone.Find(X => (X.ID.Equals(child))) != null)
                        StatusPanel.Children.Add(new ParameterRow(MyExtensions.FromXML<SecuritySystem>(item.Properties["SystemData"]).ElencoZone.Find(X => (X.ID.Equals(child))).Description, Helper.resMgr.GetString("DefaultZoneName"), false, false));
                    else if (MyExtensions.FromXML<SecuritySystem>(item.Properties["SystemData"]).ElencoUscite.Find(X => (X.ID.Equals(child))) != null)
                        StatusPanel.Children.Add(new ParameterRow(MyExtensions.FromXML<SecuritySystem>(item.Properties["SystemData"]).ElencoUscite.Find(X => (X.ID.Equals(child))).Description, Helper.resMgr.GetString("DefaultOutName"), false, false));
                }
            }
        }

        /// <summary>
        /// Lists a zone found by ItemID in the parsed system; an unknown zone leaves only the
        /// header. Operative state and bypass appear only for enabled zones, while configuration
        /// and peripheral rows always appear.
        /// </summary>
        private void ShowZoneStatus(Item item, SecuritySystem sistema)
        {
            Zone zona = sistema.ElencoZone.Find(X => X.ItemID.Equals(item.FQID.ObjectId));
            if (zona == null)
                return;

            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("StatusGeneralParameters"), "*", true, true));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("gvHeaderCategory"), zona.Config.Category, false, false));
            // A mask of 65535, which has all 16 low bits set, is shown as ALL; any other value is
            // shown raw.
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("gvHeaderPartitionMask"), (zona.Config.PartitionMask == "65535") ? "ALL" : zona.Config.PartitionMask, false, false));

            // IsIpZone counts as set when its text upper-cases to "TRUE".
            bool isIpZone = item.Properties["IsIpZone"].ToUpper().Equals("TRUE");

            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("DefaultIpZoneName"), ((isIpZone) ? Helper.resMgr.GetString("ipZoneYes") : Helper.resMgr.GetString("ipZoneNo")), false, false));
            if (isIpZone)
            {
                // An empty trigger property shows the missing-trigger text; otherwise the property
                // holds a serialized Item, whose Name is shown.
                string triggerZoneIp = (String.IsNullOrEmpty(item.Properties["IpZoneTrigger"])) ? Helper.resMgr.GetString("txtTriggerMissing") : Item.Deserialize(item.Properties["IpZoneTrigger"]).Name;
                StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("txtTriggerEvent"), triggerZoneIp, false, false));
            }

            // Stato
            if (item.Enabled)
            {
                StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("StatusOperativeParameters"), "*", true, false));
                StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("txtOperationalState"), zona.Status.OperativeStatus, false, false));
                StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("ZoneBypassState"), zona.Status.Bypass, false, false));
            }

            // Specifiche Periferica
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("StatusPeripheral"), "*", true, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("SecurityPanelModel"), zona.Config.PeripheralType, false, false));
            // A terminal ID of "NU" is shown as "-".
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("StatusPeripheralPin"), (zona.Config.PeripheralTerminalID.Equals("NU") ? "-" : zona.Config.PeripheralTerminalID), false, false));
        }

        /// <summary>
        /// Same layout as the zone status, for an output found by ItemID, except that the partition
        /// mask is shown raw with no ALL mapping.
        /// </summary>
        private void ShowOutStatus(Item item, SecuritySystem sistema)
        {
            Output uscita = sistema.ElencoUscite.Find(X => X.ItemID.Equals(item.FQID.ObjectId));
            if (uscita == null)
                return;

            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("StatusGeneralParameters"), "*", true, true));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("gvHeaderCategory"), uscita.Config.Category, false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("gvHeaderPartitionMask"), uscita.Config.PartitionMask, false, false));

            // Stato
            if (item.Enabled)
            {
                StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("StatusOperativeParameters"), "*", true, false));
                StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("txtOperationalState"), uscita.Status.OperativeStatus, false, false));
            }

            // Specifiche Periferica
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("StatusPeripheral"), "*", true, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("SecurityPanelModel"), uscita.Config.PeripheralType, false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("StatusPeripheralPin"), (uscita.Config.PeripheralTerminalID.Equals("NU") ? "-" : uscita.Config.PeripheralTerminalID), false, false));
        }

        /// <summary>
        /// Lists the ID and entry and exit times, plus the arming, alarm and tamper state for
        /// enabled partitions. An ArmingState containing "A" anywhere shows armed followed by the
        /// raw state in parentheses, otherwise disarmed; an alarm or tamper state of "OK" shows
        /// "-".
        /// </summary>
        private void ShowPartitionStatus(Item item, SecuritySystem sistema)
        {
            Partition partizione = sistema.ElencoPartizioni.Find(X => X.ItemID.Equals(item.FQID.ObjectId));
            if (partizione == null)
                return;

            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("StatusGeneralParameters"), "*", true, true));
            StatusPanel.Children.Add(new ParameterRow("ID", partizione.Config.KS_ID, false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("gvHeaderTimeIN"), partizione.Config.EntryTime, false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("gvHeaderTimeOUT"), partizione.Config.ExitTime, false, false));

            // Stato
            if (item.Enabled)
            {
                StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("StatusOperativeParameters"), "*", true, false));
                StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("SecurityPanelArmingState"), (!partizione.Status.ArmingState.Contains("A")) ? Helper.resMgr.GetString("txtDisarmed") : Helper.resMgr.GetString("txtArmed") + " (" + partizione.Status.ArmingState + ")", false, false));
                StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("gvHeaderAlarmState"), (partizione.Status.AlarmState.Equals("OK")) ? "-" : partizione.Status.AlarmState, false, false));
                StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("gvHeaderTamperingState"), (partizione.Status.TamperingState.Equals("OK")) ? "-" : partizione.Status.TamperingState, false, false));
            }
        }

        /// <summary>
        /// Scenarios list only partition mask and actions, whether enabled or not.
        /// </summary>
        private void ShowScenarioStatus(Item item, SecuritySystem sistema)
        {
            Scenario scenario = sistema.ElencoScenari.Find(X => X.ItemID.Equals(item.FQID.ObjectId));
            if (scenario == null)
                return;

            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("StatusGeneralParameters"), "*", true, true));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("gvHeaderPartitionMask"), scenario.Config.PartitionMask, false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("gvHeaderActions"), scenario.Config.Actions, false, false));
        }

        /// <summary>
        /// Needs the SecurityPanel property and a peripheral whose description equals the item
        /// name. PORTAIOT types add their TAG under the IP address label. Enabled peripherals get
        /// an operative state by the same rule as NotQuietState, followed by either the DOMUS
        /// readings or the raw other info. Every listed peripheral then shows its wired zones and
        /// outputs.
        /// </summary>
        private void ShowPeripheralStatus(Item item, SecuritySystem sistema)
        {
            if (!item.Properties.ContainsKey("SecurityPanel"))
                return;

            Peripheral periferica = sistema.ElencoPeriferiche.Find(X => X.Description.Equals(item.Name));
            if (periferica == null)
                return;

            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("StatusGeneralParameters"), "*", true, true));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("SecurityPanelModel"), periferica.Config.Type, false, false));
            StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("StatusSerialNumber"), periferica.Config.SerialNumber, false, false));

            if (periferica.Config.Type.Equals("PORTAIOT"))
                StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("lblIpAddress"), periferica.Config.TAG, false, false));

            // Stato
            if (item.Enabled)
            {
                StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("StatusOperativeParameters"), "*", true, false));
                string opStatusString = string.Empty;
                // A WLS OperativeStatus that parses as an integer is inserted into the on-line
                // text; anything else shows the lost text. Bus peripherals are on line only with
                // "IL".
                if (periferica.Config.Category.StartsWith("WLS"))
                {
                    if (int.TryParse(periferica.Status.OperativeStatus, out int channel))
                        opStatusString = String.Format(Helper.resMgr.GetString("txtWlsPeripheralOnLine"), periferica.Status.OperativeStatus);
                    else
                        opStatusString = Helper.resMgr.GetString("txtPeripheralLost");
                }
                else
                {
                    if (periferica.Status.OperativeStatus.Equals("IL"))
                        opStatusString = String.Format(Helper.resMgr.GetString("txtBusPeripheralOnLine"), periferica.Status.OperativeStatus);
                    else
                        opStatusString = Helper.resMgr.GetString("txtPeripheralLost");
                }

                StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("txtOperationalState"), opStatusString, false, false));

                // Info Periferiche
                if (periferica.Config.Type.Equals("DOMUS"))
                {
                    // OtherInfo is split on commas, and each of the first three parts is split on
                    // colons. The piece after the first colon loses its first two characters and
                    // its last one: for a five-character piece, Substring(2, 2) keeps the middle
                    // two. Fewer than three parts, a part with no colon, or a piece shorter than
                    // three characters throws.
                    string[] Info = periferica.Status.OtherInfo.Split(',');

                    string temp = Info[0].Split(':')[1];
                    temp = temp.Substring(2, temp.Length - 3);

                    // A reading of "NA" gets no unit; the others get °C, RH or LX for the first,
                    // second and third part.
                    if (!temp.Equals("NA"))
                        temp += " °C";

                    StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("valTemperature"), temp, false, false));

                    temp = Info[1].Split(':')[1];
                    temp = temp.Substring(2, temp.Length - 3);

                    if (!temp.Equals("NA"))
                        temp += " RH";

                    StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("valHumidity"), temp, false, false));

                    temp = Info[2].Split(':')[1];
                    temp = temp.Substring(2, temp.Length - 3);

                    if (!temp.Equals("NA"))
                        temp += " LX";

                    StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("valLight"), temp, false, false));
                }
                else
                    StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("lblOtherInfo"), ((periferica.Status.OtherInfo.Equals(String.Empty)) ? "-" : periferica.Status.OtherInfo), false, false));
            }

            // Figli
            if (periferica.Children.Count > 0)
            {
                StatusPanel.Children.Add(new ParameterRow(Helper.resMgr.GetString("StatusConnectedIO"), "*", true, false));
                // Children are resolved against the passed system as in the panel view: zones
                // first, then outputs, with unknown IDs skipped.
                foreach(Guid child in periferica.Children)
                {
                    if (sistema.ElencoZone.Find(X => X.ID.Equals(child)) != null)
                        StatusPanel.Children.Add(new ParameterRow(sistema.ElencoZone.Find(X => X.ID.Equals(child)).Description, Helper.resMgr.GetString("DefaultZoneName"), false, false));
                    else if (sistema.ElencoUscite.Find(X => X.ID.Equals(child)) != null)
                        StatusPanel.Children.Add(new ParameterRow(sistema.ElencoUscite.Find(X => X.ID.Equals(child)).Description, Helper.resMgr.GetString("DefaultOutName"), false, false));
                }
            }
        }

        #region Personalizzazioni ListBox - ON REQUEST

        /// <summary>
        /// Scrolls the status viewer by the raw wheel delta, so one notch of 120 moves 120 units,
        /// upward for a positive delta. Marking the event handled keeps child controls from
        /// scrolling it as well.
        /// </summary>
        private void svStatus_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer ParentScroll = (ScrollViewer)sender;
            ParentScroll.ScrollToVerticalOffset(ParentScroll.VerticalOffset - e.Delta);

            e.Handled = true;
        }

        /// <summary>
        /// Focus inside the tree with a node selected lists that node's item. The handler is
        /// detached while ShowItemStatus runs, so a GotFocus raised during that work does not
        /// re-enter it; the event is marked handled either way.
        /// </summary>
        private void LogicalTreeView_GotFocus(object sender, RoutedEventArgs e)
        {
            if (LogicalTreeView.SelectedItem != null)
            {
                LogicalTreeView.GotFocus -= LogicalTreeView_GotFocus;

                ShowItemStatus(((ElementItem)((TreeViewItem)LogicalTreeView.SelectedItem).Header).CurrentItem);

                LogicalTreeView.GotFocus += LogicalTreeView_GotFocus;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Works like the logical tree handler, for the physical tree.
        /// </summary>
        private void PhysicalTreeView_GotFocus(object sender, RoutedEventArgs e)
        {
            if (PhysicalTreeView.SelectedItem != null)
            {
                PhysicalTreeView.GotFocus -= PhysicalTreeView_GotFocus;

                ShowItemStatus(((ElementItem)((TreeViewItem)PhysicalTreeView.SelectedItem).Header).CurrentItem);

                PhysicalTreeView.GotFocus += PhysicalTreeView_GotFocus;
            }

            e.Handled = true;
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Aggiorna la visualizzazione appena torni nel Tab ---> Utilità quando un evento arriva se sei nell'altro ToggleButton
            if (TabStructure.IsSelected)
                ShowItemStatus(ShowedItem);
        }
        #endregion

        #endregion
       
        private void ExportMenu_Click(object sender, RoutedEventArgs e)
        {
            // Raises OnExportMenuActivated with a null EventArgs; nothing happens when there are
            // no subscribers.
            OnExportMenuActivated?.Invoke(this, null);
        }

        private void ExportMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Disables the menu when nobody is listening at the moment its context menu opens.
            if (OnExportMenuActivated == null)
                ExportMenu.IsEnabled = false;
        }
    }
}
