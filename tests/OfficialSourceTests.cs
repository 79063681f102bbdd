/*
 * Tests OfficialSource against a server that publishes the folder named by ORIGINS_SERVED_FOLDER.
 * The manifest must list every served file with its size and SHA-256. The download must match the
 * manifest's size and archive hash, and an install from this source must verify clean. Each test
 * creates and disposes its own OfficialSource.
 */
using OriginsLauncher.Core;

namespace OriginsLauncher.Core.Tests;

/// <summary>
/// Runs against the official server's stand-in, which tests/run starts on the folder named by
/// ORIGINS_SERVED_FOLDER.
/// </summary>
public class OfficialSourceTests
{
    static CancellationToken Token => TestContext.Current.CancellationToken;
    /// <summary>
    /// Reading Served throws InvalidOperationException when the variable is missing, so the failure
    /// names tests/run.
    /// </summary>
    static readonly string Served = Environment.GetEnvironmentVariable("ORIGINS_SERVED_FOLDER")
        ?? throw new InvalidOperationException("ORIGINS_SERVED_FOLDER is not set; run the tests with tests/run");

    [Fact]
    public async Task ManifestListsServedFolder()
    {
        using var source = new OfficialSource();
        var manifest = await source.GetManifestAsync(Token);
        // The file count is taken recursively, so subfolders count too. Each manifest path is then
        // resolved against the served folder to compare its length and hash.
        Assert.Equal(Directory.GetFiles(Served, "*", SearchOption.AllDirectories).Length, manifest.Files.Count);
        foreach (var file in manifest.Files)
        {
            var path = Path.Combine(Served, file.Path);
            Assert.Equal(new FileInfo(path).Length, file.Size);
            Assert.Equal(TestClient.Sha256(File.ReadAllBytes(path)), file.Sha256);
        }
    }

    [Fact]
    public async Task DownloadMatchesManifest()
    {
        using var source = new OfficialSource();
        var manifest = await source.GetManifestAsync(Token);
        var client = new TestClient();
        Directory.CreateDirectory(client.Parent);
        var archive = Path.Combine(client.Parent, "download.zip");
        await source.DownloadAsync(manifest, archive, null, Token);
        Assert.Equal(manifest.Size, new FileInfo(archive).Length);
        Assert.Equal(manifest.Sha256, await FileHashes.Sha256Async(archive, Token));

        // Raising the expected size by one byte must fail with the size mismatch message. The
        // download goes to a new path, apart from the first archive.
        var wrong = manifest with { Size = manifest.Size + 1 };
        var error = await Assert.ThrowsAsync<LauncherException>(() => source.DownloadAsync(wrong, archive + "2", null, Token));
        Assert.Equal("Размер загрузки не совпадает с манифестом.", error.Message);
    }

    [Fact]
    public async Task InstallFromOfficialSourceVerifies()
    {
        using var source = new OfficialSource();
        var manifest = await source.GetManifestAsync(Token);
        var client = new TestClient();
        var installer = new Installer();
        await installer.InstallAsync(client.Root, manifest, source, null, Token);
        var verified = await installer.VerifyAsync(client.Root, null, Token);
        Assert.True(verified.Valid);
        // Checked equals the manifest's file count, so verification covered every installed file.
        Assert.Equal(manifest.Files.Count, verified.Checked);
    }
}
