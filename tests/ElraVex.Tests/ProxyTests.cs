using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using FreeVpn;
using Xunit;

namespace ElraVex.Tests;

/// <summary>Runs the Xray stand-in that the build places at runtime/xray/xray.exe.</summary>
public class ProxyTests {
    /// <summary>A loopback HTTP server answering every request with the given number of bytes.</summary>
    private static int Serve(int size, CancellationToken token) {
        // Port 0 lets the OS choose a free port, read back on return; cancelling the token stops
        // the listener, which ends the pending accept.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        token.Register(listener.Stop);
        _ = Task.Run(async () => {
            while (!token.IsCancellationRequested) {
                using TcpClient client = await listener.AcceptTcpClientAsync(token);
                NetworkStream stream = client.GetStream();
                byte[] buffer = new byte[4096];
                string head = "";
                while (!head.Contains("\r\n\r\n")) head += Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer, token));
                // Content-Length and Connection: close let the client read exactly size bytes,
                // after which the using disposes the connection before the next accept.
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {size}\r\nConnection: close\r\n\r\n" + new string('x', size)), token);
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static Profile Direct(string protocol) =>
        new("local", "", JsonNode.Parse($$$"""{"outbounds":[{"tag":"proxy","protocol":"{{{protocol}}}","settings":{"vnext":[{"address":"127.0.0.1","port":9}]}}]}""")!.AsObject());

    [Fact]
    public async Task LocalProxySessionFetchesThroughTheCore() {
        using CancellationTokenSource cancel = new(TimeSpan.FromSeconds(20));
        int port = Serve(300, cancel.Token);
        await using LocalProxySession session = await LocalProxySession.StartAsync(Direct("vless"), cancel.Token, new ClientSettings());
        using HttpClient http = session.Client();
        Assert.Equal(300, (await http.GetStringAsync($"http://127.0.0.1:{port}/", cancel.Token)).Length);
    }

    [Fact]
    public async Task PolicyDnsInboundResolvesThroughTheCore() {
        using CancellationTokenSource cancel = new(TimeSpan.FromSeconds(20));
        await using LocalProxySession session = await LocalProxySession.StartAsync(Direct("vless"), cancel.Token, new ClientSettings());
        using UdpClient udp = new();
        udp.Connect("127.0.0.2", session.Port);
        await udp.SendAsync(DirectNetwork.Query("localhost", 4661), cancel.Token);
        UdpReceiveResult reply = await udp.ReceiveAsync(cancel.Token);
        Assert.Contains(IPAddress.Loopback, DirectNetwork.Answers(reply.Buffer, 4661));
    }

    [Fact]
    public async Task MetricsThroughAuthenticatedProxyGiveTrafficRate() {
        using CancellationTokenSource cancel = new(TimeSpan.FromSeconds(20));
        int target = Serve(5000, cancel.Token), port;
        // Binding port 0 and disposing the listener yields a free port number for the core's
        // inbound.
        using (TcpListener free = new(IPAddress.Loopback, 0)) { free.Start(); port = ((IPEndPoint)free.LocalEndpoint).Port; }
        ProxyCredentials credentials = ProxyCredentials.New();
        // The --stats-fixture config.
        JsonObject config = VpnEngine.Prepare(JsonNode.Parse("""{"outbounds":[{"tag":"proxy","protocol":"vless","settings":{"vnext":[{"address":"127.0.0.1","port":23456,"users":[{"id":"11111111-1111-4111-8111-111111111111","encryption":"none"}]}]}}],"routing":{"rules":[]}}""")!.AsObject(), port, credentials);
        new VpnEngine().ConfigureStats(config);
        ProcessStartInfo start = new(Path.Combine(AppContext.BaseDirectory, "runtime", "xray", "xray.exe"), ["run", "-config", "stdin:"]) { RedirectStandardInput = true };
        using Process xray = Process.Start(start)!;
        try {
            await xray.StandardInput.WriteAsync(config.ToJsonString());
            // Closing stdin ends the config read from stdin:, so the core can start.
            xray.StandardInput.Close();
            using HttpClient http = new(new SocketsHttpHandler { Proxy = credentials.Proxy(port), UseProxy = true }) { Timeout = TimeSpan.FromSeconds(5) };
            TrafficCounter counter = new();
            HashSet<string> tags = ["proxy"];
            async Task<(long down, long up)> Sample() {
                JsonNode vars = JsonNode.Parse(await http.GetStringAsync("http://stats.ralrania.invalid/debug/vars", cancel.Token))!;
                return counter.Sample(vars["stats"]!["outbound"]!.AsObject(), tags);
            }
            // Retries 25 ms apart while the core starts; from attempt 80 the filter stops matching
            // and the error surfaces, about 2 seconds in all. A failed assertion is not an
            // HttpRequestException, so it ends the loop at once.
            for (int attempt = 0; ; attempt++) {
                try { Assert.Equal((0, 0), await Sample()); break; }
                catch (HttpRequestException) when (attempt < 80) { await Task.Delay(25); }
            }
            Assert.Equal(5000, (await http.GetStringAsync($"http://127.0.0.1:{target}/", cancel.Token)).Length);
            var rate = await Sample();
            // After the 5000-byte fetch through the proxy outbound, both directions must show
            // bytes.
            Assert.True(rate.down > 0 && rate.up > 0);

            using HttpClient stranger = new(new SocketsHttpHandler { Proxy = ProxyCredentials.New().Proxy(port), UseProxy = true });
            // Freshly generated credentials must be refused by the authenticated inbound.
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => stranger.GetStringAsync("http://stats.ralrania.invalid/debug/vars", cancel.Token));
        } finally { xray.Kill(); }
    }

    [Fact]
    public async Task CheckAllStopsSoonAfterCancellation() {
        Profile blocked = Direct("blackhole");
        List<string> reported = [];
        using CancellationTokenSource quick = new(TimeSpan.FromMilliseconds(100));
        Stopwatch timer = Stopwatch.StartNew();
        // Four blackhole profiles with a 100 ms token: the checks must throw a cancellation well
        // within 3 seconds and report no result.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ServerProbe.CheckAllAsync([blocked, blocked, blocked, blocked], (id, _) => reported.Add(id), quick.Token, "GET"));
        Assert.True(timer.Elapsed < TimeSpan.FromSeconds(3));
        Assert.Empty(reported);
    }
}
