/*
 * Gives ClientManifest.Validate manifests that each break one rule and compares the
 * LauncherException message. The broken rules are: a path leaving the root, a path matching
 * Bin/Nksp.exe except for case, a file named like a directory, a missing Bin/Nksp.exe, and a
 * download URL on a disallowed host.
 */
using OriginsLauncher.Core;

namespace OriginsLauncher.Core.Tests;

public class ManifestTests
{
    [Theory]
    [InlineData("../Bin/Nksp.exe", "https://client-downloads.example/downloads/1.zip", "Небезопасное имя файла в пакете клиента.")]
    [InlineData("bin/nksp.exe", "https://client-downloads.example/downloads/1.zip", "Некорректная или повторная запись файла: bin/nksp.exe")]
    [InlineData("Bin", "https://client-downloads.example/downloads/1.zip", "Файл перекрывает каталог в манифесте.")]
    [InlineData(null, "https://client-downloads.example/downloads/1.zip", "Манифест не содержит стандартный Bin/Nksp.exe или слишком велик.")]
    [InlineData("Data/Map.dat", "https://downloads.example/downloads/1.zip", "Разрешены только защищённые загрузки с client-downloads.example.")]
    public void ValidateRefuses(string? extra, string url, string message)
    {
        var hash = new string('a', 64);
        // A null extra builds a list without Bin/Nksp.exe. Otherwise the extra entry sits next to
        // Bin/Nksp.exe with the same size and hash.
        List<ClientFile> files = extra is null ? [new("Data/Map.dat", 1, hash)] : [new("Bin/Nksp.exe", 1, hash), new(extra, 1, hash)];
        var manifest = new ClientManifest(1, Origins.ProjectId, "1", url, hash, 1, files);
        Assert.Equal(message, Assert.Throws<LauncherException>(manifest.Validate).Message);
    }
}
