// Example host: plays the video-management host's part (which cannot be had here) and no more.
// "service" runs the plug-in as the event server does; "admin" shows a small management-client window.
using System;
using System.Linq;
using System.Windows.Forms;
using CalroVan;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;
using Message = VideoOS.Platform.Messaging.Message;

namespace Host
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for the admin window and its dialogs.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Any first argument other than exactly "service" or "admin" prints the usage and
            // exits with code 2.
            if (args.Length < 1 || (args[0] != "service" && args[0] != "admin"))
            {
                Console.WriteLine("usage: Host.exe service|admin [configuration.xml]");
                return 2;
            }
            // The optional configuration path is made absolute before it goes into the
            // environment, so it keeps naming the same file whatever the current directory later
            // is.
            if (args.Length > 1)
                Environment.SetEnvironmentVariable("VIDEOOS_CONFIGURATION", System.IO.Path.GetFullPath(args[1]));

            // Set before the definition is created or initialized, since the item managers branch
            // on EnvironmentType.
            EnvironmentManager.Instance.EnvironmentType = args[0] == "service" ? EnvironmentType.Service : EnvironmentType.Administration;
            var definition = new KSDefinition();
            if (args[0] == "service")
            {
                // Start order is definition, item managers, then background plug-ins; shutdown
                // closes the background plug-ins before the definition.
                definition.Init();
                InitItemManagers(definition.ItemNodes);
                foreach (var plugin in definition.BackgroundPlugins)
                    plugin.Init();
                Console.WriteLine("event server running; type '<command> <item name>', 'event <user-defined event>' or 'quit'");
                // Runs until end of input or a line that is exactly "quit"; every other line is
                // trimmed and handed to Operator.
                for (string line; (line = Console.ReadLine()) != null && line != "quit";)
                    Operator(line.Trim());
                foreach (var plugin in definition.BackgroundPlugins)
                    plugin.Close();
                definition.Close();
                return 0;
            }

            Application.EnableVisualStyles();
            using (var window = new ManagementWindow(definition))
            {
                // The window becomes the UI control before Init, and the tree is filled only after
                // the item managers have started.
                ClientControl.Instance.UiControl = window;
                definition.Init();
                InitItemManagers(definition.ItemNodes);
                window.Fill();
                Application.Run(window);
            }
            // Closed only after the window has been disposed.
            definition.Close();
            return 0;
        }

        /// <summary>The host starts the item manager of every node the plug-in registered.</summary>
        static void InitItemManagers(System.Collections.Generic.List<ItemNode> nodes)
        {
            // Depth first: each manager starts before those of its child nodes.
            foreach (var node in nodes)
            {
                node.ItemManager.Init();
                InitItemManagers(node.Children);
            }
        }

        /// <summary>A typed line stands in for the operator's map context menu or a fired user-defined event.</summary>
        static void Operator(string line)
        {
            // The line splits at its first space, and a line without one is ignored. For example,
            // "arm Front door" gives the command "arm" and the item name "Front door".
            int space = line.IndexOf(' ');
            if (space < 0) return;
            string first = line.Substring(0, space), name = line.Substring(space + 1);
            if (first == "event")
            {
                // Reuses the first trigger event of that name outside folders, otherwise creates a
                // user-defined event, then posts a new-event indication for it.
                var ev = Configuration.Instance.GetItemsByKind(Kind.TriggerEvent).FirstOrDefault(i => i.Name == name && i.FQID.FolderType == FolderType.No)
                         ?? Configuration.Instance.AddUserDefinedEvent(name);
                var header = new EventHeader
                {
                    ID = Guid.NewGuid(), Class = "Operational", Type = "UserDefinedEvent", Timestamp = DateTime.Now,
                    Name = "External Event", Message = ev.Name, Source = new EventSource { FQID = ev.FQID, Name = ev.Name }
                };
                EnvironmentManager.Instance.PostMessage(new Message(MessageId.Server.NewEventIndication, ev.FQID, new BaseEvent { EventHeader = header }));
                return;
            }
            // The first item with that name wins; trigger events are excluded, so an event and an
            // item may share a name. The command word goes out as the message Data, with the item
            // as RelatedFQID.
            var item = Configuration.Instance.AllItems().FirstOrDefault(i => i.Name == name && i.FQID.Kind != Kind.TriggerEvent);
            if (item == null)
            {
                Console.WriteLine($"no item named '{name}'");
                return;
            }
            EnvironmentManager.Instance.PostMessage(new Message(MessageId.Control.TriggerCommand) { Data = first, RelatedFQID = item.FQID });
        }
    }
}
