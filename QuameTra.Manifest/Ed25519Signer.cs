using NSec.Cryptography;

namespace QuameTra.Manifest;

/// <summary>
/// Raw Ed25519 (RFC 8032; deterministic): 64-byte signature, raw 32-byte public key, and the
/// private key kept as the base64 of its raw bytes.
/// </summary>
public sealed class Ed25519Signer : IDisposable, ISigner {
    private static readonly SignatureAlgorithm Algorithm = SignatureAlgorithm.Ed25519;
    private readonly Key _key;

    /// <summary>
    /// The public key is exported once at construction, and later reads of PublicKey reuse that
    /// array.
    /// </summary>
    private Ed25519Signer(Key key, string kid) { _key = key; Kid = kid; PublicKey = key.PublicKey.Export(KeyBlobFormat.RawPublicKey); }

    public string Kid { get; }
    public byte[] PublicKey { get; }

    /// <summary>
    /// Plaintext export is allowed so that SavePrivate can write the raw key; without it, Export
    /// would throw.
    /// </summary>
    public static Ed25519Signer Generate(string kid) =>
        new(Key.Create(Algorithm, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport }), kid);

    public static Ed25519Signer Load(string privateKeyPath, string kid) {
        // Trim removes a trailing newline left by an editor; anything else that is not base64
        // throws FormatException.
        var raw = Convert.FromBase64String(File.ReadAllText(privateKeyPath).Trim());
        return new(Key.Import(Algorithm, raw, KeyBlobFormat.RawPrivateKey, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport }), kid);
    }

    /// <summary>Owner-only from the first byte — no interval in which another local user can open
    /// the key; where POSIX modes aren't the mechanism, the ACL grants the current user alone.</summary>
    public void SavePrivate(string path) {
        var text = Convert.ToBase64String(_key.Export(KeyBlobFormat.RawPrivateKey));
        // CreateNew throws if the file already exists, so an existing key is never overwritten or
        // reopened with looser permissions.
        using var file = CreateOwnerOnly(path);
        file.Write(System.Text.Encoding.ASCII.GetBytes(text));
        // The key is flushed to disk before the stream closes, so a crash just after saving does
        // not leave an empty key file.
        file.Flush(flushToDisk: true);
    }

    private static FileStream CreateOwnerOnly(string path) {
        if (OperatingSystem.IsWindows()) {
            // No POSIX modes: the file is born with an ACL protected from inheritance, owned by
            // the current user, who alone is granted access.
            var identity = System.Security.Principal.WindowsIdentity.GetCurrent().User
                ?? throw new InvalidOperationException("no current Windows user");
            var acl = new System.Security.AccessControl.FileSecurity();
            // Protection with no preserved inheritance drops every ACE inherited from the folder,
            // leaving only the rule added below.
            acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            acl.SetOwner(identity);
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                identity, System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
            // The stream is opened with write-type rights only, while full control comes from the
            // ACL applied at creation.
            return new FileInfo(path).Create(FileMode.CreateNew,
                rights: System.Security.AccessControl.FileSystemRights.ListDirectory
                      | System.Security.AccessControl.FileSystemRights.CreateFiles
                      | System.Security.AccessControl.FileSystemRights.AppendData
                      | System.Security.AccessControl.FileSystemRights.WriteExtendedAttributes
                      | System.Security.AccessControl.FileSystemRights.WriteAttributes,
                share: FileShare.None, bufferSize: 4096, FileOptions.None, acl);
        }
        return new FileStream(path, new FileStreamOptions {
            Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        });
    }

    public byte[] Sign(ReadOnlySpan<byte> data) => Algorithm.Sign(_key, data);

    public void Dispose() => _key.Dispose();
}
