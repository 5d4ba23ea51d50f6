using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using JalraVo.Models;

namespace JalraVo.Services;

public sealed class GameInstallService
{
    /// <summary>
    /// One static handler is shared by every instance, and disposing this client leaves its pooled
    /// connections alive.
    /// </summary>
    private readonly HttpClient _http = new(HttpHandler, disposeHandler: false)
    {
        BaseAddress = new Uri(LauncherConfig.GameBaseUrl),
        Timeout = TimeSpan.FromMinutes(30)
    };

    public string InstallDirectory { get; private set; } = ResolveInstallDirectory();
    /// <summary>
    /// Read by the download loop on another thread; while true, each download waits in 150 ms
    /// steps.
    /// </summary>
    public volatile bool IsPaused;
    /// <summary>
    /// Zero or a negative value means no limit.
    /// </summary>
    public long SpeedLimitBytesPerSec { get; set; } = 0;

    public void SetInstallDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Папка установки не указана.", nameof(path));
        
        // Stored as a full path under the registry key that ResolveInstallDirectory reads on the
        // next start.
        InstallDirectory = Path.GetFullPath(path);
        Directory.CreateDirectory(InstallDirectory);
        
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\VortexLauncher");
        key.SetValue("GameInstallDirectory", InstallDirectory, Microsoft.Win32.RegistryValueKind.String);
    }
    private readonly object _rateLock = new object();
    /// <summary>
    /// State of the one-second throttling window. It is shared by every download on this instance
    /// and guarded by _rateLock.
    /// </summary>
    private long _rateWindowStartTicks = Environment.TickCount64;
    private long _rateWindowBytes;
    private static readonly SocketsHttpHandler HttpHandler = new SocketsHttpHandler
    {
        MaxConnectionsPerServer = 32,
        EnableMultipleHttp2Connections = true,
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
        ConnectTimeout = TimeSpan.FromSeconds(30)
    };

    public async Task<GameManifest> GetManifestAsync(CancellationToken ct = default)
    {
        // The timestamp query and no-cache headers keep caches from serving a stale manifest.
        var uri = $"manifest.json?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.CacheControl = new CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true
        };

        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);

        var manifest = await JsonSerializer.DeserializeAsync<GameManifest>(stream, JsonOptions, ct)
            ?? throw new InvalidDataException("VDS вернул пустой manifest.json.");
            
        // A manifest with no files is treated as an error rather than as an empty client.
        if (manifest.Files.Count == 0) throw new InvalidDataException("В manifest.json нет файлов клиента.");

        return manifest;
    }

    private sealed class FileVerificationCacheEntry
    {
        public long Size { get; set; }
        public long LastWriteTicks { get; set; }
        public string Sha256 { get; set; } = "";
    }

    /// <summary>
    /// Returns manifest files that are missing, differently sized or whose SHA-256 differs, and
    /// prunes obsolete files as a side effect.
    /// </summary>
    public async Task<List<GameManifestFile>> FindFilesToDownloadAsync(
        GameManifest manifest,
        IProgress<GameVerificationProgress>? status = null,
        CancellationToken ct = default)
    {
        // Read once so the whole pass uses one folder even if SetInstallDirectory runs meanwhile.
        var installDirectory = InstallDirectory;
        var result = new List<GameManifestFile>();
        var totalBytes = manifest.Files.Sum(f => f.Size);
        long completedBytes = 0;
        var buffer = new byte[1024 * 1024];

        // Persistent cache: path -> { Size, LastWriteTicks, Sha256 }
        var cachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VortexLauncher",
            "file_hashes.json");
            
        Dictionary<string, FileVerificationCacheEntry> hashCache;
        try
        {
            if (File.Exists(cachePath))
            {
                var json = File.ReadAllText(cachePath);
                hashCache = JsonSerializer.Deserialize<Dictionary<string, FileVerificationCacheEntry>>(json, JsonOptions) ?? new();
            }
            else
            {
                hashCache = new();
            }
        }
        catch
        {
            hashCache = new();
        }

        bool cacheModified = false;
        int skipped = 0;

        var reportClock = Stopwatch.StartNew();
        // Starting 1000 ms back lets the first report through the 100 ms limit.
        long lastReportMs = -1000;

        void Report(int fileIndex, string path, bool force = false)
        {
            if (status is null) return;
            
            // Не чаще 10 обновлений в секунду во время проверки локальных файлов
            var currentMs = reportClock.ElapsedMilliseconds;
            if (!force && (currentMs - lastReportMs) < 100) return;
            
            lastReportMs = currentMs;
            status.Report(new GameVerificationProgress(
                fileIndex,
                manifest.Files.Count,
                path,
                completedBytes,
                totalBytes));
        }

        for (var index = 0; index < manifest.Files.Count; index++)
        {
            ct.ThrowIfCancellationRequested();
            var file = manifest.Files[index];
            var localPath = GetSafeLocalPath(installDirectory, file.Path);
            var fileInfo = new FileInfo(localPath);
            
            // Missing or wrong-size files are queued without hashing. Their bytes still count as
            // checked, so progress reaches the total.
            if (!fileInfo.Exists || fileInfo.Length != file.Size)
            {
                completedBytes += file.Size;
                Report(index + 1, file.Path);
                result.Add(file);
                continue;
            }

            // Проверка по кэшу: быстрый путь без чтения файла
            if (hashCache.TryGetValue(file.Path, out var cached) &&
                cached.Size == file.Size &&
                cached.LastWriteTicks == fileInfo.LastWriteTimeUtc.Ticks &&
                cached.Sha256.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // Reached only when size, UTC write time and cached hash all match, so the file
                // counts as verified without being read.
                completedBytes += file.Size;
                skipped++;
                Report(index + 1, file.Path);
                continue;
            }

            // A buffer size of 1 disables FileStream's own buffering. Reads go straight into the
            // shared 1 MiB buffer.
            await using var stream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1, FileOptions.SequentialScan | FileOptions.Asynchronous);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            int bytesRead;

            while ((bytesRead = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                sha.AppendData(buffer, 0, bytesRead);
                completedBytes += bytesRead;
                Report(index + 1, file.Path);
            }

            var actualSha = Convert.ToHexString(sha.GetHashAndReset());
            // The actual hash is cached even on mismatch. An unchanged corrupt file is still
            // re-queued on the next pass, because the cached hash is compared against the
            // manifest's.
            hashCache[file.Path] = new FileVerificationCacheEntry
            {
                Size = file.Size,
                LastWriteTicks = fileInfo.LastWriteTimeUtc.Ticks,
                Sha256 = actualSha
            };
            cacheModified = true;

            if (!actualSha.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                result.Add(file);
            }
        }

        // Saved only when something was hashed. A failed save just means rehashing next time.
        if (cacheModified)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
                File.WriteAllText(cachePath, JsonSerializer.Serialize(hashCache, JsonOptions));
            }
            catch { }
        }

        if (manifest.Files.Count > 0)
        {
            // Forced so the final state is shown even if the last update was skipped.
            Report(manifest.Files.Count, manifest.Files[^1].Path, true);
        }

        // Pruning runs next and throws InvalidOperationException if the game runs from this
        // folder, so no list is returned then.
        LastSkippedCount = skipped;

        // Удаление устаревших файлов клиента
        LastPrunedCount = PruneObsoleteFiles(manifest, ct);

        return result;
    }

    public int LastPrunedCount { get; private set; }

    /// <summary>Файлы, не перечитанные при последней проверке: не менялись с прошлой сверки (кэш хэшей).</summary>
    public int LastSkippedCount { get; private set; }

    /// <summary>
    /// Deletes files the current manifest no longer lists, in two passes, and returns the count.
    /// Throws if the game is running from the install folder.
    /// </summary>
    public int PruneObsoleteFiles(GameManifest manifest, CancellationToken ct = default)
    {
        // Without a file list every file would look obsolete, so nothing is pruned.
        if (manifest.Files.Count == 0 || !Directory.Exists(InstallDirectory))
            return 0;

        EnsureGameNotRunning(InstallDirectory);

        var installRoot = Path.GetFullPath(InstallDirectory);
        var manifestPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rootDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var f in manifest.Files)
        {
            // Only the first segment of a nested path becomes a root to scan. Loose files in the
            // install root are never touched by the scan.
            var rel = NormalizeRelativePath(f.Path);
            if (string.IsNullOrWhiteSpace(rel)) continue;
            manifestPaths.Add(rel);
            
            var firstSlash = rel.IndexOf('/');
            if (firstSlash > 0)
            {
                rootDirs.Add(rel[..firstSlash]);
            }
        }
        int pruned = 0;
        var rootNorm = installRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        // 1. Сканируем ТОЛЬКО те корневые папки клиента, которые упомянуты в манифесте
        foreach (var dirName in rootDirs)
        {
            ct.ThrowIfCancellationRequested();
            // A root name with separators, dots or a drive colon could resolve outside the install
            // folder. The StartsWith check below guards a second time.
            if (string.IsNullOrWhiteSpace(dirName) || 
                dirName == "." || dirName == ".." || 
                dirName.Contains(Path.DirectorySeparatorChar) || 
                dirName.Contains(Path.AltDirectorySeparatorChar) || 
                dirName.Contains(':')) continue;

            var dirPath = Path.GetFullPath(Path.Combine(installRoot, dirName));
            if (!dirPath.StartsWith(rootNorm, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(dirPath)) continue;

            foreach (var fullPath in Directory.EnumerateFiles(dirPath, "*", SearchOption.AllDirectories))
            {
                ct.ThrowIfCancellationRequested();
                var rel = NormalizeRelativePath(Path.GetRelativePath(installRoot, fullPath));
                // Manifest files and protected runtime files are kept. Everything else under a
                // scanned root is deleted.
                if (string.IsNullOrEmpty(rel) || manifestPaths.Contains(rel) || IsProtectedRuntimePath(rel, manifestPaths))
                    continue;

                if (TryDeleteFile(fullPath))
                    pruned++;
            }

            // Удаляем пустые вложенные папки
            DeleteEmptySubdirectories(dirPath);
        }

        // 2. Сверяемся с реестром файлов, которые лаунчер скачал в прошлый раз
        var manifestLogPath = Path.Combine(installRoot, ".vortex-manifest-files.json");
        // Files listed by the previous run but absent from this manifest are deleted even outside
        // the scanned roots. The list is then rewritten with the current paths.
        try
        {
            if (File.Exists(manifestLogPath))
            {
                var previousPaths = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(manifestLogPath), JsonOptions) ?? new List<string>();
                foreach (var relPath in previousPaths)
                {
                    ct.ThrowIfCancellationRequested();
                    var normRel = NormalizeRelativePath(relPath);
                    if (string.IsNullOrEmpty(normRel) || manifestPaths.Contains(normRel) || IsProtectedRuntimePath(normRel, manifestPaths)) 
                        continue;

                    var localPath = GetSafeLocalPath(installRoot, normRel);
                    if (File.Exists(localPath) && TryDeleteFile(localPath))
                        pruned++;
                }
            }

            // Сохраняем актуальный отсортированный реестр клиента
            File.WriteAllText(manifestLogPath, JsonSerializer.Serialize(manifestPaths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase)));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
        {
            // игнорируем любые сбои реестра
        }

        return pruned;
    }

    private static string NormalizeRelativePath(string path)
        => path.Replace('\\', '/').Trim().TrimStart('/');

    private static bool IsProtectedRuntimePath(string relPath, HashSet<string> manifestPaths)
    {
        if (relPath.EndsWith(".vortex-download", StringComparison.OrdinalIgnoreCase))
        {
            // A partial download is kept only while its target file is still in the manifest.
            var baseRel = relPath[..^".vortex-download".Length];
            return manifestPaths.Contains(baseRel);
        }

        // Logs, dumps, screenshots and these cohtml files are produced at run time and are never
        // pruned.
        if (relPath.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ||
            relPath.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase) ||
            relPath.Contains("/LogBackups/", StringComparison.OrdinalIgnoreCase) ||
            relPath.Contains("/Screenshots/", StringComparison.OrdinalIgnoreCase) ||
            relPath.Equals("Game/ui/cohtml/bin/vx_live.json", StringComparison.OrdinalIgnoreCase) ||
            relPath.StartsWith("Game/ui/cohtml/bin/vx_res_", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    private static bool TryDeleteFile(string path)
    {
        try
        {
            var attrs = File.GetAttributes(path);
            // File.Delete fails on read-only files, so the flag is cleared first.
            if ((attrs & FileAttributes.ReadOnly) != 0)
            {
                File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
            }
            File.Delete(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Файл залочен другим процессом, игнорируем
            return false;
        }
    }

    private static void DeleteEmptySubdirectories(string rootDir)
    {
        try
        {
            // Longest paths go first, so children are removed before parents and a parent emptied
            // this way is removed too. dirPath itself is kept.
            foreach (var dir in Directory.EnumerateDirectories(rootDir, "*", SearchOption.AllDirectories).OrderByDescending(p => p.Length))
            {
                if (!Directory.EnumerateFileSystemEntries(dir).Any())
                {
                    try { Directory.Delete(dir, false); } catch { }
                }
            }
        }
        catch { }
    }

    private static void EnsureGameNotRunning(string installDirectory)
    {
        var root = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // A process named Game blocks the operation when its path is under the install folder or
        // cannot be read. Both branches throw the same message.
        foreach (var process in Process.GetProcessesByName("Game"))
        {
            using (process)
            {
                try
                {
                    if (process.HasExited)
                        continue;

                    var fileName = process.MainModule?.FileName;
                    if (string.IsNullOrEmpty(fileName) || Path.GetFullPath(fileName).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Игра запущена. Закройте клиент перед проверкой или обновлением файлов.");
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("Игра запущена", StringComparison.Ordinal))
                {
                    throw;
                }
                catch
                {
                    throw new InvalidOperationException("Игра запущена. Закройте клиент перед проверкой или обновлением файлов.");
                }
            }
        }
    }

    /// <summary>
    /// Each file downloads to a .vortex-download file beside its target, resumes by Range, is
    /// checked against SHA-256, then moved into place. Each file gets up to three attempts.
    /// </summary>
    public async Task DownloadAsync(IReadOnlyCollection<GameManifestFile> files, IProgress<DownloadProgress> progress, CancellationToken ct = default)
    {
        var installDirectory = InstallDirectory;
        // The running-game check is skipped when there is nothing to write.
        if (files.Count > 0)
            EnsureGameNotRunning(installDirectory);

        Directory.CreateDirectory(installDirectory);
        var totalBytes = files.Sum(file => file.Size);
        long completedBytes = 0;
        var stopwatch = Stopwatch.StartNew();
        long lastReportMs = 0;

        // Limited to one update per 75 ms unless forced. Speed is the average since start, with
        // elapsed time floored at 0.1 s.
        void Report(string currentFile, bool force = false)
        {
            var currentMs = stopwatch.ElapsedMilliseconds;
            if (!force && (currentMs - Interlocked.Read(ref lastReportMs)) < 75)
            {
                return;
            }
            Interlocked.Exchange(ref lastReportMs, currentMs);
            var snapshot = Interlocked.Read(ref completedBytes);
            var speed = snapshot / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.1);
            progress.Report(new DownloadProgress(currentFile, snapshot, totalBytes, speed));
        }

        // Entries differing only in slash style or case are downloaded once, keeping the first.
        // The largest files go first.
        var orderedFiles = files
            .GroupBy(file => file.Path.Replace('\\', '/').TrimStart('/'), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderByDescending(file => file.Size)
            .ToList();

        // Files are processed one at a time.
        var options = new ParallelOptions { MaxDegreeOfParallelism = 1, CancellationToken = ct };
        await Parallel.ForEachAsync(orderedFiles, options, async (file, token) =>
        {
            token.ThrowIfCancellationRequested();
            var localPath = GetSafeLocalPath(installDirectory, file.Path);
            var tempPath = localPath + ".vortex-download";
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);

            Exception? lastError = null;
            long currentFileReportedBytes = 0;
            // Allows one restart after a 416 response without recording an error. A second 416 is
            // recorded as the error.
            bool rangeResetDone = false;

            for (var attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    token.ThrowIfCancellationRequested();

                    // 1. Check Resume State
                    long resumeOffset = File.Exists(tempPath) ? new FileInfo(tempPath).Length : 0;

                    // A temp file already at full size is verified and moved without a request. A
                    // corrupt one is deleted and downloaded again.
                    if (resumeOffset == file.Size && File.Exists(tempPath))
                    {
                        // Проверяем целостность докачанного временного файла
                        await using var checkStream = File.OpenRead(tempPath);
                        var hash = await SHA256.HashDataAsync(checkStream, token);
                        var actual = Convert.ToHexString(hash);
                        await checkStream.DisposeAsync();
                        if (actual.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            if (currentFileReportedBytes == 0) // Если байты этого файла ещё не учтены в прогрессе
                            {
                                currentFileReportedBytes = resumeOffset;
                                Interlocked.Add(ref completedBytes, resumeOffset);
                            }
                            await MoveFileWithRetryAsync(tempPath, localPath, token);
                            Report(file.Path, true);
                            lastError = null;
                            return; // Файл скачан и проверен успешно
                        }
                        else
                        {
                            // Файл испорчен, сбрасываем и начинаем с нуля
                            File.Delete(tempPath);
                            resumeOffset = 0;
                        }
                    }
                    else if (resumeOffset > file.Size)
                    {
                        // Файл превышает ожидаемый размер на сервере, очищаем
                        File.Delete(tempPath);
                        resumeOffset = 0;
                    }

                    using var request = new HttpRequestMessage(HttpMethod.Get, EncodeRelativeUrl(file.Path));
                    if (resumeOffset > 0)
                    {
                        request.Headers.Range = new RangeHeaderValue(resumeOffset, null);
                    }

                    using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                    if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        // Файл на сервере изменился или Range вышел за границы, сбрасываем локальный temp и качаем с нуля
                        if (File.Exists(tempPath)) File.Delete(tempPath);
                        // This restart still uses up one of the three attempts.
                        if (!rangeResetDone)
                        {
                            rangeResetDone = true;
                            resumeOffset = 0;
                            continue; // Повторяем попытку как свежую загрузку
                        }
                        lastError = new HttpRequestException("Range 416 reset", null, System.Net.HttpStatusCode.RequestedRangeNotSatisfiable);
                        continue;
                    }

                    response.EnsureSuccessStatusCode();

                    // Validate Content-Range
                    bool isPartial = (resumeOffset > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent);
                    if (isPartial)
                    {
                        var contentRange = response.Content.Headers.ContentRange;
                        // Appending data that starts at another offset would corrupt the file, so
                        // the temp file is dropped and the attempt retried.
                        if (contentRange == null || contentRange.From != resumeOffset)
                        {
                            if (File.Exists(tempPath)) File.Delete(tempPath);
                            throw new IOException("Сервер вернул несовпадающий Content-Range, выполняем повторную загрузку.");
                        }
                    }
                    else
                    {
                        // Any full response, including a 200 that ignored the Range header,
                        // restarts the file from zero and truncates the temp file via
                        // FileMode.Create.
                        resumeOffset = 0;
                    }

                    // Bytes already on disk are added to progress once per file, not once per
                    // attempt.
                    if (resumeOffset > 0 && currentFileReportedBytes == 0)
                    {
                        currentFileReportedBytes = resumeOffset;
                        Interlocked.Add(ref completedBytes, resumeOffset);
                    }

                    await using var input = await response.Content.ReadAsStreamAsync(token);
                    
                    var mode = isPartial ? FileMode.Append : FileMode.Create;
                    await using var output = new FileStream(tempPath, mode, FileAccess.Write, FileShare.None, bufferSize: 262144, useAsync: true);

                    var buffer = new byte[256 * 1024];
                    using var readCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                    // Inactivity timeout: it is re-armed after every chunk, so it fires only when
                    // a single read stalls for 120 s. The resulting cancellation is not the
                    // caller's token, so it is retried as an ordinary failure.
                    readCts.CancelAfter(TimeSpan.FromSeconds(120));

                    int read;
                    while ((read = await input.ReadAsync(buffer, readCts.Token)) > 0)
                    {
                        readCts.CancelAfter(TimeSpan.FromSeconds(120));

                        while (IsPaused)
                        {
                            // While paused, progress is re-sent with zero speed every 150 ms, and
                            // cancellation still ends the wait.
                            var reportBytes = Math.Min(totalBytes, Interlocked.Read(ref completedBytes));
                            progress.Report(new DownloadProgress(file.Path, reportBytes, totalBytes, 0));
                            await Task.Delay(150, token);
                        }

                        // Throttling (Token Bucket 1-second window)
                        var speedLimit = SpeedLimitBytesPerSec;
                        if (speedLimit > 0)
                        {
                            int delay = 0;
                            lock (_rateLock)
                            {
                                var now = Environment.TickCount64;
                                var currentWindowElapsed = now - _rateWindowStartTicks;
                                if (currentWindowElapsed >= 1000)
                                {
                                    _rateWindowStartTicks = now;
                                    _rateWindowBytes = 0;
                                    currentWindowElapsed = 0;
                                }

                                _rateWindowBytes += read;
                                if (_rateWindowBytes > speedLimit)
                                {
                                    // Once the window's bytes exceed the limit, the download waits
                                    // out the rest of the window, at least 15 ms. For example,
                                    // with a limit of 1 000 000 B/s exceeded 400 ms into the
                                    // window, it waits 600 ms.
                                    delay = (int)Math.Clamp(1000 - currentWindowElapsed, 15, 1000);
                                }
                            }

                            if (delay > 0)
                            {
                                await Task.Delay(delay, token);
                            }
                        }

                        await output.WriteAsync(buffer.AsMemory(0, read), token);
                        currentFileReportedBytes += read;
                        Interlocked.Add(ref completedBytes, read);
                        Report(file.Path);
                    }

                    // Flush and close file stream before integrity hash verification
                    await output.DisposeAsync();
                    await input.DisposeAsync();

                    // 2. Final Integrity Verification
                    await using var stream = File.OpenRead(tempPath);
                    var sha256Hash = await SHA256.HashDataAsync(stream, token);
                    var actualHash = Convert.ToHexString(sha256Hash);
                    await stream.DisposeAsync();
                    if (!actualHash.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        // The bad copy's bytes are taken back out of the total before the restart.
                        Interlocked.Add(ref completedBytes, -currentFileReportedBytes);
                        currentFileReportedBytes = 0;
                        File.Delete(tempPath); // Удаляем битый temp-файл для скачивания с 0
                        throw new InvalidDataException($"Контрольная сумма файла {file.Path} не совпала (получено {actualHash}, ожидалось {file.Sha256}).");
                    }

                    await MoveFileWithRetryAsync(tempPath, localPath, token);
                    Report(file.Path, true);
                    lastError = null;
                    return; // Загрузка и проверка выполнены успешно!
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    // Откатываем учтённые байты, чтобы прогресс-бар оставался реалистичным при ретрае
                    if (currentFileReportedBytes > 0)
                    {
                        Interlocked.Add(ref completedBytes, -currentFileReportedBytes);
                        currentFileReportedBytes = 0;
                    }
                    if (attempt < 3)
                    {
                        // Waits 2 s, then 4 s. There is no wait after the third attempt.
                        await Task.Delay(TimeSpan.FromSeconds(attempt * 2), token);
                    }
                }
            }

            if (lastError != null)
            {
                throw new IOException($"Не удалось скачать {file.Path} после 3 попыток: {lastError.Message}", lastError);
            }
        });

        // Sent even when nothing was downloaded.
        progress.Report(new DownloadProgress("Загрузка завершена", totalBytes, totalBytes, 0));
    }

    private static async Task MoveFileWithRetryAsync(string source, string destination, CancellationToken ct)
    {
        // Four tries, with waits of 250, 500 and 750 ms. The fourth failure propagates.
        for (int retry = 0; retry < 4; retry++)
        {
            try
            {
                // Undo readonly overrides if file exists at target
                if (File.Exists(destination))
                {
                    var attrs = File.GetAttributes(destination);
                    if ((attrs & FileAttributes.ReadOnly) != 0)
                    {
                        // File.Move with overwrite fails on a read-only target.
                        File.SetAttributes(destination, attrs & ~FileAttributes.ReadOnly);
                    }
                }
                File.Move(source, destination, overwrite: true);
                break;
            }
            catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && retry < 3)
            {
                // Ждем, пока антивирус или индексация закончат сканирование
                await Task.Delay(250 * (retry + 1), ct);
            }
        }
    }

    public string GetGameExecutable(GameManifest manifest) => GetSafeLocalPath(InstallDirectory, manifest.EntryPoint);

    public string GetScreenshotsFolder()
    {
        // The game's Saved Games screenshot folder is preferred. The fallback inside the install
        // folder is created on demand.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games", "My Games", "Warface", "ScreenShots");
        if (Directory.Exists(path)) return path;

        var fallback = Path.Combine(InstallDirectory, "ScreenShots");
        Directory.CreateDirectory(fallback);
        return fallback;
    }

    /// <summary>
    /// Deletes logs, caches, dumps and partial downloads, skipping anything that cannot be deleted.
    /// Returns the files deleted and bytes freed.
    /// </summary>
    public (int Deleted, long FreedBytes) CleanGameAndShaderCache()
    {
        int deleted = 0;
        long freed = 0;

        void TryDeleteFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                var len = new FileInfo(path).Length;
                // The size is read first, and bytes count as freed only when the delete succeeds.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                deleted++;
                freed += len;
            }
            catch { /* игнорируем залоченные/системные файлы */ }
        }

        void TryCleanDirectoryContents(string dirPath)
        {
            try
            {
                if (!Directory.Exists(dirPath)) return;
                // Only files are deleted; the folders themselves stay.
                foreach (var file in Directory.EnumerateFiles(dirPath, "*", SearchOption.AllDirectories))
                {
                    TryDeleteFile(file);
                }
            }
            catch { }
        }

        // 1. Очистка временного кэша апдейтера лаунчера
        TryCleanDirectoryContents(Path.Combine(Path.GetTempPath(), "VortexLauncherUpdate"));

        // 2. Папка установки: логи, шейдерный кэш, дампы и недокачанные файлы
        if (Directory.Exists(InstallDirectory))
        {
            TryDeleteFile(Path.Combine(InstallDirectory, "Game.log"));
            TryDeleteFile(Path.Combine(InstallDirectory, "server.log"));
            TryCleanDirectoryContents(Path.Combine(InstallDirectory, "LogBackups"));
            TryCleanDirectoryContents(Path.Combine(InstallDirectory, "Shaders", "Cache"));
            TryCleanDirectoryContents(Path.Combine(InstallDirectory, "USER", "Shaders"));
            try
            {
                foreach (var dump in Directory.EnumerateFiles(InstallDirectory, "*.dmp", SearchOption.AllDirectories))
                {
                    TryDeleteFile(dump);
                }
                // Removing partial downloads means interrupted downloads start again from zero.
                foreach (var partial in Directory.EnumerateFiles(InstallDirectory, "*.vortex-download", SearchOption.AllDirectories))
                {
                    TryDeleteFile(partial);
                }
            }
            catch { }
        }

        // 3. Кэш, бэкапы логов и шейдеры игры в Saved Games: Shaders, ModelsCache, QueryCache, LogBackups, Game.log
        var warfaceDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games", "My Games", "Warface");
        if (Directory.Exists(warfaceDir))
        {
            TryCleanDirectoryContents(Path.Combine(warfaceDir, "Shaders"));
            TryCleanDirectoryContents(Path.Combine(warfaceDir, "ModelsCache"));
            TryCleanDirectoryContents(Path.Combine(warfaceDir, "QueryCache"));
            TryCleanDirectoryContents(Path.Combine(warfaceDir, "LogBackups"));
            TryDeleteFile(Path.Combine(warfaceDir, "Game.log"));
        }

        return (deleted, freed);
    }

    private static string GetSafeLocalPath(string installDirectory, string relativePath)
    {
        // Empty or rooted paths are rejected before any combining.
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
            throw new InvalidDataException("Недопустимый путь в манифесте: " + relativePath);

        var normalized = relativePath
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
            .TrimStart(Path.DirectorySeparatorChar);

        var root = Path.GetFullPath(installDirectory);
        var target = Path.GetFullPath(Path.Combine(root, normalized));
        var relative = Path.GetRelativePath(root, target);
        // The resolved target must lie strictly inside the root. "a/../../x" resolves to "..\x"
        // and is rejected, as is a path that resolves to the root itself.
        if (Path.IsPathRooted(relative) || relative.Equals(".", StringComparison.Ordinal) || relative.Equals("..", StringComparison.Ordinal) || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidDataException("Недопустимый путь в манифесте: " + relativePath);
        return target;
    }

    /// <summary>
    /// Each segment is escaped separately so slashes survive: "Game/my file.pak" becomes
    /// "Game/my%20file.pak".
    /// </summary>
    private static string EncodeRelativeUrl(string path) => string.Join('/', path.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));

    private static string ResolveInstallDirectory()
    {
        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\VortexLauncher"))
        {
            if (key?.GetValue("GameInstallDirectory") is string saved && !string.IsNullOrWhiteSpace(saved))
                return Path.GetFullPath(saved);
        }

        // Without a saved folder, the nearest ancestor of the launcher folder holding the game
        // executable is used, then a default under local app data.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, LauncherConfig.GameExecutable))) return directory.FullName;
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Vortex", "Game");
    }

    /// <summary>
    /// Case-insensitive, so JSON property names need not match C# casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
}
