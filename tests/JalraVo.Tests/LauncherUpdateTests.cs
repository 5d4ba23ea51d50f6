using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using JalraVo.Models;
using JalraVo.Services;
using Xunit;

namespace JalraVo.Tests;

public sealed class LauncherUpdateTests
{
    /// <summary>
    /// The fixed folder DownloadAsync is expected to return; it is cleared in the finally blocks.
    /// </summary>
    private static readonly string Staging = Path.Combine(Path.GetTempPath(), "VortexLauncherUpdate");

    // The stand-in computes gamelauncher/manifest.json from this folder; touching it starts the stand-in first.
    private static string LauncherFolder => Path.Combine(StandIn.HttpRoot, "gamelauncher");

    [Fact]
    public async Task CheckOffersOnlyANewerVersionThatIsNotSkipped()
    {
        var folder = LauncherFolder;
        // MarkVersionAsSkipped stores its mark here, per user, so the test removes it afterwards.
        var skipFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenvoTia", "skip_update.txt");
        var service = new LauncherUpdateService();
        async Task<string?> OfferedFor(string version)
        {
            // Each call republishes version.txt, so every CheckAsync sees a new server version.
            await File.WriteAllTextAsync(Path.Combine(folder, "version.txt"), version);
            return (await service.CheckAsync())?.Version;
        }

        try
        {
            // The launcher is 1.0.90 (src/JalraVo.csproj).
            Assert.Equal("1.0.91", await OfferedFor("1.0.91"));
            // An equal or older version is never offered.
            Assert.Null(await OfferedFor("1.0.90"));
            Assert.Null(await OfferedFor("1.0.89"));
            LauncherUpdateService.MarkVersionAsSkipped("1.0.91");
            // Skipping hides only that exact version; 1.0.92 is still offered.
            Assert.Null(await OfferedFor("1.0.91"));
            Assert.Equal("1.0.92", await OfferedFor("1.0.92"));
        }
        finally
        {
            // The folder holds nothing but this file; leave neither behind.
            var skipFolder = Path.GetDirectoryName(skipFile)!;
            if (File.Exists(skipFile))
                File.Delete(skipFile);
            if (Directory.Exists(skipFolder) && !Directory.EnumerateFileSystemEntries(skipFolder).Any())
                Directory.Delete(skipFolder);
            // Other tests expect the folder without a version file.
            File.Delete(Path.Combine(folder, "version.txt"));
        }
    }

    [Fact]
    public async Task DownloadStagesVerifiedFilesAndRefusesBadOnes()
    {
        var folder = LauncherFolder;
        // 300 000 random bytes are large enough for progress reports between 0 and 100. The nested
        // name with a space, Cyrillic and '#' must be fetched and recreated under the same
        // relative path.
        var files = new Dictionary<string, byte[]>
        {
            ["RenvoTia.dll"] = RandomNumberGenerator.GetBytes(300_000),
            ["ru ru/данные #1.json"] = "{}"u8.ToArray(),
        };
        try
        {
            foreach (var (path, bytes) in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
                await File.WriteAllBytesAsync(Path.Combine(folder, path), bytes);
            }
            // 9.0.0 is above the launcher's own version, so CheckAsync returns a manifest and the
            // ! holds.
            await File.WriteAllTextAsync(Path.Combine(folder, "version.txt"), "9.0.0");
            var service = new LauncherUpdateService();
            var progress = new Reports<LauncherUpdateProgress>();

            var staging = await service.DownloadAsync((await service.CheckAsync())!, progress);

            Assert.Equal(Staging, staging);
            // Only the manifest's files may remain in staging, with no partial or temporary files.
            Assert.Equal(files.Count, Directory.GetFiles(staging, "*", SearchOption.AllDirectories).Length);
            foreach (var (path, bytes) in files)
                Assert.Equal(bytes, await File.ReadAllBytesAsync(Path.Combine(staging, path)));
            Assert.Contains(progress, report => report.FileName == "RenvoTia.dll" && report.Percentage is > 0 and < 100);
            // Reports arrives in call order, so the last entry is the final report.
            Assert.Equal(100d, progress[^1].Percentage);

            // A file whose bytes do not match its hash is not left in place.
            var tampered = new LauncherUpdateManifest { Version = "9.0.0", Files = { new GameManifestFile { Path = "RenvoTia.dll", Size = 300_000, Sha256 = new string('0', 64) } } };
            await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(tampered, progress));
            // Staging ends up empty, so the good files from the earlier download are gone as well.
            Assert.Empty(Directory.GetFiles(staging, "*", SearchOption.AllDirectories));

            // A path that leaves the staging folder is refused before anything is fetched.
            var escaping = new LauncherUpdateManifest { Version = "9.0.0", Files = { new GameManifestFile { Path = "../RenvoTia.dll", Size = 300_000 } } };
            await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(escaping, progress));
            // "../" would land one level above staging, directly in the temp folder.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "RenvoTia.dll")));
        }
        finally
        {
            // Recreated empty so later tests find the folder in place.
            Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            if (Directory.Exists(Staging))
                Directory.Delete(Staging, true);
        }
    }

    [Fact]
    [UnsupportedOSPlatform("windows")] // the launch target and the launcher stand-in are Unix programs
    public async Task UpdaterReplacesFilesKeepsBackupsStartsTheLauncherAndRollsBackOnError()
    {
        var root = Path.Combine(Path.GetTempPath(), "vortex-updater-" + Guid.NewGuid().ToString("N"));
        var source = Path.Combine(root, "source");
        var target = Path.Combine(root, "target");
        try
        {
            Write(source, "RenvoTia.dll", "new");
            Write(source, "lib/added.dll", "added");
            Write(target, "RenvoTia.dll", "old");
            // The script writes started.txt beside itself; that file is the only sign the launch
            // happened.
            Write(target, "start.sh", "#!/bin/sh\necho started > \"$(dirname \"$0\")/started.txt\"\n");
            // The execute bit lets the updater start the script directly.
            File.SetUnixFileMode(Path.Combine(target, "start.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            // The updater waits for the launcher (here a short-lived process) to end.
            using var launcher = Process.Start("sleep", "1");
            var (code, error) = await RunUpdaterAsync(launcher.Id, source, target, "start.sh");

            Assert.True(code == 0, error);
            // The updater returns only after the given process has ended.
            Assert.True(launcher.HasExited);
            Assert.Equal("new", Read(target, "RenvoTia.dll"));
            // Each replaced file keeps its old copy with a .vortex-bak suffix.
            Assert.Equal("old", Read(target, "RenvoTia.dll.vortex-bak"));
            Assert.Equal("added", Read(target, "lib/added.dll"));
            await AssertStartedAsync(target);

            // An error (a file of the update stands where the launcher has a folder) leaves the target as it was,
            // says why, and starts the launcher again, which has already exited.
            File.Delete(Path.Combine(target, "started.txt"));
            var broken = Path.Combine(root, "broken");
            Write(broken, "RenvoTia.dll", "newer");
            Write(broken, "other/extra.dll", "extra");
            // "lib" as a file clashes with the existing lib folder, which makes the updater fail
            // midway. Rollback must restore RenvoTia.dll and remove the new "other" folder.
            Write(broken, "lib", "not a folder");
            (code, error) = await RunUpdaterAsync(launcher.Id, broken, target, "start.sh");

            Assert.Equal(1, code);
            // The error text on stderr must report the restore.
            Assert.Contains("восстановлены", error);
            Assert.Equal("new", Read(target, "RenvoTia.dll"));
            Assert.Equal("added", Read(target, "lib/added.dll"));
            Assert.False(Directory.Exists(Path.Combine(target, "other")));
            await AssertStartedAsync(target);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    private static async Task AssertStartedAsync(string target)
    {
        // Polls up to 50 × 100 ms = 5 s, because the launched script runs on after the updater
        // exits.
        for (var i = 0; i < 50 && !File.Exists(Path.Combine(target, "started.txt")); i++)
            await Task.Delay(100);
        Assert.True(File.Exists(Path.Combine(target, "started.txt")), "Лаунчер не запущен.");
    }

    private static async Task<(int Code, string Error)> RunUpdaterAsync(int pid, string source, string target, string launch)
    {
        // Uses the host that runs the tests when DOTNET_HOST_PATH is set, otherwise dotnet from
        // PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "VortexUpdater.dll"), "--pid", pid.ToString(), "--source", source, "--target", target, "--launch", launch })
            start.ArgumentList.Add(argument);
        using var updater = Process.Start(start)!;
        // Closed so an updater that reads stdin gets end of input instead of waiting.
        updater.StandardInput.Close();
        // Reading starts before the wait; a full, unread stderr pipe could otherwise block the
        // updater forever.
        var error = updater.StandardError.ReadToEndAsync();
        // Past 30 s WaitAsync throws, which fails the test.
        await updater.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        return (updater.ExitCode, await error);
    }

    private static void Write(string folder, string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
        File.WriteAllText(Path.Combine(folder, path), text);
    }

    private static string Read(string folder, string path) => File.ReadAllText(Path.Combine(folder, path));

    /// <summary>
    /// Records reports synchronously in call order. Progress&lt;T&gt; would post them elsewhere, so
    /// they could arrive after DownloadAsync returns.
    /// </summary>
    private sealed class Reports<T> : List<T>, IProgress<T>
    {
        public void Report(T value) => Add(value);
    }
}
