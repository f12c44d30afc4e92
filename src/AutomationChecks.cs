/*
 * Runs self-checks over network-mode detection, proxy authentication, traffic sampling, server
 * probing and saved settings, and throws an Exception naming the first failed expectation. Run
 * prints PASS and returns 0 only if every check passes. The detectors, the traffic counter and the
 * fake HTTP handler keep state across calls, so each step relies on the observations, samples or
 * recorded requests that came before it.
 */
using System;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace FreeVpn;

static class AutomationChecks {
    internal static async Task<int> Run() {
        var detector = new NetworkModeDetector();
        var profiles = new System.Collections.Generic.List<Profile> { new("1", "Обычный", new()), new("2", "АВТО-ОБХОД", new()) };
        // A fresh detector with no observations must not show any bypass profile.
        if (detector.Visible(profiles).Any(NetworkModeDetector.Bypass)) throw new Exception("Unconfirmed bypass exposed");
        // Two (3, 0) observations followed by (0, 0) must leave the detector Restricted, showing
        // only bypass profiles.
        detector.Observe(new("a", 3, 0)); detector.Observe(new("a", 3, 0)); detector.Observe(new("a", 0, 0));
        if (detector.Mode != NetworkMode.Restricted || detector.Visible(profiles).Any(p => !NetworkModeDetector.Bypass(p))) throw new Exception("Restricted network lost after failed Internet probes");
        // A single (3, 2) observation must then return it to Normal and hide bypass profiles
        // again.
        detector.Observe(new("a", 3, 2));
        if (detector.Mode != NetworkMode.Normal || detector.Visible(profiles).Any(NetworkModeDetector.Bypass)) throw new Exception("Normal network retains bypass");

        var credentials = ProxyCredentials.New();
        var prepared = VpnEngine.Prepare(new() { ["outbounds"] = new System.Text.Json.Nodes.JsonArray() }, 12345, credentials);
        // The inbound must use password auth, the bridge outbound must carry the same user, and
        // two New() calls must not produce equal credentials.
        if (prepared["inbounds"]![0]!["settings"]!["auth"]!.GetValue<string>() != "password" || VpnEngine.Bridge(12345, credentials)["outbounds"]![0]!["username"]!.GetValue<string>() != credentials.User || credentials == ProxyCredentials.New()) throw new Exception("Proxy authentication missing");

        var counter = new TrafficCounter();
        var proxies = new System.Collections.Generic.HashSet<string> { "proxy" };
        // Only "proxy" is in the proxy set, so the large "direct" totals must never reach a
        // sample.
        var stats = System.Text.Json.Nodes.JsonNode.Parse("{\"proxy\":{\"downlink\":1000,\"uplink\":2000},\"direct\":{\"downlink\":999999,\"uplink\":999999}}")!.AsObject();
        // The first sample has no earlier totals to compare with, so it must report zero.
        var sample = counter.Sample(stats, proxies);
        if (sample.down != 0 || sample.up != 0) throw new Exception("Initial sample must be baseline");
        System.Threading.Thread.Sleep(20);
        sample = counter.Sample(stats, proxies);
        if (sample.down != 0 || sample.up != 0) throw new Exception("Idle traffic invented");
        // Raising proxy downlink from 1000 to 2000 must yield a positive down value.
        stats["proxy"]!["downlink"] = 2000L;
        System.Threading.Thread.Sleep(20);
        if (counter.Sample(stats, proxies).down <= 0) throw new Exception("Real traffic not counted");
        // A drop to 0 acts like a counter reset, and the sample must be zero rather than a jump.
        stats["proxy"]!["downlink"] = 0L;
        sample = counter.Sample(stats, proxies);
        if (sample.down != 0 || sample.up != 0) throw new Exception("Counter reset spike");

        using var handler = new Responses();
        using var http = new System.Net.Http.HttpClient(handler);
        // The handler fails the first request, so a non-negative result needs a retry against a
        // second host: exactly two hosts, both distinct.
        if (await ServerProbe.MeasureAsync(http, "GET", default) < 0 || handler.Hosts.Count != 2 || handler.Hosts.Distinct().Count() != 2) throw new Exception("GET fallback failed");
        handler.Hosts.Clear(); handler.Methods.Clear();
        // Hosts was just cleared, so the first HEAD request fails again, and the retry must still
        // use HEAD.
        if (await ServerProbe.MeasureAsync(http, "HEAD", default) < 0 || handler.Methods.Any(m => m != System.Net.Http.HttpMethod.Head)) throw new Exception("HEAD fallback failed");
        handler.FailAll = true;
        if (await ServerProbe.MeasureAsync(http, "GET", default) != -1) throw new Exception("Unreachable endpoints accepted");
        using var cts = new System.Threading.CancellationTokenSource();
        cts.Cancel();
        var cancelled = false;
        // The handler throws on a cancelled token, and MeasureAsync must let
        // OperationCanceledException escape instead of returning a value.
        try { await ServerProbe.MeasureAsync(http, "GET", cts.Token); }
        catch (OperationCanceledException) { cancelled = true; }
        if (!cancelled) throw new Exception("Cancellation ignored");

        var original = new ClientSettings { AutoMode = true, AutoPing = true };
        var copy = original.Copy();
        if (!copy.AutoMode || !copy.AutoPing) throw new Exception("Automation preferences lost");
        Profile localProfile = new Profile("1", "Локация АВТО", new()), bypassProfile = new Profile("2", "АВТО-ОБХОД", new()), regularProfile = new Profile("3", "Финляндия #1", new());
        if (!NetworkModeDetector.Automatic(localProfile) || !NetworkModeDetector.Automatic(bypassProfile) || NetworkModeDetector.Automatic(regularProfile)) throw new Exception("Mode classification failed");
        var automaticDetector = new NetworkModeDetector();
        // A (3, 3) observation must leave only the local automatic profile visible, and two later
        // (3, 0) observations only the bypass one.
        automaticDetector.Observe(new("test", 3, 3));
        if (!Object.ReferenceEquals(automaticDetector.Visible(new() { localProfile, bypassProfile }).Single(), localProfile)) throw new Exception("Normal group failed");
        automaticDetector.Observe(new("test", 3, 0)); automaticDetector.Observe(new("test", 3, 0));
        if (!Object.ReferenceEquals(automaticDetector.Visible(new() { localProfile, bypassProfile }).Single(), bypassProfile)) throw new Exception("Restricted group failed");
        Console.WriteLine("PASS GET/HEAD endpoint fallback, success 200, failure, cancellation, saved automation and automatic server groups");
        return 0;
    }
    /// <summary>
    /// Fake transport that records each request's method and host and picks the status from FailAll
    /// and the request count.
    /// </summary>
    private sealed class Responses : System.Net.Http.HttpMessageHandler {
        internal bool FailAll;
        internal readonly System.Collections.Generic.List<System.Net.Http.HttpMethod> Methods = new();
        internal readonly System.Collections.Generic.List<string> Hosts = new();
        protected override Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage request, System.Threading.CancellationToken token) {
            token.ThrowIfCancellationRequested();
            Methods.Add(request.Method);
            Hosts.Add(request.RequestUri!.Host);
            // Hosts.Count is 1 right after the add only for the first request since the last
            // Clear, so that request gets 503 and later ones get 200 unless FailAll is set.
            return Task.FromResult(new System.Net.Http.HttpResponseMessage(FailAll || Hosts.Count == 1 ? System.Net.HttpStatusCode.ServiceUnavailable : System.Net.HttpStatusCode.OK));
        }
    }
}
