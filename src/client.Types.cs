/*
 * Validates client manifests, installed-client markers and file-system paths before a Windows
 * client folder is installed or checked. ClientManifest.Validate checks the version, download URL,
 * archive hash and size, then passes every listed path through PathGuard.RelativeFile and rejects
 * duplicates and entries that overlap a directory. InstalledClient reuses that manifest check for
 * the marker read by PathGuard.ReadInstalled. PathGuard.Root must accept a folder before Child,
 * ReadInstalled or OutsideClient use it, since they rely on its normalized form with no trailing
 * separator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace OriginsLauncher.Core;
/// <summary>
/// Sizes are bytes: the archive and each file may be at most 20 GiB, and the files together at most
/// 100 GiB.
/// </summary>
public sealed record ClientManifest(int FormatVersion, string ProjectId, string Version, string DownloadUrl, string Sha256, long Size, List<ClientFile> Files)
{
    public void Validate()
    {
        if (FormatVersion != 1 || ProjectId != Origins.ProjectId) throw new LauncherException("Манифест относится к другому проекту или формату.");
        if (string.IsNullOrWhiteSpace(Version) || !Regex.IsMatch(Version, "^[A-Za-z0-9._-]{1,64}$")) throw new LauncherException("Некорректная версия клиента.");
        ValidateUrl(DownloadUrl);
        if (!HashValid(Sha256) || Size is < 1 or > 21474836480L) throw new LauncherException("Некорректный размер или SHA-256 архива.");
        if (Files is null || Files.Count is < 1 or > 100000) throw new LauncherException("Некорректный список файлов клиента.");
        // Paths are compared ignoring case, so "Bin/a.dll" and "bin/A.dll" count as duplicates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var f in Files)
        {
            if (f is null) throw new LauncherException("Пустая запись в манифесте.");
            var normalized = PathGuard.RelativeFile(f.Path);
            if (normalized != f.Path || !seen.Add(normalized) || f.Size is < 0 or > 21474836480L || !HashValid(f.Sha256)) throw new LauncherException("Некорректная или повторная запись файла: " + f.Path);
            // checked makes an overflowing sum throw OverflowException rather than wrap around.
            total = checked(total + f.Size);
        }
        // Because seen ignores case, "bin/nksp.exe" also satisfies the required-entry check.
        if (total > 100L * 1024 * 1024 * 1024 || !seen.Contains("Bin/Nksp.exe")) throw new LauncherException("Манифест не содержит стандартный Bin/Nksp.exe или слишком велик.");
        // For each path, strips one segment at a time and looks up every ancestor. For
        // "Bin/Nksp.exe" it checks "Bin", so a separate file entry named "Bin" is rejected.
        foreach (var path in seen) { var parent = path; while (parent.Contains('/')) { parent = parent[..parent.LastIndexOf('/')]; if (seen.Contains(parent)) throw new LauncherException("Файл перекрывает каталог в манифесте."); } }
    }
    public static bool HashValid(string? value) => value is not null && Regex.IsMatch(value, "^[a-fA-F0-9]{64}$");
    public static Uri ValidateUrl(string value) { if (!Uri.TryCreate(value, UriKind.Absolute, out var u) || u.Scheme != "https" || !u.IsDefaultPort || u.Host != "client-downloads.example" || u.UserInfo.Length != 0 || u.Fragment.Length != 0) throw new LauncherException("Разрешены только защищённые загрузки с client-downloads.example."); return u; }
}
public sealed record InstalledClient(string ProjectId, string InstallationId, string Version, string ArchiveSha256, DateTimeOffset InstalledAt, List<ClientFile> Files)
{
    /// <summary>
    /// Builds a manifest with a fixed HTTPS URL and a size of 1 so that only the version, hash and
    /// file-list rules decide validity.
    /// </summary>
    public void Validate() { if (ProjectId != Origins.ProjectId || !Guid.TryParseExact(InstallationId, "N", out _) || !ClientManifest.HashValid(ArchiveSha256)) throw new LauncherException("Маркер папки Origins повреждён."); new ClientManifest(1, ProjectId, Version, "https://client-downloads.example/downloads/installed.zip", ArchiveSha256, 1, Files).Validate(); }
}
public sealed record TransferProgress(string Stage, double Percent, string Detail, bool CanCancel = true);
/// <summary>
/// Valid is true only when Damaged is empty; CustomizedSettings may be null.
/// </summary>
public sealed record VerificationResult(int Checked, IReadOnlyList<string> Damaged, IReadOnlyList<string>? CustomizedSettings = null) { public bool Valid => Damaged.Count == 0; }
public static class PathGuard
{
    public static string RelativeFile(string name)
    {
        // Names must use '/' as the separator and must not be absolute, and control characters and
        // the listed Windows-reserved characters are refused.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 220 || name.StartsWith('/') || name.StartsWith('\\') || name.Contains('\\') || name.Any(c => c < 32 || ":*?\"<>|".Contains(c))) throw new LauncherException("Небезопасный путь в пакете клиента.");
        // Empty segments from "a//b" are rejected, as are "." and "..", trailing spaces or dots,
        // the ".origins-" prefix and reserved device names with or without an extension, such as
        // "nul.txt".
        foreach (var part in name.Split('/'))
            if (part is "" or "." or ".." || part.EndsWith(' ') || part.EndsWith('.') || part.StartsWith(".origins-", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9]|CONIN\\$|CONOUT\\$)(\\.|$)", RegexOptions.IgnoreCase)) throw new LauncherException("Небезопасное имя файла в пакете клиента.");
        return name;
    }
    public static string Root(string value, int maxLength = 160)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows required");
        // Rejects UNC paths and any colon after the drive letter, for example "C:\game:stream".
        if (string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value) || value.StartsWith("\\\\") || value.IndexOf(':', 2) >= 0) throw new LauncherException("Выбери локальную папку клиента с полным путём.");
        // "C:\" becomes "C:" once trimmed, so its length of 2 fails the check and installing at a
        // drive root is refused.
        var full = Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar); if (full.Length <= 3 || full.Length > maxLength || Path.GetPathRoot(full)?.TrimEnd('\\') == full) throw new LauncherException("Нельзя устанавливать клиент в корень диска или слишком длинный путь.");
        // Applies the client file-name rules to the folder's own name and rejects links on the
        // folder or any of its ancestors.
        RelativeFile(Path.GetFileName(full)); NoReparse(full); if (File.Exists(full)) throw new LauncherException("Выбран файл вместо папки клиента.");
        return full;
    }
    /// <summary>
    /// Adds the separator before the prefix test so that, with root "C:\Game", a result of
    /// "C:\Game2\x" is refused.
    /// </summary>
    public static string Child(string root, string relative) { RelativeFile(relative); var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar))); if (!full.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) throw new LauncherException("Путь выходит за папку клиента."); NoReparse(full); return full; }
    public static void NoReparse(string value)
    {
        var item = Path.GetFullPath(value);
        // Walks up from the path to the drive root. Missing elements are skipped, and the loop
        // ends when GetDirectoryName returns null at the root.
        while (!string.IsNullOrEmpty(item)) { try { var a = File.GetAttributes(item); if ((a & FileAttributes.ReparsePoint) != 0) throw new LauncherException("Папка или файл является ссылкой. Выбери обычную локальную папку."); } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { } item = Path.GetDirectoryName(item) ?? ""; }
    }
    public static InstalledClient? ReadInstalled(string root)
    {
        // Allows up to 512 characters here, more than the default of 160 used when choosing a
        // folder. A missing folder, or an empty one without a marker, returns null.
        root = Root(root, 512); if (!Directory.Exists(root)) return null;
        var marker = Path.Combine(root, Origins.Marker); NoReparse(marker);
        if (!File.Exists(marker)) { if (Directory.EnumerateFileSystemEntries(root).Any()) throw new LauncherException("Папка не пуста и не принадлежит Origins. Выбери новую пустую папку — другой клиент изменён не будет."); return null; }
        if (new FileInfo(marker).Length > 32L * 1024 * 1024) throw new LauncherException("Маркер клиента слишком велик.");
        // JSON errors are rethrown as LauncherException; a null result counts as an empty marker.
        InstalledClient m; try { m = JsonSerializer.Deserialize<InstalledClient>(File.ReadAllText(marker), Origins.Json) ?? throw new LauncherException("Пустой маркер Origins."); }
        catch (JsonException) { throw new LauncherException("Маркер Origins повреждён. Установка остановлена."); }
        m.Validate(); return m;
    }
    /// <summary>
    /// Expects root as Root returns it, with no trailing separator; a path equal to the root or
    /// inside it throws.
    /// </summary>
    public static void OutsideClient(string root, string path) { var a = Path.GetFullPath(path); if (a.Equals(root, StringComparison.OrdinalIgnoreCase) || a.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) throw new LauncherException("Лаунчер и его настройки должны находиться вне папки клиента."); }
}
public enum CommitPhase { OldMoved, NewMoved }
/// <summary>
/// Abstraction for fetching a manifest's archive to a destination path, with optional progress
/// reports and cancellation.
/// </summary>
public interface IArtifactSource { Task DownloadAsync(ClientManifest manifest, string destination, IProgress<TransferProgress>? progress, CancellationToken token); }
