/*
 * Tests the management-client side of the plugin. Security panels and their zone, partition,
 * output and scenario children are created, edited through their detail pages, saved and deleted,
 * then checked for licensing, audit lines, status, icons, permissions, options and logging.
 * AdminTest starts the host on a fresh configuration for every test and notes how many host lines
 * already exist, so Audit sees only this test's output. It also snapshots environment type, denied
 * actions and culture so that Dispose can put them back. Helpers replay what the page and a
 * download would do, and tests assert on items read back through the managers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using CalroVan.Admin;
using CalroVan.Common;
using CalroVan.Extension;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using VideoOS.Platform.Util;
using Xunit;

namespace CalroVan.Tests
{
    /// <summary>
    /// A management client started on a fresh configuration, driven as the example host drives it.
    /// What the host prints from the test's start on is read from HostFixture.HostLines; what a test changes is put back after it.
    /// </summary>
    public abstract class AdminTest : IDisposable
    {
        /// <summary>
        /// Holds the definition from the latest HostFixture.Start; tests that restart the host
        /// overwrite it, so later helpers and asserts use the restarted instance.
        /// </summary>
        protected KSDefinition Definition;
        readonly EnvironmentType environment = EnvironmentManager.Instance.EnvironmentType;
        readonly int firstLine;
        /// <summary>
        /// Copied with ToArray so that later Add or Clear calls on the live set cannot alter the
        /// snapshot that Dispose restores.
        /// </summary>
        readonly string[] denied = SecurityAccess.DeniedActions.ToArray();
        readonly CultureInfo culture = Thread.CurrentThread.CurrentCulture;

        protected AdminTest()
        {
            // Counted under the same lock Audit uses, and before Start, so the lines printed while
            // starting belong to this test.
            lock (HostFixture.HostLines) firstLine = HostFixture.HostLines.Count;
            Definition = HostFixture.Start(EnvironmentType.Administration);
        }

        public virtual void Dispose()
        {
            EnvironmentManager.Instance.EnvironmentType = environment;
            // Clears and refills the same set instead of replacing it, so code holding a reference
            // to DeniedActions sees the restored contents.
            SecurityAccess.DeniedActions.Clear();
            SecurityAccess.DeniedActions.UnionWith(denied);
            Thread.CurrentThread.CurrentCulture = culture;
        }

        protected static SecurityPanelItemManager Panels => SecurityPanelItemManager.Instance;

        /// <summary>
        /// Order is zone, partition, output, scenario, matching the children array from
        /// PanelWithChildren; tests index both with the same i. A new array is built on every read.
        /// </summary>
        protected static ItemManager[] Children =>
            new ItemManager[] { ZoneItemManager.Instance, PartitionItemManager.Instance, OutItemManager.Instance, ScenarioItemManager.Instance };

        protected string[] Audit(string text)
        {
            // Keeps only lines starting with "[audit]" that contain the text; tests use
            // Assert.Single on the result, so a duplicated audit line fails them.
            lock (HostFixture.HostLines) return HostFixture.HostLines.Skip(firstLine).Where(l => l.StartsWith("[audit]") && l.Contains(text)).ToArray();
        }

        /// <summary>
        /// Returns null when the name is refused, as PanelNameEmptyOrDuplicateRefused checks.
        /// </summary>
        protected static Item AddPanel(string name) => PanelSetup.AddPanel(name);

        /// <summary>Selects the panel, lets the person edit its page, presses Save; the save result and the stored panel.</summary>
        protected static (bool, Item) SavePanel(Item panel, Action<SecurityPanelUserControl> edit)
        {
            // The page must be generated before FillUserControl, which loads the item into that
            // page.
            var page = (SecurityPanelUserControl)Panels.GenerateDetailUserControl();
            // Fills from the stored item rather than the caller's copy, so edits start from what
            // was last persisted.
            Panels.FillUserControl(Panels.GetItem(panel.FQID));
            edit(page);
            // Dialogs raised while validating or saving are answered OK, so a message box cannot
            // block the test thread; answering stops when the scope ends.
            using (HostFixture.AnswerDialogs(DialogResult.OK))
            {
                // Validation failure makes this false; the stored item returned below then still
                // holds the previous values, which BadIpRefusedEmptyOrValidSaved relies on.
                bool saved = Panels.ValidateAndSaveUserControl();
                Panels.ReleaseUserControl();
                return (saved, Panels.GetItem(panel.FQID));
            }
        }

        /// <summary>What a successful connection check leaves in the page: the panel's model.</summary>
        protected static Action<SecurityPanelUserControl> Model(string model) => page =>
        {
            // Sets the model on the page's in-memory system, then serializes that system into the
            // SystemData property, so the item being saved carries the model too.
            page.CurrentSystem.Centrale.Config.Model = model;
            page.CurrentSecurityPanel.Properties["SystemData"] = page.CurrentSystem.ToXML();
        };

        /// <summary>A panel with one zone (an IP zone), partition, output and scenario, as a download leaves them.</summary>
        protected static (Item panel, Item[] children) PanelWithChildren(string name)
        {
            var panel = AddPanel(name);
            // Order fixes the indices used everywhere else: 0 zone, 1 partition, 2 output, 3
            // scenario.
            var items = new[] { ZoneItemManager.Instance.CreateItem(panel, "Zone 1"), PartitionItemManager.Instance.CreateItem(panel, "Partition 1"),
                                OutItemManager.Instance.CreateItem(panel, "Output 1"), ScenarioItemManager.Instance.CreateItem(panel, "Scenario 1") };
            // Marks the zone as an IP zone, which is what gives the panel page its single trigger
            // row in UserDefinedEventBecomesIpZoneTrigger.
            items[0].Properties["IsIpZone"] = "True";
            var system = panel.Properties["SystemData"].FromXML<SecuritySystem>();
            // Each record's ItemID is the ObjectId of the matching child item, which links the
            // panel's system data to the items; every record gets KS_ID "1".
            system.ElencoZone.Add(new Zone { ItemID = items[0].FQID.ObjectId, Config = { KS_ID = "1", PartitionMask = "65535", PeripheralType = "IP", PeripheralID = "NU", PeripheralTerminalID = "NU" }, Status = { OperativeStatus = "R", Bypass = "NO" } });
            system.ElencoPartizioni.Add(new Partition { ItemID = items[1].FQID.ObjectId, Config = { KS_ID = "1" }, Status = { ArmingState = "D", AlarmState = "OK", TamperingState = "OK" } });
            system.ElencoUscite.Add(new Output { ItemID = items[2].FQID.ObjectId, Config = { KS_ID = "1", PeripheralID = "NU", PeripheralTerminalID = "NU" }, Status = { OperativeStatus = "OFF" } });
            system.ElencoScenari.Add(new Scenario { ItemID = items[3].FQID.ObjectId, Config = { KS_ID = "1", PartitionMask = "3", Actions = "ARM" } });
            // Children are saved before the panel's updated system data is written back and the
            // panel saved.
            ZoneItemManager.Instance.SaveItem(items[0]);
            PartitionItemManager.Instance.SaveItem(items[1]);
            OutItemManager.Instance.SaveItem(items[2]);
            ScenarioItemManager.Instance.SaveItem(items[3]);
            panel.Properties["SystemData"] = system.ToXML();
            Panels.SaveItem(panel);
            // Re-reads the panel so callers get the stored version including the new SystemData.
            return (Panels.GetItem(panel.FQID), items);
        }
    }

    public class AdminTests : AdminTest
    {
        [Fact]
        public void StartBuildsTreeWritesIsLicensedAndGreetsWithTrial()
        {
            // Panel A is saved with a model, which licenses it; Panel B is added and then disabled
            // through Configuration directly, bypassing the panel manager.
            var (panel, _) = PanelWithChildren("Panel A");
            SavePanel(panel, Model("lares 4.0 40IP"));
            var other = AddPanel("Panel B");
            other.Enabled = false;                                   // disabled meanwhile by another management client
            other.Properties["LastRefresh"] = "0";
            Configuration.Instance.SaveItemConfiguration(KSDefinition.KSPluginId, other);
            // Console output is captured so the greeting printed at start can be checked; the
            // original writer is restored in finally even if waiting fails.
            var console = Console.Out;
            var shown = new StringWriter();
            var writer = TextWriter.Synchronized(shown);
            Func<string> text = () => { lock (writer) return shown.ToString(); };   // the synchronized writer locks itself
            Console.SetOut(writer);
            var license = KSDefinition._myLicense;
            // The expected greeting line, built from the format string with 8 and the licence's
            // identification count before restarting.
            string greeting = string.Format(Helper.resMgr.GetString("msgGreetings_2"), 8, license.ItemIdentifications.Count);
            try
            {
                // Restarts keeping the stored configuration, so the start finds both panels and
                // recomputes their IsLicensed flags.
                Definition = HostFixture.Start(EnvironmentType.Administration, keepConfiguration: true);
                // Polls the captured text until the greeting appears, with 30 passed as the limit,
                // since it may be written after Start returns.
                HostFixture.Eventually(() => text().Contains(greeting), 30);
            }
            finally { Console.SetOut(console); }

            Assert.True(license.TrialMode);
            // The first greeting message is followed by a blank line and then the formatted second
            // message.
            Assert.Contains(Helper.resMgr.GetString("msgGreetings_1") + Environment.NewLine + Environment.NewLine + greeting, text());
            Assert.Contains(license.ItemIdentifications, l => l.Id == panel.FQID.ObjectId.ToString());
            var node = Definition.ItemNodes.Single();
            // Child node order is partition, zone, output, scenario, which differs from the
            // Children array order.
            Assert.Equal(new[] { KSDefinition.PartitionKind, KSDefinition.ZoneKind, KSDefinition.OutKind, KSDefinition.ScenarioKind }, node.Children.Select(c => c.Kind));
            Assert.Equal(new[] { "Panel A", "Panel B" }, node.ItemManager.GetItems().Select(i => i.Name));
            Assert.All(node.Children, c => Assert.Single(c.ItemManager.GetItems(panel)));
            // After the restart, the enabled panel with a model is flagged licensed and the
            // disabled one is not.
            Assert.Equal("True", Panels.GetItem(panel.FQID).Properties["IsLicensed"]);
            Assert.Equal("False", Panels.GetItem(other.FQID).Properties["IsLicensed"]);
        }

        [Fact]
        public void AddPanelStoresTheItemAndAudits()
        {
            var panel = AddPanel("Panel A");

            var stored = Panels.GetItem(panel.FQID);
            Assert.Equal("Panel A", stored.Name);
            // A new panel starts with the quiet map icon and a readable, empty system record.
            Assert.Equal(KSDefinition.SecurityPanelIconQuietID.ToString(), stored.Properties["MapIconID"]);
            Assert.NotNull(stored.Properties["SystemData"].FromXML<SecuritySystem>());
            // Audit lines have the form item='name': VALSANO: message.
            Assert.Single(Audit("item='Panel A': VALSANO: Security panel created"));
        }

        [Fact]
        public void PanelNameEmptyOrDuplicateRefused()
        {
            AddPanel("Panel A");

            // Empty, whitespace-only and case-insensitive duplicate names are refused with null,
            // and none of them is stored.
            Assert.Null(AddPanel(""));
            Assert.Null(AddPanel("   "));
            Assert.Null(AddPanel("PANEL a"));
            Assert.NotNull(AddPanel("Panel B"));
            Assert.Equal(new[] { "Panel A", "Panel B" }, Panels.GetItems().Select(i => i.Name));
        }

        [Fact]
        public void SavePanelSettingsAndCountLicenceUnits()
        {
            var panel = AddPanel("Panel A");
            // Licence units before saving; saving with a model adds two entries, as asserted
            // below.
            int units = KSDefinition._myLicense.ItemIdentifications.Count;

            var (saved, stored) = SavePanel(panel, page =>
            {
                Model("lares 4.0 40IP")(page);
                page.txtIpAddress.Text = "127.0.0.1";
                page.txtIpPort.Text = "8080";
                page.txtUserPIN.Text = "123456";
                page.txtInstallerPIN.Text = "654321";
                // Unchecking WSS this way stores IsWSS as false in the panel configuration.
                page.rbtNO.Checked = true;
                page.ckbEnableRealTime.Checked = false;
            });

            Assert.True(saved);
            var config = stored.Properties["SystemData"].FromXML<SecuritySystem>().Centrale.Config;
            Assert.Equal(new object[] { "127.0.0.1", "8080", "123456", "654321", false, "lares 4.0 40IP" },
                         new object[] { config.IpAddress, config.IpPort, config.UserPIN, config.InstallerPIN, config.IsWSS, config.Model });
            // The real-time checkbox is stored as a separate item property, not inside SystemData.
            Assert.Equal("False", stored.Properties["RealTimeProcessing"]);
            Assert.Equal("lares 4.0 40IP", stored.Properties["KS_Model"]);
            // LastUpdate must parse as a date after a successful save.
            Assert.True(DateTime.TryParse(stored.Properties["LastUpdate"], out _));
            Assert.Equal(units + 2, KSDefinition._myLicense.ItemIdentifications.Count);
            Assert.Equal("True", stored.Properties["IsLicensed"]);
        }

        [Fact]
        public void BadIpRefusedEmptyOrValidSaved()
        {
            var panel = AddPanel("Panel A");

            // An out-of-range octet and a host name are both refused; save returns false and the
            // stored address stays empty.
            foreach (var bad in new[] { "999.1.1.1", "panel.local" })
            {
                var (saved, stored) = SavePanel(panel, page => page.txtIpAddress.Text = bad);
                Assert.False(saved);
                Assert.Equal("", stored.Properties["SystemData"].FromXML<SecuritySystem>().Centrale.Config.IpAddress);
            }
            // A valid address is stored, and an empty text is accepted and stores an empty
            // address.
            foreach (var good in new[] { "10.0.0.7", "" })
            {
                var (saved, stored) = SavePanel(panel, page => page.txtIpAddress.Text = good);
                Assert.True(saved);
                Assert.Equal(good, stored.Properties["SystemData"].FromXML<SecuritySystem>().Centrale.Config.IpAddress);
            }
        }

        [Fact]
        public void UserDefinedEventBecomesIpZoneTrigger()
        {
            var (panel, children) = PanelWithChildren("Panel A");
            var trigger = Configuration.Instance.AddUserDefinedEvent("Door opened");

            var page = (SecurityPanelUserControl)Panels.GenerateDetailUserControl();
            Panels.FillUserControl(panel);
            // Exactly one trigger row exists because the panel has exactly one IP zone.
            var row = (IpZoneTrigger)page.panelTriggers.Controls.Cast<Control>().Single();
            // Choosing the event in the row's combo box stores it on the zone at once, without
            // pressing Save.
            Ui.Get<ComboBox>(row, "cBoxTriggers").SelectedItem = "Door opened";

            var zone = ZoneItemManager.Instance.GetItem(children[0].FQID);
            // IpZoneTrigger holds a serialized item; it is compared by ObjectId with the added
            // event.
            Assert.Equal(trigger.FQID.ObjectId, Item.Deserialize(zone.Properties["IpZoneTrigger"]).FQID.ObjectId);
            Assert.Equal("Door opened", new IpZoneTrigger(zone).SelectedTrigger.Name);

            trigger.Name = "Door opened at night";                          // the event renamed in the host
            Configuration.Instance.SaveItemConfiguration(Guid.Empty, trigger);
            // The page is refilled after the rename before the row's delete handler is invoked;
            // the zone's trigger property then becomes an empty string.
            Panels.FillUserControl(Panels.GetItem(panel.FQID));
            Ui.Press(page.panelTriggers.Controls.Cast<Control>().Single(), "pBoxDeleteTrigger_Click");
            Assert.Equal("", ZoneItemManager.Instance.GetItem(children[0].FQID).Properties["IpZoneTrigger"]);
        }

        [Fact]
        public void ChildItemShownAndDisabled()
        {
            var (panel, children) = PanelWithChildren("Panel A");

            // Each child manager is paired with the child at the same index.
            for (int i = 0; i < 4; i++)
            {
                var manager = Children[i];
                var page = manager.GenerateDetailUserControl();
                manager.FillUserControl(manager.GetItem(children[i].FQID));
                Assert.Equal(children[i].Name, Ui.Get<TextBox>(page, "txtItemName").Text);
                // The properties boxes list the record's fields; the first label is "ID" and its
                // value is the KS_ID "1" set in PanelWithChildren.
                Assert.StartsWith("ID" + Environment.NewLine, Ui.Get<TextBox>(page, "lblItemProperties").Text);
                Assert.StartsWith("1" + Environment.NewLine, Ui.Get<TextBox>(page, "txtItemProperties").Text);
                // Unchecking Enabled and saving disables the stored item and writes exactly one
                // "Item disabled" audit line for it.
                Ui.Get<CheckBox>(page, "chkBoxEnabled").Checked = false;
                Assert.True(manager.ValidateAndSaveUserControl());
                Assert.False(manager.GetItem(children[i].FQID).Enabled);
                Assert.Single(Audit($"item='{children[i].Name}': VALSANO: Item disabled"));
            }
        }

        [Fact]
        public void DeletePanelWithChildren()
        {
            var (panel, children) = PanelWithChildren("Panel A");
            SavePanel(panel, Model("lares 4.0 644IP wls"));
            var kept = PanelWithChildren("Panel B");
            // Counted after both panels exist; deleting Panel A must remove 8 licence entries from
            // this count.
            int units = KSDefinition._myLicense.ItemIdentifications.Count;

            // The panel is loaded into the page first, as selecting it in the tree does before a
            // delete.
            Panels.FillUserControl(Panels.GetItem(panel.FQID));      // selected in the tree
            Panels.DeleteItem(Panels.GetItem(panel.FQID));

            // No item may remain whose ObjectId is the panel's or whose ParentId points at it.
            Assert.DoesNotContain(Configuration.Instance.AllItems(), i => i.FQID.ObjectId == panel.FQID.ObjectId || i.FQID.ParentId == panel.FQID.ObjectId);
            // The other panel's four children must survive the delete.
            Assert.Equal(4, Children.Sum(m => m.GetItems(kept.panel).Count));
            Assert.Equal(units - 8, KSDefinition._myLicense.ItemIdentifications.Count);
            Assert.Single(Audit("item='Panel A': VALSANO: Security panel deleted"));
        }

        [Fact]
        public void StateTooltipsAndEventsForRules()
        {
            var (panel, children) = PanelWithChildren("Panel A");
            var en = CultureInfo.GetCultureInfo("en-US");
            var managers = new ItemManager[] { Panels }.Concat(Children).ToArray();
            var items = new[] { panel }.Concat(children).ToArray();

            // Two passes over panel, zone, partition, output and scenario: first the enabled
            // states, then, after the panel is disabled at the end of the first pass, every item
            // reports Disabled.
            foreach (var states in new[] { new[] { "Running", "OkActive", "Success", "Running", "Running" }, Enumerable.Repeat("Disabled", 5).ToArray() })
            {
                Assert.Equal(states, managers.Select((m, i) => m.GetOperationalState(m.GetItem(items[i].FQID)).ToString()));
                for (int i = 0; i < managers.Length; i++)
                {
                    string text = managers[i].GetItemStatusDetails(managers[i].GetItem(items[i].FQID), "en-US");
                    // The details must end with the closing tag and parse as XML with a language
                    // attribute and at least one detail element.
                    Assert.EndsWith("</details>", text, StringComparison.Ordinal);
                    var details = XDocument.Parse(text).Root;
                    Assert.Equal("en-US", (string)details.Attribute("language"));
                    Assert.NotEmpty(details.Elements("detail"));
                }
                panel.Enabled = false;                                 // then the panel is disabled
                Panels.SaveItem(panel);
            }
            panel.Enabled = true;
            panel.Properties["SystemData"] = "";                       // enabled, its data unreadable
            Configuration.Instance.SaveItemConfiguration(KSDefinition.KSPluginId, panel);
            // With unreadable panel data, every manager must still return parsable status details.
            for (int i = 0; i < managers.Length; i++)
                Assert.NotNull(XDocument.Parse(managers[i].GetItemStatusDetails(managers[i].GetItem(items[i].FQID), "en-US")).Root);
            // Event types in the plugin's group: 3 for panels, 2 for zones, 2 for partitions, 1
            // for outputs; scenarios are left out by Take(4).
            Assert.Equal(new[] { 3, 2, 2, 1 }, managers.Take(4).Select(m => m.GetKnownEventTypes(en).Count(t => t.GroupID == KSDefinition.EventGroupId)));
            Assert.All(managers.Take(4), m => Assert.Equal(Helper.resMgr.GetString("PluginEventGroup"), m.GetKnownEventGroups(en).Single().Name));
        }

        [Fact]
        public void ToolsOptionsSavesEventRetention()
        {
            // The current retention file is backed up and restored in finally, or deleted if it
            // did not exist before.
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KS_Data", "KS_Retention.dat");
            var before = File.Exists(file) ? File.ReadAllBytes(file) : null;
            try
            {
                // Each pass goes through Init, page generation, page Init, radio selection and
                // save, then checks that the file's first line is the option.
                foreach (var (button, option) in new[] { ("rb3Months", "3MONTHS"), ("rb2Weeks", "2WEEKS") })
                {
                    var plugin = Definition.ToolsOptionsDialogPlugins.Single();
                    plugin.Init();
                    var page = plugin.GenerateUserControl();
                    page.Init();
                    ((RadioButton)page.Controls.Find(button, true)[0]).Checked = true;
                    Assert.True(plugin.SaveChanges());
                    Assert.Equal(option, File.ReadAllLines(file)[0]);
                }
                // A freshly generated page reads the file, so the last saved option, 2WEEKS, is
                // checked.
                var reopened = Definition.ToolsOptionsDialogPlugins.Single().GenerateUserControl();
                Assert.True(((RadioButton)reopened.Controls.Find("rb2Weeks", true)[0]).Checked);

                ((RadioButton)reopened.Controls.Find("rb3Months", true)[0]).Checked = true;
                string data = Path.GetDirectoryName(file);
                // With the data folder moved away, saving must return false; the folder is moved
                // back even if the assertion fails.
                Directory.Move(data, data + ".moved");                  // the data folder missing
                try { Assert.False(Definition.ToolsOptionsDialogPlugins.Single().SaveChanges()); }
                finally { Directory.Move(data + ".moved", data); }
            }
            finally { if (before == null) File.Delete(file); else File.WriteAllBytes(file, before); }
        }

        [Fact]
        public void HelpPageAndOverviewPages()
        {
            var page = (ItemNodeUserControl)Definition.GenerateUserControl();
            // The null argument matches how the host initializes an ItemNodeUserControl.
            page.Init(null);                                     // as the host does with an ItemNodeUserControl

            Assert.StartsWith(Helper.resMgr.GetString("HelpPageMessage"), Ui.Get<TextBox>(page, "textBoxHelpPage").Text);
            Assert.Contains(Definition.VersionString, Ui.Get<TextBox>(page, "textBoxHelpPage").Text);
            Assert.Equal(Helper.resMgr.GetString("txtVerified"), Ui.Get<Label>(page, "lblVerified").Text);
            var node = Definition.ItemNodes.Single();
            Assert.Contains(Helper.resMgr.GetString("SecurityPanelHelpPageMessage"), Texts(node.ItemManager.GenerateOverviewUserControl()));
            Assert.All(node.Children, child => Assert.Contains(string.Format(Helper.resMgr.GetString("ChildrenItemsHelpPageMessage"), child.GroupName),
                                                                Texts(child.ItemManager.GenerateOverviewUserControl())));
        }

        /// <summary>
        /// Flattens a control tree depth first, joining texts with "|", so Contains finds a message
        /// in any nested control.
        /// </summary>
        static string Texts(Control control) => control.Text + "|" + string.Concat(control.Controls.Cast<Control>().Select(Texts));

        [Fact]
        public void AuditOfLoginAndLogoutInTheUsersLanguage()
        {
            var ui = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // The first close audits a logout in the default language; the restart under it-IT
                // then audits login and logout in Italian.
                Definition.Close();
                Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("it-IT");
                Definition = HostFixture.Start(EnvironmentType.Administration);
                Definition.Close();
            }
            finally { Thread.CurrentThread.CurrentUICulture = ui; }

            Assert.Single(Audit("item='Management Server': VALSANO: User logged out (MC)"));
            var it = Languages.Lang_IT.ResourceManager;
            // The Italian messages use $p1$ as the placeholder, replaced with "MC".
            Assert.Single(Audit("item='Management Server': VALSANO: " + it.GetString("AuditMsgUserLogin").Replace("$p1$", "MC")));
            Assert.Single(Audit("item='Management Server': VALSANO: " + it.GetString("AuditMsgUserLogout").Replace("$p1$", "MC")));
        }

        [Fact]
        public void LogFileBesideDllAndDebugSwitchFromItsConfig()
        {
            // The log sits beside the assembly with a .log extension, and the debug switch is read
            // from the assembly's .config file.
            var dll = typeof(KSDefinition).Assembly.Location;
            var log = Path.ChangeExtension(dll, ".log");
            var before = File.Exists(dll + ".config") ? File.ReadAllText(dll + ".config") : null;
            bool debugBefore = KSDefinition.ShowDebugMessages;
            try
            {
                foreach (var debug in new[] { false, true })
                {
                    File.WriteAllText(dll + ".config", $"<configuration><appSettings><add key=\"ShowDebugMessages\" value=\"{debug}\" /></appSettings></configuration>");
                    // Offset where this pass's output begins, so only text appended after the
                    // restart is checked.
                    long start = File.Exists(log) ? new FileInfo(log).Length : 0;
                    Definition = HostFixture.Start(EnvironmentType.Administration, keepConfiguration: true);
                    AddPanel("Panel " + debug);
                    string added;
                    // ReadWrite sharing lets the file be read while the plugin still holds it open
                    // for writing.
                    using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        reader.BaseStream.Position = start;
                        added = reader.ReadToEnd();
                    }
                    Assert.Equal(debug, KSDefinition.ShowDebugMessages);
                    Assert.Contains("|  INFO   | CalroVan.KSDefinition.Init (Administration) | Starting Management Client", added);
                    // The save message for the added panel appears only when the debug switch is
                    // on.
                    Assert.Equal(debug, added.Contains($"Saving Security Panel \"Panel {debug}\""));
                }
            }
            finally
            {
                if (before == null) File.Delete(dll + ".config"); else File.WriteAllText(dll + ".config", before);
                // The static switch is restored because the restart changed it for later tests.
                KSDefinition.ShowDebugMessages = debugBefore;
            }
        }

        [Fact]
        public void ItemsHiddenFromUserWithoutReadPermission()
        {
            var (panel, children) = PanelWithChildren("Panel A");

            // Denying write alone still lists the panel; denying read as well hides panels and
            // children, and GetItem returns null.
            SecurityAccess.DeniedActions.Add(KSDefinition.PERMISSION_WRITE_ACCESS);
            Assert.Single(Panels.GetItems());
            SecurityAccess.DeniedActions.Add(KSDefinition.PERMISSION_READ_ACCESS);
            Assert.Empty(Panels.GetItems());
            Assert.Null(Panels.GetItem(panel.FQID));
            for (int i = 0; i < 4; i++)
            {
                Assert.Empty(Children[i].GetItems(panel));
                Assert.Null(Children[i].GetItem(children[i].FQID));
            }
        }

        [Fact]
        public void StatusIconFollowsPriority()
        {
            var (panel, children) = PanelWithChildren("Panel A");
            var system = panel.Properties["SystemData"].FromXML<SecuritySystem>();
            var status = system.Centrale.Status;
            (status.SystemAlarm, status.SystemFreeze, status.SystemTamper, status.SystemFault, status.ArmingState, system.Centrale.IsOnline) = ("A", "F", "T", "G", "D", false);
            // Must run before SetStatusIcon.Instance is used below.
            SetStatusIcon.Init(null);

            // Changes are cumulative, and each one removes the current top condition, so the order
            // is the priority: disabled, offline, alarm, freeze, tamper, fault, disarmed, then
            // quiet once armed.
            foreach (var (change, icon) in new (Action, Guid)[]
            {
                (() => panel.Enabled = false, KSDefinition.SecurityPanelIconDisabledID), (() => panel.Enabled = true, KSDefinition.SecurityPanelIconOfflineID),
                (() => system.Centrale.IsOnline = true, KSDefinition.SecurityPanelIconAlarmID), (() => status.SystemAlarm = "", KSDefinition.SecurityPanelIconBlockedID),
                (() => status.SystemFreeze = "", KSDefinition.SecurityPanelIconTamperingID), (() => status.SystemTamper = "", KSDefinition.SecurityPanelIconFailureID),
                (() => status.SystemFault = "", KSDefinition.SecurityPanelIconDisarmedID), (() => status.ArmingState = "A", KSDefinition.SecurityPanelIconQuietID),
            })
            {
                change();
                // Returns true and writes the chosen icon into the stored panel's MapIconID.
                Assert.True(SetStatusIcon.Instance.SecurityPanel(system, panel));
                Assert.Equal(icon.ToString(), Panels.GetItem(panel.FQID).Properties["MapIconID"]);
            }
            // Zone states "A", "T", "FM" and "R" select alarm, tampering, fault and quiet; zones
            // set MapIconKey instead of the property.
            foreach (var (state, icon) in new[] { ("A", KSDefinition.ZoneIconAlarmID), ("T", KSDefinition.ZoneIconTamperingID), ("FM", KSDefinition.ZoneIconFaultID), ("R", KSDefinition.ZoneIconQuietID) })
            {
                system.ElencoZone[0].Status.OperativeStatus = state;
                Assert.True(SetStatusIcon.Instance.Zone(system, ZoneItemManager.Instance.GetItem(children[0].FQID)));
                Assert.Equal(icon, ZoneItemManager.Instance.GetItem(children[0].FQID).MapIconKey);
            }
            var partition = system.ElencoPartizioni[0].Status;
            // Tamper shows only while disarmed: an armed partition shows alarm when alarmed,
            // otherwise armed even with tamper set.
            foreach (var (arm, alarm, tamper, icon) in new[] { ("D", "OK", "T", KSDefinition.PartitionIconTamperingID), ("D", "OK", "OK", KSDefinition.PartitionIconDisarmedID),
                                                                 ("A", "A", "OK", KSDefinition.PartitionIconAlarmID), ("A", "OK", "T", KSDefinition.PartitionIconArmedID) })
            {
                (partition.ArmingState, partition.AlarmState, partition.TamperingState) = (arm, alarm, tamper);
                Assert.True(SetStatusIcon.Instance.Partition(system, PartitionItemManager.Instance.GetItem(children[1].FQID)));
                Assert.Equal(icon, PartitionItemManager.Instance.GetItem(children[1].FQID).MapIconKey);
            }
            // An output that is ON gets the active icon, and one that is OFF gets the quiet icon.
            foreach (var (state, icon) in new[] { ("ON", KSDefinition.OutIconActiveID), ("OFF", KSDefinition.OutIconQuietID) })
            {
                system.ElencoUscite[0].Status.OperativeStatus = state;
                Assert.True(SetStatusIcon.Instance.Output(system, OutItemManager.Instance.GetItem(children[2].FQID)));
                Assert.Equal(icon, OutItemManager.Instance.GetItem(children[2].FQID).MapIconKey);
            }
        }
    }
}
