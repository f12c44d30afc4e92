using System.Text.Json.Nodes;

namespace FreeVpn;

/// <summary>
/// Applies the user's DNS, domain, default-route and program rules to the Xray and bridge configs.
/// </summary>
internal static class ClientPolicy {
    internal static JsonObject Apply(JsonObject config, ClientSettings settings, int port) {
        JsonObject result = config.DeepClone().AsObject();
        JsonArray outbounds = (result["outbounds"] ??= new JsonArray()).AsArray();
        string proxy = ProxyTag(outbounds);
        if (settings.DnsMode == "custom")
            (result["dns"] ??= new JsonObject())["servers"] = new JsonArray([.. settings.DnsServers.Select(server => JsonValue.Create(server))]);
        // The bridge sends every DNS query to this inbound, so Xray's own DNS answers them.
        (result["inbounds"] ??= new JsonArray()).AsArray().Add(new JsonObject {
            ["tag"] = "dns-in", ["listen"] = "127.0.0.2", ["port"] = port, ["protocol"] = "dokodemo-door",
            ["settings"] = new JsonObject { ["address"] = "1.1.1.1", ["port"] = 53, ["network"] = "udp" }
        });
        outbounds.Add(new JsonObject { ["tag"] = "dns-out", ["protocol"] = "dns" });
        List<JsonObject> first = [new() { ["type"] = "field", ["inboundTag"] = new JsonArray("dns-in"), ["outboundTag"] = "dns-out" }];
        // More labels is more specific, so news.example.com is matched before example.com.
        var domains = settings.VpnDomains.Select(domain => (domain, proxy)).Concat(settings.BypassDomains.Select(domain => (domain, "direct")));
        foreach (var (domain, tag) in domains.OrderByDescending(rule => rule.domain.Count(c => c == '.')))
            first.Add(new JsonObject { ["type"] = "field", ["domain"] = new JsonArray("domain:" + domain), ["outboundTag"] = tag });
        JsonArray rules = Rules(result);
        for (int index = 0; index < first.Count; index++) rules.Insert(index, first[index]);
        if (settings.DefaultRoute is "vpn" or "direct")
            rules.Add(new JsonObject { ["type"] = "field", ["network"] = "tcp,udp", ["outboundTag"] = settings.DefaultRoute == "vpn" ? proxy : "direct" });
        if ((settings.BypassDomains.Count > 0 || settings.DefaultRoute == "direct") && !outbounds.Any(o => o?["tag"]?.GetValue<string>() == "direct"))
            outbounds.Add(new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" });
        return result;
    }

    internal static JsonObject Bridge(JsonObject bridge, ClientSettings settings, int port) {
        JsonObject result = bridge.DeepClone().AsObject();
        result["dns"] = new JsonObject {
            ["servers"] = new JsonArray(new JsonObject { ["type"] = "udp", ["tag"] = "policy", ["server"] = "127.0.0.2", ["server_port"] = port }),
            ["final"] = "policy"
        };
        JsonObject route = (result["route"] ??= new JsonObject()).AsObject();
        JsonArray rules = (route["rules"] ??= new JsonArray()).AsArray();
        rules.Insert(0, new JsonObject { ["port"] = 53, ["action"] = "hijack-dns" });
        if (settings.AppMode is "include" or "exclude") {
            string outbound = settings.AppMode == "include" ? "proxy" : "direct";
            // A full path matches process_path, a bare name process_name; sing-box ANDs the two, so
            // each gets its own rule.
            foreach (var group in settings.Apps.GroupBy(app => app.Contains('\\') || app.Contains('/') ? "process_path" : "process_name"))
                rules.Add(new JsonObject { [group.Key] = new JsonArray([.. group.Select(app => JsonValue.Create(app))]), ["outbound"] = outbound });
            if (settings.AppMode == "include") route["final"] = "direct";
        }
        return result;
    }

    internal static JsonArray Rules(JsonObject config) =>
        ((config["routing"] ??= new JsonObject())["rules"] ??= new JsonArray()).AsArray();

    /// <summary>
    /// The first outbound that is not freedom, blackhole or dns, else the first; it gets the tag
    /// "proxy" when it has none.
    /// </summary>
    private static string ProxyTag(JsonArray outbounds) {
        JsonObject? proxy = outbounds.OfType<JsonObject>().FirstOrDefault(o => o["protocol"]?.GetValue<string>() is not ("freedom" or "blackhole" or "dns"))
            ?? outbounds.FirstOrDefault() as JsonObject;
        return proxy is null ? "proxy" : (proxy["tag"] ??= "proxy").GetValue<string>();
    }
}
