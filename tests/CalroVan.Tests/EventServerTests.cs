/*
 * Runs the plugin's event server end to end against a LaresPanel child process. Each test builds
 * an EventServer, which starts the panel process, configures a panel item through the
 * management-client controls, then starts the host as a service and initialises its background
 * plugins. Tests drive the server from either side, by typing lines on the panel or by posting
 * host messages. They then assert on the panel's output, on items reloaded from configuration, on
 * host output and on the daily event record file. Disposing the EventServer closes the plugins,
 * then the host definition, then kills the panel process, so no server is left running into the
 * next test.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CalroVan.Admin;
using CalroVan.Background;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.Util;
using Xunit;
using static CalroVan.Tests.HostFixture;

namespace CalroVan.Tests
{
    /// <summary>
    /// Tests share static host state such as KSBackgroundPlugin.ManagedSystems and run one at a
    /// time, because the assembly disables test parallelization. Checks like Single on that list
    /// assume every earlier EventServer was disposed.
    /// </summary>
    public class EventServerTests
    {
        /// <summary>The event server started on a panel set up in the management client.</summary>
        sealed class EventServer : IDisposable
        {
            /// <summary>
            /// Owned by this EventServer and killed last in Dispose.
            /// </summary>
            public readonly PanelFixture Panel;
            /// <summary>
            /// Set only once the panel setup has succeeded, so it is still null when that setup
            /// throws, which is why Dispose null-checks it.
            /// </summary>
            public KSDefinition Definition;
            /// <summary>
            /// The panel item as read back after its programming download. Its random name suffix
            /// lets Recorded pick this panel's lines out of the shared daily record file.
            /// </summary>
            public Item PanelItem;

            /// <summary>
            /// With httpPort 0, PanelFixture picks a free port. The setup callback runs on the
            /// panel item after its download and before the host starts as a service, so anything
            /// it saves is present when the server starts.
            /// </summary>
            public EventServer(int httpPort = 0, Action<Item> setup = null)
            {
                Panel = new PanelFixture(httpPort);
                try { Start(setup); }
                catch { Dispose(); throw; }             // a start that fails leaves no server running into the next test
            }

            void Start(Action<Item> setup)
            {
                // Six hex characters of a fresh Guid give each test's panel a distinct name, such
                // as "Panel 3f9a1c".
                PanelItem = PanelSetup.ConfiguredPanel(Panel, "Panel " + Guid.NewGuid().ToString("N").Substring(0, 6));
                setup?.Invoke(PanelItem);
                // The host starts again in service mode after the administration-mode setup;
                // keepConfiguration is set to true here.
                Definition = HostFixture.Start(EnvironmentType.Service, keepConfiguration: true);
                // Background plugins are initialised by hand, and Dispose closes the same list.
                Definition.BackgroundPlugins.ForEach(p => p.Init());
                // REGISTER_ACK in the panel output shows that the server's connection registered
                // with the panel; NewProgrammingRenamesChildItems counts these lines to see a
                // restart.
                Assert.True(Panel.WaitFor(l => l.Contains("REGISTER_ACK")));
                // The server settles (its first connection checks run) before the panel or an operator acts.
                Assert.True(Eventually(() => ((Protocol.KS_WSOCK)KSBackgroundPlugin.ManagedSystems.Single().ProtocolInstance).RealtimeReceiver?.IsRealtimeMode == true));
                System.Threading.Thread.Sleep(1500);
            }

            /// <summary>
            /// Searches all configured items by display name. Single throws if the name is absent
            /// or repeated, so child names must be unique in the panel programming.
            /// </summary>
            public Item Child(string name) => Configuration.Instance.AllItems().Single(i => i.Name == name);

            /// <summary>
            /// Item instances held by the test do not show properties saved later, such as
            /// SystemData or MapIconID; re-reading by FQID does.
            /// </summary>
            public Item Reload(Item item) => Configuration.Instance.GetItem(item.FQID);

            /// <summary>The operator's map context menu: the host posts a TriggerCommand.</summary>
            public void Command(string command, Item item) =>
                EnvironmentManager.Instance.PostMessage(new Message(MessageId.Control.TriggerCommand) { Data = command, RelatedFQID = item.FQID });

            /// <summary>
            /// Polls the record file until some line both names this panel and contains the text,
            /// so lines written for other panels in the same file never match.
            /// </summary>
            public bool Recorded(string text) => Eventually(() => Records().Any(l => l.Contains(PanelItem.Name) && l.Contains(text)));

            public string[] Records()
            {
                // The name uses the local date formatted yyyyMMdd, so only today's file is read.
                string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KS_Data", $"{DateTime.Now:yyyyMMdd} - KS_Events.dat");
                // A missing file, or one that is locked while the server writes it, reads as
                // empty, and Recorded simply polls again.
                try { return File.Exists(file) ? File.ReadAllLines(file) : new string[0]; }
                catch (IOException) { return new string[0]; }
            }

            /// <summary>
            /// Plugins close before the host definition and the panel process is killed last; the
            /// null checks cover a Start that threw before Definition was set.
            /// </summary>
            public void Dispose()
            {
                Definition?.BackgroundPlugins.ForEach(p => p.Close());
                Definition?.Close();
                Panel.Dispose();
            }
        }

        /// <summary>
        /// The status read at start is stored in the item's SystemData XML and sets the disarmed
        /// panel icon.
        /// </summary>
        [Fact]
        public void StartReadsStatusOfEachPanel()
        {
            using (var server = new EventServer())
            {
                Assert.Single(KSBackgroundPlugin.ManagedSystems);
                var item = server.Reload(server.PanelItem);
                Assert.Contains("<IntTemperature>21.5</IntTemperature>", item.Properties["SystemData"]);
                Assert.Equal(KSDefinition.SecurityPanelIconDisarmedID.ToString(), item.Properties["MapIconID"]);
            }
        }

        [Fact]
        public void ZoneAlarmFromThePanelIsRecordedPostedAndShown()
        {
            // Directory.Delete with recursive true removes the folder and its contents; it throws
            // if the folder is absent, which would fail the test through the constructor's
            // dispose-and-rethrow.
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KS_Data");
            using (var server = new EventServer(setup: _ => Directory.Delete(data, true)))   // an event server on a machine with no data folder yet
            {
                // A zone status line for zone 6 typed on the panel; the assertions below expect it
                // to put the zone named "Camera line crossing" into alarm, in the records and on
                // its map icon.
                server.Panel.Type("STATUS_ZONES {\"ID\":\"6\",\"STA\":\"A\"}");
                Assert.True(HostPrinted("'Camera line crossing'"));
                Assert.True(server.Recorded("eventTypeAlarm"));
                Assert.True(Eventually(() => server.Reload(server.Child("Camera line crossing")).Properties["MapIconID"] == KSDefinition.ZoneIconAlarmID.ToString()));
            }
        }

        [Fact]
        public void OperatorCommandChangesThePanel()
        {
            using (var server = new EventServer())
            {
                // This header has only a name and the arm command type, with no Source and no
                // related FQID.
                EnvironmentManager.Instance.PostMessage(new Message(MessageId.Server.NewEventIndication, new VideoOS.Platform.Data.BaseEvent
                {
                    EventHeader = new VideoOS.Platform.Data.EventHeader { Name = "House", Type = KSDefinition.CommandPartitionArm, Timestamp = DateTime.Now }
                }));                                                                       // an event without a source is dropped, and later commands still run
                server.Command(KSDefinition.CommandPartitionArm, server.Child("House"));
                // The panel must log the arm command together with its OK result.
                Assert.True(server.Panel.WaitFor(l => l.Contains("CMD_ARM_PARTITION") && l.Contains("OK")));
                Assert.True(HostPrinted("[audit]"));
                // Two record lines are expected: the command request and then its OK result.
                Assert.True(server.Recorded("|House|cmdPartition|cmdPartitionArm") && server.Recorded("|House|cmdPartitionArm|OK"));
            }
        }

        [Fact]
        public void CommandOnDisabledItemOrWithoutPermissionIsRefused()
        {
            using (var server = new EventServer())
            {
                var output = server.Child("Indoor siren");
                // The disabled output is saved first, then commanded; the panel must not receive
                // this command.
                output.Enabled = false;
                OutItemManager.Instance.SaveItem(output);
                server.Command(KSDefinition.CommandOutSet, output);
                // Write permission is denied for the second command only. The finally block
                // empties the static DeniedActions list so later tests keep full access.
                SecurityAccess.DeniedActions.Add(KSDefinition.PERMISSION_WRITE_ACCESS);
                try
                {
                    server.Command(KSDefinition.CommandOutSet, server.Child("Gate opener"));
                    // Waits 5 seconds instead of the default 20 and expects no CMD_SET_OUTPUT line
                    // at all, which covers both refused commands.
                    Assert.False(server.Panel.WaitFor(l => l.Contains("CMD_SET_OUTPUT"), 5));
                }
                finally { SecurityAccess.DeniedActions.Clear(); }
            }
        }

        [Fact]
        public void NewProgrammingRenamesChildItems()
        {
            using (var server = new EventServer())
            {
                // New programming for zone 2 typed on the panel; the server is expected to mark
                // the item ConfigReloaded and create an item with the new zone name.
                server.Panel.Type("PRG_ZONES {\"ID\":\"2\",\"DES\":\"Kitchen door\"}");
                Assert.True(Eventually(() => server.Reload(server.PanelItem).Properties["ConfigReloaded"] == "TRUE", 30));
                Assert.True(Eventually(() => server.Panel.Count(l => l.Contains("REGISTER_ACK")) >= 2));   // the reload ends by restarting the panel
                Assert.Contains(Configuration.Instance.AllItems(), i => i.Name == "Kitchen door");
            }
        }

        [Fact]
        public void PeriodicCheckSeesPanelDisabledInManagementClient()
        {
            using (var server = new EventServer())
            {
                // The panel is disabled only by saving its configuration; the managed-system list
                // must empty once the server notices the change.
                var panel = server.Reload(server.PanelItem);
                panel.Enabled = false;
                Configuration.Instance.SaveItemConfiguration(KSDefinition.KSPluginId, panel);
                Assert.True(Eventually(() => KSBackgroundPlugin.ManagedSystems.Count == 0, 30));
            }
        }

        [Fact]
        public void WatchDogRestartsASilentConnection()
        {
            using (var server = new EventServer())
            {
                var plugin = server.Definition.BackgroundPlugins.Single();
                // WatchDog is private, so it is reached by reflection and invoked five times with
                // null for both of its arguments.
                var watchDog = typeof(KSBackgroundPlugin).GetMethod("WatchDog", BindingFlags.Instance | BindingFlags.NonPublic);
                for (int pass = 0; pass < 5; pass++)
                    watchDog.Invoke(plugin, new object[] { null, null });
                Assert.True(server.Panel.WaitFor(l => l.Contains("REGISTER_ACK") && !l.Contains("#8 ")));
            }
        }

        [Fact]
        public void RefreshRequestFromAClientIsAnswered()
        {
            using (var server = new EventServer())
            {
                // The reply is assigned on the receiver's callback and read by the polling in
                // Eventually.
                object reply = null;
                var receiver = EnvironmentManager.Instance.RegisterReceiver((m, d, s) => reply = m.Data, new MessageIdFilter(KSDefinition.EventServerMessage));
                var culture = System.Threading.Thread.CurrentThread.CurrentUICulture;
                try
                {
                    // With the UI culture switched to Italian, the reply text and the context-menu
                    // names must come out in Italian. The finally block restores the culture and
                    // unregisters the receiver so later tests are not affected.
                    System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("it-IT");
                    server.Definition.SendEventServerRequest(KSDefinition.RefreshConfigurationsRequest);
                    Assert.True(Eventually(() => reply != null));
                    // The expected text is read from resMgr under the same thread culture, so it
                    // follows whichever language is active.
                    Assert.Equal(Helper.resMgr.GetString("msgReloadDataCompleted"), reply);
                    Assert.Equal(Languages.Lang_IT.cmdPartitionArm, KSDefinition.PartitionContextMenu[0].DisplayName);
                }
                finally
                {
                    System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
                    EnvironmentManager.Instance.UnRegisterReceiver(receiver);
                }
            }
        }

        [Fact]
        public void UserDefinedEventTripsTheIpZoneAndAResetRestoresIt()
        {
            Item trigger = null;
            // Uses a fixed HTTP port instead of a free one. The setup links a new user-defined
            // event to the panel's single IP zone before the server starts, so the server has that
            // trigger from startup.
            using (var server = new EventServer(httpPort: 69, setup: panel =>
            {
                trigger = Configuration.Instance.AddUserDefinedEvent("Line crossed");
                // Single requires the sample programming to hold exactly one IP zone.
                var zone = ZoneItemManager.Instance.GetIpZones(panel).Single();
                zone.Properties["IpZoneTrigger"] = trigger.Serialize();
                ZoneItemManager.Instance.SaveItem(zone);
            }))
            {
                for (int fired = 1; fired <= 3; fired++)       // each time the event fires, not only while connections are free
                {
                    // The trigger's FQID is passed both as the message's related FQID and as the
                    // header Source.
                    EnvironmentManager.Instance.PostMessage(new Message(MessageId.Server.NewEventIndication, trigger.FQID, new VideoOS.Platform.Data.BaseEvent
                    {
                        EventHeader = new VideoOS.Platform.Data.EventHeader { Name = "External Event", Type = "UserDefinedEvent", Timestamp = DateTime.Now, Source = new VideoOS.Platform.Data.EventSource { FQID = trigger.FQID, Name = trigger.Name } }
                    }));
                    // The count of GET /ZONES/6/ALARM lines must equal the number of firings, one
                    // HTTP call per event; after the third post it must be 3, not 2.
                    Assert.True(Eventually(() => server.Panel.Count(l => l.Contains("GET /ZONES/6/ALARM")) == fired));
                }
                Assert.True(server.Recorded("|Camera line crossing|eventTypeAlarm|eventStatusActive"));   // the panel put the zone in alarm
                // A reset on the panel item is expected to call the zone's RESTORE address on the
                // panel.
                server.Command(KSDefinition.CommandSecurityPanelResetAlarms, server.PanelItem);
                Assert.True(server.Panel.WaitFor(l => l.Contains("GET /ZONES/6/RESTORE")));
                Assert.True(server.Recorded("|cmdSecurityPanelResetAlarm|OK"));               // the reset ends before the server closes
            }
        }
    }
}
