/*
 * Immutable record of a project id, root, id and previous-installation details.
 */
namespace OriginsLauncher.Core;
internal sealed record InstallJournal(string ProjectId, string Root, string Id, bool OldHadDirectory, string? OldInstallationId);
