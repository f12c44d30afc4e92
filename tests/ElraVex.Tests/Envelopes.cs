/*
 * Builds server-side envelopes by calling libsodium directly: Ed25519 key pairs, detached
 * signatures over a label-prefixed message, and sealed boxes to a device key. Profiles seals the
 * JSON list to the device and signs the sealed bytes, while Update signs a plain payload; both
 * carry the caller's nonce, which lets the client tie a reply to its request.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ElraVex.Tests;

/// <summary>The server side of the signed envelopes, built with libsodium as the API does.</summary>
internal static class Envelopes {
    [DllImport("libsodium")] private static extern int crypto_sign_keypair(byte[] publicKey, byte[] secretKey);
    [DllImport("libsodium")] private static extern int crypto_sign_detached(byte[] signature, out ulong length, byte[] message, ulong messageLength, byte[] secretKey);
    [DllImport("libsodium")] private static extern int crypto_box_seal(byte[] ciphertext, byte[] message, ulong length, byte[] publicKey);

    internal static (string Public, byte[] Secret) SigningKey() {
        // Calls the client's Sodium wrapper first and discards its key pair, so that wrapper has
        // run before the direct libsodium calls below.
        FreeVpn.Sodium.KeyPair(null);
        // Sizes follow crypto_sign: a 32-byte public key and a 64-byte secret key.
        byte[] publicKey = new byte[32], secret = new byte[64];
        crypto_sign_keypair(publicKey, secret);
        return (Convert.ToBase64String(publicKey), secret);
    }

    internal static byte[] Sign(string label, byte[] payload, byte[] secret) {
        // The label and a NUL byte precede the payload, tying a signature to its label; for
        // ralrania-update-v1 the message is 18 label bytes, one zero byte, then the payload.
        byte[] message = [.. Encoding.UTF8.GetBytes(label + "\0"), .. payload], signature = new byte[64];
        crypto_sign_detached(signature, out _, message, (ulong)message.Length, secret);
        return signature;
    }

    internal static JsonObject Profiles(string nonce, byte[] recipient, byte[] signer) {
        string document = new JsonObject {
            ["protocol"] = "ralrania-profiles-v1", ["nonce"] = nonce,
            ["profiles"] = new JsonArray(new JsonObject { ["id"] = "server-1", ["name"] = "🇫🇮 Финляндия", ["config"] = new JsonObject { ["outbounds"] = new JsonArray() } })
        }.ToJsonString();
        // A sealed box adds 48 bytes: a 32-byte ephemeral public key and a 16-byte authentication
        // tag.
        byte[] plain = Encoding.UTF8.GetBytes(document), sealedBox = new byte[plain.Length + 48];
        crypto_box_seal(sealedBox, plain, (ulong)plain.Length, recipient);
        return new JsonObject { ["ciphertext"] = Convert.ToBase64String(sealedBox), ["signature"] = Convert.ToBase64String(Sign("ralrania-profiles-v1", sealedBox, signer)) };
    }

    internal static string Update(string nonce, byte[] signer) {
        byte[] payload = Encoding.UTF8.GetBytes(new JsonObject {
            ["protocol"] = "ralrania-update-v1", ["nonce"] = nonce,
            ["release"] = new JsonObject {
                ["versionCode"] = 100, ["versionName"] = "1.9.0", ["mandatory"] = true, ["notes"] = "Исправления",
                ["files"] = new JsonObject { ["windows"] = new JsonObject { ["file"] = "ElraVex-1.9.0.exe", ["size"] = 1024, ["sha256"] = new string('a', 64) } }
            }
        }.ToJsonString());
        return new JsonObject { ["payload"] = Convert.ToBase64String(payload), ["signature"] = Convert.ToBase64String(Sign("ralrania-update-v1", payload, signer)) }.ToJsonString();
    }

    /// <summary>
    /// 32 random bytes, 44 characters in Base64.
    /// </summary>
    internal static string Nonce() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
}
