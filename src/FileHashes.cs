/*
 * Computes a file's SHA-256 as lowercase hex after a reparse-point check through PathGuard. Equal
 * compares two digests ignoring case.
 */
using System.Security.Cryptography;

namespace OriginsLauncher.Core;

public static class FileHashes
{
    public static async Task<string> Sha256Async(string file, CancellationToken token)
    {
        PathGuard.NoReparse(file);
        await using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read,
            256 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var digest = await SHA256.HashDataAsync(stream, token);
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    public static bool Equal(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);
}
