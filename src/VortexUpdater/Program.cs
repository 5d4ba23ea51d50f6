using System.Diagnostics;

namespace JalraVo.Updater;

// Ставит обновление лаунчера: ждёт выхода лаунчера, переносит файлы из папки загрузки в папку лаунчера
// (заменяемые сохраняет как *.vortex-bak) и запускает лаунчер. При ошибке папка лаунчера остаётся прежней, и лаунчер запускается снова.
internal static class Program
{
    private static int Main(string[] args)
    {
        string? Arg(string name)
        {
            var index = Array.IndexOf(args, name);
            // The value is the argument after the name. A name given last yields null.
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        }

        var source = Arg("--source");
        var target = Arg("--target");
        var launch = Arg("--launch");
        if (!int.TryParse(Arg("--pid"), out var pid) || source is null || target is null || launch is null)
            return Fail("Использование: VortexUpdater --pid <процесс> --source <папка обновления> --target <папка лаунчера> --launch <файл запуска>");

        try
        {
            // ArgumentException means no process has this id.
            using var launcher = Process.GetProcessById(pid);
            if (!launcher.WaitForExit(TimeSpan.FromMinutes(1)))
                return Fail("Лаунчер не закрылся за минуту, обновление не установлено.");
        }
        catch (ArgumentException)
        {
            // Процесс уже завершился.
        }

        void Launch() => Process.Start(new ProcessStartInfo(Path.Combine(target, launch)) { UseShellExecute = false, WorkingDirectory = target })?.Dispose();

        var replaced = new List<string>();
        var added = new List<string>();
        var createdFolders = new List<string>();
        try
        {
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var destination = Path.Combine(target, Path.GetRelativePath(source, file));
                // Missing folders are recorded deepest first before they are created, so the
                // rollback removes only the folders made here.
                for (var folder = Path.GetDirectoryName(destination)!; !Directory.Exists(folder); folder = Path.GetDirectoryName(folder)!)
                    createdFolders.Add(folder);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                if (File.Exists(destination))
                {
                    // An older .vortex-bak is overwritten. Backups stay after success.
                    Retry(() => File.Move(destination, destination + ".vortex-bak", true));
                    // The file is listed before the copy, so the rollback restores it even if the
                    // copy fails.
                    replaced.Add(destination);
                }
                else
                {
                    added.Add(destination);
                }
                File.Copy(file, destination, true);
            }

            Launch();
            return 0;
        }
        catch (Exception ex)
        {
            foreach (var path in added)
                try { File.Delete(path); } catch { }
            foreach (var path in replaced)
                try { File.Move(path + ".vortex-bak", path, true); } catch { }
            foreach (var folder in createdFolders)
                try { Directory.Delete(folder, true); } catch { }
            // Лаунчер уже закрылся: запускаем прежнюю версию снова.
            try { Launch(); } catch { }
            return Fail($"Обновление не установлено, файлы лаунчера восстановлены: {ex.Message}");
        }
    }

    private static void Retry(Action action)
    {
        // Только что закрытый лаунчер может ещё недолго держать свои файлы.
        for (var attempt = 1; ; attempt++)
        {
            // Ten attempts 500 ms apart, about 4.5 s. The tenth IOException propagates.
            try { action(); return; }
            catch (IOException) when (attempt < 10) { Thread.Sleep(500); }
        }
    }

    private static int Fail(string message)
    {
        Console.Error.WriteLine(message);
        // The window waits for Enter only when input is interactive.
        if (!Console.IsInputRedirected)
        {
            Console.WriteLine("Нажмите Enter, чтобы закрыть окно.");
            Console.ReadLine();
        }
        return 1;
    }
}
