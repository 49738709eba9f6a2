/*
 * Drives a lighting hub over a line-based TCP text protocol. Link first checks a candidate
 * endpoint on a separate throwaway connection. That check subscribes, reads the MAC and fetches
 * the configuration and dimmer lists, which fill the shared light, blind and room tables under one
 * lock. After that the persistent auto-reconnecting link is opened. Each new connection runs a
 * subscribe handshake through a small state value, then polls every dimmer. Bytes received are cut
 * into lines and handed to an rx queue for dispatch into level and scene updates. Outbound
 * commands go through a tx queue that drops everything until the state reaches subscribed.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Crestron.SimplSharp;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Device.Rako
{
    /// <summary>
    /// Holds all hub state for one hub endpoint; devices created here keep a reference back to this
    /// instance, which they are given in their constructors.
    /// </summary>
    public class SOLNOTECRako : SOLNOTECConsoleActions
    {
        /// <summary>
        /// Used whenever a caller passes a port of zero or less, in Link, checkHub and the default
        /// arguments.
        /// </summary>
        public const int cPort = 9762;
        public const string cClient = "SOLNOTEC_CRESTRON_HOME";

        // Room types treated as lights.
        private static readonly HashSet<string> lightClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Lighting", "GeneralLight" };

        // Room types treated as coverings.
        private static readonly HashSet<string> coverClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Blind", "Shade" };

        // Covering types that support tilt.
        private static readonly HashSet<string> tiltClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Vertical", "Horizontal" };

        // Types at field 6 that shift the load fields by one.
        private static readonly HashSet<string> extendedTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "keypad", "Blind", "ethernetswitch", "pmt", "dec" };

        /// <summary>
        /// Goes 0 to 1 in tcpConnected, 1 to 3 in rxLine when the subscribe reply arrives, and back
        /// to 0 in resetState and Dispose; txLine, refresh and heartbeat all test for 3, so nothing
        /// queued is sent before the handshake completes.
        /// </summary>
        private volatile int state = 0;   // 0=disconnected, 1=subscribing, 3=subscribed
        /// <summary>
        /// Set by refresh and cleared by a GRPOFLCSUB line or a new connection; while set,
        /// unrecognised lines are parsed as positional dimmer rows in the default branch of rxLine.
        /// </summary>
        private volatile bool polling;

        /// <summary>
        /// Guards the three device dictionaries; every read hands back a copied list so that
        /// callbacks such as onUpdate run outside the lock.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// The persistent link; the probe in probeHub uses its own instance with reconnection off.
        /// </summary>
        private readonly SOLNOTECTcp tcp = new SOLNOTECTcp { autoReconnect = true };

        // Two queues:
        //   rxQueue — lines assembled on the TCP thread (subscription replies and group events).
        //   txQueue — outbound commands, throttled.
        private readonly PCQueue<string> rxQueue = new PCQueue<string>(";SOLNOTEC.Rx", ThreadPriority.Normal, 100);
        private readonly PCQueue<string> txQueue = new PCQueue<string>(";SOLNOTEC.Tx", ThreadPriority.Normal, 2000);

        // Signalled by the Rx line assembly when a subscription reply arrives,
        // allowing a waiting Tx command to proceed.
        private readonly ManualResetEvent subscribeReply = new ManualResetEvent(false);

        // Device tables — keyed by "room.load" (lights, blinds) and room id (rooms).
        private readonly Dictionary<string, RakoLight> lights = new Dictionary<string, RakoLight>();
        private readonly Dictionary<string, RakoBlind> blinds = new Dictionary<string, RakoBlind>();
        private readonly Dictionary<int, RakoRoom> rooms = new Dictionary<int, RakoRoom>();

        // Hub endpoint.
        private string hubHost = string.Empty;
        public string Mac => mac;
        private void setMac(string b) => mac = b;

        private int hubPort = cPort;
        /// <summary>
        /// Holds the unterminated end of the last received chunk so that a line split across two
        /// TCP reads is joined in tcpRx.
        /// </summary>
        private string rxTail = string.Empty;
        /// <summary>
        /// A stateful decoder keeps an incomplete multi-byte UTF-8 sequence between reads; it is
        /// replaced on each new connection together with rxTail.
        /// </summary>
        private Decoder rxDecoder = Encoding.UTF8.GetDecoder();
        private string mac = string.Empty;
        private string hubVersion = string.Empty;
        public string HubVersion => hubVersion;
        private void setHubVersion(string b) => hubVersion = b;

        /// <summary>
        /// Wires every link and queue callback once; the rx queue feeds rxLine and the tx queue
        /// feeds txLine.
        /// </summary>
        public SOLNOTECRako()
        {
            tcp.onException             = tcpException;
            tcp.onInvalidAddress        = tcpInvalidAddress;
            tcp.onConnected             = tcpConnected;
            tcp.onReconnected           = tcpReconnected;
            tcp.onDisconnected          = tcpDisconnected;
            tcp.onRx                    = tcpRx;
            tcp.traceRx                 = false;
            tcp.heartbeatInterval       = 60;
            tcp.heartbeatTimeout        = 10;
            tcp.onHeartbeat             = heartbeat;

            rxQueue.onDequeued          = rxLine;
            txQueue.onDequeued          = txLine;
        }

        /// <summary>
        /// Returns a snapshot copy, so callers may enumerate it while the hub threads add or update
        /// entries.
        /// </summary>
        public List<RakoLight> Lights
        {
            get { lock (sync) { return lights.Values.ToList(); } }
        }

        public List<RakoBlind> Blinds
        {
            get { lock (sync) { return blinds.Values.ToList(); } }
        }

        public List<RakoRoom> Rooms
        {
            get { lock (sync) { return rooms.Values.ToList(); } }
        }

        /// <summary>
        /// True only after the handshake in rxLine has seen GRPSUBRESP or CSLSUBRESP.
        /// </summary>
        public bool isSubscribed        => state == 3;

        /// <summary>
        /// The cast lets the three differently typed value collections be concatenated into one
        /// base-typed list while the lock is held.
        /// </summary>
        private List<SOLNOTECBaseDevice> allDevices()
        {
            lock (sync)
                return ((IEnumerable<SOLNOTECBaseDevice>)lights.Values)
                    .Concat(blinds.Values)
                    .Concat(rooms.Values)
                    .ToList();
        }

        protected override IEnumerable<SOLNOTECBaseDevice> consoleDevices => allDevices();

        /// <summary>
        /// Order matters here.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}:{nameof(Dispose)}");
            // Zeroing state first makes any command still in the tx queue drop in txLine rather
            // than write to a closing link.
            state = 0;
            tcp.UnLink();
            // Releases a txLine that may be blocked waiting for a subscription reply before the
            // event is disposed beneath it.
            subscribeReply.Set();
            tcp.Dispose();
            rxQueue.Dispose();
            txQueue.Dispose();
            subscribeReply.Dispose();
            base.Dispose();
        }

        protected override void wireConsole(Action<string> console)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}:{nameof(wireConsole)} testing:{isTesting}");
            tcp.onConsole = console;
        }

        /// <summary>
        /// Replaces the current endpoint only after a full probe succeeds, so a bad address leaves
        /// the existing link and tables untouched. On success the probe has already refreshed the
        /// device tables. Every device is marked closed, the host is told about listed devices
        /// through onAdd and onEnd, and the persistent link is started. The result of tcp.Link is
        /// only logged; true is returned once the probe passed.
        /// </summary>
        public bool Link(string host, int port = cPort, bool testing = false)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}:{nameof(Link)} {host}:{port}");
            onBegin?.Invoke();
            setTesting(testing);
            try
            {
                // A null host becomes an empty string so that the probe reports an unreachable
                // link instead of throwing.
                var h = (host ?? string.Empty).Trim();
                var p = port <= 0 ? cPort : port;

                // The probe runs with errors reported, and on success it has filled the device
                // tables and the MAC.
                if (!probeHub(h, p))
                    return false;

                hubHost = h;
                hubPort = p;

                Address = hubHost;

                // Drops the old connection before resetState so that no events from the old hub
                // arrive after the devices are marked closed.
                tcp.UnLink();
                resetState();

                // Only devices flagged isListed are announced; unlisted entries stay in the tables
                // for later passes.
                foreach (var d in listedDevices())
                    onAdd?.Invoke(d);

                onEnd?.Invoke();
                var linkStarted = tcp.Link(hubHost, hubPort, false);
                onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(Link)} completed:{linkStarted}");
                return true;
            }
            catch (Exception ex)
            {
                onException?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(Link)}", ex);
            }
            return false;
        }

        /// <summary>
        /// Same snapshot pattern as allDevices, filtered to isListed entries.
        /// </summary>
        private List<SOLNOTECBaseDevice> listedDevices()
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(listedDevices)}");
            lock (sync)
                return ((IEnumerable<SOLNOTECBaseDevice>)lights.Values.Where(d => d.isListed))
                    .Concat(blinds.Values.Where(d => d.isListed))
                    .Concat(rooms.Values.Where(d => d.isListed))
                    .ToList();
        }

        // =====================================================================
        //  HUB PROBE
        // =====================================================================

        /// <summary>
        /// Silent hub check: subscribes and reports true when the hub answers.
        /// Returns true/false/null (null = no response).
        /// </summary>
        public bool? checkHub(string host, int port = cPort)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(checkHub)} host:{host} port:{port}");
            // Runs the quiet probe: it returns true as soon as the subscribe reply is seen,
            // without reading the MAC or configuration, false on a CSLSUBRESP reply and null when
            // there is no link or no reply. Failures only reach the console.
            return probeHub(host?.Trim() ?? string.Empty, port <= 0 ? cPort : port, false);
        }

        private bool probeHub(string host, int port)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(probeHub)} host:{host} port:{port}");
            // Folds the nullable result into a bool, so both null and false mean the endpoint is
            // rejected.
            return probeHub(host, port, true) == true;
        }

        /// <summary>
        /// Validate a candidate hub endpoint using the subscribe/configuration handshake.
        /// Reports true/false/null (null = no response).
        /// </summary>
        private bool? probeHub(string host, int port, bool allowException)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(probeHub)} host:{host} port:{port} allowException:{allowException}");
            // probeLines collects complete lines from the probe's receive callback; query clears
            // it before each command, so each reply set is judged alone.
            var probeLines    = new List<string>();
            var sb            = new StringBuilder();
            // A separate decoder and builder keep the probe's line assembly apart from rxTail and
            // rxDecoder of the main link.
            var probeDecoder  = Encoding.UTF8.GetDecoder();

            using (var lineReceived = new AutoResetEvent(false))
            using (var probe = new SOLNOTECTcp { autoReconnect = false })
            {
                probe.connectTimeout = 5;
                probe.traceRx        = false;
                // Wire the driver's console only when in testing mode.
                probe.onConsole      = isTesting ? onConsole : null;
                probe.onException    = allowException ? new Action<string, Exception>((msg, ex) => onException?.Invoke(msg, ex)) : null;

                // Splits received text on CR or LF, drops blank lines and signals lineReceived once
                // for each complete line so that query can test its predicate again.
                void probeRx(byte[] buf)
                {
                    onConsole?.Invoke($"{nameof(SOLNOTECRako)}.probe.{nameof(probeRx)} length:{buf?.Length}");
                    if (buf == null || buf.Length == 0) return;
                    // The decoder may hold back trailing bytes of a split UTF-8 character, so only
                    // the first got characters are used.
                    var chars = new char[probeDecoder.GetCharCount(buf, 0, buf.Length)];
                    var got   = probeDecoder.GetChars(buf, 0, buf.Length, chars, 0);
                    foreach (var ch in chars.Take(got))
                    {
                        if (ch == '\r' || ch == '\n')
                        {
                            var line = sb.ToString().Trim();
                            sb.Clear();
                            if (line.Length == 0) continue;

                            lock (probeLines)
                                probeLines.Add(line);
                            lineReceived.Set();
                        }
                        else sb.Append(ch);
                    }
                }

                probe.onRx = probeRx;

                // Sends one command and waits in 5 second steps, checking the predicate after each
                // signal. The timer restarts with every line, so a long reply that keeps arriving
                // can take more than 5 seconds in total. A 5 second silence before the predicate
                // holds gives null. On success a copy of the lines is returned, so a later clear
                // does not empty it.
                List<string> query(string command, Func<List<string>, bool> predicate)
                {
                    lock (probeLines)
                        probeLines.Clear();
                    lineReceived.Reset();
                    probe.TxAppend(command, "\r");
                    while (lineReceived.WaitOne(TimeSpan.FromSeconds(5)))
                    {
                        lock (probeLines)
                            if (predicate(probeLines)) return probeLines.ToList();
                    }
                    return null;
                }

                try
                {
                    // The probe link is opened with the third argument true while the main link
                    // uses false; this call returns as a bool and that value decides the path.
                    if (!probe.Link(host, port, true))
                    {
                        if (!allowException)
                            return null;

                        onError?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(probeHub)} No link to {host}:{port}");
                        onInvalidIP?.Invoke();
                        return null;
                    }

                    // Completes once any GRPSUBRESP line arrives; CSLSUBRESP lines received by
                    // then are checked next.
                    var subscribeLines = query("SET SUBSCRIPTION RESTART", l => l.Any(b => b.StartsWith("GRPSUBRESP")));

                    // The probe rejects a hub answering with CSLSUBRESP, even though rxLine on the
                    // main link treats that same reply as a successful subscription.
                    if (subscribeLines != null && subscribeLines.Any(b => b.StartsWith("CSLSUBRESP")))
                    {
                        if (allowException)
                            onError?.Invoke(nameof(SOLNOTECRako) + ": " + host + " rejected for one-way event connection after " + subscribeLines.First(b => b.StartsWith("CSLSUBRESP")) + ".");

                        return false;
                    }

                    if (subscribeLines == null)
                    {
                        if (!allowException)
                            return null;

                        onError?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(probeHub)} no valid subscription response from {host}:{port}");
                        onInvalidIP?.Invoke();
                        return null;
                    }

                    // The quiet check stops here and does not touch the MAC, the version or the
                    // tables.
                    if (!allowException)
                        return true;

                    var macLine = query("GET HUB MAC", l => l.Any(b => b.StartsWith("GRPHUBMAC")));
                    var macValue = macLine?.FirstOrDefault(b => b.StartsWith("GRPHUBMAC"));
                    if (macValue != null)
                    {
                        // The MAC is taken from field 4 and the version from field 5 of the
                        // GRPHUBMAC line; a shorter line leaves both unchanged.
                        var parsedMac = splitCsv(macValue);
                        if (parsedMac.Count > 4) setMac(parsedMac[4]);
                        if (parsedMac.Count > 5) setHubVersion(parsedMac[5]);
                        SerialNumber = Mac;
                    }

                    // Either end marker finishes a configuration or dimmer listing.
                    Func<List<string>, bool> hasEnd     = l => l.Any(b => b.StartsWith("CSLCFGEND") || b.StartsWith("GRPCFGEND"));

                    var primaryConfig   = query("GET CONFIGURATION", hasEnd);
                    // The dimmer list is only asked for when the configuration came back, so a
                    // null dimConfig covers both timeouts.
                    var dimConfig = primaryConfig != null
                        ? query("GET DIMMERS,ALL", hasEnd)
                        : null;

                    // A GRPCFGERR line in either listing, or either listing timing out, rejects
                    // the endpoint before any table is changed.
                    if (dimConfig == null || primaryConfig.Any(a => a.StartsWith("GRPCFGERR")) || dimConfig.Any(a => a.StartsWith("GRPCFGERR")))
                    {
                        onError?.Invoke(nameof(SOLNOTECRako) + ": " + host + " does not look like a Rako hub");
                        return false;
                    }

                    // Only here does the probe change the shared tables, and only after both
                    // listings arrived without errors.
                    parseConfiguration(primaryConfig, dimConfig);
                    return true;
                }
                catch (Exception ex)
                {
                    if (allowException)
                        onException?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(probeHub)}", ex);
                    else
                        onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(probeHub)} exception:{ex.Message}");
                }
                finally
                {
                    probe.UnLink();
                }
            }

            return allowException ? false : null;
        }

        /// <summary>
        /// Builds a room-id lookup from the configuration lines, then walks the dimmer lines to
        /// create or update lights and blinds keyed "room.load", and rooms keyed by id. Existing
        /// objects are reused so references held elsewhere stay valid across relinks. After the
        /// walk, every table entry is passed a flag saying whether it was seen in this pass.
        /// </summary>
        private void parseConfiguration(List<string> primaryConfig, List<string> dimConfig)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(parseConfiguration)} primaryConfig:{primaryConfig.Count} dimConfig:{dimConfig.Count}");
            // Name lookup (room id → [name, type, kind])
            var roomNames = new Dictionary<int, string[]>();
            foreach (var line in primaryConfig)
            {
                var flds = splitFields(line);
                // splitFields returns null for GRPCFG lines, which drops the end and error markers
                // here.
                if (flds is null || flds.Count < 3) continue;
                var roomCode = parseInt(flds[0], -1);
                // Only lines whose first field is a positive integer count; the third entry
                // defaults to "Scene" when the line has just three fields.
                if (roomCode > 0)
                    roomNames[roomCode] = new[] { flds[1], flds[2], flds.Count > 3 ? flds[3] : "Scene" };
            }

            // Seed the shared tables, keyed by room id (rooms) or room.load (loads).
            var seenLightKeys   = new HashSet<string>();
            var seenBlindKeys   = new HashSet<string>();
            var seenRoomIds     = new HashSet<int>();
            int skipped         = 0;

            lock (sync)
            {
                foreach (var line in dimConfig)
                {
                    var fields = splitFields(line);
                    if (fields is null || fields.Count < 6) continue;

                    // When field 6 holds one of the extended types, the load fields move right by
                    // one. For example, the fields "12,Kitchen,Lighting,x,3,Pendant,keypad,200"
                    // give offset 4, load 3, name "Pendant", type "keypad", with levels starting
                    // at field 7. Without an extended type at field 6 the load number is field 3.
                    var loadOffset = fields.Count > 6 && extendedTypes.Contains(fields[6]) ? 4 : 3;
                    if (fields.Count < loadOffset + 3) continue;

                    var roomId  = parseInt(fields[0], -1);                       // room.id
                    var loadNum = parseInt(fields[loadOffset], -1);              // device.load
                    if (roomId <= 0 || loadNum <= 0) continue;

                    // The out variable roomEntry stays null when the room id has no configuration
                    // entry, so the next line falls back to the dimmer line's own type field.
                    var roomName = roomNames.TryGetValue(roomId, out var roomEntry) ? roomEntry[0] : fields[1];
                    var roomType = roomEntry != null ? roomEntry[1] : fields[2];
                    var loadName = fields[loadOffset + 1];
                    var devType  = fields[loadOffset + 2];
                    // Up to 16 numbers after the type are taken; a field that is not a number
                    // becomes -1 rather than shifting the rest.
                    var levels   = fields.Skip(loadOffset + 3).Take(16).Select(s => parseInt(s, -1)).ToArray();
                    var key      = $"{roomId}.{loadNum}";

                    // A room type in either the cover set or the tilt set makes a blind; tilt
                    // support is passed to Discovered as a flag.
                    if (coverClasses.Contains(roomType) || tiltClasses.Contains(roomType))
                    {
                        if (!blinds.TryGetValue(key, out var blind))
                        { blind = new RakoBlind(this, roomId, loadNum); blinds[key] = blind; }
                        blind.onConsole = onConsole; blind.onException = onException;
                        blind.Discovered(loadName, roomName, roomType, tiltClasses.Contains(roomType));
                        seenBlindKeys.Add(key);
                    }
                    else
                    {
                        // A light needs both a light-class or ethernetswitch room type and a
                        // keypad or ethernetswitch device type; anything else is counted as
                        // skipped and gets no table entry.
                        var isLightNode = lightClasses.Contains(roomType);
                        var isSwitch    = roomType.Equals("ethernetswitch", StringComparison.OrdinalIgnoreCase);
                        var isLoadType  = devType.Equals("keypad", StringComparison.OrdinalIgnoreCase)
                                       || devType.Equals("ethernetswitch", StringComparison.OrdinalIgnoreCase);

                        // Skip loads that are neither lights nor switches.
                        if ((!isLightNode && !isSwitch) || !isLoadType)  { skipped++; continue; }

                        // The key is room and load joined by a dot, for example "12.3", which
                        // keeps loads with the same number in different rooms apart.
                        if (!lights.TryGetValue(key, out var light))
                        { light = new RakoLight(this, roomId, loadNum); lights[key] = light; }
                        light.onConsole = onConsole; light.onException = onException;
                        light.Discovered(loadName, roomName, devType, isSwitch, levels);
                        seenLightKeys.Add(key);
                    }
                }

                // Configuration entries with a blank name create no room.
                foreach (var kvp in roomNames.Where(k => !string.IsNullOrWhiteSpace(k.Value[0])))
                {
                    if (!rooms.TryGetValue(kvp.Key, out var room))
                    { room = new RakoRoom(this, kvp.Key); rooms[kvp.Key] = room; }
                    room.onConsole = onConsole; room.onException = onException;
                    room.Discovered(kvp.Value[0], kvp.Value[1], kvp.Value[2]);
                    seenRoomIds.Add(kvp.Key);
                }

                // Every existing light, blind and room is told whether this pass saw it, so
                // entries missing from the new listing are still passed false rather than removed.
                foreach (var kvp in lights) kvp.Value.Listed(seenLightKeys.Contains(kvp.Key));

                foreach (var kvp in blinds) kvp.Value.Listed(seenBlindKeys.Contains(kvp.Key));

                foreach (var kvp in rooms) kvp.Value.Listed(seenRoomIds.Contains(kvp.Key));
            }

            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(parseConfiguration)} Parsed: mac={Mac} version={HubVersion} scenes={roomNames.Count} lights={seenLightKeys.Count} blinds={seenBlindKeys.Count} rooms={seenRoomIds.Count} skipped={skipped}");
        }

        // Compose "<Room>-<Location>" by prefixing the room name onto the device-level
        // Location. When Location already starts with the room name (or the room is empty),
        // the room prefix is omitted.
        internal static string composeName(string location, string room, string fallback)
        {
            // Given room "Kitchen": location "Pendant" gives "Kitchen-Pendant", "Kitchen Pendant"
            // stays as is, and a blank location with fallback "Light 3" gives "Kitchen-Light 3".
            // An empty room returns the bare name.
            var bare = string.IsNullOrWhiteSpace(location) ? fallback : location.Trim();
            var r    = (room ?? string.Empty).Trim();
            // The prefix test ignores case, so "kitchen lamp" is not prefixed with "Kitchen".
            if (r.Length == 0 || bare.StartsWith(r, StringComparison.OrdinalIgnoreCase)) return bare;
            if (bare.Length == 0) return r;
            return r + "-" + bare;
        }

        // =====================================================================
        //  LINK CALLBACKS
        // =====================================================================

        private void tcpConnected()
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(tcpConnected)} link up — starting subscription handshake");
            // Flush any partial bytes left over from a previous session so a stale
            // fragment doesn't merge with the first bytes of the new session.
            rxTail = string.Empty;
            // A fresh decoder drops any half-decoded byte sequence kept from the previous
            // connection.
            rxDecoder = Encoding.UTF8.GetDecoder();
            polling = false;
            // Both queues are emptied so that old events are not replayed and old commands are not
            // sent to the new session.
            rxQueue.Clear();   // discard any stale queue items from the previous connection
            txQueue.Clear();
            // Moving to state 1 makes rxLine watch only for the subscribe reply until it switches
            // to 3.
            state = 1;
            // This goes straight to the link because txLine drops every command while state is not
            // 3, and state cannot reach 3 until this request is answered.
            sendImmediate("SET SUBSCRIPTION ALL");
        }

        private void subscribed()
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(subscribed)}");
            // Each listed device is passed true through Available, and onUpdate fires only
            // when that call returns true.
            foreach (var d in listedDevices())
            {
                var opened = false;
                switch (d)
                {
                    case RakoLight l: opened |= l.Available(true);  break;
                    case RakoBlind b: opened |= b.Available(true);  break;
                    case RakoRoom  s: opened |= s.Available(true); break;
                }

                if (opened)
                    onUpdate?.Invoke(d);
            }
            // Starts the first poll now that state is 3, so levels are current without waiting for
            // events.
            refresh();
        }


        // Public so integration tests can trigger one poll cycle.
        public void refresh()
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(refresh)} state:{state}");
            // Called before subscription, it does nothing and leaves polling clear.
            if (state != 3) return;
            // Set before queueing so that rows answering the poll are already parsed by the
            // default branch of rxLine when they arrive.
            polling = true;
            sendTx("GET DIMMERS,ALL");
        }

        private void resetState()
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(resetState)}");
            state = 0;
            // Frees a txLine blocked on a subscription reply, since that reply will not come on a
            // dropped connection.
            subscribeReply.Set();
            rxQueue.Clear();
            // Every device, listed or not, is passed false, and onUpdate fires only for those
            // whose call returns true.
            foreach (var d in allDevices())
            {
                var closed = false;
                switch (d)
                {
                    case RakoLight l: closed |= l.Available(false); break;
                    case RakoBlind b: closed |= b.Available(false);  break;
                    case RakoRoom  s: closed |= s.Available(false); break;
                }
                if (closed)
                    onUpdate?.Invoke(d);
            }
        }


        // Heartbeat — only sent while subscribed.
        private void heartbeat()
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(heartbeat)} state:{state}");
            // Sends a command through the tx queue as the link's heartbeat traffic; outside state
            // 3 nothing is sent.
            if (state == 3) sendTx("GET HUB MAC");
        }

        // =====================================================================
        //  TX
        // =====================================================================

        public void sendTx(string command)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(sendTx)} {command}");
            // A full queue drops the command and logs it; the caller is not told.
            if (!txQueue.TryEnqueue(command))
                onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(sendTx)} dropped {command}");
        }

        internal void sendLevel(int roomId, int loadNum, string level)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(sendLevel)} room:{roomId} load:{loadNum} level:{level}");
            // For example, room 12, load 3, level "200" is sent as "SET DEVICE,12,3,200".
            sendTx($"SET DEVICE,{roomId},{loadNum},{level}");
        }

        // Subscription commands wait up to 3 s for the subscription reply;
        // everything else is fire-and-forget. Nothing is sent unless subscribed.
        private void txLine(string command)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(txLine)} {command}");
            try
            {
                // Commands queued before subscription are dropped here, not held, so they have to
                // be sent again once the handshake is done.
                if (state != 3) return;   // not subscribed — drop

                var wait = command.StartsWith("SET SUBSCRIPTION");

                // The reset comes before the send so that a reply arriving right after it still
                // leaves the event signalled.
                subscribeReply.Reset();
                tcp.TxAppend(command, "\r");

                // Only SET SUBSCRIPTION commands wait, which holds later queued commands back for
                // up to 3 s. A timeout is only logged, and the queue moves on.
                if (wait && !subscribeReply.WaitOne(TimeSpan.FromSeconds(3)))
                    onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(txLine)} timeout {command}");
            }
            catch (Exception ex)
            {
                onException?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(txLine)}", ex);
            }
        }

        /// <summary>
        /// Writes past the tx queue and its state check; it is used for the handshake command only.
        /// </summary>
        private void sendImmediate(string command)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(sendImmediate)} {command}");
            try
            {
                tcp.TxAppend(command, "\r");
            }
            catch (Exception ex)
            {
                onException?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(sendImmediate)}", ex);
            }
        }

        // =====================================================================
        //  RX LINE ASSEMBLY
        // =====================================================================

        private void tcpRx(byte[] buf)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(tcpRx)} length:{buf?.Length}");
            if (buf == null || buf.Length == 0) return;

            // The decoder returns only the characters that are complete; leftover bytes of a split
            // character wait for the next call.
            var chars = new char[rxDecoder.GetCharCount(buf, 0, buf.Length)];
            var got   = rxDecoder.GetChars(buf, 0, buf.Length, chars, 0);
            // The kept tail from the last read is joined first. For example, "GRPLEV" kept from
            // before plus "EVENT,1,2,SET-IMMED,200\r\nGRP" yields one whole line and a new tail
            // "GRP".
            var data  = rxTail + new string(chars, 0, got);
            rxTail = string.Empty;

            // The later of the last LF or CR marks the end of the last complete line; with neither
            // present the whole text becomes the tail.
            var lastNewline = Math.Max(data.LastIndexOf('\n'), data.LastIndexOf('\r'));
            var tail = data.Substring(lastNewline + 1);

            if (lastNewline >= 0)
            {
                // Skip empty slots from "\r\n" so only real lines are queued
                foreach (var raw in data.Substring(0, lastNewline).Split('\r', '\n'))
                {
                    var line = raw.Trim();
                    if (line.Length == 0) continue;
                    // The subscription wait is signalled here at assembly time rather than in
                    // rxLine, so a blocked txLine does not depend on the rx queue draining first.
                    if (line.StartsWith("SET SUBSCRIPTION") || line.StartsWith("GRPSUBERR")) subscribeReply.Set();
                    rxQueue.Enqueue(line);
                }
            }

            const int cMaxBuf = 4096;

            // An unterminated tail longer than 4096 characters is dropped instead of kept, so a
            // peer that never sends a line break cannot grow rxTail without limit.
            if (tail.Length > cMaxBuf)
                onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(tcpRx)} buffer overflow, discarding {tail.Length} bytes");

            else rxTail = tail;
        }

        // =====================================================================
        //  RX — SUBSCRIPTION RESPONSES + GROUP EVENTS
        // =====================================================================

        private void rxLine(string line)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(rxLine)} [{line}]");
            try
            {
                // During the handshake only the subscribe reply matters; every other line, events
                // included, is dropped.
                if (state == 1)
                {
                    // The reply is either "GRPSUBRESP" or "CSLSUBRESP".
                    if (line.StartsWith("GRPSUBRESP") || line.StartsWith("CSLSUBRESP"))
                    {
                        state = 3;
                        subscribed();
                    }
                    else if (line.StartsWith("GRPSUBERR"))
                    {
                        onError?.Invoke(nameof(SOLNOTECRako) + ": " + hubHost + " subscription rejected: " + line + ".");
                    }
                    return;
                }

                // In state 0, after a reset or disconnect, lines still in the queue are ignored.
                if (state != 3) return;

                if (line.StartsWith("GRPSUBERR"))
                {
                    onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(rxLine)} ignored while subscribed [{line}]");
                    return;
                }

                if (line.StartsWith("GRPPU")) return;                                     // ignore on-push
                // GRPOFLCSUB ends the poll, so from then on unknown lines are no longer read as
                // dimmer rows.
                if (line.StartsWith("GRPOFLCSUB")) { polling = false; return; }           // one-shot trigger end

                // Only the first field picks the handler; a line with just one field is ignored.
                var fields = splitCsv(line);
                if (fields.Count < 2) return;

                switch (fields[0])
                {
                    case "GRPLEVEVENT": levelEvent(fields); break;                         // group dimmer level change (event)
                    case "GRPOFLCEVENT": pollEvent(fields); break;	                       // one-shot poll reply
                    case "GRPFADEACT":
                    case "GRPFADEINH":
                    case "GRPFADERUNP":
                        break;                                                             // informational — ignore
                    default:
                        // While a poll is active, a line is read as room, load, level, then two
                        // more fields. For example, "5,0,2,a,b" applies scene 2 to room 5, and
                        // "5,3,x,180,200" sets load 3 of room 5 to 200. When field 4 is not a
                        // number, field 3 is used instead.
                        if (polling)
                        {
                            var load = splitFields(line);
                            if (load is null || load.Count < 5) return;
                            var rmId  = parseInt(load[0], -1);
                            var ldNum = parseInt(load[1], -1);
                            var lev   = parseInt(load[2], -1);
                            // Load 0 stands for the room as a whole, so its level is applied as a
                            // scene across every load there.
                            if (ldNum == 0) { if (lev >= 0) applyScene(rmId, 0, lev, false); }
                            else             applyLevel(rmId, ldNum, parseInt(load[4], parseInt(load[3], -1)), -1);
                        }
                        break;
                }
            }
            catch (ThreadAbortException) { }
            catch (Exception ex) { onException?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(rxLine)}", ex); }
        }

        // --- Event handlers ---------------------------------------------------

        private void levelEvent(List<string> f)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(levelEvent)} fields:[{string.Join(",", f)}]");
            // "GRPLEVEVENT,<room_num>,<load_num>,SET-LEVELS|SET-IMMED|SET-FADE,..."
            if (f.Count < 5) return;
            // Values that are not numbers become -1, which applyLevel and applyScene reject
            // through their range checks.
            var roomNum = parseInt(f[1], -1);
            var loadNum = parseInt(f[2], -1);
            var type    = f[3].ToUpperInvariant();

            if (type == "SET-LEVELS") { applyScene(roomNum, loadNum, parseInt(f[4], -1), false); return; }

            if (type != "SET-IMMED" && type != "SET-FADE") return;

            // With a fifth field present, start comes from it and falls back to target when it is
            // missing or not a number.
            var target = parseInt(f[4], -1);
            var start  = f.Count > 5 ? parseInt(f[5], target) : target;
            // For "GRPLEVEVENT,4,2,SET-FADE,255,100" there are only six fields, so halt is false
            // and level 100 is applied. When field 7 is "HALT", the target 255 is applied instead.
            var halt = f.Count > 7 && f[7] == "HALT";
            applyLevel(roomNum, loadNum, halt ? target : start, -1);
        }

        private void pollEvent(List<string> f)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(pollEvent)} fields:[{string.Join(",", f)}]");
            // "GRPOFLCEVENT,<room_num>,<load_num>,SET-LEVELS|SET-IMMED,..."
            if (f.Count < 5) return;
            var roomNum = parseInt(f[1], -1);
            var loadNum = parseInt(f[2], -1);
            var type    = f[3].ToUpperInvariant();

            // A poll reply passes refresh true, so a room-level scene here also reaches the room's
            // Pressed.
            if (type == "SET-LEVELS") { applyScene(roomNum, loadNum, parseInt(f[4], -1), true); return; }

            if (type != "SET-IMMED") return;
            applyLevel(roomNum, loadNum, parseInt(f[4], -1), -1);
        }

        /// <summary>Apply a level change to every light and blind at (roomId,loadNum) and
        ///  fire onUpdate on each that changed. loadNum = 0 matches every load in the room;
        ///  in that case a non-negative roomLevel is passed on to the room.</summary>
        private void applyLevel(int roomId, int loadNum, int level, int roomLevel)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(applyLevel)} room:{roomId} load:{loadNum} light:{level} stale:{roomLevel}");
            // A room id of 0 or less, or a negative level, is ignored, which covers every -1 from
            // parseInt.
            if (roomId <= 0 || level < 0) return;

            // devicesAt returns a copy, so the Available, Level and Position calls and onUpdate run
            // without holding the lock.
            foreach (var dev in devicesAt(roomId, loadNum))
            {
                var opened = false;
                var changed = false;

                switch (dev)
                {
                    case RakoLight l:
                        opened |= l.Available(true);
                        changed |= l.Level(level);
                        break;
                    case RakoBlind b:
                        opened |= b.Available(true);
                        changed |= b.Position(level);
                        break;
                }
                if (opened | changed) onUpdate?.Invoke(dev);
            }

            // The room is only updated for a whole-room change that was given a roomLevel of zero
            // or more.
            if (loadNum != 0 || roomLevel < 0)
                return;

            updateRoom(roomId, roomLevel, false);
        }

        /// <summary>Apply a scene to the lights and listed blinds at (roomId,loadNum); for a
        ///  room-level event (loadNum = 0) the room itself is updated too.</summary>
        private void applyScene(int roomId, int loadNum, int scene, bool refresh)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(applyScene)} room:{roomId} load:{loadNum} scene:{scene} refresh:{refresh}");
            if (roomId <= 0 || scene < 0) return;

            // SceneValue maps the scene number to a level for each light; a negative result leaves that
            // light untouched.
            foreach (var light in devicesAt(roomId, loadNum).OfType<RakoLight>())
            {
                var level = light.SceneValue(scene);
                if (level < 0) continue;
                var opened  = light.Available(true);
                var changed = light.Level(level);
                if (opened | changed) onUpdate?.Invoke(light);
            }

            foreach (var blind in devicesAt(roomId, loadNum).OfType<RakoBlind>().Where(b => b.isListed))
            {
                // Blinds react only to the close scene 4, which gives position 255, and the open
                // scene 2, which gives 0; any other scene leaves them as they are.
                var position = scene == RakoBlind.cCloseScene ? 255 : scene == RakoBlind.cOpenScene ? 0 : -1;
                if (position < 0) continue;
                var opened  = blind.Available(true);
                var changed = blind.Position(position);
                if (opened | changed) onUpdate?.Invoke(blind);
            }

            // Only a whole-room event updates the room device; a scene for a single load does not.
            if (loadNum == 0)
                updateRoom(roomId, scene, refresh);
        }

        /// <summary>Update the listed room with the given level and, when asked, pass it on for refresh.</summary>
        private void updateRoom(int roomId, int level, bool refresh)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(updateRoom)} room:{roomId} level:{level} refresh:{refresh}");
            RakoRoom room;
            // Only the lookup is locked; Active and Pressed run outside it.
            lock (sync)
                rooms.TryGetValue(roomId, out room);
            if (room == null || !room.isListed)
                return;

            // onUpdate fires only when Active returns true, and Pressed is still called on refresh
            // whatever Active returned.
            if (room.Active(level)) onUpdate?.Invoke(room);

            if (refresh) room.Pressed(level);

        }

        /// <summary>Snapshot every light/blind at (roomId,loadNum) under the lock. loadNum=0 matches all loads in roomId.</summary>
        private List<SOLNOTECBaseDevice> devicesAt(int roomId, int loadNum)
        {
            // Load 0 matches every load in the room, and lights come before blinds in the result.
            lock (sync)
                return ((IEnumerable<SOLNOTECBaseDevice>)lights.Values.Where(d => d.Room == roomId && (loadNum == 0 || d.Channel == loadNum)))
                    .Concat(blinds.Values.Where(d => d.Room == roomId && (loadNum == 0 || d.Channel == loadNum)))
                    .ToList();
        }

        // =====================================================================
        //  CSV TOKENISER (quoted-commas handling)
        // =====================================================================

        private static List<string> splitFields(string line)
        {
            // Configuration end and error markers give null, and callers treat null as a line to
            // skip.
            if (line.StartsWith("GRPCFG")) return null;

            var fields = splitCsv(line);

            // A leading field that is exactly a comma can only come from a quoted comma, as in
            // "\",\",12,Kitchen", and it is removed so that the room id lands in field 0.
            if (fields.Count > 0 && fields[0] == ",")
                fields.RemoveAt(0);

            return fields;
        }

        /// <summary>
        /// Splits on commas outside double quotes; a doubled quote inside quotes gives one quote
        /// character. For example, a, "b,c" ,"d""e" gives a, b,c and d"e. Each field is trimmed
        /// after unquoting, an empty line gives one empty field, and a trailing comma adds an empty
        /// last field.
        /// </summary>
        internal static List<string> splitCsv(string line)
        {
            var fields = new List<string>();
            var sb     = new StringBuilder();
            bool inQuote = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inQuote)
                {
                    // The extra index step skips the second quote of a doubled pair so it is not
                    // read as the closing quote.
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else if (c == '"') inQuote = false;
                    else sb.Append(c);
                }
                else if (c == '"') inQuote = true;
                else if (c == ',') { fields.Add(sb.ToString().Trim()); sb.Clear(); }
                else sb.Append(c);
            }
            // The last field is added after the loop because no comma follows it, so the result
            // always has at least one field.
            fields.Add(sb.ToString().Trim());
            return fields;
        }

        // =====================================================================
        //  HELPERS
        // =====================================================================

        internal static int parseInt(string s, int def)
        {
            // Null, blank or non-numeric text gives def; surrounding spaces are trimmed before
            // parsing.
            return !int.TryParse((s ?? string.Empty).Trim(), out var v) ? def : v;
        }

        // =====================================================================
        //  TCP CALLBACKS
        // =====================================================================

        private void tcpException(string msg, Exception ex) => onException?.Invoke(msg, ex);
        /// <summary>
        /// Address errors from the persistent link raise the same onInvalidIP signal that a failed
        /// probe does.
        /// </summary>
        private void tcpInvalidAddress(Exception ex)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)} Invalid address: {ex.Message}");
            onInvalidIP?.Invoke();
        }

        private void tcpReconnected()
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(tcpReconnected)}");
        }

        /// <summary>
        /// A drop marks every device closed and returns state to 0, so no command is sent until a
        /// new connection completes the handshake again.
        /// </summary>
        private void tcpDisconnected()
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRako)}.{nameof(tcpDisconnected)}");
            resetState();
        }
    }
}
