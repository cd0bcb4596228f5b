/*
 * Drives the event report tab of KSTabUserControl through one shared instance. Init sets the
 * localized labels, loads records from ReportExtractor for the chosen time interval, and fills the
 * event table and four checkbox filter lists. AllEventRecords holds the loaded records, and every
 * redraw reads from it. FilterChanged rebuilds the visible rows from that list whenever a filter
 * checkbox changes or a new record arrives through AddNewRecordEvent. Choosing a time interval
 * reloads the list and rebuilds the table and filters, the export menu writes the rows on screen
 * to a semicolon-separated CSV file, and Dispose detaches the UI handlers and clears Instance.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using CalroVan.Background;
using CalroVan.Admin;
using VideoOS.Platform;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Controls;
using System.IO;
using VideoOS.Platform.Client;

namespace CalroVan.Client
{
    internal class ReportViewManager : IDisposable
    {
        /// <summary>
        /// The only constructor is private, so instances come only from Init.
        /// </summary>
        private ReportViewManager()
        {
        }

        #region public methods

        /// <summary>
        /// Init sets this on its first call and Dispose sets it back to null, so the next Init
        /// after a Dispose builds a new manager.
        /// </summary>
        public static ReportViewManager Instance { get; internal set; }

        /// <summary>
        /// Labels go in first, then records are read before the table and filter lists are built
        /// from them. On a new instance CurrentTimeInterval is still NotSelected, so ReadAllRecords
        /// loads nothing and the table starts empty until an interval is picked. The UI handlers
        /// are attached only after this first fill.
        /// </summary>
        public static void Init()
        {
            if (Instance == null)
                Instance = new ReportViewManager();

            Instance.SetControlsDescription();
            Instance.ReadAllRecords();
            Instance.FillEventTable();
            Instance.FillFilterSelector();

            // ExportMenuClick is static and reads only the table rows, so it needs no instance.
            KSTabUserControl.Instance.OnExportMenuActivated += ExportMenuClick;

            // All four filter combos share one handler that clears their selection, so the combos
            // serve only as holders for their checkbox items.
            KSTabUserControl.Instance.SystemList.SelectionChanged += Instance.FilterSelectionChanged;
            KSTabUserControl.Instance.ElementList.SelectionChanged += Instance.FilterSelectionChanged;
            KSTabUserControl.Instance.NameList.SelectionChanged += Instance.FilterSelectionChanged;
            KSTabUserControl.Instance.EventList.SelectionChanged += Instance.FilterSelectionChanged;

            // DropDownClosed fires on every close of the list, even when nothing new was picked;
            // TimeIntervalChanged handles that case.
            KSTabUserControl.Instance.TimeInterval.DropDownClosed += Instance.TimeIntervalChanged;
        }
        #endregion
        #region private methods

        /// <summary>
        /// Exports only the rows currently in the table, which are the filtered rows, not the whole
        /// AllEventRecords list. It does nothing when the table is empty or the dialog is
        /// cancelled.
        /// </summary>
        private static void ExportMenuClick(object sender, EventArgs e)
        {
            if (KSTabUserControl.Instance.RigheEvento.Items.Count == 0)
                return;

            var saveDialog = new System.Windows.Forms.SaveFileDialog
            {
                FileName = "Report.csv", 
                Filter = "File CSV|*.csv", 
                CheckFileExists = false
            };

            if (saveDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                saveDialog.Dispose();
                return;
            }

            // Assicurati che sia un csv
            var strFileOutPath = Path.GetDirectoryName(saveDialog.FileName) + @"\" + Path.GetFileNameWithoutExtension(saveDialog.FileName) + ".csv";
            saveDialog.Dispose();

            // The header row holds the localized column titles, joined by semicolons in the same
            // order as the fields written for each record below.
            var line = $"{Helper.resMgr.GetString("eventHeaderDateTime")};{Helper.resMgr.GetString("eventHeaderSystemName")};{Helper.resMgr.GetString("eventHeaderElementType")};{Helper.resMgr.GetString("eventHeaderElementName")};{Helper.resMgr.GetString("eventHeaderEventType")};{Helper.resMgr.GetString("eventHeaderEventStatus")}" + Environment.NewLine;

            try 
            { 
                // Creating and closing the file first leaves it empty, so an existing file is
                // overwritten rather than appended to, and the header becomes the first line.
                using (File.CreateText(strFileOutPath)) 
                { } 

                File.AppendAllText(strFileOutPath, line); 
            }
            catch(Exception ex) 
            {
                EnvironmentManager.Instance.Log(true, "ExportMenu", "Error Writing File Report.csv: " + ex.Message);
                MessageBox.Show(Helper.resMgr.GetString("errorWritingEventsReport") + ex.Message, "VALSANO - lares 4.0", MessageBoxButton.OK, MessageBoxImage.Error); 
                return;
            }

            // Each row reopens the file to append. If a write fails, the rows already written stay
            // in the file, the error is logged and shown, and the success message is skipped.
            foreach (EventRecord ev in KSTabUserControl.Instance.RigheEvento.Items)
            {
                line = $"{ev.Timestamp};{ev.SystemName};{ev.ElementType};{ev.ElementName};{ev.EventType};{ev.EventStatus}" + Environment.NewLine;

                try { File.AppendAllText(strFileOutPath, line); }
                catch (Exception ex) 
                { 
                    EnvironmentManager.Instance.Log(true, "ExportMenu", "Error Writing File Report.csv: " + ex.Message);
                    MessageBox.Show(Helper.resMgr.GetString("errorWritingEventsReport") + ex.Message, "VALSANO - lares 4.0", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

           MessageBox.Show(Helper.resMgr.GetString("savedEventsReport"), "VALSANO - lares 4.0", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        #endregion
        #region private events

        /// <summary>
        /// Resets the combo to no selection after any pick, so clicking its checkbox items never
        /// leaves one of them shown as the selected item.
        /// </summary>
        private void FilterSelectionChanged(object sender, SelectionChangedEventArgs e) => ((ComboBox)sender).SelectedIndex = -1;

        /// <summary>
        /// The combo index maps directly to TimeInterval, so an index of -1 after a close with
        /// nothing chosen becomes NotSelected. In that case ReadAllRecords keeps the old list and
        /// the table and filters are rebuilt from it. Because the filters are rebuilt, every
        /// checkbox is checked again after any close of the list.
        /// </summary>
        private void TimeIntervalChanged(object sender, EventArgs e)
        {           
            CurrentTimeInterval = (TimeInterval)((System.Windows.Controls.ComboBox)sender).SelectedIndex;

            if (CurrentTimeInterval == TimeInterval.StartDate)
            {
                // StartDate begins at the date of the extractor's first record, so this choice
                // covers everything stored from that point on.
                CurrentStartDate = ReportExtractor.Instance.FirstRecordDate;
            }

            // The wait cursor covers the whole reload, since FillEventTable renders the table one
            // row at a time.
            Mouse.OverrideCursor = Cursors.Wait;
            ReadAllRecords();
            FillEventTable();
            FillFilterSelector();
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Works out the earliest time to load for the chosen interval and replaces AllEventRecords
        /// with what ReportExtractor returns from that time on. NotSelected leaves the list
        /// unchanged.
        /// </summary>
        private void ReadAllRecords()
        {
            if (CurrentTimeInterval == TimeInterval.NotSelected)
                return;

            DateTime startDate = DateTime.Now;
            switch (CurrentTimeInterval)
            {
                case TimeInterval.LastHour: startDate = startDate.AddHours(-1); break;
                case TimeInterval.Last12Hours: startDate = startDate.AddHours(-12); break;
                // Today and LastWeek count from midnight. At 15:30 on the 10th, Today starts at
                // 00:00 on the 10th and LastWeek at 00:00 on the 3rd, while LastHour starts at
                // 14:30 and Last12Hours at 03:30.
                case TimeInterval.Today: startDate = new DateTime(startDate.Year, startDate.Month, startDate.Day); break;
                case TimeInterval.LastWeek: startDate = new DateTime(startDate.Year, startDate.Month, startDate.Day); startDate = startDate.AddDays(-7); break;
                // DateTime.MinValue asks for every stored record.
                case TimeInterval.All: startDate = DateTime.MinValue; break;
                case TimeInterval.StartDate: startDate = CurrentStartDate; break;
            }

            AllEventRecords = Background.ReportExtractor.Instance.ReadEventRecords(startDate);
        }

        /// <summary>
        /// Refills the table from AllEventRecords one row at a time and shows progress as n/total
        /// in NumRecords: with 3 records it shows 1/3, then 2/3, then 3/3. When there are rows to
        /// show, it also selects the current interval in its combo.
        /// </summary>
        private void FillEventTable()
        {     
            int n = 0;
            KSTabUserControl.Instance.RigheEvento.Items.Clear();
            if (AllEventRecords.Count == 0)
                KSTabUserControl.Instance.NumRecords.Content = string.Empty;

            if (AllEventRecords == null || AllEventRecords.Count == 0)
                return;

            KSTabUserControl.Instance.TimeInterval.SelectedIndex = (int)CurrentTimeInterval;
            KSTabUserControl.Instance.TimeInterval.UpdateLayout();

            // The loop runs over a copy, so replacing AllEventRecords while the dispatcher call
            // below lets queued UI work run does not disturb it.
            var lst = new List<EventRecord>(AllEventRecords);

            foreach (var ev in lst)
            {
                KSTabUserControl.Instance.NumRecords.Content = $"{++n}/{lst.Count}";
                KSTabUserControl.Instance.RigheEvento.Items.Add(ev);
                KSTabUserControl.Instance.RigheEvento.UpdateLayout();
                // Invoking an empty delegate at Render priority lets pending rendering happen, so
                // each new row and the counter update appear while the loop is still running.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Render, new Action(delegate { }));
            }
        }

        /// <summary>
        /// Builds the four filter lists, with one checked CheckBox for each distinct system name,
        /// element type, element name and event type, sorted by that value. Every box starts
        /// checked, so all records pass the filter right after a fill. The handlers are attached
        /// after IsChecked is set, so building the boxes raises no FilterChanged. Values that
        /// appear only in records added later by AddNewRecordEvent get no box until the next fill.
        /// </summary>
        private void FillFilterSelector()
        {
            var lst = AllEventRecords.GroupBy(X => X.SystemName).Select(grp => grp.First()).OrderBy(X => X.SystemName).ToList();                     // Filtro di sola selezione dei dati da mostrare
            KSTabUserControl.Instance.SystemList.Items.Clear();             // Riempi le ComboBox di Selezione
            foreach(var R in lst)
            {
                var ch = new CheckBox { IsChecked = true, Content = R.SystemName };
                ch.Checked += FilterChanged;
                ch.Unchecked += FilterChanged;
                KSTabUserControl.Instance.SystemList.Items.Add(ch);
            }

            lst = AllEventRecords.GroupBy(X => X.ElementType).Select(grp => grp.First()).OrderBy(X => X.ElementType).ToList();                     // Filtro di sola selezione dei dati da mostrare
            KSTabUserControl.Instance.ElementList.Items.Clear();             // Riempi le ComboBox di Selezione
            foreach (var R in lst)
            {
                var ch = new CheckBox { IsChecked = true, Content = R.ElementType };
                ch.Checked += FilterChanged;
                ch.Unchecked += FilterChanged;
                KSTabUserControl.Instance.ElementList.Items.Add(ch);
            }

            lst = AllEventRecords.GroupBy(X => X.ElementName).Select(grp => grp.First()).OrderBy(X => X.ElementName).ToList();                     // Filtro di sola selezione dei dati da mostrare
            KSTabUserControl.Instance.NameList.Items.Clear();             // Riempi le ComboBox di Selezione
            foreach (var R in lst)
            {
                var ch = new CheckBox { IsChecked = true, Content = R.ElementName };
                ch.Checked += FilterChanged;
                ch.Unchecked += FilterChanged;
                KSTabUserControl.Instance.NameList.Items.Add(ch);
            }

            lst = AllEventRecords.GroupBy(X => X.EventType).Select(grp => grp.First()).OrderBy(X => X.EventType).ToList();                     // Filtro di sola selezione dei dati da mostrare
            KSTabUserControl.Instance.EventList.Items.Clear();             // Riempi le ComboBox di Selezione
            foreach (var R in lst)
            {
                var ch = new CheckBox { IsChecked = true, Content = R.EventType };
                ch.Checked += FilterChanged;
                ch.Unchecked += FilterChanged;
                KSTabUserControl.Instance.EventList.Items.Add(ch);
            }
        }

        /// <summary>
        /// Rebuilds the visible rows from AllEventRecords. A record is hidden when any of the four
        /// lists has an unchecked box whose text equals its value. Otherwise it is shown, including
        /// when its value has no box at all. Example: with 10 records and one system's box
        /// unchecked covering 3 of them, 7 rows remain and the counter reads 7/10. The event args
        /// are never read, so AddNewRecordEvent passes null.
        /// </summary>
        private void FilterChanged(object sender, RoutedEventArgs e)
        {
            // Check tutti i filtri
            CheckFilterVisibility();

            KSTabUserControl.Instance.RigheEvento.Items.Clear();
            foreach (var R in AllEventRecords)
            {
                bool Filtered = false;
                foreach (CheckBox check in KSTabUserControl.Instance.SystemList.Items)
                     if (R.SystemName.Equals(check.Content))
                         { if (check.IsChecked == false) { Filtered = true; break; } }
                if (Filtered) continue;

                foreach (CheckBox check in KSTabUserControl.Instance.ElementList.Items)
                     if (R.ElementType.Equals(check.Content))
                         { if (check.IsChecked == false) { Filtered = true; break; } }
                if (Filtered) continue;

                foreach (CheckBox check in KSTabUserControl.Instance.NameList.Items)
                     if (R.ElementName.Equals(check.Content))
                         { if (check.IsChecked == false) { Filtered = true; break; } }
                if (Filtered) continue;

                foreach (CheckBox check in KSTabUserControl.Instance.EventList.Items)
                     if (R.EventType.Equals(check.Content))
                         { if (check.IsChecked == false) { Filtered = true; break; } }
                if (Filtered) continue;
                
                KSTabUserControl.Instance.RigheEvento.Items.Add(R);
            }
            KSTabUserControl.Instance.NumRecords.Content = $"{KSTabUserControl.Instance.RigheEvento.Items.Count}/{AllEventRecords.Count}";
            KSTabUserControl.Instance.TimeInterval.SelectedIndex = (int)CurrentTimeInterval;
        }

        /// <summary>
        /// Shows each filter's indicator label only while at least one of its boxes is unchecked,
        /// then clears each combo's selection.
        /// </summary>
        private void CheckFilterVisibility()
        {
            KSTabUserControl.Instance.lblSystemFilter.Visibility = Visibility.Hidden;
            foreach (CheckBox check in KSTabUserControl.Instance.SystemList.Items)
                if (check.IsChecked == false) { KSTabUserControl.Instance.lblSystemFilter.Visibility = Visibility.Visible; break; }
            // "=- 1" assigns -1, the same value as the other three lists.
            KSTabUserControl.Instance.SystemList.SelectedIndex =- 1;

            KSTabUserControl.Instance.lblTypeFilter.Visibility = Visibility.Hidden;
            foreach (CheckBox check in KSTabUserControl.Instance.ElementList.Items)
                if (check.IsChecked == false) { KSTabUserControl.Instance.lblTypeFilter.Visibility = Visibility.Visible; break; }
            KSTabUserControl.Instance.ElementList.SelectedIndex = -1;

            KSTabUserControl.Instance.lblNameFilter.Visibility = Visibility.Hidden;
            foreach (CheckBox check in KSTabUserControl.Instance.NameList.Items)
                if (check.IsChecked == false) { KSTabUserControl.Instance.lblNameFilter.Visibility = Visibility.Visible; break; }
            KSTabUserControl.Instance.NameList.SelectedIndex = -1;

            KSTabUserControl.Instance.lblEventFilter.Visibility = Visibility.Hidden;
            foreach (CheckBox check in KSTabUserControl.Instance.EventList.Items)
                if (check.IsChecked == false) { KSTabUserControl.Instance.lblEventFilter.Visibility = Visibility.Visible; break; }
            KSTabUserControl.Instance.EventList.SelectedIndex = -1;
        }

        private void SetControlsDescription()
        {
            // Lables e nomi Colonne
            KSTabUserControl.Instance.lblTimestamp.Header = Helper.resMgr.GetString("eventHeaderDateTime");
            KSTabUserControl.Instance.lblSystemName.Header = Helper.resMgr.GetString("eventHeaderSystemName");
            KSTabUserControl.Instance.lblElementType.Header = Helper.resMgr.GetString("eventHeaderElementType");
            KSTabUserControl.Instance.lblElementName.Header = Helper.resMgr.GetString("eventHeaderElementName");
            KSTabUserControl.Instance.lblEventType.Header = Helper.resMgr.GetString("eventHeaderEventType");
            KSTabUserControl.Instance.lblEventStatus.Header = Helper.resMgr.GetString("eventHeaderEventStatus");

            // TIMEINTERVAL
            KSTabUserControl.Instance.lblTimeInterval.Content = Helper.resMgr.GetString("timeIntervalHeader");
            // Keep the items in this order. TimeIntervalChanged casts the selected index straight
            // to TimeInterval, whose values 0 to 4 are LastHour, Last12Hours, Today, LastWeek and
            // All.
            KSTabUserControl.Instance.TimeInterval.Items.Add(Helper.resMgr.GetString("timeIntervalLastHour"));
            KSTabUserControl.Instance.TimeInterval.Items.Add(Helper.resMgr.GetString("timeIntervalLast12Hours"));
            KSTabUserControl.Instance.TimeInterval.Items.Add(Helper.resMgr.GetString("timeIntervalToday"));
            KSTabUserControl.Instance.TimeInterval.Items.Add(Helper.resMgr.GetString("timeIntervalLastWeek"));           
            KSTabUserControl.Instance.TimeInterval.Items.Add(Helper.resMgr.GetString("timeIntervalAll"));           

            // FILTRI
            KSTabUserControl.Instance.lblSystem.Content = Helper.resMgr.GetString("eventHeaderSystemName");
            KSTabUserControl.Instance.lblType.Content = Helper.resMgr.GetString("selectorElementType");
            KSTabUserControl.Instance.lblName.Content = Helper.resMgr.GetString("selectorElementName");
            KSTabUserControl.Instance.lblEvent.Content = Helper.resMgr.GetString("eventHeaderEventType");
        }

        /// <summary>
        /// May be raised off the UI thread. The list is copied with the new record, sorted newest
        /// first, and the copy replaces it. Control updates run inside CallOnUiThread. Events whose
        /// type or status contains the word for command in the current UI language (COMANDO, or
        /// COMMAND for English) do not refresh the trees.
        /// </summary>
        public void AddNewRecordEvent(object sender, ReportExtractor.NewEventRecordEvent e)
        {
            // This is logged first, on whichever thread raised the event.
            Logger.Log(Logger.LogMsgType.Info, "New Event Record Received: " + e.Evento.ElementName + " (" + e.Evento.ElementType + "), " + e.Evento.EventType + ": " + e.Evento.EventStatus);

            // A copy takes the new record, so a list the UI thread is enumerating never changes.
            var records = new List<EventRecord>(AllEventRecords) { e.Evento };
            // OrderByDescending is stable, so when timestamps tie, the new record (appended last)
            // stays after the records already in the list.
            AllEventRecords = records.OrderByDescending(X => X.Timestamp).ToList();

            // The tree item is looked up here, before the UI call, and the lambda captures the
            // result.
            Item modifiedItem = GetModifiedItem(e.Evento.ElementType, e.Evento.ElementName, e.Evento.SystemName);
            ClientControl.Instance.CallOnUiThread(() => {
                KSTabUserControl.Instance.StatusPanel.BeginInit();
                // Redraws the table through the current filters. FillFilterSelector is not called,
                // so the filter lists keep their boxes and check states.
                FilterChanged(this, null);
                KSTabUserControl.Instance.StatusPanel.EndInit();
                
                if (!(modifiedItem is null))
                {
                    string comando = "COMANDO";
                    // Only the two-letter language is checked: en-US and en-GB both give EN, and
                    // any other language keeps COMANDO.
                    if (System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToUpper().Equals("EN"))
                        comando = "COMMAND";

                    // The match is a substring test on upper-cased text, so any type or status
                    // that merely contains the word also skips the tree refresh.
                    if (!(e.Evento.EventType.ToUpper().Contains(comando) || e.Evento.EventStatus.ToUpper().Contains(comando)) )
                    {
                        KSTabUserControl.Instance?.UpdateTrees(modifiedItem);
                        Logger.Log(Logger.LogMsgType.Info, "Updated Trees");
                    }
                    else
                        Logger.Log(Logger.LogMsgType.Info, "Trees not Updated");
                }
            });
            Logger.Log(Logger.LogMsgType.Info, "Record Processed");
        }

        /// <summary>
        /// Finds the tree item an event refers to. It first looks for the security panel whose name
        /// equals systemName, then compares itemType with the localized default name of each kind
        /// and searches that panel's items of the matching kind for itemName. A panel type returns
        /// the panel itself, while no matching panel or an unknown type gives null. Both
        /// comparisons are exact and case-sensitive.
        /// </summary>
        private Item GetModifiedItem(string itemType, string itemName, string systemName)
        {
            // Cerco il device corrispondente
            var dev = SecurityPanelItemManager.Instance.GetItems().Find(X => X.Name.Equals(systemName));
            if (dev is null)
                return null;
            else
            { 
                if (itemType.Equals(Helper.resMgr.GetString("DefaultSecurityPanelName"))) return dev;
                if (itemType.Equals(Helper.resMgr.GetString("DefaultZoneName"))) return ZoneItemManager.Instance.GetItems(dev).Find(X => X.Name.Equals(itemName)); 
                if (itemType.Equals(Helper.resMgr.GetString("DefaultPartitionName"))) return PartitionItemManager.Instance.GetItems(dev).Find(X => X.Name.Equals(itemName)); 
                if (itemType.Equals(Helper.resMgr.GetString("DefaultOutName"))) return OutItemManager.Instance.GetItems(dev).Find(X => X.Name.Equals(itemName)); 
                if (itemType.Equals(Helper.resMgr.GetString("DefaultScenarioName"))) return ScenarioItemManager.Instance.GetItems(dev).Find(X => X.Name.Equals(itemName)); 
                if (itemType.Equals(Helper.resMgr.GetString("DefaultPeripheralName"))) return PeripheralItemManager.Instance.GetItems(dev).Find(X => X.Name.Equals(itemName));
                return null;
            }
        }
        #endregion
        #region private enums

        /// <summary>
        /// The values equal the interval combo's indexes, and NotSelected is -1 to match a combo
        /// with nothing chosen.
        /// </summary>
        enum TimeInterval { NotSelected= -1, LastHour = 0, Last12Hours = 1, Today = 2, LastWeek = 3, All = 4 , StartDate = 5}
        #endregion
        #region private property
        /// <summary>
        /// Starts as NotSelected, so ReadAllRecords skips loading until an interval is chosen.
        /// </summary>
        private TimeInterval CurrentTimeInterval = TimeInterval.NotSelected;

        /// <summary>
        /// Read only for the StartDate interval and set when that interval is picked.
        /// </summary>
        private DateTime CurrentStartDate = DateTime.MinValue;

        /// <summary>
        /// The whole list is replaced on every reload or new record rather than changed in place.
        /// It starts empty so the Count checks work before any load.
        /// </summary>
        private List<EventRecord> AllEventRecords = new List<EventRecord>();
       #endregion
        
        #region dispose members
        public void Dispose() 
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Runs only once, since IsDisposed makes later calls do nothing. It removes the handlers
        /// Init attached, disposes the shared ReportExtractor, and clears Instance so the next Init
        /// creates a new manager. When disposing is false, only the flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    KSTabUserControl.Instance.SystemList.SelectionChanged -= Instance.FilterSelectionChanged;
                    KSTabUserControl.Instance.ElementList.SelectionChanged -= Instance.FilterSelectionChanged;
                    KSTabUserControl.Instance.NameList.SelectionChanged -= Instance.FilterSelectionChanged;
                    KSTabUserControl.Instance.EventList.SelectionChanged -= Instance.FilterSelectionChanged;
                    KSTabUserControl.Instance.TimeInterval.DropDownClosed -= Instance.TimeIntervalChanged;
                    KSTabUserControl.Instance.OnExportMenuActivated -= ExportMenuClick;

                    ReportExtractor.Instance?.Dispose();
                    Instance = null;
                }
                IsDisposed = true;
            }
        }

        #endregion
    }
}
