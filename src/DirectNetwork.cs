/*
 * Picks the fastest up Ethernet, PPP or wireless adapter that has an IPv4 gateway and DNS servers,
 * skipping adapters whose name matches an exclusion pattern, and pins every socket created here to
 * it. Resolve sends hand-built DNS queries over UDP to that adapter's servers, then falls back to
 * DNS over HTTPS over the same adapter, caching answers per host and adapter index for 30 seconds.
 * Bootstrap writes those answers into a JSON config's dns hosts table and switches affected
 * outbounds to resolve by IP. TcpProbe, IcmpAddresses and Handler reuse the same resolve-then-bind
 * path, and Physical is re-evaluated on every call, so adapter changes take effect on the next
 * call.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FreeVpn;

/// <summary>DNS, sockets and HTTP bound to the physical network adapter, never to the tunnel adapter.</summary>
internal static class DirectNetwork
{
    /// <summary>
    /// Raw socket option used with the adapter index to pin a socket to one interface; at IPv4
    /// level the value must be in network byte order (see Bound).
    /// </summary>
    private const SocketOptionName UnicastInterface = (SocketOptionName)31;

    /// <summary>
    /// Snapshot of the chosen adapter; V6 is its first non-link-local IPv6 address, or null when it
    /// has none.
    /// </summary>
    private sealed record Adapter(string Name, int Index, IPAddress Address, IPAddress[] Dns, IPAddress? V6);
    /// <summary>
    /// Shared across threads, so every read and write takes a lock on it; entries are never
    /// removed, and expired ones are only overwritten.
    /// </summary>
    private static readonly Dictionary<(string Host, int Adapter), (DateTime Expires, IPAddress[] Answers)> cache = [];

    private static Adapter Physical()
    {
        // Ordering by reported speed lets the faster link win when several qualify; the first
        // adapter passing every check is returned.
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && (n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Ppp or NetworkInterfaceType.Wireless80211)).OrderByDescending(n => n.Speed))
        {
            // Name plus description is matched so tunnel-style adapters are never chosen and
            // traffic cannot loop back into the tunnel.
            if (Regex.IsMatch(n.Name + n.Description, "elravex|wintun|sing-box", RegexOptions.IgnoreCase)) continue;
            var p = n.GetIPProperties();
            // Adapters that are up but lack a non-zero IPv4 gateway have no route out and are
            // skipped.
            if (!p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any))) continue;
            var address = p.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;
            var dns = p.DnsAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray();
            if (address != null && dns.Length > 0)
                return new Adapter(n.Name, p.GetIPv4Properties().Index, address, dns, p.UnicastAddresses.Select(a => a.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6 && !a.IsIPv6LinkLocal));
        }
        // Bootstrap swallows this; every other caller lets it propagate.
        throw new IOException("No underlying IPv4 network");
    }

    internal static string NetworkKey()
    {
        var a = Physical();
        return a.Index + ":" + a.Address;
    }

    /// <summary>Returns the interface bound by direct/bootstrap sockets, never the created Wintun adapter.</summary>
    internal static string InterfaceName() => Physical().Name;

    /// <summary>
    /// Creates a socket, pins it to the adapter index and binds it to the adapter's address with an
    /// ephemeral port; for IPv6 without a V6 address it binds to IPv6Any, and on any failure the
    /// socket is disposed before rethrowing.
    /// </summary>
    private static Socket Bound(Adapter adapter, SocketType type, ProtocolType protocol, AddressFamily family = AddressFamily.InterNetwork)
    {
        var s = new Socket(family, type, protocol);
        try
        {
            s.SetSocketOption(family == AddressFamily.InterNetwork ? SocketOptionLevel.IP : SocketOptionLevel.IPv6, UnicastInterface, family == AddressFamily.InterNetwork ? IPAddress.HostToNetworkOrder(adapter.Index) : adapter.Index);
            s.Bind(new IPEndPoint(family == AddressFamily.InterNetwork ? adapter.Address : adapter.V6 ?? IPAddress.IPv6Any, 0));
            return s;
        }
        catch { s.Dispose(); throw; }
    }

    /// <summary>
    /// Builds a DNS query for one A record in the IN class, converting the host to ASCII with IDN
    /// mapping first; for "a.bc" the question is 1 'a' 2 'b' 'c' 0 followed by 0 1 0 1.
    /// </summary>
    internal static byte[] Query(string host, ushort id)
    {
        using var m = new MemoryStream();
        // Header: id high and low bytes, flags 0x0100 (recursion desired), one question, and zero
        // answer, authority and additional counts.
        m.Write([(byte)(id >> 8), (byte)id, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0]);
        // A label over 63 bytes cannot be length-prefixed in DNS, so it throws FormatException.
        foreach (var label in new IdnMapping().GetAscii(host).Split('.')) { var b = Encoding.ASCII.GetBytes(label); if (b.Length > 63) throw new FormatException(); m.WriteByte((byte)b.Length); m.Write(b); }
        // Root terminator, then QTYPE 1 and QCLASS 1.
        m.Write([0, 0, 1, 0, 1]);
        return m.ToArray();
    }

    internal static IPAddress[] Answers(ReadOnlySpan<byte> packet, ushort id)
    {
        // Rejects replies that are too short, carry another id, lack the response bit or have a
        // non-zero response code.
        if (packet.Length < 12 || BinaryPrimitives.ReadUInt16BigEndian(packet) != id || (packet[2] & 0x80) == 0 || (packet[3] & 15) != 0) throw new IOException("Invalid DNS response");
        var offset = 12; var list = new List<IPAddress>();
        var questions = BinaryPrimitives.ReadUInt16BigEndian(packet[4..]); var answers = BinaryPrimitives.ReadUInt16BigEndian(packet[6..]);
        // Each question is a name followed by 4 bytes of type and class.
        for (var i = 0; i < questions; i++) { Skip(packet, ref offset); offset += 4; if (offset > packet.Length) throw new FormatException(); }
        for (var i = 0; i < answers; i++)
        {
            Skip(packet, ref offset);
            if (offset + 10 > packet.Length) throw new FormatException();
            // The record header is type, class, TTL and data length, 10 bytes in all; the TTL is
            // ignored because the cache uses a fixed 30 seconds.
            var type = BinaryPrimitives.ReadUInt16BigEndian(packet[offset..]); var rclass = BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 2)..]); var length = BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 8)..]); offset += 10;
            if (offset + length > packet.Length) throw new FormatException();
            // Only 4-byte A records in class IN are kept; CNAMEs and other records are skipped by
            // their length.
            if (type == 1 && rclass == 1 && length == 4) list.Add(new IPAddress(packet.Slice(offset, 4)));
            offset += length;
        }
        // An empty result throws so Resolve moves to the next server; duplicate addresses are
        // removed.
        return list.Count == 0 ? throw new IOException("No DNS address") : list.Distinct().ToArray();
    }

    /// <summary>
    /// Advances o past one encoded name without following compression pointers; the guard caps it
    /// at 128 labels so malformed input cannot loop forever.
    /// </summary>
    internal static void Skip(ReadOnlySpan<byte> p, ref int o)
    {
        for (var guard = 0; guard < 128; guard++)
        {
            if (o >= p.Length) throw new FormatException();
            var n = p[o++];
            if (n == 0) return;
            // A compression pointer takes two bytes and always ends the name.
            if ((n & 0xC0) == 0xC0) { if (o >= p.Length) throw new FormatException(); o++; return; }
            // Length bytes 64 to 191 are neither labels nor pointers, so they are rejected.
            if (n > 63 || o + n > p.Length) throw new FormatException();
            o += n;
        }
        throw new FormatException();
    }

    private static async Task<IPAddress[]> Resolve(string host, Adapter adapter, CancellationToken token)
    {
        if (IPAddress.TryParse(host, out var literal)) return [literal];
        // The key includes the adapter index, so switching adapters forces a fresh lookup instead
        // of reusing cached answers.
        lock (cache) if (cache.TryGetValue((host, adapter.Index), out var entry) && entry.Expires > DateTime.UtcNow) return entry.Answers;
        foreach (var dns in adapter.Dns)
        {
            try
            {
                // Each UDP server gets 750 ms; the linked source means caller cancellation still
                // stops it.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromMilliseconds(750));
                using var socket = Bound(adapter, SocketType.Dgram, ProtocolType.Udp);
                await socket.ConnectAsync(new IPEndPoint(dns, 53), timeout.Token);
                // Random id that Answers checks against the reply.
                var id = BinaryPrimitives.ReadUInt16BigEndian(RandomNumberGenerator.GetBytes(2));
                await socket.SendAsync(Query(host, id), SocketFlags.None, timeout.Token);
                // Only one datagram of up to 4096 bytes is read.
                var buffer = new byte[4096]; var count = await socket.ReceiveAsync(buffer, SocketFlags.None, timeout.Token);
                var answers = Answers(buffer.AsSpan(0, count), id);
                lock (cache) cache[(host, adapter.Index)] = (DateTime.UtcNow.AddSeconds(30), answers);
                return answers;
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
            catch (Exception ex) when (ex is SocketException or IOException or FormatException) { }
        }
        // DNS over HTTPS, still leaving via the physical interface.
        var doh = new[] { (Host: "cloudflare-dns.com", Address: "1.1.1.1"), (Host: "dns.google", Address: "8.8.8.8") };
        foreach (var resolver in doh)
            try
            {
                // The callback ignores name resolution and connects the bound socket straight to
                // the resolver's fixed IP, so DNS over HTTPS needs no prior lookup, while TLS
                // still uses the host name from the URL.
                using var handler = new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false, ConnectCallback = async (_, ct) => { var s = Bound(adapter, SocketType.Stream, ProtocolType.Tcp); try { await s.ConnectAsync(new IPEndPoint(IPAddress.Parse(resolver.Address), 443), ct); return new NetworkStream(s, true); } catch { s.Dispose(); throw; } } };
                using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(3) };
                var id = BinaryPrimitives.ReadUInt16BigEndian(RandomNumberGenerator.GetBytes(2));
                using var c = new ByteArrayContent(Query(host, id)); c.Headers.ContentType = new MediaTypeHeaderValue("application/dns-message");
                using var r = await http.PostAsync("https://" + resolver.Host + "/dns-query", c, token); r.EnsureSuccessStatusCode();
                var answers = Answers(await r.Content.ReadAsByteArrayAsync(token), id);
                lock (cache) cache[(host, adapter.Index)] = (DateTime.UtcNow.AddSeconds(30), answers);
                return answers;
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
            catch (Exception ex) when (ex is HttpRequestException or IOException or FormatException) { }
        // Reached only when every UDP and HTTPS attempt failed or timed out; caller cancellation
        // surfaces as OperationCanceledException instead.
        throw new IOException("Underlying DNS unavailable");
    }

    /// <summary>Resolves remote outbound hosts over the physical network and pins them in the DNS hosts table.</summary>
    internal static async Task Bootstrap(JsonObject config, CancellationToken token)
    {
        var outbounds = new List<(JsonObject Outbound, string Host)>();
        Adapter adapter;
        // Without a physical adapter the config is left untouched.
        try { adapter = Physical(); } catch { return; }
        foreach (var o in config["outbounds"]!.AsArray().OfType<JsonObject>())
        {
            // These protocols have no remote server to pin.
            if ((new[] { "freedom", "blackhole", "dns" }).Contains(o["protocol"]?.GetValue<string>())) continue;
            var settings = o["settings"] as JsonObject;
            var servers = settings?["vnext"] as JsonArray ?? settings?["servers"] as JsonArray;
            // Uses the first vnext or servers entry, or the settings object itself when it carries
            // the address.
            var server = servers?.FirstOrDefault() as JsonObject ?? settings;
            var address = server?["address"]?.GetValue<string>();
            // IP literals need no pinning, so only host names are collected.
            if (address != null && !IPAddress.TryParse(address, out _)) outbounds.Add((o, address));
        }
        if (outbounds.Count == 0) return;
        config["dns"] ??= new JsonObject(); config["dns"]!["hosts"] ??= new JsonObject(); var hosts = config["dns"]!["hosts"]!.AsObject();
        // All bootstrap lookups together get at most 3 seconds.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(token); budget.CancelAfter(TimeSpan.FromSeconds(3));
        // Hosts already pinned under a bare or "full:" key are not resolved again; duplicates are
        // merged case-insensitively.
        var queries = outbounds.Select(e => e.Host).Distinct(StringComparer.OrdinalIgnoreCase).Where(h => !hosts.ContainsKey(h) && !hosts.ContainsKey("full:" + h)).ToArray();
        // Lookups run in parallel; a failure or budget timeout yields an empty answer, and only
        // caller cancellation propagates.
        var results = await Task.WhenAll(queries.Select(async host => {
            try { return (Host: host, Answers: await Resolve(host, adapter, budget.Token)); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch { return (Host: host, Answers: Array.Empty<IPAddress>()); }
        }));
        // Budget cancellations were swallowed above, so this rethrows only when the caller
        // cancelled.
        token.ThrowIfCancellationRequested();
        foreach (var result in results) if (result.Answers.Length != 0) hosts["full:" + result.Host] = new JsonArray(result.Answers.Select(ip => (JsonNode)JsonValue.Create(ip.ToString())!).ToArray());
        foreach (var (outbound, host) in outbounds)
            if (hosts.ContainsKey(host) || hosts.ContainsKey("full:" + host))
            {
                // Only outbounds whose host is pinned are switched to UseIP so they use the hosts
                // table; any strategy other than AsIs is kept.
                outbound["streamSettings"] ??= new JsonObject();
                outbound["streamSettings"]!["sockopt"] ??= new JsonObject();
                var sockopt = outbound["streamSettings"]!["sockopt"]!.AsObject();
                if (sockopt["domainStrategy"] == null || sockopt["domainStrategy"]!.GetValue<string>() == "AsIs") sockopt["domainStrategy"] = "UseIP";
            }
    }

    /// <summary>
    /// Returns the connect time of the first address that accepts, at least 1 ms so 0 never
    /// appears, or -1 when all refuse; cancellation and DNS failures propagate.
    /// </summary>
    internal static async Task<int> TcpProbe(string host, int port, CancellationToken token)
    {
        var adapter = Physical();
        foreach (var address in await Resolve(host, adapter, token))
        {
            using var socket = Bound(adapter, SocketType.Stream, ProtocolType.Tcp, address.AddressFamily);
            var watch = Stopwatch.StartNew();
            try { await socket.ConnectAsync(new IPEndPoint(address, port), token); return Math.Max(1, (int)watch.ElapsedMilliseconds); }
            catch (SocketException) { }
        }
        return -1;
    }

    internal static async Task<(IPAddress Target, IPAddress Source)> IcmpAddresses(string host, CancellationToken token)
    {
        // Takes the first resolved address; an IPv6 target can only come from an IP literal,
        // because Resolve keeps only A records.
        var adapter = Physical(); var target = (await Resolve(host, adapter, token)).First();
        // An IPv6 target needs the adapter's own IPv6 address as source, otherwise this throws.
        var source = target.AddressFamily == AddressFamily.InterNetwork ? adapter.Address : adapter.V6 ?? throw new IOException("No underlying IPv6 address");
        return (target, source);
    }

    /// <summary>
    /// Every connection resolves through the physical adapter and tries each address in turn,
    /// moving on after a failure unless the token is cancelled.
    /// </summary>
    internal static SocketsHttpHandler Handler() => new() { UseProxy = false, AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(6), ConnectCallback = async (context, token) => {
        var adapter = Physical();
        foreach (var address in await Resolve(context.DnsEndPoint.Host, adapter, token))
        {
            var s = Bound(adapter, SocketType.Stream, ProtocolType.Tcp, address.AddressFamily); try { await s.ConnectAsync(new IPEndPoint(address, context.DnsEndPoint.Port), token); return new NetworkStream(s, true); }
            catch { s.Dispose(); if (token.IsCancellationRequested) throw; }
        }
        // Every resolved address failed to connect.
        throw new IOException("Underlying connection unavailable");
    } };
}
