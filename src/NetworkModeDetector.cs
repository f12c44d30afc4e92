/*
 * Classifies the current network by probing two groups of hosts directly, then smooths those
 * samples into a mode that decides which profiles are listed. Check counts successful probes per
 * group into a NetworkSample, Observe folds samples into state that resets when the network key
 * changes, and Visible filters profiles by the resulting mode.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Drawing.Imaging;
using Microsoft.Win32;

namespace FreeVpn;

internal sealed record NetworkSample(string Network, int Allowed, int External)
{
    /// <summary>
    /// External 2 or more always means Normal; for example Allowed 3 with External 0 gives
    /// Restricted, while Allowed 1 with External 1 gives Unknown.
    /// </summary>
    internal NetworkMode Mode => External >= 2 ? NetworkMode.Normal : Allowed >= 2 && External == 0 ? NetworkMode.Restricted : Allowed == 0 && External == 0 ? NetworkMode.Offline : NetworkMode.Unknown;
}

internal sealed class NetworkModeDetector
{
    string network = "";
    int confirmations;
    internal NetworkMode Mode { get; private set; } = NetworkMode.Unknown;
    internal void ConfirmNormal() { Mode = NetworkMode.Normal; confirmations = 0; }
    internal NetworkMode Observe(NetworkSample sample)
    {
        if (network != sample.Network) { network = sample.Network; confirmations = 0; Mode = NetworkMode.Unknown; }
        // Once Restricted, Offline or Unknown samples keep that mode, so a brief outage does not
        // change the profile list.
        if (Mode == NetworkMode.Restricted && sample.Mode is NetworkMode.Offline or NetworkMode.Unknown) return Mode;
        // Restricted needs two restricted samples in a row on the same network; the first only
        // yields Unknown, and any other sample resets the count.
        if (sample.Mode == NetworkMode.Restricted) { confirmations++; Mode = confirmations >= 2 ? NetworkMode.Restricted : NetworkMode.Unknown; }
        else { confirmations = 0; Mode = sample.Mode; }
        return Mode;
    }
    internal static bool Automatic(Profile p) => System.Text.RegularExpressions.Regex.IsMatch(p.DisplayName, "(?<![А-ЯA-Z])АВТО(?![А-ЯA-Z])", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    internal static bool Bypass(Profile p) => System.Text.RegularExpressions.Regex.IsMatch(p.DisplayName, @"(?:ОБХОД\s+Б\s*/\s*С|АВТО-ОБХОД)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    internal List<Profile> Visible(List<Profile> profiles) => Mode == NetworkMode.Restricted ? [.. profiles.Where(Bypass)] : [.. profiles.Where(p => !Bypass(p))];
    internal static async Task<NetworkSample> Check(CancellationToken token)
    {
        string[] probes = ["https://ya.ru/robots.txt", "https://vk.com/robots.txt", "https://mail.ru/robots.txt", "https://www.wikipedia.org/robots.txt", "https://www.mozilla.org/robots.txt", "https://www.debian.org/robots.txt", "https://www.cloudflare.com/cdn-cgi/trace"];
        // An empty sample classifies as Offline.
        string key; try { key = DirectNetwork.NetworkKey(); } catch { return new NetworkSample("", 0, 0); }
        using var http = new HttpClient(DirectNetwork.Handler()) { Timeout = TimeSpan.FromSeconds(4) };
        var results = await Task.WhenAll(probes.Select(async url =>
        {
            // Caller cancellation propagates; timeouts and other failures count the probe as
            // unreachable.
            try {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 0);
                request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                // Any status from 200 to 499 counts, since reaching the host is all that matters.
                return response.StatusCode >= System.Net.HttpStatusCode.OK && response.StatusCode < System.Net.HttpStatusCode.InternalServerError;
            } catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; } catch { return false; }
        }));
        // WhenAll keeps probe order, so the first three results form Allowed and the remaining
        // four form External.
        return new NetworkSample(key, results.Take(3).Count(v => v), results.Skip(3).Count(v => v));
    }
}
