/*
 * Exercises the `--msi-start` path on Linux: each test points XDG_DATA_HOME at its own folder, so
 * MsiStart.StandardRoot and a second, nested storage root fall inside the fixture. Tests install
 * launcher builds with Patcher under the standard root's package folder, or drop settings and a
 * signed manifest beside the test binaries, or plant recovery leftovers, then check what RunAsync,
 * ValidateExistingConfiguration and MsiRootRecovery do. Environment variables and files in
 * AppContext.BaseDirectory are process-wide, so Dispose resets them and parallel tests are
 * disabled for the assembly.
 */
using System.ComponentModel;
using System.Text.Json;
using DalmeDor.Launcher.Bootstrap;
using Xunit;

namespace DalmeDor.Launcher.Tests;

/// <summary>
/// `--msi-start` without a window. On Linux the local application data folder is XDG_DATA_HOME,
/// so each test points it at its own folder.
/// </summary>
public sealed class MsiStartTests : IDisposable
{
    private readonly Fixture fixture = new();
    private readonly string local, standard, storage;

    public MsiStartTests()
    {
        local = Directory.CreateDirectory(Path.Combine(fixture.Root, "local")).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
        // Read only after XDG_DATA_HOME is set, so the standard root resolves inside this test's
        // folder.
        standard = MsiStart.StandardRoot;
        // A second root nested under the local folder's Packages tree; the migration tests move
        // its contents into the standard root.
        storage = Path.Combine(local, "Packages", "OpenAI.Codex_test", "LocalCache", "Local", "DalmeDor", "LordeTor");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        // Settings and manifest files beside the test binaries would leak into later tests, so
        // each is deleted here.
        foreach (var name in new[] { MsiStart.SettingsName, MsiStart.ManifestName }) File.Delete(Path.Combine(AppContext.BaseDirectory, name));
        fixture.Dispose();
    }

    /// <summary>
    /// All paths point under the given root; ValidateExistingConfiguration compares them with the
    /// target root, so Config(standard) placed in storage describes the standard location.
    /// </summary>
    private BootstrapConfig Config(string root) =>
        new(Path.Combine(root, "packages"), Path.Combine(root, "state"), Path.Combine(root, "launcher-ui.json"), "dev", fixture.Trust);

    private void WriteConfig(string root, BootstrapConfig config)
    {
        Directory.CreateDirectory(root);
        File.WriteAllBytes(Path.Combine(root, MsiStart.ConfigName), JsonSerializer.SerializeToUtf8Bytes(config));
    }

    [Fact]
    public async Task StandardRootStartsTheLauncher()
    {
        WriteConfig(standard, Config(standard));
        var patcher = new Patcher(Config(standard).PackageRoot, new HttpArtifactSource(fixture.Http), "launcher");
        // The launcher script exits with 4, so RunAsync returning 4 shows it ran the installed
        // launcher and returned that exit code.
        var release = fixture.Publish("launcher-1", 1, Fixture.Launcher(exitCode: 4), "launcher.sh");
        await patcher.InstallAsync(release, fixture.Sign("launcher", release), fixture.Trust, "win", "x64");
        // Downloads carry no exec bit, so the verified installed copy is marked executable before
        // starting.
        Fixture.MakeExecutable(patcher.GetVerifiedExecutable(fixture.Trust, "dev", "win", "x64"));

        Assert.Equal(4, await MsiStart.RunAsync());
    }

    [Fact]
    public async Task PinRepairPassesOverARetainedBuildThatNoLongerVerifies()
    {
        WriteConfig(standard, Config(standard));
        var patcher = new Patcher(Config(standard).PackageRoot, new HttpArtifactSource(fixture.Http), "launcher");
        // Two installs leave launcher-2 current and launcher-1 retained as Previous.
        foreach (var buildId in new[] { "launcher-1", "launcher-2" })
        {
            var release = fixture.Publish(buildId, 1, Fixture.Launcher(), "launcher.sh");
            await patcher.InstallAsync(release, fixture.Sign("launcher", release), fixture.Trust, "win", "x64");
        }
        // Appending one byte makes the retained build's script fail its hash.
        File.AppendAllText(Path.Combine(Config(standard).PackageRoot, "builds", patcher.State.Previous.Directory, "launcher.sh"), "#");
        var config = Directory.CreateDirectory(Path.Combine(fixture.Root, "config")).FullName;
        // The pinned-shortcut folder is looked up under XDG_CONFIG_HOME, so an empty .lnk file
        // placed there gives the start a taskbar pin to repair.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        var pins = Directory.CreateDirectory(Path.Combine(config, "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar")).FullName;
        File.WriteAllText(Path.Combine(pins, "launcher.lnk"), "");

        // The current build still verifies, so the repair goes on to the shortcut service, which
        // Linux lacks.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(MsiStart.RunAsync);
        // Reaching the shortcut service error shows the damaged retained build was passed over
        // rather than failing the start.
        Assert.Contains("shortcut service", error.Message);
    }

    [Fact]
    public async Task NeitherRootCreatesTheInstallationAndInstallsTheLauncher()
    {
        var release = fixture.Publish("launcher-1", 1, Fixture.Launcher(), "launcher.sh");
        // With no configuration in either root, the start reads the channel and trusted keys from
        // this settings file and the signed launcher manifest from the file beside it.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, MsiStart.SettingsName), JsonSerializer.Serialize(new { Channel = "dev", TrustedKeys = fixture.Trust }));
        File.WriteAllBytes(Path.Combine(AppContext.BaseDirectory, MsiStart.ManifestName), fixture.Sign("launcher", release));

        // Downloads carry no exec bit on Linux, so only the start itself fails here.
        await Assert.ThrowsAsync<Win32Exception>(MsiStart.RunAsync);

        // After the failed start the standard root holds a configuration that validates for
        // itself, and its package state records launcher-1 as current.
        MsiStart.ValidateExistingConfiguration(standard, standard);
        var patcher = new Patcher(Config(standard).PackageRoot, new HttpArtifactSource(fixture.Http), "launcher");
        Assert.Equal("launcher-1", patcher.State.Current.BuildId);
    }

    [Fact]
    public async Task PendingRecoveryIntentIsRefusedForReview()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(standard)!);
        // A pending recovery marker sits beside the standard root, named after it.
        File.WriteAllText(standard + ".msi-recovery-1.pending", "{}");

        var error = await Assert.ThrowsAsync<IOException>(MsiStart.RunAsync);
        Assert.Contains("requires review", error.Message);
        // The start is refused before the standard root is created.
        Assert.False(Directory.Exists(standard));
    }

    [Fact]
    public void MigrateCopiesAndKeepsTheOriginalAsABackup()
    {
        // The storage root holds a configuration whose paths already point at the standard root,
        // plus a package file to follow through the move.
        WriteConfig(storage, Config(standard));
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(storage, "packages")).FullName, "active.json"), "{}");

        // Migrate returns the backup folder; afterwards storage is gone, both the standard root
        // and the backup hold the file, and exactly one completion marker exists.
        var backup = MsiRootRecovery.Migrate(storage, standard);

        Assert.False(Directory.Exists(storage));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(standard, "packages", "active.json")));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(backup, "packages", "active.json")));
        Assert.Single(Directory.EnumerateFiles(local, "DalmeDor/LordeTor.msi-recovery-*.complete"));
    }

    [Theory]
    [InlineData(nameof(RecoveryCheckpoint.FileCopied))]
    [InlineData(nameof(RecoveryCheckpoint.StageVerified))]
    [InlineData(nameof(RecoveryCheckpoint.BeforeBackupRename))]
    [InlineData(nameof(RecoveryCheckpoint.SourceBackedUp))]
    [InlineData(nameof(RecoveryCheckpoint.CopyPromoted))]
    public void MigrateRestoresTheOriginalWhenStoppedAtACheckpoint(string checkpoint)
    {
        WriteConfig(storage, Config(standard));

        // Each row throws at one checkpoint of the migration.
        Assert.Throws<IOException>(() => MsiRootRecovery.Migrate(storage, standard, fixtureCheckpoint: (reached, _) =>
        {
            if (reached == Enum.Parse<RecoveryCheckpoint>(checkpoint)) throw new IOException("Stopped at " + reached);
        }));

        // The storage configuration still validates, showing the original was restored at every
        // checkpoint; no standard root, pending marker or backup folder is left behind.
        MsiStart.ValidateExistingConfiguration(storage, standard);
        Assert.False(Directory.Exists(standard));
        Assert.Empty(Directory.EnumerateFiles(Path.GetDirectoryName(standard)!, "*.pending"));
        Assert.Empty(Directory.EnumerateDirectories(Path.GetDirectoryName(storage)!, "LordeTor.backup-*"));
    }

    [Fact]
    public void ValidateExistingConfigurationRefusesPathsOutsideTheTargetAndBadConfigs()
    {
        // A configuration whose paths lie under storage is refused when the target is the standard
        // root; below, a wrong channel and malformed JSON are refused the same way, with
        // InvalidDataException.
        WriteConfig(storage, Config(storage));
        Assert.Throws<InvalidDataException>(() => MsiStart.ValidateExistingConfiguration(storage, standard));
        WriteConfig(storage, Config(standard) with { Channel = "beta" });
        Assert.Throws<InvalidDataException>(() => MsiStart.ValidateExistingConfiguration(storage, standard));
        File.WriteAllText(Path.Combine(storage, MsiStart.ConfigName), "{");
        Assert.Throws<InvalidDataException>(() => MsiStart.ValidateExistingConfiguration(storage, standard));
    }

    [Fact]
    public void EnsureNoUnfinishedRecoveryRefusesLeftoversOfAnEarlierRecovery()
    {
        var parent = Directory.CreateDirectory(Path.GetDirectoryName(standard)!).FullName;
        // With no leftovers the check passes.
        MsiRootRecovery.EnsureNoUnfinishedRecovery(standard);

        // A completion marker is refused while the standard root is missing, but accepted once
        // that directory exists.
        File.WriteAllText(Path.Combine(parent, "LordeTor.msi-recovery-1.complete"), "{}");
        Assert.Throws<IOException>(() => MsiRootRecovery.EnsureNoUnfinishedRecovery(standard));
        Directory.CreateDirectory(standard);
        MsiRootRecovery.EnsureNoUnfinishedRecovery(standard);
        Directory.Delete(standard);
        File.Delete(Path.Combine(parent, "LordeTor.msi-recovery-1.complete"));

        // A leftover backup folder beside the storage root is refused as well.
        Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(storage)!, "LordeTor.backup-1"));
        Assert.Throws<IOException>(() => MsiRootRecovery.EnsureNoUnfinishedRecovery(standard));
    }
}
