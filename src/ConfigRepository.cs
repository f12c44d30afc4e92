using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace FreeVpn;

/// <summary>
/// Fetches the signed, sealed profile list for this device and keeps the last one as a cache.
/// </summary>
internal sealed class ConfigRepository : IDisposable {
    internal static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElraVex");
    private static string CacheFile => Path.Combine(DataDirectory, "profiles.sealed.json");
    private const string Protocol = "ralrania-profiles-v1";
    private readonly Settings settings = Settings.Load();
    private readonly byte[] secret, publicKey;

    /// <summary>
    /// The device key is made once and kept under DPAPI.
    /// </summary>
    public ConfigRepository() {
        string keyFile = Path.Combine(DataDirectory, "device-key.dpapi");
        Directory.CreateDirectory(DataDirectory);
        if (File.Exists(keyFile)) secret = OsProtection.Transform(File.ReadAllBytes(keyFile), false);
        else {
            secret = Sodium.KeyPair(null).Secret;
            File.WriteAllBytes(keyFile, OsProtection.Transform(secret, true));
        }
        publicKey = Sodium.KeyPair(secret).Public;
    }

    internal List<Profile> ReadCache() {
        if (!File.Exists(CacheFile)) return [];
        JsonObject cache = JsonNode.Parse(File.ReadAllText(CacheFile))!.AsObject();
        return Decode(cache["envelope"]!.AsObject(), secret, cache["nonce"]!.GetValue<string>(), settings.VPN_SIGNING_KEY);
    }

    internal async Task<List<Profile>> FetchAsync(CancellationToken token) {
        using HttpClient http = new(DirectNetwork.Handler()) { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 16 << 20 };
        return await FetchCoreAsync(http, token);
    }

    internal async Task<List<Profile>> FetchCoreAsync(HttpClient http, CancellationToken token) {
        string nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        using StringContent request = new(new JsonObject { ["key"] = Convert.ToBase64String(publicKey), ["nonce"] = nonce }.ToJsonString(), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await http.PostAsync(settings.VPN_API_URL + "profiles", request, token);
        response.EnsureSuccessStatusCode();
        JsonObject envelope = JsonNode.Parse(await response.Content.ReadAsStringAsync(token))!.AsObject();
        List<Profile> profiles = Decode(envelope, secret, nonce, settings.VPN_SIGNING_KEY);
        File.WriteAllText(CacheFile, new JsonObject { ["nonce"] = nonce, ["envelope"] = envelope }.ToJsonString());
        return profiles;
    }

    /// <summary>
    /// Direct first, then through each fallback profile's local proxy; the last failure is rethrown.
    /// </summary>
    internal async Task<List<Profile>> FetchWithFallbackAsync(List<Profile> fallbacks, CancellationToken token) {
        ExceptionDispatchInfo failure;
        try { return await FetchAsync(token); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception error) { failure = ExceptionDispatchInfo.Capture(error); }
        foreach (Profile profile in fallbacks) {
            try {
                await using LocalProxySession session = await LocalProxySession.StartAsync(profile, token);
                using HttpClient http = session.Client();
                return await FetchCoreAsync(http, token);
            } catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception error) { failure = ExceptionDispatchInfo.Capture(error); }
        }
        failure.Throw();
        throw new InvalidOperationException();
    }

    /// <summary>
    /// Checks the signature by the pinned key, opens the sealed box, then checks protocol and nonce.
    /// </summary>
    internal static List<Profile> Decode(JsonObject envelope, byte[] secret, string nonce, string pin) {
        byte[] ciphertext = Convert.FromBase64String(envelope["ciphertext"]!.GetValue<string>());
        byte[] signature = Convert.FromBase64String(envelope["signature"]!.GetValue<string>());
        if (!Sodium.Verify(signature, [.. Encoding.UTF8.GetBytes(Protocol + "\0"), .. ciphertext], Convert.FromBase64String(pin)))
            throw new CryptographicException("Bad profile signature");
        JsonObject document = JsonNode.Parse(Sodium.Open(ciphertext, secret))!.AsObject();
        if (document["protocol"]?.GetValue<string>() != Protocol || document["nonce"]?.GetValue<string>() != nonce)
            throw new CryptographicException("Stale or foreign profile list");
        return [.. document["profiles"]!.AsArray().Select(p => new Profile(p!["id"]!.GetValue<string>(), p["name"]!.GetValue<string>(), p["config"]!.DeepClone().AsObject()))];
    }

    public void Dispose() => CryptographicOperations.ZeroMemory(secret);
}

internal static class ClientStatistics {
    /// <summary>
    /// Posts the install id, version and state; failures other than the caller's cancellation are
    /// swallowed.
    /// </summary>
    internal static async Task Send(bool connected, bool enabled, CancellationToken token) {
        if (!enabled) return;
        try {
            string file = Path.Combine(ConfigRepository.DataDirectory, "install-id");
            if (!File.Exists(file)) {
                Directory.CreateDirectory(ConfigRepository.DataDirectory);
                File.WriteAllText(file, Guid.NewGuid().ToString("N"));
            }
            JsonObject body = new() { ["install"] = File.ReadAllText(file).Trim(), ["version"] = ClientUpdate.CurrentCode, ["connected"] = connected };
            using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(10) };
            using StringContent content = new(body.ToJsonString(), Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await http.PostAsync(Settings.Load().VPN_API_URL + "statistics", content, token);
        } catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch { }
    }
}
