/*
 * Shared project constants: the id written into markers, journals and work folders, the client
 * marker file name, the manifest address, and JSON options that use camel-case names, ignore case
 * when reading and indent output.
 */
using System.Text.Json;

namespace OriginsLauncher.Core;

public static class Origins
{
    public const string ProjectId="lastchaos-origins-classic2009";
    public const string ManifestUrl="https://game-launcher.example/launcher/client-manifest.json";
    public const string Marker=".origins-client.json";
    public static readonly JsonSerializerOptions Json=new(){PropertyNameCaseInsensitive=true,PropertyNamingPolicy=JsonNamingPolicy.CamelCase,WriteIndented=true};
}
