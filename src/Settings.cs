namespace FreeVpn {
/// <summary>
/// Holds the API address and signing key as plain strings.
/// </summary>
internal sealed record Settings(string VPN_API_URL, string VPN_SIGNING_KEY) {
    /// <summary>
    /// Reads settings.json beside the exe.
    /// </summary>
    internal static Settings Load() => System.Text.Json.JsonSerializer.Deserialize<Settings>(
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")))!;
}
}
