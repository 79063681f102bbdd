/*
 * Copies the client's user settings files out of the client folder before the client is replaced.
 * For each listed relative path that exists, the file goes to the same relative path under the
 * stage folder. When a settings directory is given, it is also copied under that directory in a
 * subfolder named by the installation id. IsMutable checks a relative path against the list,
 * ignoring case.
 */
namespace OriginsLauncher.Core;

public static class ClientPreferences
{
    public static readonly string[] Paths =
    [
        "Data/Etc/Controls0.ctl",
        "Data/Etc/Player0.plr",
        "Data/Etc/ps.dat"
    ];

    public static bool IsMutable(string file) => Paths.Contains(file, StringComparer.OrdinalIgnoreCase);

    public static void Preserve(string client, string stage, string? settingsDirectory, string installationId)
    {
        foreach (var file in Paths)
        {
            var current = PathGuard.Child(client, file);
            if (!File.Exists(current)) continue;
            var length = new FileInfo(current).Length;
            // The cap is 4 * 1024 * 1024 = 4,194,304 bytes. Files earlier in the list have already
            // been copied when a later one throws.
            if (length > 4 * 1024 * 1024) throw new LauncherException("Файл пользовательских настроек слишком велик: " + file);
            var staged = PathGuard.Child(stage, file);
            Directory.CreateDirectory(Path.GetDirectoryName(staged)!);

            if (settingsDirectory is not null)
            {
                // These checks run for each existing file, and only when a settings directory is
                // passed.
                PathGuard.OutsideClient(client, settingsDirectory);
                PathGuard.NoReparse(settingsDirectory);
                // The result is settingsDirectory/installationId/file, for example
                // <dir>/<id>/Data/Etc/ps.dat.
                var saved = PathGuard.Child(Path.Combine(settingsDirectory, installationId), file);
                Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
                File.Copy(current, saved, true);
            }

            // Старый клиент мог хранить общие файлы рядом с самим собою. Путь
            // файла остаётся прежним, поэтому переназначение клиента не теряет
            // управление, профиля и прогресса.
            File.Copy(current, staged, true);
        }
    }
}
