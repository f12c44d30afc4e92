namespace FreeVpn {
/// <summary>
/// Holds the API address and signing key as plain strings.
/// </summary>
internal sealed record Settings(string VPN_API_URL, string VPN_SIGNING_KEY);
}
