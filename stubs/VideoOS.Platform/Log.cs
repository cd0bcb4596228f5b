// Stand-in for the host's SDK assembly VideoOS.Platform: the audit log, written as readable lines.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VideoOS.Platform.Log
{
    public class LogMessage
    {
        public string Id { get; set; }
        public string Category { get; set; }
        public string Message { get; set; }
        public string Group { get; set; }
        public string Severity { get; set; }
        public string Status { get; set; }
        public Guid RelatedObjectKind { get; set; }
    }

    public class LogMessageDictionary
    {
        public string Culture { get; }
        public string Application { get; }
        public string Component { get; }
        public Dictionary<string, LogMessage> Messages { get; }

        public LogMessageDictionary(string culture, string version, string application, string component, Dictionary<string, LogMessage> messages, string group)
        {
            Culture = culture; Application = application; Component = component; Messages = messages;
        }
    }

    public class LogClient
    {
        public static LogClient Instance { get; } = new LogClient();

        readonly List<LogMessageDictionary> dictionaries = new List<LogMessageDictionary>();

        /// <summary>Where audit lines go; the host's output by default.</summary>
        public Action<string> AuditOutput { get; set; }

        public void RegisterDictionary(LogMessageDictionary dictionary)
        {
            lock (dictionaries) dictionaries.Add(dictionary);
        }

        public void AuditEntry(string application, string component, string messageId, Item item, Dictionary<string, string> args, string permission)
        {
            string culture = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
            LogMessageDictionary dict;
            lock (dictionaries)
                dict = dictionaries.FirstOrDefault(d => d.Application == application && d.Culture == culture && d.Messages.ContainsKey(messageId))
                    ?? dictionaries.FirstOrDefault(d => d.Application == application && d.Messages.ContainsKey(messageId));
            string text = dict?.Messages[messageId].Message ?? messageId;
            var rest = new List<string>();
            foreach (var a in args ?? new Dictionary<string, string>())
            {
                string placeholder = "$" + a.Key + "$";
                if (text.Contains(placeholder)) text = text.Replace(placeholder, a.Value);
                else rest.Add(a.Value);
            }
            if (rest.Count > 0) text += " " + string.Join(", ", rest);
            string line = $"[audit] {DateTime.Now:yyyy-MM-dd HH:mm:ss} {application}/{component} {permission} item='{item?.Name}': {text}";
            (AuditOutput ?? EnvironmentManager.Instance.Output)(line);
        }
    }
}
