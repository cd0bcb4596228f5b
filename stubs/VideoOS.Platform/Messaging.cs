// Stand-in for the host's SDK assembly VideoOS.Platform: messages and their routing ids.
using System;
using System.Collections.Generic;
using System.Threading;

namespace VideoOS.Platform.Messaging
{
    public delegate object MessageReceiver(Message message, FQID destination, FQID sender);

    public class Message
    {
        public string MessageId { get; set; }
        public object Data { get; set; }
        public FQID RelatedFQID { get; set; }
        public string Reason { get; set; }

        public Message(string messageId) { MessageId = messageId; }

        public Message(string messageId, object data) : this(messageId) { Data = data; }

        public Message(string messageId, FQID relatedFqid, object data) : this(messageId, data) { RelatedFQID = relatedFqid; }
    }

    public class MessageIdFilter
    {
        readonly string id;
        public MessageIdFilter(string messageId) { id = messageId; }
        internal bool Matches(string messageId) => id == messageId;
    }

    public class CommunicationIdFilter : MessageIdFilter
    {
        public CommunicationIdFilter(string messageId) : base(messageId) { }
    }

    public static class MessageId
    {
        public static class Server
        {
            public const string NewEventCommand = "Server.NewEventCommand";
            public const string NewEventIndication = "Server.NewEventIndication";
            public const string ConfigurationChangedIndication = "Server.ConfigurationChangedIndication";
        }

        public static class Control
        {
            public const string TriggerCommand = "Control.TriggerCommand";
        }

        public static class SmartClient
        {
            public const string ShownWorkSpaceChangedIndication = "SmartClient.ShownWorkSpaceChangedIndication";
            public const string SmartClientMessageCommand = "SmartClient.SmartClientMessageCommand";
        }

        public static class System
        {
            public const string ApplicationRefreshTreeViewCommand = "System.ApplicationRefreshTreeViewCommand";
            public const string LicenseChangedIndication = "System.LicenseChangedIndication";
        }
    }

    /// <summary>Messages between the host's processes; here they stay in this process.</summary>
    public class MessageCommunication : IDisposable
    {
        readonly Dictionary<object, object> registrations = new Dictionary<object, object>();

        /// <summary>
        /// Always true in this stub, because messages never leave the process; the real property
        /// reports whether the connection to the event server is up.
        /// </summary>
        public bool IsConnected => true;

        public object RegisterCommunicationFilter(MessageReceiver receiver, CommunicationIdFilter filter)
        {
            var r = EnvironmentManager.Instance.RegisterReceiver(receiver, filter);
            registrations[r] = filter;
            return r;
        }

        /// <summary>
        /// Returns at once and ignores both arguments in this stub; the real method blocks until
        /// the event server has confirmed the filter or the timeout has passed.
        /// </summary>
        public void WaitForCommunicationFilterRegistration(CommunicationIdFilter filter, TimeSpan timeout) { }

        public void UnRegisterCommunicationFilter(object registration)
        {
            EnvironmentManager.Instance.UnRegisterReceiver(registration);
            registrations.Remove(registration);
        }

        public void Dispose()
        {
            foreach (var r in registrations.Keys) EnvironmentManager.Instance.UnRegisterReceiver(r);
            registrations.Clear();
        }
    }

    public static class MessageCommunicationManager
    {
        static readonly Dictionary<Guid, MessageCommunication> started = new Dictionary<Guid, MessageCommunication>();

        public static void Start(ServerId serverId)
        {
            lock (started) if (!started.ContainsKey(serverId.Id)) started[serverId.Id] = new MessageCommunication();
        }

        public static MessageCommunication Get(ServerId serverId)
        {
            lock (started) return started.TryGetValue(serverId.Id, out var c) ? c : null;
        }

        public static void Stop(ServerId serverId)
        {
            lock (started) started.Remove(serverId.Id);
        }
    }
}

namespace VideoOS.Platform.Messaging
{
    public enum SmartClientMessageDataType { Info, Warning, Error, ErrorMajor }

    public class SmartClientMessageData
    {
        public string Message { get; set; }
        public SmartClientMessageDataType MessageType { get; set; }
        public bool IsClosable { get; set; }
    }
}
