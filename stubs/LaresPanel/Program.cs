// Stand-in for the lares 4.0 intrusion-alarm panel (a device that can't be had here); it is NOT
// the real panel firmware. It speaks the protocol as the plug-in's own code uses it: a WebSocket
// server on 127.0.0.1 at /SoldabexWsock/ with subprotocol KS_WSOCK, plus a plain HTTP port that
// prints the IP-zone requests it gets and applies them.
//
//   LaresPanel <port> <programming.json> [--http-port N]      (N defaults to 69)
//
// A line typed on standard input changes the panel, as a sensor or an installer would:
//   STATUS_ZONES {"ID":"1","STA":"A"}      merges into the status, pushes CHANGES
//   PRG_ZONES {"ID":"2","DES":"New name"}  merges into the programming, sends NM_CHANGES
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace LaresPanel
{
    public static class Program
    {
        public const int MaxMessage = 524288;
        static Panel panel;
        static int connections;

        public static int Main(string[] args)
        {
            int httpPort = 69;
            var rest = args.ToList();
            int i = rest.IndexOf("--http-port");
            if (i >= 0 && i + 1 < rest.Count && int.TryParse(rest[i + 1], out httpPort))
                rest.RemoveRange(i, 2);
            if (rest.Count != 2 || !int.TryParse(rest[0], out int port))
            {
                Console.Error.WriteLine("usage: LaresPanel <port> <programming.json> [--http-port N]");
                return 2;
            }
            panel = new Panel(JObject.Parse(File.ReadAllText(rest[1])));

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Log($"panel stand-in {panel.Model}: ws://127.0.0.1:{port}/SoldabexWsock/ (subprotocol KS_WSOCK)");
            _ = Task.Run(() => AcceptLoop(listener));

            try
            {
                var http = new TcpListener(IPAddress.Loopback, httpPort);
                http.Start();
                Log($"IP-zone HTTP on http://127.0.0.1:{httpPort}/");
                _ = Task.Run(() => HttpLoop(http));
            }
            catch (SocketException e) { Log($"IP-zone HTTP port {httpPort} not available: {e.Message}"); }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try { panel.Typed(line.Trim()); }
                catch (Exception e) { Log("bad line: " + e.Message); }
            }
            Log("standard input closed; still serving");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public static void Log(string text) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {text}");

        static async Task AcceptLoop(HttpListener listener)
        {
            while (true)
            {
                var ctx = await listener.GetContextAsync();
                _ = Task.Run(() => Serve(ctx));
            }
        }

        static async Task Serve(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var offered = (req.Headers["Sec-WebSocket-Protocol"] ?? "").Split(',').Select(s => s.Trim());
            if (req.Url.AbsolutePath != "/SoldabexWsock/" || !req.IsWebSocketRequest || !offered.Contains("KS_WSOCK"))
            {
                Log($"refused {req.HttpMethod} {req.Url.AbsolutePath} (a WebSocket at /SoldabexWsock/ with subprotocol KS_WSOCK is needed)");
                ctx.Response.StatusCode = req.Url.AbsolutePath == "/SoldabexWsock/" ? 400 : 404;
                ctx.Response.Close();
                return;
            }
            WebSocket ws;
            try { ws = (await ctx.AcceptWebSocketAsync("KS_WSOCK", TimeSpan.Zero)).WebSocket; }
            catch (Exception e) { Log("handshake failed: " + e.Message); return; }
            var conn = new Conn(Interlocked.Increment(ref connections), ws);
            Log($"#{conn.Id} connected");
            var buffer = new byte[MaxMessage];
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    int length = 0;
                    WebSocketReceiveResult r;
                    do
                    {
                        if (length == MaxMessage)
                        {
                            Log($"#{conn.Id} message over {MaxMessage} bytes, closing");
                            await ws.CloseAsync(WebSocketCloseStatus.MessageTooBig, "too big", CancellationToken.None);
                            return;
                        }
                        r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer, length, MaxMessage - length), CancellationToken.None);
                        length += r.Count;
                    } while (!r.EndOfMessage);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        break;
                    }
                    await panel.Request(conn, Encoding.UTF8.GetString(buffer, 0, length));
                }
            }
            catch (WebSocketException e) when (e.WebSocketErrorCode == WebSocketError.Faulted)
            {
                // .NET answers a close frame with a status that may not be sent (1005, which Mono's
                // ClientWebSocket puts on the wire for WebSocketCloseStatus.Empty) with close 1002.
                Log($"#{conn.Id} ended by a close frame .NET refuses (e.g. status 1005); answered 1002 ProtocolError");
            }
            catch (Exception e) { Log($"#{conn.Id} {e.GetType().Name}: {e.Message}"); }
            finally
            {
                panel.Closed(conn);
                Log($"#{conn.Id} closed");
                ws.Dispose();
            }
        }

        // IP zones: the plug-in sends GET /ZONES/{id}/ALARM and /RESTORE here; print, put the zone in
        // alarm (STA "A") or restore it ("R") as a typed STATUS_ZONES line does, and answer 200.
        static async Task HttpLoop(TcpListener http)
        {
            while (true)
            {
                var client = await http.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        var stream = client.GetStream();
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        string first = await reader.ReadLineAsync(), header;
                        do header = await reader.ReadLineAsync(); while (!string.IsNullOrEmpty(header));
                        Log($"HTTP {first}");
                        var m = Regex.Match(first ?? "", @"^GET /ZONES/(\w+)/(ALARM|RESTORE) ");
                        if (m.Success) panel.Typed($"STATUS_ZONES {{\"ID\":\"{m.Groups[1].Value}\",\"STA\":\"{m.Groups[2].Value[0]}\"}}");
                        var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: 2\r\nConnection: close\r\n\r\nOK");
                        await stream.WriteAsync(reply, 0, reply.Length);
                    }
                });
            }
        }
    }

    /// <summary>One WebSocket connection; sends are serialized because pushes come from other threads.</summary>
    public sealed class Conn
    {
        public readonly int Id;
        readonly WebSocket ws;
        readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        public string RealtimeGuid;      // SENDER of this socket's REGISTER, key of its CHANGES
        public string[] RealtimeTypes;   // the STATUS_* names it registered

        public Conn(int id, WebSocket ws) { Id = id; this.ws = ws; }

        public async Task Send(string text)
        {
            await gate.WaitAsync();
            try { await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { gate.Release(); }
        }
    }
}
