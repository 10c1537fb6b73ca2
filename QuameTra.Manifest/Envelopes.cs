using System.Text;
using System.Text.Json;

namespace QuameTra.Manifest;

/// <summary>
/// A signed document as published: the kid of the signing key, the payload and the signature,
/// both in base64.
/// </summary>
public sealed record SignedEnvelope(string Kid, string Payload, string Sig);

public static class Envelopes
{
    /// <summary>Largest document file read from disk.</summary>
    public const long MaxBytes = 16L * 1024 * 1024;

    /// <summary>The envelope, or null for anything that isn't a whole one.</summary>
    public static SignedEnvelope? Parse(ReadOnlySpan<byte> bytes)
    {
        try
        {
            var e = HJson.Deserialize<SignedEnvelope>(bytes);
            return string.IsNullOrEmpty(e.Kid) || string.IsNullOrEmpty(e.Payload) || string.IsNullOrEmpty(e.Sig) ? null : e;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// What a signature covers: the document type's name, a NUL, then the payload, so a signature
    /// made for one type never verifies as another.
    /// </summary>
    public static byte[] SignedBytes(DocType type, byte[] payload) =>
        [.. Encoding.ASCII.GetBytes("quametra-" + type.ToString().ToLowerInvariant() + "\0"), .. payload];

    /// <summary>The file's bytes, or null when it is over <see cref="MaxBytes"/>.</summary>
    public static byte[]? ReadCapped(string path)
    {
        using var file = File.OpenRead(path);
        if (file.Length > MaxBytes) return null;
        var bytes = new byte[file.Length];
        file.ReadExactly(bytes);
        return bytes;
    }
}
