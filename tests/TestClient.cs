/*
 * Builds throwaway client folders for the installer tests. Each TestClient picks a random folder
 * under the temp path. Package writes a zip of three small text files for a version, together with
 * a manifest whose sizes and hashes come from the same text. InstallAsync passes both to an
 * Installer. ZipSource acts as the artifact source by copying the prepared zip to the requested
 * destination.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using OriginsLauncher.Core;

namespace OriginsLauncher.Core.Tests;

/// <summary>
/// A client folder under the temp path, with the zips and manifests that the tests install into it.
/// </summary>
sealed class TestClient
{
    /// <summary>
    /// Eight hex characters of a new Guid keep tests apart. The tests expect Root, Settings, the
    /// journal, the lock file and backups all inside Parent.
    /// </summary>
    public readonly string Parent = Path.Combine(Path.GetTempPath(), "origins-" + Guid.NewGuid().ToString("N")[..8]);
    public string Root => Path.Combine(Parent, "Client");
    public string Settings => Path.Combine(Parent, "Settings");
    public string Journal => Path.Combine(Parent, ".Client.origins-transaction.json");

    /// <summary>
    /// Lowercase hex, the form the manifests and tests compare.
    /// </summary>
    public static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Writes the zip of a small client of this version and returns the manifest that describes it.
    /// </summary>
    public (ZipSource Source, ClientManifest Manifest) Package(string version)
    {
        var files = new Dictionary<string, string>
        {
            ["Bin/Nksp.exe"] = "exe " + version,
            ["Data/Etc/Player0.plr"] = "player " + version,
            ["Data/Map.dat"] = "map " + version
        };
        Directory.CreateDirectory(Parent);
        // The zip is named after the version, so installing 1 and then 2 in one test leaves both
        // packages side by side.
        var zip = Path.Combine(Parent, version + ".zip");
        using (var archive = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
            foreach (var (path, text) in files)
                using (var writer = new StreamWriter(archive.CreateEntry(path).Open())) writer.Write(text);
        // StreamWriter writes UTF-8 without a byte-order mark, so these counts and hashes match
        // the zipped bytes. For example, "map 1" is 5 bytes.
        var listed = files.Select(f => new ClientFile(f.Key, Encoding.UTF8.GetByteCount(f.Value), Sha256(Encoding.UTF8.GetBytes(f.Value)))).ToList();
        // The archive hash and size are read from the finished zip, which the using block has
        // already closed.
        var manifest = new ClientManifest(1, Origins.ProjectId, version, "https://client-downloads.example/downloads/" + version + ".zip",
            Sha256(File.ReadAllBytes(zip)), new FileInfo(zip).Length, listed);
        return (new ZipSource(zip), manifest);
    }

    public Task<InstallResult> InstallAsync(string version, Installer? installer = null)
    {
        var (source, manifest) = Package(version);
        return (installer ?? new Installer()).InstallAsync(Root, manifest, source, null, CancellationToken.None);
    }

    public string Read(string relative) => File.ReadAllText(PathGuard.Child(Root, relative));
}

sealed class ZipSource(string zip) : IArtifactSource
{
    public Task DownloadAsync(ClientManifest manifest, string destination, IProgress<TransferProgress>? progress, CancellationToken token)
    {
        // File.Copy without overwrite throws if the destination already exists. The manifest,
        // progress and token go unused.
        File.Copy(zip, destination);
        return Task.CompletedTask;
    }
}
