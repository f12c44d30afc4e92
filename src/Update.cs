/*
 * Checks for, downloads and launches a newer client installer. Parse verifies a signed envelope
 * and extracts a ClientRelease. Check fetches one with a fresh nonce, caches it protected on disk
 * and falls back to that cache on failure. Download enforces the announced size, SHA-256 and
 * embedded version, and StartInstaller rehashes the file before starting it elevated.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FreeVpn {
internal sealed record ClientRelease(int Code, string Version, bool Mandatory, string Notes, string File, long Size, string Sha256);

internal static class ClientUpdate {
    internal const int CurrentCode = 17;
    private const string Base = "https://update-server.example/vpn/";
    private static string Cache => Path.Combine(ConfigRepository.DataDirectory, "update.dpapi");
    internal static ClientRelease Parse(string envelope, string nonce, string? key = null) {
        // Caps input at 64 KiB, matching the response buffer limit in Check.
        if (envelope.Length > 65536) throw new FormatException();
        JsonObject wrapper = JsonNode.Parse(envelope)!.AsObject();
        // The signed bytes are the protocol tag with its trailing NUL, followed by the decoded
        // payload.
        byte[] payload = Convert.FromBase64String(wrapper["payload"]!.GetValue<string>()), signature = Convert.FromBase64String(wrapper["signature"]!.GetValue<string>()), bytes = Encoding.UTF8.GetBytes("ralrania-update-v1\0").Concat(payload).ToArray();
        if (!Sodium.Verify(signature, bytes, Convert.FromBase64String(key ?? "bKbCEIDJsqeyPg24FslowvulHEx10s6KUGrjfRy+lg4="))) throw new CryptographicException();
        JsonObject document = JsonNode.Parse(payload)!.AsObject();
        // The echoed nonce ties the payload to this request; a missing or different one fails like
        // a bad signature.
        if (document["protocol"]?.GetValue<string>() != "ralrania-update-v1"
            || document["nonce"]?.GetValue<string>() != nonce) throw new CryptographicException();
        JsonObject release = document["release"]!.AsObject();
        JsonNode file = release["files"]!["windows"]!;
        string name = file["file"]!.GetValue<string>(), hash = file["sha256"]!.GetValue<string>();
        long size = file["size"]!.GetValue<long>();
        // The name must be a bare .exe with no slashes, the hash 64 lowercase hex digits, and the
        // size from 1 byte to 256 MiB.
        if (!Regex.IsMatch(name, @"\AElraVex-[A-Za-z0-9._-]+\.exe\z") || !Regex.IsMatch(hash, @"\A[a-f0-9]{64}\z")
            || size is < 1 or > 268_435_456) throw new FormatException();
        // Per-file fields override release-level ones; of these four, only notes may be absent at
        // both levels.
        int code = (file["versionCode"] ?? release["versionCode"]!).GetValue<int>();
        string version = file["versionName"]?.GetValue<string>() ?? release["versionName"]!.GetValue<string>();
        bool mandatory = (file["mandatory"] ?? release["mandatory"]!).GetValue<bool>();
        string notes = file["notes"]?.GetValue<string>() ?? release["notes"]?.GetValue<string>() ?? "";
        return new(code, version, mandatory, notes, name, size, hash);
    }

    /// <summary>
    /// Returns a release only when its code exceeds CurrentCode, e.g. 18 against 17; otherwise, or
    /// when network and cache both fail, it returns null.
    /// </summary>
    internal static async Task<ClientRelease?> Check(CancellationToken token) {
        try {
            string nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            using HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) {
                Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 65536
            };
            string envelope = await http.GetStringAsync(Base + "update.php?nonce=" + Uri.EscapeDataString(nonce), token);
            ClientRelease release = Parse(envelope, nonce);
            // Persist the signed envelope ; it is revalidated with its original nonce
            // and signature.
            Directory.CreateDirectory(ConfigRepository.DataDirectory);
            // The cache keeps the nonce with the envelope so Parse can recheck both signature and
            // nonce on later reads.
            File.WriteAllBytes(Cache, OsProtection.Transform(Encoding.UTF8.GetBytes(
                new JsonObject { ["nonce"] = nonce, ["envelope"] = envelope }.ToJsonString()), true));
            return release.Code > CurrentCode ? release : null;
        } catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; } catch {
            try {
                JsonNode cached = JsonNode.Parse(OsProtection.Transform(File.ReadAllBytes(Cache), false))!;
                ClientRelease release = Parse(cached["envelope"]!.GetValue<string>(), cached["nonce"]!.GetValue<string>());
                return release.Code > CurrentCode ? release : null;
            } catch { return null; }
        }
    }

    internal static async Task<string> Download(ClientRelease release, Action<int> progress, CancellationToken token) {
        string directory = Path.Combine(ConfigRepository.DataDirectory, "updates"), temporary = Path.Combine(directory, ".ralrania-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporary);
        string package = Path.Combine(temporary, release.File);
        using HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(15) };
        using HttpResponseMessage response = await http.GetAsync(Base + "downloads/" + release.File, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        await using (Stream source = await response.Content.ReadAsStreamAsync(token))
        await using (FileStream output = File.Create(package))
        using (IncrementalHash digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256)) {
            byte[] buffer = new byte[65536];
            long total = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, token)) > 0) {
                // Aborts as soon as the running total passes the announced size; Size is at least
                // 1 from Parse, so 32 MiB read of 64 MiB reports 50.
                total += read; if (total > release.Size) throw new IOException("Размер обновления не совпадает");
                digest.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), token);
                progress((int)(total * 100 / release.Size));
            }
            if (total != release.Size || Convert.ToHexString(digest.GetHashAndReset()).ToLowerInvariant() != release.Sha256)
                throw new CryptographicException("Файл обновления повреждён");
        }
        string? actual = FileVersionInfo.GetVersionInfo(package).ProductVersion?.Trim().Split('+')[0];
        if (!System.Version.TryParse(release.Version, out Version? expected)
            || !System.Version.TryParse(actual, out Version? installer)
            || expected.Major != installer.Major || expected.Minor != installer.Minor
            || expected.Build != installer.Build)
            throw new CryptographicException("Версия установщика не соответствует обновлению");
        return package;
    }

    internal static void StartInstaller(string exe, ClientRelease release) {
        exe = Path.GetFullPath(exe);
        // The trailing separator keeps the prefix test from matching a sibling folder whose name
        // merely starts with updates.
        string root = Path.GetFullPath(Path.Combine(ConfigRepository.DataDirectory, "updates")) + Path.DirectorySeparatorChar;
        if (!exe.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(exe)) throw new IOException();
        using FileStream input = File.Open(exe, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The file is held open with read-only sharing through the launch while its length and
        // hash are rechecked.
        if (input.Length != release.Size || Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant() != release.Sha256)
            throw new CryptographicException();
        // Elevation is requested through the shell runas verb, with silent-install flags and a log
        // file in the updates folder.
        string log = Path.Combine(ConfigRepository.DataDirectory, "updates", "installer.log");
        using Process process = Process.Start(new ProcessStartInfo(exe) {
            UseShellExecute = true, Verb = "runas", Arguments = "/SP- /NORESTART /CLOSEAPPLICATIONS /NORESTARTAPPLICATIONS /LOG=\"" + log + "\"",
            WorkingDirectory = Path.GetDirectoryName(exe)!
        }) ?? throw new IOException("Не удалось запустить установщик");
    }
}
}
