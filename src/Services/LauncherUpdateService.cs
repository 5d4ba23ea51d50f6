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

/// <summary>
/// Checks for launcher updates, downloads and verifies them, then hands the staged files to a
/// separate updater process.
/// </summary>
public sealed class LauncherUpdateService
{
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(LauncherConfig.LauncherUpdateBaseUrl),
        Timeout = TimeSpan.FromMinutes(15)
    };

    public async Task<LauncherUpdateManifest?> CheckAsync(CancellationToken ct = default)
    {
        // The timestamp query makes each manifest URL unique, so caches along the way do not serve
        // an old manifest.
        using var response = await _http.GetAsync($"manifest.json?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}", ct);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        var manifest = await JsonSerializer.DeserializeAsync<LauncherUpdateManifest>(
            stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
            ct) ?? throw new InvalidDataException("Получен пустой манифест обновления лаунчера.");

        // An assembly without a version counts as 0.0, so any parseable manifest version is newer.
        var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
        // An unparseable manifest version, or one not above the running version, means no update.
        if (!Version.TryParse(manifest.Version, out var latest) || latest <= current)
            return null;
        // A version the user skipped, and anything below it, is not offered again.
        if (Version.TryParse(GetSkippedVersion(), out var skipped) && latest <= skipped)
            return null;
        return manifest;
    }

    public async Task<string> DownloadAsync(LauncherUpdateManifest manifest, IProgress<LauncherUpdateProgress> progress, CancellationToken ct = default)
    {
        // This folder is what DownloadAsync returns and what StartUpdater takes as
        // stagingDirectory.
        var staging = Path.Combine(Path.GetTempPath(), "VortexLauncherUpdate");
        // Остатки прошлой попытки не должны попасть в установку.
        if (Directory.Exists(staging))
            Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);

        // Every path is validated before the first download, so one bad entry fails the update
        // before anything is fetched.
        var files = manifest.Files.Select(file => (file, localPath: GetSafePath(staging, file.Path))).ToList();
        // Max with 1 avoids dividing by zero for an empty manifest; Math.Min caps the percentage
        // because received bytes can exceed the declared sizes.
        var totalBytes = Math.Max(1L, files.Sum(item => item.file.Size));
        long completedBytes = 0;
        var buffer = new byte[81920];
        foreach (var (file, localPath) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
            // Content goes to a side file first and replaces the final path only after its hash
            // matches.
            var tempPath = localPath + ".vortex-download";
            string actualHash;
            using (var response = await _http.GetAsync(EncodePath(file.Path), HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using var input = await response.Content.ReadAsStreamAsync(ct);
                await using var output = File.Create(tempPath);
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    sha.AppendData(buffer, 0, read);
                    completedBytes += read;
                    progress.Report(new LauncherUpdateProgress(file.Path, Math.Min(100d, completedBytes * 100d / totalBytes)));
                }
                actualHash = Convert.ToHexString(sha.GetHashAndReset());
            }

            if (!actualHash.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tempPath);
                throw new InvalidDataException($"Контрольная сумма файла обновления {file.Path} не совпала (получено {actualHash}, ожидалось {file.Sha256}).");
            }
            File.Move(tempPath, localPath, true);
        }

        progress.Report(new LauncherUpdateProgress("Загрузка завершена", 100d));
        return staging;
    }

    /// <summary>
    /// Write failures are ignored, so the skip silently does not take effect; GetSkippedVersion
    /// reads the same folder and file.
    /// </summary>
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

    /// <summary>
    /// Returns null when the file is missing or unreadable, which leaves every newer version
    /// eligible.
    /// </summary>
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

            // When the update carries no updater, the installed one and any side files are copied
            // into staging; side files that fail to copy are skipped.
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

        // BaseDirectory ends with a separator, and a trailing backslash before the closing quote
        // of a quoted argument would swallow the quote.
        var target = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var executable = Path.GetFileName(Environment.ProcessPath) ?? "RenvoTia.exe";

        // ArgumentList quotes each item itself, so paths with spaces arrive as single arguments.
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

    /// <summary>
    /// Resolves a manifest path under rootDirectory and throws for blank, rooted or escaping paths.
    /// Example: "../x.dll" under "C:\Temp\VortexLauncherUpdate\" resolves to "C:\Temp\x.dll" and is
    /// rejected.
    /// </summary>
    private static string GetSafePath(string rootDirectory, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath)) throw new InvalidDataException("Пустой путь обновления.");
        // Leading separators are stripped so that "/bin/a.dll" is treated as relative, not rooted.
        var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (Path.IsPathRooted(normalized)) throw new InvalidDataException($"Недопустимый путь обновления: {relativePath}");

        // The trailing separator keeps a sibling folder such as "VortexLauncherUpdate2" from
        // passing the prefix check.
        var root = Path.GetFullPath(rootDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(Path.Combine(root, normalized));
        if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Недопустимый путь обновления: {relativePath}");
        return fullPath;
    }

    /// <summary>
    /// Escapes each segment but keeps the slashes. For example, "Bin 64\a#b.dll" becomes
    /// "Bin%2064/a%23b.dll".
    /// </summary>
    private static string EncodePath(string path)
        => string.Join('/', path.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));
}
