/*
 * Signs byte data under a key id, exposing the matching public key.
 */
namespace QuameTra.Manifest;

public interface ISigner
{
    string Kid { get; }
    byte[] PublicKey { get; }
    byte[] Sign(ReadOnlySpan<byte> data);
}
