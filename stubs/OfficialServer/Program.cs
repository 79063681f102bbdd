// Stand-in for the launcher's official server, which can't be had here. Given a client folder and a
// version, it packs the folder into a zip and serves the client manifest computed from what it packed,
// and the zip at the manifest's download address. Runs natively; its address and certificate are set
// on the command line (see stubs/serve).
// Usage: OfficialServer FOLDER VERSION [ASP.NET Core settings such as --urls]
using System.IO.Compression;
using System.Security.Cryptography;
using OriginsLauncher.Core;

var folder = Path.GetFullPath(args[0]);
var version = args[1];
var zip = new MemoryStream();
ZipFile.CreateFromDirectory(folder, zip);
var archive = zip.ToArray();
var name = "client-" + version + ".zip";
// The file list is read back from the zip itself, so the manifest describes exactly what is served.
using var packed = new ZipArchive(new MemoryStream(archive));
var files = packed.Entries.Where(entry => !entry.FullName.EndsWith('/'))
    .Select(entry => { using var content = entry.Open(); return new ClientFile(entry.FullName, entry.Length, Sha256(content)); })
    .ToList();
var manifest = new ClientManifest(1, Origins.ProjectId, version, "https://client-downloads.example/downloads/" + name,
    Sha256(new MemoryStream(archive)), archive.Length, files);

var app = WebApplication.Create(args[2..]);
app.MapGet("/launcher/client-manifest.json", () => Results.Json(manifest, Origins.Json));
app.MapGet("/downloads/" + name, () => Results.Bytes(archive, "application/zip"));
app.Run();

static string Sha256(Stream data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
