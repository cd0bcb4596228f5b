/*
 * Records security-panel status changes. StatusChangedEvent maps each change to resource keys, may
 * post a platform analytics event for it and, unless it returns early, ends by queueing one
 * pipe-separated text line. WriteEventRecord enqueues under _lock. A dedicated thread started by
 * Init dequeues one line at a time and appends it to the current daily file, creating a new file
 * when the date changes. ReportManager is a singleton: Init must run before StatusChangedEvent,
 * which reads ResourceManager, and Dispose ends the loop and clears Instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Resources;
using System.Threading;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;
using static CalroVan.Protocol.KS_WSOCK;

namespace CalroVan.Background
{
    class ReportManager : IDisposable
    {
        public static ReportManager Instance { get; internal set; }
        /// <summary>
        /// Translates resource keys only for the platform event; the untranslated keys are what
        /// gets written to the file.
        /// </summary>
        public ResourceManager ResourceManager { get; set; }

        private string EventPath;
        private string CurrentEventFile;
        private DateTime CurrentEventFileDate = DateTime.MinValue;
        /// <summary>
        /// The system matched by the latest StatusChangedEvent call; the zone-armed check and the
        /// freeze status also read it.
        /// </summary>
        internal Common.SecuritySystem Sistema;

        /// <summary>
        /// Used only by the background thread to time the 500 ms write retries.
        /// </summary>
        private Stopwatch Cronometro = new Stopwatch();

        private readonly object _lock = new object();
        /// <summary>
        /// Shared by callers of WriteEventRecord and the background thread; every access in this
        /// file holds _lock.
        /// </summary>
        protected internal Queue<string> recordQueue = new Queue<string>();
        /// <summary>
        /// Set by Dispose; the loop checks it once per pass.
        /// </summary>
        private bool LoopHasToStop;
        private Thread BackgroundThread;

        private ReportManager() { }

        public static void Init(ResourceManager resourceManager)
        {
            if (Instance == null)
                Instance = new ReportManager();

            Instance.ResourceManager = resourceManager;
            Instance.EventPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + System.IO.Path.DirectorySeparatorChar + "KS_Data";
            Instance.CurrentEventFileDate = DateTime.Now;
            Instance.CurrentEventFile = Instance.EventPath + System.IO.Path.DirectorySeparatorChar + string.Format("{0:yyyyMMdd} - KS_Events.dat", Instance.CurrentEventFileDate);
            // Creates the data folder on a machine where none exists yet, and today's file.
            Instance.InitEventFilePath();

            Instance.LoopHasToStop = false;
            // The thread is created last, so BackgroundLoop starts with the paths already set. A
            // Thread is a foreground thread by default, so it keeps the process running until
            // Dispose sets LoopHasToStop.
            Instance.BackgroundThread = new Thread(new ThreadStart(Instance.BackgroundLoop)) { Name = "VALSANO" };
            Instance.BackgroundThread.Start();
        }

        /// <summary>
        /// If the folder can't be created, the method returns early and leaves the file name Init
        /// computed. Otherwise today's file is created empty when missing, so readers find a file
        /// from the start.
        /// </summary>
        private void InitEventFilePath()
        {
            EventPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + System.IO.Path.DirectorySeparatorChar + "KS_Data";
            if (!System.IO.Directory.Exists(EventPath))
            {
                try
                {
                    System.IO.DirectoryInfo di = System.IO.Directory.CreateDirectory(EventPath);
                }
                catch (Exception err)
                {
                    Logger.Log(Logger.LogMsgType.Error, "Unable to create Event Data Dir \"" + EventPath + "\" - Error: " + err.Message);
                    return;
                }
            }

            CurrentEventFileDate = DateTime.Now;
            CurrentEventFile = EventPath + System.IO.Path.DirectorySeparatorChar + string.Format("{0:yyyyMMdd} - KS_Events.dat", CurrentEventFileDate);

            if (!System.IO.File.Exists(CurrentEventFile))
            {
                try
                {
                    // CreateText's writer is disposed at once, which leaves an empty file and no
                    // open handle.
                    using (System.IO.File.CreateText(CurrentEventFile)) { }
                }
                catch (Exception err)
                {
                    Logger.Log(Logger.LogMsgType.Error, "Unable to create Event Data File \"" + CurrentEventFile + "\" - Error: " + err.Message);
                }
            }
        }

        /// <summary>
        /// Returns true whatever happens; an enqueue error is only logged. BackgroundLoop writes
        /// the line later, so the caller doesn't wait for disk I/O.
        /// </summary>
        public bool WriteEventRecord(string EventRecord)
        {
            try
            {
                lock (_lock)
                {
                    recordQueue.Enqueue(EventRecord);
                }
            }
            catch (System.Exception err)
            {
                Logger.Log(Logger.LogMsgType.Info, "Error Enqueueing Record Event: " + err.Message);
            }
            return true;
        }

        private void BackgroundLoop()
        {
            // Takes one queued line per pass inside _lock and writes it outside the lock, so
            // producers never wait on file I/O. With an empty queue it sleeps 100 ms. An empty
            // string counts as no line, so an enqueued empty record is dropped.
            while (!LoopHasToStop)
            {
                string newRecordEvent = string.Empty;
                lock (_lock)
                {
                    if (recordQueue.Count > 0)
                    {
                        newRecordEvent = recordQueue.Dequeue();
                    }
                }

                if (newRecordEvent != string.Empty)
                {
                    var newEventFileDate = CurrentEventFileDate.Date;
                    // A new file is needed when the day has changed since the last write or when
                    // the current file has disappeared.
                    if (!newEventFileDate.Equals(DateTime.Now.Date) || !System.IO.File.Exists(CurrentEventFile))
                    {
                        CurrentEventFileDate = DateTime.Now;
                        CurrentEventFile = EventPath + System.IO.Path.DirectorySeparatorChar + string.Format("{0:yyyyMMdd} - KS_Events.dat", CurrentEventFileDate);
                        // System kept running, create new daily file
                        try
                        {
                            using (System.IO.FileStream fs = System.IO.File.Open(CurrentEventFile, System.IO.FileMode.Create))
                            { }
                        }
                        catch (System.Exception err)
                        {
                            Logger.Log(Logger.LogMsgType.Info, "Error Creating Record Event File: " + CurrentEventFile + " - " + err.Message);
                        }
                    }

                    try
                    {
                        Cronometro.Restart();
                        var fileWritten = false;
                        // Retries for up to 500 ms with a 50 ms pause after each failure, so about
                        // ten attempts at most. After that the line is logged as lost and not
                        // requeued.
                        while (Cronometro.ElapsedMilliseconds < 500)
                        {
                            try
                            {
                                // File.Open with only a mode asks for read-write access with no
                                // sharing. It fails while another handle holds the file open, and
                                // the write is then retried.
                                using (System.IO.FileStream fs = System.IO.File.Open(CurrentEventFile, System.IO.FileMode.Open))
                                { }

                                System.IO.File.AppendAllText(CurrentEventFile, newRecordEvent + System.Environment.NewLine);
                                fileWritten = true;
                                Logger.Log(Logger.LogMsgType.Info, "New Record Event: " + newRecordEvent);
                                break;
                            }
                            catch (System.Exception err)
                            {
                                Logger.Log(Logger.LogMsgType.Info, "Error Writing Record Event: " + err.Message);
                                fileWritten = false;

                                Thread.Sleep(50);
                            }
                        }
                        Cronometro.Stop();
                        if (!fileWritten)
                            Logger.Log(Logger.LogMsgType.Error, "Unable to Write Record Event: " + newRecordEvent);
                    }
                    catch (System.Exception err)
                    {
                        Logger.Log(Logger.LogMsgType.Error, "Error Writing Log File: " + err.Message);
                    }
                }
                else
                    Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Returns without recording when the sender is not a platform Item, no managed system
        /// matches e.System, no panel is found, or a peripheral's XML can't be read. Otherwise it
        /// fills an EventRecord with resource keys, picks the platform message for the event and
        /// sender kind, and queues the line.
        /// </summary>
        public void StatusChangedEvent(object sender, StatusChangeEvent e)
        {
            // Element tells where the change came from, ID identifies the item (XML for
            // peripherals), Start whether the condition began, and System which managed system it
            // belongs to.
            EventsOrigin source = e.Element;
            Events ksEvent = e.Event;
            string ksItemID = e.ID;
            bool Started = e.Start;
            Guid SystemID = e.System;

            VideoOS.Platform.Item item = new VideoOS.Platform.Item();
            string messageDescription = string.Empty;
            Guid messageId = Guid.Empty;
            string messageTranslated = string.Empty;

            VideoOS.Platform.Item senderItem = null;
            Guid itemKind = Guid.Empty;
            if (sender != null)
            {
                try
                {
                    senderItem = (VideoOS.Platform.Item)sender;
                    itemKind = senderItem.FQID.Kind;
                }
                catch (System.Exception)
                {
                    return;
                }
            }

            // The matching system is kept in Sistema for the zone-armed check and the freeze
            // status below.
            Sistema = KSBackgroundPlugin.ManagedSystems.Find(delegate (Common.GlobalSystemElement X) { return X.SystemID.Equals(SystemID); }).System;
            if (Sistema == null)
                return;

            VideoOS.Platform.Item itemPanel = null;
            // With no sender, itemKind stays Guid.Empty, so no kind-specific branch below sets a
            // messageId. senderItem also stays null, so the zone, partition and output cases require
            // a sender.
            if (sender != null)
            {
                // A panel sender is its own panel; for a zone, partition or output sender the
                // panel is its parent.
                if (itemKind.Equals(KSDefinition.SecurityPanelKind))
                    itemPanel = senderItem;
                else
                    itemPanel = senderItem.GetParent();
            }
            else
            {
                // Without a sender, the panel is the first enabled panel whose object id equals
                // the system's Centrale.ItemID.
                foreach (var Panel in CalroVan.Admin.SecurityPanelItemManager.Instance.GetEnabledItems())
                {
                    if (Panel.FQID.ObjectId.Equals(Sistema.Centrale.ItemID))
                    {
                        itemPanel = Panel;
                        break;
                    }
                }
            }

            if (itemPanel == null)
                return;

            // The fields hold resource keys such as "DefaultZoneName" rather than translated text;
            // ReportExtractor translates them when it reads the line back.
            EventRecord recordEvent = new EventRecord();
            recordEvent.Timestamp = e.Timestamp;
            recordEvent.SystemName = itemPanel.Name;

            // Peripheral and Other leave item as the Item built at the top, so the platform post
            // below goes through only if that Item has a name.
            switch (source)
            {
                case EventsOrigin.SecurityPanel:
                    recordEvent.ElementType = "DefaultSecurityPanelName";
                    recordEvent.ElementName = itemPanel.Name;
                    item = itemPanel;
                    break;
                case EventsOrigin.Zone:
                    recordEvent.ElementType = "DefaultZoneName";
                    recordEvent.ElementName = senderItem.Name;
                    item = senderItem;
                    break;
                case EventsOrigin.Partition:
                    recordEvent.ElementType = "DefaultPartitionName";
                    recordEvent.ElementName = senderItem.Name;
                    item = senderItem;
                    break;
                case EventsOrigin.Output:
                    recordEvent.ElementType = "DefaultOutName";
                    recordEvent.ElementName = senderItem.Name;
                    item = senderItem;
                    break;
                case EventsOrigin.Peripheral:
                    // Here ksItemID carries the peripheral as XML; if it doesn't deserialize,
                    // nothing is recorded.
                    Common.Peripheral perif = CalroVan.Extension.MyExtensions.FromXML<Common.Peripheral>(ksItemID);
                    if (perif == null)
                        return;
                    recordEvent.ElementType = "DefaultPeripheralName";
                    recordEvent.ElementName = perif.Description;
                    break;
                case EventsOrigin.Other:
                default:
                    break;
            }

            // Only ConnectionChange and Freeze change this; the value decides how ReportExtractor
            // formats the status when it reads the line.
            KSBackgroundPlugin.RecordType recordType = KSBackgroundPlugin.RecordType.Normal;
            // An event not listed leaves EventType, EventStatus and messageDescription empty, so
            // nothing is posted, but a line with empty fields is still queued.
            switch (ksEvent)
            {
                case Events.Alarm:
                    recordEvent.EventType = "eventTypeAlarm";
                    recordEvent.EventStatus = Started ? "eventStatusActive" : "eventStatusDisactive";
                    messageDescription = ResourceManager.GetString("eventTypeAlarm");
                    if (itemKind.Equals(KSDefinition.SecurityPanelKind))
                    {
                        messageId = CalroVan.Admin.SecurityPanelItemManager.IdAlarmEvents;
                        messageTranslated = ResourceManager.GetString("eventTypeAlarmSecurityPanel");
                    }
                    else if (itemKind.Equals(KSDefinition.ZoneKind))
                    {
                        messageId = CalroVan.Admin.ZoneItemManager.IdAlarmEvents;
                        messageTranslated = ResourceManager.GetString("eventTypeAlarmZone");

                        // A missing zone makes zona.Config throw inside the try, which leaves h24
                        // false. A zone counts as 24-hour only when H24 is exactly "T".
                        bool h24 = false;
                        var zona = Sistema.ElencoZone.Find(delegate (Common.Zone X) { return X.Config.KS_ID.Equals(ksItemID); });
                        try
                        {
                            if (!string.IsNullOrEmpty(zona.Config.H24))
                                h24 = zona.Config.H24.Equals("T");
                        }
                        catch (Exception)
                        { }

                        var isArmed = Helper.IsZoneArmed(Sistema, item, zona);
                        // Clearing the description stops the platform post for alarms on zones
                        // that are neither armed nor 24-hour; the line is still written.
                        if (!(isArmed || h24))
                            messageDescription = string.Empty;
                    }
                    else if (itemKind.Equals(KSDefinition.PartitionKind))
                    {
                        messageId = CalroVan.Admin.PartitionItemManager.IdAlarmEvents;
                        messageTranslated = ResourceManager.GetString("eventTypeAlarmPartition");
                    }
                    break;
                case Events.Tampering:
                    recordEvent.EventType = "eventTypeTamper";
                    recordEvent.EventStatus = Started ? "eventStatusActive" : "eventStatusDisactive";
                    messageDescription = ResourceManager.GetString("eventTypeTamper");
                    if (itemKind.Equals(KSDefinition.SecurityPanelKind))
                    {
                        messageId = CalroVan.Admin.SecurityPanelItemManager.IdAnomalyEvents;
                        messageTranslated = ResourceManager.GetString("eventTypeAnomalySecurityPanel");
                    }
                    else if (itemKind.Equals(KSDefinition.ZoneKind))
                    {
                        messageId = CalroVan.Admin.ZoneItemManager.IdAnomalyEvents;
                        messageTranslated = ResourceManager.GetString("eventTypeAnomalyZone");
                    }
                    else if (itemKind.Equals(KSDefinition.PartitionKind))
                    {
                        messageId = CalroVan.Admin.PartitionItemManager.IdAnomalyEvents;
                        messageTranslated = ResourceManager.GetString("eventTypeAnomalyPartition");
                    }
                    break;
                // Fault and Error set a message id only for panel and zone senders; a partition
                // sender keeps Guid.Empty.
                case Events.Fault:
                    recordEvent.EventType = "eventTypeFault";
                    recordEvent.EventStatus = Started ? "eventStatusActive" : "eventStatusDisactive";
                    messageDescription = ResourceManager.GetString("eventTypeFault");
                    if (itemKind.Equals(KSDefinition.SecurityPanelKind))
                    {
                        messageId = CalroVan.Admin.SecurityPanelItemManager.IdAnomalyEvents;
                        messageTranslated = ResourceManager.GetString("eventTypeAnomalySecurityPanel");
                    }
                    else if (itemKind.Equals(KSDefinition.ZoneKind))
                    {
                        messageId = CalroVan.Admin.ZoneItemManager.IdAnomalyEvents;
                        messageTranslated = ResourceManager.GetString("eventTypeAnomalyZone");
                    }
                    break;
                case Events.Disarming:
                    recordEvent.EventType = "eventTypeArm";
                    // Disarming is stored as the arm event with the status inverted, so a started
                    // disarm reads as inactive. Its empty description means it is never posted.
                    recordEvent.EventStatus = Started ? "eventStatusDisactive" : "eventStatusActive";
                    messageDescription = string.Empty;
                    break;
                case Events.OUT:
                    recordEvent.EventType = "eventTypeOut";
                    recordEvent.EventStatus = Started ? "eventStatusActive" : "eventStatusDisactive";
                    messageDescription = ResourceManager.GetString("eventTypeOutSet");
                    messageId = CalroVan.Admin.OutItemManager.IdOutActivated;
                    messageTranslated = ResourceManager.GetString("eventTypeOutSet");
                    break;
                case Events.Error:
                    recordEvent.EventType = "eventTypeError";
                    recordEvent.EventStatus = Started ? "eventStatusActive" : "eventStatusDisactive";
                    messageDescription = ResourceManager.GetString("eventTypeError");
                    if (itemKind.Equals(KSDefinition.SecurityPanelKind))
                    {
                        messageId = CalroVan.Admin.SecurityPanelItemManager.IdAnomalyEvents;
                        messageTranslated = ResourceManager.GetString("eventTypeAnomalySecurityPanel");
                    }
                    else if (itemKind.Equals(KSDefinition.ZoneKind))
                    {
                        messageId = CalroVan.Admin.ZoneItemManager.IdAnomalyEvents;
                        messageTranslated = ResourceManager.GetString("eventTypeAnomalyZone");
                    }
                    break;
                case Events.ConnectionChange:
                    recordEvent.EventType = "eventTypeConnection";
                    // These are raw text, not resource keys; a started connection change means the
                    // panel went offline, and ReportExtractor inserts this text unchanged.
                    recordEvent.EventStatus = Started ? "OFF Line" : "ON Line";
                    messageDescription = ResourceManager.GetString("eventTypeConnection");
                    messageId = CalroVan.Admin.SecurityPanelItemManager.IdCommsEvents;
                    messageTranslated = string.Format(ResourceManager.GetString("eventTypeConnectionChange"), recordEvent.EventStatus);
                    recordType = KSBackgroundPlugin.RecordType.Connection;
                    break;
                case Events.Freeze:
                    recordEvent.EventType = "eventTypeFreeze";
                    // A started freeze stores the panel's SystemFreeze value itself, which
                    // ReportExtractor translates only if a resource of that name exists. No
                    // message id is used.
                    recordEvent.EventStatus = Started ? Sistema.Centrale.Status.SystemFreeze : "eventStatusDisactive";
                    messageDescription = ResourceManager.GetString("eventTypeFreeze");
                    messageId = Guid.Empty;
                    messageTranslated = string.Format(ResourceManager.GetString("eventTypeFreezeChange"), recordEvent.EventStatus);
                    recordType = KSBackgroundPlugin.RecordType.Freeze;
                    break;
                case Events.Lost:
                    recordEvent.EventType = "eventTypeLost";
                    recordEvent.EventStatus = Started ? "eventStatusActive" : "eventStatusDisactive";
                    messageDescription = ResourceManager.GetString("eventTypeLost");
                    // Lost always uses the panel anomaly message, whatever the sender kind.
                    messageId = CalroVan.Admin.SecurityPanelItemManager.IdAnomalyEvents;
                    messageTranslated = ResourceManager.GetString("eventTypeAnomalySecurityPanel");
                    break;
            }

            // Only start transitions with a description and a named item are posted. The header's
            // Timestamp is the posting time, not e.Timestamp, and CustomTag carries the current UI
            // culture's lowercase two-letter language code.
            if ((Started) && (!messageDescription.Equals(string.Empty)) && (!string.IsNullOrEmpty(item.Name)))
            {
                var baseEvent = new VideoOS.Platform.Data.EventHeader()
                {
                    ID = System.Guid.NewGuid(),
                    Class = "Operational",
                    Type = ResourceManager.GetString(recordEvent.ElementType),
                    Timestamp = System.DateTime.Now,
                    Message = messageTranslated,
                    Name = item.Name,
                    Source = new EventSource()
                    {
                        FQID = item.FQID,
                        Name = item.Name,
                    },
                    MessageId = messageId,
                    CustomTag = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower(),
                };
                var newEvent = new VideoOS.Platform.Data.AnalyticsEvent();
                newEvent.EventHeader = baseEvent;
                // The analytics event is sent as a NewEventCommand message through
                // EnvironmentManager.
                Message message = new Message(MessageId.Server.NewEventCommand)
                {
                    Data = newEvent,
                    RelatedFQID = null,
                };
                EnvironmentManager.Instance.PostMessage(message);
            }

            // A new uppercase GUID per line is the key ReportExtractor uses to report each line
            // once. In this format '/' and ':' become the current culture's separators, and the
            // reader parses them back with the same format. A '|' inside a panel or element name
            // shifts the fields when read back. The RecordType value is appended as one character,
            // for example 3 becomes U+0003, and the reader strips it when its code is 1 to 10.
            var LogElement = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}", System.Guid.NewGuid().ToString().ToUpper(), recordEvent.Timestamp.ToString("dd/MM/yyyy HH:mm:ss.fff"),
                recordEvent.SystemName, recordEvent.ElementType, recordEvent.ElementName, recordEvent.EventType, recordEvent.EventStatus + (char)recordType);
            // Queued for every call that gets this far, whether started or not and whether posted
            // or not.
            WriteEventRecord(LogElement);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool IsDisposed { get; private set; }
        /// <summary>
        /// Sets only flags. The loop ends after its current sleep or write retry, and lines still
        /// queued are not written. Clearing Instance lets a later Init build a new manager. With
        /// disposing false, only IsDisposed is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    LoopHasToStop = true;
                    Instance = null;
                }
                IsDisposed = true;
            }
        }
    }
}
