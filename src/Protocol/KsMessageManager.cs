/*
 * Builds the JSON request strings sent to a control panel and parses the JSON strings it sends
 * back. Every builder creates a KsMessage, whose constructor fills sender, receiver and timestamp
 * from the static Instance. The builder then sets CMD, PAYLOAD_TYPE, PAYLOAD and ID, stores the
 * checksum from ComputeCRC in CRC_16, and serializes the message again to get the result. A
 * manager must therefore be constructed before any message is built. Incoming text goes through
 * GetMessageParameters, which rewrites the PAYLOAD tree through GetMessagePayload, while VerifyCRC
 * checks the checksum of a received string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalroVan.Extension;

namespace CalroVan.Protocol
{
    /// <summary>
    /// Holds no resources of its own; Dispose only sets a flag, so every builder keeps working
    /// after disposal.
    /// </summary>
    public class KsMessageManager : IDisposable
    {
        /// <summary>
        /// Static and shared by all instances: each constructor overwrites it, so the last manager
        /// created supplies SENDER and RECEIVER to every KsMessage built afterwards, even one built
        /// through another manager.
        /// </summary>
        static KsMessageManager Instance;
        Guid ClientID;

        /// <summary>
        /// Copied into RECEIVER when each KsMessage is constructed, so a change here affects only
        /// messages built after it.
        /// </summary>
        internal string ReceiverID { get; set; } = "A4580F900000";

        /// <summary>
        /// Used both to build the outgoing text and to compute its checksum, so the hashed text
        /// always has the same layout as the text sent; with Indented the closing brace sits on its
        /// own line, which VerifyCRC strips before parsing.
        /// </summary>
        private Formatting JsonFormat { get; set; } = Formatting.Indented;

        /// <summary>
        /// Sent as the TYPES array by RealtimeEventsStartMessage; ToArray copies it, so the payload
        /// does not share the list.
        /// </summary>
        private List<string> RealtimeEventCategoryList = new List<string>()
        {
            "STATUS_SYSTEM", "STATUS_PANEL", "STATUS_PARTITIONS", "STATUS_ZONES",
            "STATUS_OUTPUTS", "STATUS_CONNECTION", "STATUS_BUS_UIS",
            "STATUS_BUS_IOS", "STATUS_BUS_SIRENS", "STATUS_BUS_SENSORS",
            "STATUS_BUS_HA_SENSORS", "STATUS_WLS_SENSORS", "STATUS_WLS_IOS",
            "STATUS_WLS_SIRENS", "STATUS_IP_UIS", "STATUS_IP_GATEWAYS"
        };

        /// <summary>
        /// Classe Messaggio: i messaggi sono json nel formato SoldabexMessage
        /// SENDER: Guid del client che invia il messaggio
        /// RECEIVER: Guid del client che riceve il messaggio. 12 zeri per il server
        /// CMD: Tipo di messaggio: DATA, ACK, SYBSCRIBE, ecc
        /// ID: Nel caso sia un ack, l'id si riferisce all'id del messaggio che si vuole confermare
        /// PAYLOAD_TYPE: Indica il nome del messaggio contenente i dati. Utile per l'invio dati
        /// PAYLOAD: Contenitore dati del messaggio
        /// TIMESTAMP: tempo unix in secondi
        /// CRC_16: Stringa che contiene il CRC16 in esadecimale su due byte a tecnologia C2
        /// </summary>
        public class KsMessage
        {
            /// <summary>
            /// Serialized as the Guid's string form.
            /// </summary>
            public Guid SENDER { get; set; }
            public string RECEIVER { get; set; }
            public string CMD { get; set; }
            public string ID { get; set; }
            public string PAYLOAD_TYPE { get; set; }
            /// <summary>
            /// Typed as object so it can hold a dictionary tree or a bare string, as in
            /// SystemVersionMessage.
            /// </summary>
            public object PAYLOAD { get; set; }
            public string TIMESTAMP { get; set; }
            /// <summary>
            /// Declared last, so in the serialized text its value follows the last colon, which
            /// ComputeCRC and VerifyCRC rely on.
            /// </summary>
            public string CRC_16 { get; set; }
            /// <summary>
            /// ID is not set here, so it stays null unless the caller sets it; every builder below
            /// sets it to "65535".
            /// </summary>
            public KsMessage()
            {
                // Reads the static Instance, so a KsMessage cannot be built before a
                // KsMessageManager exists; without one this throws NullReferenceException.
                SENDER = Instance.ClientID;
                RECEIVER = Instance.ReceiverID;
                CMD = "";
                PAYLOAD_TYPE = "";
                PAYLOAD = null;
                // Whole seconds since the Unix epoch, truncated by the int cast, so 1.9 elapsed
                // seconds would give "1".
                TIMESTAMP = ((int)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds)).ToString();
                CRC_16 = "";
            }
        }

        /// <summary>
        /// Classe principale: inizializzare con Guid del client che avvia le comunicazioni
        /// </summary>
        /// <param name="clientGUID">GUID del client</param>
        public KsMessageManager(Guid clientGUID)
        {
            // Replaces any previously registered manager for all later KsMessage constructions.
            Instance = this;
            this.ClientID = clientGUID;
        }

        #region Dispose
        /// <summary>
        /// Standard dispose pattern: the virtual overload does the work and SuppressFinalize skips
        /// a finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Realtime

        /// <summary>
        /// Subscribes to realtime events for every category in RealtimeEventCategoryList, scoped by
        /// the login id.
        /// </summary>
        public string RealtimeEventsStartMessage(string LoginID)
        {
            Dictionary<string, object> msg = new Dictionary<string, object>();
            msg.Add("ID_LOGIN", LoginID);
            msg.Add("TYPES", RealtimeEventCategoryList.ToArray());
            KsMessage request = new KsMessage
            {
                CMD = "REALTIME",
                PAYLOAD_TYPE = "REGISTER",
                PAYLOAD = msg,
                ID = "65535"
            };
            // The checksum is computed while CRC_16 is still empty, and it covers only the text
            // before the last colon. That text is the same in the final serialization, so a
            // receiver can recompute it. X4 pads the value to four uppercase hex digits, e.g. 255
            // becomes "0X00FF" and 6699 becomes "0X1A2B".
            request.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(request));

            // Serializing a second time puts the filled-in CRC_16 into the output.
            return JsonConvert.SerializeObject(request, this.JsonFormat);
        }

        /// <summary>
        /// Uses the same REALTIME/REGISTER command as the start message; it differs only in TYPES,
        /// which lists the single entry STATUS_NOTHING instead of the category list.
        /// </summary>
        public string RealtimeEventsStopMessage(string LoginID)
        {
            Dictionary<string, object> msg = new Dictionary<string, object>();
            msg.Add("ID_LOGIN", LoginID);

            msg.Add("TYPES", new string[] { "STATUS_NOTHING" });
            KsMessage request = new KsMessage
            {
                CMD = "REALTIME",
                PAYLOAD_TYPE = "REGISTER",
                PAYLOAD = msg,
                ID = "65535"
            };
            request.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(request));

            return JsonConvert.SerializeObject(request, this.JsonFormat);
        }

        #endregion

        #region Programmazione

        /// <summary>
        /// Reads programming data for scenarios; its payload carries only ID_LOGIN, as in the three
        /// PRG builders that follow.
        /// </summary>
        public string ReadPrgScenariosMessage(string LoginID)
        {
            Dictionary<string, object> msg = new Dictionary<string, object>();
            msg.Add("ID_LOGIN", LoginID);
            KsMessage request = new KsMessage
            {
                CMD = "READ",
                PAYLOAD_TYPE = "PRG_SCENARIOS",
                PAYLOAD = msg,
                ID = "65535"
            };
            request.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(request));

            return JsonConvert.SerializeObject(request, this.JsonFormat);
        }

        public string ReadPrgPartitionsMessage(string LoginID)
        {
            Dictionary<string, object> msg = new Dictionary<string, object>();
            msg.Add("ID_LOGIN", LoginID);
            KsMessage request = new KsMessage
            {
                CMD = "READ",
                PAYLOAD_TYPE = "PRG_PARTITIONS",
                PAYLOAD = msg,
                ID = "65535"
            };
            request.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(request));

            return JsonConvert.SerializeObject(request, this.JsonFormat);
        }

        public string ReadPrgOutputsMessage(string LoginID)
        {
            Dictionary<string, object> msg = new Dictionary<string, object>();
            msg.Add("ID_LOGIN", LoginID);
            KsMessage request = new KsMessage
            {
                CMD = "READ",
                PAYLOAD_TYPE = "PRG_OUTPUTS",
                PAYLOAD = msg,
                ID = "65535"
            };
            request.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(request));

            return JsonConvert.SerializeObject(request, this.JsonFormat);
        }

        public string ReadPrgZonesMessage(string LoginID)
        {
            Dictionary<string, object> msg = new Dictionary<string, object>();
            msg.Add("ID_LOGIN", LoginID);
            KsMessage request = new KsMessage
            {
                CMD = "READ",
                PAYLOAD_TYPE = "PRG_ZONES",
                PAYLOAD = msg,
                ID = "65535"
            };
            request.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(request));

            return JsonConvert.SerializeObject(request, this.JsonFormat);
        }

        /// <summary>
        /// PAYLOAD_TYPE is formed by concatenation, so Category "ZONES" gives "PRG_ZONES", the same
        /// request ReadPrgZonesMessage builds; Category is not checked.
        /// </summary>
        public string ReadProgramPeripheralMessage(string LoginID, string Category)
        {
            Dictionary<string, object> msg = new Dictionary<string, object>();
            msg.Add("ID_LOGIN", LoginID);
            KsMessage request = new KsMessage
            {
                CMD = "READ",
                PAYLOAD_TYPE = "PRG_" + Category,
                PAYLOAD = msg,
                ID = "65535"
            };
            request.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(request));

            return JsonConvert.SerializeObject(request, this.JsonFormat);
        }

        #endregion

        #region Stato

        /// <summary>
        /// Same pattern with a "STATUS_" prefix, e.g. Category "PARTITIONS" produces exactly what
        /// ReadStatusPartitionsMessage returns.
        /// </summary>
        public string ReadStatusPeripheralMessage(string LoginID, string Category)
        {
            Dictionary<string, object> msg = new Dictionary<string, object>();
            msg.Add("ID_LOGIN", LoginID);
            KsMessage request = new KsMessage
            {
                CMD = "READ",
                PAYLOAD_TYPE = "STATUS_" + Category,
                PAYLOAD = msg,
                ID = "65535"
            };
            request.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(request));

            return JsonConvert.SerializeObject(request, this.JsonFormat);
        }

        public string ReadStatusPartitionsMessage(string LoginID)
        {
            Dictionary<string, object> msg = new Dictionary<string, object>();
            msg.Add("ID_LOGIN", LoginID);
            KsMessage request = new KsMessage
            {
                CMD = "READ",
                PAYLOAD_TYPE = "STATUS_PARTITIONS",
                PAYLOAD = msg,
                ID = "65535"
            };
            request.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(request));

            return JsonConvert.SerializeObject(request, this.JsonFormat);
        }

        public string ReadStatusOutputsMessage(string LoginID)
        {
            Dictionary<string, object> msg = new Dictionary<string, object>();
            msg.Add("ID_LOGIN", LoginID);
            KsMessage request = new KsMessage
            {
                CMD = "READ",
                PAYLOAD_TYPE = "STATUS_OUTPUTS",
                PAYLOAD = msg,
                ID = "65535"
            };
            request.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(request));

            return JsonConvert.SerializeObject(request, this.JsonFormat);
        }

        public string ReadStatusZonesMessage(string LoginID)
        {
            Dictionary<string, object> msg = new Dictionary<string, object>();
            msg.Add("ID_LOGIN", LoginID);
            KsMessage request = new KsMessage
            {
                CMD = "READ",
                PAYLOAD_TYPE = "STATUS_ZONES",
                PAYLOAD = msg,
                ID = "65535"
            };
            request.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(request));

            return JsonConvert.SerializeObject(request, this.JsonFormat);
        }

        /// <summary>
        /// Unlike the other STATUS reads, adds ID_ITEMS_RANGE with both bounds set to "ALL".
        /// </summary>
        public string ReadAllStatusMessage(string LoginID)
        {
            Dictionary<string, object> msg = new Dictionary<string, object>();
            msg.Add("ID_LOGIN", LoginID);
            msg.Add("ID_ITEMS_RANGE", new string[] { "ALL", "ALL" });
            KsMessage request = new KsMessage
            {
                CMD = "READ",
                PAYLOAD_TYPE = "STATUS_ALL",
                PAYLOAD = msg,
                ID = "65535"
            };
            request.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(request));

            return JsonConvert.SerializeObject(request, this.JsonFormat);
        }

        #endregion

        #region Dati quadro centrale

        /// <summary>
        /// Has no login id: PAYLOAD is the bare string "NOTHING" rather than a dictionary, so it
        /// serializes as a JSON string.
        /// </summary>
        public string SystemVersionMessage()
        {
            KsMessage request = new KsMessage
            {
                CMD = "SYSTEM_VERSION",
                PAYLOAD_TYPE = "REQUEST",
                PAYLOAD = "NOTHING",
                ID = "65535"
            };
            request.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(request));

            return JsonConvert.SerializeObject(request, this.JsonFormat);
        }

        #endregion

        #region Login/Logout

        /// <summary>
        /// The login kind comes from the caller as PAYLOAD_TYPE, and the payload holds only the
        /// PIN, because no login id exists yet.
        /// </summary>
        public string LoginMessage(string type, string pin)
        {
            KsMessage loginMessage = new KsMessage
            {
                CMD = "LOGIN",
                PAYLOAD_TYPE = type,
                PAYLOAD = new Dictionary<string, object>() { { "PIN", pin } },
                ID = "65535"
            };
            loginMessage.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(loginMessage));

            return JsonConvert.SerializeObject(loginMessage, this.JsonFormat);
        }

        /// <summary>
        /// Payload holds only ID_LOGIN; the logout kind is passed through as PAYLOAD_TYPE, as in
        /// LoginMessage.
        /// </summary>
        public string LogoutMessage(string type, string IdLogin)
        {
            KsMessage request = new KsMessage
            {
                CMD = "LOGOUT",
                PAYLOAD_TYPE = type,
                PAYLOAD = new Dictionary<string, object>() { { "ID_LOGIN", IdLogin } },
                ID = "65535"
            };
            request.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(request));

            return JsonConvert.SerializeObject(request, this.JsonFormat);
        }

        #endregion

        #region Reset memorie

        /// <summary>
        /// The three CLEAR builders differ only in PAYLOAD_TYPE; each sends both the login id and
        /// the PIN.
        /// </summary>
        public string ClearAlarmsMessage(string LoginID, string PIN)
        {
            Dictionary<string, object> msg = new Dictionary<string, object>();
            msg.Add("ID_LOGIN", LoginID);
            msg.Add("PIN", PIN);
            KsMessage request = new KsMessage
            {
                CMD = "CLEAR",
                PAYLOAD_TYPE = "CYCLES_OR_MEMORIES",
                PAYLOAD = msg,
                ID = "65535"
            };
            request.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(request));

            return JsonConvert.SerializeObject(request, this.JsonFormat);
        }

        /// <summary>
        /// Same CLEAR layout as ClearAlarmsMessage, targeting FAULTS_MEMORY.
        /// </summary>
        public string ClearFaultsMessage(string LoginID, string PIN)
        {
            Dictionary<string, object> msg = new Dictionary<string, object>();
            msg.Add("ID_LOGIN", LoginID);
            msg.Add("PIN", PIN);
            KsMessage request = new KsMessage
            {
                CMD = "CLEAR",
                PAYLOAD_TYPE = "FAULTS_MEMORY",
                PAYLOAD = msg,
                ID = "65535"
            };
            request.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(request));

            return JsonConvert.SerializeObject(request, this.JsonFormat);
        }

        /// <summary>
        /// Same CLEAR layout, targeting COMMUNICATIONS.
        /// </summary>
        public string ClearCommunicationsMessage(string LoginID, string PIN)
        {
            Dictionary<string, object> msg = new Dictionary<string, object>();
            msg.Add("ID_LOGIN", LoginID);
            msg.Add("PIN", PIN);
            KsMessage request = new KsMessage
            {
                CMD = "CLEAR",
                PAYLOAD_TYPE = "COMMUNICATIONS",
                PAYLOAD = msg,
                ID = "65535"
            };
            request.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(request));

            return JsonConvert.SerializeObject(request, this.JsonFormat);
        }

        #endregion

        #region Comandi

        /// <summary>
        /// Equivalent to CommandFreezeMessage called with "FREEZE_STATE" as the command.
        /// </summary>
        public string StatusFreezeMessage(string LoginID, string PIN)
        {
            Dictionary<string, object> msg = new Dictionary<string, object>();
            msg.Add("ID_LOGIN", LoginID);
            msg.Add("PIN", PIN);
            KsMessage request = new KsMessage
            {
                CMD = "FREEZE",
                PAYLOAD_TYPE = "FREEZE_STATE",
                PAYLOAD = msg,
                ID = "65535"
            };
            request.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(request));

            return JsonConvert.SerializeObject(request, this.JsonFormat);
        }

        /// <summary>
        /// The caller's Command string becomes PAYLOAD_TYPE unchanged.
        /// </summary>
        public string CommandFreezeMessage(string Command, string LoginID, string PIN)
        {
            Dictionary<string, object> msg = new Dictionary<string, object>();
            msg.Add("ID_LOGIN", LoginID);
            msg.Add("PIN", PIN);
            KsMessage request = new KsMessage
            {
                CMD = "FREEZE",
                PAYLOAD_TYPE = Command,
                PAYLOAD = msg,
                ID = "65535"
            };
            request.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(request));

            return JsonConvert.SerializeObject(request, this.JsonFormat);
        }


        /// <summary>
        /// The zone command goes under the key BYP of a nested ZONE object, beside the zone id.
        /// </summary>
        public string CommandZoneMessage(string ZoneID, string ZoneCommand, string LoginID, string PIN)
        {
            Dictionary<string, object> msg = new Dictionary<string, object>();
            msg.Add("ID_LOGIN", LoginID);
            msg.Add("PIN", PIN);
            msg.Add("ZONE", new Dictionary<string, object>() {
                { "ID", ZoneID },
                { "BYP", ZoneCommand }
            });
            KsMessage request = new KsMessage
            {
                CMD = "CMD_USR",
                PAYLOAD_TYPE = "CMD_BYP_ZONE",
                PAYLOAD = msg,
                ID = "65535"
            };
            request.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(request));

            return JsonConvert.SerializeObject(request, this.JsonFormat);
        }

        /// <summary>
        /// The output command goes under STA of a nested OUTPUT object.
        /// </summary>
        public string CommandOutputMessage(string OutputID, string OutputCommand, string LoginID, string PIN)
        {
            Dictionary<string, object> msg = new Dictionary<string, object>();
            msg.Add("ID_LOGIN", LoginID);
            msg.Add("PIN", PIN);
            msg.Add("OUTPUT", new Dictionary<string, object>() {
                { "ID", OutputID },
                { "STA", OutputCommand }
            });
            KsMessage request = new KsMessage
            {
                CMD = "CMD_USR",
                PAYLOAD_TYPE = "CMD_SET_OUTPUT",
                PAYLOAD = msg,
                ID = "65535"
            };
            request.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(request));

            return JsonConvert.SerializeObject(request, this.JsonFormat);
        }

        /// <summary>
        /// The partition command goes under MOD of a nested PARTITION object.
        /// </summary>
        public string CommandPartitionMessage(string PartitionID, string PartitionCommand, string LoginID, string PIN)
        {
            Dictionary<string, object> msg = new Dictionary<string, object>();
            msg.Add("ID_LOGIN", LoginID);
            msg.Add("PIN", PIN);
            msg.Add("PARTITION", new Dictionary<string, object>() {
                { "ID", PartitionID },
                { "MOD", PartitionCommand }
            });
            KsMessage request = new KsMessage
            {
                CMD = "CMD_USR",
                PAYLOAD_TYPE = "CMD_ARM_PARTITION",
                PAYLOAD = msg,
                ID = "65535"
            };
            request.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(request));

            return JsonConvert.SerializeObject(request, this.JsonFormat);
        }

        /// <summary>
        /// The SCENARIO object carries only the id, because the action is fixed by
        /// CMD_EXE_SCENARIO.
        /// </summary>
        public string CommandScenarioMessage(string ScenarioID, string LoginID, string PIN)
        {
            Dictionary<string, object> msg = new Dictionary<string, object>();
            msg.Add("ID_LOGIN", LoginID);
            msg.Add("PIN", PIN);
            msg.Add("SCENARIO", new Dictionary<string, object>()
            {
                { "ID", ScenarioID }
            });
            KsMessage request = new KsMessage
            {
                CMD = "CMD_USR",
                PAYLOAD_TYPE = "CMD_EXE_SCENARIO",
                PAYLOAD = msg,
                ID = "65535"
            };
            request.CRC_16 = string.Format("0X{0:X4}", ComputeCRC(request));

            return JsonConvert.SerializeObject(request, this.JsonFormat);
        }

        #endregion

        /// <summary>
        /// Returns the top-level fields with PAYLOAD replaced by its rewritten tree, or null after
        /// logging when any step throws: invalid JSON, a top level that is not an object, a missing
        /// PAYLOAD, or a PAYLOAD that is not an object, such as the "NOTHING" string.
        /// </summary>
        public Dictionary<string, object> GetMessageParameters(string strMessage)
        {
            Dictionary<string, object> dict;
            try
            {
                // The text is parsed twice: as a JObject to reach PAYLOAD as a token, and as a
                // dictionary to get the top-level fields.
                JObject jObj = (JObject)JsonConvert.DeserializeObject(strMessage);
                dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(strMessage);
                // Indexing a missing key yields null, so ToObject then throws and the catch
                // returns null.
                Dictionary<string, object> payload = jObj["PAYLOAD"].ToObject<Dictionary<string, object>>();

                // If GetMessagePayload fails, PAYLOAD becomes null while the rest of the
                // dictionary is still returned.
                dict["PAYLOAD"] = GetMessagePayload(payload);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogMsgType.Error, "Error from String to Packet: " + ex.Message);
                return null;
            }
            return dict;
        }

        /// <summary>
        /// ToObject leaves nested objects as JObject and arrays as JArray. This method replaces
        /// them, level by level, with dictionaries and strings, and leaves scalar values as they
        /// are. Any exception is logged and null is returned for that level.
        /// </summary>
        private Dictionary<string, object> GetMessagePayload(Dictionary<string, object> payload)
        {
            try
            {
                // Replacements are staged here so that payload is not changed while it is being
                // enumerated.
                Dictionary<string, object> ret = new Dictionary<string, object>();
                foreach (KeyValuePair<string, object> item in payload)
                {
                    // A JSON null value is kept as null.
                    if (item.Value == null)
                        continue;
                    if (item.Value.GetType().Equals(typeof(JObject)))
                    {
                        // Nested objects become dictionaries through recursion, so a JObject at
                        // any depth below PAYLOAD is converted.
                        ret.Add(item.Key, GetMessagePayload(((JToken)item.Value).ToObject<Dictionary<string, object>>()));
                    }
                    else if (item.Value.GetType().Equals(typeof(JArray)))
                    {
                        // Sized to the array length; object elements fill it from index 0, counted
                        // by i.
                        Dictionary<string, object>[] dictionaries = new Dictionary<string, object>[((JArray)item.Value).Count];
                        // Scalar elements are joined into one display string, e.g. [1,2] builds
                        // "[1, 2, ", is cut to "[1, 2" and closed to "[1, 2]".
                        string arrayValues = "[";
                        int i = 0;
                        foreach (JToken token in (JArray)item.Value)
                        {
                            if (token != null)
                            {
                                // Elements that are not JValue are converted as objects through
                                // ToObject and recursion.
                                if (token.GetType().Equals(typeof(JValue)))
                                {
                                    arrayValues += token + ", ";
                                }
                                else
                                {
                                    dictionaries[i] = GetMessagePayload(token.ToObject<Dictionary<string, object>>());
                                    i++;
                                }
                            }
                        }
                        // Removes the trailing ", " only when at least one scalar was appended;
                        // otherwise the text is just "[".
                        if (arrayValues.Length > 1)
                            arrayValues = arrayValues.Substring(0, arrayValues.Length - 2);
                        arrayValues += "]";
                        // When any object element was found the dictionary array is stored and the
                        // scalar text is dropped. An array with neither kind, such as [], yields
                        // "[]", which the Replace turns into an empty string.
                        if (i > 0)
                            ret.Add(item.Key, dictionaries);
                        else
                            ret.Add(item.Key, arrayValues.Replace("[]", ""));
                    }
                }
                // Copies the converted values back over the original keys; all other entries of
                // payload keep their values.
                foreach (KeyValuePair<string, object> item in ret)
                {
                    payload[item.Key] = item.Value;
                }
                // The input dictionary itself is returned, now changed in place.
                return payload;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogMsgType.Error, "Get Payload Error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Funzione per il calcolo del CRC. Prima risolve il messaggio in una stringa, quindi 
        /// esclude quanto segue l'ultimo ':' (il valore del campo CRC, che non fa parte del crc)
        /// e restituisce il crc calcolato sul resto
        /// </summary>
        /// <param name="msg">Stringa contenente il messaggio</param>
        public ushort ComputeCRC(KsMessage msg)
        {
            string strMsg;
            try
            {
                // Uses the same formatting as the outgoing text, so the checksum matches what is
                // sent.
                strMsg = JsonConvert.SerializeObject(msg, this.JsonFormat);
            }
            catch (Exception e)
            {
                // Wraps any serialization failure, so callers see a FormatException with the
                // original as inner exception.
                throw new FormatException("Can't serialize object", e);
            }
            // CRC_16 is serialized last, so the last colon is the one before its value. Colons
            // inside earlier string values stay in the hashed part.
            int index = strMsg.LastIndexOf(':');

            if (index == -1)
                throw new System.ArgumentException("Bad Message Format", strMsg);
            // CRC is an extension method from CalroVan.Extension; its result is returned here as
            // the ushort checksum.
            return strMsg.Substring(0, index).CRC();
        }

        /// <summary>
        /// Funzione per la verifica del CRC. Funziona come il Compute CRC, ma prima di tutto estrapoliamo
        /// il crc come misura di sicurezza.
        /// </summary>
        /// <param name="msg">Messaggio da verificare</param>
        public bool VerifyCRC(string msg)
        {
            // Unlike a parse failure, a message with no colon throws instead of returning false.
            int index = msg.LastIndexOf(':');
            if (index == -1)
                throw new System.ArgumentException("Bad Message Format", msg);
            // The received text before the last colon is hashed as sent; ComputeCRC hashed the
            // same span on the sending side.
            ulong computeCRC = msg.Substring(0, index).CRC();
            ulong realCRC;
            try
            {
                // Strips line breaks, the closing brace and quotes from the tail, e.g. ` "0X00FF"`
                // followed by a newline and `}` leaves "0X00FF". Base-16 Convert.ToInt64 accepts
                // the 0X prefix, giving 255.
                realCRC = (ulong)Convert.ToInt64(msg.Substring(index + 1).Replace("\n", "").Replace("\r", "").Replace("}", "").Replace("\"", "").Trim(), 16);
            }
            catch (Exception)
            {
                // A tail that is not valid hex counts as a checksum mismatch rather than an error.
                return false;
            }
            // Both values are widened to ulong before the comparison.
            return (computeCRC == realCRC);
        }

        #region IDisposable Support
        /// <summary>
        /// Only set by Dispose(bool) and never read within this class.
        /// </summary>
        protected bool Disposed { get; private set; }

        /// <summary>
        /// Idempotent: repeated calls only keep the flag set, and the disposing argument is
        /// ignored.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                // Nothing else is released, and the static Instance keeps pointing at this object.
                Disposed = true;
            }
        }

        #endregion
    }
}
