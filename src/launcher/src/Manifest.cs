/*
 * Validates a launcher release manifest, then installs a downloaded game zip into a per-version
 * folder under a root directory. Install first checks the archive's size and SHA-256 against the
 * manifest. It then extracts the zip into a throwaway staging folder, applying path, link,
 * duplicate and size checks, validates the result, and moves it to a folder named from the version
 * and hash prefix. The active.json pointer records the current and previous version folders, and
 * Rollback swaps them. Loading any version re-reads its stored manifest and re-validates the game
 * files, so a damaged install throws instead of loading.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Elterix.Launcher;

internal sealed record ReleaseManifest
{
    public int Schema { get; init; }
    public string Channel { get; init; } = "";
    public string Version { get; init; } = "";
    public long BuildNumber { get; init; }
    public string Commit { get; init; } = "";
    public bool Dirty { get; init; }
    public string AssetName { get; init; } = "";
    public long ByteSize { get; init; }
    public string Sha256 { get; init; } = "";
    public string Executable { get; init; } = "";
    public string GodotVersion { get; init; } = "";

    internal void Validate()
    {
        // Version must be 1 to 120 characters starting with a letter or digit, Commit a
        // 40-hex-digit hash and Sha256 64 hex digits, and ByteSize must fall between 1 byte and
        // MaxExpandedBytes.
        if (Schema != 1 || Channel != "playtest" ||
            !Regex.IsMatch(Version, @"\A[0-9A-Za-z][0-9A-Za-z._-]{0,119}\z") ||
            !Regex.IsMatch(Commit, @"\A[0-9a-fA-F]{40}\z") ||
            !Regex.IsMatch(Sha256, @"\A[0-9a-fA-F]{64}\z") || BuildNumber <= 0 || ByteSize <= 0 || ByteSize > InstallStore.MaxExpandedBytes ||
            AssetName != "Elterix-Windows.zip")
            throw new InvalidDataException("The release manifest is invalid. Ask the developer to rebuild it.");
        // Executable may name a subfolder, but SafeRelative throws if it could point outside the
        // install folder.
        InstallStore.SafeRelative(Executable);
        if (!Executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The manifest must name a Windows executable.");
    }
}

/// <summary>
/// Serialized as active.json, and both values are version folder names, not full paths.
/// </summary>
internal sealed record ActiveInstall(string Current, string? Previous);
internal sealed record InstalledGame(string Directory, ReleaseManifest Manifest)
{
    internal string Executable => Path.Combine(Directory, Manifest.Executable);
}

internal sealed class InstallStore
{
    /// <summary>
    /// 1 GiB, which caps both the downloaded archive size and the total size of the extracted
    /// entries.
    /// </summary>
    internal const long MaxExpandedBytes = 1024L * 1024 * 1024;
    internal string Root { get; }
    internal string Downloads => Path.Combine(Root, "staging");
    /// <summary>
    /// The folder is "versions" only when both active.json and a versions folder already exist.
    /// Otherwise it is "game", which the constructor creates on a fresh root.
    /// </summary>
    internal string Versions => Path.Combine(Root, File.Exists(Path.Combine(Root, "active.json")) && Directory.Exists(Path.Combine(Root, "versions")) ? "versions" : "game");
    private string Pointer => Path.Combine(Root, "active.json");

    internal InstallStore(string root)
    {
        // Root is made absolute so the staging paths built from it match the full-path prefix
        // check done during extraction.
        Root = Path.GetFullPath(root);
        Directory.CreateDirectory(Versions);
        Directory.CreateDirectory(Downloads);
        foreach (var name in new[] { "rollback", "cache", "logs" }) Directory.CreateDirectory(Path.Combine(Root, name));
    }

    internal static string SafeRelative(string name)
    {
        // Returns the name with forward slashes, so "bin\\game.exe" becomes "bin/game.exe".
        var normalized = name.Replace('\\', '/');
        if (string.IsNullOrWhiteSpace(normalized) || normalized.StartsWith('/') || Path.IsPathRooted(normalized) || normalized.Contains(':'))
            throw new InvalidDataException("Unsafe path in game archive.");
        // Empty segments mean "a//b" or a trailing slash is rejected. Device names are matched
        // even with an extension, so "nul.txt" fails.
        foreach (var segment in normalized.Split('/'))
            if (segment.Length == 0 || segment is "." or ".." || segment.EndsWith('.') || segment.EndsWith(' ') ||
                segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(segment, @"\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|\z)", RegexOptions.IgnoreCase))
                throw new InvalidDataException("Unsafe path in game archive.");
        return normalized;
    }

    private string VersionPath(string name)
    {
        SafeRelative(name);
        // A version name must be a single folder directly under Versions.
        if (name.Contains('/') || name.Contains('\\')) throw new InvalidDataException("Invalid installed version.");
        return Path.Combine(Versions, name);
    }

    internal ActiveInstall? State() => File.Exists(Pointer) ? JsonFiles.Read<ActiveInstall>(Pointer) : null;
    private InstalledGame? Load(string? name)
    {
        // A null name, such as a missing Previous, yields null rather than throwing.
        if (name is null) return null;
        var directory = VersionPath(name);
        var manifest = JsonFiles.Read<ReleaseManifest>(Path.Combine(directory, "install-manifest.json"));
        manifest.Validate(); ValidateGame(directory, manifest);
        return new(directory, manifest);
    }
    internal InstalledGame? Current() => Load(State()?.Current);
    internal InstalledGame? Previous() => Load(State()?.Previous);

    private static void ValidateGame(string directory, ReleaseManifest manifest)
    {
        var exe = Path.Combine(directory, manifest.Executable);
        var pck = Path.ChangeExtension(exe, ".pck");
        // The executable needs at least two bytes for the header check below, and the .pck must
        // sit beside it with the same base name.
        if (!File.Exists(exe) || !File.Exists(pck) || new FileInfo(exe).Length < 2 || new FileInfo(pck).Length == 0)
            throw new InvalidDataException("The installed game is incomplete. Reinstall the tester bundle.");
        // Checks for the "MZ" signature that starts every Windows executable.
        using (var stream = File.OpenRead(exe)) if (stream.ReadByte() != 0x4D || stream.ReadByte() != 0x5A)
            throw new InvalidDataException("The game executable is invalid.");
        // A leading byte-order mark is stripped before parsing, and GetProperty throws if either
        // property is absent.
        using var version = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "game-version.json")).TrimStart('\uFEFF'));
        if (version.RootElement.GetProperty("version").GetString() != manifest.Version ||
            version.RootElement.GetProperty("commit").GetString() != manifest.Commit)
            throw new InvalidDataException("The game version does not match the manifest.");
    }

    internal static void VerifyArchive(string archive, ReleaseManifest manifest)
    {
        manifest.Validate();
        // The size check runs before the whole file is hashed.
        if (new FileInfo(archive).Length != manifest.ByteSize) throw new InvalidDataException("Download size mismatch. Check for updates and retry.");
        using var stream = File.OpenRead(archive);
        var hash = Convert.ToHexString(SHA256.HashData(stream));
        if (!hash.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Download checksum mismatch. Check for updates and retry.");
    }

    internal InstalledGame Install(string archive, ReleaseManifest manifest)
    {
        VerifyArchive(archive, manifest);
        // For Version "1.2.0" and a Sha256 starting "ABCDEF012345", id is "1.2.0-abcdef012345".
        var id = manifest.Version + "-" + manifest.Sha256[..12].ToLowerInvariant();
        var destination = VersionPath(id);
        // A unique staging folder per call, removed in the finally block if it still exists after
        // the move.
        var staging = Path.Combine(Downloads, ".staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            using var zip = ZipFile.OpenRead(archive);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            if (zip.Entries.Count > 10_000) throw new InvalidDataException("Too many files in game archive.");
            foreach (var entry in zip.Entries)
            {
                var directoryEntry = entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\');
                // The trailing slash of a directory entry is trimmed so SafeRelative's
                // empty-segment rule does not reject it.
                var relative = SafeRelative(directoryEntry ? entry.FullName[..^1] : entry.FullName);
                // Case-insensitive because "A.txt" and "a.txt" would land on the same Windows
                // file.
                if (!names.Add(relative)) throw new InvalidDataException("Duplicate path in game archive.");
                // The high 16 bits hold a Unix mode, and file type 0xA000 marks a symbolic link.
                if ((((uint)entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("Links are not allowed in game archives.");
                // Summed from declared entry lengths, and checked arithmetic throws
                // OverflowException instead of wrapping.
                total = checked(total + entry.Length);
                // Each entry needs its own length plus 16 MiB free on the staging drive.
                if (new DriveInfo(Path.GetPathRoot(staging)!).AvailableFreeSpace < entry.Length + 16L * 1024 * 1024) throw new IOException("Insufficient disk space for this update.");
                if (total > MaxExpandedBytes) throw new InvalidDataException("The game archive is too large to extract.");
                var target = Path.GetFullPath(Path.Combine(staging, relative.Replace('/', Path.DirectorySeparatorChar)));
                // A second guard: the resolved path must stay strictly inside the staging folder.
                if (!target.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unsafe archive path.");
                if (directoryEntry) Directory.CreateDirectory(target);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // CreateNew throws if the file already exists.
                    using var input = entry.Open(); using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    var buffer = new byte[65536]; long written = 0; int read;
                    while ((read = input.Read(buffer)) > 0) { written += read; if (written > entry.Length) throw new InvalidDataException("Invalid archive entry size."); output.Write(buffer, 0, read); }
                    if (written != entry.Length) throw new InvalidDataException("Incomplete game archive.");
                }
            }
            // The staged copy is validated before anything outside staging changes.
            ValidateGame(staging, manifest);
            JsonFiles.WriteAtomic(Path.Combine(staging, "install-manifest.json"), manifest);
            var state = State();
            // An existing folder with this id that fails to load is deleted and replaced. One that
            // loads is kept, and the staged copy is discarded.
            if (Directory.Exists(destination)) try { Load(id); } catch { Directory.Delete(destination, true); }
            // The id holds only 12 hex digits of the hash, so the full hash is compared here.
            if (Directory.Exists(destination)) { if (Load(id)!.Manifest.Sha256 != manifest.Sha256) throw new InvalidDataException("Installed version conflicts with this download."); }
            else Directory.Move(staging, destination);
            // The pointer is rewritten only on a change, so reinstalling the current version keeps
            // Previous. With state (A, null), installing B gives (B, A).
            if (state?.Current != id) JsonFiles.WriteAtomic(Pointer, new ActiveInstall(id, state?.Current));
            return Load(id)!;
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
    }

    internal InstalledGame Rollback()
    {
        var state = State() ?? throw new InvalidOperationException("No game is installed.");
        // The previous version is loaded and validated before the pointer changes, so a broken
        // previous install leaves state untouched.
        var previous = Load(state.Previous) ?? throw new InvalidOperationException("No previous version is installed.");
        // Swaps the pair, so (B, A) becomes (A, B), and a second rollback returns to B.
        JsonFiles.WriteAtomic(Pointer, new ActiveInstall(state.Previous!, state.Current));
        return previous;
    }
}
