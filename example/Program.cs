// Does a launcher's part with the library: install ROOT [SETTINGS], verify ROOT, play ROOT, recover ROOT.
using System.Text;
using OriginsLauncher.Core;

Console.OutputEncoding = Encoding.UTF8;
// Exit codes: 2 for an unknown command or a missing ROOT, 1 when the library throws
// LauncherException, 0 on success; other exceptions are not caught here.
if (args.Length < 2 || args[0] is not ("install" or "verify" or "play" or "recover"))
{
    Console.Error.WriteLine("usage: install ROOT [SETTINGS] | verify ROOT | play ROOT | recover ROOT");
    return 2;
}
var root = args[1];
var token = CancellationToken.None;
try
{
    switch (args[0])
    {
        case "install":
            using (var source = new OfficialSource())
            {
                var manifest = await source.GetManifestAsync(token);
                // SETTINGS is optional: ElementAtOrDefault gives null when only two arguments were
                // passed.
                var installer = new Installer { SettingsDirectory = args.ElementAtOrDefault(2) };
                var result = await installer.InstallAsync(root, manifest, source, new ConsoleProgress(), token);
                Console.WriteLine($"version {result.Client.Version}, files {result.Client.Files.Count}, backup {result.BackupDirectory ?? "none"}");
            }
            break;
        case "verify":
            var verification = await new Installer().VerifyAsync(root, null, token);
            Console.WriteLine($"checked {verification.Checked}");
            Console.WriteLine("damaged: " + string.Join(", ", verification.Damaged));
            // CustomizedSettings can be null, so an empty collection takes its place and Join
            // still works.
            Console.WriteLine("customized: " + string.Join(", ", verification.CustomizedSettings ?? []));
            break;
        case "play":
            // Play verifies first and passes that result to StartVerified; disposing the Process
            // handle after printing its Id does not end the game.
            var verified = await new Installer().VerifyAsync(root, null, token);
            using (var process = GameLaunch.StartVerified(root, verified))
                Console.WriteLine($"started process {process.Id}");
            break;
        case "recover":
            // A null result from Recover prints "nothing to recover".
            Console.WriteLine(new Installer().Recover(root) ?? "nothing to recover");
            break;
    }
    return 0;
}
catch (LauncherException e)
{
    Console.WriteLine(e.Message);
    return 1;
}

sealed class ConsoleProgress : IProgress<TransferProgress>
{
    /// <summary>
    /// F0 rounds the percentage to a whole number, so 42.6 prints as 43%.
    /// </summary>
    public void Report(TransferProgress value) => Console.WriteLine($"{value.Stage}: {value.Percent:F0}% {value.Detail}");
}
