using NSec.Cryptography;

namespace QuameTra.Manifest;

/// <summary>
/// Verifies a raw 64-byte Ed25519 signature against a raw 32-byte public key; any other shape is
/// refused.
/// </summary>
public static class Ed25519Verifier {
    public static bool Verify(byte[] publicKey, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature) {
        // Length is checked before import, so the wrong key or signature sizes return false rather
        // than throwing.
        if (publicKey.Length != 32 || signature.Length != 64) return false;
        if (!PublicKey.TryImport(SignatureAlgorithm.Ed25519, publicKey, KeyBlobFormat.RawPublicKey, out var key)
            || key is null) return false;
        return SignatureAlgorithm.Ed25519.Verify(key, data, signature);
    }
}
