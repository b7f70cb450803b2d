/*
 * Test helpers that give each test a fresh temporary folder and pack a game archive with a
 * manifest whose size and SHA-256 match it. They also lay out published releases in a folder the
 * GitHub stub serves, and start that stub on a free loopback port with a launcher config pointing
 * at it. Install tests call Build directly, while update tests combine Publish with GitHub.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Elterix.Stubs;

namespace Elterix.Launcher.Tests;

internal static class Fixture
{
    internal const string Key = "test-beta-key";

    internal static byte[] Bytes(string text) => System.Text.Encoding.UTF8.GetBytes(text);

    internal static string Folder()
    {
        // Each call gets its own GUID-named folder, so tests never share files.
        var path = Path.Combine(Path.GetTempPath(), "elterix-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    // A game archive packed as the release pipeline packs it, and the manifest that describes it.
    internal static (string Archive, ReleaseManifest Manifest) Build(string folder, string version, long build, bool pck = true, params (string Name, byte[] Data)[] extra)
    {
        var archive = Path.Combine(folder, "Elterix-Windows.zip");
        var commit = new string('c', 40);
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        {
            var files = new List<(string, byte[])> { ("Elterix.exe", Bytes("MZ stand-in")), ("game-version.json", Bytes($"{{\"version\":\"{version}\",\"commit\":\"{commit}\"}}")) };
            // Passing pck as false leaves out the data file, and InstallStore must refuse an
            // archive like that.
            if (pck) files.Add(("Elterix.pck", Bytes("game data")));
            // Extra entries, such as a name starting with ../, let tests build archives with
            // faulty contents.
            foreach (var (name, data) in files.Concat(extra))
                using (var stream = zip.CreateEntry(name).Open()) stream.Write(data, 0, data.Length);
        }
        using var sha = SHA256.Create();
        // The hash and size are taken from the finished file after the zip is closed, so they
        // describe exactly the bytes on disk.
        var bytes = File.ReadAllBytes(archive);
        // Sha256 is upper-case hex without dashes, which is the form BitConverter.ToString gives
        // once its dashes are removed.
        return (archive, new ReleaseManifest { Schema = 1, Channel = "playtest", Version = version, BuildNumber = build, Commit = commit, AssetName = "Elterix-Windows.zip",
            ByteSize = bytes.Length, Sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""), Executable = "Elterix.exe" });
    }

    // A release in the GitHub stand-in's folder: its metadata, its manifest and its archive.
    internal static ReleaseManifest Publish(string releases, string version, long build, bool draft = false, Func<ReleaseManifest, ReleaseManifest>? change = null, params (string, byte[])[] extra)
    {
        var folder = Path.Combine(releases, version);
        Directory.CreateDirectory(folder);
        var manifest = Build(folder, version, build, true, extra).Manifest;
        // change lets a test alter only the manifest written to disk, while the archive stays
        // intact. The caller still gets the unchanged manifest.
        JsonFiles.WriteAtomic(Path.Combine(folder, "release-manifest.json"), change?.Invoke(manifest) ?? manifest);
        File.WriteAllText(Path.Combine(folder, "release.json"),
            $"{{\"name\":\"ElteRix {version}\",\"tag_name\":\"v{version}\",\"body\":\"Notes {version}\",\"published_at\":\"2026-12-0{build}T10:00:00Z\",\"draft\":{(draft ? "true" : "false")}}}");
        return manifest;
    }

    internal static (GitHubStub Stub, LauncherConfig Config) GitHub(string releases)
    {
        // Listening on port 0 makes the system choose a free port. The listener is then stopped so
        // that the stub can bind that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        return (new GitHubStub(releases, port, Key), new LauncherConfig { ApiAddress = $"http://127.0.0.1:{port}/" });
    }
}
