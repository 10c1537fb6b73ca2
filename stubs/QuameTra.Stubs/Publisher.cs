// Stand-in for the studio's publish step, which is not in this repository: it signs the
// catalog, the announcements, each channel's pointer and each version's manifest with a release
// key, computes each file's block signature, and signs the launcher's trust file with a root key.
using QuameTra.Manifest;
using QuameTra.Patch;

namespace QuameTra.Stubs;

public sealed class Publisher(string folder)
{
    public Ed25519Signer Root { get; } = Ed25519Signer.Generate("stand-in-root");

    public Ed25519Signer Release { get; } = Ed25519Signer.Generate("stand-in-release");

    /// <summary>The root a launcher built for this publisher embeds.</summary>
    public IReadOnlyList<TrustedKey> Roots => [new TrustedKey(Root.Kid, Root.PublicKey)];

    public static byte[] Seal<T>(ISigner signer, DocType type, T document)
    {
        var payload = HJson.Serialize(document);
        return HJson.Serialize(new SignedEnvelope(signer.Kid, Convert.ToBase64String(payload),
            Convert.ToBase64String(signer.Sign(Envelopes.SignedBytes(type, payload)))));
    }

    public void Catalog(CatalogDocument catalog)
    {
        if (DocumentRules.Problem(catalog) is { } problem) throw new InvalidOperationException("catalog: " + problem);
        Write("catalog.json", Seal(Release, DocType.Catalog, catalog));
    }

    public void Announcements(AnnouncementsDocument announcements, bool newKinds = false)
    {
        if (DocumentRules.PublishProblem(announcements, newKinds) is { } problem)
            throw new InvalidOperationException("announcements: " + problem);
        Write("announcements.json", Seal(Release, DocType.Announcements, announcements));
    }

    /// <summary>
    /// Publishes one version under <paramref name="root"/> (a folder of the site, ending in '/'):
    /// its files, their block signatures, its signed manifest, and the channel's signed pointer.
    /// </summary>
    public GameManifest Version(string root, string game, string channel, string version, long build,
        IReadOnlyDictionary<string, byte[]> files, int blockSize = SignatureFormat.MinBlockSize)
    {
        var versionRoot = root + channel + "/" + version + "/";
        var entries = new List<ManifestFile>();
        foreach (var (path, bytes) in files)
        {
            Write(versionRoot + "files/" + path, bytes);
            var signature = new MemoryStream();
            SignatureFormat.Write(SignatureFormat.Compute(new MemoryStream(bytes), blockSize), signature);
            var signaturePath = "sigs/" + path + ".sig";
            Write(versionRoot + signaturePath, signature.ToArray());
            entries.Add(new ManifestFile(path, bytes.Length, ManifestVerifier.Sha256Hex(bytes), signaturePath,
                ManifestVerifier.Sha256Hex(signature.ToArray())));
        }
        var now = DateTimeOffset.UtcNow;
        var manifest = new GameManifest(1, game, channel, version, "0123abc", build, now.AddHours(-1), now.AddDays(30),
            blockSize, entries);
        var sealedManifest = Seal(Release, DocType.Manifest, manifest);
        Write(versionRoot + "manifest.json", sealedManifest);
        Write(root + channel + "/latest.json", Seal(Release, DocType.Pointer, new ChannelPointer(1, game, channel, version,
            build, ManifestVerifier.Sha256Hex(sealedManifest), now.AddHours(-1), now.AddDays(30))));
        return manifest;
    }

    /// <summary>Publishes trust.json, the root-signed key list naming this publisher's release key, which
    /// the launcher fetches beside the catalog and keeps.</summary>
    public void TrustFile(long sequence = 1)
    {
        var now = DateTimeOffset.UtcNow;
        var list = new KeyList(1, sequence, now.AddHours(-1), now.AddDays(30),
            [new KeyEntry(Release.Kid, Convert.ToBase64String(Release.PublicKey), false)]);
        Write("trust.json", Seal(Root, DocType.Keys, list));
    }

    public string PathOf(string relative) => Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar));

    public void Write(string relative, byte[] bytes)
    {
        var path = PathOf(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }
}
