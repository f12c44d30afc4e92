/*
 * Runs the client's built-in self-tests and holds a few small helpers they exercise. SelfTest.Run
 * reads a JSON fixture, decodes its signed, encrypted envelope into profiles, then checks that
 * tampered inputs are rejected and that config preparation, profile parsing, ordering, DNS
 * parsing, domain lists and client policy behave as expected. ProxyCredentials creates random
 * SOCKS credentials for a loopback proxy. ServerProbe measures latency through such a local proxy
 * session, running at most three checks at once. ServiceChecks tests the length-prefixed pipe
 * framing, settings defaults and the service access list.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FreeVpn;

internal static class SelfTest {
    /// <summary>
    /// Each check reports failure by throwing. The catch turns every exception, including a missing
    /// fixture field or bad base64, into the same FAIL line and exit code 1; success returns 0.
    /// </summary>
    public static int Run(string fixturePath) {
        try {
            JsonObject fixture = JsonNode.Parse(File.ReadAllText(fixturePath))!.AsObject();
            byte[] key = Convert.FromBase64String(fixture["private_key"]!.GetValue<string>());
            string pin = fixture["signing_key"]!.GetValue<string>();
            string nonce = fixture["nonce"]!.GetValue<string>();
            JsonObject envelope = fixture["envelope"]!.AsObject();
            // Single throws unless the fixture decodes to exactly one profile, so a result of zero
            // or several profiles also fails.
            var profiles = ConfigRepository.Decode(envelope, key, nonce, pin);
            if (profiles.Single().Id != "server-1") throw new Exception();
            // A replaced nonce and a different secret key must each make Decode throw instead of
            // returning profiles.
            if (!Throws(() => ConfigRepository.Decode(envelope, key, Convert.ToBase64String(new byte[32]), pin))) throw new Exception();
            if (!Throws(() => ConfigRepository.Decode(envelope, Sodium.KeyPair(null).Secret, nonce, pin))) throw new Exception();
            // The envelope is cloned so that flipping the lowest bit of the last ciphertext byte
            // leaves the original intact. The altered copy must then fail to decode.
            JsonObject altered = (JsonObject)envelope.DeepClone();
            byte[] ciphertext = Convert.FromBase64String(altered["ciphertext"]!.GetValue<string>());
            ciphertext[^1] ^= 1;
            altered["ciphertext"] = Convert.ToBase64String(ciphertext);
            if (!Throws(() => ConfigRepository.Decode(altered, key, nonce, pin))) throw new Exception();
            JsonObject upstream = profiles[0].Config;
            // Prepare must keep the upstream outbounds identical and set the first inbound's port
            // to the requested value.
            JsonObject adapted = VpnEngine.Prepare(upstream, 23456);
            if (!JsonNode.DeepEquals(upstream["outbounds"], adapted["outbounds"]) || adapted["inbounds"]![0]!["port"]!.GetValue<int>() != 23456) throw new Exception();
            byte[] sample = [1, 2, 3, 4];
            if (!OsProtection.Transform(OsProtection.Transform(sample, true), false).SequenceEqual(sample)) throw new Exception();
            // The profile name's leading flag must become the country code "fm", the rest of the
            // name the display name, and meta.serverDescription the description.
            Profile automatic = new("auto", "🇫🇲 Локация АВТО", new JsonObject { ["meta"] = new JsonObject { ["serverDescription"] = "Автовыбор лучшего сервера" } });
            if (automatic.CountryCode != "fm" || automatic.DisplayName != "Локация АВТО" || automatic.Description != "Автовыбор лучшего сервера")
                throw new Exception();
            // Prepare must drop the meta block, which only carries display data.
            if (VpnEngine.Prepare(automatic.Config, 10808).ContainsKey("meta")) throw new Exception();
            if (FlagAssets.Get("fm") is null || FlagAssets.Get("de") is null) throw new Exception();
            if (RalraniaView.DesktopZoom(760, 900) < 1.15f || RalraniaView.DesktopZoom(560, 740) < 1f || RalraniaView.DesktopZoom(1920, 1080) > 1.35f)
                throw new Exception();
            // The numeric prefixes 1, 2 and 10 must sort as numbers. Plain ordinal order would put
            // "10Финляндия" before "2Латвия".
            var ordered = ProfileOrder.Sort([new("10Финляндия", "", new JsonObject()), new("2Латвия", "", new JsonObject()), new("1Латвия", "", new JsonObject())])
                .Select(p => p.Id);
            if (!ordered.SequenceEqual(["1Латвия", "2Латвия", "10Финляндия"])) throw new Exception();
            // The reply is built from the query bytes plus one appended record, with header bytes
            // patched. It must yield exactly one address.
            byte[] probe = DirectNetwork.Query("a.test", 0x1234);
            byte[] answer = [.. probe, 0xc0, 0x0c, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 203, 0, 113, 7];
            answer[2] = 0x81; answer[3] = 0x80; answer[7] = 1;
            if (DirectNetwork.Answers(answer, 0x1234).Single().ToString() != "203.0.113.7") throw new Exception();
            // A reply checked against a different id, or one cut short by one byte, must be
            // rejected.
            if (!Throws(() => DirectNetwork.Answers(answer, 0x1235)) ||
                !Throws(() => DirectNetwork.Answers(answer[..^1], 0x1234))) throw new Exception();
            // The wildcard, mixed case and URL forms must collapse to the single entry
            // "example.com". The internationalized name must come out in its ASCII form.
            if (!DomainLists.Normalize(["*.Example.COM", "https://example.com/path", "пример.рф"]).SequenceEqual(["example.com", "xn--e1afmkfd.xn--p1ai"]))
                throw new Exception();
            // Exporting and re-parsing must keep the direct and proxy lists apart.
            var roundTrip = DomainLists.Parse(DomainLists.Export(["example.com"], ["other.org"]));
            if (roundTrip.Direct.Single() != "example.com" || roundTrip.Proxy.Single() != "other.org") throw new Exception();
            ClientSettings custom = new() { DnsMode = "custom", DnsServers = ["8.8.8.8"], VpnDomains = ["example.com"], BypassDomains = ["news.example.com"] };
            custom.Validate();
            // Custom DNS mode must place the configured server first in the policy's dns.servers.
            if (ClientPolicy.Apply(adapted, custom, 23456)["dns"]!["servers"]!.AsArray()[0]!.GetValue<string>() != "8.8.8.8") throw new Exception();
            JsonObject plannedBridge = ClientPolicy.Bridge(VpnEngine.Bridge(23456), custom, 23456);
            if (plannedBridge["dns"]!["servers"]!.AsArray()[0]!["server"]!.GetValue<string>() != "127.0.0.2")
                throw new Exception();
            Console.WriteLine("PASS Windows: PHP signature/decryption, tampering, nonce, recipient, config adaptation, DPAPI, flags and Happ metadata");
            return 0;
        } catch {
            Console.Error.WriteLine("FAIL Windows self-test");
            return 1;
        }
    }

    /// <summary>
    /// Returns true if the action throws any exception at all, false if it completes.
    /// </summary>
    internal static bool Throws(Action action) {
        try { action(); return false; } catch { return true; }
    }
}

/// <summary>
/// Holds random credentials: the user is 16 random bytes as 32 hex characters, and the password is
/// 32 bytes as 64 hex characters. SocksSettings and Proxy use the same pair, so a client built by
/// Proxy can log in to an inbound configured from SocksSettings.
/// </summary>
internal sealed record ProxyCredentials(string User, string Password) {
    internal static ProxyCredentials New() => new(
        Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)),
        Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)));

    internal JsonObject SocksSettings() => new() {
        ["auth"] = "password", ["udp"] = true,
        ["accounts"] = new JsonArray { new JsonObject { ["user"] = User, ["pass"] = Password } }
    };

    internal System.Net.WebProxy Proxy(int port) => new($"socks5://127.0.0.1:{port}") {
        Credentials = new System.Net.NetworkCredential(User, Password)
    };
}

internal static class ProfileOrder {
    public static List<Profile> Sort(IEnumerable<Profile> profiles) => profiles
        .OrderBy(p => Prefix(p.Id)).ThenBy(p => p.Id, StringComparer.Ordinal).ToList();

    /// <summary>
    /// The leading digits are parsed as a BigInteger, so long numeric prefixes cannot overflow. An
    /// id without leading digits gets 10^100 and sorts after every shorter numeric prefix. Equal
    /// prefixes fall back to ordinal order by id.
    /// </summary>
    private static System.Numerics.BigInteger Prefix(string id) =>
        System.Numerics.BigInteger.TryParse(System.Text.RegularExpressions.Regex.Match(id, @"^\d+").Value, out var value)
            ? value : System.Numerics.BigInteger.Pow(10, 100);
}

internal static class ServerProbe {
    internal const string TestUrl = "https://www.gstatic.com/generate_204";

    /// <summary>
    /// The semaphore allows three concurrent probes. A profile's result is -1 on any failure other
    /// than caller cancellation, and update is skipped once cancellation is requested.
    /// </summary>
    internal static async Task CheckAllAsync(List<Profile> profiles, Action<string, int> update,
        CancellationToken cancellation = default, string method = "GET") {
        using SemaphoreSlim limit = new(3);
        await Task.WhenAll(profiles.Select(async profile => {
            await limit.WaitAsync(cancellation);
            int result = -1;
            try { result = await CheckAsync(profile, cancellation, method); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
            catch { }
            finally { limit.Release(); }
            // The slot is released in finally before update runs, so a slow callback does not
            // block waiting probes.
            if (!cancellation.IsCancellationRequested) update(profile.Id, result);
        }));
    }

    /// <summary>
    /// The whole check is capped at 16 seconds through a linked token. TCP and ICMP probes go
    /// straight to the endpoint, and other methods go through a local proxy session.
    /// </summary>
    internal static async Task<int> CheckAsync(Profile profile, CancellationToken cancellation = default, string method = "GET") {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(16));
        if (method is "TCP" or "ICMP") return await EndpointProbe.Run(profile, method, deadline.Token);
        await using var session = await LocalProxySession.StartAsync(profile, deadline.Token);
        using var http = session.Client();
        return await MeasureAsync(http, method, deadline.Token);
    }

    /// <summary>
    /// Tries each target in order, giving each one 4 seconds. The first 2xx response returns the
    /// elapsed milliseconds, clamped to at least 1. A per-target timeout or error moves on to the
    /// next target, while caller cancellation is rethrown. If no target succeeds, the result is -1.
    /// </summary>
    internal static async Task<int> MeasureAsync(HttpClient http, string method, CancellationToken token) {
        string[] targets = [TestUrl, "https://www.cloudflare.com/cdn-cgi/trace", "https://www.microsoft.com/robots.txt"];
        foreach (string target in targets) {
            token.ThrowIfCancellationRequested();
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(4));
            try {
                System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
                // Timing stops once headers arrive because of ResponseHeadersRead. NoCache asks
                // intermediaries not to answer from cache.
                using var request = new HttpRequestMessage(method == "HEAD" ? HttpMethod.Head : HttpMethod.Get, target) {
                    Headers = { CacheControl = new() { NoCache = true } }
                };
                using HttpResponseMessage response = await http.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, deadline.Token);
                if ((int)response.StatusCode is >= 200 and < 300) return Math.Max(1, (int)watch.ElapsedMilliseconds);
            } catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch { }
        }
        return -1;
    }
}

internal static class ServiceChecks {
    /// <summary>
    /// Every failed check throws, and the method returns 0 only when all checks pass.
    /// </summary>
    internal static async Task<int> Run() {
        using System.Diagnostics.Process self = System.Diagnostics.Process.GetCurrentProcess();
        // The image path looked up for this process's own id must match the running executable,
        // ignoring case.
        if (!string.Equals(TunnelPeer.Image((uint)self.Id), Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
            throw new Exception("Peer identity lookup failed");
        using MemoryStream buffer = new();
        await TunnelWire.Write(buffer, new JsonObject { ["command"] = "status" }, CancellationToken.None);
        buffer.Position = 0;
        if ((await TunnelWire.Read(buffer, CancellationToken.None))["command"]!.GetValue<string>() != "status") throw new Exception();
        // A frame whose raw 4-byte length is -1, 0 or one byte past 4 MiB must cause Read to throw
        // IOException.
        foreach (int invalid in new[] { -1, 0, 4 * 1024 * 1024 + 1 }) {
            using MemoryStream oversized = new(BitConverter.GetBytes(invalid));
            bool rejected = false;
            try { await TunnelWire.Read(oversized, CancellationToken.None); }
            catch (IOException) { rejected = true; }
            if (!rejected) throw new Exception("Unbounded frame accepted");
        }
        ClientSettings defaults = new();
        if (!defaults.AutoPing || !defaults.PingOnResume || !defaults.ReconnectOnNetworkChange)
            throw new Exception("Defaults incorrect");
        // Explicitly disabled preferences must stay false after Copy rather than reverting to
        // their true defaults.
        defaults.AutoPing = defaults.PingOnResume = defaults.ReconnectOnNetworkChange = false;
        ClientSettings copied = defaults.Copy();
        if (copied.AutoPing || copied.PingOnResume || copied.ReconnectOnNetworkChange)
            throw new Exception("Explicit opt-outs lost");
        // A fresh GUID makes the pipe name unique, so concurrent runs do not collide.
        string endpoint = @"ElraVex.Test." + Guid.NewGuid().ToString("N");
        using System.IO.Pipes.NamedPipeServerStream server = new(endpoint,
            System.IO.Pipes.PipeDirection.InOut, 1, System.IO.Pipes.PipeTransmissionMode.Byte,
            System.IO.Pipes.PipeOptions.Asynchronous);
        using System.IO.Pipes.NamedPipeClientStream client = new(".", endpoint,
            System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.Asynchronous);
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5));
        // The accept is started before the client connects, and each Read is started before the
        // matching Write. This way neither side waits on the other, and the 5-second timeout
        // bounds every step.
        Task accepting = server.WaitForConnectionAsync(timeout.Token);
        await client.ConnectAsync(timeout.Token);
        await accepting;
        Task<JsonObject> reading = TunnelWire.Read(server, timeout.Token);
        await TunnelWire.Write(client, new() { ["command"] = "status" }, timeout.Token);
        JsonObject request = await reading;
        Task<JsonObject> response = TunnelWire.Read(client, timeout.Token);
        await TunnelWire.Write(server, new() { ["ok"] = true, ["command"] = request["command"]!.GetValue<string>() }, timeout.Token);
        if ((await response)["ok"]?.GetValue<bool>() != true) throw new Exception();
        // The access section must contain "IU", the SDDL alias for interactive users, so a normal
        // desktop session can open the service pipe.
        if (!TunnelService.Security().GetSecurityDescriptorSddlForm(System.Security.AccessControl.AccessControlSections.Access).Contains("IU"))
            throw new Exception("Interactive users cannot reach service");
        Console.WriteLine("PASS bounded IPC framing, real named-pipe round trip, peer image lookup, service ACL and preference defaults/opt-outs; no TUN created");
        return 0;
    }
}
