/*
 * Exercises Installer end to end on temporary client folders built by TestClient. The tests cover
 * a fresh install and an update that keeps player settings and backs up the old client. They also
 * cover verification of damaged and customized files, and recovery after an interrupted commit.
 * Hash mismatches and failed commits must leave the old client in place, and a locked or foreign
 * folder must be refused. CommitProbe lets a test fail the commit at a chosen CommitPhase.
 * PathGuard.ReadInstalled tells which installation currently occupies the root.
 */
using System.Text.Json;
using OriginsLauncher.Core;

namespace OriginsLauncher.Core.Tests;

public class InstallerTests
{
    static CancellationToken Token => TestContext.Current.CancellationToken;

    [Fact]
    public async Task InstallIntoEmptyFolder()
    {
        var client = new TestClient();
        var result = await client.InstallAsync("1");
        Assert.Null(result.BackupDirectory);
        Assert.Equal("map 1", client.Read("Data/Map.dat"));
        // The installed record must carry the returned id. The folder was empty before, so no
        // backup directory may appear beside Root.
        Assert.Equal(result.Client.InstallationId, PathGuard.ReadInstalled(client.Root)?.InstallationId);
        Assert.Empty(Directory.GetDirectories(client.Parent, "*backup*"));
    }

    [Fact]
    public async Task UpdateKeepsPlayerFilesAndBacksUpOldClient()
    {
        var client = new TestClient();
        var old = await client.InstallAsync("1");
        // The player edits Player0.plr between installs, so the update must keep this copy rather
        // than the packaged "player 2".
        File.WriteAllText(PathGuard.Child(client.Root, "Data/Etc/Player0.plr"), "my keys");
        var result = await client.InstallAsync("2", new Installer { SettingsDirectory = client.Settings });
        Assert.Equal("map 2", client.Read("Data/Map.dat"));
        Assert.Equal("my keys", client.Read("Data/Etc/Player0.plr"));
        // The settings copy goes under SettingsDirectory, in a folder named after the old
        // installation id, and keeps its relative path.
        Assert.Equal("my keys", File.ReadAllText(Path.Combine(client.Settings, old.Client.InstallationId, "Data", "Etc", "Player0.plr")));
        // BackupDirectory is set after an update and holds the previous client's files.
        Assert.Equal("map 1", File.ReadAllText(Path.Combine(result.BackupDirectory!, "Data", "Map.dat")));
    }

    [Fact]
    public async Task VerifyReportsDamagedAndCustomizedFiles()
    {
        var client = new TestClient();
        await client.InstallAsync("1");
        var installer = new Installer();
        var clean = await installer.VerifyAsync(client.Root, null, Token);
        Assert.True(clean.Valid);
        // Checked counts all three files of the package.
        Assert.Equal(3, clean.Checked);

        File.WriteAllText(PathGuard.Child(client.Root, "Data/Etc/Player0.plr"), "my keys");
        var customized = await installer.VerifyAsync(client.Root, null, Token);
        // A changed Player0.plr leaves the result valid and is reported under CustomizedSettings.
        // A changed Map.dat makes the result invalid and is reported under Damaged.
        Assert.True(customized.Valid);
        Assert.Equal(["Data/Etc/Player0.plr"], customized.CustomizedSettings!);

        File.WriteAllText(PathGuard.Child(client.Root, "Data/Map.dat"), "broken");
        var damaged = await installer.VerifyAsync(client.Root, null, Token);
        Assert.False(damaged.Valid);
        Assert.Equal(["Data/Map.dat"], damaged.Damaged);
    }

    [Fact]
    public async Task RecoverRestoresOldClientAfterCrash()
    {
        var client = new TestClient();
        var old = await client.InstallAsync("1");
        // The probe records what the commit left on disk after moving the old client away; its
        // throw is rolled back, and the test then lays that state down again, as a crash leaves it.
        string journal = "", backup = "";
        var crashing = new Installer
        {
            CommitProbe = phase =>
            {
                if (phase != CommitPhase.OldMoved) return;
                journal = File.ReadAllText(client.Journal);
                backup = Directory.GetDirectories(client.Parent, "*backup*").Single();
                throw new IOException("crash");
            }
        };
        // The probe's IOException escapes InstallAsync after the rollback has put the client back
        // at Root.
        await Assert.ThrowsAsync<IOException>(() => client.InstallAsync("2", crashing));
        // Moving the client into the backup folder rebuilds the disk as the OldMoved phase left
        // it. The journal is written back below.
        Directory.Move(client.Root, backup);

        // Copies the real journal but points Root at a different folder, so Recover must refuse
        // it.
        var foreign = JsonSerializer.Deserialize<InstallJournal>(journal, Origins.Json)! with { Root = client.Root + "2" };
        Installer.WriteJson(client.Journal, foreign);
        var refused = Assert.Throws<LauncherException>(() => new Installer().Recover(client.Root));
        Assert.Equal("Журнал установки не принадлежит выбранной папке.", refused.Message);

        File.WriteAllText(client.Journal, journal);
        // With the real journal, Recover restores the old client, returns the success message and
        // deletes the journal.
        Assert.Equal("Незавершённая установка отменена; прежний клиент восстановлен.", new Installer().Recover(client.Root));
        Assert.Equal(old.Client.InstallationId, PathGuard.ReadInstalled(client.Root)?.InstallationId);
        Assert.False(File.Exists(client.Journal));
    }

    [Theory]
    [InlineData(true, "SHA-256 архива не совпал. Установка остановлена, текущий клиент не изменён.")]
    [InlineData(false, "Не совпал SHA-256 файла: Data/Map.dat")]
    public async Task MismatchedArchiveLeavesOldClient(bool archiveHash, string message)
    {
        var client = new TestClient();
        var old = await client.InstallAsync("1");
        var (source, manifest) = client.Package("2");
        var wrong = new string('0', 64);
        // One case swaps the archive hash and the other swaps only Map.dat's hash. Each must stop
        // with its own message and leave version 1 at Root.
        manifest = archiveHash ? manifest with { Sha256 = wrong }
            : manifest with { Files = manifest.Files.Select(f => f.Path == "Data/Map.dat" ? f with { Sha256 = wrong } : f).ToList() };
        var error = await Assert.ThrowsAsync<LauncherException>(() => new Installer().InstallAsync(client.Root, manifest, source, null, Token));
        Assert.Equal(message, error.Message);
        Assert.Equal("map 1", client.Read("Data/Map.dat"));
        Assert.Equal(old.Client.InstallationId, PathGuard.ReadInstalled(client.Root)?.InstallationId);
    }

    [Fact]
    public async Task FailedCommitRollsBack()
    {
        var client = new TestClient();
        var old = await client.InstallAsync("1");
        // Failing at NewMoved must still roll back fully: the old files and id come back, the
        // journal is removed and no backup stays behind.
        var failing = new Installer { CommitProbe = phase => { if (phase == CommitPhase.NewMoved) throw new IOException("disk"); } };
        await Assert.ThrowsAsync<IOException>(() => client.InstallAsync("2", failing));
        Assert.Equal("map 1", client.Read("Data/Map.dat"));
        Assert.Equal(old.Client.InstallationId, PathGuard.ReadInstalled(client.Root)?.InstallationId);
        Assert.False(File.Exists(client.Journal));
        Assert.Empty(Directory.GetDirectories(client.Parent, "*backup*"));
    }

    [Fact]
    public async Task RefusesBusyOrForeignFolder()
    {
        var client = new TestClient();
        Directory.CreateDirectory(client.Parent);
        // Holding the lock file beside Root with FileShare.None makes the installer treat the
        // folder as busy.
        using (new FileStream(Path.Combine(client.Parent, ".Client.origins-lock"), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
        {
            var busy = await Assert.ThrowsAsync<LauncherException>(() => client.InstallAsync("1"));
            Assert.Equal("Эта папка уже обрабатывается другим лаунчером. Дождись завершения.", busy.Message);
        }
        Directory.CreateDirectory(client.Root);
        File.WriteAllText(Path.Combine(client.Root, "other.txt"), "another game");
        var foreign = await Assert.ThrowsAsync<LauncherException>(() => client.InstallAsync("1"));
        Assert.StartsWith("Папка не пуста и не принадлежит Origins.", foreign.Message);
        // The foreign folder keeps only its own file, so the refused install wrote nothing into
        // it.
        Assert.Single(Directory.GetFileSystemEntries(client.Root));
    }
}
