namespace FreeVpn;

internal enum VpnState { Disconnected, Connecting, Connected, Disconnecting }

internal enum NetworkMode {
    Unknown, Normal, Restricted, Offline,
    // A first Restricted sample is not yet trusted and reads as Unknown, which the automatic mode
    // treats as "decide automatically".
    Automatic = Unknown
}
