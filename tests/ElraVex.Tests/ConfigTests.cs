/*
 * Checks, in memory and with no process started, the JSON built for the proxy core and for the
 * app-routing bridge. Prepare gives a profile one local inbound, Apply adds the user's DNS, domain
 * and default-route choices, Bridge builds the config that feeds traffic into that inbound, and
 * ConfigureStats adds the metrics route.
 */
using System.Text.Json.Nodes;
using FreeVpn;
using Xunit;

namespace ElraVex.Tests;

public class ConfigTests {
    /// <summary>
    /// Parsed anew on each call, so a prepared config can be compared with an untouched copy even
    /// if Prepare changes the object it is given.
    /// </summary>
    private static JsonObject Upstream() => JsonNode.Parse("""
        {"meta":{"serverDescription":"x"},"dns":{"servers":["9.9.9.9"]},"routing":{"rules":[{"type":"field","ip":["geoip:private"],"outboundTag":"block"}]},
         "outbounds":[{"tag":"proxy","protocol":"vless","settings":{"vnext":[{"address":"127.0.0.1","port":443}]}},{"tag":"block","protocol":"blackhole"}]}
        """)!.AsObject();

    [Fact]
    public void PrepareKeepsOutboundsAndAddsOneAuthenticatedInbound() {
        ProxyCredentials credentials = ProxyCredentials.New();
        JsonObject prepared = VpnEngine.Prepare(Upstream(), 23456, credentials);
        Assert.False(prepared.ContainsKey("meta"));
        Assert.True(JsonNode.DeepEquals(Upstream()["outbounds"], prepared["outbounds"]));
        // Exactly one inbound is expected; with credentials it listens on loopback at the given
        // port and carries their password, and without them its auth is noauth.
        JsonNode inbound = prepared["inbounds"]!.AsArray().Single()!;
        Assert.Equal((23456, "127.0.0.1"), (inbound["port"]!.GetValue<int>(), inbound["listen"]!.GetValue<string>()));
        Assert.Equal(credentials.Password, inbound["settings"]!["accounts"]![0]!["pass"]!.GetValue<string>());
        Assert.Equal("noauth", VpnEngine.Prepare(Upstream(), 1)["inbounds"]![0]!["settings"]!["auth"]!.GetValue<string>());
    }

    [Fact]
    public void PolicyRoutesDomainsDnsAndApps() {
        // The settings of --policy-fixture, on a profile whose outbound is a freedom tagged proxy.
        ClientSettings settings = new() {
            DnsMode = "custom", DnsServers = ["https://1.1.1.1/dns-query"], VpnDomains = ["example.com"],
            BypassDomains = ["news.example.com"], AppMode = "exclude", Apps = ["chrome.exe", @"C:\Apps\game.exe"], DefaultRoute = "direct"
        };
        JsonObject cached = JsonNode.Parse("""{"outbounds":[{"tag":"proxy","protocol":"freedom","settings":{}}],"dns":{"servers":["9.9.9.9"]},"routing":{"rules":[]}}""")!.AsObject();
        JsonObject xray = ClientPolicy.Apply(VpnEngine.Prepare(cached, 20808), settings, 20808);
        Assert.Equal("https://1.1.1.1/dns-query", xray["dns"]!["servers"]!.AsArray().Single()!.GetValue<string>());
        JsonNode dnsInbound = xray["inbounds"]!.AsArray().Single(i => i!["tag"]!.GetValue<string>() == "dns-in")!;
        Assert.Equal(("127.0.0.2", 20808), (dnsInbound["listen"]!.GetValue<string>(), dnsInbound["port"]!.GetValue<int>()));
        // Each rule is reduced to its first domain, else its network, else the word dns, so the
        // DNS rule, which has neither field, reads as dns.
        var rules = xray["routing"]!["rules"]!.AsArray().Select(r => (r!["domain"]?[0]?.GetValue<string>() ?? r["network"]?.GetValue<string>() ?? "dns", r["outboundTag"]!.GetValue<string>()));
        // The core takes the first matching rule, so the bypassed subdomain must come before
        // example.com, which would also match it, and the catch-all tcp,udp rule comes last and
        // follows DefaultRoute.
        Assert.Equal([("dns", "dns-out"), ("domain:news.example.com", "direct"), ("domain:example.com", "proxy"), ("tcp,udp", "direct")], rules);
        Assert.Contains(xray["outbounds"]!.AsArray(), o => o!["tag"]!.GetValue<string>() == "direct" && o["protocol"]!.GetValue<string>() == "freedom");

        ProxyCredentials credentials = ProxyCredentials.New();
        JsonObject bridge = ClientPolicy.Bridge(VpnEngine.Bridge(20808, credentials), settings, 20808);
        Assert.Equal(("127.0.0.2", 20808), (bridge["dns"]!["servers"]![0]!["server"]!.GetValue<string>(), bridge["dns"]!["servers"]![0]!["server_port"]!.GetValue<int>()));
        JsonNode socks = bridge["outbounds"]![0]!;
        Assert.Equal((20808, credentials.User, credentials.Password), (socks["server_port"]!.GetValue<int>(), socks["username"]!.GetValue<string>(), socks["password"]!.GetValue<string>()));
        JsonArray routes = bridge["route"]!["rules"]!.AsArray();
        Assert.Equal("hijack-dns", routes[0]!["action"]!.GetValue<string>());
        // In exclude mode the listed apps go direct, a bare file name matched by process_name and
        // a full path by process_path, while the rest falls to the final proxy.
        Assert.Contains(routes, r => r!["process_name"]?.ToJsonString() == """["chrome.exe"]""" && r["outbound"]!.GetValue<string>() == "direct");
        Assert.Contains(routes, r => r!["process_path"]?[0]?.GetValue<string>() == @"C:\Apps\game.exe");
        Assert.Equal("proxy", bridge["route"]!["final"]!.GetValue<string>());

        settings.AppMode = "include";
        // Include mode flips the final route to direct; without credentials the SOCKS outbound has
        // no username.
        Assert.Equal("direct", ClientPolicy.Bridge(VpnEngine.Bridge(20808), settings, 20808)["route"]!["final"]!.GetValue<string>());
        Assert.False(VpnEngine.Bridge(20808)["outbounds"]![0]!.AsObject().ContainsKey("username"));
    }

    [Fact]
    public void SubscriptionPolicyKeepsProfileDns() {
        // With default settings the profile's DNS stays, its single routing rule grows to exactly
        // two, and no direct outbound is added.
        JsonObject xray = ClientPolicy.Apply(VpnEngine.Prepare(Upstream(), 1080), new ClientSettings(), 1080);
        Assert.Equal("9.9.9.9", xray["dns"]!["servers"]![0]!.GetValue<string>());
        Assert.Equal(2, xray["routing"]!["rules"]!.AsArray().Count);
        Assert.DoesNotContain(xray["outbounds"]!.AsArray(), o => o!["tag"]!.GetValue<string>() == "direct");
    }

    [Fact]
    public void StatsRouteMetricsFirstAndCountProxyOutbounds() {
        JsonObject config = VpnEngine.Prepare(Upstream(), 23455, ProxyCredentials.New());
        new VpnEngine().ConfigureStats(config);
        // The metrics rule must be first because the core applies the first match, so the
        // profile's own rules never catch the stats host.
        JsonNode first = config["routing"]!["rules"]![0]!;
        Assert.Equal(("full:stats.ralrania.invalid", "metrics"), (first["domain"]![0]!.GetValue<string>(), first["outboundTag"]!.GetValue<string>()));
        Assert.Equal("metrics", config["metrics"]!["tag"]!.GetValue<string>());
        Assert.True(config["policy"]!["system"]!["statsOutboundDownlink"]!.GetValue<bool>());
    }
}
