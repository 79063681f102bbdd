/*
 * Checks how GameLaunch.StartVerifiedCore turns a verification result into a process start. Each
 * test first installs version 1 through TestClient and verifies it. It then passes a starter
 * delegate in place of a real process start, so no game runs. The test inspects either the
 * ProcessStartInfo values the delegate receives or the LauncherException that is thrown.
 */
using System.ComponentModel;
using System.Diagnostics;
using OriginsLauncher.Core;

namespace OriginsLauncher.Core.Tests;

public class GameLaunchTests
{
    static async Task<(TestClient Client, VerificationResult Verified)> InstalledAsync()
    {
        var client = new TestClient();
        await client.InstallAsync("1");
        return (client, await new Installer().VerifyAsync(client.Root, null, TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task StartsVerifiedClient()
    {
        var (client, verified) = await InstalledAsync();
        var started = new List<ProcessStartInfo>();
        // The starter records each ProcessStartInfo and hands back the current process. The
        // executable, the fixed arguments and the working directory must all point into the client
        // root.
        GameLaunch.StartVerifiedCore(client.Root, verified, info => { started.Add(info); return Process.GetCurrentProcess(); });
        var start = Assert.Single(started);
        Assert.Equal(Path.Combine(client.Root, "Bin", "Nksp.exe"), start.FileName);
        Assert.Equal("dlwltnr", start.Arguments);
        Assert.Equal(client.Root, start.WorkingDirectory);
    }

    [Fact]
    public async Task RefusesInvalidOrPartialVerification()
    {
        var (client, verified) = await InstalledAsync();
        // Both results must be refused: one lists a damaged file, and one has a Checked count of
        // 2, below the three installed files. The starter throws if it is ever called, so a start
        // attempt would fail the test.
        foreach (var result in new[] { verified with { Damaged = ["Data/Map.dat"] }, verified with { Checked = 2 } })
        {
            var error = Assert.Throws<LauncherException>(() => GameLaunch.StartVerifiedCore(client.Root, result, _ => throw new InvalidOperationException("started")));
            Assert.Equal("Запуск остановлен: сначала восстанови файлы клиента.", error.Message);
        }
    }

    [Fact]
    public async Task ElevationRetriedAndCancelReported()
    {
        var (client, verified) = await InstalledAsync();
        var started = new List<ProcessStartInfo>();
        GameLaunch.StartVerifiedCore(client.Root, verified, info =>
        {
            started.Add(info);
            // The first call throws Win32Exception 740. The second call succeeds, and its start
            // info must use the runas verb with shell execute.
            return started.Count == 1 ? throw new Win32Exception(740) : Process.GetCurrentProcess();
        });
        Assert.Equal("runas", started[1].Verb);
        Assert.True(started[1].UseShellExecute);

        // A starter that always throws Win32Exception 1223 must surface as a LauncherException
        // carrying the Windows-cancel message.
        var cancelled = Assert.Throws<LauncherException>(() => GameLaunch.StartVerifiedCore(client.Root, verified, _ => throw new Win32Exception(1223)));
        Assert.StartsWith("Запуск отменён в окне Windows.", cancelled.Message);
    }
}
