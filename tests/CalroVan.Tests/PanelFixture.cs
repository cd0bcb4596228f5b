/*
 * Starts the LaresPanel program under dotnet as a child process on a free loopback port, with the
 * panel.json programming and an HTTP port. Every stdout and stderr line is collected into one
 * list. Tests type on its standard input and poll the collected lines with WaitFor or Count, and
 * Dispose kills the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CalroVan.Tests
{
    /// <summary>The panel stand-in (stubs/LaresPanel) started on a free loopback port with its sample programming.</summary>
    sealed class PanelFixture : IDisposable
    {
        /// <summary>
        /// Goes five folders up from the test assembly's build output to the folder holding stubs.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(PanelFixture).Assembly.Location), "../../../../.."));
        readonly Process process;
        /// <summary>
        /// Filled by the output event handlers and read by test threads, so every access locks it.
        /// </summary>
        readonly List<string> lines = new List<string>();

        public int Port { get; }

        public PanelFixture(int httpPort = 0)
        {
            Port = FreePort();
            var info = new ProcessStartInfo("dotnet",
                $"\"{Root}/stubs/LaresPanel/bin/Debug/net10.0/LaresPanel.dll\" {Port} \"{Root}/stubs/LaresPanel/panel.json\" --http-port {(httpPort == 0 ? FreePort() : httpPort)}")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The process counts as ready once its output contains SoldabexWsock; otherwise the
            // constructor throws with everything printed so far.
            if (!WaitFor(l => l.Contains("SoldabexWsock")))
                throw new InvalidOperationException("panel stand-in did not start: " + string.Join("\n", lines));
        }

        static int FreePort()
        {
            // Binding port 0 lets the OS pick a free port, which is released at once and passed to
            // the process.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Types a line on the panel, as a sensor or the installer would.</summary>
        public void Type(string line) => process.StandardInput.WriteLine(line);

        public int Count(Func<string, bool> match) { lock (lines) return lines.Count(match); }

        public bool WaitFor(Func<string, bool> match, int seconds = 20)
        {
            // Polls every 100 ms until the limit in seconds runs out. Lines collected before the
            // call also match, so a wait can succeed on an earlier line.
            for (var sw = Stopwatch.StartNew(); sw.Elapsed.TotalSeconds < seconds; Thread.Sleep(100))
                lock (lines) if (lines.Any(match)) return true;
            return false;
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited, and that
            // exception is ignored.
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }
}
