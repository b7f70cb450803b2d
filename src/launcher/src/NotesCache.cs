namespace Elterix.Launcher;

// The releases last seen for one repository, and the one whose notes were read last, so that notes work offline.
internal sealed class NotesCache
{
    private sealed record Contents(List<AvailableRelease> Releases, long LastRead);
    private readonly string path;
    private long lastRead;

    internal NotesCache(string root, string repository)
    {
        path = Path.Combine(root, "cache", "notes-" + repository.Replace('/', '_') + ".json");
        lastRead = Stored()?.LastRead ?? 0;
    }

    internal long LastRead
    {
        get => lastRead;
        set { lastRead = value; Save(Load()); }
    }

    internal List<AvailableRelease> Load() => Stored()?.Releases ?? [];

    internal void Save(List<AvailableRelease> releases) => JsonFiles.WriteAtomic(path, new Contents(releases, lastRead));

    private Contents? Stored()
    {
        try { return File.Exists(path) ? JsonFiles.Read<Contents>(path) : null; }
        catch { return null; }
    }
}
