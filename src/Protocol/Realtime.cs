/*
 * Keeps a WebSocket session to a security panel open for realtime events: after a login exchange
 * it asks the panel to start pushing events, then runs a receive loop that parses each message and
 * passes it to the owning KS_WSOCK. Requests and answers share one field. SendMessageAsync clears
 * ReceivedMessageParameters and starts a one-shot receiver, ChangesReceived stores the parsed
 * message there, and WaitForAnswer spins until it is filled or 5 seconds pass. A timer started by
 * the constructor checks the socket every 10 seconds and restarts a started session that is not
 * connected.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Text;
using CalroVan.Extension;
using CalroVan.Background;
using CalroVan.Common;
using CalroVan.Admin;
using VideoOS.Platform.Messaging;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using System.Timers;

namespace CalroVan.Protocol
{
    internal class Realtime : IDisposable
    {
        #region Event Handlers

        public bool IsOnline {get; internal set;}
        /// <summary>
        /// Setting the host ID also makes it the messenger's receiver ID, so myMessenger must exist
        /// first; Login sets it from the SENDER field of a successful login answer.
        /// </summary>
        public string HostID
        {
            get { return _HostID; }
            internal set
            {
                _HostID = value;
                myMessenger.ReceiverID = value;
            }
        }

        /// <summary>
        /// The timer keeps this in step with the socket. ConnectAsync sets it to Connected or
        /// Error, and stopping sets it to Disconnected. While realtime mode is on, any value other
        /// than Connected makes the timer restart the session.
        /// </summary>
        public KS_WSOCK.ConnectionStatus ClientStatus { get; internal set; } = KS_WSOCK.ConnectionStatus.Disconnected;

        public bool IsSecureProtocol { get; internal set; }
        /// <summary>
        /// Counts REGISTER_ACK messages with a payload, CHANGES messages addressed to this
        /// ClientID, and every NM_CHANGES message; NM_CHANGES is counted before its payload is
        /// checked.
        /// </summary>
        public long RxPacketsCount { get; set; }

        #endregion

        #region Public Attributes

        /// <summary>
        /// Sizes the receive buffers, the initial capacity of each message stream and the decode
        /// buffer in ChangesReceived, so a message longer than this is dropped when ChangesReceived
        /// reads it.
        /// </summary>
        public int ReceiverBufferSize { get; set; } = 524288; //512kb

        #endregion

        #region Constant, Private and Internal Attributes

        internal const string PAYLOAD_NODE = "PAYLOAD";
        internal const string RESULT_NODE = "RESULT";
        private KsMessageManager myMessenger;
        private const string KS_PROTOCOL = "KS_WSOCK";
        /// <summary>
        /// New for each instance. It identifies this client to the messenger and is the key this
        /// receiver looks for inside CHANGES payloads.
        /// </summary>
        private readonly Guid ClientID = Guid.NewGuid();
        internal ClientWebSocket       realtimeClient;
        /// <summary>
        /// Replaced on each connect, accepted start and busy-loop call. Receive calls read the
        /// field anew each time, so cancelling it ends the receive pending on it, and the next
        /// receive uses the replacement.
        /// </summary>
        internal CancellationTokenSource realtimeCTS;
        private readonly Uri HostURI;
        private string LoginID;
        /// <summary>
        /// Written by ChangesReceived on the receive tasks and polled by WaitForAnswer on the
        /// calling thread; volatile so the spinning reader sees a newly assigned dictionary.
        /// </summary>
        private volatile Dictionary<string, object> ReceivedMessageParameters = new Dictionary<string, object>();
        private readonly string UserPIN;
        private readonly SecuritySystem Sistema;
        private readonly KS_WSOCK Parent;
        /// <summary>
        /// Read by the receive loop and the timer on other threads. It is set true once the panel
        /// accepts the realtime start and set false by StopRealtime.
        /// </summary>
        internal volatile bool IsRealtimeMode = false;
        private const long SCHEDULE_MILLISEC = 10000;//ms
        /// <summary>
        /// Stops a second receive loop from starting on the same socket; only the running loop
        /// resets it, when it ends.
        /// </summary>
        private bool RealTimeLoopIsBusy = false;
        private System.Timers.Timer PeriodicTimer = new System.Timers.Timer();
        private string _HostID = string.Empty;

        #endregion

        public Realtime(Uri hostURI, SecuritySystem sistema, KS_WSOCK parent)
        {
            HostURI = hostURI;
            Sistema = sistema;
            UserPIN = Sistema.Centrale.Config.UserPIN;
            IsSecureProtocol = Sistema.Centrale.Config.IsWSS;
            Parent = parent;

            // A 10 ms first interval runs the status check almost at once; OnElapsedTime then
            // switches the timer to SCHEDULE_MILLISEC.
            PeriodicTimer.Interval = 10; //first run immediate
            PeriodicTimer.Elapsed += OnElapsedTime;
            PeriodicTimer.Start();
        }

        #region Session Management Functions

        private void OnElapsedTime(Object source, ElapsedEventArgs e)
        {
            // Stopping first keeps ticks from overlapping while a restart is under way; the timer
            // starts again at the end with the 10 second interval.
            PeriodicTimer.Stop();

            // Brings ClientStatus in line with the real socket state, but only while the parent
            // link is online and a socket has been created.
            if (Parent.IsOnline && realtimeClient != null)
            {
                if (realtimeClient.State != WebSocketState.Open)
                {
                    if (ClientStatus == KS_WSOCK.ConnectionStatus.Connected)
                    {
                        ClientStatus = KS_WSOCK.ConnectionStatus.Disconnected;
                    }
                }
                else
                {
                    if (ClientStatus != KS_WSOCK.ConnectionStatus.Connected)
                    {
                        ClientStatus = KS_WSOCK.ConnectionStatus.Connected;
                    }
                }
            }
            // Restarts only a session that was started and not stopped: realtime mode must be on,
            // and the token source must exist and not be cancelled. For example, after
            // ConnectAsync fails the status is Error, so a restart is tried every 10 seconds.
            // Wait(300) blocks the timer thread for at most 300 ms, and the start carries on in
            // the background after that.
            if (!ClientStatus.Equals(KS_WSOCK.ConnectionStatus.Connected) && realtimeCTS != null && !realtimeCTS.IsCancellationRequested && IsRealtimeMode)
            {
                Logger.Log(Logger.LogMsgType.Info, "Realtime Session Aborted, Trying to Restart ...");
                ClientStatus = KS_WSOCK.ConnectionStatus.Disconnected;
                StartRealtime().Wait(300);
            }

            PeriodicTimer.Interval = SCHEDULE_MILLISEC;
            PeriodicTimer.Start();
        }

        public async Task<bool> StartRealtime() //Realtime and Events WebSocket
        {
            if (!Parent.IsOnline)
            {
                Logger.Log(Logger.LogMsgType.Info, "Can't Start Realtime Session, Connection is OffLine");
                return false;
            }

            // The configured panel item is looked up only to name it in the log.
            Item it = SecurityPanelItemManager.Instance.GetItems().Find(X => X.FQID.ObjectId.Equals(Sistema.Centrale.ItemID));
            if (it != null)
                Logger.Log(Logger.LogMsgType.Info, "Start Realtime Session (" + it.Name + ")");
            else
                Logger.Log(Logger.LogMsgType.Info, "Start Realtime Session [New Security Panel]");

            // Each start creates a new messenger bound to this instance's ClientID, and every
            // failing path below disposes it.
            myMessenger = new KsMessageManager(ClientID);

            bool loggedin = await Login();
            if (!loggedin)
            {
                myMessenger.Dispose();
                return false;
            }

            //try set session realtime
            try
            {
                await SendMessageAsync(myMessenger.RealtimeEventsStartMessage(LoginID));
                // A start the panel refuses or leaves unanswered ends here, so the session is not
                // taken as running.
                if (!WaitForAnswer() || !((Dictionary<string, object>)ReceivedMessageParameters[PAYLOAD_NODE])[RESULT_NODE].Equals("OK"))
                {
                    Logger.Log(Logger.LogMsgType.Info, "Realtime Session Refused");
                    myMessenger.Dispose();
                    return false;
                }

                // Replacing the token source cancels any receive still pending on the old one, so
                // later receives use a fresh, uncancelled token.
                realtimeCTS.Cancel();
                realtimeCTS.Dispose();
                realtimeCTS = new CancellationTokenSource();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogMsgType.Error, "Exception: " + ex.Message);
                myMessenger.Dispose();
                return false;
            }

            IsRealtimeMode = true;

            try
            {
                ReceivedMessageParameters.Clear();
                if (realtimeClient.State != WebSocketState.Open)
                {
                    await ConnectAsync();
                }
                // Wait(100) only lets the loop begin. The loop keeps running in the background
                // until realtime mode ends, and StartRealtime returns true without waiting for it.
                RealtimeLoop().Wait(100);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogMsgType.Error, "Receiving Error: " + ex.Message);
                return false;
            }

            return true;
        }

        public async Task StopRealtime()
        {
            // Clearing the flag first makes the receive loop exit after its current message and
            // keeps its expected errors out of the log.
            IsRealtimeMode = false;

            // No connection yet, e.g. the panel was offline at start, leaves nothing to stop.
            if (realtimeClient?.State != WebSocketState.Open)
                return;

            try
            {
                // The stop request is sent under a fresh login and followed by a logout. If that
                // login fails, the socket is still closed below.
                bool loggedin = await Login();
                if (loggedin)
                {
                    await SendMessageAsync(myMessenger.RealtimeEventsStopMessage(LoginID));
                    WaitForAnswer();

                    await Logout();
                }
                //Disconnect Logic
                if (realtimeClient.State == WebSocketState.Open)
                    await DisconnectAsync();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogMsgType.Error, "Stopping Error: " + ex.Message);
            }
            finally
            {
                // The messenger is disposed and the status set to Disconnected whether or not the
                // stop exchange succeeded.
                myMessenger.Dispose();
                ClientStatus = KS_WSOCK.ConnectionStatus.Disconnected;
            }

            Item it = SecurityPanelItemManager.Instance.GetItems().Find(X => X.FQID.ObjectId.Equals(Sistema.Centrale.ItemID));
            if (it != null)
                Logger.Log(Logger.LogMsgType.Info, "Stop Realtime Session (" + it.Name + ")");
            else
                Logger.Log(Logger.LogMsgType.Info, "Stop Realtime Session [New Security Panel]");
        }

        /// <summary>
        /// Reads exactly one message, possibly spread over several frames, into a stream and hands
        /// it to ChangesReceived, which stores the parsed result for WaitForAnswer. Errors,
        /// including cancellation of realtimeCTS, are only logged.
        /// </summary>
        private async Task AnswerReceiver()
        {
            MemoryStream ReceiverStream = null;
            var buffer = new ArraySegment<byte>(new byte[ReceiverBufferSize]);
            try
            {
                ReceiverStream = new MemoryStream(ReceiverBufferSize);
                WebSocketReceiveResult result;
                do
                {
                    result = await realtimeClient.ReceiveAsync(buffer, realtimeCTS.Token);
                    if (result.MessageType != WebSocketMessageType.Close)
                        ReceiverStream.Write(buffer.Array, buffer.Offset, result.Count);
                } while (!result.EndOfMessage);

                // Tests the byte count of the last frame read, then rewinds the stream so
                // ChangesReceived reads from the start.
                if (result.Count > 0)
                {
                    ReceiverStream.Position = 0;
                    ChangesReceived(ReceiverStream);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogMsgType.Error, "Answer Receiver Error: " + ex.Message);
            }
            finally
            {
                ReceiverStream?.Dispose();
            }
        }

        private async Task RealtimeLoop()
        {
            // A call while a loop is running does not start another. It swaps the token source,
            // which cancels the running loop's pending receive and ends that loop; a later call
            // then starts a new loop.
            if (RealTimeLoopIsBusy)
            {
                Logger.Log(Logger.LogMsgType.Info, "RealTime Receiver Loop Busy");
                realtimeCTS.Cancel();
                realtimeCTS.Dispose();
                realtimeCTS = new CancellationTokenSource();
                return;
            }
            RealTimeLoopIsBusy = true;
            Item it = SecurityPanelItemManager.Instance.GetItems().Find(X => X.FQID.ObjectId.Equals(Sistema.Centrale.ItemID));
            Logger.Log(Logger.LogMsgType.Info, "Starting RealTime Receiver Loop for \"" + (it != null ? it.Name : "Unknown") + "\"...");
            MemoryStream ReceiverStream = null;
            var buffer = new ArraySegment<byte>(new byte[ReceiverBufferSize]);
            try
            {
                // Each pass reads one full message, frame by frame until EndOfMessage, into a new
                // stream. A Close message ends the loop.
                while (IsRealtimeMode)
                {
                    ReceiverStream = new MemoryStream(ReceiverBufferSize);
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await realtimeClient.ReceiveAsync(buffer, realtimeCTS.Token);
                        if (result.MessageType != WebSocketMessageType.Close)
                            ReceiverStream.Write(buffer.Array, buffer.Offset, result.Count);
                    } while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close)
                        break;

                    if (result.Count > 0)
                    {
                        ReceiverStream.Position = 0;
                        ChangesReceived(ReceiverStream);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors after a cancellation or after StopRealtime are expected and not logged.
                if (!realtimeCTS.IsCancellationRequested && IsRealtimeMode)
                    Logger.Log(Logger.LogMsgType.Error, "Realtime Receiver Error: " + ex.Message);
            }
            finally
            {
                // Streams handed to ChangesReceived are disposed there once read; this disposes
                // the last one created.
                ReceiverStream?.Dispose();
            }
            RealTimeLoopIsBusy = false;
        }

        /// <summary>
        /// Decodes one received message, checks its CRC, parses it through the messenger and
        /// dispatches on PAYLOAD_TYPE. A parsed, non-empty message that gets past the branches is
        /// stored in ReceivedMessageParameters for WaitForAnswer. If the parent protocol instance
        /// is no longer among the managed systems, this receiver disposes itself instead.
        /// </summary>
        private void ChangesReceived(Stream inputStream)
        {
            if (Parent == null || KSBackgroundPlugin.ManagedSystems.Find(X => X.ProtocolInstance.Equals(Parent)) == null)
            {
                Dispose();
                return;
            }

            bool EventConfigChanged = false;

            string message = "*";
            long length = inputStream.Length;

            try
            {
                if (length < 1)
                {
                    Logger.Log(Logger.LogMsgType.Error,"Input Stream Lenght = 0");
                    return;
                }
                // A message longer than ReceiverBufferSize makes this read throw; the catch below
                // logs it and the message is dropped.
                byte[] bytes = new byte[ReceiverBufferSize];
                inputStream.Read(bytes, 0, (int)inputStream.Length);
                message = Encoding.UTF8.GetString(bytes, 0, (int)inputStream.Length);
                inputStream?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogMsgType.Error, "Input Stream Error (" + length + "): " + ex.Message);
                return;
            }
            Logger.Log(Logger.LogMsgType.Info, "Packet Received (" + length + "): " + message);

            try
            {
                if (!myMessenger.VerifyCRC(message))
                {
                    Logger.Log(Logger.LogMsgType.Error, "Received Message with bad CRC: " + message);
                    return;
                }
            }
            catch(Exception ex)
            {
                Logger.Log(Logger.LogMsgType.Error, "CRC Check Error: " + ex.Message);
                return;
            }

            Dictionary<string, object> parameters, payload = null;
            try
            {
                parameters = myMessenger.GetMessageParameters(message);
                if (parameters != null && parameters.Count > 0)
                {
                    if(!parameters.ContainsKey("PAYLOAD_TYPE"))
                    {
                        Logger.Log(Logger.LogMsgType.Info, "PAYLOAD_TYPE Key NOT Found");
                        return;
                    }

                    //---------- REGISTER ACK ----------
                    if (parameters["PAYLOAD_TYPE"].Equals("REGISTER_ACK"))
                    {
                        if (parameters.ContainsKey(PAYLOAD_NODE))
                            payload =(Dictionary<string, object>)parameters[PAYLOAD_NODE];
                        if (payload != null)
                        {
                            RxPacketsCount++;

                            var ts = string.Empty;
                            if (parameters.ContainsKey("TIMESTAMP"))
                                ts = (string)parameters["TIMESTAMP"];
                            Parent.ChangesReceivedHandler(this, new KS_WSOCK.KS_MessageEventArgs()
                            {
                                MessageParameters = parameters,
                                Timestamp = ts
                            });
                        }
                    }
                    //---------- CHANGES ----------
                    else if (parameters["PAYLOAD_TYPE"].Equals("CHANGES"))
                    {
                        if (parameters.ContainsKey(PAYLOAD_NODE))
                            payload = (Dictionary<string, object>)parameters[PAYLOAD_NODE];
                        else
                        {
                            Logger.Log(Logger.LogMsgType.Info, "CHANGES-PAYLOAD Key NOT Found");
                            return;
                        }

                        //---------- Are you sure these changes are for you? ----------
                        bool mismatch = true;
                        // A CHANGES payload is keyed by client IDs. If no managed system's
                        // receiver ID appears in it, the message belongs to no live receiver and
                        // this one disposes itself.
                        for (int c = 0; c < KSBackgroundPlugin.ManagedSystems.Count; c++)
                        {
                            var ks = (KS_WSOCK)KSBackgroundPlugin.ManagedSystems[c].ProtocolInstance;
                            if (ks != null && ks.RealtimeReceiver != null)
                            {
                                if (payload.ContainsKey(ks.RealtimeReceiver.ClientID.ToString()))
                                {
                                    mismatch = false;
                                    break;
                                }
                            }
                        }
                        if (mismatch)
                        {
                            Dispose();
                            return;
                        }

                        //---------- Does it contains your ID?
                        if (payload.ContainsKey(ClientID.ToString()))
                        {
                            RxPacketsCount++;
                            var ts = string.Empty;
                            if (parameters.ContainsKey("TIMESTAMP"))
                                ts = (string)parameters["TIMESTAMP"];
                            parameters[PAYLOAD_NODE] = (Dictionary<string, object>)payload[ClientID.ToString()];// Reduce a level;
                            Parent.ChangesReceivedHandler(this, new KS_WSOCK.KS_MessageEventArgs()
                            {
                                MessageParameters = parameters,
                                Timestamp = ts
                            });
                        }
                    }
                    //---------- NuoveModifiche ----------
                    else if (parameters["PAYLOAD_TYPE"].Equals("NM_CHANGES"))
                    {
                        RxPacketsCount++;
                        payload = null;
                        if (parameters.ContainsKey(PAYLOAD_NODE))
                            payload = (Dictionary<string, object>)parameters[PAYLOAD_NODE];
                        else
                        {
                            Logger.Log(Logger.LogMsgType.Info, "NM_CHANGES-PAYLOAD Key NOT Found");
                            return;
                        }
                        // The configuration notice below is posted only when the SESSION entry has
                        // no STATE, or has STATE CLOSE with CONFIGURATION also present. Any other
                        // STATE, or CLOSE without CONFIGURATION, returns without storing the
                        // message.
                        if (payload.ContainsKey("CONFIGURATION"))
                            EventConfigChanged = true;

                        if (payload.ContainsKey("SESSION"))
                        {
                            var sessionValue = (Dictionary<string, object>)payload["SESSION"];
                            if (sessionValue != null)
                            {
                                if (sessionValue.ContainsKey("STATE"))
                                {
                                    if (!(sessionValue["STATE"].Equals("CLOSE") & EventConfigChanged))
                                    {
                                        return;
                                    }
                                }
                            }

                            // Without the configured panel item the event has no source, so
                            // nothing is posted and the message is not stored.
                            Item it = SecurityPanelItemManager.Instance.GetItems().Find(X => X.FQID.ObjectId.Equals(Sistema.Centrale.ItemID));
                            if (it == null)
                                return;

                            try
                            {
                                // The notice becomes an operational NEW_CONFIG_AVAILABLE analytics
                                // event with the panel item as its source, posted as a
                                // Server.NewEventCommand.
                                EventHeader ev = new EventHeader()
                                {
                                    ID = Guid.NewGuid(),
                                    Class = "Operational",
                                    Type = "NEW_CONFIG_AVAILABLE",
                                    Timestamp = DateTime.Now,
                                    Message = "KS.EventServerRequest",
                                    Name = it.Name,
                                    Source = new EventSource()
                                    {
                                        FQID = it.FQID,
                                        Name = it.Name,
                                        Description = "NEW_CONFIG_AVAILABLE"
                                    },
                                    MessageId = Guid.Empty
                                };
                                VideoOS.Platform.Data.AnalyticsEvent analyticsEvent = new VideoOS.Platform.Data.AnalyticsEvent()
                                {
                                    EventHeader = ev
                                };
                                Message msg = new Message("Server.NewEventCommand")
                                {
                                    Data = analyticsEvent,
                                    RelatedFQID = null
                                };
                                EnvironmentManager.Instance.PostMessage(msg);
                                EventConfigChanged = false;
                            }
                            catch (Exception ex)
                            {
                                Logger.Log(Logger.LogMsgType.Error, "Sending Config Changed Message Error: " + ex.Message);
                            }
                        }
                    }

                    // Stores the parsed message for WaitForAnswer; the branches above that return
                    // early skip this.
                    ReceivedMessageParameters = parameters;
                }
                else
                {
                    Logger.Log(Logger.LogMsgType.Error, "Received Message Empty");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogMsgType.Error, "Received Message Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Spins without sleeping until ChangesReceived fills ReceivedMessageParameters or 5000 ms
        /// pass, and returns whether anything arrived. It does not match the message to the
        /// request, so callers check CMD or RESULT themselves.
        /// </summary>
        private bool WaitForAnswer()
        {
            Stopwatch sw = new Stopwatch();
            try
            {
                sw.Start();
                while (ReceivedMessageParameters.Count == 0)
                {
                    if (sw.ElapsedMilliseconds > 5000)
                    {
                        Logger.Log(Logger.LogMsgType.Info, "Wait Response Timeout");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogMsgType.Error, "Wait Response Error: " + ex.Message);
                return false;
            }

            return ReceivedMessageParameters.Count > 0;
        }

        /// <summary>
        /// Clears the shared answer so WaitForAnswer sees only what arrives after this send. It
        /// reconnects if needed, sends the text as one frame and then starts AnswerReceiver.
        /// Because AnswerReceiver is async, awaiting the outer task from StartNew returns as soon
        /// as AnswerReceiver yields, not when the answer arrives. A failed connect or send returns
        /// without throwing, so the caller's WaitForAnswer times out after 5 seconds.
        /// </summary>
        private async Task SendMessageAsync(string message)
        {
            ReceivedMessageParameters.Clear();
            if (realtimeClient == null || realtimeClient.State != WebSocketState.Open)
            {
                await ConnectAsync();
                if (realtimeClient.State != WebSocketState.Open)
                {
                    Logger.Log(Logger.LogMsgType.Error, "Can't Send Message - Socket Status = " + realtimeClient.State.ToString());
                    return;
                }
            }
            try
            {
                await realtimeClient.SendAsync(new ArraySegment<byte>(message.ToByteArray()), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (WebSocketException ex)
            {
                Logger.Log(Logger.LogMsgType.Error, "Message Sending Error: " + ex.Message);
                return;
            }

            try
            {
                await Task.Factory.StartNew(AnswerReceiver, realtimeCTS.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            catch (WebSocketException ex)
            {
                Logger.Log(Logger.LogMsgType.Error, "Message Receiving Error: " + ex.Message);
                return;
            }
        }

        public long GetRxPacketsCount() { return RxPacketsCount; }
        #endregion

        #region Login Management Functions

        /// <summary>
        /// Sends the user PIN. On a LOGIN_RES answer with RESULT OK it keeps ID_LOGIN for later
        /// start, stop and logout messages and takes SENDER as the host ID. A missing key or wrong
        /// type in the answer is caught and gives false.
        /// </summary>
        public async Task<bool> Login()
        {
            await SendMessageAsync(myMessenger.LoginMessage("USER", UserPIN));
            if (WaitForAnswer())
            {
                try
                {
                    if (!ReceivedMessageParameters["CMD"].Equals("LOGIN_RES"))
                    {
                        return false;
                    }

                    if (((Dictionary<string, object>)ReceivedMessageParameters[PAYLOAD_NODE])[RESULT_NODE].Equals("OK"))
                    {
                        LoginID = ((Dictionary<string, object>)ReceivedMessageParameters[PAYLOAD_NODE])["ID_LOGIN"].ToString();
                        HostID = ReceivedMessageParameters["SENDER"] as string;
                        return true;
                    }
                    else
                    {
                        Logger.Log(Logger.LogMsgType.Info, "Login Refused = " + ((Dictionary<string, object>)ReceivedMessageParameters[PAYLOAD_NODE])[RESULT_NODE]);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogMsgType.Error, "Error Parsing Received Login Answer: " + ex.Message);
                    return false;
                }
            }
            else
            {
                Logger.Log(Logger.LogMsgType.Info, "No Login Response");
                return false;
            }
        }

        /// <summary>
        /// Ends the login that Login made, using its stored login ID. It returns false on no
        /// answer, on a command other than LOGOUT_RES, or on any RESULT but OK.
        /// </summary>
        public async Task<bool> Logout()
        {
            await SendMessageAsync(myMessenger.LogoutMessage("USER", LoginID));
            if (WaitForAnswer())
            {
                try
                {
                    if (!ReceivedMessageParameters["CMD"].Equals("LOGOUT_RES"))
                    {
                        return false;
                    }

                    if (((Dictionary<string, object>)ReceivedMessageParameters[PAYLOAD_NODE])[RESULT_NODE].Equals("OK"))
                        return true;
                    Logger.Log(Logger.LogMsgType.Info, "Logout Refused = " + ((Dictionary<string, object>)ReceivedMessageParameters[PAYLOAD_NODE])[RESULT_NODE]);
                    return false;
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogMsgType.Error, "Error Parsing Received Logout Answer: " + ex.Message);
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        #endregion

        #region WebSocket Connection and Functions

        /// <summary>
        /// Each call builds a new token source and a socket that asks for the KS_WSOCK subprotocol.
        /// For WSS the certificate check is set on the static ServicePointManager, so it applies to
        /// the whole application domain, not just this socket.
        /// </summary>
        private void InitClient()
        {
            realtimeCTS = new CancellationTokenSource();
            realtimeClient = new ClientWebSocket();
            realtimeClient.Options.AddSubProtocol(KS_PROTOCOL);
            realtimeClient.Options.UseDefaultCredentials = true;
            //Certificate & SSL option for WebSockets
            if (IsSecureProtocol)
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckCertificate.ValidateServerCertificate);
        }

        /// <summary>
        /// Always starts from a new socket through InitClient. A failure is logged and reported as
        /// ClientStatus Error rather than thrown.
        /// </summary>
        public async Task ConnectAsync()
        {
            InitClient();
            try
            {
                await realtimeClient.ConnectAsync(HostURI, realtimeCTS.Token);
                ClientStatus = KS_WSOCK.ConnectionStatus.Connected;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogMsgType.Error, "RT-Connection Error: " + ex.Message);
                ClientStatus = KS_WSOCK.ConnectionStatus.Error;
            }
        }

        public async Task DisconnectAsync()
        {
            if (realtimeClient == null)
            {
                Logger.Log(Logger.LogMsgType.Error,"Can't RT-Disconnect - Null Client");
                return;
            }

            if (realtimeClient.State == WebSocketState.Open)
            {
                // Cancels the token source after 2 seconds, so a receive still waiting on it ends
                // even if the close exchange stalls; the close calls themselves use no token.
                realtimeCTS.CancelAfter(TimeSpan.FromSeconds(2));
                try
                {
                    await realtimeClient.CloseOutputAsync(WebSocketCloseStatus.Empty, "", CancellationToken.None);
                    await realtimeClient.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    ClientStatus = KS_WSOCK.ConnectionStatus.Disconnected;
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogMsgType.Error, "RT-Disconnection Error: " + ex.Message);
                    ClientStatus = KS_WSOCK.ConnectionStatus.Error;
                }
                finally
                {
                    // The socket and token source are disposed whether or not closing succeeded;
                    // the next ConnectAsync creates new ones.
                    realtimeClient.Dispose();
                    realtimeCTS.Dispose();
                }
            }
        }
        #endregion

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops the timer, cancels the token source, aborts an open socket and releases the
        /// messenger. Any exception, such as one from objects DisconnectAsync already disposed, is
        /// swallowed, so a repeated call, for example from ChangesReceived, does not throw.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    PeriodicTimer.Stop();
                    PeriodicTimer.Dispose();
                    if (realtimeCTS != null)
                    {
                        realtimeCTS.Cancel(false);
                        realtimeCTS.Dispose();
                    }
                    if (realtimeClient != null)
                    {
                        if (realtimeClient.State == WebSocketState.Open)
                            realtimeClient.Abort();
                        realtimeClient.Dispose();
                    }
                    if (myMessenger != null)
                        myMessenger.Dispose();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
