using JalraVo.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JalraVo.Services;

public sealed class LauncherUpdateService
{
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(LauncherConfig.LauncherUpdateBaseUrl),
        Timeout = TimeSpan.FromMinutes(15)
    };

    public async Task<LauncherUpdateManifest?> CheckAsync(CancellationToken ct = default)
    {
        using var response = await _http.GetAsync($"manifest.json?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}", ct);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        var manifest = await JsonSerializer.DeserializeAsync<LauncherUpdateManifest>(
            stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
            ct) ?? throw new InvalidDataException("Получен пустой манифест обновления лаунчера.");

        var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
        if (!Version.TryParse(manifest.Version, out var latest) || latest <= current)
            return null;
        return manifest;
    }

    public static void MarkVersionAsSkipped(string version)
    {
        try
        {
            var appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenvoTia");
            Directory.CreateDirectory(appDir);
            File.WriteAllText(Path.Combine(appDir, "skip_update.txt"), version);
        }
        catch { }
    }

    private static string? GetSkippedVersion()
    {
        try
        {
            var path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenvoTia"), "skip_update.txt");
            if (File.Exists(path))
                return File.ReadAllText(path).Trim();
        }
        catch { }
        return null;
    }

    public static void StartUpdater(string stagingDirectory)
    {
        var updater = Path.Combine(stagingDirectory, "VortexUpdater.exe");
        if (!File.Exists(updater))
        {
            var localUpdater = Path.Combine(AppContext.BaseDirectory, "VortexUpdater.exe");
            if (!File.Exists(localUpdater))
                throw new FileNotFoundException("В обновлении отсутствует VortexUpdater.exe.", updater);

            File.Copy(localUpdater, updater, true);
            foreach (var ext in new[] { ".pdb", ".dll", ".deps.json", ".runtimeconfig.json" })
            {
                var assoc = Path.Combine(AppContext.BaseDirectory, "VortexUpdater" + ext);
                if (File.Exists(assoc))
                {
                    try { File.Copy(assoc, Path.Combine(stagingDirectory, "VortexUpdater" + ext), true); }
                    catch { }
                }
            }
        }

        var target = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var executable = Path.GetFileName(Environment.ProcessPath) ?? "RenvoTia.exe";

        Process.Start(new ProcessStartInfo(updater)
        {
            UseShellExecute = false,
            ArgumentList =
            {
                "--pid", Environment.ProcessId.ToString(),
                "--source", stagingDirectory,
                "--target", target,
                "--launch", executable
            }
        });
    }

    private static string GetSafePath(string rootDirectory, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath)) throw new InvalidDataException("Пустой путь обновления.");
        var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (Path.IsPathRooted(normalized)) throw new InvalidDataException($"Недопустимый путь обновления: {relativePath}");

        var root = Path.GetFullPath(rootDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(Path.Combine(root, normalized));
        if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Недопустимый путь обновления: {relativePath}");
        return fullPath;
    }

    private static string EncodePath(string path)
        => string.Join('/', path.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));
}
