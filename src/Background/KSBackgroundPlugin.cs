/*
 * Runs as a service-side background plugin that keeps one KS_WSOCK connection per enabled security
 * panel item. It turns platform messages into panel commands and mirrors panel state into item
 * icons, audit logs and report records. Init waits for the event server and for a configuration
 * signal, then registers three receivers and starts the BackgroundTask thread that drains
 * eventQueue. It then builds ManagedSystems from each item's SystemData XML, starts every system
 * and arms two timers. PeriodicCheck follows connection changes, added or removed panels and
 * LastUpdate edits, while WatchDog restarts systems that go silent. ManagedSystems, IpZoneTriggers
 * and the answer dictionary are shared by timer threads, the worker thread and the receivers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using CalroVan.Admin;
using CalroVan.Common;
using CalroVan.Protocol;
using VideoOS.Platform;
using VideoOS.Platform.Background;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;


namespace CalroVan.Background
{
	using Extension;
	using static KSDefinition;

	/// <summary>
	/// Registered by the platform as a BackgroundPlugin; the public Start/Restart methods and the
	/// Instance property let other classes drive the same set of managed systems.
	/// </summary>
	public class KSBackgroundPlugin : BackgroundPlugin
	{
		/// <summary>
		/// Only the first constructed instance is stored; the constructor leaves it unchanged for
		/// any later instance.
		/// </summary>
		public static KSBackgroundPlugin Instance { get; internal set; } = null;
		/// <summary>
		/// Holds one element per managed panel. Init fills it, PeriodicCheck adds and removes
		/// entries, and the timers, the worker thread and the receivers all iterate it. The
		/// volatile modifier covers only the reference, not the list contents.
		/// </summary>
		internal static volatile List<GlobalSystemElement> ManagedSystems = new List<GlobalSystemElement>();

		/// <summary>
		/// Polled by BackgroundTask on every loop pass; once Close sets it, the thread ends after
		/// the event it is handling or after its current 100 ms sleep.
		/// </summary>
		bool ThreadHasToStop = false;
		/// <summary>
		/// Reference to the worker started in Init; BackgroundTask sets it to null as it exits.
		/// </summary>
		Thread BackgroundThread;


		/// <summary>
		/// Also the gap PeriodicCheck waits after each run, because the handler stops the timer on
		/// entry and restarts it with this interval on exit.
		/// </summary>
		const Int64 CHECK_CONFIG_MILLISEC = 3000;                   // Controllo Modifiche Configurazione ogni 3 secondi;
		System.Timers.Timer CheckConfigTimer = new System.Timers.Timer();
		/// <summary>
		/// Affects only the connection-state section of PeriodicCheck; the item add/remove and
		/// LastUpdate checks still run while this flag is true.
		/// </summary>
		volatile bool PeriodicOnLineCheckSuspended = false;         // Semaforo per sospendere check periodico durante reload configurazioni

		/// <summary>
		/// WatchDog switches to this shorter period when the system it checked last reported no
		/// packets.
		/// </summary>
		const Int64 WATCHDOG_FAST = 60000;                          // FAST WATCHDOG 60 sec
		/// <summary>
		/// Used for the first WatchDog run, after traffic was seen, and after a configuration
		/// reload in TryReloadConfig.
		/// </summary>
		const Int64 WATCHDOG_SLOW = 300000;                         // SLOW WATCHDOG 5 min
		System.Timers.Timer WatchDogTimer = new System.Timers.Timer();
		/// <summary>
		/// A restart happens only when the silent-run counter goes above this value, which is on
		/// the fourth consecutive silent run.
		/// </summary>
		const Int32 MAX_RETRY = 3;

		/// <summary>
		/// Serialises Enqueue in PluginEventReceiver against Dequeue in BackgroundTask, since these
		/// run on different threads.
		/// </summary>
		readonly object _lock = new object();
		/// <summary>
		/// Only events that pass PluginEventReceiver's filters and are not handled inline land
		/// here, so every queued event type is a key of ManagedEvents.
		/// </summary>
		protected internal Queue<BaseEvent> eventQueue = new Queue<BaseEvent>();   // coda degli eventi ricevuti, elaborati in maniera sincrona

		/// <summary>
		/// Day-first date, 24-hour time and three-digit milliseconds; the response record reuses it
		/// with 10 ms added so it sorts after its command record.
		/// </summary>
		const string ReportDateTimeFormat = "dd/MM/yyyy HH:mm:ss.fff";

		/// <summary>
		/// Each receiver token is kept so Close can unregister it, and it stays null when
		/// RegisterReceiver returned null.
		/// </summary>
		object PluginEventReceiverInstance = null;   // Gestore ricezione comandi generici
		object PluginTriggerReceiverInstance = null; // Gestore ricezione trigger comandi da tasti
		/// <summary>
		/// Each key is the item deserialized from a zone's IpZoneTrigger property, and its value is
		/// the SystemID of the panel owning that zone. InitDataStructures rebuilds one panel's
		/// entries at a time, and PluginEventReceiver looks keys up when an external event arrives.
		/// </summary>
		internal static volatile Dictionary<VideoOS.Platform.Item, Guid> IpZoneTriggers = new Dictionary<VideoOS.Platform.Item, Guid>();

		/// <summary>
		/// Unregistered by ConfigurationChangedReceiver itself after the first change of a managed
		/// kind, so it acts as a one-shot startup signal.
		/// </summary>
		object ConfigurationChangedReceiverInstance = null; // Gestore cambio configurazione
		/// <summary>
		/// Created and waited on in Init and disposed right after the wait;
		/// ConfigurationChangedReceiver sets it inside a try/catch.
		/// </summary>
		static AutoResetEvent Semaforo = null;              // Semaforo per attesa cambio configurazione
		public EventHandler<PluginSystemData> OnPluginDataReady;
		/// <summary>
		/// Starts as Helper.resMgr; PluginEventReceiver replaces it when a language refresh is
		/// requested.
		/// </summary>
		protected internal ResourceManager resMgr;

		/// <summary>
		/// Holds the last reply dictionary from a KS_WSOCK command. Every Perform*Action method
		/// writes it and then reads its RESULT and RESULT_DETAIL keys to build a response record.
		/// </summary>
		private Dictionary<string, object> answer = new Dictionary<string, object>();


		// -----------------------------------------------------------------------------------------------------
		public override System.Guid Id
		{
			// Returns the fixed plugin id defined in KSDefinition.
			get { return (KSBackgroundPluginId); }
		}

		public override string Name
		{
			get { return ("KS - lares 4.0"); }
		}

		public override List<EnvironmentType> TargetEnvironments
		{
			// Limits loading to the Service environment, so this plugin runs on the event server
			// side only.
			get { return new List<EnvironmentType>(new[] { EnvironmentType.Service }); }
		}

		/// <summary>
		/// Carries a list of system elements as event arguments for OnPluginDataReady.
		/// </summary>
		public class PluginSystemData : EventArgs
		{
			public List<GlobalSystemElement> PluginData { get; set; }
		}

		/// <summary>
		/// Command handlers cast these values to a char and append it to the status column of
		/// report records. For example, Reset adds the character with code 4 and Freeze adds the
		/// one with code 3.
		/// </summary>
		public enum RecordType : int
		{
			Normal = 1,
			Connection = 2,
			Freeze = 3,
			Reset = 4,
			toassign = 5,
		}


		// ===========================================================================================================================================
		//                                                      PUBLIC
		// ===========================================================================================================================================

		// ---------------------------------------------------------------------------
		// | CLASS CONSTRUCTOR                                                       |
		// ---------------------------------------------------------------------------
		public KSBackgroundPlugin()
			: base()
		{
			// Keeps the first instance, so the static accessors always refer to the plugin that
			// the platform created first.
			if (Instance == null)
			{
				Instance = this;    // Salvo puntatore per altre classi
			}
		}


		// ---------------------------------------------------------------------------
		// | INITIALIZATION                                                          |
		// ---------------------------------------------------------------------------
		public override void Init()
		{
			// Aspetta che il Servizio EventServer sia Avviato
			bool tmrCompletedWithoutTimeout = EventServerManagement.WaitForRunning(WATCHDOG_FAST);
			// A timeout is only logged; Init goes on with the rest of startup anyway.
			if (!tmrCompletedWithoutTimeout)
			{
				Logger.Log(Logger.LogMsgType.Info, "Waiting ES Timeout");
			}

			Logger.Log(Logger.LogMsgType.Trace, "Starting Background Plugin, waiting for Configuration ready...");

			// Inizializzo Listener per rilevare Cambio Configurazione
			VideoOS.Platform.EnvironmentManager.Instance.EnableConfigurationChangedService = true;
			// The receiver fires on Server.ConfigurationChangedIndication and sets Semaforo once a
			// change arrives for a kind listed in ManagedKinds.
			ConfigurationChangedReceiverInstance = VideoOS.Platform.EnvironmentManager.Instance.RegisterReceiver(ConfigurationChangedReceiver, new MessageIdFilter("Server.ConfigurationChangedIndication"));
			Semaforo = new AutoResetEvent(false);
			try
			{
				// Blocks for at most 10 seconds; Init continues whether or not the signal came, so
				// a missing configuration signal only delays startup.
				Semaforo.WaitOne(10000);		// Aspetta per 10 sec Completamento Inizializzazione Configurazione		
			}
			catch (Exception)
			{
				// Configurazione non disponibile a tempo
			}
			// Any later Set call in ConfigurationChangedReceiver runs inside that method's
			// try/catch, so a late signal cannot escape from there.
			Semaforo.Dispose();


			// Inizializzo File Log Modifiche
			AuditLogManager.Init();


			// ==============================================================================================
			#region :: Patch 
			// ==============================================================================================
			// Corregge eventualmente LastUpdate dell'Item Security Panel
			// ==============================================================================================
			foreach (Item enabledCentralItem in SecurityPanelItemManager.Instance.GetEnabledItems())
			{
				// Only items that already have a LastUpdate key are checked; items without the key
				// are left as they are.
				if (enabledCentralItem.Properties.ContainsKey("LastUpdate"))
				{
					// An empty value, or any text that DateTime.TryParse cannot read (including
					// "???"), is replaced with the current local time as a string.
					if (enabledCentralItem.Properties["LastUpdate"].Equals(string.Empty) ||
						(!DateTime.TryParse(enabledCentralItem.Properties["LastUpdate"], out _)))
					{
						enabledCentralItem.Properties["LastUpdate"] = DateTime.Now.ToString();
						// Each patched item is logged by name.
						Logger.Log(Logger.LogMsgType.Info, $"Patched \"{enabledCentralItem.Name}\" item");
					}
				}
			}
			#endregion
			// ==============================================================================================



			// ==============================================================================================
			#region :: Inizializzazione 
			// ==============================================================================================
			resMgr = Helper.resMgr;
			// Every new-event indication reaches PluginEventReceiver, which filters it and either
			// handles it inline or queues it for BackgroundTask.
			PluginEventReceiverInstance = EnvironmentManager.Instance.RegisterReceiver(PluginEventReceiver, new MessageIdFilter("Server.NewEventIndication"));
			if (PluginEventReceiverInstance == null)
			{
				Logger.Log(Logger.LogMsgType.Error, "Unable to Register ES Listener \"PluginEventReceiver\"");
			}

			// Context-menu and status trigger commands reach PluginTriggerReceiver, which turns
			// commands into new events and status strings into item status updates.
			PluginTriggerReceiverInstance = EnvironmentManager.Instance.RegisterReceiver(PluginTriggerReceiver, new MessageIdFilter(MessageId.Control.TriggerCommand));
			if (PluginTriggerReceiverInstance == null)
			{
				Logger.Log(Logger.LogMsgType.Error, "Unable to Register ES Listener \"PluginTriggerReceiver\"");
			}


			// Avvio Thread di gestione della Coda degli Eventi
			ThreadHasToStop = false;
			// The worker starts before ManagedSystems is built. A command dequeued this early gets
			// null from GetProtocolInstance, and its action method returns without sending
			// anything.
			BackgroundThread = new Thread(BackgroundTask)
			{
				Name = "KS"
			};
			// Report and comms managers are initialised after the thread starts but before any
			// system is started.
			BackgroundThread.Start();


			// Inizializzo Report Incidenti
			ReportManager.Init(resMgr);

			// Inizializzo Comunicazioni Modifiche
			CommsManager.Init();


			// Assembly dei Sistemi di Sicurezza
			ManagedSystems.Clear();
			// Items with empty SystemData, or whose XML yields null from FromXML, are not managed
			// here. PeriodicCheck may add them later once their data is valid.
			foreach (Item enabledCentralItem in SecurityPanelItemManager.Instance.GetEnabledItems())
			{
				SecuritySystem mySystem = null;

				// The indexer reads SystemData directly; only the empty and null cases are
				// filtered before deserialising.
				if (!string.IsNullOrEmpty(enabledCentralItem.Properties["SystemData"]))
				{
					mySystem = enabledCentralItem.Properties["SystemData"].FromXML<SecuritySystem>();
				}

				// ProtocolInstance stays null at this point; StartAllSystems creates it through
				// StartSystem and InitDataStructures.
				if (mySystem != null)
				{
					// LastConfigDate is copied from the item so that PeriodicCheck sees no change
					// for this panel until its LastUpdate property is edited.
					var _system = new GlobalSystemElement(mySystem)
					{
						LastConfigDate = enabledCentralItem.Properties["LastUpdate"]
					};

					// Init clears ManagedSystems before this loop, so it ends up holding exactly
					// the elements deserialised here.
					ManagedSystems.Add(_system);
				}
			}


			// Init Protocolli
			StartAllSystems();
			#endregion
			// ==============================================================================================



			// ==============================================================================================
			#region :: Avvio Watch Dog 
			WatchDogTimer.Interval = WATCHDOG_SLOW;
			// The first WatchDog run comes after the slow 5-minute period; WatchDog chooses the
			// later intervals itself.
			WatchDogTimer.Elapsed += WatchDog;
			WatchDogTimer.Start();
			#endregion
			// ==============================================================================================



			// ==============================================================================================
			#region :: Avvio Timer di Controllo Configurazione 
			CheckConfigTimer.Interval = CHECK_CONFIG_MILLISEC;
			// The first configuration and connection check runs 3 seconds after Init finishes
			// arming the timers.
			CheckConfigTimer.Elapsed += PeriodicCheck;
			CheckConfigTimer.Start();
			#endregion
			// ==============================================================================================

		}


		// -----------------------------------------------------------------------------------------
		public void RestartAllRealtimeSessions()
		{
			// Cycles only the realtime part of each system with a 500 ms gap and keeps the
			// existing KS_WSOCK, then reinitialises status icons; the language refresh in
			// PluginEventReceiver uses this.
			foreach (var sysElement in ManagedSystems)
			{
				StopRealtimeSession(sysElement);
				Thread.Sleep(500);
				StartRealtimeSession(sysElement);
				SetStatusIcon.Init(sysElement);
			}
		}


		// -----------------------------------------------------------------------------------------
		public void StartAllSystems()
		{
			// Calls StartSystem for each element in list order; each call blocks until that
			// panel's teardown, status read and realtime start finish.
			foreach (var sysElement in ManagedSystems)
			{
				StartSystem(sysElement);
			}
		}


		// -----------------------------------------------------------------------------------------
		public void StartSystem(GlobalSystemElement sysElement)
		{
			// An existing connection is torn down in the order realtime session, then protocol,
			// with 100 ms and 500 ms pauses. Only then does InitDataStructures build a fresh
			// KS_WSOCK.
			if (sysElement.ProtocolInstance != null)
			{
				StopRealtimeSession(sysElement);
				Thread.Sleep(100);
				StopProtocol(sysElement);
				Thread.Sleep(500);
			}

			// InitDataStructures returns early when the item is disabled, the panel is offline or
			// reads fail. StartRealtimeSession then skips a null or offline instance.
			InitDataStructures(sysElement);
			// Icons are initialised after the status read, so they reflect the state
			// InitDataStructures just loaded.
			SetStatusIcon.Init(sysElement);
			StartRealtimeSession(sysElement);
		}

		// -----------------------------------------------------------------------------------------
		public override void Close()
		{
			// Shutdown order is timers, realtime sessions, protocols, report and comms managers,
			// receivers, and finally the configuration-changed service flag.
			Logger.Log(Logger.LogMsgType.Trace, "Stopping Background Plugin...");


			// Interrupt Threads
			ThreadHasToStop = true;
			// Both timers are closed before any connection is touched. The worker thread sees
			// ThreadHasToStop on its next pass.
			CheckConfigTimer.Close();
			WatchDogTimer.Close();


			// Stop Realtime Sessions
			StopAllRealtimeSessions();


			// Stop Protocols
			StopAllProtocols();


			// Dispose Report Manager
			ReportManager.Instance?.Dispose();


			// Dispose Comms Manager
			CommsManager.Instance?.Dispose();


			// Unregister Receivers
			if (PluginEventReceiverInstance != null)
			{
				// Each receiver token is cleared after unregistering, so a second Close call skips
				// it.
				EnvironmentManager.Instance.UnRegisterReceiver(PluginEventReceiverInstance);
				PluginEventReceiverInstance = null;
			}

			if (PluginTriggerReceiverInstance != null)
			{
				EnvironmentManager.Instance.UnRegisterReceiver(PluginTriggerReceiverInstance);
				PluginTriggerReceiverInstance = null;
			}

			if (ConfigurationChangedReceiverInstance != null)
			{
				EnvironmentManager.Instance.UnRegisterReceiver(ConfigurationChangedReceiverInstance);
				ConfigurationChangedReceiverInstance = null;
			}

			// Turned off again here because Init enabled it to receive the startup configuration
			// signal.
			VideoOS.Platform.EnvironmentManager.Instance.EnableConfigurationChangedService = false;
		}


		// ===========================================================================================================================================
		//                                                      PRIVATE
		// ===========================================================================================================================================

		// -----------------------------------------------------------------------------------------
		// PERIODIC CHECK CONFIGURATION and CONNECTION
		// -----------------------------------------------------------------------------------------
		private void PeriodicCheck(object source, ElapsedEventArgs e)
		{
			// Stopping first means a slow run can never overlap the next one; the timer is
			// restarted at the very end.
			CheckConfigTimer.Stop();


			// Se disattivato il check Online per reload config evito di eseguire
			if (PeriodicOnLineCheckSuspended == false)
			{
				// ==============================================================================================
				#region :: Online Check & OnLine Status Change 
				try
				{
					// Compares each element's stored IsConnected flag with the live WebSocket
					// state and acts only on transitions.
					foreach (GlobalSystemElement sysElement in ManagedSystems)
					{
						// Check Connected Status
						var wsock = (KS_WSOCK)sysElement.ProtocolInstance;
						// A system counts as connected only when the KS_WSOCK, its
						// RealtimeReceiver and realtimeClient all exist and the client's state is
						// Open; a system without a protocol instance reads as disconnected.
						var connected = wsock != null
							&& wsock.RealtimeReceiver != null
							&& wsock.RealtimeReceiver.realtimeClient != null
							&& wsock.RealtimeReceiver.realtimeClient.State.Equals(WebSocketState.Open);

						// Repeated runs with an unchanged state do nothing, so each transition
						// produces one save and one pair of report and comms events.
						if (sysElement.IsConnected != connected)
						{
							// On Line State Changed
							sysElement.IsConnected = !sysElement.IsConnected;

							// When the panel item is no longer enabled, the flag is still flipped
							// but nothing is saved or reported.
							Item centrale = SecurityPanelItemManager.Instance.GetEnabledItems().Find(X => X.FQID.ObjectId.Equals(sysElement.System.Centrale.ItemID));
							if (centrale != null)
							{
								// The online flag is written into the SystemData XML and the item
								// is saved, so the stored configuration records the panel's
								// reachability.
								sysElement.System.Centrale.IsOnline = sysElement.IsConnected;
								centrale.Properties["SystemData"] = sysElement.System.ToXML();
								SecurityPanelItemManager.Instance.SaveItem(centrale);

								// --------------------------------
								// Report Manager - Security Panel
								// --------------------------------
								ReportManager.Instance?.StatusChangedEvent(centrale, new KS_WSOCK.StatusChangeEvent
								{
									System = sysElement.SystemID,
									Element = KS_WSOCK.EventsOrigin.SecurityPanel,
									ID = "NA",
									Event = KS_WSOCK.Events.ConnectionChange,
									Start = !sysElement.IsConnected,
									Timestamp = DateTime.Now
								});

								// --------------------------------
								// Comms Manager - Security Panel
								// --------------------------------
								CommsManager.Instance?.StatusChangedEvent(centrale, new KS_WSOCK.StatusChangeEvent
								{
									System = sysElement.SystemID,
									Element = KS_WSOCK.EventsOrigin.SecurityPanel,
									ID = "NA",
									Event = KS_WSOCK.Events.ConnectionChange,
									Start = !sysElement.IsConnected,
									Timestamp = DateTime.Now
								});
							}
						}
					}
				}
				catch (Exception err)
				{
					// Any failure ends the connection loop for this run; the remaining systems are
					// checked on the next run.
					Logger.Log(Logger.LogMsgType.Error, $"Connection Check Error: {err.Message}");
				}
				#endregion
				// ==============================================================================================
			}



			// ==============================================================================================
			#region :: LastConfig Check and Reload 
			try
			{
				// Items whose LastUpdate is "???" are left out of this count. For example, with 3
				// enabled items of which one is "???" and 2 managed systems, 2 equals 2 and
				// nothing is added or removed.
				if (SecurityPanelItemManager.Instance.GetEnabledItems().FindAll(X => !X.Properties["LastUpdate"].Equals("???")).Count != ManagedSystems.Count)
				{
					// The logged quantity counts all enabled items, including "???" ones, so it
					// may differ from the filtered count used in the test.
					Logger.Log(Logger.LogMsgType.Info, $"Security Panels quantity changed: {SecurityPanelItemManager.Instance.GetEnabledItems().Count}/{ManagedSystems.Count}");

					// Direction is chosen with the unfiltered count. With 3 enabled items (one
					// "???") and 3 managed systems, the filtered 2 differs from 3, 3 is not less
					// than 3, and the add branch runs.
					if (SecurityPanelItemManager.Instance.GetEnabledItems().Count < ManagedSystems.Count)
					{
						// ==============================================================================================
						// Stop Managing Disabled Item
						// ==============================================================================================
						var toBeRemoved = new List<GlobalSystemElement>();
						// Elements are collected first and removed afterwards, because removing
						// from ManagedSystems inside its own foreach would throw
						// InvalidOperationException.
						foreach (GlobalSystemElement element in ManagedSystems)
						{
							if (SecurityPanelItemManager.Instance.GetEnabledItems().Find(X => X.FQID.ObjectId.Equals(element.System.Centrale.ItemID)) == null)
							{
								toBeRemoved.Add(element);
							}
						}

						foreach (GlobalSystemElement element in toBeRemoved)
						{
							// The realtime receiver is disposed before the protocol object, and
							// failures of either are ignored so the element is still removed.
							KS_WSOCK wsock = (KS_WSOCK)element.ProtocolInstance;
							if (wsock != null)
							{
								Realtime RT = wsock.RealtimeReceiver;
								if (RT != null)
								{
									try
									{
										RT.Dispose();
									}
									catch (Exception)
									{
										// Do Nothing
									}
								}
								try
								{
									wsock.Dispose();
								}
								catch (Exception)
								{
									// Do Nothing
								}
							}

							Logger.Log(Logger.LogMsgType.Info, $"Disabling Management of \"{element.System.Centrale.Description}\"");
							// After removal this panel is no longer restarted by WatchDog or
							// checked for connection changes.
							ManagedSystems.Remove(element);
						}
						// ==============================================================================================
					}
					else
					{
						// ==============================================================================================
						// Start Managing New Enabled Item
						// ==============================================================================================
						var toBeAdded = new List<Item>();
						// An enabled item is new when no managed element has a matching
						// Centrale.ItemID.
						foreach (Item item in SecurityPanelItemManager.Instance.GetEnabledItems())
						{
							if (ManagedSystems.Find(X => X.System.Centrale.ItemID.Equals(item.FQID.ObjectId)) == null)
							{
								toBeAdded.Add(item);
							}
						}

						foreach (Item item in toBeAdded)
						{
							// A new item is taken on only with a non-empty LastUpdate that is not
							// "???", a non-empty name and deserialisable SystemData; other new
							// items are retried on every run.
							if (item.Properties.ContainsKey("LastUpdate"))
							{
								if (!string.IsNullOrEmpty(item.Properties["LastUpdate"]) &&
									!item.Properties["LastUpdate"].Equals("???") &&
									!item.Name.Equals(string.Empty))
								{
									SecuritySystem mySystem = null;

									if (!string.IsNullOrEmpty(item.Properties["SystemData"]))
									{
										mySystem = item.Properties["SystemData"].FromXML<SecuritySystem>();
									}

									if (mySystem != null)
									{
										// StartSystem below sees this non-null ProtocolInstance,
										// so it stops and disposes it and lets InitDataStructures
										// build the working instance.
										var objElement = new GlobalSystemElement(mySystem)
										{
											ProtocolInstance = new KS_WSOCK(mySystem),
											LastConfigDate = item.Properties["LastUpdate"]
										};

										try
										{
											Logger.Log(Logger.LogMsgType.Info, $"Enabling Management of \"{item.Name}\"");
											ManagedSystems.Add(objElement);
										}
										catch (Exception err)
										{
											Logger.Log(Logger.LogMsgType.Error, $"Security Panel \"{item.Name}\" duplicated - Error: {err.Message}");
										}

										// The element is already in ManagedSystems when it is
										// started, so the connection check and WatchDog pick it up
										// at once.
										StartSystem(objElement);
									}
								}
							}

						}
						// ==============================================================================================
					}
				}
			}
			catch (Exception err)
			{
				// An exception here is logged and the LastUpdate check below still runs in the
				// same pass.
				Logger.Log(Logger.LogMsgType.Error, $"Config Check Error: {err.Message}");
			}

			#endregion
			// ==============================================================================================



			// ==============================================================================================
			#region :: Controllo Modifiche alla Configurazione 
			try
			{
				// Restarts each managed panel whose item LastUpdate string no longer matches
				// LastConfigDate; the comparison is exact string equality.
				foreach (GlobalSystemElement sysElement in ManagedSystems)
				{
					// Elements whose item is no longer enabled are skipped here; the add/remove
					// section handles them.
					var item = SecurityPanelItemManager.Instance.GetEnabledItems().Find(X => X.FQID.ObjectId.Equals(sysElement.System.Centrale.ItemID));

					if (item != null)
					{
						// InitDataStructures copies the item's LastUpdate into LastConfigDate, so
						// a successful restart clears the mismatch. If StartSystem throws before
						// that copy, the restart is tried again on the next run.
						if (!sysElement.LastConfigDate.Equals(item.Properties["LastUpdate"]))
						{
							// Start System
							Logger.Log(Logger.LogMsgType.Info, $"Item Configuration Changed for \"{item.Name}\"");
							try
							{
								if (!string.IsNullOrEmpty(item.Properties["SystemData"]))
								{
									// SystemData is reloaded before StartSystem, so the new
									// KS_WSOCK is built from the edited configuration; with empty
									// SystemData the previous configuration is reused.
									sysElement.System = item.Properties["SystemData"].FromXML<SecuritySystem>();
								}

								StartSystem(sysElement);
							}
							catch (Exception)
							{
								// Do Nothing
							}

							// ActiveX Notification
							Logger.Log(Logger.LogMsgType.Info, "Sending Message for Configuration Changed");
							// The message text is the localised msgConfigUpdate pattern filled
							// with the item name, and it is addressed to the panel item's FQID.
							EnvironmentManager.Instance.PostMessage(new VideoOS.Platform.Messaging.Message("EVENT_SERVER_MESSAGE", string.Format(resMgr.GetString("msgConfigUpdate"), item.Name)), item.FQID);
						}
					}
				}
			}
			catch (Exception err)
			{
				// An error ends this section for the current run; the next run rechecks every
				// element.
				Logger.Log(Logger.LogMsgType.Error, $"MC Modifies Check Error: {err.Message}");
			}

			#endregion
			// ==============================================================================================

			CheckConfigTimer.Interval = CHECK_CONFIG_MILLISEC;
			// Re-arming at the end gives a fixed 3-second gap between the end of one run and the
			// start of the next.
			CheckConfigTimer.Start();
		}


		// -----------------------------------------------------------------------------------------
		// SMART WATCH DOG
		// -----------------------------------------------------------------------------------------
		private void WatchDog(object source, ElapsedEventArgs e)
		{
			// Stopped on entry and restarted in finally, so the interval chosen there applies from
			// the end of this run.
			WatchDogTimer.Stop();
			// One variable is shared across all systems, so the interval chosen in finally depends
			// on the last system that reached the online branch.
			long totalPacketsRx = 0;	// Package Count per misurazione traffico

			try
			{
				// A system is marked for restart when it has no protocol instance, when its
				// protocol reports offline, or after more than MAX_RETRY consecutive silent runs.
				foreach (GlobalSystemElement sysElement in ManagedSystems)
				{
					bool restartNeeded = false;

					// Protocol setup was completed
					if (sysElement.ProtocolInstance != null)
					{
						var wsock = (KS_WSOCK)sysElement.ProtocolInstance;
						var RT = wsock.RealtimeReceiver;

						// Check of Protocol is online
						if (wsock.IsOnline)
						{
							// The count is reset for each online system before its receiver is
							// inspected.
							totalPacketsRx = 0;

							// If a WS_Sock Error was occurred skip next instructions and restart protocol at the end
							if (RT != null)
							{
								// Check Connection is Online (Realtime is Ok)
								if (RT.IsRealtimeMode &&
									!RT.realtimeClient.State.Equals(WebSocketState.Open))
								{
									// In realtime mode a socket that is not Open counts as silent,
									// and the packet counter is left unread.
									totalPacketsRx = 0;
								}
								else
								{
									// Evaluate number of packages received
									totalPacketsRx = RT.RxPacketsCount;
									// Reading and then zeroing the counter makes each run count
									// only packets received since the previous run.
									RT.RxPacketsCount = 0;
								}
							}


							// ------------------------------------------------
							var SecurityPanel = SecurityPanelItemManager.Instance.GetItems().Find(X => X.FQID.ObjectId.Equals(wsock.CurrentSystem.Centrale.ItemID));
							if (SecurityPanel != null)
							{
								Logger.Log(Logger.LogMsgType.Info, $"Packets Received from {SecurityPanel.Name} = {totalPacketsRx} ({(sysElement.IsOnLine ? "ON" : "OFF")} Line) (Connection: {(sysElement.IsConnected ? "ON" : "OFF")})");
							}

							// No Packages Received: Service needs restarting and #retries is incremented
							if (totalPacketsRx == 0)
							{
								// Pre-increment then compare: silent runs 1, 2 and 3 leave the
								// counter at 1, 2 and 3 with no restart, and run 4 gives 4 > 3,
								// which triggers the restart. After the first silent run the
								// period drops to 60 seconds.
								restartNeeded = ++sysElement.NumRetryWatchDog > MAX_RETRY;
							}
							else
							{
								// If Traffic Received reset Retry Counter
								sysElement.NumRetryWatchDog = 0;
							}
						}
						else
						{
							// Communications was OnLine but now seems OffLine
							restartNeeded = true;
						}
					}
					else
					{
						// Protocol setup was never ready at the beginning: trying to restart services
						restartNeeded = true;
					}

					if (restartNeeded)
					{
						Logger.Log(Logger.LogMsgType.Warning, "Restart Communications");
						// The counter is reset before restarting, so the next three silent runs
						// after a restart are tolerated again.
						sysElement.NumRetryWatchDog = 0;
						// RestartCommunications does nothing when the panel item is disabled, so
						// such a system keeps being flagged on every run.
						RestartCommunications(sysElement);
					}
				}
			}
			catch (Exception error)
			{
				// An exception stops checking the remaining systems for this run, but finally
				// still re-arms the timer.
				Logger.Log(Logger.LogMsgType.Error, $"Error: {error.Message}");
			}
			finally
			{
				// Periodico del WatchDog dinamico, se non c'è traffico diminuisco il periodo dell'Wdog
				WatchDogTimer.Interval = totalPacketsRx == 0 ? WATCHDOG_FAST : WATCHDOG_SLOW;
				// The timer is always re-armed, even after an exception, so the watchdog keeps
				// running.
				WatchDogTimer.Start();
			}
		}


		// -----------------------------------------------------------------------------------------
		private void BackgroundTask()
		{
			// Polls with a 100 ms sleep when the queue is empty, and handles one event per loop
			// pass in FIFO order.
			while (!ThreadHasToStop)
			{
				BaseEvent Ev = null;
				if (eventQueue.Count > 0)
				{
					lock (_lock)
					{
						// Only the dequeue is done under the lock; the action runs outside it, so
						// receivers can keep enqueuing while a command is executing.
						Ev = eventQueue.Dequeue();
					}
				}

				if (Ev == null)
				{
					Thread.Sleep(100);
				}
				else
				{
					// Evento senza Item Origine
					string itemName;
					try
					{
						// A null header or source throws here, and the event is logged and
						// skipped.
						itemName = Ev.EventHeader.Source.Name;
					}
					catch
					{
						Logger.Log(Logger.LogMsgType.Error, "Bad Event Data");
						continue;
					}

					// Events with an empty source name are dropped silently.
					if (!string.IsNullOrEmpty(itemName))
					{
						// ManagedEvents maps the event type to the item kind it targets, and that
						// kind selects the action method below.
						Guid itemKind = ManagedEvents[Ev.EventHeader.Type];
						if (itemKind.Equals(SecurityPanelKind))
						{
							PerformSecurityPanelAction(Ev);
						}
						else if (itemKind.Equals(ZoneKind))
						{
							PerformZoneAction(Ev);
						}
						else if (itemKind.Equals(PartitionKind))
						{
							PerformPartitionAction(Ev);
						}
						else if (itemKind.Equals(OutKind))
						{
							PerformOutAction(Ev);
						}
						else if (itemKind.Equals(ScenarioKind))
						{
							PerformScenarioAction(Ev);
						}
						else
						{
							// Any kind not matched above, including status-only entries, goes to
							// PerformStatusAction.
							PerformStatusAction(Ev);
						}
					}
				}
			}

			// Uscita dal Thread
			BackgroundThread = null;
		}


		// -----------------------------------------------------------------------------------------
		private void RestartAllCommunications()
		{
			// Restarts every managed system in list order, each through RestartCommunications.
			Logger.Log(Logger.LogMsgType.Info, "Restarting All Communications ...");
			foreach (GlobalSystemElement sysElement in ManagedSystems)
			{
				RestartCommunications(sysElement);
			}
			Logger.Log(Logger.LogMsgType.Info, "All Communications Restarted");
		}


		// -----------------------------------------------------------------------------------------
		private void RestartCommunications(GlobalSystemElement sysElement)
		{
			// Only enabled panels are restarted; a disabled panel returns here untouched.
			var item = SecurityPanelItemManager.Instance.GetEnabledItems().Find(X => X.FQID.ObjectId.Equals(sysElement.System.Centrale.ItemID));
			if (item == null)
			{ return; }

			Logger.Log(Logger.LogMsgType.Info, $"Restarting Communications for \"{item.Name}\"");
			// StartSystem does the full teardown and rebuild, so the restart also rereads the
			// panel status and rebuilds its IP zone triggers.
			StartSystem(sysElement);
			Logger.Log(Logger.LogMsgType.Info, "Communications Restarted");
		}

		// -----------------------------------------------------------------------------------------
		private void StopAllProtocols()
		{
			Logger.Log(Logger.LogMsgType.Info, "Stopping All Protocols...");
			// StopProtocol catches its own errors, so this catch only sees failures outside it,
			// such as the item lookup. Such a failure ends the loop and skips the final log.
			try
			{
				foreach (GlobalSystemElement sysElement in ManagedSystems)
				{
					StopProtocol(sysElement);
				}
			}
			catch (Exception err)
			{
				Logger.Log(Logger.LogMsgType.Error, $"Error Stopping Protocols: {err.Message}");
				return;
			}
			Logger.Log(Logger.LogMsgType.Info, "All Protocols Stopped");
		}


		// -----------------------------------------------------------------------------------------
		private void StopProtocol(GlobalSystemElement sysElement)
		{
			// When the panel item is no longer enabled the method returns before touching
			// ProtocolInstance.
			var item = SecurityPanelItemManager.Instance.GetEnabledItems().Find(X => X.FQID.ObjectId.Equals(sysElement.System.Centrale.ItemID));
			if (item == null)
			{ return; }

			Logger.Log(Logger.LogMsgType.Info, $"Stopping Protocol for \"{item.Name}\"");

			try
			{
				var protocol = (KS_WSOCK)sysElement.ProtocolInstance;
				if (protocol != null)
				{
					// The disconnect is awaited synchronously before disposal, so the calling
					// thread blocks until the panel session is closed.
					protocol.DisconnectAsync().Wait();
					protocol.Dispose();
					protocol = null;
				}
			}
			catch (Exception err)
			{
				Logger.Log(Logger.LogMsgType.Error, $"Error Stopping Protocols: {err.Message}");
			}
			finally
			{
				// ProtocolInstance is cleared even when disconnect or dispose throws, so a
				// half-stopped instance is never reused. WatchDog treats a null instance as
				// needing a restart.
				sysElement.ProtocolInstance = null;
			}

			Logger.Log(Logger.LogMsgType.Info, "Protocol Stopped");
		}


		// -----------------------------------------------------------------------------------------
		private void StopAllRealtimeSessions()
		{
			// Stop Realtime Session
			foreach (GlobalSystemElement sysElement in ManagedSystems)
			{
				StopRealtimeSession(sysElement);
			}
		}


		// -----------------------------------------------------------------------------------------
		private void StopRealtimeSession(GlobalSystemElement sysElement)
		{
			try
			{
				// A null protocol instance is skipped, and errors are logged rather than thrown so
				// teardown sequences continue.
				var wsock = (KS_WSOCK)sysElement.ProtocolInstance;
				wsock?.StopRealtime();
			}
			catch (Exception err)
			{
				Logger.Log(Logger.LogMsgType.Error, $"Error Stopping RealTime Session: {err.Message}");
			}
		}


		// -----------------------------------------------------------------------------------------
		private void StartAllRealtimeSessions()
		{
			// Start Realtime Session
			foreach (GlobalSystemElement sysElement in ManagedSystems)
			{
				// Only enabled panels get a realtime session; this runs on START_REALTIME_REQUEST.
				var enabledItem = SecurityPanelItemManager.Instance.GetEnabledItems().Find(X => X.FQID.ObjectId.Equals(sysElement.System.Centrale.ItemID));
				if (enabledItem != null)
				{
					StartRealtimeSession(sysElement);
				}
			}
		}


		// -----------------------------------------------------------------------------------------
		private void StartRealtimeSession(GlobalSystemElement sysElement)
		{
			try
			{
				var wsock = (KS_WSOCK)sysElement.ProtocolInstance;

				// Start Realtime if Connection is OnLine
				if (wsock != null && wsock.IsOnline)
				{
					// In caso di errore di connessione non deve partire
					if (!wsock.ClientStatus.Equals(KS_WSOCK.ConnectionStatus.Error))
					{
						// Blocks the caller until the realtime start completes.
						wsock.StartRealtime().Wait();
					}
				}
			}
			catch (Exception err)
			{
				Logger.Log(Logger.LogMsgType.Error, $"Error Starting RealTime Session: {err.Message}");
			}
		}


		// Gestione Comandi dal MC
		// -----------------------------------------------------------------------------------------
		private void PerformSecurityPanelAction(BaseEvent EventMessage)
		{
			// The item comes from the platform configuration through the event's source FQID, and
			// its SystemData is parsed fresh for every command.
			Item SecurityPanelItem = VideoOS.Platform.Configuration.Instance.GetItem(EventMessage.EventHeader.Source.FQID);
			if (SecurityPanelItem == null)
			{ return; }

			SecuritySystem securitySystem = SecurityPanelItem.Properties["SystemData"].FromXML<SecuritySystem>();
			if (securitySystem == null)
			{ return; }

			SecurityPanel securityPanel = securitySystem.Centrale;
			if (securityPanel == null)
			{ return; }

			// GetProtocolInstance matches the item's SystemID property against ManagedSystems. A
			// null result means the panel is not managed or not started, and the command is
			// dropped without a report.
			KS_WSOCK wsock = GetProtocolInstance(SecurityPanelItem);
			if (wsock == null)
			{ return; }

			string commandType = EventMessage.EventHeader.Type;
			Logger.Log(Logger.LogMsgType.Info, $"Security Panel Command Execute: {commandType} - Item: \"{SecurityPanelItem.Name}\"");

			// Prepare report event
			var record = new EventRecord
			{
				Timestamp = DateTime.Now,
				SystemName = SecurityPanelItem.Name,
				ElementType = "DefaultSecurityPanelName",
				ElementName = SecurityPanelItem.Name,
				EventType = "cmdSecurityPanel"
			};
			// Normal is the default; reset commands change it to Reset and block/unblock commands
			// to Freeze, and the response record carries the chosen value.
			var rectype = RecordType.Normal;

			// Eseguo Comandi richiesti
			if (commandType.Equals("COMMAND_SECURITYPANEL_RESET_ALARM"))
			{
				record.EventStatus = "cmdSecurityPanelResetAlarm";
				AuditLogManager.ResetAlarms(SecurityPanelItem);

				// If the IP Zone were in Alarm mode a restore event is triggered
				#region
				try
				{
					// Before alarms are cleared on the panel, each IP zone whose OperativeStatus
					// is "A" gets a restore request, so external alarm sources are reset too.
					// Errors in this step are ignored.
					var zonas = ZoneItemManager.Instance.GetIpZones(SecurityPanelItem);
					foreach (var zonaItem in zonas)
					{
						Zone zona = securitySystem.ElencoZone.Find(X => X.ItemID.Equals(zonaItem.FQID.ObjectId));
						if (zona != null && zona.Status.OperativeStatus.Equals("A"))
						{
							SendIpZoneReset(securitySystem, zona, zonaItem);
						}
					}
				}
				catch (Exception)
				{
					// Nothing to do
				}
				#endregion

				// Task.Run plus Wait blocks the worker thread until the panel replies, and the
				// reply is stored in the shared answer field.
				Task.Run(async () => { return answer = await wsock.ClearAlarms(wsock.LoginID); }).Wait();
				rectype = RecordType.Reset;
			}

			if (commandType.Equals("COMMAND_SECURITYPANEL_RESET_FAULTS"))
			{
				record.EventStatus = "cmdSecurityPanelResetFault";
				AuditLogManager.ResetFaults(SecurityPanelItem);

				Task.Run(async () => { return answer = await wsock.ClearFaults(wsock.LoginID); }).Wait();
				rectype = RecordType.Reset;
			}

			if (commandType.Equals("COMMAND_SECURITYPANEL_RESET_COMMS"))
			{
				record.EventStatus = "cmdSecurityPanelResetComms";
				AuditLogManager.ResetComms(SecurityPanelItem);

				Task.Run(async () => { return answer = await wsock.ClearCommunications(wsock.LoginID); }).Wait();
				rectype = RecordType.Reset;
			}

			if (commandType.Equals("COMMAND_SECURITYPANEL_TOTAL_BLOCK"))
			{
				// Freeze commands send the command, wait 100 ms and then refresh the freeze
				// status. The reply is not stored, and answer is cleared so no response record is
				// written for them.
				Task.Run(async () => { return await wsock.FreezeCommand("FREEZE_TOTAL"); }).Wait();
				Thread.Sleep(100);
				Task.Run(async () => { return await wsock.FreezeStatus(); }).Wait();
				answer.Clear();

				record.EventStatus = "cmdSecurityPanelTotalBlock";
				AuditLogManager.TotalBlock(SecurityPanelItem);
				rectype = RecordType.Freeze;
			}

			if (commandType.Equals("COMMAND_SECURITYPANEL_ALARM_BLOCK"))
			{
				Task.Run(async () => { return await wsock.FreezeCommand("FREEZE_ALARM"); }).Wait();
				Thread.Sleep(100);
				Task.Run(async () => { return await wsock.FreezeStatus(); }).Wait();
				answer.Clear();

				record.EventStatus = "cmdSecurityPanelAlarmBlock";
				AuditLogManager.AlarmsBlock(SecurityPanelItem);
				rectype = RecordType.Freeze;
			}

			if (commandType.Equals("COMMAND_SECURITYPANEL_UNBLOCK"))
			{
				Task.Run(async () => { return await wsock.FreezeCommand("FREEZE_OFF"); }).Wait();
				Thread.Sleep(100);
				Task.Run(async () => { return await wsock.FreezeStatus(); }).Wait();
				answer.Clear();

				record.EventStatus = "cmdSecurityPanelUnblock";
				AuditLogManager.Unblock(SecurityPanelItem);
				rectype = RecordType.Freeze;
			}

			// Serializza Evento - Struttura Report MC
			// -Evento: GUID | Data-Ora | NomeSistema | TipoElemento | NomeElemento | TipoEvento | StatoEvento
			const string reportFormat = "{0}|{1}|{2}|{3}|{4}|{5}|{6}";

			// The command record's status column is EventStatus followed by the character with
			// code 1 (RecordType.Normal), whatever command ran.
			string newRecord = string.Format(
				reportFormat,
				Guid.NewGuid().ToString().ToUpper(),
				record.Timestamp.ToString(ReportDateTimeFormat),
				record.SystemName,
				record.ElementType,
				record.ElementName,
				record.EventType,
				record.EventStatus + (char)RecordType.Normal
			);

			ReportManager.Instance.WriteEventRecord(newRecord);

			// Empty answers (freeze commands) produce no second record.
			if (answer.Count > 0)
			{
				string risposta = string.Empty;
				string result = string.Empty;
				string resultDetail = string.Empty;

				try
				{
					// If RESULT is missing the catch leaves both strings empty. If only
					// RESULT_DETAIL is missing, result is kept; for example, a reply of just
					// RESULT "KO" gives "KO - ".
					result = (string)answer["RESULT"];
					resultDetail = (string)answer["RESULT_DETAIL"];
				}
				catch (Exception)
				{
					// Do Nothing
				}

				// Only the exact text "OK" is reported alone; any other result is reported with
				// its detail.
				if (!result.Equals("OK"))
				{
					risposta = $"{result} - {resultDetail}";
				}
				else
				{
					risposta = result;
				}

				// Add Response Record
				newRecord = string.Format(
					reportFormat,
					Guid.NewGuid().ToString().ToUpper(),
					record.Timestamp.AddMilliseconds(10).ToString(ReportDateTimeFormat),
					record.SystemName,
					record.ElementType,
					record.ElementName,
					record.EventStatus,
					$"{risposta}{(char)rectype}"
				);

				// The response record is stamped 10 ms after the command. It puts EventStatus in
				// the type column and the response text plus the rectype character in the status
				// column, e.g. Reset appends the character with code 4.
				ReportManager.Instance.WriteEventRecord(newRecord);
			}
		}


		// -----------------------------------------------------------------------------------------
		private void PerformZoneAction(BaseEvent EventMessage)
		{
			// Zone data comes from the parent panel's SystemData, matched on the zone item's
			// ObjectId.
			Item ZoneItem = VideoOS.Platform.Configuration.Instance.GetItem(EventMessage.EventHeader.Source.FQID);
			if (ZoneItem == null)
			{ return; }

			Zone zona = ZoneItem.GetParent().Properties["SystemData"].FromXML<SecuritySystem>().ElencoZone.Find(X => X.ItemID.Equals(ZoneItem.FQID.ObjectId));
			if (zona == null)
			{ return; }

			// The protocol is found through the zone item's own SystemID property, so zones of
			// unmanaged panels are ignored.
			KS_WSOCK wsock = GetProtocolInstance(ZoneItem);
			if (wsock == null)
			{ return; }

			string commandType = EventMessage.EventHeader.Type;
			Logger.Log(Logger.LogMsgType.Info, $"Zone Command Execute: {commandType} - Item: \"{ZoneItem.Name}\"");

			// Prepare report event
			var record = new EventRecord
			{
				Timestamp = DateTime.Now,
				SystemName = ZoneItem.GetParent().Name,
				ElementType = "DefaultZoneName",
				ElementName = ZoneItem.Name,
				EventType = "cmdZone"
			};

			// Eseguo Comandi richiesti
			if (commandType.Equals("COMMAND_ZONE_INCLUDE"))
			{
				// COMMAND_ZONE_INCLUDE sends "OFF" and COMMAND_ZONE_EXCLUDE sends "ON" with the
				// zone's KS_ID.
				Task.Run(async () => { return answer = await wsock.CommandZone(zona.Config.KS_ID, "OFF"); }).Wait();
				record.EventStatus = "cmdZoneInclude";
				AuditLogManager.ZoneInclude(ZoneItem);
			}

			if (commandType.Equals("COMMAND_ZONE_EXCLUDE"))
			{
				Task.Run(async () => { return answer = await wsock.CommandZone(zona.Config.KS_ID, "ON"); }).Wait();
				record.EventStatus = "cmdZoneExclude";
				AuditLogManager.ZoneExclude(ZoneItem);
			}


			// Serializza Evento - Struttura Report MC
			// -Evento: GUID | Data-Ora | NomeSistema | TipoElemento | NomeElemento | TipoEvento | StatoEvento
			const string reportFormat = "{0}|{1}|{2}|{3}|{4}|{5}|{6}";

			// Unlike the panel handler, the zone command record has no type character appended to
			// its status.
			string newRecord = string.Format(
				reportFormat,
				Guid.NewGuid().ToString().ToUpper(),
				record.Timestamp.ToString(ReportDateTimeFormat),
				record.SystemName,
				record.ElementType,
				record.ElementName,
				record.EventType,
				record.EventStatus
			);

			ReportManager.Instance.WriteEventRecord(newRecord);

			if (answer.Count > 0)
			{
				string risposta = string.Empty;
				string result = string.Empty;
				string resultDetail = string.Empty;

				try
				{
					result = (string)answer["RESULT"];
					resultDetail = (string)answer["RESULT_DETAIL"];
				}
				catch (Exception)
				{
					// Do Nothing
				}

				if (!result.Equals("OK"))
				{
					risposta = $"{result} - {resultDetail}";
				}
				else
				{
					risposta = result;
				}

				// Add Response Record
				newRecord = string.Format(
					reportFormat,
					Guid.NewGuid().ToString().ToUpper(),
					record.Timestamp.AddMilliseconds(10).ToString(ReportDateTimeFormat),
					record.SystemName,
					record.ElementType,
					record.ElementName,
					record.EventStatus,
					$"{risposta}{(char)RecordType.Reset}"
				);

				// Zone replies always carry the Reset type character, whichever zone command was
				// sent.
				ReportManager.Instance.WriteEventRecord(newRecord);
			}
		}


		// Gestione Comandi dal MC
		// -----------------------------------------------------------------------------------------
		private void PerformPartitionAction(BaseEvent EventMessage)
		{
			// Partition data comes from the parent panel's SystemData, matched on the partition
			// item's ObjectId.
			Item PartitionItem = VideoOS.Platform.Configuration.Instance.GetItem(EventMessage.EventHeader.Source.FQID);
			if (PartitionItem == null)
			{ return; }

			Partition partizione = PartitionItem.GetParent().Properties["SystemData"].FromXML<SecuritySystem>().ElencoPartizioni.Find(X => X.ItemID.Equals(PartitionItem.FQID.ObjectId));
			if (partizione == null)
			{ return; }

			KS_WSOCK wsock = GetProtocolInstance(PartitionItem);
			if (wsock == null)
			{ return; }

			string commandType = EventMessage.EventHeader.Type;
			Logger.Log(Logger.LogMsgType.Info, $"Partition Command Execute: {commandType} - Item: \"{PartitionItem.Name}\"");

			// Prepare report event
			var record = new EventRecord
			{
				Timestamp = DateTime.Now,
				SystemName = PartitionItem.GetParent().Name,
				ElementType = "DefaultPartitionName",
				ElementName = PartitionItem.Name,
				EventType = "cmdPartition"
			};

			// Eseguo Comandi richiesti
			if (commandType.Equals("COMMAND_PARTITION_ARM"))
			{
				// Arm sends "I" and disarm sends "D" with the partition's KS_ID; the reply
				// replaces answer.
				Task.Run(async () => {
					return answer = await wsock.CommandPartition(partizione.Config.KS_ID, "I");
				}).Wait();
				record.EventStatus = "cmdPartitionArm";
				AuditLogManager.PartitionArm(PartitionItem);
			}

			if (commandType.Equals("COMMAND_PARTITION_DISARM"))
			{
				Task.Run(async () => { return answer = await wsock.CommandPartition(partizione.Config.KS_ID, "D"); }).Wait();
				record.EventStatus = "cmdPartitionDisarm";
				AuditLogManager.PartitionDisarm(PartitionItem);
			}


			// Serializza Evento - Struttura Report MC
			// -Evento: GUID | Data-Ora | NomeSistema | TipoElemento | NomeElemento | TipoEvento | StatoEvento
			const string reportFormat = "{0}|{1}|{2}|{3}|{4}|{5}|{6}";

			string newRecord = string.Format(
				reportFormat,
				Guid.NewGuid().ToString().ToUpper(),
				record.Timestamp.ToString(ReportDateTimeFormat),
				record.SystemName,
				record.ElementType,
				record.ElementName,
				record.EventType,
				record.EventStatus
			);

			// The command record is written before the reply is examined, so it is logged even
			// when the reply is empty.
			ReportManager.Instance.WriteEventRecord(newRecord);

			if (answer.Count > 0)
			{
				string risposta = string.Empty;
				string result = string.Empty;
				string resultDetail = string.Empty;

				try
				{
					result = (string)answer["RESULT"];
					resultDetail = (string)answer["RESULT_DETAIL"];
				}
				catch (Exception)
				{
					// Do Nothing
				}

				if (!result.Equals("OK"))
				{
					risposta = $"{result} - {resultDetail}";
				}
				else
				{
					risposta = result;
				}

				// Add Response Record
				newRecord = string.Format(
					reportFormat,
					Guid.NewGuid().ToString().ToUpper(),
					record.Timestamp.AddMilliseconds(10).ToString(ReportDateTimeFormat),
					record.SystemName,
					record.ElementType,
					record.ElementName,
					record.EventStatus,
					$"{risposta}{(char)RecordType.Reset}"
				);

				// Partition replies are also tagged with the Reset type character.
				ReportManager.Instance.WriteEventRecord(newRecord);
			}
		}


		// Gestione Comandi dal MC
		// -----------------------------------------------------------------------------------------
		private void PerformOutAction(BaseEvent EventMessage)
		{
			// Output data comes from the parent panel's SystemData list ElencoUscite.
			Item OutItem = VideoOS.Platform.Configuration.Instance.GetItem(EventMessage.EventHeader.Source.FQID);
			if (OutItem == null)
			{ return; }

			Output uscita = OutItem.GetParent().Properties["SystemData"].FromXML<SecuritySystem>().ElencoUscite.Find(X => X.ItemID.Equals(OutItem.FQID.ObjectId));
			if (uscita == null)
			{ return; }

			KS_WSOCK wsock = GetProtocolInstance(OutItem);
			if (wsock == null)
			{ return; }

			string commandType = EventMessage.EventHeader.Type;
			Logger.Log(Logger.LogMsgType.Info, $"Output Command Execute: {commandType} - Item: \"{OutItem.Name}\"");

			// Prepare report event
			var record = new EventRecord
			{
				Timestamp = DateTime.Now,
				SystemName = OutItem.GetParent().Name,
				ElementType = "DefaultOutName",
				ElementName = OutItem.Name,
				EventType = "cmdOutput"
			};


			if (commandType.Equals("COMMAND_OUT_SET"))
			{
				// Set, reset and toggle send "ON", "OFF" and "TGL" with the output's KS_ID.
				Task.Run(async () => {
					return answer = await wsock.CommandOutput(uscita.Config.KS_ID, "ON");
				}
				).Wait();
				record.EventStatus = "cmdOutSet";
				AuditLogManager.OutSet(OutItem);
			}

			if (commandType.Equals("COMMAND_OUT_RESET"))
			{
				Task.Run(async () => { return answer = await wsock.CommandOutput(uscita.Config.KS_ID, "OFF"); }).Wait();
				record.EventStatus = "cmdOutReset";
				AuditLogManager.OutReset(OutItem);
			}

			if (commandType.Equals("COMMAND_OUT_TOGGLE"))
			{
				Task.Run(async () => { return answer = await wsock.CommandOutput(uscita.Config.KS_ID, "TGL"); }).Wait();
				record.EventStatus = "cmdOutToggle";
				AuditLogManager.OutToggle(OutItem);
			}


			// Serializza Evento - Struttura Report MC
			// -Evento: GUID | Data-Ora | NomeSistema | TipoElemento | NomeElemento | TipoEvento | StatoEvento
			const string reportFormat = "{0}|{1}|{2}|{3}|{4}|{5}|{6}";

			string newRecord = string.Format(
				reportFormat,
				Guid.NewGuid().ToString().ToUpper(),
				record.Timestamp.ToString(ReportDateTimeFormat),
				record.SystemName,
				record.ElementType,
				record.ElementName,
				record.EventType,
				record.EventStatus
			);

			// An unrecognised output command type still writes a record, with a null EventStatus.
			ReportManager.Instance.WriteEventRecord(newRecord);

			if (answer.Count > 0)
			{
				string risposta = string.Empty;
				string result = string.Empty;
				string resultDetail = string.Empty;

				try
				{
					result = (string)answer["RESULT"];
					resultDetail = (string)answer["RESULT_DETAIL"];
				}
				catch (Exception)
				{
					// Do Nothing
				}

				if (!result.Equals("OK"))
				{
					risposta = $"{result} - {resultDetail}";
				}
				else
				{
					risposta = result;
				}

				// Add Response Record
				newRecord = string.Format(
					reportFormat,
					Guid.NewGuid().ToString().ToUpper(),
					record.Timestamp.AddMilliseconds(10).ToString(ReportDateTimeFormat),
					record.SystemName,
					record.ElementType,
					record.ElementName,
					record.EventStatus,
					$"{risposta}{(char)RecordType.Reset}"
				);

				// Output replies are tagged with the Reset type character as well.
				ReportManager.Instance.WriteEventRecord(newRecord);
			}
		}


		// Gestione Comandi dal MC
		// -----------------------------------------------------------------------------------------
		private void PerformScenarioAction(BaseEvent EventMessage)
		{
			string commandType = EventMessage.EventHeader.Type;

			// Any scenario event type other than COMMAND_SCENARIO_EXECUTE is dropped before any
			// item lookup.
			if (!commandType.Equals("COMMAND_SCENARIO_EXECUTE"))
			{
				return;
			}

			Item itemScenario = VideoOS.Platform.Configuration.Instance.GetItem(EventMessage.EventHeader.Source.FQID);
			if (itemScenario == null)
			{ return; }

			// The scenario is found in the parent panel's ElencoScenari by the scenario item's
			// ObjectId.
			Scenario scenario = itemScenario.GetParent().Properties["SystemData"].FromXML<SecuritySystem>().ElencoScenari.Find(X => X.ItemID.Equals(itemScenario.FQID.ObjectId));
			if (scenario == null)
			{ return; }

			KS_WSOCK wsock = GetProtocolInstance(itemScenario);
			if (wsock == null)
			{ return; }

			Logger.Log(Logger.LogMsgType.Info, $"Scenario Command Execute: {commandType} - Item: \"{itemScenario.Name}\"");

			// Prepare report event
			var record = new EventRecord
			{
				Timestamp = DateTime.Now,
				SystemName = itemScenario.GetParent().Name,
				ElementType = "DefaultScenarioName",
				ElementName = itemScenario.Name,
				EventType = "cmdScenario",
				EventStatus = "cmdScenarioExecute"
			};


			// Invio il Comando
			Task.Run(async () => { return answer = await wsock.CommandScenario(scenario.Config.KS_ID); }).Wait();
			// The audit entry is written after the panel reply arrives, because Wait blocks until
			// then.
			AuditLogManager.ScenarioExecute(itemScenario);

			// Serializza Evento - Struttura Report MC
			// -Evento: GUID | Data-Ora | NomeSistema | TipoElemento | NomeElemento | TipoEvento | StatoEvento
			const string reportFormat = "{0}|{1}|{2}|{3}|{4}|{5}|{6}";

			string newRecord = string.Format(
				reportFormat,
				Guid.NewGuid().ToString().ToUpper(),
				record.Timestamp.ToString(ReportDateTimeFormat),
				record.SystemName,
				record.ElementType,
				record.ElementName,
				record.EventType,
				record.EventStatus
			);

			ReportManager.Instance.WriteEventRecord(newRecord);

			if (answer.Count > 0)
			{
				string risposta = string.Empty;
				string result = string.Empty;
				string resultDetail = string.Empty;

				try
				{
					result = (string)answer["RESULT"];
					resultDetail = (string)answer["RESULT_DETAIL"];
				}
				catch (Exception)
				{
					// Do Nothing
				}

				if (!result.Equals("OK"))
				{
					risposta = $"{result} - {resultDetail}";
				}
				else
				{
					risposta = result;
				}

				// Add Response Record
				newRecord = string.Format(
					reportFormat,
					Guid.NewGuid().ToString().ToUpper(),
					record.Timestamp.AddMilliseconds(10).ToString(ReportDateTimeFormat),
					record.SystemName,
					record.ElementType,
					record.ElementName,
					"cmdScenarioResponse",
					$"{risposta}{(char)RecordType.Reset}"
				);

				// The scenario response record uses the fixed type text cmdScenarioResponse rather
				// than EventStatus.
				ReportManager.Instance.WriteEventRecord(newRecord);
			}
		}


		// Gestione Stati da Intrusione
		// -----------------------------------------------------------------------------------------
		private void PerformStatusAction(BaseEvent EventMessage)
		{
			// Status events only change map icons. No panel command is sent, and no report is
			// written.
			Item item = VideoOS.Platform.Configuration.Instance.GetItem(EventMessage.EventHeader.Source.FQID);
			if (item == null) { return; }

			string commandType = EventMessage.EventHeader.Type;
			Logger.Log(Logger.LogMsgType.Info, $"Status Action Perform: {commandType} - Item: \"{item.Name}\"");

			// Each matching Set*Icon method saves the item only when its MapIconID actually
			// changes, so repeated status events do not trigger repeated saves and refreshes.
			if (commandType.Equals("STATUS_ITEM_QUIET"))
			{
				SetItemQuietIcon(item);
			}

			if (commandType.Equals("STATUS_ITEM_DISABLED"))
			{
				SetItemDisabledIcon(item);
			}

			if (commandType.Equals("STATUS_ITEM_LINE"))
			{
				SetItemOffLineIcon(item);
			}

			if (commandType.Equals("STATUS_ITEM_ALARM"))
			{
				SetItemAlarmIcon(item);
			}

			if (commandType.Equals("STATUS_ITEM_TAMPERING"))
			{
				SetItemTamperingIcon(item);
			}

			if (commandType.Equals("STATUS_ITEM_FAULT"))
			{
				SetItemFaultIcon(item);
			}

			if (commandType.Equals("STATUS_ITEM_DISARMED"))
			{
				SetItemDisarmIcon(item);
			}

			if (commandType.Equals("STATUS_ITEM_ARMED"))
			{
				SetItemArmIcon(item);
			}

			if (commandType.Equals("STATUS_ITEM_ON"))
			{
				SetItemONIcon(item);
			}


			// For child items the parent's status is pushed and the panel kind is refreshed; panel
			// items skip this because SaveConfig already refreshed their own kind.
			if (!item.FQID.Kind.Equals(SecurityPanelKind))
			{
				VideoOS.Platform.Background.EventServerControl.Instance.ItemStatusChanged(item.GetParent());

				// Triggers state refresh in Client Communications Comms Icons Color
				VideoOS.Platform.Configuration.Instance.RefreshConfiguration(SecurityPanelKind);
			}
		}


		// -----------------------------------------------------------------------------------------
		private void SaveConfig(Item item)
		{
			// Save failures are ignored, but the kind refresh and the parent status notification
			// still run.
			Logger.Log(Logger.LogMsgType.Info, $"Saving Configuration of Item \"{item.Name}\"");
			try
			{
				VideoOS.Platform.Configuration.Instance.SaveItemConfiguration(KSPluginId, item);
			}
			catch (Exception)
			{
				// Do nothing
			}
			// The whole kind is refreshed, so every item of that kind reloads its configuration,
			// not only this one.
			VideoOS.Platform.Configuration.Instance.RefreshConfiguration(item.FQID.Kind);
			VideoOS.Platform.Background.EventServerControl.Instance.ItemStatusChanged(item.GetParent());
		}


		// -----------------------------------------------------------------------------------------
		private void SetItemQuietIcon(Item item)
		{
			// Quiet covers all five kinds; any other kind is left unchanged.
			var itemKind = item.FQID.Kind;
			if(itemKind.Equals(SecurityPanelKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(SecurityPanelIconQuietID))
				{
					item.Properties["MapIconID"] = SecurityPanelIconQuietID.ToString();
					SaveConfig(item);
				}
			}
			else if(itemKind.Equals(ZoneKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(ZoneIconQuietID))
				{
					item.Properties["MapIconID"] = ZoneIconQuietID.ToString();
					SaveConfig(item);
				}
			}
			else if(itemKind.Equals(PartitionKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(PartitionIconQuietID))
				{
					item.Properties["MapIconID"] = PartitionIconQuietID.ToString();
					SaveConfig(item);
				}
			}
			else if(itemKind.Equals(OutKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(OutIconQuietID))
				{
					item.Properties["MapIconID"] = OutIconQuietID.ToString();
					SaveConfig(item);
				}
			}
			else if(itemKind.Equals(ScenarioKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(ScenarioIconQuietID))
				{
					item.Properties["MapIconID"] = ScenarioIconQuietID.ToString();
					SaveConfig(item);
				}
			}
		}


		// -----------------------------------------------------------------------------------------
		private void SetItemDisabledIcon(Item item)
		{
			// Disabled icons exist for all five kinds, and each is written only when it differs
			// from the current MapIconID.
			var itemKind = item.FQID.Kind;
			if(itemKind.Equals(SecurityPanelKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(SecurityPanelIconDisabledID))
				{
					item.Properties["MapIconID"] = SecurityPanelIconDisabledID.ToString();
					SaveConfig(item);
				}
			}
			else if(itemKind.Equals(ZoneKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(ZoneIconDisabledID))
				{
					item.Properties["MapIconID"] = ZoneIconDisabledID.ToString();
					SaveConfig(item);
				}
			}
			else if(itemKind.Equals(PartitionKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(PartitionIconDisabledID))
				{
					item.Properties["MapIconID"] = PartitionIconDisabledID.ToString();
					SaveConfig(item);
				}
			}
			else if(itemKind.Equals(OutKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(OutIconDisabledID))
				{
					item.Properties["MapIconID"] = OutIconDisabledID.ToString();
					SaveConfig(item);
				}
			}
			else if(itemKind.Equals(ScenarioKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(ScenarioIconDisabledID))
				{
					item.Properties["MapIconID"] = ScenarioIconDisabledID.ToString();
					SaveConfig(item);
				}
			}
		}


		// -----------------------------------------------------------------------------------------
		private void SetItemOffLineIcon(Item item)
		{
			// Only panels have an offline icon; STATUS_ITEM_LINE on any other kind changes
			// nothing.
			var itemKind = item.FQID.Kind;
			if(itemKind.Equals(SecurityPanelKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(SecurityPanelIconOfflineID))
				{
					item.Properties["MapIconID"] = SecurityPanelIconOfflineID.ToString();
					SaveConfig(item);
				}
			}
		}


		// -----------------------------------------------------------------------------------------
		private void SetItemAlarmIcon(Item item)
		{
			// Alarm icons apply to panels, zones and partitions; outputs and scenarios keep their
			// icon.
			var itemKind = item.FQID.Kind;
			if (itemKind.Equals(SecurityPanelKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(SecurityPanelIconAlarmID))
				{
					item.Properties["MapIconID"] = SecurityPanelIconAlarmID.ToString();
					SaveConfig(item);
				}
			}
			else if(itemKind.Equals(ZoneKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(ZoneIconAlarmID))
				{
					item.Properties["MapIconID"] = ZoneIconAlarmID.ToString();
					SaveConfig(item);
				}
			}
			else if(itemKind.Equals(PartitionKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(PartitionIconAlarmID))
				{
					item.Properties["MapIconID"] = PartitionIconAlarmID.ToString();
					SaveConfig(item);
				}
			}
		}


		// -----------------------------------------------------------------------------------------
		private void SetItemTamperingIcon(Item item)
		{
			// Tampering is shown for panels, zones and partitions only.
			var itemKind = item.FQID.Kind;
			if (itemKind.Equals(SecurityPanelKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(SecurityPanelIconTamperingID))
				{
					item.Properties["MapIconID"] = SecurityPanelIconTamperingID.ToString();
					SaveConfig(item);
				}
			}
			else if(itemKind.Equals(ZoneKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(ZoneIconTamperingID))
				{
					item.Properties["MapIconID"] = ZoneIconTamperingID.ToString();
					SaveConfig(item);
				}
			}
			else if(itemKind.Equals(PartitionKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(PartitionIconTamperingID))
				{
					item.Properties["MapIconID"] = PartitionIconTamperingID.ToString();
					SaveConfig(item);
				}
			}
		}


		// -----------------------------------------------------------------------------------------
		private void SetItemFaultIcon(Item item)
		{
			// Panels use the Failure icon and zones the Fault icon; other kinds are unchanged.
			var itemKind = item.FQID.Kind;
			if (itemKind.Equals(SecurityPanelKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(SecurityPanelIconFailureID))
				{
					item.Properties["MapIconID"] = SecurityPanelIconFailureID.ToString();
					SaveConfig(item);
				}
			}
			else if(itemKind.Equals(ZoneKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(ZoneIconFaultID))
				{
					item.Properties["MapIconID"] = ZoneIconFaultID.ToString();
					SaveConfig(item);
				}
			}
		}


		// -----------------------------------------------------------------------------------------
		private void SetItemDisarmIcon(Item item)
		{
			// Disarm applies to panels and partitions only.
			var itemKind = item.FQID.Kind;
			if (itemKind.Equals(SecurityPanelKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(SecurityPanelIconDisarmedID))
				{
					item.Properties["MapIconID"] = SecurityPanelIconDisarmedID.ToString();
					SaveConfig(item);
				}
			}
			else if(itemKind.Equals(PartitionKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(PartitionIconDisarmedID))
				{
					item.Properties["MapIconID"] = PartitionIconDisarmedID.ToString();
					SaveConfig(item);
				}
			}
		}


		// -----------------------------------------------------------------------------------------
		private void SetItemArmIcon(Item item)
		{
			// An armed panel gets the quiet icon id, while an armed partition gets its own armed
			// icon.
			var itemKind = item.FQID.Kind;
			if (itemKind.Equals(SecurityPanelKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(SecurityPanelIconQuietID))
				{
					item.Properties["MapIconID"] = SecurityPanelIconQuietID.ToString();
					SaveConfig(item);
				}
			}
			else if(itemKind.Equals(PartitionKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(PartitionIconArmedID))
				{
					item.Properties["MapIconID"] = PartitionIconArmedID.ToString();
					SaveConfig(item);
				}
			}
		}


		// -----------------------------------------------------------------------------------------
		private void SetItemONIcon(Item item)
		{
			// Only outputs have an active icon; STATUS_ITEM_ON is ignored for other kinds.
			var itemKind = item.FQID.Kind;
			if (itemKind.Equals(OutKind))
			{
				if (!new Guid(item.Properties["MapIconID"]).Equals(OutIconActiveID))
				{
					item.Properties["MapIconID"] = OutIconActiveID.ToString();
					SaveConfig(item);
				}
			}
		}


		//-----------------------------------------------------------------------------------------
		// PluginEventReceiver() riceve eventi da MC
		// Ritorna null se NON recepisce messaggi corretti
		//-----------------------------------------------------------------------------------------
		private object PluginEventReceiver(VideoOS.Platform.Messaging.Message Message, VideoOS.Platform.FQID dest, VideoOS.Platform.FQID sender)
		{
			// Returns null in every path. Control requests are handled inline here, external
			// events fire IP zone triggers, and everything else is queued for BackgroundTask.
			BaseEvent EventMessage;
			string itemName;		// Item Name viene usato per Distinguere Eventi veri (via ManagedEvents)
			string eventType;

			try
			{
				// A message passes when its type is in ManagedEvents or its header name is
				// "EXTERNAL EVENT" in any case. Data that is not a BaseEvent makes the cast throw
				// and is logged as NO Event Data.
				if (!ManagedEvents.ContainsKey(((BaseEvent)Message.Data).EventHeader.Type) &&
					!((BaseEvent)Message.Data).EventHeader.Name.ToUpper().Equals("EXTERNAL EVENT"))
				{
					// Not a managed event but MC sends LINE OK/KO
					// and External Event
					return null;
				}

				EventMessage = Message.Data as BaseEvent;
				eventType = EventMessage.EventHeader.Type;
				// itemName is the header Name, not the source name, which is what BackgroundTask
				// later checks.
				itemName = EventMessage.EventHeader.Name;
			}
			catch (Exception)
			{
				// Not a real event
				Logger.Log(Logger.LogMsgType.Error, "NO Event Data");
				return null;
			}


			// Common Log for All events
			if (!itemName.ToUpper().Equals("EXTERNAL EVENT"))
			{
				// External events are not logged here, because the same name test below handles
				// them.
				Logger.Log(Logger.LogMsgType.Info, $"Received Event: {eventType} - Item: \"{itemName}\"");
			}


			// MC Richiede Refresh Label in altra lingua
			if (eventType.Equals("REFRESH_CONFIGURATIONS_REQUEST"))
			{
				string language = EventMessage.EventHeader.CustomTag;
				// Any language other than "it" falls back to "en".
				if (!language.Equals("it")) { language = "en"; }

				resMgr.ReleaseAllResources();
				// The resource base name is built from the language, for example
				// CalroVan.Languages.Lang_en, and is read from this assembly.
				resMgr = new ResourceManager("CalroVan.Languages.Lang_" + language, Assembly.GetExecutingAssembly());
				if (ReportManager.Instance != null)
				{
					ReportManager.Instance.ResourceManager = resMgr;
				}

				// Menu entries are relabelled in place by index, so these indices must follow the
				// order of the context-menu arrays in KSDefinition.
				KSDefinition.SecurityPanelContextMenu[0].DisplayName = resMgr.GetString("cmdSecurityPanelResetAlarm");    // cmdSecurityPanelResetAlarm: Reset Allarmi
				KSDefinition.SecurityPanelContextMenu[1].DisplayName = resMgr.GetString("cmdSecurityPanelResetFault");    // cmdSecurityPanelResetFault: Reset Guasti
				KSDefinition.SecurityPanelContextMenu[2].DisplayName = resMgr.GetString("cmdSecurityPanelResetComms");    // cmdSecurityPanelResetComms: Reset Comunicazioni
				KSDefinition.SecurityPanelContextMenu[3].DisplayName = resMgr.GetString("cmdSecurityPanelAlarmBlock");    // cmdSecurityPanelAlarmBlock: Blocco Funzioni Allarme
				KSDefinition.SecurityPanelContextMenu[4].DisplayName = resMgr.GetString("cmdSecurityPanelTotalBlock");    // cmdSecurityPanelTotalBlock: Blocco arm/disarm
				KSDefinition.SecurityPanelContextMenu[5].DisplayName = resMgr.GetString("cmdSecurityPanelUnblock");   // cmdSecurityPanelUnblock: Disabilita Blocchi

				KSDefinition.ZoneContextMenu[0].DisplayName = resMgr.GetString("cmdZoneInclude");     // cmdZoneInclude: Da Escludere
				KSDefinition.ZoneContextMenu[1].DisplayName = resMgr.GetString("cmdZoneExclude");     // cmdZoneExclude: Da Includere

				KSDefinition.PartitionContextMenu[0].DisplayName = resMgr.GetString("cmdPartitionArm");   // cmdPartitionArm: Inserisci Partizione
				KSDefinition.PartitionContextMenu[1].DisplayName = resMgr.GetString("cmdPartitionDisarm");   // cmdPartitionDisarm: Disinserisci Partizione

				KSDefinition.OutContextMenu[0].DisplayName = resMgr.GetString("cmdOutSet");        // cmdOutSet: Attiva Contatto
				KSDefinition.OutContextMenu[1].DisplayName = resMgr.GetString("cmdOutReset");  // cmdOutReset: Ripristina Contatto
				KSDefinition.OutContextMenu[2].DisplayName = resMgr.GetString("cmdOutToggle"); // cmdOutToggle: Inverti Stato Contatto

				KSDefinition.ScenarioContextMenu[0].DisplayName = resMgr.GetString("cmdScenarioExecute"); // cmdScenarioExecute: Esegui...

				// The connection check is suspended while sessions restart, so PeriodicCheck does
				// not report the short disconnections as state changes.
				PeriodicOnLineCheckSuspended = true;     // Disattivo timer Check OnLine
				RestartAllRealtimeSessions();            // La cambiando la lingua lo stato di on/off Line salta
				VideoOS.Platform.Configuration.Instance.RefreshConfiguration(SecurityPanelKind);
				PeriodicOnLineCheckSuspended = false;    // Attivo timer Check OnLine

				Logger.Log(Logger.LogMsgType.Info, $"Sending Response to: {eventType}");
				EnvironmentManager.Instance.PostMessage(new VideoOS.Platform.Messaging.Message("EVENT_SERVER_MESSAGE", Helper.resMgr.GetString("msgReloadDataCompleted")), EventMessage.EventHeader.Source.FQID);
				return null;
			}


			// Eventi forzati dal Background Plugin
			//
			// Centrale viene riconfigurata manualmente all'interno del proprio MC e modificata nel Ruleset con tweak di proprietà
			// Alcuni dispositivi vengono aggiornati per variazione di nomi, tipologie ecc.
			if (eventType.Equals("NEW_CONFIG_AVAILABLE"))
			{
				// The panel item is looked up before the reload so its name can be used in the log
				// and the notification.
				var item = SecurityPanelItemManager.Instance.GetItem(EventMessage.EventHeader.Source.FQID);
				Logger.Log(Logger.LogMsgType.Info, $"Security Panel Configuration Changed for \"{item.Name}\"");
				// TryReloadConfig runs synchronously on the receiver thread. It can block for 3
				// seconds plus up to six reload attempts with 1-second pauses before the flag is
				// cleared.
				PeriodicOnLineCheckSuspended = true;     // Disattivo timer Check OnLine
				try
				{
					TryReloadConfig(EventMessage.EventHeader.Source.FQID);
				}
				catch (Exception)
				{
					// Do Nothing
				}
				PeriodicOnLineCheckSuspended = false;    // Attivo timer Check OnLine

				// ActiveX Notification
				Logger.Log(Logger.LogMsgType.Info, "Sending Message for Configuration Changed");
				EnvironmentManager.Instance.PostMessage(new VideoOS.Platform.Messaging.Message(
					"EVENT_SERVER_MESSAGE",
					string.Format(resMgr.GetString("msgConfigUpdate"), item.Name)),
					item.FQID
				);

				return null;
			}


			// Stops realtime for every managed system without dropping protocols.
			if (eventType.Equals("STOP_REALTIME_REQUEST"))
			{
				StopAllRealtimeSessions();
				return null;
			}

			// Restarts realtime for enabled panels that are online and not in Error.
			if (eventType.Equals("START_REALTIME_REQUEST"))
			{
				StartAllRealtimeSessions();
				return null;
			}


			// Start Action Specific for External Event Type Device
			if (itemName.ToUpper().Equals("EXTERNAL EVENT"))
			{
				// Every trigger item whose ObjectId matches the event source fires
				// SendIpZoneTrigger with the owning panel's SystemID, and none of these events is
				// queued.
				foreach (var elem in IpZoneTriggers)
				{
					if (elem.Key.FQID.ObjectId.Equals(EventMessage.EventHeader.Source.FQID.ObjectId))
					{
						SendIpZoneTrigger(elem.Value, elem.Key);
					}
				}

				// Start Action Specific for External Event Type Device Completed
				return null;
			}


			// Accodo evento a quelli attesi dal Thread
			lock (_lock)
			{
				// Only panel, zone, partition, output, scenario and status events reach the queue.
				eventQueue.Enqueue(EventMessage);
			}

			return null;
		}


		// -----------------------------------------------------------------------------------------
		// TRY RELOAD CONFIGURATION
		// -----------------------------------------------------------------------------------------
		private void TryReloadConfig(FQID SecurityPanelFqid)
		{
			// A reload restarts the watchdog on the slow period, so a fast-mode watchdog does not
			// restart the panel while it is being reloaded.
			WatchDogTimer.Interval = WATCHDOG_SLOW;     // Potrei essere in Fast Watchdog
			WatchDogTimer.Start();

			try
			{
				var item = SecurityPanelItemManager.Instance.GetItem(SecurityPanelFqid);

				// Salvo configurazione del sistema, riprendo numero di tentativi e verifica se la centrale è in line
				SecuritySystem Sistema = null;
				if (!string.IsNullOrEmpty(item.Properties["SystemData"]))
				{
					Sistema = item.Properties["SystemData"].FromXML<SecuritySystem>();
				}

				// The value 6 means not attempted; it stays 6 when SystemData is missing or the
				// panel address is unreachable, so the restart below is skipped.
				int nTentativo = 6;
				if (Sistema != null &&
					Helper.IsOnline(Sistema.Centrale.Config.IpAddress))
				{
					// Attendo tempo per rendere pienamente disponibili alcuni servizi
					Thread.Sleep(3000);

					nTentativo = 0;
					// Up to six attempts with 1-second gaps. If attempts 1 and 2 fail and 3
					// succeeds, nTentativo ends at 2 and the system restarts. If all six fail, the
					// sixth increment reaches 6 > 5, the loop breaks and no restart follows.
					while (!ReloadConfig(item.FQID, true))
					{
						// BAD: Provo ancora
						if (++nTentativo > 5)
						{
							break;
						}
						Thread.Sleep(1000);
					}
				}

				// Se la configurazione è riuscita entro 6 tentativi riavvio il sistema
				if (nTentativo <= 5)
				{
					// Sistema is non-null here, because nTentativo can only be 5 or less after the
					// reachability branch ran.
					GlobalSystemElement sysElement = ManagedSystems.Find(X => X.SystemID.Equals(Sistema.ID));
					if (sysElement != null)
					{
						// ReloadConfig stopped this element's protocol, so StartSystem brings it
						// back with the refreshed SystemData.
						StartSystem(sysElement);
					}
				}
			}
			catch (Exception err)
			{
				Logger.Log(Logger.LogMsgType.Error, $"Reload All Config Error: {err.Message}");
			}
		}


		// -----------------------------------------------------------------------------------------
		// RELOAD CONFIGURATION
		// -----------------------------------------------------------------------------------------
		private bool ReloadConfig(FQID SecurityPanelFqid, bool updateKey)
		{

			// Returns true only after logging in to the panel, refreshing all item data and saving
			// the item. It returns false when SystemData is missing, the panel is offline, login
			// fails or an exception occurs.
			SecuritySystem systemToReload = null;

			// -----------------------------------------------
			// Central Item
			// -----------------------------------------------
			var item = SecurityPanelItemManager.Instance.GetItem(SecurityPanelFqid);

			// -----------------------------------------------
			string panelName = item == null ? string.Empty : item.Name;
			// The log uses panelName, which is empty when the item lookup returned null.
			Logger.Log(Logger.LogMsgType.Info, $"Starting Reload Config for \"{panelName}\"");

			// -----------------------------------------------
			// System Data
			// -----------------------------------------------
			if (!string.IsNullOrEmpty(item.Properties["SystemData"]))
			{
				systemToReload = item.Properties["SystemData"].FromXML<SecuritySystem>();
			}

			if (systemToReload == null)
			{ return (false); }

			// -----------------------------------------------
			try
			{
				// Stop Previous SystemElement Activities
				// --------------------------------------
				GlobalSystemElement element = ManagedSystems.Find(X => X.SystemID.Equals(systemToReload.ID));
				if (element != null)
				{
					// The running element is stopped first so that only one session talks to the
					// panel. If the reload then fails, the element keeps a null ProtocolInstance
					// until WatchDog or TryReloadConfig restarts it.
					StopRealtimeSession(element);
					StopProtocol(element);
					Thread.Sleep(300);
				}


				// Start Reload Protocol
				// --------------------------------------
				var wsock = new KS_WSOCK(systemToReload);
				try
				{
					if (wsock.IsOnline)
					{
						bool isLogged=false;                        // Eseguo Login
						// A temporary KS_WSOCK is used for the reload and disposed in finally,
						// apart from the instance the element runs on.
						Task.Run(async () => { return isLogged = await wsock.Login(true); }).Wait();
						if (isLogged)
						{
							// Aggiorno le strutture dati
							ItemUpdate.Zone(wsock, systemToReload, item);
							ItemUpdate.Out(wsock, systemToReload, item);
							ItemUpdate.Partition(wsock, systemToReload, item);
							ItemUpdate.Scenario(wsock, systemToReload, item);
							ItemUpdate.Peripheral(wsock, systemToReload);

							// LastConfigDate is updated together with LastUpdate, so PeriodicCheck
							// does not see a mismatch and restart the panel a second time.
							if (updateKey)
							{
								item.Properties["ConfigReloaded"] = "TRUE";         // Segnala che ho eseguito il reset delle configurazioni
								item.Properties["LastUpdate"] = Helper.GetCurrentDateTime();
								if (element != null)
								{
									element.LastConfigDate = item.Properties["LastUpdate"];
								}
							}


							// Save Configuration
							item.Properties["SystemData"] = systemToReload.ToXML();        // Aggiorno la configurazione in memoria
							if (element != null)
							{
								element.System = systemToReload;
							}
							// SystemData is written back and the item saved only after every
							// update succeeded; a failure before this keeps the previous stored
							// data.
							SecurityPanelItemManager.Instance.SaveItem(item);
						}
						else
						{
							// A failed login returns false without logout, and the finally block
							// still disposes the temporary connection.
							return (false);
						}
						// Logout happens only after a successful login and save.
						Task.Run(async () => { return await wsock.Logout(); }).Wait();
					}
					else
					{
						return (false);
					}
				}
				finally
				{
					if (wsock != null)
					{
						wsock.Dispose();
					}
				}
			}
			catch (Exception err)
			{
				// Any exception during stop, login or update is logged and reported as false, so
				// TryReloadConfig retries.
				Logger.Log(Logger.LogMsgType.Error, $"Error Refreshing Config for \"{panelName}\": {err.Message}");
				return (false);
			}

			Logger.Log(Logger.LogMsgType.Info, $"Config Data Reloaded for \"{panelName}\"");
			return (true);
		}


		// -----------------------------------------------------------------------------------------
		private void SendIpZoneTrigger(Guid SystemID, Item Trigger)
		{
			try
			{
				// SystemID selects the panel that owns the trigger; nothing is sent if that panel
				// is not managed.
				GlobalSystemElement element = ManagedSystems.Find(X => X.SystemID.Equals(SystemID));
				if (element == null)
				{ return; }

				// Ricerco MC Element
				var SecurityPanel = VideoOS.Platform.Configuration.Instance.GetItemConfiguration(KSPluginId, SecurityPanelKind, element.System.Centrale.ItemID);
				if (SecurityPanel == null)
				{ return; }


				// Recupera tutte le Zone IP
				foreach (var itemZona in ZoneItemManager.Instance.GetIpZones(SecurityPanel))
				{
					if (!string.IsNullOrEmpty(itemZona.Properties["IpZoneTrigger"]))
					{
						// Verifica Item corrispondente alla Trigger passata come parametro
						if (Item.Deserialize(itemZona.Properties["IpZoneTrigger"]).FQID.ObjectId.Equals(Trigger.FQID.ObjectId))
						{
							// Recupera Dati Zona
							Zone zona = element.System.ElencoZone.Find(X => X.ItemID.Equals(itemZona.FQID.ObjectId));
							// A zone missing from ElencoZone ends the whole method, so later
							// matching zones are not triggered in this call.
							if (zona == null)
							{ return; }

							// Send Trigger
							bool isPortaIoT = zona.Config.PeripheralType.ToUpper().Equals("IP_DEVICE");
							string httpTrigger;
							string gatewaySuffix=string.Empty;
							string httpsTrigger = string.Empty;

							if (isPortaIoT)
							{
								// Verifica che esista una Porta IoT
								Peripheral gateway = element.System.ElencoPeriferiche.Find(X => X.Config.Type.ToUpper().Equals("PORTAIOT"));
								if (gateway == null)
								{ return; }

								// Recupera IP Porta IoT
								string PortaIoTIPAddr = gateway.Config.TAG;
								if (!IPAddress.TryParse(PortaIoTIPAddr, out _) ||
									PortaIoTIPAddr.Equals(string.Empty) ||
									PortaIoTIPAddr.Equals("0.0.0.0"))
								{
									Logger.Log(Logger.LogMsgType.Info, $"Bad Gateway IP Address: \"{PortaIoTIPAddr}\"");
									return;
								}

								// Gateway zones get both an HTTP and an HTTPS URL built from the
								// gateway address and the zone KS_ID.
								httpTrigger = $"http://{PortaIoTIPAddr}:8080/ZONES/{zona.Config.KS_ID}/ALARM";
								httpsTrigger = $"https://{PortaIoTIPAddr}:8443/ZONES/{zona.Config.KS_ID}/ALARM";
								gatewaySuffix = $" using {gateway.Config.Type} {gateway.Config.TAG}";
							}
							else
							{
								// Panel zones get only an HTTP URL, so httpsTrigger stays empty
								// and the second request below is skipped.
								httpTrigger = $"http://{element.System.Centrale.Config.IpAddress}:69/ZONES/{zona.Config.KS_ID}/ALARM";
							}

							Logger.Log(Logger.LogMsgType.Info, $"Sending IP Zone Trigger to \"{itemZona.Name}\"{gatewaySuffix}");

							// Invio Trigger
							try
							{
								Logger.Log(Logger.LogMsgType.Info, $"Sending Trigger to \"{httpTrigger}\"");
								// Each request is a synchronous GET that blocks the receiver
								// thread. Connection failures and error status codes surface as
								// exceptions and are logged.
								HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(httpTrigger);
								var response = (HttpWebResponse)webRequest.GetResponse();
								if (response != null)
								{
									Logger.Log(Logger.LogMsgType.Info, $"Answer: {response.ToString()}");
									response.Close();
								}
							}
							catch (Exception err)
							{
								Logger.Log(Logger.LogMsgType.Error, $"Error Sending Trigger to \"{httpTrigger}\" - {err.Message}");
							}

							// The HTTPS request is sent after the HTTP one, whatever the first
							// request's outcome.
							if (!httpsTrigger.Equals(string.Empty))
							{
								try
								{
									Logger.Log(Logger.LogMsgType.Info, $"Sending Trigger to \"{httpsTrigger}\"");
									HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(httpsTrigger);
									var response = (HttpWebResponse)webRequest.GetResponse();
									if (response != null)
									{
										Logger.Log(Logger.LogMsgType.Info, $"Answer: {response.ToString()}");
										response.Close();
									}
								}
								catch (Exception err)
								{
									Logger.Log(Logger.LogMsgType.Error, $"Error Sending Trigger to \"{httpsTrigger}\" - {err.Message}");
								}
							}
						}
					}
				}
			}
			catch (Exception err)
			{
				// Errors outside the per-request catches, such as a bad IpZoneTrigger value, end
				// the scan with one log entry.
				Logger.Log(Logger.LogMsgType.Error, $"Error Sending IP Zone Trigger: {err.Message}");
			}
		}


		// -----------------------------------------------------------------------------------------
		private void SendIpZoneReset(SecuritySystem sistema, Zone zonaDati, Item zonaItem)
		{
			// Send Trigger
			bool isPortaIoT = zonaDati.Config.PeripheralType.ToUpper().Equals("IP_DEVICE");
			// Builds RESTORE URLs the same way SendIpZoneTrigger builds ALARM URLs;
			// PerformSecurityPanelAction calls it for IP zones in alarm before clearing alarms.
			string httpRestore;
			string httpsRestore = string.Empty;
			string gatewaySuffix = string.Empty;

			if (isPortaIoT)
			{
				// Verifica che esista una Porta IoT
				Peripheral gateway = sistema.ElencoPeriferiche.Find(X => X.Config.Type.ToUpper().Equals("PORTAIOT"));
				if (gateway == null)
				{ return; }

				// Recupera IP Porta IoT
				string PortaIoTIPAddr = gateway.Config.TAG;
				// The same gateway address checks as the trigger path apply; a bad address logs
				// and returns without sending.
				if (!IPAddress.TryParse(PortaIoTIPAddr, out _) ||
					PortaIoTIPAddr.Equals(string.Empty) ||
					PortaIoTIPAddr.Equals("0.0.0.0"))
				{
					Logger.Log(Logger.LogMsgType.Info, $"Bad Gateway IP Address: \"{PortaIoTIPAddr}\"");
					return;
				}

				httpRestore = $"http://{PortaIoTIPAddr}:8080/ZONES/{zonaDati.Config.KS_ID}/RESTORE";
				httpsRestore = $"https://{PortaIoTIPAddr}:8443/ZONES/{zonaDati.Config.KS_ID}/RESTORE";
				gatewaySuffix = $" using {gateway.Config.Type} {gateway.Config.TAG}";
			}
			else
			{
				// For a non-gateway zone only the panel HTTP URL is used.
				httpRestore = $"http://{sistema.Centrale.Config.IpAddress}:69/ZONES/{zonaDati.Config.KS_ID}/RESTORE";
			}

			Logger.Log(Logger.LogMsgType.Info, $"Sending IP Zone Restore to \"{zonaItem.Name}\"{gatewaySuffix}");

			// Invio Trigger
			try
			{
				Logger.Log(Logger.LogMsgType.Info, $"Sending Restore to \"{httpRestore}\"");
				HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(httpRestore);
				var response = (HttpWebResponse)webRequest.GetResponse();
				if (response != null)
				{
					Logger.Log(Logger.LogMsgType.Info, $"Answer: {response.ToString()}");
					response.Close();
				}
			}
			catch (Exception err)
			{
				Logger.Log(Logger.LogMsgType.Error, $"Error Sending Restore to \"{httpRestore}\" - {err.Message}");
			}

			// The HTTPS restore goes only to gateway zones, and a failed HTTP request does not
			// prevent it.
			if (!httpsRestore.Equals(string.Empty))
			{
				try
				{
					Logger.Log(Logger.LogMsgType.Info, $"Sending Restore to \"{httpsRestore}\"");
					HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(httpsRestore);
					var response = (HttpWebResponse)webRequest.GetResponse();
					if (response != null)
					{
						Logger.Log(Logger.LogMsgType.Info, $"Answer: {response.ToString()}");
						response.Close();
					}
				}
				catch (Exception err)
				{
					Logger.Log(Logger.LogMsgType.Error, $"Error Sending Restore to \"{httpsRestore}\" - {err.Message}");
				}
			}
		}


		// Gestione Comandi per esclusione ovvero Stati Filtrati
		//-----------------------------------------------------------------------------------------
		private object PluginTriggerReceiver(VideoOS.Platform.Messaging.Message Message, VideoOS.Platform.FQID dest, VideoOS.Platform.FQID sender)
		{
			// Messages whose data is a string key of ManagedEvents are handled. Strings starting
			// with COMMAND become new events, and others only push an item status change.
			Item item;
			bool isCommand;

			try
			{
				if (!ManagedEvents.ContainsKey((string)Message.Data))
				{ return null; }

				isCommand = ((string)Message.Data).StartsWith("COMMAND");
				// The item is read from the plugin configuration using the message's RelatedFQID
				// kind and ObjectId.
				item = VideoOS.Platform.Configuration.Instance.GetItemConfiguration(KSPluginId, Message.RelatedFQID.Kind, Message.RelatedFQID.ObjectId);

				// Commands on disabled items are refused with a log entry only.
				if (isCommand && !item.Enabled)
				{
					Logger.Log(Logger.LogMsgType.Info, $"Context Menu Command Refused: {(string)Message.Data} - Item: \"{item.Name}\" not Enabled");
					return null;
				}

				// A permission refusal is logged and also shown as a warning box on the UI thread,
				// using the current resMgr text.
				if (isCommand && !item.AreCommandsPermitted())
				{
					Logger.Log(Logger.LogMsgType.Info, $"Context Menu Command Refused: {(string)Message.Data} - Item: \"{item.Name}\" User not Permitted");

					VideoOS.Platform.ClientControl.Instance.CallOnUiThread(delegate
					{
						MessageBox.Show(resMgr.GetString("cmdNotPermitted"), "KS - lares 4.0", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
					});

					return null;
				}
			}
			catch (Exception)
			{
				// Non-string data, a missing RelatedFQID or a null item all end here.
				Logger.Log(Logger.LogMsgType.Error, "Bad Event Data");
				return null;
			}


			// Se è un comando lo accodo agli altri Eventi da elaborare
			//
			// Utilizzo una analoga struttura all'evento proveniente dal Driver (Gui)
			if (isCommand)
			{
				// The command is not queued directly. It is posted as a Server.NewEventCommand
				// carrying a header shaped like the ones the Perform*Action methods read: Type,
				// Name and Source with FQID and Name.
				Logger.Log(Logger.LogMsgType.Info, $"Context Menu Command: {(string)Message.Data} - Item: \"{item.Name}\"");

				// EVENTO PER CONTEXT MENU
				EventHeader evt = new EventHeader
				{
					ID = System.Guid.NewGuid(),
					Class = "Operational",
					Type = (string)Message.Data,
					Timestamp = DateTime.Now,
					Message = "KS.Command",
					Name = item.Name,
					Source = new EventSource
					{
						FQID = item.FQID,
						Name = item.Name,
					},
					CustomTag = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower()
				};

				// The header's CustomTag holds the current UI culture's two-letter language code
				// in lower case.
				EventData evd = new EventData
				{
					EventHeader = evt
				};

				EnvironmentManager.Instance.PostMessage(new VideoOS.Platform.Messaging.Message("Server.NewEventCommand") { Data = evd });
			}
			else
			{
				// Status strings do not change icons here; they only notify the event server that
				// the item's status changed.
				Logger.Log(Logger.LogMsgType.Info, $"Status Set: {(string)Message.Data} - Item: \"{item.Name}\"");

				// Update Background Status
				VideoOS.Platform.Background.EventServerControl.Instance.ItemStatusChanged(item);
			}

			return null;
		}


		//-----------------------------------------------------------------------------------------
		private object ConfigurationChangedReceiver(VideoOS.Platform.Messaging.Message message, VideoOS.Platform.FQID destination, VideoOS.Platform.FQID source)
		{
			Guid itemKind;

			try
			{
				// A message without a RelatedFQID throws here and is ignored.
				itemKind = message.RelatedFQID.Kind;
			}
			catch (Exception)
			{
				return null;
			}

			// Changes to kinds outside ManagedKinds are ignored, so the signal waits for a
			// plugin-owned item.
			if (!ManagedKinds.ContainsKey(itemKind))
			{
				return (null);
			}

			// The receiver removes itself, so it signals at most once per registration.
			EnvironmentManager.Instance.UnRegisterReceiver(ConfigurationChangedReceiverInstance);
			ConfigurationChangedReceiverInstance = null;

			Logger.Log(Logger.LogMsgType.Trace, "...Configuration Ready");

			try
			{
				// Set can throw if Init has already disposed Semaforo after its wait; the catch
				// absorbs that.
				Semaforo.Set();
			}
			catch (Exception)
			{
				// do Nothing
			}

			return null;
		}


		//------------------------------------------------------------------------------------------
		// InitDataStructures()
		//
		// Inizializza la struttura dati
		//------------------------------------------------------------------------------------------
		private void InitDataStructures(GlobalSystemElement sysElement)
		{
			// Builds a fresh KS_WSOCK for an enabled panel, reads its full status and freeze
			// state, rebuilds the panel's IP zone triggers and saves SystemData. Any failure
			// returns early, leaving the new instance in place.
			var item = SecurityPanelItemManager.Instance.GetEnabledItems().Find(X => X.FQID.ObjectId.Equals(sysElement.System.Centrale.ItemID));
			if (item == null ||!item.Enabled)
			{ return; }

			Logger.Log(Logger.LogMsgType.Info, $"Read Status of \"{item.Name}\"");

			// Se presente dispose vecchia istanza sessione
			var oldSession = (KS_WSOCK)sysElement.ProtocolInstance;
			// Disposes whatever instance is still attached; StopProtocol has usually cleared it to
			// null already.
			oldSession?.Dispose();


			// Recupero Configurazione Sistema da OGGETTO
			SecuritySystem mySystem = sysElement.System;
			// Without SystemData the element keeps no usable instance, and WatchDog keeps flagging
			// it for restart.
			if (mySystem == null)
			{ return; }


			// Leggo Stato
			var wsock = new KS_WSOCK(mySystem);
			// The new instance is attached before the online check. An offline panel therefore
			// still has a non-null ProtocolInstance, which WatchDog sees as offline and restarts.
			sysElement.ProtocolInstance = wsock;
			sysElement.System = wsock.CurrentSystem;
			// Copying LastUpdate here is what clears a pending PeriodicCheck mismatch after a
			// restart.
			sysElement.LastConfigDate = item.Properties["LastUpdate"];

			// Update Online Status
			mySystem.Centrale.IsOnline = wsock.IsOnline;

			try
			{
				// An offline panel returns before the trigger rebuild and the save, so
				// IpZoneTriggers keeps its previous entries for this panel.
				if (wsock.IsOnline)
				{
					// A failed status read is only logged; the freeze status read and trigger
					// rebuild still run.
					if (!ReadAllStatus(wsock))
					{
						Logger.Log(Logger.LogMsgType.Info, "Problem during Status Reading!");
					}
				}
				else
				{
					Logger.Log(Logger.LogMsgType.Error, "Security Panel is OffLine");
					return;
				}
			}
			catch (Exception err)
			{
				Logger.Log(Logger.LogMsgType.Error, $"Error Reading Config Status: {err.Message}");
				return;
			}

			try
			{
				// A freeze-status failure also returns before triggers are rebuilt and SystemData
				// is saved.
				wsock.FreezeStatus().Wait();
			}
			catch (Exception err)
			{
				Logger.Log(Logger.LogMsgType.Error, $"Error Reading Block Status: {err.Message}");
				return;
			}


			// Build IpZoneTriggers
			var _newTriggerList = new Dictionary<Item, Guid>();
			// Entries of other panels are copied into a new dictionary, and the reference is then
			// swapped. Readers iterating the old dictionary are not affected by the rebuild.
			foreach (KeyValuePair<Item, Guid> entry in IpZoneTriggers)
			{
				if (!entry.Value.Equals(sysElement.SystemID))
				{
					try
					{
						_newTriggerList.Add(entry.Key, entry.Value);
					}
					catch (Exception)
					{
						// Do nothing
					}
				}
			}

			// Cerco Zone IP e Popolo
			IpZoneTriggers = _newTriggerList;
			foreach (Item itemZona in ZoneItemManager.Instance.GetIpZones(item))
			{
				if (!string.IsNullOrEmpty(itemZona.Properties["IpZoneTrigger"]))
				{
					try
					{
						// A trigger item already present (for example, used by two zones) makes
						// Add throw; the duplicate is logged and the first mapping is kept.
						IpZoneTriggers.Add(Item.Deserialize(itemZona.Properties["IpZoneTrigger"]), mySystem.ID);
					}
					catch (Exception err)
					{
						Logger.Log(Logger.LogMsgType.Error, $"IP Zone Trigger \"{itemZona.Name}\" duplicated - Error: {err.Message}");
					}
				}
			}

			// The freshly read status is stored in the item's SystemData and saved.
			item.Properties["SystemData"] = mySystem.ToXML();        // Aggiorno la configurazione in memoria
			SecurityPanelItemManager.Instance.SaveItem(item);

			Logger.Log(Logger.LogMsgType.Info, $"Status Loaded for \"{item.Name}\"");
		}


		// -----------------------------------------------------------------------------------------
		private bool ReadAllStatus(KS_WSOCK Wsock)
		{
			// Returns false when the panel is offline or UpdateAllStatus throws, and otherwise
			// returns UpdateAllStatus's own result.
			bool ExecResult = false;

			if (Wsock.IsOnline)
			{
				try
				{
					ExecResult = Wsock.UpdateAllStatus(Wsock);
				}
				catch (Exception err)
				{
					Logger.Log(Logger.LogMsgType.Error, $"Error Updating All Status: {err.Message}");
					ExecResult = false;
				}
			}

			return ExecResult;
		}


		//-----------------------------------------------------------------------------------------
		private KS_WSOCK GetProtocolInstance(Item item)
		{
			// Items of every kind carry the owning panel's SystemID property, which is compared
			// against each managed element. A value that is not a GUID makes new Guid throw to the
			// caller.
			foreach (GlobalSystemElement sysElement in ManagedSystems)
			{
				if (sysElement.SystemID.Equals(new Guid(item.Properties["SystemID"])))
				{
					return (KS_WSOCK)sysElement.ProtocolInstance;
				}
			}

			// Null means the panel is not managed; callers drop the command without writing a
			// report.
			return (null);
		}
	}
}
