/*
 * Tests the protocol layer. They cover the CRC on messages built by KsMessageManager, the parsing
 * of JSON replies into nested dictionaries, and the merge of zone programming into a
 * SecuritySystem. They also run the login, check-connection and download flows against a
 * LaresPanel process. Parallel test runs are disabled below for the whole assembly, because tests
 * share host state, licence counts and item managers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CalroVan.Admin;
using CalroVan.Common;
using CalroVan.Extension;
using CalroVan.Protocol;
using VideoOS.Platform;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalroVan.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void CrcCoversTheMessageUpToItsValue()
        {
            // A fixed string pins the CRC routine. The login message must then verify, and must
            // fail once one PIN digit changes.
            Assert.Equal(0x29B1, "123456789".CRC());
            var messenger = new KsMessageManager(Guid.NewGuid());
            string login = messenger.LoginMessage("USER", "123456");
            Assert.True(messenger.VerifyCRC(login));
            Assert.False(messenger.VerifyCRC(login.Replace("123456", "123457")));
            // Putting a non-hex value after the last colon, where the CRC goes, must make
            // verification return false.
            Assert.False(messenger.VerifyCRC(login.Substring(0, login.LastIndexOf(':') + 1) + " \"0XZZ\"}"));
        }

        [Fact]
        public void RepliesAreParsedIntoDictionariesArraysAndText()
        {
            // Objects become Dictionary<string, object> and arrays of objects become dictionary
            // arrays. Arrays of strings become text like "[A, B]", an empty array becomes "", and
            // JSON null stays null.
            var reply = new KsMessageManager(Guid.NewGuid()).GetMessageParameters(
                "{\"CMD\":\"READ_RES\",\"PAYLOAD\":{\"RESULT\":\"OK\",\"INFO\":{\"FW\":\"1.0\"},\"PRG_ZONES\":[{\"ID\":\"1\"},{\"ID\":\"2\"}],\"TYPES\":[\"A\",\"B\"],\"NONE\":[],\"NULL\":null}}");
            var payload = (Dictionary<string, object>)reply["PAYLOAD"];
            Assert.Equal("1.0", ((Dictionary<string, object>)payload["INFO"])["FW"]);
            Assert.Equal(new[] { "1", "2" }, ((Dictionary<string, object>[])payload["PRG_ZONES"]).Select(z => z["ID"]));
            Assert.Equal("[A, B]", payload["TYPES"]);
            Assert.Equal("", payload["NONE"]);
            Assert.Null(payload["NULL"]);
            // A payload that is not an object makes the whole result null.
            Assert.Null(new KsMessageManager(Guid.NewGuid()).GetMessageParameters("{\"CMD\":\"X\",\"PAYLOAD\":\"NOTHING\"}"));
        }

        [Fact]
        public void ZoneProgramIsMergedByIdWithHexMaskAndPruned()
        {
            HostFixture.Start(EnvironmentType.Administration);
            var system = new SecuritySystem();
            // Zone 1 already exists with an old description and zone 9 is absent from the new
            // program. The merge must keep the same instance for zone 1 and update it, add zone 2
            // and drop zone 9.
            var kept = new Zone { Description = "Old" };
            kept.Config.KS_ID = "1";
            var gone = new Zone();
            gone.Config.KS_ID = "9";
            system.ElencoZone.AddRange(new[] { kept, gone });
            var wsock = new KS_WSOCK(system);
            Func<string, string, Dictionary<string, object>> zone = (id, prt) => new Dictionary<string, object>
            {
                { "ID", id }, { "DES", "Zone " + id }, { "PRT", prt }, { "24H", "F" }, { "CAT", "" },
                { "TER", new Dictionary<string, object> { { "TYP", "LARES" }, { "PID", "NU" }, { "TID", id } } }
            };
            // FillZoneList is private and is reached by reflection.
            typeof(KS_WSOCK).GetMethod("FillZoneList", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(wsock, new object[] { new[] { zone("1", "000A"), zone("2", "ALL") } });

            Assert.Equal(new[] { "1", "2" }, system.ElencoZone.Select(z => z.Config.KS_ID));
            Assert.Same(kept, system.ElencoZone[0]);
            Assert.Equal("Zone 1", kept.Description);
            // PRT "000A" is read as a hex mask, giving 10, while "ALL" gives 65535 with all 16
            // bits set.
            Assert.Equal("10", kept.Config.PartitionMask);
            Assert.Equal("65535", system.ElencoZone[1].Config.PartitionMask);
        }

        [Fact]
        public void WrongPinIsRefusedByThePanel()
        {
            using (var panel = new PanelFixture())
            {
                var item = PanelSetup.ConfiguredPanel(panel);
                var system = item.Properties["SystemData"].FromXML<SecuritySystem>();
                // The installer PIN is changed only in the copy read from SystemData, so the panel
                // still holds its own PIN.
                system.Centrale.Config.InstallerPIN = "000000";
                using (var wsock = new KS_WSOCK(system))
                {
                    // Login(true) runs through Task.Run and its Result is read synchronously; it
                    // must return false, and the panel must log an installer login without OK.
                    Assert.False(System.Threading.Tasks.Task.Run(() => wsock.Login(true)).Result);
                    Assert.True(panel.WaitFor(l => l.Contains("LOGIN INSTALLER") && !l.Contains(" OK")));
                }
            }
        }

        [Fact]
        public void CheckConnectionReadsModelFirmwareAndMac()
        {
            using (var panel = new PanelFixture())
            {
                HostFixture.Start(EnvironmentType.Administration);
                var item = PanelSetup.AddPanel("Checked panel");
                var manager = SecurityPanelItemManager.Instance;
                var page = (SecurityPanelUserControl)manager.GenerateDetailUserControl();
                manager.FillUserControl(item);
                (page.txtIpAddress.Text, page.txtUserPIN.Text, page.txtInstallerPIN.Text) = ("127.0.0.1", "123456", "999999");
                page.rbtNO.Checked = true;
                using (HostFixture.AnswerDialogs(DialogResult.OK))
                {
                    // The first save uses the port already in the control; the panel's port is
                    // typed only afterwards, so the check must use the value in the box at the
                    // moment it is pressed.
                    manager.ValidateAndSaveUserControl();
                    page.txtIpPort.Text = panel.Port.ToString();              // the port typed after the Save
                    Ui.Press(page, "btnCheckConnection_Click");
                }
                // The model reported by the panel lands in the control's CurrentSystem.
                Assert.Equal("lares 4.0 40IP", page.CurrentSystem.Centrale.Config.Model);
                manager.ReleaseUserControl();
                // SaveSettings then stores the model, firmware and MAC address in SystemData.
                PanelSetup.SaveSettings(item, "127.0.0.1", panel.Port);
                var system = SecurityPanelItemManager.Instance.GetItems().Single().Properties["SystemData"].FromXML<SecuritySystem>();
                Assert.Equal("lares 4.0 40IP", system.Centrale.Config.Model);
                Assert.Equal("1.0.0", system.Centrale.Config.FwVersion);
                Assert.Equal("02:00:00:12:34:56", system.Centrale.Config.MacAddress);
            }
        }

        [Fact]
        public void CheckConnectionRefusesAPanelBeyondTheLicenceCounter()
        {
            using (var panel = new PanelFixture())
            {
                HostFixture.Start(EnvironmentType.Administration);
                var license = KSDefinition._myLicense;
                // Fills the licence with random identifications until it is one unit short of the
                // counter. With a counter of 8, seven are filled, and the 40IP model, weight 2, no
                // longer fits, so Model stays empty.
                while (license.ItemIdentifications.Count < license.Counter - 1)
                    license.ItemIdentifications.Add(new VideoOS.Platform.License.LicenseItem { Id = Guid.NewGuid().ToString() });
                var item = PanelSetup.AddPanel("Beyond the licence");
                PanelSetup.SaveSettings(item, "127.0.0.1", panel.Port);
                var system = SecurityPanelItemManager.Instance.GetItems().Single().Properties["SystemData"].FromXML<SecuritySystem>();
                Assert.Equal("", system.Centrale.Config.Model);
                Assert.Equal(license.Counter - 1, license.ItemIdentifications.Count);
            }
        }

        [Fact]
        public void DownloadCreatesTheChildItemsAndPeripherals()
        {
            using (var panel = new PanelFixture())
            {
                var item = PanelSetup.ConfiguredPanel(panel);
                // These counts follow the sample programming in panel.json.
                Assert.Equal(6, ZoneItemManager.Instance.GetItems(item).Count);
                Assert.Equal(3, OutItemManager.Instance.GetItems(item).Count);
                Assert.Equal(2, PartitionItemManager.Instance.GetItems(item).Count);
                Assert.Equal(2, ScenarioItemManager.Instance.GetItems(item).Count);
                var detail = (SecurityPanelUserControl)SecurityPanelItemManager.Instance.GenerateDetailUserControl();
                SecurityPanelItemManager.Instance.FillUserControl(item);
                Assert.Equal(3, Ui.Get<DataGridView>(detail, "GridViewPeripherals").Rows.Count);
                SecurityPanelItemManager.Instance.ReleaseUserControl();

                // New programming is typed before a download that is then aborted; SystemData must
                // not take the new zone name.
                panel.Type("PRG_ZONES {\"ID\":\"2\",\"DES\":\"Kitchen door\"}");
                // Waits for the panel to echo the typed line, so the download sees the change.
                Assert.True(panel.WaitFor(l => l.Contains("typed PRG_ZONES")));
                using (HostFixture.AnswerDialogs(DialogResult.OK))
                using (var download = new DownloadConfig(item))
                    Ui.Press(download, "btnAbort_Click");                 // downloaded, then aborted
                Assert.DoesNotContain("Kitchen door", item.Properties["SystemData"]);
            }
        }
    }
}
