/*
 * Detects and starts the client's Bin/Nksp.exe. StartVerified refuses to start unless three things
 * hold: an install record exists, a verification covers every recorded file, and no copy from this
 * folder is running. It then starts the process built by CreateStartInfo. If Windows answers 740,
 * it retries once with a runas elevation request. CreateStartInfo itself requires the record to
 * list Bin/Nksp.exe and the file to exist.
 */
using System.Diagnostics;

namespace OriginsLauncher.Core;

public static class GameLaunch
{
    /// <summary>
    /// Processes are first matched by name, then by full executable path. The path is root joined
    /// with Bin\Nksp.exe exactly as passed, compared ignoring case.
    /// </summary>
    public static bool IsRunning(string root)
    {
        foreach (var process in Process.GetProcessesByName("Nksp"))
        {
            using (process)
            {
                try
                {
                    var path = process.MainModule?.FileName;
                    if (path?.Equals(Path.Combine(root, "Bin", "Nksp.exe"), StringComparison.OrdinalIgnoreCase) == true)
                        return true;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Без права чтения пути считаем, что клиент уже запущен.
                    return true;
                }
                catch (InvalidOperationException)
                {
                    // Процесс завершился между перечислением и проверкой пути.
                }
            }
        }
        return false;
    }

    public static ProcessStartInfo CreateStartInfo(string selectedRoot)
    {
        // Запуск изменённого Nksp.exe обходит надёжную проверку SHA-256 и
        // делает лаунчер доставкой произвольного кода. Требуем намерение
        // именно вести установленный официальный клиент.
        var root = PathGuard.Root(selectedRoot, 160);
        // A missing install record blocks the start before any file check.
        if (PathGuard.ReadInstalled(root) is not { } installed)
            throw new LauncherException("Установи и проверь клиент перед запуском.");
        var executable = PathGuard.Child(root, "Bin/Nksp.exe");
        // The record path is compared in its forward-slash form, ignoring case.
        if (!installed.Files.Any(f => f.Path.Equals("Bin/Nksp.exe", StringComparison.OrdinalIgnoreCase)) ||
            !File.Exists(executable))
            throw new LauncherException("Стандартный Bin/Nksp.exe не найден. Восстанови клиент.");

        // With shell execution off, a refusal from Windows surfaces as a Win32Exception carrying
        // its native code.
        return new ProcessStartInfo
        {
            FileName = executable,
            Arguments = "dlwltnr",
            WorkingDirectory = root,
            UseShellExecute = false
        };
    }

    public static Process StartVerified(string root, VerificationResult verification)
        => StartVerifiedCore(root, verification, Process.Start);

    /// <summary>
    /// The start function is a parameter. StartVerified passes Process.Start.
    /// </summary>
    internal static Process StartVerifiedCore(string root, VerificationResult verification, Func<ProcessStartInfo, Process?> start)
    {
        // 740 — требуется повышение прав, 1223 — отмена UAC, остальное —
        // честный отказ ОС.
        var installed = PathGuard.ReadInstalled(PathGuard.Root(root, 160))
            ?? throw new LauncherException("Клиент ещё не установлен.");
        // The check count must equal the recorded count exactly. For example, 499 checked of 500
        // recorded is rejected even when Valid is true.
        if (!verification.Valid || verification.Checked != installed.Files.Count)
            throw new LauncherException("Запуск остановлен: сначала восстанови файлы клиента.");
        if (IsRunning(root))
            throw new LauncherException("Игра уже запущена из этой папки.");
        try
        {
            // The inner catch handles only 740. Exceptions from the elevated retry fall through to
            // the outer catches below.
            try { return start(CreateStartInfo(root)) ?? throw new LauncherException("Windows не смог запустить клиент."); }
            catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 740)
            {
                // Повторный запуск того же файла с runas после запроса UAC.
                return start(CreateElevatedStartInfo(root)) ?? throw new LauncherException("Windows не смог запустить клиент после запроса разрешения.");
            }
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            // Code 1223 is caught here whether it comes from the first attempt or the elevated
            // retry.
            throw new LauncherException("Запуск отменён в окне Windows. Стандартный клиент требует подтверждения администратора. Нажми «Играть» и подтверди запрос Windows.");
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            throw new LauncherException($"Windows не смог запустить клиент (код {e.NativeErrorCode}). Проверь файлы клиента и журнал OriginsLauncher.");
        }
    }

    /// <summary>
    /// Тот же стандартный Nksp.exe, но с запросом повышения прав через UAC
    /// (ошибка 740); отказ (1223) обрабатывается отдельно в StartVerifiedCore.
    /// </summary>
    public static ProcessStartInfo CreateElevatedStartInfo(string root)
    {
        // The elevated info is rebuilt through CreateStartInfo, so the record and executable
        // checks run again. Shell execution must be on for Verb to take effect.
        var start = CreateStartInfo(root);
        start.UseShellExecute = true;
        start.Verb = "runas";
        return start;
    }
}
