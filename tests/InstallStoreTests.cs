/*
 * Checks that an installed archive becomes the current version and that a second install keeps the
 * first one as previous for rollback. Faulty archives must be refused without changing what is
 * installed, and rollback without a previous version must fail. Each store uses its own temporary
 * root.
 */
namespace Elterix.Launcher.Tests;

public class InstallStoreTests
{
    [Fact]
    public void InstallBecomesCurrent()
    {
        var store = new InstallStore(Fixture.Folder());
        var (archive, manifest) = Fixture.Build(Fixture.Folder(), "0.1.0", 1);
        store.Install(archive, manifest);
        var current = store.Current()!;
        Assert.Equal("0.1.0", current.Manifest.Version);
        Assert.True(File.Exists(current.Executable));
        Assert.Null(store.Previous());
        // Removing the .pck file beside the executable makes Current throw InvalidDataException.
        // Installing the same archive again then repairs the install.
        File.Delete(Path.ChangeExtension(current.Executable, ".pck"));
        Assert.Throws<InvalidDataException>(() => store.Current());
        store.Install(archive, manifest);
        Assert.Equal("0.1.0", store.Current()!.Manifest.Version);
    }

    [Fact]
    public void UpdateKeepsThePreviousVersionForRollback()
    {
        var store = new InstallStore(Fixture.Folder());
        foreach (var (version, build) in new[] { ("0.1.0", 1L), ("0.2.0", 2L) })
        {
            var (archive, manifest) = Fixture.Build(Fixture.Folder(), version, build);
            store.Install(archive, manifest);
        }
        Assert.Equal(("0.2.0", "0.1.0"), (store.Current()!.Manifest.Version, store.Previous()!.Manifest.Version));
        store.Rollback();
        // Rollback swaps the two versions, so the newer one becomes previous.
        Assert.Equal(("0.1.0", "0.2.0"), (store.Current()!.Manifest.Version, store.Previous()!.Manifest.Version));
    }

    [Theory]
    [InlineData("checksum")]
    [InlineData("size")]
    [InlineData("outside")]
    [InlineData("no pck")]
    public void BadArchiveIsRefusedAndCurrentStays(string fault)
    {
        var store = new InstallStore(Fixture.Folder());
        var (good, goodManifest) = Fixture.Build(Fixture.Folder(), "0.1.0", 1);
        store.Install(good, goodManifest);
        // Each fault case starts from a valid 0.2.0 archive. The "no pck" case drops the data
        // file, and the "outside" case adds an entry named ../x.
        var (archive, manifest) = Fixture.Build(Fixture.Folder(), "0.2.0", 2, fault != "no pck", fault == "outside" ? [("../x", Fixture.Bytes("x"))] : []);
        // The checksum and size cases alter only the manifest, so the archive no longer matches
        // what the manifest claims.
        if (fault == "checksum") manifest = manifest with { Sha256 = new string('0', 64) };
        if (fault == "size") manifest = manifest with { ByteSize = manifest.ByteSize + 1 };
        Assert.Throws<InvalidDataException>(() => store.Install(archive, manifest));
        Assert.Equal("0.1.0", store.Current()!.Manifest.Version);
        // A refused install must not turn 0.1.0 into the previous version.
        Assert.Null(store.Previous());
    }

    [Fact]
    public void RollbackNeedsAPreviousVersion()
    {
        var store = new InstallStore(Fixture.Folder());
        var (archive, manifest) = Fixture.Build(Fixture.Folder(), "0.1.0", 1);
        store.Install(archive, manifest);
        Assert.Throws<InvalidOperationException>(() => store.Rollback());
    }
}
