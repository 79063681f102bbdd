/*
 * Pairs the installed client with an optional backup directory path.
 */
namespace OriginsLauncher.Core;
public sealed record InstallResult(InstalledClient Client, string? BackupDirectory);
