/*
 * Runs one VPN connection. ConnectAsync turns the profile's Xray config into one with an
 * authenticated loopback SOCKS inbound on a free port, stats and a bound outbound interface, feeds
 * it to an xray.exe child process over stdin and waits for the port. It then asks the tunnel
 * service over a named pipe to start the Bridge config, which routes system traffic from a TUN
 * device into that port. The gate lets one connect or disconnect run at a time, each state change
 * raises Changed, and StopAsync undoes whatever part exists, bridge first.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace FreeVpn;

/// <summary>
/// One connection: Xray as an authenticated local SOCKS proxy, and the tunnel service's bridge that
/// sends the system's traffic into it.
/// </summary>
internal sealed class VpnEngine {
    /// <summary>
    /// Serializes ConnectAsync and DisconnectAsync; since ConnectAsync holds it to the end, a
    /// disconnect never sees the Connecting state. TrafficAsync and HealthyAsync do not take it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Tags of outbounds that carry proxied traffic, rebuilt by each ConfigureStats call and handed
    /// to the counter when sampling.
    /// </summary>
    private readonly HashSet<string> proxyTags = [];
    private TrafficCounter counter = new();
    private Process? xray;
    private ProxyCredentials? credentials;
    private int port;
    /// <summary>
    /// Set before the start request is sent, so a start that fails midway is still followed by a
    /// stop request.
    /// </summary>
    private bool bridged;

    internal ClientSettings Settings { get; set; } = new();
    internal VpnState State { get; private set; }
    internal bool Active => State == VpnState.Connected;
    internal bool Busy => State is VpnState.Connecting or VpnState.Disconnecting;
    internal bool InternetAvailable { get; private set; }
    internal DateTime? ConnectedAt { get; private set; }
    internal string? Error { get; private set; }
    internal event Action? Changed;

    /// <summary>
    /// Copies the profile's config without its meta and gives it one local SOCKS inbound; the
    /// outbounds stay as they are.
    /// </summary>
    internal static JsonObject Prepare(JsonObject config, int port, ProxyCredentials? credentials = null) {
        // Works on a deep copy, so the profile's own config is never changed; the new inbounds
        // array replaces any the profile had.
        JsonObject prepared = config.DeepClone().AsObject();
        prepared.Remove("meta");
        // Listens only on loopback; without credentials the inbound takes no authentication, and
        // routeOnly keeps sniffed domains for routing without rewriting the destination.
        prepared["inbounds"] = new JsonArray(new JsonObject {
            ["tag"] = "socks-in", ["listen"] = "127.0.0.1", ["port"] = port, ["protocol"] = "socks",
            ["settings"] = credentials?.SocksSettings() ?? new JsonObject { ["auth"] = "noauth", ["udp"] = true },
            ["sniffing"] = new JsonObject { ["enabled"] = true, ["destOverride"] = new JsonArray("http", "tls"), ["routeOnly"] = true }
        });
        return prepared;
    }

    /// <summary>
    /// The sing-box config: a TUN inbound whose traffic goes to the local SOCKS proxy, except the
    /// client's and Xray's own.
    /// </summary>
    internal static JsonObject Bridge(int port, ProxyCredentials? credentials = null) {
        JsonObject proxy = new() { ["type"] = "socks", ["tag"] = "proxy", ["server"] = "127.0.0.1", ["server_port"] = port, ["version"] = "5" };
        if (credentials is not null) { proxy["username"] = credentials.User; proxy["password"] = credentials.Password; }
        // All TUN traffic goes to the proxy outbound by default; the process rule sends the listed
        // processes direct, otherwise Xray's own connections to its server would be captured by
        // the TUN and looped back into it.
        return new JsonObject {
            ["log"] = new JsonObject { ["level"] = "warn" },
            ["inbounds"] = new JsonArray(new JsonObject {
                ["type"] = "tun", ["tag"] = "tun-in", ["interface_name"] = "ElraVex", ["address"] = new JsonArray("172.19.0.1/30"),
                ["auto_route"] = true, ["strict_route"] = true
            }),
            ["outbounds"] = new JsonArray(proxy, new JsonObject { ["type"] = "direct", ["tag"] = "direct" }),
            ["route"] = new JsonObject {
                ["auto_detect_interface"] = true, ["final"] = "proxy",
                ["rules"] = new JsonArray(new JsonObject { ["process_name"] = new JsonArray("ElraVex.exe", "xray.exe"), ["outbound"] = "direct" })
            }
        };
    }

    /// <summary>
    /// Turns on Xray's outbound counters and its metrics endpoint, reached as stats.ralrania.invalid.
    /// </summary>
    internal void ConfigureStats(JsonObject config) {
        // An empty stats object plus the two policy flags makes Xray count bytes per outbound; the
        // metrics object exposes them over HTTP under its tag.
        config["stats"] = new JsonObject();
        JsonNode system = (config["policy"] ??= new JsonObject())["system"] ??= new JsonObject();
        system["statsOutboundUplink"] = true;
        system["statsOutboundDownlink"] = true;
        config["metrics"] = new JsonObject { ["tag"] = "metrics" };
        // Inserted first so no profile rule can claim the stats host before it; a request for that
        // host through the SOCKS inbound reaches the metrics endpoint.
        ClientPolicy.Rules(config).Insert(0, new JsonObject { ["type"] = "field", ["domain"] = new JsonArray("full:stats.ralrania.invalid"), ["outboundTag"] = "metrics" });
        // Example: outbounds vless tagged proxy, freedom tagged direct and an untagged vmess leave
        // only proxy in the set.
        proxyTags.Clear();
        foreach (JsonObject outbound in (config["outbounds"] ?? new JsonArray()).AsArray().OfType<JsonObject>())
            if (outbound["protocol"]?.GetValue<string>() is not ("freedom" or "blackhole" or "dns") && outbound["tag"]?.GetValue<string>() is string tag)
                proxyTags.Add(tag);
    }

    /// <summary>
    /// Never throws: a failure cleans up, sets Error and ends Disconnected.
    /// </summary>
    internal async Task ConnectAsync(Profile profile) {
        await gate.WaitAsync();
        try {
            Error = null;
            Set(VpnState.Connecting);
            try {
                credentials = ProxyCredentials.New();
                counter = new();
                // Port 0 lets the OS pick a free loopback port; the listener is closed again
                // before Xray binds it.
                using (TcpListener listener = new(IPAddress.Loopback, 0)) { listener.Start(); port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); }
                JsonObject config = ClientPolicy.Apply(Prepare(profile.Config, port, credentials), Settings, port);
                ConfigureStats(config);
                await DirectNetwork.Bootstrap(config, CancellationToken.None);
                string outboundInterface = DirectNetwork.InterfaceName();
                // Every outbound except blackhole gets sockopt.interface set, creating
                // streamSettings and sockopt when absent, binding Xray's traffic to the interface
                // DirectNetwork reports.
                foreach (JsonObject outbound in config["outbounds"]!.AsArray().OfType<JsonObject>().Where(o => o["protocol"]?.GetValue<string>() != "blackhole"))
                    ((outbound["streamSettings"] ??= new JsonObject())["sockopt"] ??= new JsonObject())["interface"] = outboundInterface;
                string executable = Path.Combine(AppContext.BaseDirectory, "runtime", "xray", "xray.exe");
                ProcessStartInfo start = new(executable) {
                    UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(executable),
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardInputEncoding = new UTF8Encoding(false),
                    ArgumentList = { "run", "-config", "stdin:" }
                };
                start.Environment["XRAY_LOCATION_ASSET"] = start.WorkingDirectory;
                xray = Process.Start(start) ?? throw new IOException("Xray did not start");
                ProcessLifetime.Attach(xray);
                // Both redirected streams are read and discarded, so a full output pipe cannot
                // stall Xray.
                xray.OutputDataReceived += delegate { };
                xray.ErrorDataReceived += delegate { };
                xray.BeginOutputReadLine();
                xray.BeginErrorReadLine();
                // The config goes in through stdin, as the stdin: argument asks; closing the
                // stream marks its end so Xray can load it.
                await xray.StandardInput.WriteAsync(config.ToJsonString());
                xray.StandardInput.Close();
                // Polls the port up to 80 times 25 ms apart, about 2 seconds plus connect time,
                // and gives up early if Xray exits.
                for (int attempt = 0; ; attempt++) {
                    if (xray.HasExited || attempt == 80) throw new IOException("Xray did not open its port");
                    try { using TcpClient probe = new(); await probe.ConnectAsync(IPAddress.Loopback, port); break; }
                    catch (SocketException) { await Task.Delay(25); }
                }
                bridged = true;
                JsonObject reply = await Tunnel(new JsonObject { ["command"] = "start", ["config"] = ClientPolicy.Bridge(Bridge(port, credentials), Settings, port) });
                // A reply whose ok is missing or false becomes an IOException carrying the
                // service's error text.
                if (reply["ok"]?.GetValue<bool>() != true) throw new IOException(reply["error"]?.GetValue<string>());
                ConnectedAt = DateTime.UtcNow;
                InternetAvailable = true;
                Set(VpnState.Connected);
            } catch {
                await StopAsync();
                Error = "Не удалось подключиться. Проверьте сеть и службу ElraVex.";
                Set(VpnState.Disconnected);
            }
        } finally { gate.Release(); }
    }

    internal async Task DisconnectAsync() {
        await gate.WaitAsync();
        try {
            if (State == VpnState.Disconnected) return;
            Set(VpnState.Disconnecting);
            await StopAsync();
            Set(VpnState.Disconnected);
        } finally { gate.Release(); }
    }

    internal async Task<(long, long)> TrafficAsync(CancellationToken token) {
        if (State != VpnState.Connected) return (0, 0);
        try {
            using HttpClient http = Client();
            JsonNode? vars = JsonNode.Parse(await http.GetStringAsync("http://stats.ralrania.invalid/debug/vars", token));
            // A reply without stats.outbound gives zeros; only cancellation by the caller's token
            // propagates, while timeouts and other failures also give zeros.
            return vars?["stats"]?["outbound"] is JsonObject stats ? counter.Sample(stats, proxyTags) : (0, 0);
        } catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch { return (0, 0); }
    }

    internal async Task<bool> HealthyAsync(CancellationToken token) {
        if (State != VpnState.Connected) return false;
        using HttpClient http = Client();
        return await ServerProbe.MeasureAsync(http, "GET", token) >= 0;
    }

    internal void ReportInternet(bool available) {
        if (InternetAvailable == available) return;
        InternetAvailable = available;
        Changed?.Invoke();
    }

    private void Set(VpnState state) {
        State = state;
        Changed?.Invoke();
    }

    /// <summary>
    /// Valid only after a connect has set credentials, so callers check State first; redirects are
    /// off and each request times out after 8 seconds.
    /// </summary>
    private HttpClient Client() => new(new SocketsHttpHandler { Proxy = credentials!.Proxy(port), UseProxy = true, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(8) };

    private async Task StopAsync() {
        // Failures in either step are ignored so cleanup always reaches the end; Kill(true) also
        // ends Xray's child processes, and the wait is capped at 4 seconds.
        if (bridged) {
            try { await Tunnel(new JsonObject { ["command"] = "stop" }); } catch { }
            bridged = false;
        }
        if (xray is not null) {
            try { xray.Kill(true); await xray.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(4)); } catch { }
            xray.Dispose();
            xray = null;
        }
        ConnectedAt = null;
        InternetAvailable = false;
    }

    /// <summary>
    /// One request to the tunnel service; the pipe's server must be the registered service process.
    /// </summary>
    private static async Task<JsonObject> Tunnel(JsonObject request) {
        using NamedPipeClientStream pipe = new(".", TunnelService.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(15));
        // One 15-second budget covers connecting, writing and reading.
        await pipe.ConnectAsync(timeout.Token);
        uint service = TunnelPeer.ServicePid(TunnelService.Name);
        // The pipe's server process id must equal that of the registered service; a service id of
        // 0 also fails.
        if (service == 0 || TunnelPeer.ServerProcessId(pipe) != service) throw new IOException("Tunnel service identity mismatch");
        await TunnelWire.Write(pipe, request, timeout.Token);
        return await TunnelWire.Read(pipe, timeout.Token);
    }
}
