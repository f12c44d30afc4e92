using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace FreeVpn;

/// <summary>
/// The few libsodium calls the profile envelope needs.
/// </summary>
internal static class Sodium {
    [DllImport("libsodium")] private static extern int sodium_init();
    [DllImport("libsodium")] private static extern int crypto_box_keypair(byte[] publicKey, byte[] secretKey);
    [DllImport("libsodium")] private static extern int crypto_scalarmult_base(byte[] publicKey, byte[] secretKey);
    [DllImport("libsodium")] private static extern int crypto_sign_verify_detached(byte[] signature, byte[] message, ulong length, byte[] publicKey);
    [DllImport("libsodium")] private static extern int crypto_box_seal_open(byte[] message, byte[] ciphertext, ulong length, byte[] publicKey, byte[] secretKey);
    private const int SealBytes = 48;

    static Sodium() {
        if (sodium_init() < 0) throw new CryptographicException("libsodium unavailable");
    }

    /// <summary>
    /// A new X25519 pair for null, else the public key of the given secret.
    /// </summary>
    internal static (byte[] Public, byte[] Secret) KeyPair(byte[]? secret) {
        byte[] publicKey = new byte[32];
        if (secret is null) {
            secret = new byte[32];
            if (crypto_box_keypair(publicKey, secret) != 0) throw new CryptographicException();
        } else if (secret.Length != 32 || crypto_scalarmult_base(publicKey, secret) != 0) throw new CryptographicException();
        return (publicKey, secret);
    }

    /// <summary>
    /// Ed25519 detached signature check.
    /// </summary>
    internal static bool Verify(byte[] signature, byte[] message, byte[] publicKey) =>
        signature.Length == 64 && publicKey.Length == 32
        && crypto_sign_verify_detached(signature, message, (ulong)message.Length, publicKey) == 0;

    /// <summary>
    /// Opens a sealed box addressed to the secret's public key.
    /// </summary>
    internal static byte[] Open(byte[] ciphertext, byte[] secret) {
        if (ciphertext.Length < SealBytes) throw new CryptographicException();
        byte[] message = new byte[ciphertext.Length - SealBytes];
        if (crypto_box_seal_open(message, ciphertext, (ulong)ciphertext.Length, KeyPair(secret).Public, secret) != 0)
            throw new CryptographicException();
        return message;
    }
}

internal static class OsProtection {
    /// <summary>
    /// DPAPI for the current user: protect when true, unprotect when false.
    /// </summary>
    internal static byte[] Transform(byte[] data, bool protect) => protect
        ? ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser)
        : ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
}
