/*
 * Builds PKCE S256 pairs, in which the challenge is the SHA-256 hash of the ASCII verifier, along
 * with random state strings. All of them use unpadded URL-safe base64.
 */
using System.Security.Cryptography;

namespace QuameTra.Core.Auth;

public static class Pkce {
    /// <summary>(verifier, challenge), both url-safe base64, verifier 43 chars.</summary>
    public static (string Verifier, string Challenge) Create() {
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        return (verifier, Base64Url(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(verifier))));
    }

    /// <summary>
    /// 16 random bytes encode to 24 base64 characters, two of them padding, so the state is 22
    /// characters long.
    /// </summary>
    public static string State() => Base64Url(RandomNumberGenerator.GetBytes(16));

    public static string Base64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
