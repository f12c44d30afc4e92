/*
 * Derives a flag, a label and a description from a profile's name and JSON config: the first
 * adjacent pair of regional-indicator runes in Name gives CountryCode, DisplayName drops every
 * such pair and falls back to Id, and Description reads the meta object.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FreeVpn {
internal sealed record Profile(string Id, string Name, JsonObject Config) {
    public string? CountryCode {
        get {
            Rune[] runes = [.. Name.EnumerateRunes()];
            for (int index = 0; index + 1 < runes.Length; index++) {
                // Letters map by offset from U+1F1E6, so U+1F1E9 followed by U+1F1EA gives "de".
                if (IsRegional(runes[index].Value) && IsRegional(runes[index + 1].Value))
                    return new string([(char)(runes[index].Value - 0x1F1E6 + 'a'), (char)(runes[index + 1].Value - 0x1F1E6 + 'a')]);
            }
            return null;
        }
    }
    private static bool IsRegional(int rune) => rune is >= 0x1F1E6 and <= 0x1F1FF;
    public string DisplayName {
        get {
            Rune[] runes = [.. Name.EnumerateRunes()];
            StringBuilder clean = new();
            for (int index = 0; index < runes.Length; index++) {
                // A lone indicator with no partner is kept as ordinary text.
                if (index + 1 < runes.Length && IsRegional(runes[index].Value) && IsRegional(runes[index + 1].Value)) {
                    index++;
                    continue;
                }
                clean.Append(runes[index].ToString());
            }
            // Runs of whitespace left where flags were removed collapse to one space.
            string text = Regex.Replace(clean.ToString(), @"\s+", " ").Trim();
            return text.Length == 0 ? Id : text;
        }
    }
    /// <summary>
    /// Keys match case-insensitively, and the first non-blank string is returned trimmed, else an
    /// empty string.
    /// </summary>
    public string Description => Config["meta"] is JsonObject m
        && m.Where(p => string.Equals(p.Key, "serverDescription", StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Value is JsonValue v && v.TryGetValue<string>(out string? value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null)
            .FirstOrDefault(text => text != null) is string found ? found : "";
    public override string ToString() => DisplayName;
}
}
