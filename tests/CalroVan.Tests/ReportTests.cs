/*
 * Tests the event report reader. Each test points KSDefinition.EventRecordsPath at its own folder,
 * sets the Italian culture and builds a new ReportExtractor, then writes daily record files and
 * reads them with ReadEventRecords. Dispose puts back the shared extractor and the records path. A
 * record line holds, separated by pipes, an upper-case Guid, a dd/MM/yyyy timestamp with
 * milliseconds, the panel, the element, the name, the event type and the status, with a
 * record-type character after the status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CalroVan.Admin;
using CalroVan.Background;
using CalroVan.Common;
using CalroVan.Extension;
using VideoOS.Platform;
using Xunit;
using static CalroVan.Protocol.KS_WSOCK;

namespace CalroVan.Tests
{
    /// <summary>The event report read from its own folder, in the Italian culture the record lines are written in.</summary>
    public class ReportTests : AdminTest
    {
        readonly string folder;
        readonly string recordsPath = KSDefinition.EventRecordsPath;
        readonly ReportExtractor extractor = ReportExtractor.Instance;

        public ReportTests()
        {
            folder = Path.Combine(HostFixture.Folder, "KS_Data");
            Directory.CreateDirectory(folder);
            KSDefinition.EventRecordsPath = folder;
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("it-IT");
            // Instance is cleared and Init is called, so the extractor used by the tests is built
            // after the folder and culture change.
            ReportExtractor.Instance = null;
            ReportExtractor.Init(null, null);
        }

        public override void Dispose()
        {
            ReportExtractor.Instance = extractor;
            KSDefinition.EventRecordsPath = recordsPath;
            base.Dispose();
        }

        /// <summary>
        /// The file name is EventFileNameFormat applied to the day, the same name the extractor
        /// reads and purges.
        /// </summary>
        void Write(DateTime day, params string[] lines) => File.WriteAllLines(Path.Combine(folder, string.Format(KSDefinition.EventFileNameFormat, day)), lines);

        /// <summary>
        /// recordType is appended as a raw character, so 1 becomes the character with code 1 right
        /// after the status.
        /// </summary>
        static string Line(DateTime at, string element, string name, string type, string status, int recordType) =>
            $"{Guid.NewGuid().ToString().ToUpper()}|{at:dd/MM/yyyy HH:mm:ss.fff}|Panel A|{element}|{name}|{type}|{status}{(char)recordType}";

        [Fact]
        public void ReadEventRecordsDecodedNewestFirstAndOldFilesPurged()
        {
            var now = DateTime.Now;
            // Today's file holds two records and one unparseable line; there are also a 20-day-old
            // file and a 40-day-old file. With 1MONTH retention, the 40-day file is deleted and
            // the other lines give 3 records.
            Write(now, Line(now.AddSeconds(-2), "DefaultZoneName", "Zone 1", "eventTypeAlarm", "eventStatusActive", 1),
                       Line(now.AddSeconds(-1), "DefaultSecurityPanelName", "Panel A", "cmdSecurityPanel", "OK", 4), "not a record");
            Write(now.AddDays(-20), Line(now.AddDays(-20), "DefaultSecurityPanelName", "Panel A", "eventTypeConnection", "OFF Line", 2));
            Write(now.AddDays(-40), Line(now.AddDays(-40), "DefaultZoneName", "Zone 1", "eventTypeAlarm", "eventStatusActive", 1));
            File.WriteAllText(Path.Combine(folder, "KS_Retention.dat"), "1MONTH" + Environment.NewLine);

            var records = ReportExtractor.Instance.ReadEventRecords(DateTime.MinValue);

            // Element names, event types and statuses are turned into resource text, and records
            // come newest first: the panel command from one second ago before the connection
            // record from 20 days ago.
            Assert.Equal(new[] { "Security panel|Panel A|Security panel command|Result: OK", "Security panel|Panel A|Connection|Connection state: OFF Line", },
                         records.Where(r => r.ElementType == "Security panel").Select(r => $"{r.ElementType}|{r.ElementName}|{r.EventType}|{r.EventStatus}"));
            Assert.Equal(3, records.Count);
            Assert.Equal("Zone 1 - Alarm", records[1].ToString());
            Assert.Equal("Active", records[1].EventStatus);
            Assert.Equal(now.AddSeconds(-2).ToString("yyyyMMddHHmmssfff"), records[1].Timestamp.ToString("yyyyMMddHHmmssfff"));
            // Reading from today's date keeps only today's 2 records.
            Assert.Equal(2, ReportExtractor.Instance.ReadEventRecords(now.Date).Count);
            Assert.False(File.Exists(Path.Combine(folder, string.Format(KSDefinition.EventFileNameFormat, now.AddDays(-40)))));
        }

        [Fact]
        public void RecordLineWrittenByReportManagerReadsBack()
        {
            var (panel, children) = PanelWithChildren("Panel A");
            var system = panel.Properties["SystemData"].FromXML<SecuritySystem>();
            system.Centrale.ItemID = panel.FQID.ObjectId;
            system.Centrale.Status.SystemFreeze = "TOTAL";
            var element = new GlobalSystemElement(system);
            // ReportManager has a non-public constructor, so it is created by reflection.
            var manager = (ReportManager)Activator.CreateInstance(typeof(ReportManager), true);
            manager.ResourceManager = Helper.resMgr;
            var at = new DateTime(2026, 3, 4, 5, 6, 7, 890);
            // The element must be in ManagedSystems while the events are handled; the finally
            // block removes it so other tests see the list as before.
            KSBackgroundPlugin.ManagedSystems.Add(element);
            try
            {
                // Each event is stamped one second after the previous one, so at ends on the
                // fourth and newest, which the first record read must carry.
                foreach (var (sender, origin, ev, start) in new[] { (children[0], EventsOrigin.Zone, Events.Alarm, true), (panel, EventsOrigin.SecurityPanel, Events.ConnectionChange, true),
                                                                     (panel, EventsOrigin.SecurityPanel, Events.Freeze, true), (children[1], EventsOrigin.Partition, Events.Disarming, true) })
                    manager.StatusChangedEvent(sender, new StatusChangeEvent { System = system.ID, Element = origin, ID = "1", Event = ev, Start = start, Timestamp = at = at.AddSeconds(1) });
            }
            finally { KSBackgroundPlugin.ManagedSystems.Remove(element); }
            // The manager's queued record lines are written straight into today's file.
            Write(DateTime.Now, manager.recordQueue.ToArray());

            var records = ReportExtractor.Instance.ReadEventRecords(DateTime.MinValue);

            Assert.Equal(new[] { "Partition|Partition 1|Arming|Inactive", "Security panel|Panel A|Panel block|Block state: TOTAL",
                                 "Security panel|Panel A|Connection|Connection state: OFF Line", "Zone|Zone 1|Alarm|Active" },
                         records.Select(r => $"{r.ElementType}|{r.ElementName}|{r.EventType}|{r.EventStatus}"));
            Assert.All(records, r => Assert.Equal("Panel A", r.SystemName));
            Assert.Equal(at, records[0].Timestamp);
        }

        [Fact]
        public void RetentionOptionDecidesWhichFilesArePurged()
        {
            // For each option, a file exactly at the limit is kept and one a day older is purged.
            // 2WEEKS keeps the file from 14 days ago and removes the one from 15 days ago, and an
            // empty option behaves like 30 days.
            foreach (var (option, days) in new[] { ("2WEEKS", 14), ("1MONTH", 30), ("2MONTHS", 60), ("3MONTHS", 90), ("", 30) })
            {
                File.WriteAllText(Path.Combine(folder, "KS_Retention.dat"), option + Environment.NewLine);
                var kept = DateTime.Now.Date.AddDays(-days);
                Write(kept, Line(kept, "DefaultZoneName", "Zone 1", "eventTypeAlarm", "eventStatusActive", 1));
                Write(kept.AddDays(-1), Line(kept.AddDays(-1), "DefaultZoneName", "Zone 1", "eventTypeAlarm", "eventStatusActive", 1));

                Assert.Single(ReportExtractor.Instance.ReadEventRecords(DateTime.MinValue));
                Assert.True(File.Exists(Path.Combine(folder, string.Format(KSDefinition.EventFileNameFormat, kept))));
                // The kept file is deleted so the next option starts with no leftover record.
                File.Delete(Path.Combine(folder, string.Format(KSDefinition.EventFileNameFormat, kept)));
            }
        }
    }
}
