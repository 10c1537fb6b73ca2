using System.Text;

namespace QuameTra.Core.Steam;

/// <summary>
/// The smallest useful KeyValues reader. Quoted strings, <c>{</c> <c>}</c> blocks and
/// the <c>//</c> comments Steam writes — no macros, no conditionals, no unquoted
/// strings. That is the whole of <c>libraryfolders.vdf</c> and an <c>appmanifest_*.acf</c>,
/// which is all this reader is asked for.
/// </summary>
public sealed class VdfNode
{
    public Dictionary<string, VdfNode> Children { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string? Value { get; init; }
    public VdfNode? this[string key] => Children.GetValueOrDefault(key);
}

public static class VdfReader
{
    public const int MaxDepth = 32;
    public const long MaxFileBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Throws <see cref="FormatException"/> on anything malformed.
    /// </summary>
    public static VdfNode Parse(string text)
    {
        int i = 0;
        var root = new VdfNode();
        // Depth 0 marks the root, which alone may end at end-of-input.
        ReadBlock(text, ref i, root, 0);
        return root;
    }

    /// <summary>
    /// Real Steam files are kilobytes; the cap stops something hostile turning
    /// "discover the library" into memory pressure.
    /// </summary>
    public static VdfNode ParseFile(string path)
    {
        // The size check runs before reading, so an oversized file is never loaded into memory.
        if (new FileInfo(path).Length > MaxFileBytes)
            throw new FormatException($"vdf: {path} is too large");
        return Parse(File.ReadAllText(path));
    }

    private static void ReadBlock(string s, ref int i, VdfNode into, int depth)
    {
        // Depth is checked before descending further, so the recursion is limited to MaxDepth + 1
        // frames regardless of input.
        if (depth > MaxDepth) throw new FormatException("vdf: nested too deep");
        // Root ends at end-of-input; a nested block must end at its own `}`. EOF inside a
        // block is truncation, not success, so a half-written file is never accepted.
        bool root = depth == 0;
        while (true)
        {
            SkipSpace(s, ref i);
            if (i >= s.Length)
            {
                if (root) return;
                throw new FormatException("vdf: unexpected end");
            }
            if (s[i] == '}')
            {
                if (root) throw new FormatException("vdf: stray }");
                i++;
                return;
            }
            string key = ReadString(s, ref i);
            SkipSpace(s, ref i);
            // A key followed by "{" opens a block; anything else must be a quoted value, or
            // ReadString throws.
            if (i < s.Length && s[i] == '{')
            {
                i++;
                var child = new VdfNode();
                ReadBlock(s, ref i, child, depth + 1);
                // A repeated key overwrites the earlier one, so only the last occurrence survives,
                // compared case-insensitively.
                into.Children[key] = child;
            }
            else
            {
                into.Children[key] = new VdfNode { Value = ReadString(s, ref i) };
            }
        }
    }

    private static void SkipSpace(string s, ref int i)
    {
        while (i < s.Length)
        {
            if (char.IsWhiteSpace(s[i])) { i++; continue; }
            // A lone "/" is not skipped, so it reaches ReadString and fails as a missing quote.
            if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '/')
            {
                while (i < s.Length && s[i] != '\n') i++;
                continue;
            }
            return;
        }
    }

    /// <summary>
    /// Handles <c>\\</c>, <c>\"</c>, <c>\n</c>, <c>\t</c> — the escapes Steam itself emits.
    /// Any other escaped character passes through as itself rather than failing.
    /// </summary>
    private static string ReadString(string s, ref int i)
    {
        if (i >= s.Length || s[i] != '"') throw new FormatException($"vdf: expected quote at {i}");
        i++;
        var sb = new StringBuilder();
        while (i < s.Length && s[i] != '"')
        {
            // A backslash as the final character is appended literally, then the loop ends and the
            // string is reported unterminated.
            if (s[i] == '\\' && i + 1 < s.Length)
            {
                i++;
                // For example \" yields a quote and \\ a backslash through the default arm, while
                // \q yields q.
                sb.Append(s[i] switch { 'n' => '\n', 't' => '\t', var c => c });
            }
            else sb.Append(s[i]);
            i++;
        }
        if (i >= s.Length) throw new FormatException("vdf: unterminated string");
        i++;   // closing quote
        return sb.ToString();
    }
}

/// <summary>
/// One Steam library's view of a single title. Flags and directory come from a validated
/// <c>appmanifest_{appId}.acf</c>; a missing or malformed manifest leaves this title
/// <i>unknown</i>.
/// </summary>
public sealed record SteamInstall(
    long AppId,
    string LibraryPath,
    string InstallDir,
    long BuildId,
    int StateFlags)
{
    /// <summary>
    /// <c>StateFlags</c> value 4 is <c>fully installed</c> and value 2 is <c>needs update</c>.
    /// Other bits may be set alongside, which is why each is tested with a mask, not an equality.
    /// </summary>
    public bool FullyInstalled => (StateFlags & 0b0100) != 0;
    /// <summary>
    /// For example, StateFlags 6 sets both bits, so the title is installed and also needs an
    /// update.
    /// </summary>
    public bool NeedsUpdate => (StateFlags & 0b0010) != 0;
}

/// <summary>
/// Discovers over <i>every</i> Steam library folder, not just the first —
/// <c>libraryfolders.vdf</c> exists precisely because games live on more than one drive.
/// </summary>
public sealed class SteamLibrary
{
    private string? _steamRoot;
    /// <summary>The registry value holding the Steam install path.</summary>
    public const string SteamPathValue = @"HKCU\Software\Valve\Steam\SteamPath";
    private readonly ILauncherLog _log;

    public SteamLibrary(string? steamRoot, ILauncherLog? log = null)
    {
        _steamRoot = steamRoot;
        _log = log ?? DebugLog.Instance;
    }

    /// <summary>
    /// The Steam install root. Rejects empty, relative and non-existent values.
    /// </summary>
    public static string? FindRoot(Func<string, string?> readRegistryValue)
    {
        var value = readRegistryValue(SteamPathValue);
        // GetFullPath normalizes the value, for example removing "..", so the same root compares
        // equal later.
        return value is { Length: > 0 } && Path.IsPathFullyQualified(value) && Directory.Exists(value)
            ? Path.GetFullPath(value)
            : null;
    }

    /// <summary>
    /// Always includes the Steam root itself: Steam installs titles beside
    /// <c>steamapps</c>, and a machine with a single library has no
    /// <c>libraryfolders.vdf</c> that names it.
    /// </summary>
    public IReadOnlyList<string> LibraryPaths()
    {
        if (_steamRoot is null) return Array.Empty<string>();
        var vdf = Path.Combine(_steamRoot, "steamapps", "libraryfolders.vdf");
        // The root comes first, so it is searched before the other libraries.
        var paths = new List<string> { _steamRoot };
        if (File.Exists(vdf))
        {
            try
            {
                var root = VdfReader.ParseFile(vdf)["libraryfolders"];
                if (root is not null)
                    paths.AddRange(root.Children.Values.Select(c => c["path"]?.Value).OfType<string>());
            }
            catch (Exception e) when (e is FormatException or IOException or UnauthorizedAccessException)
            {
                _log.Warn("steam.libraryfolders.unreadable", e);
            }
        }
        // Forward slashes, as Steam writes them, are converted first; relative entries are then
        // dropped, and duplicates differing only in case collapse to the first.
        return paths
            .Select(p => p.Replace('/', Path.DirectorySeparatorChar))
            .Where(Path.IsPathFullyQualified)
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Reads the title's own manifest in each library rather than guessing from the
    /// folder name.
    /// </summary>
    public SteamInstall? Find(long appId)
    {
        // Zero and negative ids never match a manifest, so the disk is not searched.
        if (appId <= 0) return null;
        foreach (var lib in LibraryPaths())
        {
            var acf = Path.Combine(lib, "steamapps", $"appmanifest_{appId}.acf");
            if (!File.Exists(acf)) continue;
            try
            {
                var state = VdfReader.ParseFile(acf)["AppState"];
                if (state is null) throw new FormatException("no AppState");
                // A missing installdir becomes empty and is then passed to the safety check.
                var dir = state["installdir"]?.Value ?? "";
                // The install directory must be a safe relative name under steamapps/common.
                if (dir.Contains('/') || !QuameTra.Manifest.SafePath.IsSafeRelative(dir))
                    throw new FormatException("bad installdir " + dir);
                // An absent or non-numeric buildid or StateFlags leaves 0 instead of rejecting the
                // manifest.
                long.TryParse(state["buildid"]?.Value, out var build);
                int.TryParse(state["StateFlags"]?.Value, out var flags);
                // The first library holding a readable manifest wins; an unreadable one is logged
                // and the search continues.
                return new SteamInstall(appId, lib, Path.Combine(lib, "steamapps", "common", dir), build, flags);
            }
            catch (Exception e) when (e is FormatException or IOException or UnauthorizedAccessException)
            {
                _log.Warn($"steam.appmanifest.unreadable {appId}", e);
            }
        }
        return null;
    }

    public static string RunUri(long appId) => $"steam://run/{appId}";
    public static string StoreUri(long appId) => $"steam://store/{appId}";
}
