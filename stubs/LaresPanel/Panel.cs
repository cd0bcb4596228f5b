// Stand-in for the lares 4.0 intrusion-alarm panel (a device that can't be had here); it is NOT
// the real panel firmware. This file holds the panel's state (programming and status, read from
// the JSON file), the message envelope with its CRC_16, and the answers to the plug-in's requests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LaresPanel
{
    public sealed class Panel
    {
        const string Me = "A4580F900000";
        static readonly JsonSerializerSettings Indented = new JsonSerializerSettings
        { Formatting = Formatting.Indented, StringEscapeHandling = StringEscapeHandling.EscapeNonAscii };

        readonly object gate = new object();
        readonly JObject data;                                            // SYSTEM_VERSION, PINs, PRG_*, STATUS_*
        readonly Dictionary<string, string> logins = new Dictionary<string, string>();   // ID_LOGIN -> USER/INSTALLER
        readonly List<Conn> sessions = new List<Conn>();                  // sockets that sent REALTIME/REGISTER
        int lastLogin;

        /// <summary>Element lists that changed, keyed by STATUS_* name, in order of change.</summary>
        sealed class Changes : Dictionary<string, List<JObject>>
        {
            public void Note(string key, JObject element)
            {
                if (!TryGetValue(key, out var list)) this[key] = list = new List<JObject>();
                if (!list.Contains(element)) list.Add(element);
            }
        }

        public Panel(JObject data) { this.data = data; }

        public string Model => (string)data["SYSTEM_VERSION"]?["MODEL"];

        /// <summary>CRC-16/CCITT-FALSE (poly 0x1021, init 0xFFFF, no reflection, no xor) of the UTF-8 text.</summary>
        public static ushort Crc(string text)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(text))
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }

        /// <summary>As KsMessageManager.VerifyCRC: cut at the last ':', strip \n \r } ", trim, parse hex.</summary>
        static bool VerifyCrc(string msg, out string detail)
        {
            int index = msg.LastIndexOf(':');
            if (index < 0) { detail = "no ':' in the message"; return false; }
            ushort computed = Crc(msg.Substring(0, index));
            string given = msg.Substring(index + 1).Replace("\n", "").Replace("\r", "").Replace("}", "").Replace("\"", "").Trim();
            detail = $"CRC_16 '{given}', computed 0X{computed:X4}";
            try { return (ulong)Convert.ToInt64(given, 16) == computed; }
            catch (Exception) { return false; }
        }

        /// <summary>Members in the plug-in's order, CRC_16 last, computed while its value is still empty.</summary>
        static string Envelope(string receiver, string cmd, string id, string type, JObject payload)
        {
            var msg = new JObject
            {
                ["SENDER"] = Me, ["RECEIVER"] = receiver, ["CMD"] = cmd, ["ID"] = id, ["PAYLOAD_TYPE"] = type,
                ["PAYLOAD"] = payload, ["TIMESTAMP"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), ["CRC_16"] = ""
            };
            string text = JsonConvert.SerializeObject(msg, Indented);
            msg["CRC_16"] = $"0X{Crc(text.Substring(0, text.LastIndexOf(':'))):X4}";
            return JsonConvert.SerializeObject(msg, Indented);
        }

        static JObject Ok() => new JObject { ["RESULT"] = "OK", ["RESULT_DETAIL"] = "" };
        static JObject Fail(string why) => new JObject { ["RESULT"] = "ERROR", ["RESULT_DETAIL"] = why };

        // ---- state helpers (call with gate held) ----
        IEnumerable<JObject> Items(string key) => (data[key] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();
        JObject Find(string key, string id) => Items(key).FirstOrDefault(e => (string)e["ID"] == id);

        JObject Single(string key)
        {
            if (!(data[key] is JArray list)) data[key] = list = new JArray();
            if (list.Count == 0) list.Add(new JObject());
            return (JObject)list[0];
        }

        static void Set(Changes ch, string key, JObject element, string field, JToken value)
        {
            if (JToken.DeepEquals(element[field], value)) return;
            element[field] = value;
            ch.Note(key, element);
        }

        /// <summary>Merges obj into the element of list key with the same ID (or the first one if obj has no ID).</summary>
        JObject Merge(string key, JObject obj)
        {
            if (!(data[key] is JArray list)) data[key] = list = new JArray();
            string id = (string)obj["ID"];
            var element = id != null ? list.OfType<JObject>().FirstOrDefault(e => (string)e["ID"] == id) : list.FirstOrDefault() as JObject;
            if (element == null) list.Add(element = new JObject());
            element.Merge(obj, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            return element;
        }

        // ---- requests ----
        public async Task Request(Conn c, string text)
        {
            if (!VerifyCrc(text, out string crc))
            {
                Program.Log($"#{c.Id} <- message with bad CRC ({crc}): dropped, no reply");
                return;
            }
            JObject msg;
            try { msg = JObject.Parse(text); }
            catch (Exception e) { Program.Log($"#{c.Id} <- not JSON ({e.Message}): dropped, no reply"); return; }
            string sender = (string)msg["SENDER"] ?? "", cmd = (string)msg["CMD"] ?? "", type = (string)msg["PAYLOAD_TYPE"] ?? "";
            string replyType = type;
            var changes = new Changes();
            JObject reply;
            lock (gate) reply = Handle(c, sender, cmd, ref replyType, msg["PAYLOAD"] as JObject ?? new JObject(), changes);
            Program.Log($"#{c.Id} <- {cmd} {type} -> {cmd}_RES {replyType} {reply["RESULT"] ?? "(version)"} {reply["RESULT_DETAIL"]}");
            await c.Send(Envelope(sender, cmd + "_RES", (string)msg["ID"] ?? "65535", replyType, reply));
            await Push(changes);
        }

        JObject Handle(Conn c, string sender, string cmd, ref string type, JObject p, Changes ch)
        {
            if (cmd == "SYSTEM_VERSION") return (JObject)data["SYSTEM_VERSION"].DeepClone();
            if (cmd == "LOGIN")
            {
                string pin = type == "USER" ? (string)data["USER_PIN"] : type == "INSTALLER" ? (string)data["INSTALLER_PIN"] : null;
                if (pin == null) return Fail("unknown login type " + type);
                if ((string)p["PIN"] != pin) return Fail("wrong PIN");
                string login = (++lastLogin).ToString();
                logins[login] = type;
                var ok = Ok();
                ok["ID_LOGIN"] = login;
                return ok;
            }
            string idLogin = (string)p["ID_LOGIN"];
            if (idLogin == null || !logins.ContainsKey(idLogin)) return Fail($"not logged in (ID_LOGIN '{idLogin}')");
            switch (cmd)
            {
                case "LOGOUT":
                    logins.Remove(idLogin);
                    return Ok();
                case "READ":
                    if (!type.StartsWith("PRG_") && !type.StartsWith("STATUS_")) return Fail("unknown list " + type);
                    var list = data[type] as JArray;
                    var read = Ok();
                    read[type] = list != null && list.Count > 0 ? list.DeepClone() : "";
                    return read;
                case "REALTIME":
                    if (type != "REGISTER") return Fail("unknown REALTIME " + type);
                    type = "REGISTER_ACK";
                    var types = (p["TYPES"] as JArray)?.Select(t => (string)t).ToArray() ?? new string[0];
                    sessions.Remove(c);
                    if (types.Length > 0 && !types.Contains("STATUS_NOTHING"))
                    {
                        c.RealtimeGuid = sender;
                        c.RealtimeTypes = types;
                        sessions.Add(c);
                    }
                    return Ok();
                case "CLEAR":
                    return (string)p["PIN"] != (string)data["USER_PIN"] ? Fail("wrong PIN") : Clear(type, ch);
                case "FREEZE":
                    return (string)p["PIN"] != (string)data["INSTALLER_PIN"] ? Fail("wrong PIN") : Freeze(type, ch);
                case "CMD_USR":
                    return (string)p["PIN"] != (string)data["USER_PIN"] ? Fail("wrong PIN") : Command(type, p, ch);
            }
            return Fail("unknown CMD " + cmd);
        }

        JObject Clear(string type, Changes ch)
        {
            var system = Single("STATUS_SYSTEM");
            var faults = Single("STATUS_FAULTS");
            switch (type)
            {
                case "CYCLES_OR_MEMORIES":      // alarm memories
                    foreach (var prt in Items("STATUS_PARTITIONS")) Set(ch, "STATUS_PARTITIONS", prt, "AST", "OK");
                    Set(ch, "STATUS_SYSTEM", system, "ALARM", "");
                    return Ok();
                case "FAULTS_MEMORY":
                    foreach (var zone in Items("STATUS_ZONES").Where(z => (string)z["STA"] == "FM")) Set(ch, "STATUS_ZONES", zone, "STA", "R");
                    foreach (var name in faults.Properties().Select(f => f.Name).ToList()) Set(ch, "STATUS_FAULTS", faults, name, "");
                    Set(ch, "STATUS_SYSTEM", system, "FAULT", "");
                    return Ok();
                case "COMMUNICATIONS":
                    Set(ch, "STATUS_FAULTS", faults, "COMMUNICATION", "");
                    return Ok();
            }
            return Fail("unknown CLEAR " + type);
        }

        JObject Freeze(string type, Changes ch)
        {
            var system = Single("STATUS_SYSTEM");
            if (type == "FREEZE_STATE")
            {
                var state = Ok();
                state["STATE"] = (string)system["FREEZE_STATE"] ?? "OFF";
                return state;
            }
            string now = type == "FREEZE_TOTAL" ? "TOTAL" : type == "FREEZE_ALARM" ? "ALARM" : type == "FREEZE_OFF" ? "OFF" : null;
            if (now == null) return Fail("unknown FREEZE " + type);
            Set(ch, "STATUS_SYSTEM", system, "FREEZE_STATE", now);
            return Ok();
        }

        JObject Command(string type, JObject p, Changes ch)
        {
            switch (type)
            {
                case "CMD_BYP_ZONE":
                {
                    var zone = Find("STATUS_ZONES", (string)p["ZONE"]?["ID"]);
                    string byp = (string)p["ZONE"]?["BYP"];
                    if (zone == null) return Fail("unknown zone");
                    if (byp != "ON" && byp != "OFF") return Fail("BYP must be ON or OFF");
                    Set(ch, "STATUS_ZONES", zone, "BYP", byp == "ON" ? "YES" : "NO");
                    return Ok();
                }
                case "CMD_SET_OUTPUT":
                {
                    var output = Find("STATUS_OUTPUTS", (string)p["OUTPUT"]?["ID"]);
                    string sta = (string)p["OUTPUT"]?["STA"];
                    if (output == null) return Fail("unknown output");
                    bool active = (string)output["STA"] == "ON" || (string)output["STA"] == "OPEN";
                    string now = sta == "ON" ? "ON" : sta == "OFF" ? "OFF" : sta == "TGL" ? (active ? "OFF" : "ON") : null;
                    if (now == null) return Fail("STA must be ON, OFF or TGL");
                    Set(ch, "STATUS_OUTPUTS", output, "STA", now);
                    return Ok();
                }
                case "CMD_ARM_PARTITION":
                {
                    var prt = Find("STATUS_PARTITIONS", (string)p["PARTITION"]?["ID"]);
                    string mod = (string)p["PARTITION"]?["MOD"];
                    if (prt == null) return Fail("unknown partition");
                    if (mod != "I" && mod != "D") return Fail("MOD must be I (arm) or D (disarm)");
                    Arm(ch, prt, mod == "I");
                    return Ok();
                }
                case "CMD_EXE_SCENARIO":
                {
                    string id = (string)p["SCENARIO"]?["ID"];
                    var scenario = Find("PRG_SCENARIOS", id);
                    if (scenario == null) return Fail("unknown scenario");
                    string mask = (string)scenario["PRT"] ?? "ALL";
                    foreach (var act in (scenario["ACT"] as JArray ?? new JArray()).OfType<JObject>())
                    {
                        string typ = (string)act["TYP"];
                        // In this stub, only ARM and DISARM actions change any state, and other
                        // action types are only logged. On a real panel, a scenario also carries
                        // out its other actions.
                        if (typ != "ARM" && typ != "DISARM") { Program.Log($"scenario {id}: action {typ} is not simulated"); continue; }
                        foreach (var prt in Items("STATUS_PARTITIONS").Where(x => InMask(mask, (string)x["ID"])).ToList())
                            Arm(ch, prt, typ == "ARM");
                    }
                    return Ok();
                }
            }
            return Fail("unknown command " + type);
        }

        /// <summary>Arms ("IA", armed at once: no exit time here) or disarms ("D"); the panel's ARM follows.</summary>
        void Arm(Changes ch, JObject partition, bool arm)
        {
            Set(ch, "STATUS_PARTITIONS", partition, "ARM", arm ? "IA" : "D");
            var armed = Items("STATUS_PARTITIONS").Select(x => (string)x["ARM"] != "D").ToList();
            var system = armed.All(a => a) ? new JObject { ["S"] = "A", ["D"] = "Armed" }
                       : armed.Any(a => a) ? new JObject { ["S"] = "P", ["D"] = "Partly armed" }
                       : new JObject { ["S"] = "D", ["D"] = "Disarmed" };
            Set(ch, "STATUS_SYSTEM", Single("STATUS_SYSTEM"), "ARM", system);
        }

        /// <summary>PRT "ALL" or a hex mask, bit 0 = partition 1.</summary>
        static bool InMask(string prt, string id)
        {
            if (prt == "ALL") return true;
            try { return int.TryParse(id, out int n) && n >= 1 && n <= 63 && ((Convert.ToInt64(prt, 16) >> (n - 1)) & 1) == 1; }
            catch (Exception) { return false; }
        }

        // ---- pushes ----
        async Task Push(Changes ch)
        {
            if (ch.Count == 0) return;
            var sends = new List<(Conn, string)>();
            lock (gate)
            {
                string what = string.Join(" ", ch.Select(kv => $"{kv.Key}[{string.Join(",", kv.Value.Select(e => (string)e["ID"] ?? "-"))}]"));
                if (sessions.Count == 0) Program.Log($"push CHANGES {what}: no realtime session registered");
                foreach (var s in sessions)
                {
                    var body = new JObject();
                    foreach (var kv in ch.Where(kv => s.RealtimeTypes.Contains(kv.Key)))
                        body[kv.Key] = new JArray(kv.Value.Select(e => e.DeepClone()));
                    var left = ch.Keys.Where(k => body[k] == null).ToList();
                    Program.Log(body.Count == 0 ? $"push CHANGES {what}: not sent to #{s.Id}, not in its REGISTER TYPES"
                        : $"push CHANGES {what} -> #{s.Id} ({s.RealtimeGuid})" + (left.Count > 0 ? $", without {string.Join(" ", left)} (not in its REGISTER TYPES)" : ""));
                    if (body.Count > 0)
                        sends.Add((s, Envelope(s.RealtimeGuid, "REALTIME", "65535", "CHANGES", new JObject { [s.RealtimeGuid] = body })));
                }
            }
            await SendAll(sends);
        }

        async Task SendAll(List<(Conn conn, string text)> sends)
        {
            foreach (var (conn, text) in sends)
            {
                try { await conn.Send(text); }
                catch (Exception e) { Program.Log($"#{conn.Id} push failed: {e.Message}"); Closed(conn); }
            }
        }

        public void Closed(Conn c) { lock (gate) sessions.Remove(c); }

        /// <summary>A line from standard input: "STATUS_x {json}" or "PRG_x {json}".</summary>
        public void Typed(string line)
        {
            if (line.Length == 0) return;
            int space = line.IndexOf(' ');
            string key = space < 0 ? line : line.Substring(0, space);
            if (space < 0 || !(key.StartsWith("STATUS_") || key.StartsWith("PRG_")))
            {
                Program.Log("type: STATUS_<list> {json object}  or  PRG_<list> {json object}  (merged by ID)");
                return;
            }
            var obj = JObject.Parse(line.Substring(space + 1));
            JObject element;
            var sends = new List<(Conn, string)>();
            lock (gate)
            {
                element = Merge(key, obj);
                Program.Log($"typed {key}: now {element.ToString(Formatting.None)}");
                if (key.StartsWith("PRG_"))
                {
                    if (sessions.Count == 0) Program.Log("push NM_CHANGES: no realtime session registered");
                    foreach (var s in sessions)
                    {
                        var payload = new JObject
                        {
                            ["CONFIGURATION"] = new JObject { [key] = new JArray(element.DeepClone()) },
                            ["SESSION"] = new JObject { ["STATE"] = "CLOSE" }
                        };
                        Program.Log($"push NM_CHANGES {key}[{element["ID"]}] -> #{s.Id} ({s.RealtimeGuid})");
                        sends.Add((s, Envelope(s.RealtimeGuid, "REALTIME", "65535", "NM_CHANGES", payload)));
                    }
                }
            }
            if (key.StartsWith("PRG_")) SendAll(sends).Wait();
            else
            {
                var ch = new Changes();
                ch.Note(key, element);
                Push(ch).Wait();
            }
        }
    }
}
