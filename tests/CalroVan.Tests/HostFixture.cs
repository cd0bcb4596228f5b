using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VideoOS.Platform;

namespace CalroVan.Tests
{
    /// <summary>
    /// Plays the host's part for a test, as the example host does: a fresh configuration file,
    /// the environment, KSDefinition.Init and the item managers' Init.
    /// </summary>
    static class HostFixture
    {
        public static string Folder { get; private set; }

        /// <summary>What the host printed: its events, audit lines and status notices.</summary>
        public static readonly List<string> HostLines = new List<string>();

        static HostFixture()
        {
            EnvironmentManager.Instance.Output = line => { lock (HostLines) HostLines.Add(line); Console.WriteLine(line); };
        }

        public static bool HostPrinted(string text, int seconds = 20) =>
            Eventually(() => { lock (HostLines) return HostLines.Any(l => l.Contains(text)); }, seconds);

        public static bool Eventually(Func<bool> condition, int seconds = 20)
        {
            for (int i = 0; i < seconds * 10; i++, System.Threading.Thread.Sleep(100))
                if (condition()) return true;
            return false;
        }

        /// <summary>Starts the plug-in in the environment, on a fresh configuration unless told to keep the current one.</summary>
        public static KSDefinition Start(EnvironmentType environment, bool keepConfiguration = false)
        {
            if (!keepConfiguration)
            {
                Folder = Path.Combine(Path.GetTempPath(), "calrovan-tests", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Folder);
                Environment.SetEnvironmentVariable("VIDEOOS_CONFIGURATION", Path.Combine(Folder, "configuration.xml"));
                // A fresh management server: no panel holds units of the run's one trial licence.
                KSDefinition._myLicense?.ItemIdentifications.Clear();
            }
            EnvironmentManager.Instance.EnvironmentType = environment;
            // The event server has no UI thread: drop the one a management-client part of the test left.
            if (environment == EnvironmentType.Service)
                System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            var definition = new KSDefinition();
            definition.Init();
            foreach (var node in definition.ItemNodes)
                InitManagers(node);
            return definition;
        }

        static void InitManagers(ItemNode node)
        {
            node.ItemManager.Init();
            node.Children.ForEach(InitManagers);
        }

        /// <summary>Answers the Windows Forms message boxes shown while it lives with the given result.</summary>
        public static IDisposable AnswerDialogs(DialogResult result)
        {
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    form.DialogResult = result;
            };
            timer.Start();
            return timer;
        }
    }
}
