using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FreeVpn;

internal static class DomainLists {
    /// <summary>
    /// Trims, lowercases and strips scheme, path, port, a leading "*." and a trailing dot; IDN names
    /// become punycode and duplicates collapse. An invalid name throws FormatException.
    /// </summary>
    internal static List<string> Normalize(IEnumerable<string> values) {
        List<string> result = [];
        foreach (string value in values.Select(v => v.Trim()).Where(v => v.Length > 0)) {
            string host = value.ToLowerInvariant();
            int scheme = host.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) host = host[(scheme + 3)..];
            host = host.Split('/', '?', '#')[0].Split(':')[0];
            if (host.StartsWith("*.")) host = host[2..];
            host = host.TrimEnd('.');
            try { host = new IdnMapping().GetAscii(host); } catch (ArgumentException) { host = ""; }
            if (!Regex.IsMatch(host, @"\A(?=.{1,253}\z)[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?(?:\.[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?)*\z"))
                throw new FormatException($"Неверный домен: {value}");
            if (!result.Contains(host)) result.Add(host);
        }
        return result;
    }

    internal static string Export(IEnumerable<string> vpn, IEnumerable<string> bypass) =>
        JsonSerializer.Serialize(new { vpn = Normalize(vpn), bypass = Normalize(bypass) }, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>
    /// Direct is the first list of Export (through the VPN), Proxy the second. A TXT file, one
    /// domain a line, fills Direct only.
    /// </summary>
    internal static (List<string> Direct, List<string> Proxy) Parse(string text) {
        if (!text.TrimStart().StartsWith('{')) return (Normalize(text.Split('\n')), []);
        JsonObject lists = JsonNode.Parse(text)!.AsObject();
        return (Normalize(Strings(lists["vpn"])), Normalize(Strings(lists["bypass"])));
    }

    private static IEnumerable<string> Strings(JsonNode? list) => list?.AsArray().Select(v => v!.GetValue<string>()) ?? [];
}
