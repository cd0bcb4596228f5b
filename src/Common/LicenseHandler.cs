/*
 * Keeps one shared license record for the plugin and keeps it in step with the enabled
 * security-panel items. Init runs when called directly or on the first GetLicenseInformations
 * call. It takes the license from the platform license manager if one is activated, otherwise the
 * record kept by the reserved license manager, otherwise a new trial, and stores the result in
 * _usedLicense. LicenseSecurityPanel and UnLicenseSecurityPanel add or remove one base entry plus
 * weighted extra entries per panel in _usedLicense, and ChekForUpdateItemsUsed reconciles a
 * license's entries against the enabled panels and saves it. NewLicense is registered by Init and
 * removed by Close, and it replaces _usedLicense whenever the platform reports a license change.
 */
using CalroVan.Extension;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using VideoOS.Platform;
using VideoOS.Platform.License;
using VideoOS.Platform.Messaging;

namespace CalroVan.Common
{
    /// <summary>
    /// All members are static, so every caller in the process shares one license state.
    /// </summary>
    internal class LicenseHandler
    {
        #region Private Member Variables

        /// <summary>
        /// Trial length: Init sets a new trial's Expire to the current UTC time plus this many
        /// days.
        /// </summary>
        private const int NUM_DAYS_DEMO   = 15;
        /// <summary>
        /// Item count for a new trial, used as its Counter and passed to
        /// ActivateTrialsConfiguredLicenseItems.
        /// </summary>
        private const int NUM_LICENSES_DEMO = 8;
        /// <summary>
        /// Set only by Init from the platform license manager; NewLicense does not update it, so
        /// LicenseInfo keeps reporting the values read at Init.
        /// </summary>
        internal static LicenseInformation _myActivatedLicense;
        /// <summary>
        /// Record read through the reserved license manager, or the trial built when none is
        /// stored; stays null when an activated license was found, because Init skips that lookup
        /// then.
        /// </summary>
        internal static LicenseInformation _myStoredLicense;
        /// <summary>
        /// License that panel registration works on and that GetLicenseInformations returns; set by
        /// Init, by NewLicense, or to the expired placeholder.
        /// </summary>
        internal static LicenseInformation _usedLicense;

        /// <summary>
        /// Becomes true only when Init has run to its end, so GetLicenseInformations calls Init at
        /// most until one run completes.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Receiver token from RegisterReceiver; Close passes it back to UnRegisterReceiver.
        /// </summary>
        private static object _licenseListener;

        #endregion

        #region Public Member Variables
        /// <summary>
        /// License type key used for every lookup and stamped on the records this class builds.
        /// </summary>
        public const string _licenseType = "VALSANO-laresLicense";

        #endregion public member variables

        #region <<< --------------------------------- License --------------------------------------- >>>

        /// <summary>
        /// Initialize the License handler. Handles loading and storing of the plugin License information
        /// </summary>
        internal static void Init()
        {
            // Register License changed Listner
            _licenseListener = EnvironmentManager.Instance.RegisterReceiver(NewLicense, new MessageIdFilter(MessageId.System.LicenseChangedIndication));

            // Cleared first so that, if a lookup below throws, no license from an earlier Init run
            // stays in place.
            _usedLicense = null;
            // An activated license takes priority; the stored record is consulted only when this
            // returns null.
            _myActivatedLicense = EnvironmentManager.Instance.LicenseManager.GetLicense(KSDefinition.KSPluginId, _licenseType);

            if (_myActivatedLicense != null)
            {
                // Save Activated License
                if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.Normal)
                {
                    // Save failures are swallowed so Init still reaches the end and sets
                    // _initialized.
                    try
                    {
                        EnvironmentManager.Instance.LicenseManager.ReservedLicenseManager.SaveLicenseInformation(_myActivatedLicense);
                    }
                    catch (Exception)
                    {
                        // Ignore if unable to save License - Could be Management Client exe
                    }
                }
                _usedLicense = _myActivatedLicense;
            }
            else
            {
                // Check for License Information stored in Database
                _myStoredLicense = EnvironmentManager.Instance.LicenseManager.ReservedLicenseManager.GetLicenseInformation(KSDefinition.KSPluginId, _licenseType);

                // if License not Available - Load License as Trial 
                if (_myStoredLicense == null)
                {
                    // Trial record: Counter 8 with CounterMethod NumberOfConfiguredItems, Expire
                    // at UtcNow plus 15 days, and an empty item list.
                    _myStoredLicense = new LicenseInformation
                    {
                        TrialMode    = true,
                        PluginId     = KSDefinition.KSPluginId,
                        Name         = "VALSANO - lares 4.0",                        
                        LicenseType  = _licenseType,
                        Counter      = NUM_LICENSES_DEMO,
                        CounterMethod = LicenseInformation.CounterMethodEnum.NumberOfConfiguredItems,
                        CustomData   = "Auto Activated Trial License",
                        Expire       = DateTime.UtcNow + TimeSpan.FromDays(NUM_DAYS_DEMO),
                        ItemIdentifications = new System.Collections.ObjectModel.Collection<LicenseItem>()
                    };

                    // save Trial License - No trial check - Start timer
                    try
                    {
                        // Activation and saving happen only in a Normal environment; elsewhere the
                        // trial exists only in memory for this run.
                        if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.Normal)
                        {
                            // Activation comes before the save, and an exception from either skips
                            // whatever remains of this block.
                            _myStoredLicense.ActivateTrialsConfiguredLicenseItems(NUM_LICENSES_DEMO);
                            EnvironmentManager.Instance.LicenseManager.ReservedLicenseManager.SaveLicenseInformation(_myStoredLicense);
                        }
                    }
                    catch (Exception)
                    {
                        // Ignore if unable to save License - Could be Management Client exe
                    }
                }

                // Could use License - either stored or trial and store it
                _usedLicense = _myStoredLicense;
            }

            _initialized = true;
        }

        /// <summary>
        /// Close Licensehandler and remove License Listener.
        /// </summary>
        internal static void Close()
        {
            // Only unregisters the receiver; the static license fields and _initialized keep their
            // values.
            EnvironmentManager.Instance.UnRegisterReceiver(_licenseListener);
        }

        /// <summary>
        /// Gets the LicenseInformation for this plugin, building an expired one if no License is available
        /// </summary>
        /// <returns>LicenseInformation for this PlugIn</returns>
        internal static Collection<LicenseInformation> GetLicenseInformations()
        {
            // The first call triggers Init, so callers need not call it beforehand.
            if (!_initialized)
                Init();

            // Placeholder when no license is available: not a trial, Counter 0, and Expire one day
            // before now, so it is already expired.
            if (_usedLicense == null)
                _usedLicense = new LicenseInformation
                {
                    TrialMode     = false,
                    PluginId      = KSDefinition.KSPluginId,
                    Name          = "VALSANO - lares 4.0",
                    LicenseType   = _licenseType,
                    Counter       = 0,
                    CounterMethod = LicenseInformation.CounterMethodEnum.NumberOfItemsUsed,
                    CustomData    = "Fake License",
                    Expire        = DateTime.UtcNow  - TimeSpan.FromDays(1),
                    ItemIdentifications = new System.Collections.ObjectModel.Collection<LicenseItem>()
                };

            // Logs the LicenseInfo summary on every call.
            Logger.Log(Logger.LogMsgType.Info, LicenseInfo());
            // Always a one-element collection holding _usedLicense.
            return new Collection<LicenseInformation>() { _usedLicense };
        }

        /// <summary>
        /// Build License Information string as { Status/Used/Expire }
        /// </summary>
        /// <returns>Complete License Information</returns>
        internal static string LicenseInfo()
        {
            // Defaults describe a registered license with no expiry; the source license found
            // below overwrites them.
            string      _licStatus         = "Registered";
            string      _licExpire         = "Never Expires";
            int         _usedLicenseNumber = 0;
            int         _licenseNumber     = 0;
            bool        _isTrial           = false;
            System.DateTime _expireDate    = System.DateTime.MaxValue;

            // When Init found an activated license it never loads the stored one, so the status
            // passes through "License Not Found" and is then replaced by "Activated".
            if (_myStoredLicense == null)
                _licStatus = "License Not Found";

            // Build String
            try
            {
                if (_myActivatedLicense != null)
                {
                    _licStatus         = "Activated";
                    _expireDate        = _myActivatedLicense.Expire;
                    _isTrial           = _myActivatedLicense.TrialMode;
                    // The used count is the number of item identifications, so it includes the
                    // numbered extra entries that weighted panels add.
                    _usedLicenseNumber = _myActivatedLicense.ItemIdentifications.Count;
                    _licenseNumber     = _myActivatedLicense.Counter;
                }
                else if (_licStatus.Equals("Registered"))
                {
                    _expireDate        = _myStoredLicense.Expire;
                    _isTrial           = _myStoredLicense.TrialMode;
                    _usedLicenseNumber = _myStoredLicense.ItemIdentifications.Count;
                    _licenseNumber     = _myStoredLicense.Counter;                   
                }

                // 9999 is the year of DateTime.MaxValue, the initial value; any expiry in that
                // year is printed as "Never Expires".
                if (_expireDate.Year != 9999)
                {
                    // Compared with UTC time, the same clock used when the trial expiry is set.
                    if (_expireDate < DateTime.UtcNow)
                        _licExpire = $"Expired on {_expireDate:dd/MM/yyyy}";
                    else
                        _licExpire = $"Expires {_expireDate:dd/MM/yyyy}";
                }
            }
            catch (Exception)
            {
                // Any exception while reading the license reduces the whole summary to this text.
                return "License Error";
            }

            // Example: a stored trial with 3 item identifications and Counter 8 that expires in
            // the future gives "State: Registered, Trial: YES, Expires dd/MM/yyyy, Count: 3/8".
            return $"License Information - State: {_licStatus}, Trial: {(_isTrial ? "YES" : "NO")}, {_licExpire}, Count: {_usedLicenseNumber}/{_licenseNumber}";
        }

        /// <summary>
        /// Registers a panel item in _usedLicense as one base entry plus (weight minus one)
        /// numbered entries. The weight is KSDefinition.SecurityPanelLicenseWeight for the panel
        /// model, and every guard below returns without registering anything.
        /// </summary>
        public static void LicenseSecurityPanel(Item securityPanel)
        {
            //  No Licenses to use
            if (_usedLicense == null)
                return;

            //  PItem unlicensed because not discovered at start because error in system data
            if (securityPanel.Properties["LastUpdate"].Equals("???") == true)
                return;

            SecuritySystem system = null;
            // SystemData holds the item's SecuritySystem as XML; an empty value, or a null result
            // from FromXML, ends the method here.
            if (string.IsNullOrEmpty(securityPanel.Properties["SystemData"]) == false)
                system = securityPanel.Properties["SystemData"].FromXML<SecuritySystem>();

            if (system == null)
                return;

            SecurityPanel panel = system.Centrale;

            if (panel == null)
                return;

            // Only models listed in the weight table can be licensed; any other model is logged as
            // an error and skipped.
            if (!KSDefinition.SecurityPanelLicenseWeight.ContainsKey(panel.Config.Model))
            {
                Logger.Log(Logger.LogMsgType.Error, $"Unknown Security Panel Model \"{panel.Config.Model}\" - Item \"{securityPanel.Name}\"");
                return;
            }

            //  Check if Item already in License File
            foreach (LicenseItem li in _usedLicense.ItemIdentifications)
            {
                // Only the base Id, the item's ObjectId as a string, is checked, so a panel
                // already present is not registered twice.
                if (li.Id.Equals(securityPanel.FQID.ObjectId.ToString()))
                {
                    Logger.Log(Logger.LogMsgType.Info, $@"Security Panel ""{securityPanel.Name}""  already Licensed");
                    return;
                }
            }

            //  Add Unlicensed Item
            LicenseItem cameraItem = new LicenseItem
            {
                Id          = securityPanel.FQID.ObjectId.ToString(),
                Name        = securityPanel.Name,
                ItemTrial   = _usedLicense.TrialMode,
                ItemTrialEnd = _usedLicense.Expire
            };
            // The base entry's Id is a bare Guid string, the form that LicensedSecurityPanels
            // later selects by length.
            _usedLicense.RegisterConfiguredLicenseItem(cameraItem);

            //  how many licenses occupies
            int numLic = KSDefinition.SecurityPanelLicenseWeight[panel.Config.Model];

            // Example: weight 3 adds "<guid>-01" and "<guid>-02" after the base entry, three
            // entries in all, because {i:00} pads to two digits; weight 1 adds none.
            if (numLic > 1)
                for (int i = 1; i < numLic; i++)
                {
                    cameraItem = new LicenseItem
                    {
                        Id           = $"{securityPanel.FQID.ObjectId}-{i:00}",
                        Name         = securityPanel.Name,
                        ItemTrial    = _usedLicense.TrialMode,
                        ItemTrialEnd = _usedLicense.Expire
                    };
                    _usedLicense.RegisterConfiguredLicenseItem(cameraItem);
                }
            Logger.Log(Logger.LogMsgType.Info, $@"Licensed Security Panel ""{securityPanel.Name}"" - Weight = {numLic}");
        }

        /// <summary>
        /// Reverses LicenseSecurityPanel on _usedLicense by rebuilding the same base and numbered
        /// Ids from the item's ObjectId and the model weight.
        /// </summary>
        public static void UnLicenseSecurityPanel(Item securityPanel)
        {
            SecuritySystem system = null;
            if (string.IsNullOrEmpty(securityPanel.Properties["SystemData"]) == false)
                system = securityPanel.Properties["SystemData"].FromXML<SecuritySystem>();

            if (system == null)
                return;

            SecurityPanel panel = system.Centrale;

            if (panel == null)
                return;

            if (!KSDefinition.SecurityPanelLicenseWeight.ContainsKey(panel.Config.Model))
            {
                Logger.Log(Logger.LogMsgType.Error, $"Unknown Security Panel Model \"{panel.Config.Model}\" - Item \"{securityPanel.Name}\"");
                return;
            }

            // Only the base Id is searched; if it is absent, nothing is removed, numbered entries
            // included.
            bool _hasBeenLicensed = false;

            //  Check if Item already in License File
            foreach (LicenseItem li in _usedLicense.ItemIdentifications)
                if (li.Id.Equals(securityPanel.FQID.ObjectId.ToString()))
                {
                    _hasBeenLicensed = true;
                    break;
                }

            //  if didn't find it 
            if (!_hasBeenLicensed)
            {
                Logger.Log(Logger.LogMsgType.Info, $@"Security Panel ""{securityPanel.Name}""  not Licensed");
                return;
            }

            // Remove Item Unlicensed
            LicenseItem cameraItem = new LicenseItem
            {
                Id          = securityPanel.FQID.ObjectId.ToString(),
                Name        = securityPanel.Name,
                ItemTrial   = _usedLicense.TrialMode,
                ItemTrialEnd = _usedLicense.Expire
            };
            _usedLicense.UnRegisterConfiguredLicenseItem(cameraItem);

            // Remove License for similar Items SECDA panels
            int numLic = KSDefinition.SecurityPanelLicenseWeight[panel.Config.Model];
            // The weight is read from the current table, so it must equal the weight used at
            // registration for every numbered entry to be removed.
            if (numLic > 1)
                for (int i = 1; i < numLic; i++)
                {
                    cameraItem = new LicenseItem
                    {
                        Id           = $"{securityPanel.FQID.ObjectId}-{i:00}",
                        Name         = securityPanel.Name,
                        ItemTrial    = _usedLicense.TrialMode,
                        ItemTrialEnd = _usedLicense.Expire
                    };
                    _usedLicense.UnRegisterConfiguredLicenseItem(cameraItem);
                }

            Logger.Log(Logger.LogMsgType.Info, $@"un-Licensed Security Panel ""{securityPanel.Name}"" - Weight = {numLic}");
        }

        /// <summary>
        /// Returns base entries only. A default-format Guid string has 36 characters and a numbered
        /// entry such as "&lt;guid&gt;-01" has 39, so the length test keeps one entry per panel.
        /// </summary>
        internal static Collection<LicenseItem> LicensedSecurityPanels(LicenseInformation license)
        {
            Collection<LicenseItem> registeredSecurityPanels = new Collection<LicenseItem>();
            Guid  emptyGuid                                  = Guid.Empty;
            int   idLength                                   = emptyGuid.ToString().Length;

            // enumerate Licensed Security Panels
            foreach (LicenseItem item in license.ItemIdentifications)
            {
                // skip numbered Id's used for SECDA panels
                if (item.Id.Length != idLength)
                    continue;

                registeredSecurityPanels.Add(item);
            }
            return registeredSecurityPanels;
        }

        /// <summary>
        /// Counts panels, not license entries: a panel of weight 3 counts once here but three times
        /// in ItemIdentifications.
        /// </summary>
        internal static int GetNumLicensedSecurityPanel(LicenseInformation license)
        {
            return LicensedSecurityPanels(license).Count;
        }

        /// <summary>
        /// Reconciles a license's entries with the enabled security-panel items and saves it when
        /// something changed. Per-panel registration goes through the shared _usedLicense, so it
        /// reaches this license argument only when the two are the same object.
        /// </summary>
        internal static void ChekForUpdateItemsUsed(LicenseInformation license)
        {
            // Does nothing outside a Normal environment or when no license is given.
            if (EnvironmentManager.Instance.EnvironmentType != EnvironmentType.Normal || license == null)
                return;

            Logger.Log(Logger.LogMsgType.Info, "Security Panels License Update");

            List<Item> enabledSecurityPanels = Admin.SecurityPanelItemManager.Instance.GetEnabledItems();

            // if no Security Panel Items Exists - empty license File
            if (enabledSecurityPanels.Count == 0)
            {
                try
                {
                    // The entries are copied out first, so the loop that unregisters them does not
                    // enumerate a collection it may be changing.
                    List<LicenseItem> interdit = new List<LicenseItem>();
                    foreach (var item in license.ItemIdentifications)
                        interdit.Add(item);

                    foreach (var item in interdit)
                        license.UnRegisterConfiguredLicenseItem(item);

                    // Clear drops anything that unregistering left behind, and the record is then
                    // saved with CounterMethod NumberOfItemsUsed.
                    license.ItemIdentifications.Clear();
                    license.CounterMethod = LicenseInformation.CounterMethodEnum.NumberOfItemsUsed;
                    EnvironmentManager.Instance.LicenseManager.ReservedLicenseManager.SaveLicenseInformation(license);
                    Logger.Log(Logger.LogMsgType.Info, "Security Panels not present - Licenses released");
                }
                catch (Exception e)
                {
                    Logger.Log(Logger.LogMsgType.Error, $"Error Deleting Security Panels License: {e.Message}");
                }
                return;
            }

            //  On local copy of license enumerate all registered Security Panels for checking if updates are needed
            LicenseInformation copyOfLicense            = license.Clone();
            // The marking below is done on the items of a clone, which LicensedSecurityPanels
            // narrows to base entries.
            Collection<LicenseItem> registeredSecurityPanels = LicensedSecurityPanels(copyOfLicense);

            int licensedSecPanCounter          = registeredSecurityPanels.Count;
            bool isUpdate                      = false;
            
            //  Update License State from registered Security Panels
            if (licensedSecPanCounter > 0)
            {
                // set Id's valided about configurated Security Panels
                foreach (LicenseItem securityPanelToValidate in registeredSecurityPanels)
                {
                    // ItemTrial on these cloned entries serves as a scratch flag: true means some
                    // enabled item has this Guid. new Guid(Id) parses because only 36-character
                    // base Ids reach this point.
                    securityPanelToValidate.ItemTrial = false;
                    foreach (var item in enabledSecurityPanels)
                        if (item.FQID.ObjectId.Equals(new Guid(securityPanelToValidate.Id)))
                        {
                            securityPanelToValidate.ItemTrial = true;
                            break;
                        }
                }

                // un-Licensed Invalid Security Panels
                foreach (LicenseItem registeredSecurityPanel in registeredSecurityPanels)
                    if (!registeredSecurityPanel.ItemTrial)
                    {
                        //  not valid
                        isUpdate       = true;

                        //  Remove not configurated Security Panels from license
                        //  and from main Items list
                        Item si = enabledSecurityPanels.Find(delegate (Item X)
                                { return X.FQID.ObjectId.Equals(new Guid(registeredSecurityPanel.Id)); }
                        );
                        if (si != null)
                            UnLicenseSecurityPanel(si);
                        else
                        {
                            //  Clean Involved Items in case of SECDA
                            List<LicenseItem> interdit = new List<LicenseItem>();
                            // Removes directly from the license's collection every entry whose Id
                            // starts with the panel Id, which covers the base entry and its "-NN"
                            // numbered entries.
                            foreach (var item in license.ItemIdentifications)
                                if (item.Id.StartsWith(registeredSecurityPanel.Id))
                                    interdit.Add(item);
                            // Matches are gathered first, so removal does not change the
                            // collection during its own enumeration.
                            foreach (var item in interdit)
                                license.ItemIdentifications.Remove(item);
                        }
                    }
                // Update Security Panels License File State
                copyOfLicense = license.Clone();
                // Re-read after the removals, so the marking below sees the current base entries.
                registeredSecurityPanels = LicensedSecurityPanels(copyOfLicense);
            }

            //  Update Unlicensed Security Panels
            if (enabledSecurityPanels.Count > 0)
            {
                // mark all as unlicensed
                foreach (var item in enabledSecurityPanels)
                {
                    // Each enabled item's "Licensed" property is reset to FALSE, then set to TRUE
                    // when its ObjectId string equals a base entry Id.
                    if (!item.Properties.ContainsKey("Licensed"))
                        item.Properties.Add("Licensed", "FALSE");
                    else
                        item.Properties["Licensed"] = "FALSE";

                    //  and set licensed for those in file
                    foreach (var registeredSecurityPanel in registeredSecurityPanels)
                        if (item.FQID.ObjectId.ToString().Equals(registeredSecurityPanel.Id))
                        {
                            item.Properties["Licensed"] = "TRUE";
                            break;  // from inner loop
                        }
                }

                //  Aggiorno tutte le periferiche non licenzate
                foreach (var item in enabledSecurityPanels)
                    if (item.Properties["Licensed"].Equals("FALSE"))
                    {
                        // The property is removed before LicenseSecurityPanel runs, so only items
                        // already found in the license keep "Licensed" set to TRUE.
                        item.Properties.Remove("Licensed");
                        LicenseSecurityPanel(item);
                        isUpdate                   = true;
                    }
            }

            //  Update License if required
            if (isUpdate)
            {
                try
                {
                    // Saved with CounterMethod NumberOfItemsUsed; a save failure is logged and not
                    // rethrown.
                    license.CounterMethod = LicenseInformation.CounterMethodEnum.NumberOfItemsUsed;
                    EnvironmentManager.Instance.LicenseManager.ReservedLicenseManager.SaveLicenseInformation(license);
                    Logger.Log(Logger.LogMsgType.Info, $"{enabledSecurityPanels.Count} Security Panels present - Licenses update");
                }
                catch (Exception e)
                {
                    Logger.Log(Logger.LogMsgType.Error, $"Error Updating Security Panels License: {e.Message}");
                }
            }
        }

        // Check for any Ravised
        private static object NewLicense(Message message, FQID sender, FQID destination)
        {
            // Runs on each LicenseChangedIndication that Init registered for, and re-reads the
            // activated license for this plugin and type.
            LicenseInformation licenseInformation = EnvironmentManager.Instance.LicenseManager.GetLicense(KSDefinition.KSPluginId, _licenseType);

            // A null result leaves the current license state untouched.
            if (licenseInformation != null)
            {
                // _usedLicense and KSDefinition._myLicense each receive their own Clone call on
                // the new license.
                _usedLicense           = licenseInformation.Clone();
                KSDefinition._myLicense = licenseInformation.Clone(); 
                // Save Activated License
                if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.Normal)
                {
                    try
                    {
                        // Saved only in a Normal environment; failures are ignored.
                        EnvironmentManager.Instance.LicenseManager.ReservedLicenseManager.SaveLicenseInformation(_usedLicense);
                    }
                    catch (Exception)
                    {
                        // Ignore if unable to save License - Could be Management Client exe
                    }
                }
            }
            // Returns the license that was read, or null when none was found.
            return licenseInformation;
        }

        #endregion license

    }
}
