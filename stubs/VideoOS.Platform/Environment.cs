// Stand-in for the host's SDK assembly VideoOS.Platform: the environment of the running host
// (which role it plays, its master site, in-process message routing and its log).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VideoOS.Platform.License;
using VideoOS.Platform.Messaging;

namespace VideoOS.Platform
{
    public class EnvironmentManager
    {
        public static EnvironmentManager Instance { get; } = new EnvironmentManager();

        public EnvironmentType EnvironmentType { get; set; } = EnvironmentType.Normal;

        public FQID MasterSite { get; } = new FQID(new ServerId { Id = new Guid("0B1D2C3E-0000-4000-8000-000000000001") },
            Guid.Empty, new Guid("0B1D2C3E-0000-4000-8000-000000000001"), FolderType.No, Kind.Server);

        public bool SmartClientInOfflineMode { get; set; }

        public bool EnableConfigurationChangedService { get; set; }

        public LicenseManager LicenseManager { get; } = new LicenseManager();

        /// <summary>Where the host's own lines go (the event server's log); stdout by default.</summary>
        public Action<string> Output { get; set; } = Console.WriteLine;

        class Registration { public MessageReceiver Receiver; public MessageIdFilter Filter; }
        readonly List<Registration> receivers = new List<Registration>();

        public void Log(bool error, string source, string text, Exception ex = null)
        {
            Output($"[host log] {(error ? "ERROR " : "")}{source}: {text}{(ex == null ? "" : " " + ex.Message)}");
        }

        public object RegisterReceiver(MessageReceiver receiver, MessageIdFilter filter)
        {
            var r = new Registration { Receiver = receiver, Filter = filter };
            lock (receivers) receivers.Add(r);
            // The event server tells a plug-in that listens for configuration changes that its
            // items are loaded: one indication per kind of item it holds.
            if (EnableConfigurationChangedService && filter.Matches(MessageId.Server.ConfigurationChangedIndication))
                foreach (var item in Configuration.Instance.AllItems().GroupBy(i => i.FQID.Kind).Select(g => g.First()))
                    PostMessage(new Message(MessageId.Server.ConfigurationChangedIndication) { Data = item.FQID.Kind, RelatedFQID = item.FQID });
            return r;
        }

        public void UnRegisterReceiver(object registration)
        {
            lock (receivers) receivers.Remove(registration as Registration);
        }

        /// <summary>Delivers the message to the receivers registered for its id, on this thread.</summary>
        public Collection SendMessage(Message message, FQID destination = null, FQID sender = null)
        {
            var results = new Collection();
            foreach (var (m, dest, src) in Route(message, destination, sender))
            {
                List<Registration> targets;
                lock (receivers) targets = receivers.Where(r => r.Filter.Matches(m.MessageId)).ToList();
                foreach (var r in targets)
                {
                    // Each receiver is called on its own: one that fails does not keep the message from the others.
                    try { results.Add(r.Receiver(m, dest, src)); }
                    catch (Exception ex) { Output($"[host] receiver of {m.MessageId} failed: {ex.GetType().Name}: {ex.Message}"); }
                }
            }
            return results;
        }

        /// <summary>Delivers the message to its receivers on another thread.</summary>
        public void PostMessage(Message message, FQID destination = null, FQID sender = null)
        {
            Task.Run(() => SendMessage(message, destination, sender));
        }

        // A NewEventCommand is what a plug-in sends to raise an event: the host shows it as an
        // event or alarm and hands it to every event-server receiver as NewEventIndication.
        IEnumerable<(Message, FQID, FQID)> Route(Message message, FQID destination, FQID sender)
        {
            yield return (message, destination, sender);
            if (message.MessageId == MessageId.Server.NewEventCommand && message.Data is Data.BaseEvent ev)
            {
                Output($"[host event] {ev.EventHeader?.Timestamp:yyyy-MM-dd HH:mm:ss} {ev.GetType().Name} " +
                       $"'{ev.EventHeader?.Name}' type={ev.EventHeader?.Type} message='{ev.EventHeader?.Message}' source='{ev.EventHeader?.Source?.Name}'");
                yield return (new Message(MessageId.Server.NewEventIndication, message.RelatedFQID, ev), destination, sender);
            }
        }

        public class Collection : List<object> { }
    }
}
