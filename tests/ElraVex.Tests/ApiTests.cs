/*
 * Runs the API stub as a child process and checks the client's whole exchange with it: a profiles
 * request carrying a fresh device key and nonce, the reply decoded with the pinned signing key
 * from settings, and the statistics records the stub prints. The stub's standard output is read
 * line by line, so its first line must announce that it is listening before any request goes out.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using FreeVpn;
using Xunit;

namespace ElraVex.Tests;

public class ApiTests {
    [Fact]
    public async Task StandInServesSignedProfilesAndCountsStatistics() {
        string folder = Path.Combine(AppContext.BaseDirectory, "api"), settingsFile = Path.Combine(AppContext.BaseDirectory, "settings.json");
        using Process api = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(folder, "api-stub.dll"), settingsFile, folder]) { RedirectStandardOutput = true })!;
        try {
            Assert.StartsWith("listening", await api.StandardOutput.ReadLineAsync());
            Settings settings = Settings.Load();
            var device = Sodium.KeyPair(null);
            string nonce = Envelopes.Nonce();
            using HttpClient http = new();
            using HttpResponseMessage response = await http.PostAsJsonAsync(settings.VPN_API_URL + "profiles", new { key = Convert.ToBase64String(device.Public), nonce });
            JsonObject envelope = JsonNode.Parse(await response.Content.ReadAsStringAsync())!.AsObject();
            List<Profile> profiles = ConfigRepository.Decode(envelope, device.Secret, nonce, settings.VPN_SIGNING_KEY);
            Assert.Contains(profiles, p => NetworkModeDetector.Automatic(p) && !NetworkModeDetector.Bypass(p));
            Assert.Contains(profiles, NetworkModeDetector.Bypass);
            Assert.All(profiles, p => Assert.Equal("127.0.0.1", EndpointProbe.Endpoint(p.Config).host));

            await ClientStatistics.Send(true, false, default);
            await ClientStatistics.Send(true, true, default);
            // Only one line is read after both sends, and it must be the stub's first statistics
            // record, with the current version code followed directly by connected true.
            string line = (await api.StandardOutput.ReadLineAsync())!;
            Assert.StartsWith("statistics #1", line);
            Assert.Contains($"\"version\":{ClientUpdate.CurrentCode},\"connected\":true", line);
        } finally { api.Kill(); }
    }
}
