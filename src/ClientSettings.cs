using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FreeVpn;

/// <summary>
/// The user's preferences, kept in preferences.json in the data directory.
/// </summary>
internal sealed class ClientSettings {
    public string PingMethod { get; set; } = "GET";
    public string DnsMode { get; set; } = "subscription";
    public List<string> DnsServers { get; set; } = [];
    public List<string> VpnDomains { get; set; } = [];
    public List<string> BypassDomains { get; set; } = [];
    public string AppMode { get; set; } = "all";
    public List<string> Apps { get; set; } = [];
    public string DefaultRoute { get; set; } = "subscription";
    public bool AutoMode { get; set; }
    public bool AutoPing { get; set; } = true;
    public bool PingOnResume { get; set; } = true;
    public bool ReconnectOnNetworkChange { get; set; } = true;
    public bool UsageStatistics { get; set; } = true;
    public bool AnimateBackground { get; set; } = true;

    /// <summary>
    /// The fields that shape the tunnel; a change means the connection has to be rebuilt.
    /// </summary>
    [JsonIgnore]
    public string PolicyKey => JsonSerializer.Serialize(new { DnsMode, DnsServers, VpnDomains, BypassDomains, AppMode, Apps, DefaultRoute });

    private static string FilePath => Path.Combine(ConfigRepository.DataDirectory, "preferences.json");

    /// <summary>
    /// A missing, unreadable or invalid file gives the defaults.
    /// </summary>
    internal static ClientSettings Load() {
        try {
            ClientSettings settings = JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(FilePath))!;
            settings.Validate();
            return settings;
        } catch { return new(); }
    }

    internal void Save() {
        Directory.CreateDirectory(ConfigRepository.DataDirectory);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }

    internal ClientSettings Copy() => JsonSerializer.Deserialize<ClientSettings>(JsonSerializer.Serialize(this))!;

    /// <summary>
    /// Throws FormatException with a message for the user; domain lists are normalised in place.
    /// </summary>
    internal void Validate() {
        if (PingMethod is not ("GET" or "HEAD" or "TCP" or "ICMP")) throw new FormatException("Неизвестный способ пинга");
        if (DnsMode is not ("subscription" or "custom")) throw new FormatException("Неизвестный режим DNS");
        if (AppMode is not ("all" or "include" or "exclude")) throw new FormatException("Неизвестный режим программ");
        if (DefaultRoute is not ("subscription" or "vpn" or "direct")) throw new FormatException("Неизвестный маршрут по умолчанию");
        if (DnsMode == "custom") {
            if (DnsServers.Count == 0) throw new FormatException("Укажите хотя бы один DNS-сервер");
            foreach (string server in DnsServers)
                if (!IPAddress.TryParse(server, out _) && !(Uri.TryCreate(server, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps
                    && uri.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6))
                    throw new FormatException($"DNS «{server}»: нужен IP-адрес или HTTPS-адрес с IP");
        }
        VpnDomains = DomainLists.Normalize(VpnDomains);
        BypassDomains = DomainLists.Normalize(BypassDomains);
    }
}
