// Stand-in for the Xray core used by the tests: no VLESS/TLS, direct connections only.
// It checks the config from stdin, serves the SOCKS5 inbounds and answers the metrics route
// and DNS on dokodemo-door UDP inbounds routed to a dns outbound.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace XrayStub;

public static class Program
{
    static readonly ConcurrentDictionary<string, long[]> Counters = new();
    static JsonObject config = new();
    static string? metricsTag;

    public static async Task<int> Main(string[] args)
    {
        using var reader = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        string? error = Check(await reader.ReadToEndAsync());
        if (error is not null)
        {
            Console.WriteLine("Failed to load config: " + error);
            return 23;
        }
        if (args.Contains("-test"))
        {
            Console.WriteLine("Configuration OK.");
            return 0;
        }
        foreach (var outbound in config["outbounds"]!.AsArray())
        {
            // Every outbound gets a counter and every relayed connection is counted even without a
            // stats object or the policy flags, whereas Xray keeps outbound counters only when
            // both are configured.
            Counters.TryAdd(Tag(outbound), new long[2]);
        }
        // The SOCKS port is what the client waits for, so the DNS inbounds open first.
        foreach (var inbound in Array(config["inbounds"]).OfType<JsonObject>().Where(i => Str(i["protocol"]) == "socks" || Udp(i)).OrderBy(i => !Udp(i)))
        {
            var address = IPAddress.TryParse(Str(inbound["listen"]), out var parsed) ? parsed : IPAddress.Loopback;
            var endpoint = new IPEndPoint(address, inbound["port"]!.GetValue<int>());
            try
            {
                if (Udp(inbound))
                {
                    _ = Receive(new UdpClient(endpoint), inbound);
                }
                else
                {
                    var listener = new TcpListener(endpoint);
                    listener.Start();
                    _ = Accept(listener, inbound);
                }
            }
            catch (SocketException e)
            {
                Console.WriteLine("Failed to start: " + e.Message);
                return 1;
            }
        }
        await Task.Delay(Timeout.Infinite);
        return 0;
    }

    static string? Str(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var s) ? s : null;

    static string Tag(JsonNode? node) => Str(node?["tag"]) ?? "";

    static JsonArray Array(JsonNode? node) => node as JsonArray ?? new JsonArray();

    static bool Udp(JsonObject inbound) =>
        Str(inbound["protocol"]) == "dokodemo-door" && (Str(inbound["settings"]?["network"]) ?? "").Contains("udp");

    static string? Check(string text)
    {
        try
        {
            if (JsonNode.Parse(text) is not JsonObject root)
            {
                return "config is not a JSON object";
            }
            config = root;
        }
        catch (JsonException e)
        {
            return "invalid JSON: " + e.Message;
        }
        metricsTag = Str(config["metrics"]?["tag"]);
        if (config["inbounds"] is JsonNode inbounds)
        {
            if (inbounds is not JsonArray)
            {
                return "inbounds is not an array";
            }
            foreach (var inbound in inbounds.AsArray())
            {
                string? protocol = inbound is JsonObject ? Str(inbound["protocol"]) : null;
                if (protocol is null)
                {
                    return "inbound without protocol";
                }
                bool needsPort = protocol is "socks" or "dokodemo-door";
                if (needsPort && !(inbound!["port"] is JsonValue port && port.TryGetValue<int>(out int p) && p is >= 1 and <= 65535))
                {
                    return "invalid port in inbound " + Tag(inbound);
                }
            }
        }
        if (config["outbounds"] is not JsonArray outbounds)
        {
            return "outbounds is not an array";
        }
        if (outbounds.Any(o => o is not JsonObject || Str(o["protocol"]) is null))
        {
            return "outbound without protocol";
        }
        var tags = outbounds.Select(Tag).Append(metricsTag).ToHashSet();
        if (config["routing"]?["rules"] is JsonNode rules)
        {
            if (rules is not JsonArray)
            {
                return "routing.rules is not an array";
            }
            // A rule that names a balancerTag instead of an outboundTag is rejected here, while
            // Xray accepts it.
            if (rules.AsArray().Any(r => r is not JsonObject || Str(r["outboundTag"]) is not string t || !tags.Contains(t)))
            {
                return "rule without a known outboundTag";
            }
        }
        return null;
    }

    static async Task Accept(TcpListener listener, JsonObject inbound)
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(async () =>
            {
                try
                {
                    await Handle(client.GetStream(), inbound);
                }
                catch
                {
                }
                finally
                {
                    client.Dispose();
                }
            });
        }
    }

    static async Task Handle(NetworkStream stream, JsonObject inbound)
    {
        var settings = inbound["settings"];
        bool password = Str(settings?["auth"]) == "password";
        var head = await Read(stream, 2);
        var methods = await Read(stream, head[1]);
        byte method = password ? (byte)2 : (byte)0;
        if (head[0] != 5 || !methods.Contains(method))
        {
            await stream.WriteAsync(new byte[] { 5, 0xFF });
            return;
        }
        await stream.WriteAsync(new byte[] { 5, method });
        if (password)
        {
            await Read(stream, 1);
            string user = await ReadString(stream), pass = await ReadString(stream);
            bool ok = Array(settings?["accounts"]).Any(a => Str(a?["user"]) == user && Str(a?["pass"]) == pass);
            await stream.WriteAsync(new byte[] { 1, ok ? (byte)0 : (byte)1 });
            if (!ok)
            {
                return;
            }
        }
        var request = await Read(stream, 4);
        // Only CONNECT is served, so UDP ASSOCIATE gets reply 7 even when the inbound enables udp,
        // unlike Xray's SOCKS inbound, which relays UDP in that case.
        if (request[1] != 1 || request[3] is not (1 or 3 or 4))
        {
            await Reply(stream, request[1] != 1 ? (byte)7 : (byte)8);
            return;
        }
        string host = request[3] == 3 ? await ReadString(stream) : new IPAddress(await Read(stream, request[3] == 1 ? 4 : 16)).ToString();
        var portBytes = await Read(stream, 2);
        int port = portBytes[0] << 8 | portBytes[1];
        // Sniffing settings are ignored: routing sees only the requested address, so a connection
        // to an IP never matches domain rules, whereas Xray with sniffing can route on the sniffed
        // domain.
        string tag = Route(host, port, Tag(inbound));
        if (tag == metricsTag)
        {
            await Reply(stream, 0);
            await ServeMetrics(stream);
            return;
        }
        var outbound = config["outbounds"]!.AsArray().FirstOrDefault(o => Tag(o) == tag);
        if (Str(outbound?["protocol"]) == "blackhole")
        {
            return;
        }
        using var target = new TcpClient();
        try
        {
            var addresses = IPAddress.TryParse(host, out var ip) ? [ip] : await Dns.GetHostAddressesAsync(host);
            await target.ConnectAsync(addresses, port);
        }
        catch (SocketException e)
        {
            await Reply(stream, e.SocketErrorCode == SocketError.ConnectionRefused ? (byte)5 : (byte)4);
            return;
        }
        await Reply(stream, 0);
        var counter = Counters.GetOrAdd(tag, _ => new long[2]);
        var remote = target.GetStream();
        await Task.WhenAny(Pump(stream, remote, counter, 0), Pump(remote, stream, counter, 1));
    }

    static async Task Receive(UdpClient socket, JsonObject inbound)
    {
        var settings = inbound["settings"];
        while (true)
        {
            UdpReceiveResult datagram;
            try
            {
                datagram = await socket.ReceiveAsync();
            }
            catch (SocketException)
            {
                // Windows reports an earlier reply's port-unreachable on the next receive.
                continue;
            }
            string tag = Route(Str(settings?["address"]) ?? "", int.TryParse(settings?["port"]?.ToString(), out int port) ? port : 0, Tag(inbound), "udp");
            var outbound = config["outbounds"]!.AsArray().FirstOrDefault(o => Tag(o) == tag);
            if (Str(outbound?["protocol"]) != "dns")
            {
                continue;
            }
            _ = Task.Run(async () =>
            {
                try
                {
                    if (await Answer(datagram.Buffer) is byte[] reply)
                    {
                        await socket.SendAsync(reply, datagram.RemoteEndPoint);
                    }
                }
                catch
                {
                }
            });
        }
    }

    // Answers a standard query of one question through this machine's resolver; anything else gets null.
    static async Task<byte[]?> Answer(byte[] query)
    {
        // Answers carry a fixed 60-second TTL and ignore the config's dns servers, unlike Xray's
        // dns outbound, which hands queries to its own DNS module.
        if (query.Length < 12 || (query[2] & 0xF8) != 0 || query[4] != 0 || query[5] != 1)
        {
            return null;
        }
        var labels = new List<string>();
        int offset = 12;
        while (offset < query.Length && query[offset] is > 0 and <= 63 && offset + 1 + query[offset] <= query.Length)
        {
            labels.Add(Encoding.ASCII.GetString(query, offset + 1, query[offset]));
            offset += 1 + query[offset];
        }
        if (offset + 5 > query.Length || query[offset] != 0)
        {
            return null;
        }
        int type = query[offset + 1] << 8 | query[offset + 2];
        offset += 5;
        var family = type switch { 1 => AddressFamily.InterNetwork, 28 => AddressFamily.InterNetworkV6, _ => AddressFamily.Unknown };
        IPAddress[] addresses;
        byte code = 0;
        try
        {
            addresses = (await Dns.GetHostAddressesAsync(string.Join('.', labels))).Where(a => a.AddressFamily == family).Distinct().ToArray();
        }
        catch (SocketException)
        {
            addresses = [];
            code = 3;
        }
        // Response, recursion desired and available; the question is copied, each record points back at it.
        var reply = new MemoryStream();
        reply.Write([query[0], query[1], 0x81, (byte)(0x80 | code), 0, 1, (byte)(addresses.Length >> 8), (byte)addresses.Length, 0, 0, 0, 0]);
        reply.Write(query, 12, offset - 12);
        foreach (var address in addresses)
        {
            var data = address.GetAddressBytes();
            reply.Write([0xC0, 12, (byte)(type >> 8), (byte)type, 0, 1, 0, 0, 0, 60, 0, (byte)data.Length]);
            reply.Write(data);
        }
        return reply.ToArray();
    }

    static async Task Pump(Stream from, Stream to, long[] counter, int index)
    {
        var buffer = new byte[16384];
        try
        {
            int read;
            while ((read = await from.ReadAsync(buffer)) > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, read));
                Interlocked.Add(ref counter[index], read);
            }
        }
        catch (Exception)
        {
        }
    }

    static async Task<byte[]> Read(Stream stream, int count)
    {
        var data = new byte[count];
        await stream.ReadExactlyAsync(data);
        return data;
    }

    static async Task<string> ReadString(Stream stream) =>
        Encoding.UTF8.GetString(await Read(stream, (await Read(stream, 1))[0]));

    static Task Reply(Stream stream, byte code) =>
        stream.WriteAsync(new byte[] { 5, code, 0, 1, 0, 0, 0, 0, 0, 0 }).AsTask();

    static string Route(string host, int port, string inboundTag, string transport = "tcp")
    {
        bool isIp = IPAddress.TryParse(host, out var ip);
        host = host.ToLowerInvariant();
        foreach (var rule in Array(config["routing"]?["rules"]).OfType<JsonObject>())
        {
            bool match = (rule["domain"] is not JsonArray domains || (!isIp && domains.Any(d => DomainMatch(Str(d) ?? "", host))))
                && (rule["ip"] is not JsonArray ips || (isIp && ips.Any(e => IpMatch(Str(e) ?? "", ip!))))
                && (rule["port"] is not JsonNode ports || PortMatch(ports.ToString(), port))
                && (rule["inboundTag"] is not JsonArray inbounds || inbounds.Any(t => Str(t) == inboundTag))
                && (rule["network"] is not JsonNode network || network.ToString().Contains(transport));
            if (match)
            {
                return Str(rule["outboundTag"]) ?? "";
            }
        }
        return Tag(config["outbounds"]!.AsArray().FirstOrDefault());
    }

    static bool DomainMatch(string entry, string host)
    {
        int colon = entry.IndexOf(':');
        string kind = colon < 0 ? "keyword" : entry[..colon], value = entry[(colon + 1)..].ToLowerInvariant();
        // geosite: and ext: entries never match in this stub, whereas Xray loads them from its
        // asset files.
        return kind switch
        {
            "full" => host == value,
            "domain" => host == value || host.EndsWith("." + value),
            "regexp" => Regex.IsMatch(host, entry[(colon + 1)..]),
            "keyword" => host.Contains(value),
            _ => false,
        };
    }

    static bool IpMatch(string entry, IPAddress ip)
    {
        var parts = entry.Split('/');
        // geoip: and ext: entries fail to parse and never match here, whereas Xray resolves them
        // from its asset files.
        if (!IPAddress.TryParse(parts[0], out var network) || network.AddressFamily != ip.AddressFamily)
        {
            return false;
        }
        byte[] a = network.GetAddressBytes(), b = ip.GetAddressBytes();
        int bits = parts.Length > 1 && int.TryParse(parts[1], out int n) ? n : a.Length * 8;
        for (int i = 0; i < Math.Min(bits, a.Length * 8); i++)
        {
            if (((a[i / 8] ^ b[i / 8]) & (0x80 >> (i % 8))) != 0)
            {
                return false;
            }
        }
        return true;
    }

    static bool PortMatch(string spec, int port) =>
        spec.Split(',', StringSplitOptions.TrimEntries).Select(p => p.Split('-', StringSplitOptions.TrimEntries)).Any(r =>
            int.TryParse(r[0], out int low) && int.TryParse(r[^1], out int high) && port >= low && port <= high);

    static async Task ServeMetrics(Stream stream)
    {
        var head = new StringBuilder();
        while (head.Length < 16384 && !head.ToString().EndsWith("\r\n\r\n"))
        {
            head.Append((char)(await Read(stream, 1))[0]);
        }
        var line = head.ToString().Split("\r\n")[0].Split(' ');
        bool found = line.Length >= 2 && line[0] == "GET" && line[1].Split('?')[0] == "/debug/vars";
        var outbound = new JsonObject();
        foreach (var (tag, counter) in Counters.OrderBy(c => c.Key))
        {
            // The vars hold only stats.outbound here; Xray's metrics endpoint also reports runtime
            // variables and other stat groups.
            outbound[tag] = new JsonObject { ["downlink"] = Interlocked.Read(ref counter[1]), ["uplink"] = Interlocked.Read(ref counter[0]) };
        }
        var body = Encoding.UTF8.GetBytes(found ? new JsonObject { ["stats"] = new JsonObject { ["outbound"] = outbound } }.ToJsonString() : "404 page not found\n");
        string header = (found ? "HTTP/1.1 200 OK\r\nContent-Type: application/json" : "HTTP/1.1 404 Not Found\r\nContent-Type: text/plain")
            + $"\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(header));
        await stream.WriteAsync(body);
    }
}
