/*
 * TCP client for a line-based peer. Link with wait connects at once and reports whether it did;
 * without wait it connects on its own thread and, with autoReconnect, keeps connecting again after
 * each drop. Every connection raises onConnected (and onReconnected after the first), received
 * bytes go to onRx, and a drop raises onDisconnected. While connected, onHeartbeat is called every
 * heartbeatInterval seconds; nothing received within heartbeatTimeout seconds after it drops the
 * connection.
 */
namespace SOLNOTEC.Support
{
    using System;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// The lock on sync covers generation and client; the socket object itself is locked only while
    /// writing, so a send never blocks a connect or a close.
    /// </summary>
    public class SOLNOTECTcp : IDisposable
    {
        public bool autoReconnect;
        public int connectTimeout = 10;
        public bool traceRx;
        public int heartbeatInterval;
        public int heartbeatTimeout;
        public Action onHeartbeat;
        public Action onConnected;
        public Action onReconnected;
        public Action onDisconnected;
        public Action<byte[]> onRx;
        public Action<string, Exception> onException;
        public Action<Exception> onInvalidAddress;
        public Action<string> onConsole;

        private readonly object sync = new object();
        private TcpClient client;
        /// <summary>
        /// Raised by each Link and UnLink; a reader thread keeps the value it was started with and
        /// stops once the two differ, so at most one generation owns the connection.
        /// </summary>
        private int generation;
        private DateTime lastRx;

        public bool Link(string host, int port, bool wait)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECTcp)}.{nameof(Link)} {host}:{port} wait:{wait}");
            int gen;
            // The generation is raised before the old client is closed, so the old thread sees the
            // read error as stale and exits without raising onException or onDisconnected.
            lock (sync) gen = ++generation;
            closeClient();
            if (!wait)
            {
                // True here only means a thread was started; a failed connect is reported later
                // through onInvalidAddress or onConsole.
                new Thread(() => run(host, port, gen, null)) { IsBackground = true }.Start();
                return true;
            }
            // Connects on the calling thread so the result can be returned, then hands the open
            // client to run, which skips its own first connect.
            var c = connect(host, port, gen);
            if (c == null) return false;
            new Thread(() => run(host, port, gen, c)) { IsBackground = true }.Start();
            return true;
        }

        public void UnLink()
        {
            // Raising the generation first makes the reader treat the close as intended, so no
            // onDisconnected follows an UnLink.
            lock (sync) generation++;
            closeClient();
        }

        /// <summary>
        /// Throws while no connection is published, including between a drop and the next
        /// reconnect; write errors go to the caller.
        /// </summary>
        public void TxAppend(string text, string terminator)
        {
            TcpClient c;
            lock (sync) c = client;
            if (c == null) throw new InvalidOperationException("not connected");
            var bytes = Encoding.UTF8.GetBytes(text + terminator);
            // Locking the client keeps two concurrent sends from interleaving their bytes on the
            // stream.
            lock (c) c.GetStream().Write(bytes, 0, bytes.Length);
        }

        public void Dispose() => UnLink();

        private bool current(int gen)
        {
            lock (sync) return gen == generation;
        }

        /// <summary>
        /// The field is taken and cleared under the lock, but Close runs outside it so a slow close
        /// does not hold up other callers.
        /// </summary>
        private void closeClient()
        {
            TcpClient c;
            lock (sync) { c = client; client = null; }
            c?.Close();
        }

        private TcpClient connect(string host, int port, int gen)
        {
            var c = new TcpClient();
            try
            {
                // The wait is at least one second, so a connectTimeout of 0 or less waits 1 s.
                if (!c.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(Math.Max(1, connectTimeout))))
                    throw new TimeoutException($"connect {host}:{port}");
            }
            catch (Exception ex)
            {
                c.Close();
                // Wait wraps the connect failure in an AggregateException; unwrapping lets the
                // cases below test the real cause.
                var inner = ex is AggregateException a ? a.InnerException : ex;
                // Only a bad argument or an unknown host counts as an invalid address; a refused
                // connection or the timeout above is just logged.
                if (inner is ArgumentException || (inner is SocketException s && s.SocketErrorCode == SocketError.HostNotFound))
                    onInvalidAddress?.Invoke(inner);
                else
                    onConsole?.Invoke($"{nameof(SOLNOTECTcp)} connect failed: {inner?.Message}");
                return null;
            }
            lock (sync)
            {
                // A Link or UnLink ran during the connect, so this socket is discarded rather than
                // published over the newer one.
                if (gen != generation) { c.Close(); return null; }
                client = c;
            }
            return c;
        }

        private void run(string host, int port, int gen, TcpClient c)
        {
            // Local to one run thread, so onReconnected fires from the second connection that
            // thread makes, not on a fresh Link.
            var first = true;
            while (current(gen))
            {
                c = c ?? connect(host, port, gen);
                if (c == null)
                {
                    // Without autoReconnect a failed connect ends the thread with no
                    // onDisconnected; with it, retries come every 2 s.
                    if (!autoReconnect) return;
                    Thread.Sleep(2000);
                    continue;
                }
                try
                {
                    onConnected?.Invoke();
                    if (!first) onReconnected?.Invoke();
                    first = false;
                    read(c, gen);
                }
                catch (Exception ex)
                {
                    // Errors after the generation changed come from the deliberate close and are
                    // not reported.
                    if (current(gen)) onException?.Invoke(nameof(SOLNOTECTcp), ex);
                }
                c.Close();
                c = null;
                if (!current(gen)) return;
                // Clearing the field makes TxAppend throw until the next connection is published.
                lock (sync) client = null;
                onDisconnected?.Invoke();
                if (!autoReconnect) return;
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Returns normally on a peer close, a heartbeat timeout or a generation change; any other
        /// read error goes up to run.
        /// </summary>
        private void read(TcpClient c, int gen)
        {
            var stream = c.GetStream();
            var buf = new byte[4096];
            lastRx = DateTime.UtcNow;
            var nextBeat = DateTime.UtcNow.AddSeconds(heartbeatInterval);
            DateTime? beatSent = null;
            // The one-second receive timeout wakes Read even on a quiet line, so the generation
            // and heartbeat checks below run at least once a second.
            c.ReceiveTimeout = 1000;
            while (current(gen))
            {
                int n;
                try { n = stream.Read(buf, 0, buf.Length); }
                catch (System.IO.IOException ex) when (ex.InnerException is SocketException s && s.SocketErrorCode == SocketError.TimedOut)
                {
                    // -1 marks a timeout so it is not mistaken for 0, which means the peer closed.
                    n = -1;
                }
                if (n == 0) return;
                var now = DateTime.UtcNow;
                if (n > 0)
                {
                    lastRx = now;
                    // Any bytes at all count as the answer to the last heartbeat.
                    beatSent = null;
                    var data = new byte[n];
                    Array.Copy(buf, data, n);
                    if (traceRx) onConsole?.Invoke($"{nameof(SOLNOTECTcp)} rx {Encoding.UTF8.GetString(data)}");
                    onRx?.Invoke(data);
                }
                // An interval of 0 or less turns off both the heartbeat and its timeout.
                if (heartbeatInterval <= 0) continue;
                // Example: interval 30, timeout 10; the beat goes at 30 s and, with nothing
                // received, the check after 40 s returns and drops the link.
                if (beatSent != null && heartbeatTimeout > 0 && (now - beatSent.Value).TotalSeconds > heartbeatTimeout)
                {
                    onConsole?.Invoke($"{nameof(SOLNOTECTcp)} heartbeat timeout");
                    return;
                }
                if (now >= nextBeat)
                {
                    // The next beat is timed from now, not from the planned time, so late wakes do
                    // not cause a burst of beats.
                    nextBeat = now.AddSeconds(heartbeatInterval);
                    beatSent = now;
                    onHeartbeat?.Invoke();
                }
            }
        }
    }
}
