/*
 * Tests installing and removing a version from a zip, starting a program in its own folder, and
 * the launcher's self-update, each working inside a temporary folder. The install test hands the
 * folder from ZipInstaller to InstallationRegistry, which finds it again through the install root.
 * The self-update test replaces process start-up with a recorder, so it can check whether the
 * installer was started at all.
 */
using System.IO.Compression;
using System.Net;
using PSLauncher.Core.Configuration;
using PSLauncher.Core.Downloads;
using PSLauncher.Core.Installations;
using PSLauncher.Core.Integrity;
using PSLauncher.Core.Process;
using PSLauncher.Core.Updates;
using PSLauncher.Models;

namespace PSLauncher.Core.Tests;

public class InstallAndLaunchTests
{
    [Fact]
    public async Task Zip_is_extracted_recorded_listed_and_removed()
    {
        using var dir = new TempDir();
        var zip = dir.File("1.0.0.zip");
        // The archive is disposed before the installer runs, so the entry is written completely
        // and the file is closed.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using var w = new StreamWriter(archive.CreateEntry("Program.exe").Open());
            w.Write("binary");
        }
        var config = new LocalConfig { InstallRoot = dir.File("versions") };
        // The registry reads the install root through a delegate, so it sees config.InstallRoot at
        // the moment of each call.
        var registry = new InstallationRegistry(Log.For<InstallationRegistry>(), () => config.InstallRoot);

        var folder = await new ZipInstaller(config, Log.For<ZipInstaller>()).InstallAsync(zip, "1.0.0");
        registry.Record("1.0.0", folder);

        var installed = Assert.Single(registry.List());
        // The test expects the zip to be extracted under root/version, the executable to be found
        // there, and the size to be 6, the length of "binary".
        Assert.Equal(("1.0.0", Path.Combine(config.InstallRoot, "1.0.0", "Program.exe"), 6L),
            (installed.Version, installed.ExecutablePath, installed.SizeBytes));
        registry.Remove("1.0.0");
        Assert.Empty(registry.List());
        // Remove is expected to delete the version's folder as well as its record.
        Assert.False(Directory.Exists(folder));
    }

    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task Launch_starts_the_program_in_its_own_folder()
    {
        using var dir = new TempDir();
        var script = dir.File("app.sh");
        // pwd writes to a relative path, so where.txt lands in whatever working directory the
        // launcher set.
        File.WriteAllText(script, "#!/bin/sh\npwd > where.txt\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        using var process = new ProcessLauncher(Log.For<ProcessLauncher>()).Launch(script)!;
        await process.WaitForExitAsync();

        // Trim drops the newline that pwd adds; the folder written must be the script's own
        // folder.
        Assert.Equal(dir.Path, File.ReadAllText(dir.File("where.txt")).Trim());
    }

    /// <summary>
    /// Records the paths it was asked to start and returns null instead of starting a process.
    /// </summary>
    private sealed class RecordingLauncher : IProcessLauncher
    {
        public List<string> Started { get; } = [];
        public System.Diagnostics.Process? Launch(string executablePath) { Started.Add(executablePath); return null; }
        public void OpenFolder(string folderPath) { }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Self_update_starts_the_installer_only_when_its_hash_matches(bool hashMatches)
    {
        using var dir = new TempDir();
        var body = "installer"u8.ToArray();
        var http = new HttpClient(new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }));
        var launcher = new RecordingLauncher();
        var updater = new LauncherSelfUpdater(new DownloadManager(http, Log.For<DownloadManager>()), new IntegrityService(),
            new DownloadStateStore(dir.Path), launcher, Log.For<LauncherSelfUpdater>());
        // Sixty-four zeros are the length of a SHA-256 hex string, so this value is well formed
        // but does not match.
        var hash = hashMatches ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(body)) : new string('0', 64);
        var info = new LauncherInfo { Version = "0.6.0", Download = new DownloadInfo { Url = "http://server/files/setup.exe", Sha256 = hash } };

        // The task is started once and not awaited yet, so each branch observes the same run.
        var update = updater.UpdateAsync(info);

        if (hashMatches)
        {
            await update;
            Assert.Equal([dir.File("setup.exe")], launcher.Started);
        }
        else
        {
            // On a mismatch the updater must throw InvalidDataException, start nothing and leave
            // no setup.exe behind.
            await Assert.ThrowsAsync<InvalidDataException>(() => update);
            Assert.Empty(launcher.Started);
            Assert.False(File.Exists(dir.File("setup.exe")));
        }
    }
}
