/*
 * Covers the launcher's settings. A config file that leaves fields out keeps the defaults, and
 * Validate rejects malformed values. It also checks that the notes cache and saved beta keys in
 * Credentials are kept per repository.
 */
namespace Elterix.Launcher.Tests;

public class SettingsTests
{
    [Fact]
    public void ConfigFileKeepsDefaultsForWhatItLeavesOut()
    {
        var path = Path.Combine(Fixture.Folder(), "config.json");
        File.WriteAllText(path, "{\"ApiAddress\":\"http://127.0.0.1:9/\"}");
        var config = JsonFiles.Read<LauncherConfig>(path);
        config.Validate();
        // Only ApiAddress was written to the file, so repository and channel come from
        // LauncherConfig's defaults.
        Assert.Equal(("Quabetec/-Elterix", "playtest", "http://127.0.0.1:9/"), (config.Repository, config.Channel, config.ApiAddress));
    }

    /// <summary>
    /// Each row breaks one field, and the last column is text the error message must contain. The
    /// rows cover a repository without owner/name, a channel other than playtest, and an address
    /// that is not http.
    /// </summary>
    [Theory]
    [InlineData("Quabetec", "playtest", "https://api.github.com/", "owner/name")]
    [InlineData("Quabetec/-Elterix", "stable", "https://api.github.com/", "playtest")]
    [InlineData("Quabetec/-Elterix", "playtest", "ftp://api.github.com/", "http")]
    public void ConfigRefusesBadValues(string repository, string channel, string address, string message)
    {
        var config = new LauncherConfig { Repository = repository, Channel = channel, ApiAddress = address };
        Assert.Contains(message, Assert.Throws<InvalidDataException>(config.Validate).Message);
    }

    [Fact]
    public void NotesCacheSurvivesARestart()
    {
        var root = Fixture.Folder();
        Directory.CreateDirectory(Path.Combine(root, "cache"));
        var manifest = new ReleaseManifest { Version = "0.2.0", BuildNumber = 2 };
        var cache = new NotesCache(root, "owner/name");
        cache.Save([new AvailableRelease(manifest, 7, 8, "Title", "Body", "2026-12-01", "https://example.com")]);
        // Setting LastRead rewrites the file together with the releases already saved, so both
        // survive into a new instance.
        cache.LastRead = 7;
        var restarted = new NotesCache(root, "owner/name");
        Assert.Equal(7, restarted.LastRead);
        var release = Assert.Single(restarted.Load());
        Assert.Equal(("0.2.0", 8L, "Body"), (release.Manifest.Version, release.AssetId, release.Body));
        // Another repository maps to a different file, so it finds no releases.
        Assert.Empty(new NotesCache(root, "owner/other").Load());
    }

    [Fact]
    public void UnreadableNotesCacheGivesAnEmptyList()
    {
        var root = Fixture.Folder();
        Directory.CreateDirectory(Path.Combine(root, "cache"));
        // This is the file name used for owner/name, with the slash replaced by an underscore. A
        // broken file must read as an empty list instead of throwing.
        File.WriteAllText(Path.Combine(root, "cache", "notes-owner_name.json"), "{ not json");
        Assert.Empty(new NotesCache(root, "owner/name").Load());
    }

    [Fact]
    public void SavedKeyBelongsToItsRepositoryUntilCleared()
    {
        var repository = "tests/" + Guid.NewGuid().ToString("N");
        Credentials.Save(repository, "beta-key-1");
        Assert.Equal("beta-key-1", Credentials.Read(repository));
        Assert.Null(Credentials.Read(repository + "-other"));
        Credentials.Clear(repository);
        Assert.Null(Credentials.Read(repository));
        // Clearing a key a second time must not throw.
        Credentials.Clear(repository);
    }
}
