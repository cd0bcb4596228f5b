/*
 * Manages one security panel over a request/reply WebSocket protocol and keeps the panel's zones,
 * outputs, partitions, scenarios and peripherals in CurrentSystem up to date. Every request goes
 * through SendMessageAsync. It connects on demand, reads exactly one reply message and waits up to
 * 5 seconds for ResponseReceived to fill the shared ReceivedMessageParameters. Command methods
 * wrap each request in Login and Logout. The Read...Program and UpdateStatus... methods turn the
 * replies into the element lists. A timer pings the host every 15 seconds and starts or stops a
 * Realtime session when reachability flips. Pushed changes, and the freeze state that FreezeStatus
 * finds, are queued by ChangesReceivedHandler and drained by the ProcessChanges task. Its handlers
 * update status, notify the comms and report managers and save the serialized system. All requests
 * share one socket and one reply dictionary, so two requests in flight at once would clear and
 * overwrite each other's reply.
 */
using CalroVan.Admin;
using CalroVan.Background;
using CalroVan.Client;
using CalroVan.Common;
using CalroVan.Extension;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using VideoOS.Platform;
using static CalroVan.KSDefinition;

namespace CalroVan.Protocol
{
    /// <summary>
    /// Each instance serves one SecuritySystem. It owns the request socket, the periodic connection
    /// timer and the change-consumer task started in the constructor, and Dispose is what stops the
    /// timer and ends that task.
    /// </summary>
    public class KS_WSOCK : IDisposable
    {
        #region Costanti

        /// <summary>
        /// Used as the path segment of HostURI, so every connection targets the same service path
        /// on the panel.
        /// </summary>
        private const string KS_SERVICE = "SoldabexWsock";
        /// <summary>
        /// Offered as the WebSocket subprotocol in InitClient.
        /// </summary>
        private const string KS_PROTOCOL = "KS_WSOCK";
        private const string Name = "KS_WSOCK";
        /// <summary>
        /// Top-level key whose value is the body dictionary of every reply; the result checks, the
        /// program and status reads and ChangesReceivedHandler all look inside it.
        /// </summary>
        internal const string PAYLOAD_NODE = "PAYLOAD";
        /// <summary>
        /// Key inside the payload; the value "OK" is the only one the read and login paths treat as
        /// success.
        /// </summary>
        internal const string RESULT_NODE = "RESULT";

        #endregion

        #region Enumerazioni

        /// <summary>
        /// Kept in ClientStatus. ConnectAsync and CheckConnectionState set Connected,
        /// DisconnectAsync sets Disconnected, and a failed connect, a receive WebSocketException or
        /// a lost ping sets Error.
        /// </summary>
        public enum ConnectionStatus
        {
            Connected,
            Disconnected,
            HostNotFound,
            Error
        }

        /// <summary>
        /// Login sets User or Installer from the reply's PAYLOAD_TYPE. An accepted logout,
        /// DisconnectAsync and a lost ping all put it back to NotLogged, and Login refuses to run
        /// unless it is NotLogged.
        /// </summary>
        public enum LoginStatus
        {
            NotLogged,
            User,
            Installer
        }

        /// <summary>
        /// Kind carried by StatusChangeEvent. Disarming is also raised for a zone's bypass, Error
        /// for an excluded zone, OUT for outputs turning on or off, and Lost for peripherals whose
        /// link status flips.
        /// </summary>
        public enum Events
        {
            Alarm,
            Tampering,
            Fault,
            Disarming,
            Freeze,
            OUT,
            Error,
            ConnectionChange,
            Lost
        }

        /// <summary>
        /// Tells the event receivers which kind of element raised a StatusChangeEvent: the panel
        /// itself, a zone, partition, output or peripheral.
        /// </summary>
        public enum EventsOrigin
        {
            SecurityPanel,
            Zone,
            Partition,
            Output,
            Peripheral,
            Other
        }

        #endregion

        #region Delegati

        /// <summary>
        /// Carries a whole parsed message into ChangesReceivedHandler. Only its PAYLOAD node is
        /// read, and Timestamp is a string of seconds since the Unix epoch that ProcessChanges
        /// converts, falling back to the current time when it is empty or not numeric.
        /// </summary>
        public class KS_MessageEventArgs : EventArgs
        {
            public Dictionary<string, object> MessageParameters { get; set; }
            public string Timestamp { get; set; }
        }

        /// <summary>
        /// Notification handed to the comms and report managers. Start is true when a condition
        /// begins and false when it ends. ID is the panel ID for elements, "NA" for panel-wide
        /// flags, and for peripheral Lost events the peripheral's XML snapshot taken before the
        /// update.
        /// </summary>
        public class StatusChangeEvent : EventArgs
        {
            public Guid System { get; set; }
            public EventsOrigin Element { get; set; }
            public string ID { get; set; }
            public Events Event { get; set; }
            public bool Start { get; set; }
            public DateTime Timestamp { get; set; }
        }

        /// <summary>
        /// One queued change: a single payload key with its value, plus the timestamp of the
        /// message it came from, so every key of one message shares that time.
        /// </summary>
        private class ChangesData
        {
            public KeyValuePair<string, object> Data { get; set; }
            public string Timestamp { get; set; }
        }

        /// <summary>
        /// StartRealtime adds ChangesReceivedHandler here and StopRealtime removes it, so pushed
        /// changes reach the queue only while a realtime session is active.
        /// </summary>
        public EventHandler<KS_MessageEventArgs> OnNewChangesReceived;
        /// <summary>
        /// The constructor attaches the report and comms managers' handlers and Dispose detaches
        /// them; the ProcessStatus... methods call those managers directly rather than raising this
        /// delegate.
        /// </summary>
        public EventHandler<StatusChangeEvent> OnStatusChangedEvent;

        #endregion

        // Oggetto "sistema" correlato alla Centrale
        public SecuritySystem CurrentSystem { get; set; }

        // Riferimento Centrale
        private VideoOS.Platform.Item CurrentItemCentrale { get; set; }

        /// <summary>
        /// Builds every outgoing message string, checks the CRC of replies and parses them into
        /// dictionaries; its ReceiverID follows HostID.
        /// </summary>
        private KsMessageManager myMessenger;

        /// <summary>
        /// A random identifier for this instance, given to the messenger when it is created.
        /// </summary>
        public Guid ClientID = Guid.NewGuid();
        private string _HostID = string.Empty;
        /// <summary>
        /// Created by StartRealtime and disposed by StopRealtime; ChangesReceivedHandler accepts
        /// changes only from this object or from this class itself.
        /// </summary>
        internal Realtime RealtimeReceiver;
        /// <summary>
        /// ResponseReceived sets this from the SENDER of every parsed reply, and the setter passes
        /// it to the messenger, so its ReceiverID always follows the panel that answered last.
        /// </summary>
        public string HostID
        {
            get => _HostID;
            internal set
            {
                _HostID = value;
                // Requires myMessenger to exist; the messenger is only created at the end of a
                // successful constructor.
                myMessenger.ReceiverID = value;
            }
        }
        /// <summary>
        /// Holds the configured port, or "443" or "80" when none is configured, as a string used
        /// directly in HostURI.
        /// </summary>
        public string HostIpAddress { get; internal set; }
        public string HostIpPort { get; internal set; }
        public bool IsSecureProtocol { get; internal set; }
        public Uri HostURI { get; internal set; }
        /// <summary>
        /// Result of the last ping made through Helper.IsOnline. CheckConnectionState compares it
        /// with the managed system's own IsOnLine flag, not with this property's earlier value.
        /// </summary>
        public bool IsOnline { get; internal set; }

        /// <summary>
        /// Session identifier from the ID_LOGIN field of an accepted LOGIN_RES. The read and
        /// command messages carry it, and logout sends it back.
        /// </summary>
        public string LoginID { get; internal set; } = string.Empty;
        public string UserPIN { get; internal set; } = string.Empty;
        public string InstallerPIN { get; internal set; } = string.Empty;
        /// <summary>
        /// Login sends nothing unless this is NotLogged, so a session left open makes the next
        /// Login return false.
        /// </summary>
        public LoginStatus StatusLogin { get; internal set; } = LoginStatus.NotLogged;
        public ConnectionStatus ClientStatus { get; internal set; } = ConnectionStatus.Disconnected;


        /// <summary>
        /// 524288 bytes. It sets the size of each ReceiveAsync chunk, the starting size of the
        /// reply stream and the buffer ResponseReceived copies into. A reply longer than this
        /// cannot be copied, so it is logged as an error and dropped.
        /// </summary>
        public int ReceiverBufferSize { get; set; } = 1024 * 512;

        // Websocket
        private ClientWebSocket myClient;
        /// <summary>
        /// Recreated with each new client. Its token bounds the receive task started per request,
        /// SendMessageAsync cancels it when no reply comes in time, and DisconnectAsync schedules
        /// its cancellation 2 seconds ahead.
        /// </summary>
        private CancellationTokenSource CTS;

        // Timer
        const long SCHEDULE_MILLISEC = 1000 * 15;
        /// <summary>
        /// Runs CheckConnectionState. The first tick comes after 100 ms, and each run stops the
        /// timer and restarts it with a 15-second interval, so ticks never overlap.
        /// </summary>
        private System.Timers.Timer PeriodicTimer = new System.Timers.Timer();

        // Ricezione Risposta
        private Dictionary<string, object> ReceivedMessageParameters = new Dictionary<string, object>();
        /// <summary>
        /// The command methods copy the reply payload into this dictionary and return this same
        /// instance each time. Its contents change at the next command, so a caller that keeps the
        /// result must copy it first.
        /// </summary>
        private Dictionary<string, object> ReceivedMessageResult = new Dictionary<string, object>();

        // Buffer di ricezione
        private readonly object _lockChangesQueue = new object();
        /// <summary>
        /// Fed by ChangesReceivedHandler and drained only by ProcessChanges; both sides take
        /// _lockChangesQueue around Enqueue and Dequeue.
        /// </summary>
        private Queue<ChangesData> ChangesQueue = new Queue<ChangesData>();

        // Salvataggio item richiesto
        private bool NeedUpdate;

        /// <summary>
        /// The 12 peripheral categories, read in this order by ReadAllPeripheralProgram and
        /// UpdateStatusAllPeripheral. Each name is prefixed with "PRG_" or "STATUS_" to form the
        /// payload key of the matching reply.
        /// </summary>
        private List<string> PeripheralCategoryList = new List<string>() { "BUS_UIS", "BUS_IOS", "BUS_SIRENS", "BUS_HAS", "BUS_LDM", "BUS_SENSORS", "WLS_SENSORS", "WLS_SIRENS", "WLS_IOS", "WLS_KEYPADS", "IP_UIS", "IP_GATEWAYS" };

        /// <summary>
        /// Costruttore della classe
        /// </summary>
        /// <param name="sistema">Oggetto "Sistema" correlato alla Centrale</param>
        public KS_WSOCK(SecuritySystem sistema)
        {
            // All connection and credential data come from the panel's Config, so a change to the
            // configuration only takes effect in a new instance.
            CurrentSystem = sistema;
            HostIpAddress = CurrentSystem.Centrale.Config.IpAddress;
            IsSecureProtocol = CurrentSystem.Centrale.Config.IsWSS;
            InstallerPIN = CurrentSystem.Centrale.Config.InstallerPIN;
            UserPIN = CurrentSystem.Centrale.Config.UserPIN;

            // Recupero dati correlati all'item
            CurrentItemCentrale = SecurityPanelItemManager.Instance.GetItems().Find(X => X.FQID.ObjectId.Equals(CurrentSystem.Centrale.ItemID));
            // When no platform item matches the configured ItemID, the constructor stops here. The
            // timer is then never started, myMessenger stays null and no consumer task runs.
            if (CurrentItemCentrale != null)
                Logger.Log(Logger.LogMsgType.Info, $"Start KS_WSOCK ({CurrentItemCentrale.Name})");
            else
            {
                Logger.Log(Logger.LogMsgType.Error, "Could Not Start KS_WSOCK for a null Security Panel");
                return;
            }

            // Inizializza dati di connessione
            HostIpPort = string.Empty;
            // An empty port is left as the empty string so the secure or plain default below
            // applies.
            if (!string.IsNullOrEmpty(CurrentSystem.Centrale.Config.IpPort))
                HostIpPort = CurrentSystem.Centrale.Config.IpPort;

            // A malformed host address makes the Uri constructor throw; the empty catch then
            // leaves HostURI null.
            try
            {
                // With no port configured, wss defaults to 443 and ws to 80. The service path
                // "/SoldabexWsock/" is fixed.
                if (IsSecureProtocol)
                {
                    if (HostIpPort.Equals(string.Empty))
                        HostIpPort = "443";
                    HostURI = new Uri(string.Format("wss://{0}:{1}/{2}/", HostIpAddress, HostIpPort, KS_SERVICE));
                }
                else
                {
                    if (HostIpPort.Equals(string.Empty))
                        HostIpPort = "80";
                    HostURI = new Uri(string.Format("ws://{0}:{1}/{2}/", HostIpAddress, HostIpPort, KS_SERVICE));
                }
            }
            catch (Exception) { }

            // Both managers are optional singletons; a manager that does not exist yet is simply
            // not attached.
            if (ReportManager.Instance != null)
                OnStatusChangedEvent += ReportManager.Instance.StatusChangedEvent;
            if (CommsManager.Instance != null)
                OnStatusChangedEvent += CommsManager.Instance.StatusChangedEvent;

            // Initial reachability. The first timer tick pings again and compares the result with
            // the shared flag of the managed system.
            IsOnline = Helper.IsOnline(HostIpAddress);

            // A short first interval makes the first connection check run almost at once;
            // CheckConnectionState then switches to SCHEDULE_MILLISEC.
            PeriodicTimer.Interval = 100;
            PeriodicTimer.Elapsed += CheckConnectionState;
            PeriodicTimer.Start();

            // Created after the timer starts. The first tick never sends a request, so nothing
            // touches the messenger before it exists.
            myMessenger = new KsMessageManager(ClientID);

            // Starts the single consumer of ChangesQueue. It keeps running until Dispose sets
            // IsDisposed.
            Task.Run(ProcessChanges);
        }

        /// <summary>
        /// Metodo di istanza del client Websocket
        /// </summary>
        private void InitClient()
        {
            // A ClientWebSocket can connect only once, so each connection attempt gets a new
            // socket and a new token source.
            CTS = new CancellationTokenSource();
            myClient = new ClientWebSocket();
            myClient.Options.AddSubProtocol(KS_PROTOCOL);
            // Sends the process's default credentials when the server asks for authentication
            // during the handshake.
            myClient.Options.UseDefaultCredentials = true;

            if (IsSecureProtocol)
            {
                // ServicePointManager is process-wide, so this validation callback replaces any
                // earlier one for the whole process and is set again on each secure connect.
                System.Net.ServicePointManager.ServerCertificateValidationCallback =
                    new RemoteCertificateValidationCallback(CheckCertificate.ValidateServerCertificate);
            }
        }

        /// <summary>
        /// Looks the panel item up again only to name it in the log, then runs the shared disposal
        /// logic.
        /// </summary>
        public void Dispose()
        {
            // The panel item may have been removed since construction; the log then names it a new
            // panel.
            var CurrentItem = SecurityPanelItemManager.Instance.GetItems().Find(X => X.FQID.ObjectId.Equals(CurrentSystem.Centrale.ItemID));
            if (CurrentItem != null)
                Logger.Log(Logger.LogMsgType.Info, $"Stop KS_WSOCK ({CurrentItem.Name})");
            else
                Logger.Log(Logger.LogMsgType.Info, "Stop KS_WSOCK [New Security Panel]");

            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Runs its body once, guarded by IsDisposed. The timer is stopped first so no connection
        /// check can restart the realtime session during teardown; then the realtime session,
        /// socket, token source and messenger are released. Setting IsDisposed ends the
        /// ProcessChanges loop at its next check.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    // The null-conditional calls allow disposal after a constructor that returned
                    // early.
                    PeriodicTimer?.Stop();
                    PeriodicTimer?.Dispose();

                    // A realtime session still running is ended with its handler.
                    StopRealtime();
                    
                    myClient?.Dispose();
                    CTS?.Dispose();

                    // The manager handlers are removed here, in the same way the constructor added
                    // them.
                    myMessenger?.Dispose();

                    if (ReportManager.Instance != null)
                        OnStatusChangedEvent -= ReportManager.Instance.StatusChangedEvent;
                    if (CommsManager.Instance != null)
                        OnStatusChangedEvent -= CommsManager.Instance.StatusChangedEvent;

                    IsOnline = false;
                }

                IsDisposed = true;
            }
        }

        #region TECH Commands

        /// <summary>
        /// Sends a login with the installer or user PIN and parses the single reply. Success needs
        /// CMD "LOGIN_RES" and a payload RESULT of "OK"; the role then comes from the top-level
        /// PAYLOAD_TYPE and the session from ID_LOGIN. Any missing key or wrong type is caught and
        /// counted as failure.
        /// </summary>
        public async Task<bool> Login(bool installer)
        {
            // Returns false without sending when a session already exists, so callers cannot tell
            // an open session from a refused login.
            if (StatusLogin != LoginStatus.NotLogged)
                return false;

            if (installer == true)
                await SendMessageAsync(myMessenger.LoginMessage("INSTALLER", InstallerPIN));
            else
                await SendMessageAsync(myMessenger.LoginMessage("USER", UserPIN));

            // An empty dictionary means no reply was parsed: the connect or send failed, the CRC
            // check failed, or 5 seconds passed.
            if (ReceivedMessageParameters.Count > 0)
            {
                try
                {
                    if (!ReceivedMessageParameters["CMD"].Equals("LOGIN_RES"))
                        return false;

                    // The payload is expected to be a nested dictionary; if it is not, the cast
                    // throws into the catch below.
                    if (((Dictionary<string, object>)ReceivedMessageParameters[PAYLOAD_NODE])[RESULT_NODE].Equals("OK"))
                    {
                        // PAYLOAD_TYPE sits at the top level of the message, not inside the
                        // payload.
                        StatusLogin = ReceivedMessageParameters["PAYLOAD_TYPE"].Equals("INSTALLER") ? LoginStatus.Installer : LoginStatus.User;
                        LoginID = ((Dictionary<string, object>)ReceivedMessageParameters[PAYLOAD_NODE])["ID_LOGIN"].ToString();

                        return true;
                    }
                    else
                    {
                        // A refused login logs the panel's RESULT_DETAIL and leaves StatusLogin at
                        // NotLogged.
                        Logger.Log(Logger.LogMsgType.Info, $"Login Rifiutato: {((Dictionary<string, object>)ReceivedMessageParameters[PAYLOAD_NODE])["RESULT_DETAIL"].ToString()}");
                        return false;
                    }
                }
                catch (Exception Ex)
                {
                    Logger.Log(Logger.LogMsgType.Error, $"Error Parsing Received Login Answer: {Ex.Message}");
                    return false;
                }
            }
            else
                return false;
        }

        /// <summary>
        /// Always closes the socket after the logout attempt, so every Login/Logout pair uses its
        /// own connection and the next request reconnects.
        /// </summary>
        public async Task<bool> Logout()
        {
            // The logout message has to go out before the socket is closed, because LoggedOut
            // sends it on the current connection.
            bool retCode = LoggedOut();

            // DisconnectAsync also resets StatusLogin when the socket was open, even if the panel
            // refused the logout.
            await DisconnectAsync();

            return retCode;
        }

        /// <summary>
        /// Sends the logout for the current role and LoginID and blocks until the reply is in. It
        /// returns true only for a LOGOUT_RES whose payload RESULT is "OK".
        /// </summary>
        private bool LoggedOut()
        {
            // Nothing is sent when no session exists.
            if (StatusLogin == LoginStatus.NotLogged)
                return false;

            // Blocks on the asynchronous send, so the reply is parsed before it is inspected
            // below.
            if (StatusLogin == LoginStatus.Installer)
                SendMessageAsync(myMessenger.LogoutMessage("INSTALLER", LoginID)).Wait();
            else
                SendMessageAsync(myMessenger.LogoutMessage("USER", LoginID)).Wait();

            if (ReceivedMessageParameters.Count > 0)
            {
                try
                {
                    // A reply to some other command, or a reply with no CMD, fails the logout
                    // without changing StatusLogin.
                    if (!ReceivedMessageParameters["CMD"].Equals("LOGOUT_RES"))
                        return false;

                    if (((Dictionary<string, object>)ReceivedMessageParameters[PAYLOAD_NODE])[RESULT_NODE].Equals("OK"))
                    {
                        StatusLogin = LoginStatus.NotLogged;
                        return true;
                    }
                    else
                    {
                        Logger.Log(Logger.LogMsgType.Info, $"Logout Rifiutato: {((Dictionary<string, object>)ReceivedMessageParameters[PAYLOAD_NODE])["RESULT_DETAIL"].ToString()}");
                        return false;
                    }
                }
                catch (Exception Ex)
                {
                    Logger.Log(Logger.LogMsgType.Error, $"Error Parsing Received Logout Answer: {Ex.Message}");
                    return false;
                }
            }
            else
                return false;
        }

        /// <summary>
        /// Each read wrapper returns the shared ReceivedMessageParameters object itself. It is
        /// empty when no reply arrived, and the next send clears it in place, so callers read it
        /// before sending again.
        /// </summary>
        public async Task<Dictionary<string, object>> SystemVersion()
        {
            await SendMessageAsync(myMessenger.SystemVersionMessage());
            return ReceivedMessageParameters;
        }

        /// <summary>
        /// Carries LoginID, so it is expected to run inside a session opened by Login.
        /// </summary>
        public async Task<Dictionary<string, object>> ReadStatusAll()
        {
            await SendMessageAsync(myMessenger.ReadAllStatusMessage(LoginID));
            return ReceivedMessageParameters;
        }

        /// <summary>
        /// Category is one of the peripheral section names, or a panel section such as "PANEL" or
        /// "SYSTEM" passed through ReadPeripheralStatus.
        /// </summary>
        public async Task<Dictionary<string, object>> ReadStatusPeripheral(string Category)
        {
            await SendMessageAsync(myMessenger.ReadStatusPeripheralMessage(LoginID, Category));
            return ReceivedMessageParameters;
        }

        /// <summary>
        /// The reply is expected to carry the program under the key "PRG_" followed by Category.
        /// </summary>
        public async Task<Dictionary<string, object>> ReadProgramPeripheral(string Category)
        {
            await SendMessageAsync(myMessenger.ReadProgramPeripheralMessage(LoginID, Category));
            return ReceivedMessageParameters;
        }

        public async Task<Dictionary<string, object>> ReadPrgZones()
        {
            await SendMessageAsync(myMessenger.ReadPrgZonesMessage(LoginID));
            return ReceivedMessageParameters;
        }

        public async Task<Dictionary<string, object>> ReadStatusZones()
        {
            await SendMessageAsync(myMessenger.ReadStatusZonesMessage(LoginID));
            return ReceivedMessageParameters;
        }

        public async Task<Dictionary<string, object>> ReadPrgOutputs()
        {
            await SendMessageAsync(myMessenger.ReadPrgOutputsMessage(LoginID));
            return ReceivedMessageParameters;
        }

        public async Task<Dictionary<string, object>> ReadStatusOutputs()
        {
            await SendMessageAsync(myMessenger.ReadStatusOutputsMessage(LoginID));
            return ReceivedMessageParameters;
        }

        public async Task<Dictionary<string, object>> ReadPrgPartitions()
        {
            await SendMessageAsync(myMessenger.ReadPrgPartitionsMessage(LoginID));
            return ReceivedMessageParameters;
        }

        public async Task<Dictionary<string, object>> ReadStatusPartitions()
        {
            await SendMessageAsync(myMessenger.ReadStatusPartitionsMessage(LoginID));
            return ReceivedMessageParameters;
        }

        public async Task<Dictionary<string, object>> ReadPrgScenarios()
        {
            await SendMessageAsync(myMessenger.ReadPrgScenariosMessage(LoginID));
            return ReceivedMessageParameters;
        }

        #endregion

        #region USER/INSTALLER Command

        /// <summary>
        /// Opens an installer session and asks for the freeze state. It copies the reply payload
        /// into ReceivedMessageResult and, if STATE differs from the stored state, queues the reply
        /// through ChangesReceivedHandler. It then logs out and returns the copy.
        /// </summary>
        public async Task<Dictionary<string, object>> FreezeStatus()
        {
            // The returned bool is not read; the request below is sent with whatever LoginID is
            // current.
            await Login(installer: true);
            await SendMessageAsync(myMessenger.StatusFreezeMessage(LoginID, InstallerPIN));

            ReceivedMessageResult.Clear();
            try
            {
                // The copy is needed because Logout sends another message, and that send clears
                // ReceivedMessageParameters in place. A missing or non-dictionary payload leaves
                // the result empty.
                foreach (KeyValuePair<string, object> p in (Dictionary<string, object>)ReceivedMessageParameters[PAYLOAD_NODE])
                    ReceivedMessageResult.Add(p.Key, p.Value);
            }
            catch (Exception) { }

            // SystemFreeze is stored as "" when the state is "OFF". A reply with STATE "OFF"
            // therefore always differs and is queued, and ProcessStatusSystem turns it back into
            // "" and raises no event because nothing changed. Any other state that differs is
            // queued and raises a Freeze event.
            try
            {
                // Generazione comando SOURCE state per Realtime
                if (!CurrentSystem.Centrale.Status.SystemFreeze.Equals((string)((Dictionary<string, object>)ReceivedMessageParameters[PAYLOAD_NODE])["STATE"]))
                {
                    string Timestamp = string.Empty;
                    if (ReceivedMessageParameters.ContainsKey("TIMESTAMP")) Timestamp = (string)ReceivedMessageParameters["TIMESTAMP"];
                    // Passing this as sender gets past ChangesReceivedHandler's check, which also
                    // accepts the realtime receiver.
                    ChangesReceivedHandler(this, new KS_MessageEventArgs() { MessageParameters = ReceivedMessageParameters, Timestamp = Timestamp });
                }
            }
            catch (Exception) { }

            // The result copy survives the logout's send.
            await Logout();
            return ReceivedMessageResult;
        }

        /// <summary>
        /// Same Login, send, copy and Logout sequence as FreezeStatus, but the reply is only
        /// returned and nothing is queued for the consumer.
        /// </summary>
        public async Task<Dictionary<string, object>> FreezeCommand(string Command)
        {
            // Freeze commands use the installer role and the installer PIN; the zone, output,
            // partition and clear commands below use the user role.
            await Login(installer: true);
            await SendMessageAsync(myMessenger.CommandFreezeMessage(Command, LoginID, InstallerPIN));

            ReceivedMessageResult.Clear();
            try
            {
                foreach (KeyValuePair<string, object> p in (Dictionary<string, object>)ReceivedMessageParameters[PAYLOAD_NODE])
                    ReceivedMessageResult.Add(p.Key, p.Value);
            }
            catch (Exception) { }

            await Logout();
            return ReceivedMessageResult;
        }

        /// <summary>
        /// Opens a user session, sends the command with the user PIN and returns a copy of the
        /// reply payload taken before Logout clears the shared reply.
        /// </summary>
        public async Task<Dictionary<string, object>> ClearAlarms(string ID)
        {
            await Login(installer: false);
            await SendMessageAsync(myMessenger.ClearAlarmsMessage(LoginID, UserPIN));

            ReceivedMessageResult.Clear();
            try
            {
                foreach (KeyValuePair<string, object> p in (Dictionary<string, object>)ReceivedMessageParameters[PAYLOAD_NODE])
                    ReceivedMessageResult.Add(p.Key, p.Value);
            }
            catch (Exception) { }

            await Logout();
            return ReceivedMessageResult;
        }

        /// <summary>
        /// Same user-session sequence as ClearAlarms, with the clear-faults message.
        /// </summary>
        public async Task<Dictionary<string, object>> ClearFaults(string ID)
        {
            await Login(installer: false);
            await SendMessageAsync(myMessenger.ClearFaultsMessage(LoginID, UserPIN));

            ReceivedMessageResult.Clear();
            try
            {
                foreach (KeyValuePair<string, object> p in (Dictionary<string, object>)ReceivedMessageParameters[PAYLOAD_NODE])
                    ReceivedMessageResult.Add(p.Key, p.Value);
            }
            catch (Exception) { }

            await Logout();
            return ReceivedMessageResult;
        }

        /// <summary>
        /// Same user-session sequence as ClearAlarms, with the clear-communications message.
        /// </summary>
        public async Task<Dictionary<string, object>> ClearCommunications(string ID)
        {
            await Login(installer: false);
            await SendMessageAsync(myMessenger.ClearCommunicationsMessage(LoginID, UserPIN));

            ReceivedMessageResult.Clear();
            try
            {
                foreach (KeyValuePair<string, object> p in (Dictionary<string, object>)ReceivedMessageParameters[PAYLOAD_NODE])
                    ReceivedMessageResult.Add(p.Key, p.Value);
            }
            catch (Exception) { }

            await Logout();
            return ReceivedMessageResult;
        }

        /// <summary>
        /// Sends Command for the zone with this panel ID inside a user session and returns the
        /// copied reply payload.
        /// </summary>
        public async Task<Dictionary<string, object>> CommandZone(string ID, string Command)
        {
            await Login(installer: false);
            await SendMessageAsync(myMessenger.CommandZoneMessage(ID, Command, LoginID, UserPIN));

            ReceivedMessageResult.Clear();
            try
            {
                foreach (KeyValuePair<string, object> p in (Dictionary<string, object>)ReceivedMessageParameters[PAYLOAD_NODE])
                    ReceivedMessageResult.Add(p.Key, p.Value);
            }
            catch (Exception) { }

            await Logout();
            return ReceivedMessageResult;
        }

        /// <summary>
        /// Sends Command for the output with this panel ID inside a user session and returns the
        /// copied reply payload.
        /// </summary>
        public async Task<Dictionary<string, object>> CommandOutput(string ID, string Command)
        {
            await Login(installer: false);
            await SendMessageAsync(myMessenger.CommandOutputMessage(ID, Command, LoginID, UserPIN));

            ReceivedMessageResult.Clear();
            try
            {
                foreach (KeyValuePair<string, object> p in (Dictionary<string, object>)ReceivedMessageParameters[PAYLOAD_NODE])
                    ReceivedMessageResult.Add(p.Key, p.Value);
            }
            catch (Exception) { }

            await Logout();
            return ReceivedMessageResult;
        }

        /// <summary>
        /// Sends Command for the partition with this panel ID inside a user session and returns the
        /// copied reply payload.
        /// </summary>
        public async Task<Dictionary<string, object>> CommandPartition(string ID, string Command)
        {
            await Login(installer: false);
            await SendMessageAsync(myMessenger.CommandPartitionMessage(ID, Command, LoginID, UserPIN));

            ReceivedMessageResult.Clear();
            try
            {
                foreach (KeyValuePair<string, object> p in (Dictionary<string, object>)ReceivedMessageParameters[PAYLOAD_NODE])
                    ReceivedMessageResult.Add(p.Key, p.Value);
            }
            catch (Exception) { }

            await Logout();
            return ReceivedMessageResult;
        }

        /// <summary>
        /// Triggers the scenario with this panel ID inside a user session and returns the copied
        /// reply payload.
        /// </summary>
        public async Task<Dictionary<string, object>> CommandScenario(string ID)
        {
            await Login(installer: false);
            await SendMessageAsync(myMessenger.CommandScenarioMessage(ID, LoginID, UserPIN));

            ReceivedMessageResult.Clear();
            try
            {
                foreach (KeyValuePair<string, object> p in (Dictionary<string, object>)ReceivedMessageParameters[PAYLOAD_NODE])
                    ReceivedMessageResult.Add(p.Key, p.Value);
            }
            catch (Exception) { }

            await Logout();
            return ReceivedMessageResult;
        }

        #endregion

        #region Programs Read

        /// <summary>
        /// Lettura informazioni di Centrale
        /// </summary>
        /// <returns>bool: operazione andata a buon fine</returns>
        public bool ReadSystemInfo()
        {
            // The blocking read pattern below recurs in every synchronous reader: run the async
            // request on the thread pool, wait for it, then read the captured result.
            Dictionary<string, object> answer;
            answer = null;
            // Task.Run keeps the awaits inside off the caller's synchronization context, so Wait
            // blocks only on pool work.
            Task.Run(async () => { answer = await SystemVersion(); }).Wait();

            // Null is checked for safety; in practice an empty dictionary is what marks no reply.
            if (answer == null || answer.Count == 0)
                return false;

            try
            {
                // Any missing key or non-string value throws and returns false, but the fields
                // assigned before the failing line keep their new values.
                Dictionary<string, object> updt = (Dictionary<string, object>)answer[PAYLOAD_NODE];

                CurrentSystem.Centrale.Config.Model = (string)updt["MODEL"];
                CurrentSystem.Centrale.Config.MacAddress = (string)updt["MAC"];
                // Five version fields are packed into one string, for example BOOT "b", IP "i", FS
                // "f", SSL "s" and OS "o" become BOOT: "b", IP: "i", FS: "f", SSL: "s", OS: "o".
                CurrentSystem.Centrale.Config.OtherParms = string.Format("BOOT: \"{0}\", IP: \"{1}\", FS: \"{2}\", SSL: \"{3}\", OS: \"{4}\"", (string)updt["BOOT"], (string)updt["IP"], (string)updt["FS"], (string)updt["SSL"], (string)updt["OS"]);
                // The firmware version is nested one level deeper, under VER_LITE.
                CurrentSystem.Centrale.Config.FwVersion = (string)((Dictionary<string, object>)updt["VER_LITE"])["FW"];
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lettura di tutti i Programmi per tutti gli Item
        /// </summary>
        /// <returns>void</returns>
        public void ReadAllPrograms()
        {
            // Zones and outputs are read before peripherals. Their Fill methods try to link
            // elements to peripherals, and FillPeripheralList rebuilds the peripheral list and
            // links again at the end, so the final links come from the freshly read peripherals.
            ReadZonesProgram();
            ReadOutputsProgram();
            ReadPartitionsProgram();
            ReadScenariosProgram();
            ReadAllPeripheralProgram();
        }

        /// <summary>
        /// Lettura Programma Zone
        /// </summary>
        /// <returns>Oggetto Payload</returns>
        public Dictionary<string, object>[] ReadZonesProgram()
        {
            // Returns null on an empty reply, a result other than "OK", an empty PRG_ZONES or any
            // exception. Otherwise it merges the array into CurrentSystem.ElencoZone and returns
            // the same array.
            Dictionary<string, object> answer = null;
            try
            {
                answer = null;
                // Sends with the current LoginID and does not log in by itself.
                Task.Run(async () => { answer = await ReadPrgZones(); }).Wait();

                if (answer == null || answer.Count == 0)
                    return null;

                Dictionary<string, object> updt = (Dictionary<string, object>)answer[PAYLOAD_NODE];
                // A missing RESULT key throws into the catch and is logged there as a read error.
                if (!updt[RESULT_NODE].Equals("OK")) return null;

                // The panel sends an empty string instead of an array when there are no zones; an
                // array's ToString is never empty, so only the empty-string case is rejected here.
                if (!string.IsNullOrEmpty(updt["PRG_ZONES"].ToString()))
                {
                    // The cast expects the messenger to deliver JSON arrays as Dictionary<string,
                    // object>[]; any other shape throws and is logged.
                    FillZoneList((Dictionary<string, object>[])updt["PRG_ZONES"]);
                    return (Dictionary<string, object>[])updt["PRG_ZONES"];
                }
                else
                    return null;
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Error Reading Zones Config: {Ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Merges the panel's zone program into the existing list by KS_ID. Matching zones are
        /// updated in place, new IDs get new Zone objects, and every zone not touched in this pass
        /// is removed. A null or empty array returns at once, so it never clears the list.
        /// </summary>
        private void FillZoneList(Dictionary<string, object>[] _zones)
        {
            if (_zones == null || _zones.Length == 0) return;

            bool addElement;
            // Collects the internal IDs of zones touched in this pass; whatever is left out of it
            // is deleted below.
            List<Guid> Update = new List<Guid>();

            foreach (Dictionary<string, object> zone in _zones)
            {
                addElement = false;
                try
                {
                    // Lookup is by the panel ID, so a zone keeps its internal ID and platform item
                    // link across re-reads.
                    Common.Zone Element = CurrentSystem.ElencoZone.Find(X => X.Config.KS_ID.Equals((string)zone["ID"]));
                    // A zone not seen before is only added after all fields parsed, so a
                    // half-filled zone never enters the list.
                    if (Element == null)
                    {
                        Element = new Common.Zone();
                        addElement = true;
                    }

                    // Any missing key or wrong type from here on skips this entry. An existing
                    // zone is then left out of Update and deleted below, and a new one is
                    // discarded.
                    Element.Description = (string)zone["DES"];
                    Element.Config.KS_ID = (string)zone["ID"];
                    // "ALL" becomes the decimal text of 0xFFFF, "65535"; any other value is parsed
                    // as hex, so "0003" becomes "3" and "0A" becomes "10". Text that is not hex
                    // throws and skips the entry.
                    Element.Config.PartitionMask = ((string)zone["PRT"]) == "ALL" ? Convert.ToInt32("FFFF", 16).ToString() : Convert.ToInt32((string)zone["PRT"], 16).ToString();
                    Element.Config.H24 = (string)zone["24H"];
                    Element.Config.Category = (string)zone["CAT"];
                    // TER is a nested object naming the peripheral type, peripheral ID and
                    // terminal the zone is wired to; LinkPeripheralList matches on the first two.
                    var PeriferInfo = ((Dictionary<string, object>)zone["TER"]);
                    Element.Config.PeripheralType = (string)PeriferInfo["TYP"];
                    Element.Config.PeripheralID = (string)PeriferInfo["PID"];
                    Element.Config.PeripheralTerminalID = (string)PeriferInfo["TID"];

                    // Recorded before the add so both new and updated zones survive the deletion
                    // pass.
                    Update.Add(Element.ID);
                    if
 (addElement) CurrentSystem.ElencoZone.Add(Element);
                }
                catch (Exception Ex) { string msg = Ex.Message; }  // Zona non ancora rinominata
            }

            // Deletion is done in a second loop because removing from a List while it is being
            // enumerated throws.
            List<Common.Zone> listToBeDeleted = new List<Common.Zone>();
            foreach (Common.Zone z in CurrentSystem.ElencoZone)
            {
                if (!Update.Contains(z.ID))
                    listToBeDeleted.Add(z);
            }
            foreach (Common.Zone z in listToBeDeleted)
            {
                CurrentSystem.ElencoZone.Remove(z);
            }

            // Links only when the peripheral, zone and output lists all have entries.
            LinkPeripheralList();
        }

        /// <summary>
        /// Lettura Programma Uscite
        /// </summary>
        /// <returns>Oggetto Payload</returns>
        public Dictionary<string, object>[] ReadOutputsProgram()
        {
            // Same pattern as ReadZonesProgram for outputs, with PRG_OUTPUTS as the payload key.
            Dictionary<string, object> answer = null;
            try
            {
                answer = null;
                Task.Run(async () => { answer = await ReadPrgOutputs(); }).Wait();

                if (answer == null || answer.Count == 0)
                    return null;

                Dictionary<string, object> updt = (Dictionary<string, object>)answer[PAYLOAD_NODE];
                if (!updt[RESULT_NODE].Equals("OK")) return null;

                // An empty string again means no outputs.
                if (!string.IsNullOrEmpty(updt["PRG_OUTPUTS"].ToString()))
                {
                    FillOutputList((Dictionary<string, object>[])updt["PRG_OUTPUTS"]);
                    return (Dictionary<string, object>[])updt["PRG_OUTPUTS"];
                }
                else
                    return null;
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Error Reading Outputs Config: {Ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Same merge-by-KS_ID rules as FillZoneList, applied to CurrentSystem.ElencoUscite.
        /// </summary>
        private void FillOutputList(Dictionary<string, object>[] _outputs)
        {
            if (_outputs == null || _outputs.Length == 0) return;

            bool addElement;
            List<Guid> Update = new List<Guid>();

            foreach (Dictionary<string, object> output in _outputs)
            {
                addElement = false;
                try
                {
                    Common.Output Element = CurrentSystem.ElencoUscite.Find(X => X.Config.KS_ID.Equals((string)output["ID"]));
                    if (Element == null)
                    {
                        Element = new Common.Output();
                        addElement = true;
                    }

                    Element.Description = (string)output["DES"];
                    Element.Config.KS_ID = (string)output["ID"];
                    // Unlike zones, the output's PRT value is stored exactly as received, with no
                    // hex conversion.
                    Element.Config.PartitionMask = ((string)output["PRT"]);
                    Element.Config.Category = (string)output["CAT"];
                    Element.Config.Polarity = (string)output["POL"];
                    Element.Config.OperatingMode = (string)output["MOD"];
                    var PeriferInfo = ((Dictionary<string, object>)output["TER"]);
                    Element.Config.PeripheralType = (string)PeriferInfo["TYP"];
                    Element.Config.PeripheralID = (string)PeriferInfo["PID"];
                    Element.Config.PeripheralTerminalID = (string)PeriferInfo["TID"];

                    Update.Add(Element.ID);
                    if (addElement) CurrentSystem.ElencoUscite.Add(Element);
                }
                catch (Exception) { }  // Uscita non ancora rinominata
            }

            List<Common.Output> listToBeDeleted = new List<Common.Output>();
            foreach (Common.Output o in CurrentSystem.ElencoUscite)
            {
                if (!Update.Contains(o.ID))
                    listToBeDeleted.Add(o);
            }
            foreach (Common.Output o in listToBeDeleted)
            {
                CurrentSystem.ElencoUscite.Remove(o);
            }

            // Linking runs again so outputs pick up their peripheral or the panel.
            LinkPeripheralList();
        }

        /// <summary>
        /// Lettura Programma Partizioni
        /// </summary>
        /// <returns>Oggetto Payload</returns>
        public Dictionary<string, object>[] ReadPartitionsProgram()
        {
            // Same pattern as ReadZonesProgram for partitions, with PRG_PARTITIONS as the payload
            // key.
            Dictionary<string, object> answer = null;
            try
            {
                answer = null;
                Task.Run(async () => { answer = await ReadPrgPartitions(); }).Wait();

                if (answer == null || answer.Count == 0)
                    return null;

                Dictionary<string, object> updt = (Dictionary<string, object>)answer[PAYLOAD_NODE];
                if (!updt[RESULT_NODE].Equals("OK")) return null;

                if (!string.IsNullOrEmpty(updt["PRG_PARTITIONS"].ToString()))
                {
                    FillPartitionList((Dictionary<string, object>[])updt["PRG_PARTITIONS"]);
                    return (Dictionary<string, object>[])updt["PRG_PARTITIONS"];
                }
                else
                    return null;
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Error Reading Partitions Config: {Ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Same merge-by-KS_ID rules as FillZoneList for CurrentSystem.ElencoPartizioni. Partitions
        /// have no peripheral, so no linking follows.
        /// </summary>
        private void FillPartitionList(Dictionary<string, object>[] _partitions)
        {
            if (_partitions == null || _partitions.Length == 0) return;

            bool addElement;
            List<Guid> Update = new List<Guid>();

            foreach (Dictionary<string, object> partition in _partitions)
            {
                addElement = false;
                try
                {
                    Common.Partition Element = CurrentSystem.ElencoPartizioni.Find(X => X.Config.KS_ID.Equals((string)partition["ID"]));
                    if (Element == null)
                    {
                        Element = new Common.Partition();
                        addElement = true;
                    }

                    Element.Description = (string)partition["DES"];
                    Element.Config.KS_ID = (string)partition["ID"];
                    // TOUT is stored as the exit time and TIN as the entry time, both as received.
                    Element.Config.ExitTime = (string)partition["TOUT"];
                    Element.Config.EntryTime = (string)partition["TIN"];

                    Update.Add(Element.ID);
                    if (addElement) CurrentSystem.ElencoPartizioni.Add(Element);
                }
                catch (Exception) { }  // Partizione non ancora rinominata
            }

            // Partitions missing from this reply, or whose entry failed to parse, are removed.
            List<Common.Partition> listToBeDeleted = new List<Common.Partition>();
            foreach (Common.Partition p in CurrentSystem.ElencoPartizioni)
            {
                if (!Update.Contains(p.ID))
                    listToBeDeleted.Add(p);
            }
            foreach (Common.Partition p in listToBeDeleted)
            {
                CurrentSystem.ElencoPartizioni.Remove(p);
            }
        }

        /// <summary>
        /// Lettura Programma Scenari
        /// </summary>
        /// <returns>Oggetto Payload</returns>
        public Dictionary<string, object>[] ReadScenariosProgram()
        {
            // Same pattern as ReadZonesProgram for scenarios, with PRG_SCENARIOS as the payload
            // key.
            Dictionary<string, object> answer = null;
            try
            {
                answer = null;
                Task.Run(async () => { answer = await ReadPrgScenarios(); }).Wait();

                if (answer == null || answer.Count == 0)
                    return null;

                Dictionary<string, object> updt = (Dictionary<string, object>)answer[PAYLOAD_NODE];
                if (!updt[RESULT_NODE].Equals("OK")) return null;

                if (!string.IsNullOrEmpty(updt["PRG_SCENARIOS"].ToString()))
                {
                    FillScenarioList((Dictionary<string, object>[])updt["PRG_SCENARIOS"]);
                    return (Dictionary<string, object>[])updt["PRG_SCENARIOS"];
                }
                else
                    return null;
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Error Reading Scenarios Config: {Ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Same merge-by-KS_ID rules as FillZoneList for CurrentSystem.ElencoScenari, with the
        /// scenario's actions flattened into one string.
        /// </summary>
        private void FillScenarioList(Dictionary<string, object>[] _scenarios)
        {
            if (_scenarios == null || _scenarios.Length == 0) return;

            bool addElement;
            List<Guid> Update = new List<Guid>();

            foreach (Dictionary<string, object> scenario in _scenarios)
            {
                addElement = false;
                try
                {
                    Common.Scenario Element = CurrentSystem.ElencoScenari.Find(X => X.Config.KS_ID.Equals((string)scenario["ID"]));
                    if (Element == null)
                    {
                        Element = new Common.Scenario();
                        addElement = true;
                    }

                    Element.Description = (string)scenario["DES"];
                    Element.Config.KS_ID = (string)scenario["ID"];
                    Element.Config.PartitionMask = (string)scenario["PRT"];
                    // Builds a bracketed list of the action types. ACT with types X and Y gives
                    // ["X", "Y"]; an empty ACT gives "[]", which the Replace below turns into "".
                    string actions = "[";
                    // ACT must be an array; a missing key or other shape skips the scenario, and
                    // an existing one is then deleted.
                    Dictionary<string, object>[] acts = (Dictionary<string, object>[])scenario["ACT"];
                    foreach (Dictionary<string, object> ac in acts)
                    {
                        actions += @"""" + ((string)ac["TYP"]) + @""", ";
                    }
                    // Drops the trailing ", " left by the last action; with no actions the string
                    // is just "[" and is kept.
                    if (actions.Length > 1) actions = actions.Substring(0, actions.Length - 2);
                    Element.Config.Actions = (actions + "]").Replace("[]", "");

                    Update.Add(Element.ID);
                    if (addElement) CurrentSystem.ElencoScenari.Add(Element);
                }
                catch (Exception) { }  // Scenario non ancora rinominato
            }

            List<Common.Scenario> listToBeDeleted = new List<Common.Scenario>();
            foreach (Common.Scenario s in CurrentSystem.ElencoScenari)
            {
                if (!Update.Contains(s.ID))
                    listToBeDeleted.Add(s);
            }
            foreach (Common.Scenario s in listToBeDeleted)
            {
                CurrentSystem.ElencoScenari.Remove(s);
            }
        }

        /// <summary>
        /// Lettura Programma Periferiche
        /// </summary>
        /// <param name="Category"></param>
        /// <returns>Oggetto Payload</returns>
        public Dictionary<string, object>[] ReadPeripheralProgram(string Category)
        {
            // Reads the program of one peripheral category and flattens each entry with
            // ConvertPeripheral. It returns null when the reply is empty, not "OK", has an empty
            // PRG_ section or fails to parse.
            Dictionary<string, object> answer = null;
            try
            {
                answer = null;
                Task.Run(async () => { answer = await ReadProgramPeripheral(Category); }).Wait();

                if (answer == null || answer.Count == 0)
                    return null;

                Dictionary<string, object> updt = (Dictionary<string, object>)answer[PAYLOAD_NODE];
                if (!updt[RESULT_NODE].Equals("OK")) return null;

                // The key is built from the category, so "BUS_UIS" reads "PRG_BUS_UIS".
                if (!string.IsNullOrEmpty(updt["PRG_" + Category].ToString()))
                    return ConvertPeripheral((Dictionary<string, object>[])updt["PRG_" + Category]);
                else
                    return null;
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Error Reading Peripherals Config: {Ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Lettura di tutti i Programmi delle Periferiche
        /// </summary>
        public Dictionary<string, object> ReadAllPeripheralProgram()
        {
            // Reads every category in PeripheralCategoryList, keeps only those that returned an
            // array, and rebuilds the peripheral list from them.
            var Result = new Dictionary<string, object>();
            Dictionary<string, object>[] TempResult;

            foreach (string category in PeripheralCategoryList)
            {
                TempResult = ReadPeripheralProgram(category);
                // Null categories are left out of the map, so FillPeripheralList never sees them.
                if (TempResult != null) Result.Add(category, TempResult);
            }

            // Runs even when every category failed; the peripheral list is then left empty.
            FillPeripheralList(Result);

            return Result;
        }

        /// <summary>
        /// Rebuilds CurrentSystem.ElencoPeriferiche from scratch: it is cleared first, even when
        /// the map is null or empty. Then one Peripheral is created per flattened entry, tagged
        /// with its category.
        /// </summary>
        private void FillPeripheralList(Dictionary<string, object> _peripherals)
        {
            CurrentSystem.ElencoPeriferiche.Clear();
            if (_peripherals == null || _peripherals.Count == 0) return;

            foreach (KeyValuePair<string, object> kvp in _peripherals)
            {
                // The try wraps a whole category, so a bad entry drops it and every later entry of
                // that category. Peripherals already added stay.
                try
                {
                    if (kvp.Value == null) continue;
                    foreach (Dictionary<string, object> periph in (Dictionary<string, object>[])kvp.Value)
                    {
                        Common.Peripheral peripheral = new Common.Peripheral();
                        // The category name is the map key, such as "BUS_SENSORS", and the
                        // realtime handlers match on it later.
                        peripheral.Config.Category = kvp.Key;
                        foreach (KeyValuePair<string, object> field in periph)
                        {
                            // Keys other than ID, TYPE, DES, SN, MAC and IP_ADDR are ignored; SN
                            // and MAC both land in SerialNumber.
                            if (field.Key.Equals("ID"))
                                peripheral.Config.KS_ID = (string)field.Value;
                            else if (field.Key.Equals("TYPE"))
                                peripheral.Config.Type = (string)field.Value;
                            else if (field.Key.Equals("DES"))
                                peripheral.Description = (string)field.Value;
                            else if (field.Key.Equals("SN") || field.Key.Equals("MAC"))
                                peripheral.Config.SerialNumber = (string)field.Value;
                            else if (field.Key.Equals("IP_ADDR"))
                                peripheral.Config.TAG = "?.?.?.?";
                        }
                        // Added after all fields are read, so an entry that throws never reaches
                        // the list.
                        CurrentSystem.ElencoPeriferiche.Add(peripheral);
                    }
                }
                catch (Exception) { } // Periferica non ancora rinominata
            }

            // Linking is where peripherals gain their zone and output children.
            LinkPeripheralList();
        }

        /// <summary>
        /// Each program entry holds the peripheral's first key and value, then one key naming its
        /// type whose value is a dictionary of fields. For example {ID:"3", K:{DES:"d", SN:"s"}}
        /// becomes {ID:"3", TYPE:"K", DES:"d", SN:"s"}. Any entry that fails turns the whole
        /// category into null.
        /// </summary>
        private Dictionary<string, object>[] ConvertPeripheral(Dictionary<string, object>[] peripherals)
        {
            // ELEGANTE: è un costrutto Json con un solo name/value: name (ID) e value (Dictionary)
            // Viene convertito nel campo Value la tupla name/value: name=Chiave del Json e Value=Dictionary

            Dictionary<string, object>[] Result = new Dictionary<string, object>[peripherals.Length];
            // Index into Result; every input entry produces one output entry, so the arrays have
            // equal length.
            int i = 0;

            try
            {
                foreach (var periph in peripherals)
                {
                    Result[i] = new Dictionary<string, object>();

                    var flattened = new Dictionary<string, object>();
                    // Relies on the keys coming back in the order the parser inserted them, with
                    // the identifier first and the type key second.
                    Dictionary<string, object>.KeyCollection ElencoKeys = periph.Keys;
                    // The first key is copied under its own name and the second key's name is
                    // stored as TYPE.
                    flattened.Add(ElencoKeys.ElementAt(0), periph[ElencoKeys.ElementAt(0)]);
                    // An entry with fewer than two keys makes ElementAt throw, and the catch
                    // returns null.
                    flattened.Add("TYPE", ElencoKeys.ElementAt(1));

                    // A field that repeats "TYPE" or the first key's name makes Add throw, which
                    // also nulls the whole category.
                    foreach (KeyValuePair<string, object> kvp in (Dictionary<string, object>)periph[ElencoKeys.ElementAt(1)])
                        flattened.Add(kvp.Key, kvp.Value);

                    Result[i] = flattened;
                    i++;
                }
            }
            catch (Exception) { return null; }

            return Result;
        }

        /// <summary>
        /// Links zones and outputs to their peripheral by matching the element's PeripheralID and
        /// PeripheralType with the peripheral's KS_ID and Type. An element of type "LARES" with
        /// peripheral ID "NU" that is still unlinked is attached to the panel. It returns at once
        /// unless peripherals, zones and outputs all have entries.
        /// </summary>
        private void LinkPeripheralList()
        {
            if (CurrentSystem.ElencoPeriferiche.Count == 0 || CurrentSystem.ElencoZone.Count == 0 || CurrentSystem.ElencoUscite.Count == 0)
                return;

            // The panel fallback sits inside the peripheral loop, but the Guid.Empty test means an
            // element joins the panel's children only once.
            foreach (Common.Peripheral p in CurrentSystem.ElencoPeriferiche)
            {
                foreach (Common.Zone z in CurrentSystem.ElencoZone)
                {
                    try
                    {
                        // A match records the link both ways: the zone joins the peripheral's
                        // children and the zone keeps the peripheral's internal ID.
                        if (z.Config.PeripheralID.Equals(p.Config.KS_ID) && z.Config.PeripheralType.Equals(p.Config.Type))
                        {
                            p.Children.Add(z.ID);
                            z.PeripheralID = p.ID;
                        }
                        else if (z.PeripheralID.Equals(Guid.Empty) && z.Config.PeripheralType.Equals("LARES") && z.Config.PeripheralID.Equals("NU"))
                        {
                            // Zones whose terminal sits on the panel itself hang from the Centrale
                            // instead of a peripheral.
                            z.PeripheralID = CurrentSystem.Centrale.ID;
                            CurrentSystem.Centrale.Children.Add(z.ID);
                        }
                    }
                    catch (Exception) { }
                }

                // Outputs follow the same two rules as zones.
                foreach (Common.Output o in CurrentSystem.ElencoUscite)
                {
                    try
                    {
                        if (o.Config.PeripheralID.Equals(p.Config.KS_ID) && o.Config.PeripheralType.Equals(p.Config.Type))
                        {
                            p.Children.Add(o.ID);
                            o.PeripheralID = p.ID;
                        }
                        else if (o.PeripheralID.Equals(Guid.Empty) && o.Config.PeripheralType.Equals("LARES") && o.Config.PeripheralID.Equals("NU"))
                        {
                            o.PeripheralID = CurrentSystem.Centrale.ID;
                            CurrentSystem.Centrale.Children.Add(o.ID);
                        }
                    }
                    catch (Exception) { }
                }
            }
        }

        #endregion

        #region Status Read / Update

        /// <summary>
        /// Lettura Status programma Zone Property + Check per "Item"
        /// </summary>
        public bool UpdateStatusZone()
        {
            // Lettura Status
            Dictionary<string, object>[] answer = ReadZonesStatus();
            // A null status array, whether the reply was empty, refused, had no zones or failed to
            // parse, is reported as one failure with no element touched.
            if (answer == null)
            {
                Logger.Log(Logger.LogMsgType.Info, $"Problems Reading Zones Status");
                return false;
            }

            // Stays true unless an element throws; zones the panel reports but the list lacks are
            // only logged.
            bool isOK = true;

            // Lettura di tutti gli item correlati alla centrale e popolamento dati Status
            List<VideoOS.Platform.Item> items = ZoneItemManager.Instance.GetItems(CurrentItemCentrale);

            // Each status entry needs ID, STA and BYP; a missing key fails only that entry.
            foreach (Dictionary<string, object> element in answer)
            {
                try
                {
                    string elementID = (string)element["ID"];
                    // Matching is by panel ID against the program read earlier, so status for
                    // zones not yet in ElencoZone is ignored.
                    Common.Zone zone = CurrentSystem.ElencoZone.Find(X => X.Config.KS_ID.Equals(elementID));
                    if (zone != null)
                    {
                        // Status is copied without raising events; only the realtime path in
                        // ProcessStatusZone notifies.
                        zone.Status.OperativeStatus = (string)element["STA"];
                        zone.Status.Bypass = (string)element["BYP"];

                        var item = items.Find(X => X.FQID.ObjectId.Equals(zone.ItemID));
                        if (item != null)
                        {
                            // Aggiornamento sistema
                            zone.ItemID = item.FQID.ObjectId;
                        }
                    }
                    else
                    {
                        // Possibile intervento bonifica
                        Logger.Log(Logger.LogMsgType.Error, $"Item related to Zone {elementID} not Found");
                    }
                }
                catch (Exception Ex)
                {
                    Logger.Log(Logger.LogMsgType.Error, $"Updating Zones Status Exception: {Ex.Message}");
                    isOK = false;
                };
            }
            return isOK;
        }

        /// <summary>
        /// Lettura Status Zone Property
        /// </summary>
        /// <returns>Oggetto Payload</returns>
        public Dictionary<string, object>[] ReadZonesStatus()
        {
            // Returns the STATUS_ZONES array of the reply. It returns null for an empty reply, a
            // result other than "OK" (logged with the detail and the whole message), a null or
            // empty section, or any exception.
            Dictionary<string, object> answer = null;

            try
            {
                answer = null;
                // Sent with the current LoginID; UpdateAllStatus logs in before calling the
                // updater that uses this.
                Task.Run(async () => { answer = await ReadStatusZones(); }).Wait();

                if (answer == null || answer.Count == 0)
                    return null;

                Dictionary<string, object> updt = (Dictionary<string, object>)answer[PAYLOAD_NODE];
                // On any result other than "OK", the whole message is written to the log through
                // Helper.DictionaryToString.
                if (!updt[RESULT_NODE].Equals("OK"))
                {
                    Logger.Log(Logger.LogMsgType.Info, $"Received RESULT: \"{updt["RESULT_DETAIL"]?.ToString()}\" - {Helper.DictionaryToString(answer)}");
                    return null;
                }

                // An empty string in place of the array means the panel reported no zones.
                if (updt["STATUS_ZONES"] == null || updt["STATUS_ZONES"].Equals(string.Empty))
                {
                    Logger.Log(Logger.LogMsgType.Info, $"Payload[STATUS_ZONES] Empty");
                    return null;
                }

                return (Dictionary<string, object>[])updt["STATUS_ZONES"];
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Reading Zones Status Exception: {Ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Lettura Status programma Output + Check per "Item"
        /// </summary>
        public bool UpdateStatusOutput()
        {
            // Same flow as UpdateStatusZone for outputs, copying only STA.
            Dictionary<string, object>[] answer = ReadOutputsStatus();
            if (answer == null)
            {
                Logger.Log(Logger.LogMsgType.Info, $"Problems Reading Outputs Status");
                return false;
            }

            bool isOK = true;

            // Lettura di tutti gli item correlati alla centrale e popolamento dati Status
            List<VideoOS.Platform.Item> items = OutItemManager.Instance.GetItems(CurrentItemCentrale);

            // An entry without ID or STA throws and marks the update as failed, but the remaining
            // entries are still processed.
            foreach (Dictionary<string, object> element in answer)
            {
                try
                {
                    string elementID = (string)element["ID"];
                    Common.Output output = CurrentSystem.ElencoUscite.Find(X => X.Config.KS_ID.Equals(elementID));
                    if (output != null)
                    {
                        output.Status.OperativeStatus = (string)element["STA"];

                        var item = items.Find(X => X.FQID.ObjectId.Equals(output.ItemID));
                        if (item != null)
                        {
                            // Aggiornamento sistema
                            output.ItemID = item.FQID.ObjectId;
                        }
                    }
                    else
                    {
                        // Possibile intervento bonifica
                        Logger.Log(Logger.LogMsgType.Info, $"Item related to Output {elementID} not Found");
                    }
                }
                catch (Exception Ex)
                {
                    Logger.Log(Logger.LogMsgType.Error, $"Updating Outputs Status Exception: {Ex.Message}");
                    isOK = false;
                };
            }
            return isOK;
        }

        /// <summary>
        /// Lettura Status Output Property
        /// </summary>
        /// <returns>Oggetto Payload</returns>
        public Dictionary<string, object>[] ReadOutputsStatus()
        {
            // Same checks as ReadZonesStatus, for the STATUS_OUTPUTS section.
            Dictionary<string, object> answer = null;

            try
            {
                answer = null;
                Task.Run(async () => { answer = await ReadStatusOutputs(); }).Wait();

                if (answer == null || answer.Count == 0)
                    return null;

                Dictionary<string, object> updt = (Dictionary<string, object>)answer[PAYLOAD_NODE];
                if (!updt[RESULT_NODE].Equals("OK"))
                {
                    Logger.Log(Logger.LogMsgType.Info, $"Received RESULT: \"{updt["RESULT_DETAIL"]?.ToString()}\" - {Helper.DictionaryToString(answer)}");
                    return null;
                }

                if (updt["STATUS_OUTPUTS"] == null || updt["STATUS_OUTPUTS"].Equals(string.Empty))
                {
                    Logger.Log(Logger.LogMsgType.Info, $"Payload[STATUS_OUTPUTS] Empty");
                    return null;
                }

                return (Dictionary<string, object>[])updt["STATUS_OUTPUTS"];
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Reading Outputs Status Exception: {Ex.Message}");
                return null;
            }

        }

        /// <summary>
        /// Lettura Status programma Partitions + Check per "Item"
        /// </summary>
        public bool UpdateStatusPartition()
        {
            // Same flow as UpdateStatusZone for partitions, copying the arming, alarm and tamper
            // states.
            Dictionary<string, object>[] answer = ReadPartitionsStatus();
            if (answer == null)
            {
                Logger.Log(Logger.LogMsgType.Info, $"Problems Reading Partitions Status");
                return false;
            }

            bool isOK = true;

            // Lettura di tutti gli item correlati alla centrale e popolamento dati Status
            List<VideoOS.Platform.Item> items = PartitionItemManager.Instance.GetItems(CurrentItemCentrale);

            foreach (Dictionary<string, object> element in answer)
            {
                try
                {
                    string elementID = (string)element["ID"];
                    Common.Partition partition = CurrentSystem.ElencoPartizioni.Find(X => X.Config.KS_ID.Equals(elementID));
                    if (partition != null)
                    {
                        // ARM, AST and TST are copied as received; a missing one fails this entry
                        // only.
                        partition.Status.ArmingState = (string)element["ARM"];
                        partition.Status.AlarmState = (string)element["AST"];
                        partition.Status.TamperingState = (string)element["TST"];

                        var item = items.Find(X => X.FQID.ObjectId.Equals(partition.ItemID));
                        if (item != null)
                        {
                            // Aggiornamento sistema
                            partition.ItemID = item.FQID.ObjectId;
                        }
                    }
                    else
                    {
                        // Possibile intervento bonifica
                        Logger.Log(Logger.LogMsgType.Info, $"Item related to Partition {elementID} not Found");
                    }
                }
                catch (Exception Ex)
                {
                    Logger.Log(Logger.LogMsgType.Error, $"Updating Partitions Status Exception: {Ex.Message}");
                    isOK = false;
                };
            }
            return isOK;
        }

        /// <summary>
        /// Lettura Status Partitions
        /// </summary>
        /// <returns>Oggetto Payload</returns>
        public Dictionary<string, object>[] ReadPartitionsStatus()
        {
            // Same checks as ReadZonesStatus, for the STATUS_PARTITIONS section.
            Dictionary<string, object> answer = null;

            try
            {
                answer = null;
                Task.Run(async () => { answer = await ReadStatusPartitions(); }).Wait();

                if (answer == null || answer.Count == 0)
                    return null;

                Dictionary<string, object> updt = (Dictionary<string, object>)answer[PAYLOAD_NODE];

                if (!updt[RESULT_NODE].Equals("OK"))
                {
                    Logger.Log(Logger.LogMsgType.Info, $"Received RESULT: \"{updt["RESULT_DETAIL"]?.ToString()}\" - {Helper.DictionaryToString(answer)}");
                    return null;
                }

                if (updt["STATUS_PARTITIONS"] == null || updt["STATUS_PARTITIONS"].Equals(string.Empty))
                {
                    Logger.Log(Logger.LogMsgType.Info, $"Payload[STATUS_PARTITIONS] Empty");
                    return null;
                }

                return (Dictionary<string, object>[])updt["STATUS_PARTITIONS"];
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Reading Partitions Status Exception: {Ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Lettura Status programma Periferiche + Check per "Item"
        /// </summary>
        /// <param name="elementKey"></param>
        public bool UpdateStatusPeripheral(string elementKey)
        {
            // Copies link status and INFO for the peripherals of one category. A category with no
            // status array counts as success. A status entry with no matching peripheral stops the
            // method at once and returns false, leaving later entries unread.
            bool isOK = true;

            // Without a peripheral list nothing can be matched, so this is a failure and no
            // request is sent.
            if (CurrentSystem.ElencoPeriferiche == null) return false;

            Dictionary<string, object>[] answer = ReadPeripheralStatus(elementKey);
            // Null also comes back for refused or unparsable replies, so those are counted as
            // success too.
            if (answer == null) return true;  // Can be no Peripheral for the category

            foreach (Dictionary<string, object> element in answer)
            {
                Common.Peripheral peripheral = null;
                // Matches on category and panel ID only, not on type. elementKey stays "BUS_HAS"
                // here even though the request uses the longer section name.
                foreach (var p in CurrentSystem.ElencoPeriferiche)
                {
                    if (p.Config.Category.Equals(elementKey) && p.Config.KS_ID.Equals((string)element["ID"]))
                    {
                        peripheral = p;
                        break;
                    }
                }
                if (peripheral == null)
                {
                    Logger.Log(Logger.LogMsgType.Info, $"Item related to Peripheral {elementKey} not Found");
                    return false;
                }

                try
                {
                    // Wired peripherals report STA and wireless ones report RF_STA; an entry with
                    // neither leaves OperativeStatus unchanged.
                    if (element.ContainsKey("STA"))
                        peripheral.Status.OperativeStatus = (string)element["STA"];
                    else if (element.ContainsKey("RF_STA"))
                        peripheral.Status.OperativeStatus = (string)element["RF_STA"];
                    // INFO is required; without it this peripheral's update fails after its status
                    // was already set.
                    peripheral.Status.OtherInfo = (string)element["INFO"];
                }
                catch (Exception Ex)
                {
                    Logger.Log(Logger.LogMsgType.Error, $"Updating Peripherals Status Exception: {Ex.Message}");
                    isOK = false;
                }
            }
            return isOK;
        }

        /// <summary>
        /// Metodo per aggiornare tutti gli stati delle Periferiche
        /// </summary>
        public bool UpdateStatusAllPeripheral()
        {
            // Stays true only if every category succeeds.
            bool retCode = true;

            foreach (string category in PeripheralCategoryList)
            {
                // A failing category does not stop the loop, so every category gets its update
                // attempt.
                if (!UpdateStatusPeripheral(category)) retCode = false;
            }

            return retCode;
        }

        /// <summary>
        /// Lettura Status Periferiche (BUS sections)
        /// </summary>
        /// <param name="Category">BUS_UIS per i BUS_KEYPADS, BUS_UIS_OP e BUS_UIS_LBL; BUS_HAS per i BUS_DOMUS_SENSORS</param>
        /// <returns>Oggetto Payload - Array of Dictionary</returns>
        public Dictionary<string, object>[] ReadPeripheralStatus(string Category)
        {
            // Used for the peripheral categories and also for the panel sections PANEL, SYSTEM,
            // CONNECTION, FAULTS and TAMPERS. It returns the array under "STATUS_" plus the
            // section name, or null for the same cases as ReadZonesStatus.
            Dictionary<string, object> answer = null;
            answer = null;
            Dictionary<string, object> updt = null;

            try
            {
                // The program list calls this category "BUS_HAS" while the status request and its
                // reply key use "BUS_HA_SENSORS"; the swap covers both, so the reply is read from
                // STATUS_BUS_HA_SENSORS.
                if (Category.Equals("BUS_HAS"))
                    Category = "BUS_HA_SENSORS";

                Task.Run(async () => { answer = await ReadStatusPeripheral(Category); }).Wait();

                if (answer == null || answer.Count == 0)
                {
                    Logger.Log(Logger.LogMsgType.Info, $"Received Empty Answer Reading {Category} Status");
                    return null;
                }

                // Payload and result checks match the other status readers; a missing payload
                // throws and is logged below.
                updt = (Dictionary<string, object>)answer[PAYLOAD_NODE];
                if (!updt[RESULT_NODE].Equals("OK"))
                {
                    Logger.Log(Logger.LogMsgType.Info, $"Received RESULT: \"{updt["RESULT_DETAIL"]?.ToString()}\" - {Helper.DictionaryToString(answer)}");
                    return null;
                }

                // A missing STATUS_ key throws KeyNotFoundException and is logged as an error,
                // while a present but empty one is logged as an absent category.
                if (updt[$"STATUS_{Category}"] == null || updt[$"STATUS_{Category}"].Equals(string.Empty))
                {
                    Logger.Log(Logger.LogMsgType.Info, $"Peripherals {Category} not Present");
                    return null;
                }

                return (Dictionary<string, object>[])updt[$"STATUS_{Category}"];
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Reading Peripherals Status Exception: {Ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Lettura e aggiornamento stato di tutti gli oggetti presenti nel sistema
        ///   0) Security Panel
        ///   1) Zone Property
        ///   2) Outputs
        ///   3) Partitions
        ///   4) Tutte le Periferiche
        /// </summary>
        /// <param name="Wsock"></param>
        /// <returns>bool: operazione andata a buon fine</returns>
        public bool UpdateAllStatus(KS_WSOCK Wsock)
        {
            // Refreshes panel, zones, outputs, partitions and peripherals in five phases. Each
            // phase opens an installer session, runs its updater and logs out, which also closes
            // the socket. Login and Logout go through Wsock while the updaters use this instance's
            // socket and LoginID, so they share one session only when Wsock is this object.
            bool isOK = true;

            Logger.Log(Logger.LogMsgType.Info, "Updating Security Panel...");
            bool isLogged = false;
            // A false result also comes back when a session is already open, and it ends the whole
            // method.
            Task.Run(async () => { isLogged = await Wsock.Login(true); }).Wait();
            // A refused login returns false at once, so later phases are skipped and this phase
            // has no Logout.
            if (isLogged)
            {
                try
                {
                    // A failed update only clears isOK, and the later phases still run.
                    if (!UpdateSecurityPanelStatus())
                    {
                        Logger.Log(Logger.LogMsgType.Info, $"Security Panel Update Error");
                        isOK = false;
                    }
                }
                catch (Exception Ex)
                {
                    Logger.Log(Logger.LogMsgType.Error, $"Security Panel Update Exception: {Ex.Message}");
                    isOK = false;
                };
            }
            else
            {
                Logger.Log(Logger.LogMsgType.Info, $"Login not accepted");
                return false;
            }
            // Logout disconnects, so the next phase's login reconnects through SendMessageAsync.
            Task.Run(async () => { await Wsock.Logout(); }).Wait();


            // Every phase repeats the same Login, update, Logout sequence on a new connection.
            Logger.Log(Logger.LogMsgType.Info, "Updating Zones...");
            isLogged = false;
            Task.Run(async () => { isLogged = await Wsock.Login(true); }).Wait();
            if (isLogged)
            {
                try
                {
                    if (!UpdateStatusZone())
                    {
                        Logger.Log(Logger.LogMsgType.Info, $"Zones Update Error");
                        isOK = false;
                    }
                }
                catch (Exception Ex)
                {
                    Logger.Log(Logger.LogMsgType.Error, $"Zones Update Exception: {Ex.Message}");
                    isOK = false;
                };
            }
            else
            {
                Logger.Log(Logger.LogMsgType.Info, $"Login not accepted");
                return false;
            }
            Task.Run(async () => { await Wsock.Logout(); }).Wait();


            // Outputs phase; same sequence as the zones phase.
            Logger.Log(Logger.LogMsgType.Info, "Updating Outputs...");
            isLogged = false;
            Task.Run(async () => { isLogged = await Wsock.Login(true); }).Wait();
            if (isLogged)
            {
                try
                {
                    if (!UpdateStatusOutput())
                    {
                        Logger.Log(Logger.LogMsgType.Info, $"Outputs Update Error");
                        isOK = false;
                    }
                }
                catch (Exception Ex)
                {
                    Logger.Log(Logger.LogMsgType.Error, $"Outputs Update Exception: {Ex.Message}");
                    isOK = false;
                };
            }
            else
            {
                Logger.Log(Logger.LogMsgType.Info, $"Login not accepted");
                return false;
            }
            Task.Run(async () => { await Wsock.Logout(); }).Wait();


            // Partitions phase; same sequence as the zones phase.
            Logger.Log(Logger.LogMsgType.Info, "Updating Partitions...");
            isLogged = false;
            Task.Run(async () => { isLogged = await Wsock.Login(true); }).Wait();
            if (isLogged)
            {
                try
                {
                    if (!UpdateStatusPartition())
                    {
                        Logger.Log(Logger.LogMsgType.Info, $"Partitions Update Error");
                        isOK = false;
                    }
                }
                catch (Exception Ex)
                {
                    Logger.Log(Logger.LogMsgType.Error, $"Partitions Update Exception: {Ex.Message}");
                    isOK = false;
                };
            }
            else
            {
                Logger.Log(Logger.LogMsgType.Info, $"Login not accepted");
                return false;
            }
            Task.Run(async () => { await Wsock.Logout(); }).Wait();

            // Peripherals phase; UpdateStatusAllPeripheral itself sends one status request per
            // category within this one session.
            Logger.Log(Logger.LogMsgType.Info, "Updating Peripherals...");
            isLogged = false;
            Task.Run(async () => { isLogged = await Wsock.Login(true); }).Wait();
            if (isLogged)
            {
                try
                {
                    if (!UpdateStatusAllPeripheral())
                    {
                        Logger.Log(Logger.LogMsgType.Info, $"Peripherals Update Error");
                        isOK = false;
                    }
                }
                catch (Exception Ex)
                {
                    Logger.Log(Logger.LogMsgType.Error, $"Peripherals Update Exception: {Ex.Message}");
                    isOK = false;
                };
            }
            else
            {
                Logger.Log(Logger.LogMsgType.Info, $"Login not accepted");
                return false;
            }
            Task.Run(async () => { await Wsock.Logout(); }).Wait();

            // True only if all five phases logged in and every updater reported success.
            return isOK;
        }

        /// <summary>
        /// Lettura Status Security Panel
        /// </summary>
        public bool UpdateSecurityPanelStatus()
        {
            // Reads the five panel sections one after another, each as its own request. A section
            // that returns nothing is skipped without counting as failure; a section whose fields
            // do not parse is logged and sets the result to false, and the remaining sections
            // still run.
            if (CurrentSystem.Centrale == null) return false;

            Dictionary<string, object>[] answer;
            bool retCode = true;

            // Only the first array element is used; these sections describe the single panel.
            answer = ReadPeripheralStatus("PANEL");
            if (answer != null && answer.Length != 0)
            {
                try
                {
                    // M and B hold the mains and battery voltages, copied as received.
                    CurrentSystem.Centrale.Status.MainVoltage = (string)answer[0]["M"];
                    CurrentSystem.Centrale.Status.BatteryVoltage = (string)answer[0]["B"];
                    CurrentSystem.Centrale.Status.OtherInfo = (string)answer[0]["INFO"];
                }
                catch (Exception Ex)
                {
                    Logger.Log(Logger.LogMsgType.Error, $"Updating PANEL Status Exception: {Ex.Message}");
                    retCode = false;
                }
            }

            answer = ReadPeripheralStatus("SYSTEM");
            if (answer != null && answer.Length != 0)
            {
                try
                {
                    CurrentSystem.Centrale.Status.SystemTamper = (string)answer[0]["TAMPER"];
                    CurrentSystem.Centrale.Status.SystemAlarm = (string)answer[0]["ALARM"];
                    CurrentSystem.Centrale.Status.SystemFault = (string)answer[0]["FAULT"];
                    // ARM is a nested object: S is stored as the arming state and D as its
                    // description.
                    CurrentSystem.Centrale.Status.ArmingState = (string)((Dictionary<string, object>)answer[0]["ARM"])["S"];
                    CurrentSystem.Centrale.Status.ArmingDescription = (string)((Dictionary<string, object>)answer[0]["ARM"])["D"];
                    // TEMP is nested with IN and OUT readings.
                    CurrentSystem.Centrale.Status.IntTemperature = (string)((Dictionary<string, object>)answer[0]["TEMP"])["IN"];
                    CurrentSystem.Centrale.Status.ExtTemperature = (string)((Dictionary<string, object>)answer[0]["TEMP"])["OUT"];
                }
                catch (Exception Ex)
                {
                    Logger.Log(Logger.LogMsgType.Error, $"Updating SYSTEM Status Exception: {Ex.Message}");
                    retCode = false;
                }
            }

            // Only INET is taken from the connection section.
            answer = ReadPeripheralStatus("CONNECTION");
            if (answer != null && answer.Length != 0)
            {
                try
                {
                    CurrentSystem.Centrale.Status.NetLink = (string)answer[0]["INET"];
                }
                catch (Exception Ex)
                {
                    Logger.Log(Logger.LogMsgType.Error, $"Updating CONNECTION Status Exception: {Ex.Message}");
                    retCode = false;
                }
            }

            // Each fault field goes through ExtractOptions, so it becomes either the plain string
            // or a bracketed DES/STA list.
            answer = ReadPeripheralStatus("FAULTS");
            if (answer != null && answer.Length != 0)
            {
                try
                {
                    CurrentSystem.Centrale.Status.Guasti.PowerFailure = ExtractOptions(answer[0], "PS_MISS");
                    CurrentSystem.Centrale.Status.Guasti.LowPower = ExtractOptions(answer[0], "PS_LOW");
                    CurrentSystem.Centrale.Status.Guasti.ChargerFault = ExtractOptions(answer[0], "PS_FAULT");
                    CurrentSystem.Centrale.Status.Guasti.OpenFuse = ExtractOptions(answer[0], "FUSE");
                    CurrentSystem.Centrale.Status.Guasti.LowBattery = ExtractOptions(answer[0], "LOW_BATT");
                    CurrentSystem.Centrale.Status.Guasti.BadBattery = ExtractOptions(answer[0], "BAD_BATT");
                    CurrentSystem.Centrale.Status.Guasti.LostBusPeripheral = ExtractOptions(answer[0], "LOST_BUS");
                    CurrentSystem.Centrale.Status.Guasti.LostWlsPeripheral = ExtractOptions(answer[0], "LOST_WLS");
                    CurrentSystem.Centrale.Status.Guasti.LostIpPeripheral = ExtractOptions(answer[0], "LOST_IP_PER");
                    CurrentSystem.Centrale.Status.Guasti.ZoneFault = ExtractOptions(answer[0], "ZONE");
                    CurrentSystem.Centrale.Status.Guasti.CommunicationFault = ExtractOptions(answer[0], "COMMUNICATION");
                    CurrentSystem.Centrale.Status.Guasti.SystemFault = ExtractOptions(answer[0], "SYSTEM");
                }
                catch (Exception Ex)
                {
                    Logger.Log(Logger.LogMsgType.Error, $"Updating FAULTS Status Exception: {Ex.Message}");
                    retCode = false;
                }
            }

            // Tamper fields use the same ExtractOptions conversion as faults.
            answer = ReadPeripheralStatus("TAMPERS");
            if (answer != null && answer.Length != 0)
            {
                try
                {
                    CurrentSystem.Centrale.Status.Sabotaggi.SecurityPanel = ExtractOptions(answer[0], "PANEL");
                    CurrentSystem.Centrale.Status.Sabotaggi.PeripheralBus = ExtractOptions(answer[0], "BUS_PER");
                    CurrentSystem.Centrale.Status.Sabotaggi.PeripheralWls = ExtractOptions(answer[0], "WLS_PER");
                    CurrentSystem.Centrale.Status.Sabotaggi.PeripheralIP = ExtractOptions(answer[0], "IP_PER");
                    CurrentSystem.Centrale.Status.Sabotaggi.RadioJamming = ExtractOptions(answer[0], "JAM_868");
                    CurrentSystem.Centrale.Status.Sabotaggi.LostBusPeripheral = ExtractOptions(answer[0], "LOST_BUS");
                    CurrentSystem.Centrale.Status.Sabotaggi.LostWlsPeripheral = ExtractOptions(answer[0], "LOST_WLS");
                    CurrentSystem.Centrale.Status.Sabotaggi.LostIpPeripheral = ExtractOptions(answer[0], "LOST_IP_PER");
                    CurrentSystem.Centrale.Status.Sabotaggi.ZoneTampering = ExtractOptions(answer[0], "ZONE");
                }
                catch (Exception Ex)
                {
                    Logger.Log(Logger.LogMsgType.Error, $"Updating TAMPERS Status Exception: {Ex.Message}");
                    retCode = false;
                }
            }

            return retCode;
        }

        /// <summary>
        /// Turns one field into a single string. A string value is kept as is. An array of option
        /// dictionaries becomes a bracketed list: {DES:"P1",STA:"OK"} and {DES:"P2",STA:"KO"} give
        /// [P1: "OK", P2: "KO"]. Both an empty array and the string "[]" end as "". A missing
        /// itemName throws to the caller.
        /// </summary>
        private string ExtractOptions(Dictionary<string, object> node, string itemName)
        {
            string Line;
            // Any value that is neither a string nor an option array makes the cast below throw.
            if (node[itemName].GetType().Equals(typeof(string)))
                Line = (string)node[itemName];
            else
            {
                string Status = "[";
                foreach (Dictionary<string, object> Option in (Dictionary<string, object>[])node[itemName])
                {
                    foreach (KeyValuePair<string, object> kvp in Option)
                    {
                        // The output keeps the key order of each option, so DES has to come before
                        // STA for the "DES: "STA"" pairing to read right.
                        if (kvp.Key.Equals("DES"))
                            Status += $"{kvp.Value}: ";
                        else if (kvp.Key.Equals("STA"))
                            Status += $"\"{kvp.Value}\", ";
                    }
                }
                // Removes the ", " after the last status; when no option added anything the string
                // stays "[" and ends as "[]".
                if (Status.Length > 1) Status = Status.Substring(0, Status.Length - 2);
                Line = Status + "]";
            }

            return Line.Replace("[]", "");
        }

        #endregion

        #region Websocket methods

        /// <summary>
        /// Polls the shared reply dictionary until it is non-empty or 5000 ms pass, and returns
        /// whether a reply is there. ResponseReceived assigns a new dictionary, and the loop
        /// rereads the field on each pass, so it sees that assignment.
        /// </summary>
        private bool WaitForAnswer()
        {
            //ResponseReceived Event - verified when ReceivedMessageParameters have > 0 element(s)
            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();

            try
            {
                sw.Start();
                // Polls without sleeping, so the calling thread stays busy until the reply or the
                // limit.
                while (ReceivedMessageParameters.Count == 0)
                {
                    // A rejected or closing reply leaves the dictionary empty, so those cases also
                    // wait the full 5 seconds.
                    if (sw.ElapsedMilliseconds > 5000)   // No answer for more than 5sec
                        break;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return ReceivedMessageParameters.Count > 0;
        }

        /// <summary>
        /// Always builds a new socket and token source before connecting. Failure is logged, both
        /// are disposed and ClientStatus becomes Error; callers detect it through the socket's
        /// State.
        /// </summary>
        public async Task ConnectAsync()
        {
            InitClient();
            try
            {
                // HostURI is null when the constructor could not build it, and ConnectAsync then
                // throws into the catch below.
                await myClient.ConnectAsync(HostURI, CTS.Token);
                ClientStatus = ConnectionStatus.Connected;
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Connection Error: {Ex.Message}");
                myClient.Dispose();
                CTS.Dispose();
                ClientStatus = ConnectionStatus.Error;
            }
        }

        /// <summary>
        /// Closes the socket only when it is open, with a normal closure, then always disposes the
        /// socket and token source so the next send reconnects. A socket that is not open is left
        /// as it is, and StatusLogin is not reset.
        /// </summary>
        public async Task DisconnectAsync()
        {
            // Nothing has connected yet, so there is nothing to close.
            if (myClient == null) return;

            if (myClient.State == WebSocketState.Open)
            {
                // A receive still pending on the token is cancelled after 2 seconds; the close
                // calls use no token, so this limit does not apply to them.
                CTS.CancelAfter(TimeSpan.FromSeconds(2));

                try
                {
                    // The close frame is sent first, and CloseAsync then completes the closing
                    // handshake with the panel.
                    await myClient.CloseOutputAsync(WebSocketCloseStatus.Empty, "", CancellationToken.None);
                    await myClient.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    ClientStatus = ConnectionStatus.Disconnected;
                    StatusLogin = LoginStatus.NotLogged;
                }
                catch (Exception Ex)
                {
                    Logger.Log(Logger.LogMsgType.Error, $"Disconnection Error: {Ex.Message}");
                    ClientStatus = ConnectionStatus.Error;
                    StatusLogin = LoginStatus.NotLogged;
                }
                finally
                {
                    // Runs on success and failure alike, so a failed close never leaves a live
                    // socket behind.
                    myClient.Dispose();
                    CTS.Dispose();
                }
            }
        }

        /// <summary>
        /// Sends one text message and waits for one parsed reply, which ends up in
        /// ReceivedMessageParameters. Connection, send and receive failures are logged and return
        /// normally with the dictionary empty; no exception reaches the caller.
        /// </summary>
        private async Task SendMessageAsync(string message)
        {
            // Cleared in place before anything else, so a stale reply can never satisfy
            // WaitForAnswer. A dictionary returned earlier by a read wrapper is this same object,
            // so it is emptied too.
            ReceivedMessageParameters.Clear();

            // Connects lazily: after a Logout or any disconnect, the next request opens a new
            // connection.
            if (myClient == null || myClient.State != WebSocketState.Open)
            {
                await ConnectAsync();
                // After a failed ConnectAsync the socket is disposed and not open, so the message
                // is dropped here.
                if (myClient.State != WebSocketState.Open)
                {
                    Logger.Log(Logger.LogMsgType.Info, $"Can't Send Message - Socket Status = {myClient.State.ToString()}");
                    return;
                }
            }

            try
            {
                // The message is sent as one complete text frame, with no cancellation token.
                await myClient.SendAsync(new ArraySegment<byte>(message.ToByteArray()), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (WebSocketException Ex)
            {
                // Only WebSocketException is caught here; any other send error propagates to the
                // caller.
                Logger.Log(Logger.LogMsgType.Error, $"Message Sending Error: {Ex.Message}");
                return;
            }

            try
            {
                // ReceiveLoop reads one complete message and returns, so once it has ended the
                // reply to this send has been parsed or dropped. Unwrap gives its own task, not
                // the task that only started it.
                Task receive = Task.Factory.StartNew(ReceiveLoop, CTS.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
                // Bounds the wait for a parsed reply at 5 seconds. ReceivedMessageParameters stays
                // empty when nothing valid arrived. A receive still pending then is cancelled, so
                // it cannot take the reply to the next request; its error, like any receive
                // error, is logged here.
                if (!WaitForAnswer() && !receive.IsCompleted)
                    CTS.Cancel();
                // Rethrows whatever the receive task ended with, such as a cancellation, so the
                // catch below logs it once more.
                await receive;
            }
            catch (Exception Ex)
            {
                // A receive failure leaves the dictionary empty, which callers read as no answer.
                Logger.Log(Logger.LogMsgType.Error, $"Message Receiving Error: {Ex.Message}");
                return;
            }
        }

        /// <summary>
        /// Reads exactly one message: it collects frames until EndOfMessage, then hands the bytes
        /// to ResponseReceived and returns. A close frame ends it without parsing. Errors are
        /// logged and rethrown to SendMessageAsync, and a WebSocketException also sets ClientStatus
        /// to Error.
        /// </summary>
        private async Task ReceiveLoop()
        {
            // The loop condition only matters at entry, because both exits below end the loop
            // after one message; cancellation during a read comes from the token given to
            // ReceiveAsync.
            CancellationToken ct = CTS.Token;
            MemoryStream ReceiverStream = null;
            // A message bigger than one chunk arrives over several ReceiveAsync calls and is
            // appended to the stream each time.
            var buffer = new ArraySegment<byte>(new byte[ReceiverBufferSize]);
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // A fresh stream per message, disposed in the finally block.
                    ReceiverStream = new MemoryStream(ReceiverBufferSize);
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await myClient.ReceiveAsync(buffer, CTS.Token);
                        // A close frame carries no payload to keep.
                        if (result.MessageType != WebSocketMessageType.Close)
                            ReceiverStream.Write(buffer.Array, buffer.Offset, result.Count);
                    }
                    while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close)
                        break;

                    // The stream has to be rewound before ResponseReceived reads it from the
                    // start.
                    ReceiverStream.Position = 0; // Reset
                    ResponseReceived(ReceiverStream);
                    // Stops after the first complete message, so each request's receive task
                    // consumes only its own reply.
                    break;
                }
                return;
            }
            catch (TaskCanceledException Ex) { Logger.Log(Logger.LogMsgType.Error, $"Receive Loop Aborted: {Ex.Message}"); throw; }
            catch (WebSocketException Ex) { ClientStatus = ConnectionStatus.Error; Logger.Log(Logger.LogMsgType.Error, $"Receive WebSocket Error: {Ex.Message}"); throw; }
            catch (Exception Ex) { Logger.Log(Logger.LogMsgType.Error, $"Generic Error: {Ex.Message}"); throw; } // Manage errors
            finally { ReceiverStream?.Dispose(); }   // Free memory
        }

        /// <summary>
        /// Decodes the message as UTF-8, rejects it when the messenger's CRC check fails, then
        /// parses it into ReceivedMessageParameters and takes HostID from SENDER. Every failure is
        /// logged together with the text decoded so far.
        /// </summary>
        private void ResponseReceived(Stream inputStream)
        {
            // The "*" placeholder is what the error log shows when decoding never happened.
            string inputStreamString = "*";
            try
            {
                // The copy buffer is ReceiverBufferSize long, so a message longer than that makes
                // Read throw and the reply is dropped.
                byte[] TempBuffer = new byte[ReceiverBufferSize];

                // Clear Input buffer and put data into it
                inputStream.Read(TempBuffer, 0, (int)inputStream.Length);
                // Decodes only the bytes actually read, not the whole buffer.
                inputStreamString = Encoding.UTF8.GetString(TempBuffer, 0, (int)inputStream.Length);
                // The stream is disposed here, and again by ReceiveLoop's finally.
                inputStream.Dispose();

                // Parse and Verify checksum
                if (!myMessenger.VerifyCRC(inputStreamString))
                {
                    // The dictionary stays empty, so the waiting sender treats this as no reply.
                    Logger.Log(Logger.LogMsgType.Error, $"Received Message with bad CRC");
                    return;
                }

                // Assigned before SENDER is read, so a reply without SENDER still reaches the
                // waiting sender even though the lookup below throws.
                ReceivedMessageParameters = myMessenger.GetMessageParameters(inputStreamString);
                // "as string" gives null when SENDER is not a string, and that null becomes HostID
                // and the messenger's ReceiverID.
                HostID = ReceivedMessageParameters["SENDER"] as string;
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Received Message Error: {Ex.Message}{Environment.NewLine}{inputStreamString}");
            }
        }

        /// <summary>
        /// Metodo che verifica lo stato della connessione, 
        /// se esiste più di una Centrale monitorata viene scelto il System appropriato
        /// </summary>
        private void CheckConnectionState(object source, ElapsedEventArgs e)
        {
            // Stopping first keeps a slow ping or realtime start from overlapping the next tick;
            // every path restarts the timer with the 15-second interval.
            PeriodicTimer.Stop();

            // Ricerca s system attivo per il Security Panel
            var sysElement = Background.KSBackgroundPlugin.ManagedSystems.Find(X => X.SystemID.Equals(CurrentSystem.ID));

            // The panel is not yet among the background plugin's managed systems; no ping is made
            // and the check runs again in 15 seconds.
            if (sysElement == null)
            {
                // Interlocutore non trovato, nuovo tentativo al prossimo giro
                PeriodicTimer.Interval = SCHEDULE_MILLISEC;
                PeriodicTimer.Start();
                return;
            }

            // Verifica raggiungibilità da PING
            IsOnline = Helper.IsOnline(HostIpAddress);
            // Acts only when the ping disagrees with the managed system's stored flag, so a stable
            // state, online or offline, causes no work.
            if (IsOnline != sysElement.IsOnLine)
            {
                // The stored flag says online but the ping failed: the panel has gone offline.
                if (sysElement.IsOnLine) // Avviene la transizione
                {
                    // The session is marked lost and the realtime receiver is cancelled and
                    // disposed; the request socket itself is not closed here.
                    ClientStatus = KS_WSOCK.ConnectionStatus.Error;
                    StatusLogin = KS_WSOCK.LoginStatus.NotLogged;
                    sysElement.IsOnLine = false;
                    IsOnline = false;
                    // Cancelling the receiver's token first stops any receive in progress before
                    // Dispose runs.
                    RealtimeReceiver?.realtimeCTS.Cancel();
                    StopRealtime();
                }
                else
                {
                    // ClientStatus is set to Connected without opening the request socket;
                    // SendMessageAsync connects on the first request.
                    ClientStatus = KS_WSOCK.ConnectionStatus.Connected;
                    sysElement.IsOnLine = true;
                    IsOnline = true;
                    // Waits at most 300 ms; a slower start keeps running on its own and its
                    // outcome is not checked here.
                    StartRealtime().Wait(300);
                }
            }

            // Back to the regular 15-second cadence, including after the fast first tick.
            PeriodicTimer.Interval = SCHEDULE_MILLISEC;
            PeriodicTimer.Start();
        }

        public async Task<bool> StartRealtime()
        {
            // Any earlier receiver is disposed before a new one is created.
            if (RealtimeReceiver != null)
                RealtimeReceiver.Dispose();

            // Check Centrale licensed
            if (CurrentItemCentrale.Properties.ContainsKey("IsLicensed") &&
                !CurrentItemCentrale.Properties["IsLicensed"].Equals("True",StringComparison.OrdinalIgnoreCase))
            {
                // A panel item whose IsLicensed property exists and is not "True" in any letter
                // case gets no session; an item without the property is allowed.
                Logger.Log(Logger.LogMsgType.Info, $"Realtime Session not started: \"{CurrentItemCentrale.Name}\" not licensed");
                return false;
            }

            // Each call adds the handler once, and StopRealtime removes it once.
            OnNewChangesReceived += ChangesReceivedHandler;
            // The receiver gets the same URI and system and this instance, so it can raise
            // OnNewChangesReceived with itself as sender.
            RealtimeReceiver = new Realtime(HostURI, CurrentSystem, this);
            try
            {
                // A failed start is logged and returns false.
                await RealtimeReceiver.StartRealtime();
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Starting Realtime Session Error: {Ex.Message}");
                return false;
            }

            return true;
        }

        public void StopRealtime()
        {
            // Changes from the old receiver are no longer queued once the handler is removed, even
            // if it is still delivering.
            OnNewChangesReceived -= ChangesReceivedHandler;
            try
            {
                if (RealtimeReceiver != null)
                    RealtimeReceiver.Dispose();
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Stop Realtime Connection Error: {Ex.Message}");
            }
        }

        public void ChangesReceivedHandler(object sender, KS_MessageEventArgs args)
        {
            // Accepts changes only from the current realtime receiver or from this instance, as
            // FreezeStatus does; anything else is dropped silently.
            if (!sender.Equals(RealtimeReceiver) && !sender.Equals(this))
                return;

            try
            {
                // Gestione messaggi ricevuti!
                Dictionary<string, object> Payload = (Dictionary<string, object>)args.MessageParameters[PAYLOAD_NODE];

                // Every key of one message is queued with this same timestamp.
                string timestamp = args.Timestamp;

                // Splits the payload into one queue entry per key. For a payload {RESULT:"OK",
                // STATUS_ZONES:[..], STATUS_OUTPUTS:""}, only STATUS_ZONES is queued.
                foreach (string key in Payload.Keys)
                {
                    // The result fields and any key whose value is the empty string are not
                    // queued, so empty sections never reach the handlers.
                    if (!key.Equals(RESULT_NODE) && !key.Equals("RESULT_DETAIL") && !Payload[key].Equals(string.Empty))
                    {
                        // Waiting for ProcessChanges to Process...
                        lock (_lockChangesQueue)
                        {
                            // Only the enqueue is under the lock; everything else runs on the
                            // event's own thread.
                            ChangesQueue.Enqueue(new ChangesData { Data = new KeyValuePair<string, object>(key, Payload[key]), Timestamp = timestamp });
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"New Change Received Error: {Ex.Message}");
            }
        }

        /// <summary>
        /// The single consumer of ChangesQueue. It runs on its own task until the object is
        /// disposed and sleeps 100 ms whenever the queue is empty.
        /// </summary>
        private void ProcessChanges()
        {
            // Ends at the next loop pass once Dispose sets IsDisposed; entries left in the queue
            // are then never processed.
            while (!IsDisposed)
            {
                // The count is read outside the lock, which holds because this task is the only
                // one that dequeues: a positive count cannot drop to zero before the Dequeue
                // below.
                if (ChangesQueue.Count > 0)
                {
                    KeyValuePair<string, object> change;
                    string sEpoch;
                    lock (_lockChangesQueue)
                    {
                        var entry = ChangesQueue.Dequeue();
                        change = entry.Data;
                        sEpoch = entry.Timestamp;
                    }

                    // Falls back to the current local time when the message had no timestamp or
                    // one that is not numeric.
                    DateTime evtTimestamp = DateTime.Now;
                    double evtSec;
                    // Epoch seconds such as "90" give 90 seconds after midnight of the epoch day.
                    // The epoch DateTime has an unspecified kind, which ToLocalTime treats as UTC
                    // before converting.
                    if (!string.IsNullOrEmpty(sEpoch) && double.TryParse(sEpoch, out evtSec))
                    {
                        DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                        evtTimestamp = epoch.AddSeconds(evtSec).ToLocalTime();
                    }

                    // Reset for every change; a handler sets it when the state is worth saving,
                    // and the save below runs only then.
                    NeedUpdate = false;
                    switch (change.Key)
                    {
                        // The key that FreezeStatus queues. It is wrapped as a one-entry array
                        // with FREEZE_STATE so ProcessStatusSystem handles it like a pushed system
                        // change.
                        case "STATE":
                            // State Change
                            var freezeChange = new Dictionary<string, object>();
                            // The value is passed on unchanged, and ProcessStatusSystem then
                            // stores "OFF" as "".
                            freezeChange.Add("FREEZE_STATE", change.Value);
                            ProcessStatusSystem(new Dictionary<string, object>[] { freezeChange }, evtTimestamp);
                            break;
                        case "STATUS_SYSTEM":
                            // Security Panel Change
                            ProcessStatusSystem(change.Value, evtTimestamp);
                            break;
                        case "STATUS_ZONES":
                            // Zones Change
                            ProcessStatusZone(change.Value, evtTimestamp);
                            break;
                        case "STATUS_OUTPUTS":
                            // Outputs Change
                            ProcessStatusOutputs(change.Value, evtTimestamp);
                            break;
                        case "STATUS_PARTITIONS":
                            // Partitions Change
                            ProcessStatusPartitions(change.Value, evtTimestamp);
                            break;
                        case "STATUS_CONNECTION":
                            // Connection Change
                            ProcessStatusConnection(change.Value, evtTimestamp);
                            break;
                        case "STATUS_FAULTS":
                            // Faults Change
                            ProcessStatusFaults(change.Value, evtTimestamp);
                            break;
                        case "STATUS_TAMPER":
                            // Tampering Change
                            ProcessStatusTampers(change.Value, evtTimestamp);
                            break;
                        case "STATUS_PANEL":
                            // Panel Change
                            ProcessStatusPanel(change.Value, evtTimestamp);
                            break;
                        case "STATUS_BUS_SENSORS":
                            // Bus Sensors Change
                            ProcessStatusBusSensors(change.Value, evtTimestamp);
                            break;
                        case "STATUS_BUS_HA_SENSORS":
                            // Bus HA Sensors Change
                            ProcessStatusHaSensors(change.Value, evtTimestamp);
                            break;
                        case "STATUS_WLS_SENSORS":
                            // Wls Sensors Change
                            ProcessStatusWlsSensors(change.Value, evtTimestamp);
                            break;
                        // The three wired peripheral categories share one handler, which matches
                        // any of them.
                        case "STATUS_BUS_UIS":
                        case "STATUS_BUS_IOS":
                        case "STATUS_BUS_SIRENS":
                            // Bus Others Change
                            ProcessStatusBusPeripherals(change.Value, evtTimestamp);
                            break;
                        case "STATUS_WLS_IOS":
                        case "STATUS_WLS_SIRENS":
                            // WLS Others Change
                            ProcessStatusWlsPeripherals(change.Value, evtTimestamp);
                            break;
                        case "STATUS_IP_UIS":
                            // IP Peripherals Change
                            ProcessStatusIpPeripherals(change.Value, evtTimestamp);
                            break;
                        case "STATUS_IP_GATEWAYS":
                            // IP Gateways Change
                            ProcessStatusIpGateways(change.Value, evtTimestamp);
                            break;
                        // Any other key, such as program or unknown sections, is dropped without a
                        // save.
                        default:
                            break;
                    }

                    // The whole system is serialized into the panel item's SystemData property and
                    // saved whenever a handler flagged a change worth keeping.
                    // A failed save is logged; the loop goes on with the next change.
                    if (NeedUpdate)
                    {
                        // The serialized system is written into the panel item's SystemData
                        // property before the item is saved.
                        try
                        {
                            CurrentItemCentrale.Properties["SystemData"] = CurrentSystem.ToXML();
                            SecurityPanelItemManager.Instance.SaveItem(CurrentItemCentrale);
                        }
                        catch (Exception Ex)
                        {
                            Logger.Log(Logger.LogMsgType.Error, $"Error Saving Changes: {Ex.Message}");
                        }
                    }
                }
                else
                {
                    // Sleeps only when the queue is empty, so a backlog is drained without pauses.
                    System.Threading.Thread.Sleep(100);
                    continue;
                }
            }
        }

        private void ProcessStatusSystem(object change, DateTime timestamp)
        {
            // A single try covers the whole array, so one bad entry ends processing of the rest of
            // this change. Every other handler below is built the same way.
            try
            {
                // Each field present in an entry updates the panel. The alarm, freeze, arming,
                // tamper and fault fields raise an event and mark the system for saving only when
                // their stored value actually changes.
                var centrale = CurrentSystem.Centrale;
                var svpItem = CurrentItemCentrale;

                // Each entry may carry any subset of the fields; missing ones are skipped.
                foreach (var chg in (Dictionary<string, object>[])change)
                {
                    // An empty string means no alarm. Going from "" to a value starts the event,
                    // and going back to "" ends it; a change between two non-empty values fires
                    // again with Start true.
                    if (chg.ContainsKey("ALARM"))
                    {
                        var prevAlarmState = centrale.Status.SystemAlarm;
                        centrale.Status.SystemAlarm = (string)chg["ALARM"];
                        if (!centrale.Status.SystemAlarm.Equals(prevAlarmState))
                        {
                            var args = new StatusChangeEvent { System = CurrentSystem.ID, Element = EventsOrigin.SecurityPanel, ID = "NA", Event = Events.Alarm, Timestamp = timestamp };
                            // Start follows the new value: true when the alarm field is non-empty.
                            args.Start = !centrale.Status.SystemAlarm.Equals(string.Empty);
                            CommsManager.Instance?.StatusChangedEvent(svpItem, args);
                            ReportManager.Instance?.StatusChangedEvent(svpItem, args);

                            NeedUpdate = true;
                        }
                    }

                    if (chg.ContainsKey("FREEZE_STATE"))
                    {
                        var freezeState = centrale.Status.SystemFreeze;
                        // "OFF" is stored as "" so the freeze state uses the same
                        // empty-means-inactive rule as the other flags. For example "OFF" to "X"
                        // starts a Freeze event and "X" to "OFF" ends it.
                        centrale.Status.SystemFreeze = ((string)chg["FREEZE_STATE"]).Equals("OFF") ? string.Empty : (string)chg["FREEZE_STATE"];
                        if (!centrale.Status.SystemFreeze.Equals(freezeState))
                        {
                            var args = new StatusChangeEvent { System = CurrentSystem.ID, Element = EventsOrigin.SecurityPanel, ID = "NA", Event = Events.Freeze, Timestamp = timestamp };
                            args.Start = !centrale.Status.SystemFreeze.Equals(string.Empty);
                            CommsManager.Instance?.StatusChangedEvent(svpItem, args);
                            ReportManager.Instance?.StatusChangedEvent(svpItem, args);

                            NeedUpdate = true;
                        }
                    }

                    // The arming description is always refreshed. An event fires only when the
                    // state crosses between "D" and any other value.
                    if (chg.ContainsKey("ARM"))
                    {
                        centrale.Status.ArmingDescription = (string)((Dictionary<string, object>)chg["ARM"])["D"];
                        // Any state other than "D" counts as armed, so a change between two armed
                        // states updates the stored state silently.
                        bool wasArmed = !centrale.Status.ArmingState.Equals("D");
                        centrale.Status.ArmingState = (string)((Dictionary<string, object>)chg["ARM"])["S"];
                        if (!(!centrale.Status.ArmingState.Equals("D")).Equals(wasArmed))
                        {
                            var args = new StatusChangeEvent { System = CurrentSystem.ID, Element = EventsOrigin.SecurityPanel, ID = "NA", Event = Events.Disarming, Timestamp = timestamp };
                            // A Disarming event starts when the new state is "D" and ends when the
                            // panel leaves "D".
                            args.Start = centrale.Status.ArmingState.Equals("D");
                            CommsManager.Instance?.StatusChangedEvent(svpItem, args);
                            ReportManager.Instance?.StatusChangedEvent(svpItem, args);

                            NeedUpdate = true;
                        }
                    }

                    // Temperature and INFO updates raise no event and leave NeedUpdate alone, so
                    // on their own they are not saved.
                    if (chg.ContainsKey("TEMP"))
                    {
                        centrale.Status.IntTemperature = (string)((Dictionary<string, object>)chg["TEMP"])["IN"];
                        centrale.Status.ExtTemperature = (string)((Dictionary<string, object>)chg["TEMP"])["OUT"];
                    }

                    if (chg.ContainsKey("INFO"))
                    {
                        centrale.Status.OtherInfo = (string)chg["INFO"];
                    }

                    // Tamper uses the same empty-means-inactive rule as ALARM.
                    if (chg.ContainsKey("TAMPER"))
                    {
                        var tamperingState = centrale.Status.SystemTamper;
                        centrale.Status.SystemTamper = (string)chg["TAMPER"];
                        if (!centrale.Status.SystemTamper.Equals(tamperingState))
                        {
                            var args = new StatusChangeEvent { System = CurrentSystem.ID, Element = EventsOrigin.SecurityPanel, ID = "NA", Event = Events.Tampering, Timestamp = timestamp };
                            args.Start = !centrale.Status.SystemTamper.Equals(string.Empty);
                            CommsManager.Instance?.StatusChangedEvent(svpItem, args);
                            ReportManager.Instance?.StatusChangedEvent(svpItem, args);

                            NeedUpdate = true;
                        }
                    }

                    // Fault uses the same empty-means-inactive rule as ALARM.
                    if (chg.ContainsKey("FAULT"))
                    {
                        var faultState = centrale.Status.SystemFault;
                        centrale.Status.SystemFault = (string)chg["FAULT"];
                        if (!centrale.Status.SystemFault.Equals(faultState))
                        {
                            var args = new StatusChangeEvent { System = CurrentSystem.ID, Element = EventsOrigin.SecurityPanel, ID = "NA", Event = Events.Fault, Timestamp = timestamp };
                            args.Start = !centrale.Status.SystemFault.Equals(string.Empty);
                            CommsManager.Instance?.StatusChangedEvent(svpItem, args);
                            ReportManager.Instance?.StatusChangedEvent(svpItem, args);

                            NeedUpdate = true;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Status Change System Error: {Ex.Message}");
            }
        }

        private void ProcessStatusZone(object change, DateTime timestamp)
        {
            // Handles pushed zone states. It first checks bypass changes, then ignores STA while a
            // zone is bypassed, then maps STA changes to alarm, fault, tamper and exclusion
            // events. Zones without a matching platform item are skipped, and the item's
            // RealTimeProcessing property decides how "A" is handled.
            try
            {
                // Lettura di tutti gli item correlati alla centrale e popolamento dati Status
                var zones = CurrentSystem.ElencoZone;
                // Only zones that have a platform item under this panel are processed; the others
                // are left untouched.
                var items = ZoneItemManager.Instance.GetItems(CurrentItemCentrale);

                // Defaults to true when the panel item lacks the property; any letter case of
                // "TRUE" keeps it on.
                bool realtimeProcessing = true;
                if (CurrentItemCentrale.Properties.ContainsKey("RealTimeProcessing"))
                    realtimeProcessing = CurrentItemCentrale.Properties["RealTimeProcessing"].ToUpper().Equals("TRUE");

                // Each entry must carry ID and A; a missing key ends processing of the whole
                // change.
                foreach (var element in (Dictionary<string, object>[])change)
                {
                    var zone = zones.Find(X => X.Config.KS_ID.Equals(element["ID"]));

                    if (zone != null)
                    {
                        var item = items.Find(X => X.FQID.ObjectId.Equals(zone.ItemID));

                        if (item != null)
                        {
                            var id = (string)element["ID"];
                            // A is read for every zone, but it is only used when a zone goes into
                            // alarm: "C" then forces the alarm through even with realtime
                            // processing off.
                            var alarmMode = (string)element["A"];

                            // A bypass change raises a Disarming event: Start false when the value
                            // becomes "NO", true otherwise.
                            if (element.ContainsKey("BYP"))
                            {
                                var prevBypass = zone.Status.Bypass;
                                zone.Status.Bypass = (string)element["BYP"];

                                if (!zone.Status.Bypass.Equals(prevBypass))
                                {
                                    var args = new StatusChangeEvent { System = CurrentSystem.ID, Element = EventsOrigin.Zone, ID = id, Timestamp = timestamp, Event = Events.Disarming };
                                    if (zone.Status.Bypass.Equals("NO"))
                                    {
                                        args.Start = false;
                                        CommsManager.Instance?.StatusChangedEvent(item, args);
                                        ReportManager.Instance?.StatusChangedEvent(item, args);

                                        // With realtime processing off, leaving bypass also resets
                                        // the zone to "R" and refreshes its icon.
                                        if (!realtimeProcessing)
                                        {
                                            zone.Status.OperativeStatus = "R";
                                            SetStatusIcon.Instance.Zone(CurrentSystem, item);
                                        }
                                    }
                                    else
                                    {
                                        args.Start = true;
                                        CommsManager.Instance?.StatusChangedEvent(item, args);
                                        ReportManager.Instance?.StatusChangedEvent(item, args);
                                    }
                                    NeedUpdate = true;
                                }
                                // While the zone is bypassed its STA is ignored for this entry.
                                if (!zone.Status.Bypass.Equals("NO")) continue;
                            }

                            // Nothing happens unless STA differs from the stored status; the
                            // status is stored only in the branches below that accept it.
                            if (element.ContainsKey("STA"))
                            {
                                var prevStatus = zone.Status.OperativeStatus;
                                var curStatus = (string)element["STA"];
                                if (!curStatus.Equals(prevStatus))
                                {
                                    var args = new StatusChangeEvent { System = CurrentSystem.ID, Element = EventsOrigin.Zone, ID = id, Timestamp = timestamp };
                                    // "R" always ends an Alarm event, whatever the previous state.
                                    if (curStatus.Equals("R"))  // Simple Restore
                                    {
                                        zone.Status.OperativeStatus = curStatus;
                                        args.Event = Events.Alarm;
                                        args.Start = false;
                                        CommsManager.Instance?.StatusChangedEvent(item, args);
                                        ReportManager.Instance?.StatusChangedEvent(item, args);
                                        NeedUpdate = true;
                                    }
                                    else
                                        if (curStatus.Equals("A"))  // Now ALARM
                                    {
                                        // H24-Clean or (Alarm Automatic)
                                        if (realtimeProcessing || alarmMode.Equals("C"))
                                        {
                                            // Reached when realtime processing is on or the alarm
                                            // mode is "C"; the alarm starts and the other checks
                                            // are skipped.
                                            zone.Status.OperativeStatus = curStatus;
                                            args.Event = Events.Alarm;
                                            args.Start = true;
                                            CommsManager.Instance?.StatusChangedEvent(item, args);
                                            ReportManager.Instance?.StatusChangedEvent(item, args);
                                            NeedUpdate = true;
                                            continue;
                                        }
                                    }

                                    // With realtime processing off, an "A" arriving after "FM",
                                    // "T" or "E" resets the zone to "R" with no event. After any
                                    // other status, an "A" matches none of the checks below and is
                                    // not stored at all.
                                    if (curStatus.Equals("A") && !realtimeProcessing)  // Only one ALARM state
                                    {
                                        if (prevStatus.Equals("FM") || prevStatus.Equals("T") || prevStatus.Equals("E"))
                                        {
                                            zone.Status.OperativeStatus = "R";
                                            SetStatusIcon.Instance.Zone(CurrentSystem, item);
                                            NeedUpdate = true;
                                            continue;
                                        }
                                    }

                                    // Stato diverso da "R" o "A"
                                    if (curStatus.Equals("FM"))        // Fault Memory
                                    {
                                        // "FM" starts a Fault event, "T" a Tampering event and "E"
                                        // an Error event. Each of these events is only started
                                        // here; an "R" ends them through the alarm path.
                                        zone.Status.OperativeStatus = curStatus;
                                        args.Event = Events.Fault;
                                        args.Start = true;
                                        CommsManager.Instance?.StatusChangedEvent(item, args);
                                        ReportManager.Instance?.StatusChangedEvent(item, args);
                                        NeedUpdate = true;
                                    }
                                    else
                                        if (curStatus.Equals("T"))     // Tampering
                                    {
                                        zone.Status.OperativeStatus = curStatus;
                                        args.Event = Events.Tampering;
                                        args.Start = true;
                                        CommsManager.Instance?.StatusChangedEvent(item, args);
                                        ReportManager.Instance?.StatusChangedEvent(item, args);
                                        NeedUpdate = true;
                                    }
                                    else
                                        if (curStatus.Equals("E"))    // Excluded
                                    {
                                        zone.Status.OperativeStatus = curStatus;
                                        args.Event = Events.Error;
                                        args.Start = true;
                                        CommsManager.Instance?.StatusChangedEvent(item, args);
                                        ReportManager.Instance?.StatusChangedEvent(item, args);
                                        NeedUpdate = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Status Change Zone Error: {Ex.Message}");
            }
        }

        private void ProcessStatusPartitions(object change, DateTime timestamp)
        {
            // Handles pushed partition states. Entries lacking any of ID, ARM, AST or TST are
            // skipped. Partitions in entry or exit time are ignored, disarming and tamper changes
            // raise events, and armed partitions raise either an alarm change or an arming event.
            try
            {
                // Lettura di tutti gli item correlati alla centrale e popolamento dati Status
                var partitions = CurrentSystem.ElencoPartizioni;
                var items = PartitionItemManager.Instance.GetItems(CurrentItemCentrale);

                // Entries without a matching partition or platform item are skipped silently.
                foreach (var element in (Dictionary<string, object>[])change)
                {
                    //  ID  ARM  AST  TST
                    if (element.ContainsKey("ID") && element.ContainsKey("ARM") && element.ContainsKey("AST") && element.ContainsKey("TST"))
                    {
                        // While ARM contains "T" the partition is counting entry or exit time;
                        // nothing is stored, so the stored state stays what it was before the
                        // timer.
                        if (((string)element["ARM"]).Contains("T"))  // Entry/Exit Time
                        {
                            continue;
                        }

                        var partition = partitions.Find(X => X.Config.KS_ID.Equals(element["ID"]));

                        if (partition != null)
                        {
                            var item = items.Find(X => X.FQID.ObjectId.Equals(partition.ItemID));

                            if (item != null)
                            {
                                var id = (string)element["ID"];

                                // Disarmed: a partition arriving in "D" from any other stored
                                // state stores the new values and starts a Disarming event.
                                if (((string)element["ARM"]).Equals("D"))   // Partition DisArmed
                                {
                                    bool wasArmed = partition.Status.ArmingState.Contains("A");

                                    // When the partition was already "D", only a tamper change is
                                    // reported, starting when TST is anything but "OK". Otherwise
                                    // the update is dropped without storing AST.
                                    if (!partition.Status.ArmingState.Equals("D"))
                                    {
                                        partition.Status.ArmingState = (string)element["ARM"];
                                        partition.Status.TamperingState = (string)element["TST"];
                                        partition.Status.AlarmState = (string)element["AST"];

                                        var args = new StatusChangeEvent { System = CurrentSystem.ID, Element = EventsOrigin.Partition, ID = id, Event = Events.Disarming, Timestamp = timestamp };
                                        args.Start = true;
                                        CommsManager.Instance?.StatusChangedEvent(item, args);
                                        ReportManager.Instance?.StatusChangedEvent(item, args);
                                        NeedUpdate = true;
                                    }
                                    else
                                        if (!partition.Status.TamperingState.Equals((string)element["TST"]))
                                    {
                                        partition.Status.ArmingState = (string)element["ARM"];
                                        partition.Status.TamperingState = (string)element["TST"];
                                        partition.Status.AlarmState = (string)element["AST"];

                                        var args = new StatusChangeEvent { System = CurrentSystem.ID, Element = EventsOrigin.Partition, ID = id, Event = Events.Tampering, Timestamp = timestamp };
                                        args.Start = !((string)element["TST"]).Equals("OK");
                                        CommsManager.Instance?.StatusChangedEvent(item, args);
                                        ReportManager.Instance?.StatusChangedEvent(item, args);

                                        NeedUpdate = true;
                                    }
                                }
                                else  // Partition ARMED
                                {
                                    // Armed: all three values are stored first, and the alarm
                                    // state before the update decides which event follows.
                                    string cur = (string)element["AST"];
                                    string prev = partition.Status.AlarmState;
                                    partition.Status.ArmingState = (string)element["ARM"];
                                    partition.Status.TamperingState = (string)element["TST"];
                                    partition.Status.AlarmState = (string)element["AST"];

                                    // Notify Only if State changes
                                    if (prev != cur)
                                    {
                                        // A changed alarm state raises Alarm, which starts when
                                        // the new state is "AL" and ends for any other value.
                                        var args = new StatusChangeEvent { System = CurrentSystem.ID, Element = EventsOrigin.Partition, ID = id, Event = Events.Alarm, Timestamp = timestamp };
                                        args.Start = cur.Equals("AL");
                                        CommsManager.Instance?.StatusChangedEvent(item, args);
                                        ReportManager.Instance?.StatusChangedEvent(item, args);
                                        NeedUpdate = true;
                                    }
                                    else
                                    {
                                        // An unchanged alarm state raises a Disarming event on
                                        // every armed update. Its Start is false when ARM contains
                                        // "A" and true otherwise, and each one marks the system
                                        // for saving.
                                        var args = new StatusChangeEvent { System = CurrentSystem.ID, Element = EventsOrigin.Partition, ID = id, Event = Events.Disarming, Timestamp = timestamp };
                                        args.Start = !partition.Status.ArmingState.Contains("A");
                                        CommsManager.Instance?.StatusChangedEvent(item, args);
                                        ReportManager.Instance?.StatusChangedEvent(item, args);

                                        NeedUpdate = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Status Change Partition Error: {Ex.Message}");
            }
        }

        private void ProcessStatusOutputs(object change, DateTime timestamp)
        {
            // Handles pushed output states. An event fires only when an output moves between on,
            // meaning "ON" or "OPEN", and any other state.
            try
            {
                // Lettura di tutti gli item correlati alla centrale e popolamento dati Status
                var outputs = CurrentSystem.ElencoUscite;
                var items = OutItemManager.Instance.GetItems(CurrentItemCentrale);

                foreach (var element in (Dictionary<string, object>[])change)
                {
                    var output = outputs.Find(X => X.Config.KS_ID.Equals(element["ID"]));

                    if (output != null)
                    {
                        // Outputs without a platform item, or entries without STA, are skipped.
                        var item = items.Find(X => X.FQID.ObjectId.Equals(output.ItemID));

                        if (item != null)
                            if (element.ContainsKey("STA"))
                            {
                                var id = (string)element["ID"];
                                // Example: "OFF" to "ON" starts an OUT event, "ON" to "OFF" ends
                                // it, and "ON" to "OPEN" is stored with no event.
                                bool wasON = output.Status.OperativeStatus.Equals("ON") || output.Status.OperativeStatus.Equals("OPEN");
                                output.Status.OperativeStatus = (string)element["STA"];
                                if (!(output.Status.OperativeStatus.Equals("ON") || output.Status.OperativeStatus.Equals("OPEN")).Equals(wasON))
                                {
                                    var args = new StatusChangeEvent { System = CurrentSystem.ID, Element = EventsOrigin.Output, ID = id, Event = Events.OUT, Timestamp = timestamp };
                                    // Start is true when the new state counts as on.
                                    args.Start = output.Status.OperativeStatus.Equals("ON") || output.Status.OperativeStatus.Equals("OPEN");
                                    CommsManager.Instance?.StatusChangedEvent(item, args);
                                    ReportManager.Instance?.StatusChangedEvent(item, args);
                                    NeedUpdate = true;
                                }
                            }
                    }
                }
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Status Change Output Error: {Ex.Message}");
            }
        }

        private void ProcessStatusConnection(object change, DateTime timestamp)
        {
            try
            {
                var centrale = CurrentSystem.Centrale;
                var svpItem = CurrentItemCentrale;

                foreach (var chg in (Dictionary<string, object>[])change)
                {
                    // Only entries carrying INET are handled, and those must also carry ID, which
                    // becomes the event's ID.
                    if (chg.ContainsKey("INET"))
                    {
                        var id = (string)chg["ID"];
                        string prev = centrale.Status.NetLink;
                        string cur = (string)chg["INET"];
                        // A change of network link raises a ConnectionChange event with Start
                        // always true, whatever the direction.
                        if (!prev.Equals(cur))
                        {
                            centrale.Status.NetLink = cur;
                            var args = new StatusChangeEvent { System = CurrentSystem.ID, Element = EventsOrigin.SecurityPanel, ID = id, Event = Events.ConnectionChange, Start = true, Timestamp = timestamp };
                            CommsManager.Instance?.StatusChangedEvent(svpItem, args);
                            ReportManager.Instance?.StatusChangedEvent(svpItem, args);
                            NeedUpdate = true;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Status Change Connections Error: {Ex.Message}");
            }
        }

        private void ProcessStatusFaults(object change, DateTime timestamp)
        {
            // Fault fields present in an entry are converted with ExtractOptions and stored. No
            // event is raised and NeedUpdate stays false, so these values are saved only when
            // another change in the same pass asks for a save.
            try
            {
                // Keys not listed below are ignored.
                foreach (var chg in (Dictionary<string, object>[])change)
                {
                    if (chg.ContainsKey("PS_MISS"))
                        CurrentSystem.Centrale.Status.Guasti.PowerFailure = ExtractOptions(chg, "PS_MISS");
                    if (chg.ContainsKey("PS_LOW"))
                        CurrentSystem.Centrale.Status.Guasti.LowPower = ExtractOptions(chg, "PS_LOW");
                    if (chg.ContainsKey("PS_FAULT"))
                        CurrentSystem.Centrale.Status.Guasti.ChargerFault = ExtractOptions(chg, "PS_FAULT");
                    if (chg.ContainsKey("FUSE"))
                        CurrentSystem.Centrale.Status.Guasti.OpenFuse = ExtractOptions(chg, "FUSE");
                    if (chg.ContainsKey("LOW_BATT"))
                        CurrentSystem.Centrale.Status.Guasti.LowBattery = ExtractOptions(chg, "LOW_BATT");
                    if (chg.ContainsKey("BAD_BATT"))
                        CurrentSystem.Centrale.Status.Guasti.BadBattery = ExtractOptions(chg, "BAD_BATT");
                    if (chg.ContainsKey("LOST_BUS"))
                        CurrentSystem.Centrale.Status.Guasti.LostBusPeripheral = ExtractOptions(chg, "LOST_BUS");
                    if (chg.ContainsKey("LOST_WLS"))
                        CurrentSystem.Centrale.Status.Guasti.LostWlsPeripheral = ExtractOptions(chg, "LOST_WLS");
                    if (chg.ContainsKey("LOST_IP_PER"))
                        CurrentSystem.Centrale.Status.Guasti.LostIpPeripheral = ExtractOptions(chg, "LOST_IP_PER");
                    if (chg.ContainsKey("ZONE"))
                        CurrentSystem.Centrale.Status.Guasti.ZoneFault = ExtractOptions(chg, "ZONE");
                    if (chg.ContainsKey("COMMUNICATION"))
                        CurrentSystem.Centrale.Status.Guasti.CommunicationFault = ExtractOptions(chg, "COMMUNICATION");
                    if (chg.ContainsKey("SYSTEM"))
                        CurrentSystem.Centrale.Status.Guasti.SystemFault = ExtractOptions(chg, "SYSTEM");
                }
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Status Change Fault Error: {Ex.Message}");
            }
        }

        private void ProcessStatusTampers(object change, DateTime timestamp)
        {
            // Same conversion and storage rules as ProcessStatusFaults, applied to the tamper
            // fields.
            try
            {
                foreach (var chg in (Dictionary<string, object>[])change)
                {
                    if (chg.ContainsKey("PANEL"))
                        CurrentSystem.Centrale.Status.Sabotaggi.SecurityPanel = ExtractOptions(chg, "PANEL");
                    if (chg.ContainsKey("BUS_PER"))
                        CurrentSystem.Centrale.Status.Sabotaggi.PeripheralBus = ExtractOptions(chg, "BUS_PER");
                    if (chg.ContainsKey("WLS_PER"))
                        CurrentSystem.Centrale.Status.Sabotaggi.PeripheralWls = ExtractOptions(chg, "WLS_PER");
                    if (chg.ContainsKey("IP_PER"))
                        CurrentSystem.Centrale.Status.Sabotaggi.PeripheralIP = ExtractOptions(chg, "IP_PER");
                    if (chg.ContainsKey("JAM_868"))
                        CurrentSystem.Centrale.Status.Sabotaggi.RadioJamming = ExtractOptions(chg, "JAM_868");
                    if (chg.ContainsKey("LOST_BUS"))
                        CurrentSystem.Centrale.Status.Sabotaggi.LostBusPeripheral = ExtractOptions(chg, "LOST_BUS");
                    if (chg.ContainsKey("LOST_WLS"))
                        CurrentSystem.Centrale.Status.Sabotaggi.LostWlsPeripheral = ExtractOptions(chg, "LOST_WLS");
                    if (chg.ContainsKey("LOST_IP_PER"))
                        CurrentSystem.Centrale.Status.Sabotaggi.LostIpPeripheral = ExtractOptions(chg, "LOST_IP_PER");
                    if (chg.ContainsKey("ZONE"))
                        CurrentSystem.Centrale.Status.Sabotaggi.ZoneTampering = ExtractOptions(chg, "ZONE");
                }
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Status Change Tampering Error: {Ex.Message}");
            }
        }

        private void ProcessStatusPanel(object change, DateTime timestamp)
        {
            // Copies voltages and INFO when present; no event and no save request.
            try
            {
                foreach (var chg in (Dictionary<string, object>[])change)
                {
                    if (chg.ContainsKey("M"))
                        CurrentSystem.Centrale.Status.MainVoltage = (string)chg["M"];

                    if (chg.ContainsKey("B"))
                        CurrentSystem.Centrale.Status.BatteryVoltage = (string)chg["B"];

                    if (chg.ContainsKey("INFO"))
                        CurrentSystem.Centrale.Status.OtherInfo = (string)chg["INFO"];
                }
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Status Change Panel Error: {Ex.Message}");
            }
        }

        private void ProcessStatusBusSensors(object change, DateTime timestamp)
        {
            // Finds the bus sensor by category, panel ID and type. Its status and INFO are
            // updated, and a Lost event goes to the report manager when its status moves into or
            // out of "IL".
            try
            {
                var peripherals = CurrentSystem.ElencoPeriferiche;

                foreach (var chg in (Dictionary<string, object>[])change)
                {
                    // Entries without ID or TYP make the lookup throw, which ends processing of
                    // the whole change.
                    var peripheral = peripherals.Find(X => X.Config.Category.Equals("BUS_SENSORS") &&
                                                           X.Config.KS_ID.Equals(chg["ID"]) &&
                                                           X.Config.Type.Equals(chg["TYP"]));

                    if (peripheral != null)
                    {
                        // The XML snapshot is taken before the update and passed as the event ID,
                        // so the report carries the peripheral as it was before this change.
                        var peripheralBackup = peripheral.ToXML();

                        // "IL" is the status that counts as lost for wired and IP peripherals.
                        bool wasLost = peripheral.Status.OperativeStatus.Equals("IL");

                        bool isLost = false;

                        // Without STA, isLost stays false and the status is not changed.
                        if (chg.ContainsKey("STA"))
                        {
                            peripheral.Status.OperativeStatus = (string)chg["STA"];
                            isLost = peripheral.Status.OperativeStatus.Equals("IL");
                        }
                        if (chg.ContainsKey("INFO"))
                            peripheral.Status.OtherInfo = (string)chg["INFO"];

                        // Start is true when the peripheral leaves "IL" and false when it enters
                        // it. Only the report manager is told, with a null sender.
                        if (!isLost.Equals(wasLost))
                        {
                            var args = new StatusChangeEvent { System = CurrentSystem.ID, Element = EventsOrigin.Peripheral, ID = peripheralBackup, Event = Events.Lost, Timestamp = timestamp };
                            if (!isLost)
                            {
                                args.Start = true;
                                ReportManager.Instance?.StatusChangedEvent(null, args);
                            }
                            else
                            {
                                args.Start = false;
                                ReportManager.Instance?.StatusChangedEvent(null, args);
                            }

                            NeedUpdate = true;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Status Change Bus Sensors Error: {Ex.Message}");
            }
        }

        private void ProcessStatusHaSensors(object change, DateTime timestamp)
        {
            try
            {
                var peripherals = CurrentSystem.ElencoPeriferiche;

                foreach (var chg in (Dictionary<string, object>[])change)
                {
                    // Matches the category name from the program list, "BUS_HAS", even though the
                    // change arrives under the STATUS_BUS_HA_SENSORS key.
                    var peripheral = peripherals.Find(X => X.Config.Category.Equals("BUS_HAS") &&
                                                           X.Config.KS_ID.Equals(chg["ID"]) &&
                                                           X.Config.Type.Equals(chg["TYP"]));

                    if (peripheral != null)
                    {
                        var peripheralBackup = peripheral.ToXML();

                        bool wasLost = peripheral.Status.OperativeStatus.Equals("IL");

                        bool isLost = false;

                        if (chg.ContainsKey("STA"))
                        {
                            peripheral.Status.OperativeStatus = (string)chg["STA"];
                            isLost = peripheral.Status.OperativeStatus.Equals("IL");
                        }

                        if (chg.ContainsKey("INFO"))
                            peripheral.Status.OtherInfo = (string)chg["INFO"];

                        // Domus Status
                        if (chg.ContainsKey("DOMUS"))
                        {
                            // OtherInfo is reopened as a bracketed list before the DOMUS values
                            // are appended.
                            if (!peripheral.Status.OtherInfo.Equals("[]")) peripheral.Status.OtherInfo = "["; else peripheral.Status.OtherInfo = peripheral.Status.OtherInfo.Substring(0, peripheral.Status.OtherInfo.Length - 1) + ", ";

                            // Each DOMUS pair is appended as key: "value", followed by ", ".
                            Dictionary<string, object> domus = (Dictionary<string, object>)chg["DOMUS"];
                            foreach (KeyValuePair<string, object> kvp in domus)
                            {
                                peripheral.Status.OtherInfo += $"{kvp.Key}: \"{kvp.Value?.ToString()}\", ";
                            }
                            // Drops the final ", " and closes the list; a single pair K:V gives
                            // [K: "V"].
                            peripheral.Status.OtherInfo = peripheral.Status.OtherInfo.Substring(0, peripheral.Status.OtherInfo.Length - 2) + "]";

                            // Any DOMUS update is saved and refreshes the element's values in the
                            // tab control.
                            NeedUpdate = true;

                            // Refresh Properties
                            KSTabUserControl.Instance?.UpdateTreeValues(this, new KSDefinition.NewVariationEvent() { ElementoID = peripheral.ItemID });
                        }

                        // Sensor is LOST
                        if (!isLost.Equals(wasLost))
                        {
                            var args = new StatusChangeEvent { System = CurrentSystem.ID, Element = EventsOrigin.Peripheral, ID = peripheralBackup, Event = Events.Lost, Timestamp = timestamp };
                            if (!isLost)
                            {
                                args.Start = true;
                                ReportManager.Instance?.StatusChangedEvent(null, args);
                            }
                            else
                            {
                                args.Start = false;
                                ReportManager.Instance?.StatusChangedEvent(null, args);
                            }

                            NeedUpdate = true;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Status Change Bus HA Sensors Error: {Ex.Message}");
            }
        }

        private void ProcessStatusBusPeripherals(object change, DateTime timestamp)
        {
            try
            {
                var peripherals = CurrentSystem.ElencoPeriferiche;

                foreach (var chg in (Dictionary<string, object>[])change)
                {
                    // One handler serves BUS_UIS, BUS_IOS and BUS_SIRENS, matched by panel ID and
                    // type, with the same "IL" lost rule as bus sensors.
                    var peripheral = peripherals.Find(X => ((X.Config.Category.Equals("BUS_UIS") || X.Config.Category.Equals("BUS_IOS") || X.Config.Category.Equals("BUS_SIRENS"))
                                                           && X.Config.KS_ID.Equals(chg["ID"]) && X.Config.Type.Equals(chg["TYP"])));

                    if (peripheral != null)
                    {
                        var peripheralBackup = peripheral.ToXML();

                        bool wasLost = peripheral.Status.OperativeStatus.Equals("IL");

                        bool isLost = false;

                        if (chg.ContainsKey("STA"))
                        {
                            peripheral.Status.OperativeStatus = (string)chg["STA"];
                            isLost = peripheral.Status.OperativeStatus.Equals("IL");
                        }

                        if (chg.ContainsKey("INFO"))
                            peripheral.Status.OtherInfo = (string)chg["INFO"];

                        if (!isLost.Equals(wasLost))
                        {
                            var args = new StatusChangeEvent { System = CurrentSystem.ID, Element = EventsOrigin.Peripheral, ID = peripheralBackup, Event = Events.Lost, Timestamp = timestamp };
                            if (!isLost)
                            {
                                args.Start = true;
                                ReportManager.Instance?.StatusChangedEvent(null, args);
                            }
                            else
                            {
                                args.Start = false;
                                ReportManager.Instance?.StatusChangedEvent(null, args);
                            }

                            NeedUpdate = true;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Status Change BUS Pheripherals Error: {Ex.Message}");
            }
        }

        private void ProcessStatusWlsSensors(object change, DateTime timestamp)
        {
            try
            {
                var peripherals = CurrentSystem.ElencoPeriferiche;

                foreach (var chg in (Dictionary<string, object>[])change)
                {
                    // Wireless sensors are matched by category and panel ID only; change entries
                    // carry no type for them.
                    var peripheral = peripherals.Find(X => (X.Config.Category.Equals("WLS_SENSORS")) && X.Config.KS_ID.Equals(chg["ID"]));

                    if (peripheral != null)
                    {
                        var peripheralBackup = peripheral.ToXML();

                        // For wireless peripherals, a status that parses as an integer counts as
                        // lost and any other text does not.
                        bool wasLost = int.TryParse(peripheral.Status.OperativeStatus, out _);

                        bool isLost = false;

                        if (chg.ContainsKey("RF_STA"))
                        {
                            peripheral.Status.OperativeStatus = (string)chg["RF_STA"];
                            // RF_STA is the wireless counterpart of STA; without it the sensor
                            // counts as not lost in this entry.
                            isLost = int.TryParse(peripheral.Status.OperativeStatus, out _);
                        }

                        if (chg.ContainsKey("INFO"))
                            peripheral.Status.OtherInfo = (string)chg["INFO"];

                        if (!isLost.Equals(wasLost))
                        {
                            var args = new StatusChangeEvent { System = CurrentSystem.ID, Element = EventsOrigin.Peripheral, ID = peripheralBackup, Event = Events.Lost, Timestamp = timestamp };
                            if (!isLost)
                            {
                                args.Start = true;
                                ReportManager.Instance?.StatusChangedEvent(null, args);
                            }
                            else
                            {
                                args.Start = false;
                                ReportManager.Instance?.StatusChangedEvent(null, args);
                            }

                            NeedUpdate = true;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Status Change Wls Sensors Error: {Ex.Message}");
            }
        }

        private void ProcessStatusWlsPeripherals(object change, DateTime timestamp)
        {
            try
            {
                var peripherals = CurrentSystem.ElencoPeriferiche;

                foreach (var chg in (Dictionary<string, object>[])change)
                {
                    // WLS_IOS and WLS_SIRENS share this handler and follow the same integer lost
                    // rule as wireless sensors.
                    var peripheral = peripherals.Find(X => ((X.Config.Category.Equals("WLS_IOS") || X.Config.Category.Equals("WLS_SIRENS"))
                                                           && X.Config.KS_ID.Equals(chg["ID"])));

                    if (peripheral != null)
                    {
                        var peripheralBackup = peripheral.ToXML();

                        // Same snapshot-then-compare sequence as the other peripheral handlers.
                        bool wasLost = int.TryParse(peripheral.Status.OperativeStatus, out _);

                        bool isLost = false;

                        if (chg.ContainsKey("RF_STA"))
                        {
                            peripheral.Status.OperativeStatus = (string)chg["RF_STA"];
                            isLost = int.TryParse(peripheral.Status.OperativeStatus, out _);
                        }

                        if (chg.ContainsKey("INFO"))
                            peripheral.Status.OtherInfo = (string)chg["INFO"];

                        if (!isLost.Equals(wasLost))
                        {
                            var args = new StatusChangeEvent { System = CurrentSystem.ID, Element = EventsOrigin.Peripheral, ID = peripheralBackup, Event = Events.Lost, Timestamp = timestamp };
                            if (!isLost)
                            {
                                args.Start = true;
                                ReportManager.Instance?.StatusChangedEvent(null, args);
                            }
                            else
                            {
                                args.Start = false;
                                ReportManager.Instance?.StatusChangedEvent(null, args);
                            }

                            NeedUpdate = true;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Status Change Wls Pheripherals Error: {Ex.Message}");
            }
        }

        private void ProcessStatusIpPeripherals(object change, DateTime timestamp)
        {
            try
            {
                var peripherals = CurrentSystem.ElencoPeriferiche;

                foreach (var chg in (Dictionary<string, object>[])change)
                {
                    // IP keypads and panels in IP_UIS are matched by panel ID and type and follow
                    // the "IL" lost rule.
                    var peripheral = peripherals.Find(X => (X.Config.Category.Equals("IP_UIS")
                                                           && X.Config.KS_ID.Equals(chg["ID"]) && X.Config.Type.Equals(chg["TYP"])));

                    if (peripheral != null)
                    {
                        var peripheralBackup = peripheral.ToXML();

                        bool wasLost = peripheral.Status.OperativeStatus.Equals("IL");

                        bool isLost = false;

                        if (chg.ContainsKey("STA"))
                        {
                            peripheral.Status.OperativeStatus = (string)chg["STA"];
                            isLost = peripheral.Status.OperativeStatus.Equals("IL");
                        }

                        if (chg.ContainsKey("INFO"))
                            peripheral.Status.OtherInfo = (string)chg["INFO"];

                        if (!isLost.Equals(wasLost))
                        {
                            var args = new StatusChangeEvent { System = CurrentSystem.ID, Element = EventsOrigin.Peripheral, ID = peripheralBackup, Event = Events.Lost, Timestamp = timestamp };
                            if (!isLost)
                            {
                                args.Start = true;
                                ReportManager.Instance?.StatusChangedEvent(null, args);
                            }
                            else
                            {
                                args.Start = false;
                                ReportManager.Instance?.StatusChangedEvent(null, args);
                            }

                            NeedUpdate = true;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Status Change IP Pheripherals Error: {Ex.Message}");
            }
        }

        private void ProcessStatusIpGateways(object change, DateTime timestamp)
        {
            try
            {
                var peripherals = CurrentSystem.ElencoPeriferiche;

                foreach (var chg in (Dictionary<string, object>[])change)
                {
                    // IP gateways follow the same "IL" rule and can also report an address.
                    var peripheral = peripherals.Find(X => (X.Config.Category.Equals("IP_GATEWAYS")
                                                           && X.Config.KS_ID.Equals(chg["ID"]) && X.Config.Type.Equals(chg["TYP"])));

                    if (peripheral != null)
                    {
                        var peripheralBackup = peripheral.ToXML();

                        bool wasLost = peripheral.Status.OperativeStatus.Equals("IL");

                        bool isLost = false;

                        if (chg.ContainsKey("STA"))
                        {
                            peripheral.Status.OperativeStatus = (string)chg["STA"];
                            isLost = peripheral.Status.OperativeStatus.Equals("IL");
                        }

                        // IP_ADDR replaces the placeholder TAG set by FillPeripheralList, but only
                        // in an entry whose new status is "IL".
                        if (isLost && chg.ContainsKey("IP_ADDR"))
                        {
                            // GSM IP address assigned
                            peripheral.Config.TAG = (string)chg["IP_ADDR"];
                            NeedUpdate = true;
                        }

                        if (chg.ContainsKey("INFO"))
                            peripheral.Status.OtherInfo = (string)chg["INFO"];

                        // The Lost event is raised after the address is stored, with the snapshot
                        // taken before either change.
                        if (!isLost.Equals(wasLost))
                        {
                            var args = new StatusChangeEvent { System = CurrentSystem.ID, Element = EventsOrigin.Peripheral, ID = peripheralBackup, Event = Events.Lost, Timestamp = timestamp };
                            if (!isLost)
                            {
                                args.Start = true;
                                ReportManager.Instance?.StatusChangedEvent(null, args);
                            }
                            else
                            {
                                args.Start = false;
                                ReportManager.Instance?.StatusChangedEvent(null, args);
                            }

                            NeedUpdate = true;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                Logger.Log(Logger.LogMsgType.Error, $"Status Change IP Gateways Error: {Ex.Message}");
            }
        }

        #endregion
    }
}
