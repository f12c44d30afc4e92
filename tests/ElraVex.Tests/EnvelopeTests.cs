/*
 * Checks that profile lists and update notices are accepted only when signed by the pinned key and
 * bound to this request's nonce, with Envelopes playing the server.
 */
using System.Text.Json.Nodes;
using FreeVpn;
using Xunit;

namespace ElraVex.Tests;

public class EnvelopeTests {
    [Fact]
    public void DecodeAcceptsOnlyTheSignedSealedListForThisRequest() {
        var device = Sodium.KeyPair(null);
        var (pin, signer) = Envelopes.SigningKey();
        string nonce = Envelopes.Nonce();
        JsonObject envelope = Envelopes.Profiles(nonce, device.Public, signer);

        Profile profile = ConfigRepository.Decode(envelope, device.Secret, nonce, pin).Single();
        Assert.Equal(("server-1", "fi"), (profile.Id, profile.CountryCode));

        // Each call changes one input: a nonce other than the one sealed inside, another device's
        // secret so the box cannot open, and a different pinned key so the signature fails.
        Assert.ThrowsAny<Exception>(() => ConfigRepository.Decode(envelope, device.Secret, Envelopes.Nonce(), pin));
        Assert.ThrowsAny<Exception>(() => ConfigRepository.Decode(envelope, Sodium.KeyPair(null).Secret, nonce, pin));
        Assert.ThrowsAny<Exception>(() => ConfigRepository.Decode(envelope, device.Secret, nonce, Envelopes.SigningKey().Public));
        JsonObject altered = (JsonObject)envelope.DeepClone();
        byte[] ciphertext = Convert.FromBase64String(altered["ciphertext"]!.GetValue<string>());
        // Flipping one bit of the last ciphertext byte breaks the signature, which covers the
        // sealed bytes.
        ciphertext[^1] ^= 1;
        altered["ciphertext"] = Convert.ToBase64String(ciphertext);
        Assert.ThrowsAny<Exception>(() => ConfigRepository.Decode(altered, device.Secret, nonce, pin));
        // Re-signed by the pinned key, the altered box still fails to open.
        altered["signature"] = Convert.ToBase64String(Envelopes.Sign("ralrania-profiles-v1", ciphertext, signer));
        Assert.ThrowsAny<Exception>(() => ConfigRepository.Decode(altered, device.Secret, nonce, pin));
    }

    [Fact]
    public void UpdateParseChecksSignatureNonceAndPinnedKey() {
        var (key, signer) = Envelopes.SigningKey();
        string nonce = Envelopes.Nonce(), envelope = Envelopes.Update(nonce, signer);

        ClientRelease release = ClientUpdate.Parse(envelope, nonce, key);
        Assert.Equal((100, true, "ElraVex-1.9.0.exe"), (release.Code, release.Mandatory, release.File));

        // Parse must refuse a mismatched nonce, a missing pinned key and a payload with one
        // flipped bit; the update payload is signed but not sealed, so the signature alone catches
        // the change.
        Assert.ThrowsAny<Exception>(() => ClientUpdate.Parse(envelope, "wrong", key));
        Assert.ThrowsAny<Exception>(() => ClientUpdate.Parse(envelope, nonce, null));
        JsonNode tampered = JsonNode.Parse(envelope)!;
        byte[] payload = Convert.FromBase64String(tampered["payload"]!.GetValue<string>());
        payload[^1] ^= 1;
        tampered["payload"] = Convert.ToBase64String(payload);
        Assert.ThrowsAny<Exception>(() => ClientUpdate.Parse(tampered.ToJsonString(), nonce, key));
    }
}
