/*
 * Runs a loopback TCP server that speaks newline-delimited JSON. An accept thread gives each
 * connection its own thread, which must send a hello with the configured token within four
 * seconds. An accepted client replaces the previous one and gets its own outbox, emptied by a
 * writer thread. Its command lines are checked, rate-limited and queued into Inbox for the game
 * thread, while Send, called from the game thread, writes to whichever outbox is current.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TalteTor
{
    /// <summary>
    /// TCP local minimo: una linea = un mensaje JSON. Un cliente a la vez.
    /// </summary>
    public sealed class FoxyServer
    {
        public const int Proto = 1;
        public const int StatusEveryMs = 2000;
        /// <summary>
        /// Lines longer than this many bytes end the connection.
        /// </summary>
        const int MaxLine = 16 * 1024;
        /// <summary>
        /// Inbox size past which commands are refused with queue_full.
        /// </summary>
        const int MaxQueued = 200;
        /// <summary>
        /// Commands per one-second window, shared by all connections.
        /// </summary>
        const int MaxPerSecond = 60;
        /// <summary>
        /// Connections that may wait for a hello at the same time; more are closed right away.
        /// </summary>
        const int MaxPendingHello = 4;

        readonly int port;
        readonly string token;
        readonly string modVersion;
        readonly HashSet<string> knownCommands;
        readonly List<string> commandList;

        TcpListener listener;
        Thread acceptThread;
        volatile bool running;

        /// <summary>
        /// Read from the game thread without a lock, and changed only under swapLock.
        /// </summary>
        volatile TcpClient current;
        volatile bool authed;

        public readonly ConcurrentQueue<Request> Inbox = new ConcurrentQueue<Request>();
        /// <summary>
        /// Replaced by each new client's own queue under swapLock.
        /// </summary>
        BlockingCollection<string> outbox = new BlockingCollection<string>(1000);
        public volatile string GameVersion = "?";

        readonly object rateLock = new object();
        readonly object swapLock = new object();
        int windowStart;
        int windowCount;
        int pendingHello;

        public FoxyServer(int port, string token, string modVersion, IEnumerable<string> commands)
        {
            this.port = port;
            this.token = token;
            this.modVersion = modVersion;
            commandList = new List<string>(commands);
            knownCommands = new HashSet<string>(commandList, StringComparer.Ordinal);
        }

        public void Start()
        {
            running = true;
            listener = new TcpListener(IPAddress.Loopback, port);
            // A backlog of 1 keeps at most one pending connection queued.
            listener.Start(1);
            acceptThread = new Thread(AcceptLoop);
            acceptThread.IsBackground = true;
            acceptThread.Name = "TalteTor-accept";
            acceptThread.Start();
        }

        public void Stop()
        {
            // Closing the client and completing the outbox lets both the reader and writer threads
            // finish.
            running = false;
            try { listener.Stop(); } catch {}
            TcpClient c = current;
            if (c != null) { try { c.Close(); } catch {} }
            try { outbox.CompleteAdding(); } catch {}
        }

        public bool IsClientConnected { get { return current != null && authed; } }

        public void Send(Dictionary<string, object> msg)
        {
            // Messages are dropped while no authenticated client is connected.
            if (current == null || !authed) return;
            BlockingCollection<string> ob;
            lock (swapLock) ob = outbox;
            // The outbox is taken under the lock. TryAdd drops the message when the bounded queue
            // is full, and an exception from a completed queue is ignored.
            try { ob.TryAdd(FoxyJson.Stringify(msg)); } catch {}
        }

        void AcceptLoop()
        {
            while (running)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch { if (!running) break; Thread.Sleep(500); continue; }
                try
                {
                    // Counted as waiting for a hello until the hello is read, the guard timer
                    // fires or the thread ends.
                    if (Interlocked.Increment(ref pendingHello) > MaxPendingHello)
                    {
                        Interlocked.Decrement(ref pendingHello);
                        try { client.Close(); } catch {}
                        continue;
                    }
                    Thread t = new Thread(ClientLoop);
                    t.IsBackground = true;
                    t.Name = "TalteTor-client";
                    t.Start(client);
                }
                catch
                {
                    Interlocked.Decrement(ref pendingHello);
                    try { client.Close(); } catch {}
                    Thread.Sleep(200);
                }
            }
        }

        void ClientLoop(object state)
        {
            TcpClient client = (TcpClient)state;
            Thread writer = null;
            bool cur = false;
            BlockingCollection<string> own = null;
            // helloDone is claimed with CompareExchange by the timer, the hello read and the
            // finally block, so pendingHello is decremented exactly once.
            int[] helloDone = new int[1];
            Timer helloGuard = null;
            try
            {
                client.NoDelay = true;
                client.SendTimeout = 4000;
                // If no hello arrives within four seconds the timer closes the socket, which makes
                // the blocked read fail and end the thread.
                helloGuard = new Timer(delegate(object o)
                {
                    if (Interlocked.CompareExchange(ref helloDone[0], 1, 0) == 0)
                    {
                        Interlocked.Decrement(ref pendingHello);
                        try { client.Close(); } catch {}
                    }
                }, null, 4000, Timeout.Infinite);
                NetworkStream s = client.GetStream();
                BufferedStream bs = new BufferedStream(s, 8192);
                client.ReceiveTimeout = 4000;
                string hello = ReadLine(bs);
                // If the timer already claimed the flag, the connection is being closed and the
                // thread returns.
                if (Interlocked.CompareExchange(ref helloDone[0], 1, 0) == 0)
                    Interlocked.Decrement(ref pendingHello);
                else return;
                Dictionary<string, object> h = hello == null ? null : SafeParse(hello);
                // A missing, unparsable or non-hello first line, or a wrong token, is refused with
                // unauthorized.
                if (h == null || FoxyJson.Str(h, "type", "") != "hello" || !TokenOk(FoxyJson.Str(h, "token", "")))
                {
                    WriteRaw(s, FoxyJson.Stringify(Err(null, "unauthorized", "Token incorrecto o saludo invalido")));
                    // Que el "cierre" sea un cierre: el close con datos sin leer se transforma
                    // en RST y el cliente puede no llegar a leer el error.
                    try
                    {
                        client.Client.Shutdown(System.Net.Sockets.SocketShutdown.Send);
                        // Half-second reads and a 64 KiB limit bound how long the refused
                        // connection is drained.
                        client.ReceiveTimeout = 500;
                        byte[] junk = new byte[4096];
                        int got = 0, n;
                        while (got < 65536 && (n = s.Read(junk, 0, junk.Length)) > 0) got += n;
                    }
                    catch {}
                    return;
                }

                // The reply is queued before the swap, so it is the first line this client
                // receives.
                own = new BlockingCollection<string>(1000);
                Dictionary<string, object> helloReply = new Dictionary<string, object>();
                helloReply["type"] = "hello";
                helloReply["ok"] = true;
                helloReply["proto"] = Proto;
                helloReply["mod"] = "TalteTor";
                helloReply["version"] = modVersion;
                helloReply["game"] = GameVersion;
                helloReply["commands"] = new List<string>(commandList);
                helloReply["features"] = new List<string> { "defer", "player_state", "effect_ended" };
                helloReply["statusEveryMs"] = StatusEveryMs;
                // A different protocol number only adds a warning; the client is still accepted.
                int proto = FoxyJson.Int(h, "proto", 0, 0, 1000);
                if (proto != Proto) helloReply["warning"] = "proto_mismatch";
                own.TryAdd(FoxyJson.Stringify(helloReply));
                // The previous client is closed. Its own finally block will not clear current,
                // because current no longer refers to it.
                lock (swapLock)
                {
                    TcpClient old = current;
                    if (old != null) { try { old.Close(); } catch {} }
                    outbox = own;
                    current = client;
                    authed = true;
                    cur = true;
                }
                // After authentication reads wait without a timeout; writes may block up to 10 s.
                client.ReceiveTimeout = 0;
                client.SendTimeout = 10000;

                // Una cola por cliente: el cambio de cliente no mezcla mensajes
                // que otro ya habia encolado.
                BlockingCollection<string> ownOutbox = own;
                // The writer sends lines until its queue is completed; a write error closes the
                // client, which also ends the read loop.
                writer = new Thread(delegate()
                {
                    try
                    {
                        foreach (string line in ownOutbox.GetConsumingEnumerable())
                            WriteRaw(s, line);
                    }
                    catch
                    {
                        try { client.Close(); } catch {}
                    }
                });
                writer.IsBackground = true;
                writer.Name = "TalteTor-writer";
                writer.Start();

                while (running)
                {
                    string line = ReadLine(bs);
                    // Null means the peer closed; empty lines are skipped.
                    if (line == null) break;
                    if (line.Length == 0) continue;
                    HandleLine(line);
                }
            }
            catch {}
            finally
            {
                if (Interlocked.CompareExchange(ref helloDone[0], 1, 0) == 0)
                    Interlocked.Decrement(ref pendingHello);
                if (helloGuard != null) { try { helloGuard.Dispose(); } catch {} }
                lock (swapLock)
                {
                    // Only the thread that is still current clears it, so a replaced client cannot
                    // log out its successor.
                    if (cur && ReferenceEquals(current, client)) { authed = false; current = null; }
                }
                // Completing the outbox ends the writer thread.
                if (own != null) { try { own.CompleteAdding(); } catch {} }
                try { client.Close(); } catch {}
            }
        }

        /// <summary>
        /// Checks run in a fixed order: JSON, type, id, known command, rate, queue. Each failure
        /// answers with an error and nothing is queued.
        /// </summary>
        void HandleLine(string line)
        {
            Dictionary<string, object> m;
            try { m = FoxyJson.Parse(line) as Dictionary<string, object>; } catch { m = null; }
            if (m == null) { Send(Err(null, "bad_json", "JSON no valido")); return; }
            string type = FoxyJson.Str(m, "type", "");
            string id = FoxyJson.Str(m, "id", null);

            // Protocol-level ping is answered here and echoes t; it is not rate-limited and does
            // not reach the gate.
            if (type == "ping")
            {
                Dictionary<string, object> p = new Dictionary<string, object>();
                p["type"] = "pong"; p["t"] = FoxyJson.Str(m, "t", "");
                Send(p);
                return;
            }
            if (type != "cmd")
            {
                Send(Err(id, "bad_type", "Tipo desconocido: " + type));
                return;
            }
            if (string.IsNullOrEmpty(id) || id.Length > 64)
            {
                Send(Err(null, "bad_id", "Falta id (max 64)"));
                return;
            }
            string cmd = FoxyJson.Str(m, "cmd", "");
            if (!knownCommands.Contains(cmd))
            {
                Send(Err(id, "unknown_command", "Comando desconocido: " + cmd));
                return;
            }
            int now = Environment.TickCount, overWindow;
            lock (rateLock)
            {
                // The window restarts after a second, or if TickCount went backwards.
                if (now - windowStart > 1000 || now - windowStart < 0) { windowStart = now; windowCount = 0; }
                overWindow = ++windowCount;
            }
            if (overWindow > MaxPerSecond)
            {
                Send(Err(id, "rate_limited", "Demasiados comandos por segundo")); return;
            }
            if (Inbox.Count >= MaxQueued)
            {
                Send(Err(id, "queue_full", "Cola del mod llena")); return;
            }
            Dictionary<string, object> user = FoxyJson.Obj(m.ContainsKey("user") ? m["user"] : null);
            Request r = new Request();
            r.Id = id; r.Cmd = cmd;
            r.Params = FoxyJson.Obj(m.ContainsKey("params") ? m["params"] : null);
            r.User = FoxyText.Clean(FoxyJson.Str(user, "name", ""), 24);
            // The request timeout is read with default 10 s and bounds 0.5 to 60 s.
            r.TimeoutMs = FoxyJson.Int(m, "timeoutMs", 10000, 500, 60000);
            // defer can be set at the top level or inside params.
            r.Defer = FoxyJson.Bool(m, "defer", false) || FoxyJson.Bool(r.Params, "defer", false);
            r.ReceivedAt = now;
            Dictionary<string, object> ack = new Dictionary<string, object>();
            // The ack goes out before enqueueing; queued is the request's position counting
            // itself.
            ack["type"] = "ack"; ack["id"] = id; ack["queued"] = Inbox.Count + 1;
            Send(ack);
            Inbox.Enqueue(r);
        }

        bool TokenOk(string given)
        {
            // With no configured token no hello is accepted.
            if (string.IsNullOrEmpty(token) || given == null) return false;
            // Every token character is compared and differences are OR-ed together, with the
            // length difference folded in too, so any mismatch leaves diff nonzero.
            int diff = token.Length ^ given.Length;
            for (int i = 0; i < token.Length; i++)
                diff |= token[i] ^ (i < given.Length ? given[i] : 0);
            return diff == 0;
        }

        public static Dictionary<string, object> Err(string id, string code, string message)
        {
            Dictionary<string, object> e = new Dictionary<string, object>();
            e["type"] = "error";
            // id is left out when null, for errors that belong to no request.
            if (id != null) e["id"] = id;
            e["code"] = code; e["message"] = message;
            return e;
        }

        public static Dictionary<string, object> ResultOk(string id, Dictionary<string, object> data)
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["type"] = "result"; r["id"] = id; r["ok"] = true;
            // data is left out when null.
            if (data != null) r["data"] = data;
            return r;
        }

        public static Dictionary<string, object> ResultFail(string id, string code, string message, string reason)
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["type"] = "result"; r["id"] = id; r["ok"] = false;
            Dictionary<string, object> e = new Dictionary<string, object>();
            e["code"] = code; e["message"] = message;
            // reason, typically the player state, is added only when given.
            if (reason != null) e["reason"] = reason;
            r["error"] = e;
            return r;
        }

        static string ReadLine(Stream s)
        {
            // Bytes are gathered and decoded once per line, so multibyte UTF-8 characters are not
            // split.
            MemoryStream ms = new MemoryStream();
            while (true)
            {
                int b = s.ReadByte();
                // End of stream returns a partial line if bytes were read, otherwise null.
                if (b < 0) return ms.Length == 0 ? null : Encoding.UTF8.GetString(ms.ToArray());
                if (b == '\n') break;
                // Carriage returns are dropped, so CRLF and LF endings both work.
                if (b == '\r') continue;
                // The IOException ends the connection in ClientLoop's catch.
                if (ms.Length >= MaxLine) throw new IOException("Linea demasiado larga");
                ms.WriteByte((byte)b);
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        static void WriteRaw(NetworkStream s, string line)
        {
            // Each message goes out as one UTF-8 line ending in LF.
            byte[] b = Encoding.UTF8.GetBytes(line + "\n");
            s.Write(b, 0, b.Length);
        }

        static Dictionary<string, object> SafeParse(string line)
        {
            // Returns null for invalid JSON or anything that is not a JSON object.
            try { return FoxyJson.Parse(line) as Dictionary<string, object>; } catch { return null; }
        }
    }

    /// <summary>
    /// El texto del juego es GXT. Un texto que venga de fuera puede traer ~r~ o ~w~ para
    /// cambiarse de color y colarse en el feed oficial.
    /// </summary>
    public static class FoxyText
    {
        /// <summary>
        /// Removes ~...~ and &lt;...&gt; spans that close within 32 characters, plus control
        /// characters, surrogates and stray '&gt;'. It stops once max characters are kept, then
        /// trims. Example: "~r~Hola" becomes "Hola"; a '~' that never closes is dropped alone.
        /// </summary>
        public static string Clean(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length && sb.Length < max; i++)
            {
                char c = s[i];
                if (c == '~' || c == '<')
                {
                    int to = s.IndexOf(c == '~' ? '~' : '>', i + 1);
                    // When the span closes, i jumps to its closing character and the loop step
                    // moves past it.
                    if (to > i && to - i <= 32) i = to;
                    continue;
                }
                if (char.IsSurrogate(c) || char.IsControl(c) || c == '>') continue;
                sb.Append(c);
            }
            return sb.ToString().Trim();
        }
    }
}
