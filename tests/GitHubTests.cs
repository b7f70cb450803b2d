/*
 * Tests GitHubUpdates against a local stub server. The cases are the beta key check, which
 * releases are listed and in what order, and downloading an asset with progress. They also cover
 * refusing a bad manifest, cancelling in the middle of a download, and a server that is not
 * running. Each test publishes into its own folder and disposes the stub and the client when done.
 */
namespace Elterix.Launcher.Tests;

public class GitHubTests
{
    /// <summary>
    /// Records every progress value and can run a callback on each one, which the cancellation test
    /// uses to cancel on the first report.
    /// </summary>
    private sealed class Recorder(Action<int>? onReport = null) : IProgress<int>
    {
        internal readonly List<int> Values = [];
        public void Report(int value) { Values.Add(value); onReport?.Invoke(value); }
    }

    [Fact]
    public async Task OnlyTheAcceptedKeyIsTaken()
    {
        var (stub, config) = Fixture.GitHub(Fixture.Folder());
        using (stub)
        {
            // An empty key and a wrong key must each raise InvalidCredentialException. Only
            // Fixture.Key, the key the stub was started with, passes.
            foreach (var key in new[] { "", "wrong-key" })
            {
                using var rejected = new GitHubUpdates(config, key);
                await Assert.ThrowsAsync<InvalidCredentialException>(() => rejected.ValidateCredential(CancellationToken.None));
            }
            using var accepted = new GitHubUpdates(config, Fixture.Key);
            await accepted.ValidateCredential(CancellationToken.None);
        }
    }

    [Fact]
    public async Task NewestCompleteReleaseIsOfferedFirst()
    {
        var releases = Fixture.Folder();
        Fixture.Publish(releases, "0.1.0", 1);
        Fixture.Publish(releases, "0.2.0", 2);
        // 0.3.0 is a draft and 0.4.0 loses its archive just below, so neither may be offered. The
        // remaining two must come back newest first.
        Fixture.Publish(releases, "0.3.0", 3, draft: true);
        Fixture.Publish(releases, "0.4.0", 4);
        File.Delete(Path.Combine(releases, "0.4.0", "Elterix-Windows.zip"));
        var (stub, config) = Fixture.GitHub(releases);
        using (stub)
        using (var updates = new GitHubUpdates(config, Fixture.Key))
        {
            var found = await updates.Releases(CancellationToken.None);
            Assert.Equal(["0.2.0", "0.1.0"], found.Select(release => release.Manifest.Version));
            // Title, body and publish time must be carried over unchanged from release.json.
            Assert.Equal(("ElteRix 0.2.0", "Notes 0.2.0", "2026-12-02T10:00:00Z"), (found[0].Title, found[0].Body, found[0].PublishedAt));
        }
    }

    [Fact]
    public async Task DownloadMatchesTheArchiveAndReportsProgress()
    {
        var releases = Fixture.Folder();
        Fixture.Publish(releases, "0.1.0", 1);
        var (stub, config) = Fixture.GitHub(releases);
        using (stub)
        using (var updates = new GitHubUpdates(config, Fixture.Key))
        {
            var release = (await updates.Releases(CancellationToken.None))[0];
            var target = Path.Combine(Fixture.Folder(), "download.zip");
            var progress = new Recorder();
            await updates.Download(release, target, progress, CancellationToken.None);
            Assert.Equal(File.ReadAllBytes(Path.Combine(releases, "0.1.0", "Elterix-Windows.zip")), File.ReadAllBytes(target));
            // Only the last report is checked, so the sequence must end at exactly 100 once the
            // whole file has arrived.
            Assert.Equal(100, progress.Values.Last());
        }
    }

    [Fact]
    public async Task InvalidManifestReachesTheUser()
    {
        var releases = Fixture.Folder();
        // The archive itself is valid and only the manifest's checksum field is broken. Listing
        // releases must throw rather than skip that release.
        Fixture.Publish(releases, "0.1.0", 1, change: manifest => manifest with { Sha256 = "not a checksum" });
        var (stub, config) = Fixture.GitHub(releases);
        using (stub)
        using (var updates = new GitHubUpdates(config, Fixture.Key))
            await Assert.ThrowsAsync<InvalidDataException>(() => updates.Releases(CancellationToken.None));
    }

    [Fact]
    public async Task CancelledDownloadStops()
    {
        var releases = Fixture.Folder();
        // 2 MiB of random bytes from a fixed seed make the archive large and hard to compress, so
        // the download reports progress before it finishes.
        var noise = new byte[2 * 1024 * 1024];
        new Random(1).NextBytes(noise);
        Fixture.Publish(releases, "0.1.0", 1, extra: ("noise.bin", noise));
        var (stub, config) = Fixture.GitHub(releases);
        using (stub)
        using (var updates = new GitHubUpdates(config, Fixture.Key))
        using (var cancel = new CancellationTokenSource())
        {
            var release = (await updates.Releases(CancellationToken.None))[0];
            // Cancelling inside the first progress report means the download must stop before it
            // reaches 100.
            var progress = new Recorder(_ => cancel.Cancel());
            // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
            // OperationCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => updates.Download(release, Path.Combine(Fixture.Folder(), "download.zip"), progress, cancel.Token));
            Assert.True(progress.Values.Last() < 100);
        }
    }

    [Fact]
    public async Task StoppedGitHubCannotBeReached()
    {
        var (stub, config) = Fixture.GitHub(Fixture.Folder());
        // Disposing the stub before any request leaves nothing listening on the port, so listing
        // releases fails with HttpRequestException.
        stub.Dispose();
        using var updates = new GitHubUpdates(config, Fixture.Key);
        await Assert.ThrowsAsync<HttpRequestException>(() => updates.Releases(CancellationToken.None));
    }
}
