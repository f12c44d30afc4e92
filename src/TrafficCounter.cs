using System.Diagnostics;
using System.Text.Json.Nodes;

namespace FreeVpn;

/// <summary>
/// Turns Xray's cumulative outbound byte counters into bytes per second.
/// </summary>
internal sealed class TrafficCounter {
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private (long Down, long Up, TimeSpan At)? last;

    /// <summary>
    /// The first sample is a baseline; a counter that went down was reset and starts a new one.
    /// </summary>
    internal (long down, long up) Sample(JsonObject outboundStats, HashSet<string> proxyTags) {
        long down = 0, up = 0;
        foreach (var (tag, value) in outboundStats.Where(p => proxyTags.Contains(p.Key))) {
            down += value?["downlink"]?.GetValue<long>() ?? 0;
            up += value?["uplink"]?.GetValue<long>() ?? 0;
        }
        var previous = last;
        TimeSpan now = clock.Elapsed;
        last = (down, up, now);
        if (previous is not { } before || down < before.Down || up < before.Up) return (0, 0);
        double seconds = (now - before.At).TotalSeconds;
        return seconds <= 0 ? (0, 0) : ((long)((down - before.Down) / seconds), (long)((up - before.Up) / seconds));
    }
}
