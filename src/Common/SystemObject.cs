/*
 * Defines the in-memory model of one security system: a SecuritySystem with a single SecurityPanel
 * as Centrale and flat lists of zones, outputs, partitions, scenarios and peripherals. Each
 * element has its own Guid ID, an ItemID, and nested Config and Status classes.
 * GlobalSystemElement wraps one SecuritySystem together with a protocol object and online,
 * connection and retry fields. Every constructor fills all strings with string.Empty and every
 * list and nested object with a new instance, so a freshly built tree has no null members.
 * LicenseHandler rebuilds a SecuritySystem from an item's SystemData XML and reads
 * Centrale.Config.Model from it.
 */
using System;
using System.Collections.Generic;

namespace CalroVan.Common
{
    /// <summary>
    /// Pairs a SecuritySystem with connection state; the three constructors differ only in which
    /// SecuritySystem and protocol object they store.
    /// </summary>
    public class GlobalSystemElement
    {
        /// <summary>
        /// Inside this class the simple name System refers to this property, not to the System
        /// namespace, so namespace references here would need global::System.
        /// </summary>
        public SecuritySystem System { get; set; }

        /// <summary>
        /// Copied from System.ID at construction; assigning System later does not update it.
        /// </summary>
        public Guid SystemID { get; set; }

        public string LastConfigDate { get; set; }

        /// <summary>
        /// Typed as object, so callers must cast it back to whatever they stored; null after the
        /// first two constructors.
        /// </summary>
        public object ProtocolInstance { get; set; }

        /// <summary>
        /// IsOnLine and IsConnected both start true in every constructor.
        /// </summary>
        public bool IsOnLine { get; set; }

        public bool IsConnected { get; set; }

        /// <summary>
        /// Both retry counters start at zero; nothing in this class increments or resets them.
        /// </summary>
        public int NumRetryWatchDog { get; set; }

        public int NumRetryOnLine { get; set; }

        public object TAG { get; set; } //temporary data

        /// <summary>
        /// Builds a new SecuritySystem, so SystemID is a freshly generated Guid.
        /// </summary>
        public GlobalSystemElement()
        {
            System             = new SecuritySystem();
            SystemID           = System.ID;
            LastConfigDate     = string.Empty;
            ProtocolInstance   = null;
            IsOnLine           = true;
            IsConnected        = true;
            NumRetryWatchDog   = 0;
            NumRetryOnLine     = 0;
            TAG                = null;
        }

        /// <summary>
        /// ss must not be null, because its ID is read at once.
        /// </summary>
        public GlobalSystemElement(SecuritySystem ss)
        {
            System             = ss;
            SystemID           = System.ID;
            LastConfigDate     = string.Empty;
            ProtocolInstance   = null;
            IsOnLine           = true;
            IsConnected        = true;
            NumRetryWatchDog   = 0;
            NumRetryOnLine     = 0;
            TAG                = null;
        }

        /// <summary>
        /// Same as the previous constructor, but it also keeps protocolInstance.
        /// </summary>
        public GlobalSystemElement(SecuritySystem ss, object protocolInstance)
        {
            System             = ss;
            SystemID           = System.ID;
            LastConfigDate     = string.Empty;
            ProtocolInstance   = protocolInstance;
            IsOnLine           = true;
            IsConnected        = true;
            NumRetryWatchDog   = 0;
            NumRetryOnLine     = 0;
            TAG                = null;
        }

        /// <summary>
        /// Reads through System.Centrale.Config, so System and Centrale must be non-null; it
        /// returns an empty string until Model is set.
        /// </summary>
        public override string ToString()
        {
            return System.Centrale.Config.Model;
        }
    }

    /// <summary>
    /// Describes the entire security tree. Contains all informations from the security panel, partitions, zone, outputs, and so on.
    /// </summary>
    public class SecuritySystem
    {
        #region Properties

        /// <summary>
        /// Unique identifier number. Used as a "bridge" between installed item and every information related.
        /// </summary>
        public Guid ID { get; set; }

        /// <summary>
        /// The single panel this system describes; the constructors create an empty one whose Model
        /// is empty.
        /// </summary>
        public SecurityPanel Centrale { get; set; }

        // Zones, outputs and partitions (Parent) are independent from the security panel: 
        // just use some kind of identifier (ID property) to avoid to get duplicated elements (Documentation suggests different approach);
        // in addition use the SecurityPanel object to retrieve all the sub elements (Children).
        // Scenarios has no children, in addition to the ID number, it needs a binary string of enabled partitions related.
        public List<Zone> ElencoZone { get; set; }

        public List<Output> ElencoUscite { get; set; }

        public List<Partition> ElencoPartizioni { get; set; }

        public List<Scenario> ElencoScenari { get; set; }

        // Centrals may have peripherals: keyboards, readers, bridges: manage them here.
        public List<Peripheral> ElencoPeriferiche { get; set; }
        #endregion Properties

        #region Constructors

        /// <summary>
        /// Each default-built system gets its own generated ID, and every list starts empty.
        /// </summary>
        public SecuritySystem()
        {
            ID = Guid.NewGuid();
            Centrale = new SecurityPanel();
            ElencoZone = new List<Zone>();
            ElencoUscite = new List<Output>();
            ElencoPartizioni = new List<Partition>();
            ElencoScenari = new List<Scenario>();
            ElencoPeriferiche = new List<Peripheral>();
        }

        /// <summary>
        /// Keeps the supplied ID instead of generating one, so a system can be rebuilt under an
        /// existing identifier; the lists start empty here as well.
        /// </summary>
        public SecuritySystem(Guid SystemID)
        {
            ID = SystemID;
            Centrale = new SecurityPanel();
            ElencoZone = new List<Zone>();
            ElencoUscite = new List<Output>();
            ElencoPartizioni = new List<Partition>();
            ElencoScenari = new List<Scenario>();
            ElencoPeriferiche = new List<Peripheral>();
        }

        #endregion Constructors

        /// <summary>
        /// Returns the panel model text, which is empty until set.
        /// </summary>
        public override string ToString()
        {
            return Centrale.Config.Model;
        }
    }

    /// <summary>
    /// Describes a security panel.
    /// </summary>
    public class SecurityPanel
    {
        #region Properties

        /// <summary>
        /// True after the default constructor, false after the connection constructor.
        /// </summary>
        public bool IsOnline { get; set; }

        public Guid ID { get; set; }
        /// <summary>
        /// ID is generated per instance, while ItemID starts as Guid.Empty until something assigns
        /// it.
        /// </summary>
        public Guid ItemID { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Holds Guid references rather than objects; each one can be resolved by matching it
        /// against an ID in the SecuritySystem lists.
        /// </summary>
        public List<Guid> Children { get; set; }

        /// <summary>
        /// Because the class is nested, code outside SecurityPanel names it
        /// SecurityPanel.ConfigurazionePanel.
        /// </summary>
        public ConfigurazionePanel Config { get; set; }

        public StatoPanel Status { get; set; }
        #endregion Properties

        #region Constructors

        public SecurityPanel()
        {
            IsOnline = true;
            ID = Guid.NewGuid();
            ItemID = Guid.Empty;
            Children = new List<Guid>();
            Description = string.Empty;
            Config = new ConfigurazionePanel();
            Status = new StatoPanel();
        }

        /// <summary>
        /// The values go into a new Config through an object initializer that runs after the
        /// ConfigurazionePanel constructor, so Model, FwVersion, MacAddress and OtherParms stay
        /// empty. IsOnline starts false here.
        /// </summary>
        public SecurityPanel(string ipAddress, string ipPort, bool isWSS, string installerPIN, string userPIN)
        {
            IsOnline = false;
            ID = Guid.NewGuid();
            ItemID = Guid.Empty;
            Children = new List<Guid>();
            Description = string.Empty;
            Config = new ConfigurazionePanel()
            {
                IpAddress = ipAddress,
                IpPort = ipPort,
                IsWSS = isWSS,
                InstallerPIN = installerPIN,
                UserPIN = userPIN,
            };
            Status = new StatoPanel();
        }

        #endregion Constructors

        /// <summary>
        /// Model is also the key that LicenseHandler looks up in
        /// KSDefinition.SecurityPanelLicenseWeight to weigh a panel.
        /// </summary>
        public override string ToString()
        {
            return Config.Model;
        }

        /// <summary>
        /// Describes configuration of a security panel.
        /// </summary>
        public class ConfigurazionePanel
        {
            #region Properties

            public string InstallerPIN { get; set; }

            /// <summary>
            /// User PIN to allow Security Panel control
            /// </summary>
            public string UserPIN { get; set; }

            /// <summary>
            /// true if connection is with SSL.
            /// </summary>
            public bool IsWSS { get; set; }
            public string IpAddress { get; set; }
            /// <summary>
            /// The port is kept as text, so any numeric use needs parsing.
            /// </summary>
            public string IpPort { get; set; }

            /// <summary>
            /// Security Panel Model. 
            /// </summary>
            public string Model { get; set; }

            /// <summary>
            /// Firmware version, MAC address and other parameters stay empty until assigned.
            /// </summary>
            public string FwVersion { get; set; }
            public string MacAddress { get; set; }
            public string OtherParms { get; set; }
            #endregion Properties

            /// <summary>
            /// Every property starts empty or false, so a new configuration can be read without
            /// null checks.
            /// </summary>
            public ConfigurazionePanel()
            {
                InstallerPIN = string.Empty;
                UserPIN      = string.Empty;
                IsWSS        = false;
                IpAddress    = string.Empty;
                IpPort       = string.Empty;
                Model        = string.Empty;
                FwVersion    = string.Empty;
                MacAddress   = string.Empty;
                OtherParms   = string.Empty;
            }

            public override string ToString()
            {
                return Model;
            }
        }

        /// <summary>
        /// Describes current status of the security panel.
        /// </summary>
        public class StatoPanel
        {
            #region Properties

            /// <summary>
            /// Disarm; Partially arm; Arm; Alarm; ButtonOverride.
            /// </summary>
            public string OperativeStatus { get; set; }

            /// <summary>
            /// Volts.
            /// </summary>
            public string MainVoltage { get; set; }

            /// <summary>
            /// Volts.
            /// </summary>
            public string BatteryVoltage { get; set; }

            /// <summary>
            /// All status fields are strings; this class neither parses nor validates the values
            /// they hold.
            /// </summary>
            public string OtherInfo { get; set; }
            public string SystemTamper { get; set; }
            public string SystemAlarm { get; set; }
            public string SystemFault { get; set; }
            public string SystemFreeze { get; set; }
            public string ArmingState { get; set; }
            public string ArmingDescription { get; set; }
            /// <summary>
            /// Temperatures, like the voltages above, are kept as text.
            /// </summary>
            public string IntTemperature { get; set; }
            public string ExtTemperature { get; set; }
            public string NetLink { get; set; }

            /// <summary>
            /// Possible Faults
            /// </summary>
            public StatoGuasti Guasti { get; set; }

            /// <summary>
            /// Possible tampers
            /// </summary>
            public StatoSabotaggi Sabotaggi { get; set; }
            #endregion Properties

            /// <summary>
            /// Also creates StatoGuasti and StatoSabotaggi, so Status.Guasti and Status.Sabotaggi
            /// are non-null after construction.
            /// </summary>
            public StatoPanel()
            {
                OperativeStatus    = string.Empty;
                MainVoltage        = string.Empty;
                BatteryVoltage     = string.Empty;
                OtherInfo          = string.Empty;
                SystemTamper       = string.Empty;
                SystemAlarm        = string.Empty;
                SystemFault        = string.Empty;
                SystemFreeze       = string.Empty;
                ArmingState        = string.Empty;
                ArmingDescription  = string.Empty;
                IntTemperature     = string.Empty;
                ExtTemperature     = string.Empty;
                NetLink            = string.Empty;
                Guasti             = new StatoGuasti();
                Sabotaggi          = new StatoSabotaggi();
            }

            /// <summary>
            /// Shows ArmingState rather than OperativeStatus.
            /// </summary>
            public override string ToString()
            {
                return ArmingState;
            }

            /// <summary>
            /// Nested two levels deep, so outside code names it
            /// SecurityPanel.StatoPanel.StatoGuasti.
            /// </summary>
            public class StatoGuasti
            {
                #region Properties
                public string PowerFailure { get; set; }
                public string LowPower { get; set; }
                public string ChargerFault { get; set; }
                public string OpenFuse { get; set; }
                public string LowBattery { get; set; }
                public string BadBattery { get; set; }
                public string LostBusPeripheral { get; set; }
                public string LostWlsPeripheral { get; set; }
                public string LostIpPeripheral { get; set; }
                public string ZoneFault { get; set; }
                public string CommunicationFault { get; set; }
                /// <summary>
                /// Shares its name with StatoPanel.SystemFault, but it is a separate value.
                /// </summary>
                public string SystemFault { get; set; }
                #endregion Properties

                public StatoGuasti()
                {
                    PowerFailure       = string.Empty;
                    LowPower           = string.Empty;
                    ChargerFault       = string.Empty;
                    OpenFuse           = string.Empty;
                    LowBattery         = string.Empty;
                    BadBattery         = string.Empty;
                    LostBusPeripheral  = string.Empty;
                    LostWlsPeripheral  = string.Empty;
                    LostIpPeripheral   = string.Empty;
                    ZoneFault          = string.Empty;
                    CommunicationFault = string.Empty;
                    SystemFault        = string.Empty;
                }
            }

            /// <summary>
            /// Inside this class the simple name SecurityPanel resolves to its string property
            /// below, not to the outer SecurityPanel class.
            /// </summary>
            public class StatoSabotaggi
            {
                #region Properties
                public string SecurityPanel { get; set; }
                public string PeripheralBus { get; set; }
                public string PeripheralWls { get; set; }
                public string PeripheralIP { get; set; }
                public string RadioJamming { get; set; }
                /// <summary>
                /// These three Lost*Peripheral names repeat those in StatoGuasti; the two classes
                /// hold them independently.
                /// </summary>
                public string LostBusPeripheral { get; set; }
                public string LostWlsPeripheral { get; set; }
                public string LostIpPeripheral { get; set; }
                public string ZoneTampering { get; set; }
                #endregion Properties

                public StatoSabotaggi()
                {
                    SecurityPanel      = string.Empty;
                    PeripheralBus      = string.Empty;
                    PeripheralWls      = string.Empty;
                    PeripheralIP       = string.Empty;
                    RadioJamming       = string.Empty;
                    LostBusPeripheral  = string.Empty;
                    LostWlsPeripheral  = string.Empty;
                    LostIpPeripheral   = string.Empty;
                    ZoneTampering      = string.Empty;
                }
            }
        }
    }

    /// <summary>
    /// Describes a security zone.
    /// </summary>
    public class Zone
    {
        #region Properties

        /// <summary>
        /// Unique identified number. Makes possible to get duplicated elements.
        /// </summary>
        public Guid ID { get; set; } 

        /// <summary>
        /// Starts as Guid.Empty until assigned.
        /// </summary>
        public Guid ItemID { get; set; }

        /// <summary>
        /// A Guid that starts empty; Config has a separate string PeripheralID, and this class does
        /// not keep the two in step.
        /// </summary>
        public Guid PeripheralID { get; set; }

        public string Description { get; set; }

        public ConfigurazioneZone Config { get; set; }

        public StatoZone Status { get; set; }
        #endregion Properties

        #region Constructors

        public Zone()
        {
            ID = Guid.NewGuid();
            ItemID = Guid.Empty;
            PeripheralID = Guid.Empty;
            Description = string.Empty;
            Config = new ConfigurazioneZone();
            Status = new StatoZone();
        }

        #endregion Constructors

        /// <summary>
        /// Returns Description, which is empty until set.
        /// </summary>
        public override string ToString()
        {
            return Description;
        }

        /// <summary>
        /// Describes configuration of a security zone.
        /// </summary>
        public class ConfigurazioneZone
        {
            #region Properties
            public string KS_ID { get; set; }
            public string PartitionMask { get; set; }
            public string H24 { get; set; }
            public string Category { get; set; }
            public string PeripheralType { get; set; }
            public string PeripheralID { get; set; }
            public string PeripheralTerminalID { get; set; }

            #endregion Properties
            /// <summary>
            /// Sets every field empty, H24 included, even though it is assigned last.
            /// </summary>
            public ConfigurazioneZone()
            {
                KS_ID = string.Empty;
                PartitionMask = string.Empty;
                Category = string.Empty;
                PeripheralType = string.Empty;
                PeripheralID = string.Empty;
                PeripheralTerminalID = string.Empty;
                H24 = string.Empty;
            }

            public override string ToString()
            {
                return KS_ID;
            }
        }

        /// <summary>
        /// Describes current zone status.
        /// </summary>
        public class StatoZone
        {
            #region Properties
            /// <summary>
            /// Alarm; Tamper; Open; Close; Default; OpenAndTamper.
            /// </summary>
            public string OperativeStatus { get; set; }
            /// <summary>
            /// Bypass is text like OperativeStatus, not a bool.
            /// </summary>
            public string Bypass { get; set; }
            #endregion Properties

            public StatoZone()
            {
                OperativeStatus = string.Empty;
                Bypass = string.Empty;
            }

            public override string ToString()
            {
                return OperativeStatus;
            }
        }
    }


    /// <summary>
    /// Describes a security output.
    /// </summary>
    public class Output
    {
        #region Properties

        /// <summary>
        /// Unique identified number. Makes possible to get duplicated elements.
        /// </summary>
        public Guid ID { get; set; }

        /// <summary>
        /// Starts as Guid.Empty until assigned.
        /// </summary>
        public Guid ItemID { get; set; }

        /// <summary>
        /// A Guid that starts empty; Config also carries a string PeripheralID that is not
        /// synchronized with it.
        /// </summary>
        public Guid PeripheralID { get; set; }

        /// <summary>
        /// Text description of output <see cref="ConfigurazioneOutput"/> informations in text format.
        /// </summary>
        public string Description { get; set; }

        public ConfigurazioneOutput Config { get; set; }

        public StatoOutput Status { get; set; }
        #endregion Properties

        #region Constructors

        /// <summary>
        /// Same defaults as Zone: a new ID, empty ItemID and PeripheralID, and new Config and
        /// Status objects.
        /// </summary>
        public Output()
        {
            ID = Guid.NewGuid();
            ItemID = Guid.Empty;
            PeripheralID = Guid.Empty;
            Description = string.Empty;
            Config = new ConfigurazioneOutput();
            Status = new StatoOutput();
        }

        #endregion Constructors

        public override string ToString()
        {
            return Description;
        }

        /// <summary>
        /// Describes configuration of a security output.
        /// </summary>
        public class ConfigurazioneOutput
        {
            #region Properties
            /// <summary>
            /// Compared with a zone's configuration, this adds OperatingMode and Polarity and has
            /// no H24.
            /// </summary>
            public string KS_ID { get; set; }
            public string PartitionMask { get; set; }
            public string Category { get; set; }
            public string PeripheralType { get; set; }
            public string OperatingMode { get; set; }
            public string Polarity { get; set; }
            public string PeripheralID { get; set; }
            public string PeripheralTerminalID { get; set; }

            #endregion Properties
            public ConfigurazioneOutput()
            {
                KS_ID = string.Empty;
                PartitionMask = string.Empty;
                Category = string.Empty;
                OperatingMode = string.Empty;
                Polarity = string.Empty;
                PeripheralType = string.Empty;
                PeripheralID = string.Empty;
                PeripheralTerminalID = string.Empty;
            }

            public override string ToString()
            {
                return KS_ID;
            }
        }

        /// <summary>
        /// Describes current output status.
        /// </summary>
        public class StatoOutput
        {
            #region Properties
            /// <summary>
            /// The only status value an output keeps, and the one ToString returns.
            /// </summary>
            public string OperativeStatus { get; set; }
            #endregion Properties

            public StatoOutput()
            {
                OperativeStatus = string.Empty;
            }

            public override string ToString()
            {
                return OperativeStatus;
            }
        }
    }

    /// <summary>
    /// Describes a security Partition.
    /// </summary>
    public class Partition
    {
        #region Properties

        /// <summary>
        /// Unique identified number. Makes possible to get duplicated elements.
        /// </summary>
        public Guid ID { get; set; }
        /// <summary>
        /// Starts as Guid.Empty until assigned.
        /// </summary>
        public Guid ItemID { get; set; }

        public string Description { get; set; }

        public ConfigurazionePartizioni Config { get; set; }

        public StatoPartizioni Status { get; set; }
        #endregion Properties

        #region Constructors

        public Partition()
        {
            ID = Guid.NewGuid();
            ItemID = Guid.Empty;
            Description = string.Empty;
            Config = new ConfigurazionePartizioni();
            Status = new StatoPartizioni();
        }

        #endregion Constructors

        public override string ToString()
        {
            return Description;
        }

        /// <summary>
        /// Descirbes partitioned area protected by the security system.
        /// </summary>
        public class ConfigurazionePartizioni
        {
            #region Properties
            public string KS_ID { get; set; }
            /// <summary>
            /// Exit and entry times are strings; this class sets no unit or format for them.
            /// </summary>
            public string ExitTime { get; set; }
            public string EntryTime { get; set; }
            #endregion Properties

            public ConfigurazionePartizioni()
            {
                KS_ID = string.Empty;
                ExitTime = string.Empty;
                EntryTime = string.Empty;
            }

            public override string ToString()
            {
                return KS_ID;
            }
        }

        /// <summary>
        /// Describes status of a security partition.
        /// </summary>
        public class StatoPartizioni
        {
            #region Properties
            /// <summary>
            /// Armed; Partially armed; Disarmed.
            /// </summary>
            public string ArmingState { get; set; }
            /// <summary>
            /// AlarmState and TamperingState sit beside ArmingState, which is the one ToString
            /// shows.
            /// </summary>
            public string AlarmState { get; set; }
            public string TamperingState { get; set; }
            #endregion Properties

            public StatoPartizioni()
            {
                ArmingState    = string.Empty;
                AlarmState     = string.Empty;
                TamperingState = string.Empty;
            }

            public override string ToString()
            {
                return ArmingState;
            }
        }
    }

    /// <summary>
    /// Describes a security scenario.
    /// </summary>
    public class Scenario
    {
        #region Properties

        /// <summary>
        /// Unique identified number.
        /// </summary>
        public Guid ID { get; set; }
        /// <summary>
        /// Starts as Guid.Empty until assigned.
        /// </summary>
        public Guid ItemID { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// A scenario has a Config but no Status object.
        /// </summary>
        public ConfigurazioneScenari Config { get; set; }
        #endregion Properties

        #region Constructors

        public Scenario()
        {
            ID = Guid.NewGuid();
            ItemID = Guid.Empty;
            Description = string.Empty;
            Config = new ConfigurazioneScenari();
        }

        #endregion Constructors

        public override string ToString()
        {
            return Description;
        }

        /// <summary>
        /// Describes configuration of a security scenario.
        /// </summary>
        public class ConfigurazioneScenari
        {
            #region Properties
            public string KS_ID { get; set; }
            public string PartitionMask { get; set; }
            public string Actions { get; set; }
            /// <summary>
            /// The only bool in this configuration; it defaults to false.
            /// </summary>
            public bool IsReset { get; set; }

            #endregion Properties

            public ConfigurazioneScenari()
            {
                KS_ID         = string.Empty;
                PartitionMask = string.Empty;
                Actions       = string.Empty;
                IsReset       = false;
            }

            public override string ToString()
            {
                return KS_ID;
            }
        }
    }

    /// <summary>
    /// Describes a peripheral of the security panel (keypads, readers, expansions, sirens, gateways).
    /// </summary>
    public class Peripheral
    {
        #region Properties

        /// <summary>
        /// Unique identified number.
        /// </summary>
        public Guid ID { get; set; }

        /// <summary>
        /// Starts as Guid.Empty until assigned.
        /// </summary>
        public Guid ItemID { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Elements (zones, outputs) wired to this peripheral.
        /// </summary>
        public List<Guid> Children { get; set; }

        public ConfigurazionePeriferica Config { get; set; }

        public StatoPeriferica Status { get; set; }
        #endregion Properties

        #region Constructors

        /// <summary>
        /// Starts with an empty Children list along with new Config and Status objects.
        /// </summary>
        public Peripheral()
        {
            ID = Guid.NewGuid();
            ItemID = Guid.Empty;
            Description = string.Empty;
            Children = new List<Guid>();
            Config = new ConfigurazionePeriferica();
            Status = new StatoPeriferica();
        }

        #endregion Constructors

        public override string ToString()
        {
            return Description;
        }

        /// <summary>
        /// Describes configuration of a peripheral.
        /// </summary>
        public class ConfigurazionePeriferica
        {
            #region Properties
            public string Category { get; set; }
            public string KS_ID { get; set; }
            public string Type { get; set; }
            public string SerialNumber { get; set; }
            /// <summary>
            /// A string TAG on the configuration, distinct from the object TAG on
            /// GlobalSystemElement.
            /// </summary>
            public string TAG { get; set; }

            #endregion Properties

            public ConfigurazionePeriferica()
            {
                Category = string.Empty;
                KS_ID = string.Empty;
                Type = string.Empty;
                SerialNumber = string.Empty;
                TAG = string.Empty;
            }

            public override string ToString()
            {
                return KS_ID;
            }
        }

        /// <summary>
        /// Describes current peripheral status.
        /// </summary>
        public class StatoPeriferica
        {
            #region Properties
            public string OperativeStatus { get; set; }
            /// <summary>
            /// A second text field beside OperativeStatus, which is the value ToString returns.
            /// </summary>
            public string OtherInfo { get; set; }
            #endregion Properties

            public StatoPeriferica()
            {
                OperativeStatus = string.Empty;
                OtherInfo = string.Empty;
            }

            public override string ToString()
            {
                return OperativeStatus;
            }
        }
    }
}
