// Stand-in for the host's SDK assembly VideoOS.Platform: licensing. The host's licence server
// cannot be had here and always refuses: GetLicense returns null, and the reserved store holds
// only what this process saved.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace VideoOS.Platform.License
{
    public class LicenseItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool ItemTrial { get; set; }
        public DateTime ItemTrialEnd { get; set; }
    }

    public class LicenseInformation
    {
        public enum CounterMethodEnum { NumberOfItemsUsed, NumberOfConfiguredItems }

        public Guid PluginId { get; set; }
        public string Name { get; set; }
        public string LicenseType { get; set; }
        public bool TrialMode { get; set; }
        public int Counter { get; set; }
        public CounterMethodEnum CounterMethod { get; set; }
        public string CustomData { get; set; }
        public DateTime Expire { get; set; }
        public Collection<LicenseItem> ItemIdentifications { get; set; } = new Collection<LicenseItem>();

        public LicenseInformation Clone()
        {
            var copy = (LicenseInformation)MemberwiseClone();
            copy.ItemIdentifications = new Collection<LicenseItem>(ItemIdentifications.Select(i =>
                new LicenseItem { Id = i.Id, Name = i.Name, ItemTrial = i.ItemTrial, ItemTrialEnd = i.ItemTrialEnd }).ToList());
            return copy;
        }

        public void RegisterConfiguredLicenseItem(LicenseItem item)
        {
            if (!ItemIdentifications.Any(i => i.Id == item.Id))
                ItemIdentifications.Add(item);
        }

        public void UnRegisterConfiguredLicenseItem(LicenseItem item)
        {
            foreach (var i in ItemIdentifications.Where(i => i.Id == item.Id).ToList())
                ItemIdentifications.Remove(i);
        }

        public void ActivateTrialsConfiguredLicenseItems(int count)
        {
            foreach (var i in ItemIdentifications.Take(count))
            {
                i.ItemTrial = true;
                i.ItemTrialEnd = Expire;
            }
        }
    }

    public class ReservedLicenseManager
    {
        readonly List<LicenseInformation> saved = new List<LicenseInformation>();

        public LicenseInformation GetLicenseInformation(Guid pluginId, string licenseType)
        {
            lock (saved) return saved.FirstOrDefault(l => l.PluginId == pluginId && l.LicenseType == licenseType)?.Clone();
        }

        public void SaveLicenseInformation(LicenseInformation license)
        {
            lock (saved)
            {
                saved.RemoveAll(l => l.PluginId == license.PluginId && l.LicenseType == license.LicenseType);
                saved.Add(license.Clone());
            }
        }
    }
}

namespace VideoOS.Platform
{
    public class LicenseManager
    {
        public License.ReservedLicenseManager ReservedLicenseManager { get; } = new License.ReservedLicenseManager();

        /// <summary>The host's licence server: it grants nothing here.</summary>
        public License.LicenseInformation GetLicense(Guid pluginId, string licenseType) => null;
    }
}
