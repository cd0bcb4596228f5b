// Stand-in for the host's SDK assembly VideoOS.Platform: event data and the event-server side.
using System;
using System.Collections.Generic;

namespace VideoOS.Platform.Data
{
    public class EventSource
    {
        public FQID FQID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public class EventHeader
    {
        public Guid ID { get; set; }
        public string Class { get; set; }
        public string Type { get; set; }
        public DateTime Timestamp { get; set; }
        public string Message { get; set; }
        public string Name { get; set; }
        public EventSource Source { get; set; }
        public Guid MessageId { get; set; }
        public string CustomTag { get; set; }
    }

    public class BaseEvent
    {
        public EventHeader EventHeader { get; set; }
    }

    public class EventData : BaseEvent { }

    public class AnalyticsEvent : BaseEvent { }

    public class EventGroup
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
    }

    public class EventType
    {
        public Guid ID { get; set; }
        public Guid GroupID { get; set; }
        public string Message { get; set; }
        public Guid DefaultSourceKind { get; set; }
        public List<Guid> SourceKinds { get; set; }
    }
}

namespace VideoOS.Platform.Background
{
    public abstract class BackgroundPlugin
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public abstract void Init();
        public abstract void Close();
        public virtual List<EnvironmentType> TargetEnvironments => new List<EnvironmentType> { EnvironmentType.Service };
    }

    /// <summary>The event server's item status service: here it writes a line.</summary>
    public class EventServerControl
    {
        public static EventServerControl Instance { get; } = new EventServerControl();

        public void ItemStatusChanged(Item item)
        {
            EnvironmentManager.Instance.Output($"[host] item status changed: {item?.Name}");
        }
    }
}
