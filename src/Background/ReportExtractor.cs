/*
 * Reads daily pipe-separated event files in the line format that ReportManager writes, and turns
 * each line into an EventRecord keyed by its GUID. ReportExtractor is a singleton. Init creates
 * it, which loads today's lines into CurrentEventRecords, and stores two callbacks. Start then
 * polls today's file about once a second and passes each line with an unseen GUID to both
 * callbacks. ReadEventRecords serves history: it applies the retention setting, deletes expired
 * daily files, and returns the decoded records from a start time onward, newest first.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;

namespace CalroVan.Background
{
    /// <summary>
    /// Holds one decoded line. Every property starts as an empty string or DateTime.MinValue, so an
    /// unfilled field is never null.
    /// </summary>
    class EventRecord
    {
        public System.DateTime Timestamp
        {
            get;
            set;
        }

        public string SystemName
        {
            get;
            set;
        }

        public string ElementType
        {
            get;
            set;
        }

        public string ElementName
        {
            get;
            set;
        }

        public string EventType
        {
            get;
            set;
        }

        public string EventStatus
        {
            get;
            set;
        }

        public EventRecord()
        {
            Timestamp = System.DateTime.MinValue;
            SystemName = string.Empty;
            ElementType = string.Empty;
            ElementName = string.Empty;
            EventType = string.Empty;
            EventStatus = string.Empty;
        }

        /// <summary>
        /// Joins the element name and event type with a spaced dash; ElementName Z1 with EventType
        /// Alarm gives "Z1 - Alarm".
        /// </summary>
        public override string ToString()
        {
            return ElementName + " - " + EventType;
        }
    }

    class ReportExtractor : System.IDisposable
    {
        public System.EventHandler<NewEventRecordEvent> OnNewEventRecord;

        /// <summary>
        /// Set once by Init; later Init calls keep the same instance and only replace the
        /// callbacks.
        /// </summary>
        public static ReportExtractor Instance { get; internal set; }
        /// <summary>
        /// Starts at MaxValue so the first decoded record in ReadEventRecords lowers it. After that
        /// it holds the earliest timestamp seen in any file read, including records before the
        /// requested start.
        /// </summary>
        public System.DateTime FirstRecordDate { get; internal set; } = System.DateTime.MaxValue;

        private string EventPath;
        /// <summary>
        /// MinValue never matches today's date, so the first EventsFileName call always builds the
        /// path.
        /// </summary>
        private System.DateTime CurrentEventFileDate = System.DateTime.MinValue;
        private string CurrentEventFile = string.Empty;
        /// <summary>
        /// GUIDs of today's lines already known; CheckNewRecord reports a line only when its GUID
        /// is missing here.
        /// </summary>
        private System.Collections.Generic.Dictionary<System.Guid, EventRecord> CurrentEventRecords = new System.Collections.Generic.Dictionary<System.Guid, EventRecord>();
        private System.Timers.Timer PeriodicTimer = new System.Timers.Timer();
        /// <summary>
        /// One second, counted from the end of one check to the start of the next, because
        /// OnElapsedTime stops the timer while it works.
        /// </summary>
        private const long SCHEDULE_MILLISEC = 1 * 1000;

        private System.Action<object, NewEventRecordEvent> UpdateTreeIcons = null;
        private System.Action<object, NewEventRecordEvent> AddNewRecordEvent = null;

        /// <summary>
        /// Argument passed to both callbacks: ID is the line's GUID, Evento the decoded record, and
        /// Sistema repeats its SystemName.
        /// </summary>
        public class NewEventRecordEvent : System.EventArgs
        {
            public string Sistema { get; set; }
            public EventRecord Evento { get; set; }
            public System.Guid ID { get; set; }
            public NewEventRecordEvent() { }
        }

        /// <summary>
        /// Loading today's records here means that lines already in the file at startup are never
        /// reported as new.
        /// </summary>
        private ReportExtractor()
        {
            EventPath = KSDefinition.EventRecordsPath;
            InitCurrentRecords();
        }

        /// <summary>
        /// Must run before Start, because CheckNewRecord invokes both callbacks without checking
        /// them. A null callback throws an exception that CheckNewRecord logs, which ends that
        /// pass.
        /// </summary>
        public static void Init(System.Action<object, NewEventRecordEvent> updateTreeIcons, System.Action<object, NewEventRecordEvent> addNewRecordEvent)
        {
            if (Instance == null)
                Instance = new ReportExtractor();

            Instance.UpdateTreeIcons = updateTreeIcons;
            Instance.AddNewRecordEvent = addNewRecordEvent;
        }

        public void Start()
        {
            // Elapsed fires on a thread-pool thread, so the callbacks run off the caller's thread.
            PeriodicTimer.Interval = SCHEDULE_MILLISEC;
            PeriodicTimer.Elapsed += OnElapsedTime;
            PeriodicTimer.Start();
        }

        public void Stop()
        {
            PeriodicTimer.Stop();
            PeriodicTimer.Elapsed -= OnElapsedTime;
        }

        /// <summary>
        /// Reads the retention setting, turns it into a day limit, deletes daily files older than
        /// it, reads the rest, decodes every line and keeps those stamped at or after Start. A
        /// directory error returns an empty list, and an unreadable file or undecodable line is
        /// skipped.
        /// </summary>
        public List<EventRecord> ReadEventRecords(System.DateTime Start)
        {
            // Used when the retention file is missing, unreadable or empty. An empty file makes
            // index 0 throw, and the catch absorbs that.
            string retention = "1MONTH";

            string retentionFileName = EventPath + System.IO.Path.DirectorySeparatorChar + "KS_Retention.dat";
            if (System.IO.File.Exists(retentionFileName))
            {
                try
                {
                    var lettitutto = System.IO.File.ReadAllLines(retentionFileName);
                    if (!string.IsNullOrEmpty(lettitutto[0]))
                        retention = lettitutto[0];
                }
                catch (System.Exception) { }
            }


            // Midnight today minus the retention span. For 2WEEKS this is the midnight fourteen
            // days back; any unknown value falls back to thirty days, the same as 1MONTH.
            var dayLimit = System.DateTime.Now.Date;

            switch (retention)
            {
                case "2WEEKS":
                    dayLimit = dayLimit.AddDays(-14);
                    break;
                case "1MONTH":
                    dayLimit = dayLimit.AddDays(-30);
                    break;
                case "2MONTHS":
                    dayLimit = dayLimit.AddDays(-60);
                    break;
                case "3MONTHS":
                    dayLimit = dayLimit.AddDays(-90);
                    break;
                default:
                    dayLimit = dayLimit.AddDays(-30);
                    break;
            }

            List<string> retEventi = new System.Collections.Generic.List<string>();
            List<string> eventFiles = new System.Collections.Generic.List<string>();
            try
            {
                // The lowercase match picks the daily "yyyyMMdd - KS_Events.dat" files in any
                // letter case and leaves KS_Retention.dat out.
                eventFiles = System.IO.Directory.EnumerateFiles(EventPath).Where(file => file.ToLower().EndsWith("ks_events.dat")).ToList();
            }
            catch (System.Exception err)
            {
                Logger.Log(Logger.LogMsgType.Error, "Error Reading Record File Directory: " + err.Message);
                return new System.Collections.Generic.List<EventRecord>();
            }

            foreach (var oldFile in eventFiles)
            {
                // An expired file that was deleted is skipped; one whose deletion failed is still
                // read.
                if (HasBeenDeleted(oldFile, dayLimit)) continue;

                var retTextRecords = ReadTextRecords(oldFile);
                if (retTextRecords != null)
                    retEventi.AddRange(retTextRecords);
            }

            if (retEventi.Count == 0)
            {
                return new System.Collections.Generic.List<EventRecord>();
            }

            List<EventRecord> Events = new System.Collections.Generic.List<EventRecord>();
            foreach (string eventText in retEventi)
            {
                var decEvent = EventDecode(eventText);
                if (decEvent.Value != null)
                {
                    // A line whose date failed to parse keeps MinValue. That drops FirstRecordDate
                    // to MinValue, and the line is returned only when Start is MinValue too.
                    if (decEvent.Value.Timestamp.CompareTo(FirstRecordDate) == -1)
                        FirstRecordDate = decEvent.Value.Timestamp;

                    if (decEvent.Value.Timestamp.CompareTo(Start) >= 0)
                        Events.Add(decEvent.Value);
                }
            }

            // Newest first; OrderByDescending is stable, so records with equal timestamps keep
            // their file order.
            return Events.OrderByDescending((EventRecord X) => { return X.Timestamp; }).ToList();
        }

        /// <summary>
        /// Reads the first eight characters of the file name as yyyyMMdd and deletes the file when
        /// that date is strictly before limit. With 1MONTH, a file from 31 days ago is deleted and
        /// one from exactly 30 days ago is kept. A name that doesn't parse leaves zeros that make
        /// the DateTime constructor throw, so the file is kept. A name shorter than eight
        /// characters makes Substring throw out of this method.
        /// </summary>
        private bool HasBeenDeleted(string file, System.DateTime limit)
        {
            var datePart = Path.GetFileName(file).Substring(0, 8);
            System.Int32.TryParse(datePart.Substring(0, 4), out int year);
            System.Int32.TryParse(datePart.Substring(4, 2), out int mese);
            System.Int32.TryParse(datePart.Substring(6, 2), out int giornata);

            System.DateTime dateFile = System.DateTime.MaxValue;
            try
            {
                dateFile = new System.DateTime(year, mese, giornata);
            }
            catch (System.Exception)
            {
                // bad file:
                return false;
            }

            if (dateFile.CompareTo(limit) < 0)
            {
                try
                {
                    System.IO.File.Delete(file);
                    return true;
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
            else
                return false;
        }

        /// <summary>
        /// Undecodable lines are skipped. A GUID repeated in today's file makes Dictionary.Add
        /// throw, and nothing here catches it.
        /// </summary>
        private void InitCurrentRecords()
        {
            CurrentEventRecords.Clear();

            var txtRecords = ReadCurrentTextRecords();
            if (txtRecords != null)
            {
                foreach (var record in txtRecords)
                {
                    KeyValuePair<System.Guid, EventRecord> evento = EventDecode(record);
                    if (evento.Value != null)
                        CurrentEventRecords.Add(evento.Key, evento.Value);
                }
            }
        }

        /// <summary>
        /// Returns null when today's file is missing or can't be read (logged as Info); otherwise
        /// returns every line of it.
        /// </summary>
        private System.Collections.Generic.List<string> ReadCurrentTextRecords()
        {
            System.Collections.Generic.List<string> txtRecords = null;
            try
            {
                if (System.IO.File.Exists(EventsFileName()))
                    txtRecords = System.IO.File.ReadLines(EventsFileName()).ToList();
            }
            catch (System.Exception err)
            {
                Logger.Log(Logger.LogMsgType.Info, "Error Reading Records File: " + err.Message);
                return null;
            }

            return txtRecords;
        }

        /// <summary>
        /// Holds KSDefinition.CurrentEventFileLock while reading, so the read doesn't overlap other
        /// code that takes the same lock.
        /// </summary>
        private System.Collections.Generic.List<string> ReadTextRecords(string eventsFileName)
        {
            System.Collections.Generic.List<string> txtRecords = null;
            try
            {
                lock (KSDefinition.CurrentEventFileLock)
                {
                    if (System.IO.File.Exists(eventsFileName))
                        txtRecords = System.IO.File.ReadLines(eventsFileName).ToList();
                }
            }
            catch (System.Exception err)
            {
                Logger.Log(Logger.LogMsgType.Error, "Error Reading Record File: " + err.Message);
                return null;
            }

            return txtRecords;
        }

        private void OnElapsedTime(object source, ElapsedEventArgs e)
        {
            // Stopping first keeps a slow check from overlapping the next tick; the timer restarts
            // only after CheckNewRecord returns.
            PeriodicTimer.Stop();

            CheckNewRecord();

            PeriodicTimer.Interval = SCHEDULE_MILLISEC;
            PeriodicTimer.Start();
        }

        /// <summary>
        /// Each new line goes into CurrentEventRecords before the callbacks run, so a callback that
        /// throws doesn't get that line reported again. The exception ends this pass, and the
        /// remaining unseen lines are picked up on the next tick.
        /// </summary>
        private void CheckNewRecord()
        {
            var retLines = ReadCurrentTextRecords();

            if ((retLines != null) && (retLines.Count > 0))
            {
                try
                {
                    foreach (var record in retLines)
                    {
                        if (!string.IsNullOrEmpty(record))
                        {
                            KeyValuePair<System.Guid, EventRecord> evento = EventDecode(record);
                            if (evento.Value != null)
                                if (!CurrentEventRecords.ContainsKey(evento.Key))
                                {
                                    CurrentEventRecords.Add(evento.Key, evento.Value);

                                    Logger.Log(Logger.LogMsgType.Info, "New Record from " + evento.Value.SystemName + " --> " + evento.Value.ElementName);

                                    NewEventRecordEvent recordevent = new NewEventRecordEvent();
                                    recordevent.ID = evento.Key;
                                    recordevent.Evento = evento.Value;
                                    recordevent.Sistema = evento.Value.SystemName;

                                    // For every new line, AddNewRecordEvent runs before
                                    // UpdateTreeIcons.
                                    AddNewRecordEvent.Invoke(this, recordevent);
                                    UpdateTreeIcons.Invoke(this, recordevent);
                                }
                        }
                    }
                }
                catch (System.Exception err)
                {
                    Logger.Log(Logger.LogMsgType.Error, "Error Checking New Record: " + err.Message);
                }
            }
        }

        /// <summary>
        /// Expects seven '|'-separated fields: GUID, timestamp, system name, element-type resource
        /// key, element name, event-type resource key and status; extra fields are ignored. Fewer
        /// fields, a bad GUID or an empty status throw and are logged. The result is then
        /// Guid.Empty with a null record, which every caller checks.
        /// </summary>
        private System.Collections.Generic.KeyValuePair<System.Guid, EventRecord> EventDecode(string eventTxt)
        {
            var Event = new EventRecord();

            try
            {
                System.Guid guId;
                var parti = eventTxt.Split('|');
                guId = new System.Guid(parti[0]);

                System.DateTime date;
                // A timestamp that doesn't match the format leaves Timestamp at MinValue without
                // rejecting the line.
                if (System.DateTime.TryParseExact(parti[1], "dd/MM/yyyy HH:mm:ss.fff", System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out date))
                    Event.Timestamp = date;

                Event.SystemName = parti[2];
                Event.ElementType = Helper.resMgr.GetString(parti[3]);
                Event.ElementName = parti[4];
                Event.EventType = Helper.resMgr.GetString(parti[5]);

                // The character code of the status field's last character is the record type.
                // Codes 1 to 10 are removed from the status; any other last character stays in it,
                // and the type falls back to Normal.
                int recordType = (int)parti[6].Last();
                string statusStatic = parti[6];
                if (recordType > 0 && recordType <= 10)
                {
                    statusStatic = parti[6].Substring(0, parti[6].Length - 1);
                }
                else
                    recordType = (int)KSBackgroundPlugin.RecordType.Normal;

                switch (recordType)
                {
                    case (int)KSBackgroundPlugin.RecordType.Connection:
                        // Connection statuses are raw text, inserted unchanged into the
                        // eventStatusConnection resource string.
                        Event.EventStatus = string.Format(Helper.resMgr.GetString("eventStatusConnection"), statusStatic);
                        break;
                    case (int)KSBackgroundPlugin.RecordType.Freeze:
                        // The freeze status is translated when a resource of that name exists;
                        // otherwise the raw text is used.
                        if (string.IsNullOrEmpty(Helper.resMgr.GetString(statusStatic)))
                            Event.EventStatus = string.Format(Helper.resMgr.GetString("eventTypeFreezeChange"), statusStatic);
                        else
                            Event.EventStatus = string.Format(Helper.resMgr.GetString("eventTypeFreezeChange"), Helper.resMgr.GetString(statusStatic));
                        break;
                    case (int)KSBackgroundPlugin.RecordType.Reset:
                        Event.EventStatus = string.Format(Helper.resMgr.GetString("eventTypeReset"), statusStatic);
                        break;
                    case (int)KSBackgroundPlugin.RecordType.Normal:
                    default:
                        // Normal and any unlisted type treat the status as a resource key.
                        Event.EventStatus = Helper.resMgr.GetString(statusStatic);
                        break;
                }

                return new System.Collections.Generic.KeyValuePair<System.Guid, EventRecord>(guId, Event);
            }
            catch (System.Exception err)
            {
                Logger.Log(Logger.LogMsgType.Info, "Bad Event Record: " + err.Message);
            }
            return new System.Collections.Generic.KeyValuePair<System.Guid, EventRecord>(System.Guid.Empty, null);
        }

        /// <summary>
        /// Rebuilds the cached path only when the calendar day changes, so calls on the same day
        /// return the same string.
        /// </summary>
        private string EventsFileName()
        {
            System.DateTime newEventFileDate = CurrentEventFileDate.Date;
            if (!newEventFileDate.Equals(System.DateTime.Now.Date))
            {
                CurrentEventFileDate = System.DateTime.Now;
                CurrentEventFile = EventPath + System.IO.Path.DirectorySeparatorChar + string.Format("{0:yyyyMMdd} - KS_Events.dat", CurrentEventFileDate);
            }

            return CurrentEventFile;
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        public bool IsDisposed { get; private set; }
        /// <summary>
        /// The IsDisposed check makes repeated calls do nothing. disposing is not consulted, so
        /// both paths stop and dispose the timer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                // Ends the polling that Start began.
                Stop();
                PeriodicTimer.Dispose();
                IsDisposed = true;
            }
        }
    }
}
