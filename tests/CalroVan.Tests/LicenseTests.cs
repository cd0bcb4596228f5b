/*
 * Checks how the licence counts panel units. LicenseHandler adds item identifications to the
 * shared KSDefinition._myLicense, one per unit of a panel model's weight, and removes them when
 * the panel is disabled or unlicensed. Counts are measured against what the licence already holds,
 * not as absolute totals.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using CalroVan.Common;
using CalroVan.Extension;
using VideoOS.Platform;
using Xunit;

namespace CalroVan.Tests
{
    public class LicenseTests : AdminTest
    {
        [Fact]
        public void TrialWhenHostGrantsNoneCountsUnitsOfEnabledPanels()
        {
            var license = LicenseHandler.GetLicenseInformations().Single();
            Assert.Same(KSDefinition._myLicense, license);
            Assert.True(license.TrialMode);
            // When the host grants no licence, the test expects trial mode with a counter of 8
            // units and an expiry within 15 days.
            Assert.Equal(8, license.Counter);
            Assert.InRange(license.Expire, DateTime.UtcNow, DateTime.UtcNow.AddDays(15));
            Assert.StartsWith("License Information - State: Registered, Trial: YES, Expires ", LicenseHandler.LicenseInfo());

            var panel = AddPanel("Panel A");
            int used = license.ItemIdentifications.Count;
            // Saving with a model adds 4 identifications. Unchecking enabled removes them again
            // and stores IsLicensed as "False".
            var (_, stored) = SavePanel(panel, Model("lares S 128IP"));
            Assert.Equal(used + 4, license.ItemIdentifications.Count);
            (_, stored) = SavePanel(stored, page => Ui.Get<CheckBox>(page, "chkBoxEnabled").Checked = false);
            Assert.Equal(used, license.ItemIdentifications.Count);
            Assert.Equal("False", stored.Properties["IsLicensed"]);
        }

        [Fact]
        public void UnitsPerModelRegisteredOnceAndReleased()
        {
            var license = KSDefinition._myLicense;
            int used = license.ItemIdentifications.Count, panels = LicenseHandler.GetNumLicensedSecurityPanel(license);
            // Builds an item in memory, never saved, whose SystemData holds only the model.
            // LastUpdate defaults to a readable timestamp, while a value like "???" leaves the
            // panel unlicensed.
            Item Panel(string model, string lastUpdate = "01/01/2026 10:00:00")
            {
                var system = new SecuritySystem();
                system.Centrale.Config.Model = model;
                return new Item(new FQID(EnvironmentManager.Instance.MasterSite.ServerId, Guid.Empty, Guid.NewGuid(), FolderType.No, KSDefinition.SecurityPanelKind), model)
                { Properties = { ["LastUpdate"] = lastUpdate, ["SystemData"] = system.ToXML() } };
            }

            Assert.Equal(new[] { 1, 2, 4, 8 }, new[] { "lares 4.0 16IP", "lares 4.0 40IP", "lares 4.0 140IP wls", "lares 4.0 644IP wls" }.Select(m => KSDefinition.SecurityPanelLicenseWeight[m]));
            foreach (var weight in KSDefinition.SecurityPanelLicenseWeight)
            {
                var panel = Panel(weight.Key);
                LicenseHandler.LicenseSecurityPanel(panel);
                // Licensing the same panel twice must not add its identifications again.
                LicenseHandler.LicenseSecurityPanel(panel);
                var ids = license.ItemIdentifications.Where(l => l.Id.StartsWith(panel.FQID.ObjectId.ToString())).Select(l => l.Id);
                // The expected IDs are the panel's ObjectId followed by the suffixes -01 up to
                // weight minus 1; weight 4 gives id, id-01, id-02 and id-03.
                Assert.Equal(new[] { "" }.Concat(Enumerable.Range(1, weight.Value - 1).Select(i => $"-{i:00}")).Select(s => panel.FQID.ObjectId + s), ids);
                Assert.Equal(panels + 1, LicenseHandler.GetNumLicensedSecurityPanel(license));
                LicenseHandler.UnLicenseSecurityPanel(panel);
                Assert.Equal(used, license.ItemIdentifications.Count);
            }
            // An unknown model and an unreadable LastUpdate both leave the count unchanged.
            LicenseHandler.LicenseSecurityPanel(Panel("lares 9.9 unknown"));
            LicenseHandler.LicenseSecurityPanel(Panel("lares 4.0 40IP", "???"));
            Assert.Equal(used, license.ItemIdentifications.Count);
        }
    }
}
