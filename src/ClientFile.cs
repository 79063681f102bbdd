/*
 * Manifest entry: relative file path, byte size and expected SHA-256.
 */
namespace OriginsLauncher.Core;

public sealed record ClientFile(string Path,long Size,string Sha256);
