/*
 * Runs the bootstrap's self-update flow end to end. A fixture publishes signed launcher builds,
 * the Patcher installs them, SelfUpdateStore records the update phase, and
 * BootstrapController.RunAsync starts the installed launcher with ProcessLauncherRunner. The
 * checks cover the exit code of a first install, confirmation and rollback of a trial, the
 * sequence rule, and start-ups after a controller was interrupted mid-update. The last test drives
 * Program.RunAsync directly with a config whose package and state paths match the patcher's, so a
 * failed install shows up as an empty patcher state.
 */
using System.Text.Json;
using DalmeDor.Launcher.Bootstrap;
using DalmeDor.Launcher.SelfUpdate;
using Xunit;

namespace DalmeDor.Launcher.Tests;

/// <summary>The bootstrap's jobs, composed the way Program joins them.</summary>
public sealed class BootstrapTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own fixture root, handed
    /// back through Dispose.
    /// </summary>
    private readonly Fixture fixture = new();
    private readonly Patcher patcher;
    private readonly SelfUpdateStore store;
    private readonly BootstrapController controller;
    private string StateDirectory => Path.Combine(fixture.Root, "state");

    public BootstrapTests()
    {
        // The patcher, the store and the controller all point into the same fixture root. The
        // config in the last test names the same packages and state directories.
        patcher = new Patcher(Path.Combine(fixture.Root, "packages"), new HttpArtifactSource(fixture.Http), "launcher");
        store = new SelfUpdateStore(StateDirectory);
        // The acks directory under state is also where the retry test writes its acknowledgement
        // file by hand.
        controller = new BootstrapController(patcher, store, new ProcessLauncherRunner(), fixture.Trust, "dev", Path.Combine(StateDirectory, "acks"));
    }

    public void Dispose() => fixture.Dispose();

    /// <summary>
    /// Each published build has launcher.sh as its executable. Its acknowledgement and exit code
    /// are set through Fixture.Launcher.
    /// </summary>
    private ReleaseManifest Publish(string buildId, long sequence, bool acknowledges = true, int exitCode = 0) =>
        fixture.Publish(buildId, sequence, Fixture.Launcher(acknowledges, exitCode), "launcher.sh");

    /// <summary>
    /// Runs after every install or candidate that changes Current, so that the next RunAsync can
    /// start the verified launcher.sh.
    /// </summary>
    private void MakeCurrentExecutable() => Fixture.MakeExecutable(patcher.GetVerifiedExecutable(fixture.Trust, "dev", "win", "x64"));

    /// <summary>Program's install form with nothing installed: under the bootstrap lease.</summary>
    private async Task InstallFirstAsync(ReleaseManifest release)
    {
        var envelope = fixture.Sign("launcher", release);
        var manifest = ManifestVerifier.Verify(envelope, fixture.Trust, "dev", "win", "x64", DateTimeOffset.UtcNow, "launcher");
        // The lease is held only around the install, as Program's install form does, and is
        // released before the executable is prepared.
        using (store.AcquireBootstrapLease()) await patcher.InstallAsync(manifest, envelope, fixture.Trust, "win", "x64");
        MakeCurrentExecutable();
    }

    private async Task BeginCandidateAsync(ReleaseManifest release)
    {
        await controller.BeginCandidateAsync(release, fixture.Sign("launcher", release));
        MakeCurrentExecutable();
    }

    /// <summary>
    /// Every start uses the same UI config path and a 20-second limit passed to the controller.
    /// </summary>
    private Task<int> RunAsync() => controller.RunAsync(Path.Combine(fixture.Root, "ui.json"), TimeSpan.FromSeconds(20));

    [Fact]
    public async Task InstallWithNothingInstalledStartsTheLauncherAndEndsWithItsExitCode()
    {
        // The launcher exits with 5, and RunAsync returns that same code.
        await InstallFirstAsync(Publish("launcher-1", 1, exitCode: 5));

        Assert.Equal(5, await RunAsync());
        Assert.Equal("launcher-1", patcher.State.Current.BuildId);
    }

    [Fact]
    public async Task NewerReleaseRunsAsTrialAndIsConfirmedWhenAcknowledged()
    {
        await InstallFirstAsync(Publish("launcher-1", 1));
        await BeginCandidateAsync(Publish("launcher-2", 2));

        Assert.Equal(0, await RunAsync());
        Assert.Equal(SelfUpdatePhase.Confirmed, store.State!.Phase);
        Assert.Equal(("launcher-2", "launcher-1"), (patcher.State.Current.BuildId, patcher.State.Previous.BuildId));
    }

    /// <summary>
    /// For (false, 0, 1), a candidate that never acknowledges makes RunAsync return 1 even though
    /// it exits 0. For (true, 3, 3), a candidate that acknowledges but exits with 3 is still rolled
    /// back, and its 3 is returned.
    /// </summary>
    [Theory]
    [InlineData(false, 0, 1)]
    [InlineData(true, 3, 3)]
    public async Task FailedTrialIsStoppedAndRolledBackToTheBaseline(bool acknowledges, int exitCode, int expected)
    {
        await InstallFirstAsync(Publish("launcher-1", 1));
        await BeginCandidateAsync(Publish("launcher-2", 2, acknowledges, exitCode));

        Assert.Equal(expected, await RunAsync());
        Assert.Equal(SelfUpdatePhase.RolledBack, store.State!.Phase);
        Assert.Equal("launcher-1", patcher.State.Current.BuildId);
        // The rolled-back record keeps every later start on the baseline.
        Assert.Equal(0, await RunAsync());
        Assert.Equal("launcher-1", patcher.State.Current.BuildId);
    }

    [Fact]
    public async Task CandidateNeedsANewerSignedSequence()
    {
        // The baseline already has sequence 2, so a candidate with an equal sequence is refused,
        // and no record is written.
        await InstallFirstAsync(Publish("launcher-1", 2));

        await Assert.ThrowsAsync<InvalidOperationException>(() => BeginCandidateAsync(Publish("launcher-2", 2)));
        Assert.Null(store.State);
    }

    [Fact]
    public async Task StartSettlesAPreparedReplacementBeforeAndAfterItActivated()
    {
        await InstallFirstAsync(Publish("launcher-1", 1));
        // Only the record is prepared; launcher-2 is neither published nor installed at this
        // point.
        using (var lease = store.AcquireBootstrapLease()) store.Prepare(lease, "launcher-1", "launcher-2");

        // Interrupted before the install: the baseline starts as an ordinary package.
        Assert.Equal(0, await RunAsync());
        // The record stays Preparing because the replacement never became current.
        Assert.Equal(SelfUpdatePhase.Preparing, store.State!.Phase);

        // Interrupted after the install activated: the replacement becomes the trial.
        var candidate = Publish("launcher-2", 2);
        // This install runs without BeginCandidateAsync, standing for an install that activated
        // just before the interruption.
        await patcher.InstallAsync(candidate, fixture.Sign("launcher", candidate), fixture.Trust, "win", "x64");
        MakeCurrentExecutable();
        Assert.Equal(0, await RunAsync());
        Assert.Equal(SelfUpdatePhase.Confirmed, store.State!.Phase);
        Assert.Equal("launcher-2", patcher.State.Current.BuildId);
    }

    [Fact]
    public async Task StartWithoutARecordRestoresTheRetainedBuild()
    {
        await InstallFirstAsync(Publish("launcher-1", 1));
        var second = Publish("launcher-2", 2);
        // Installing launcher-2 with no self-update record leaves launcher-1 as Previous, and the
        // next start restores it.
        await patcher.InstallAsync(second, fixture.Sign("launcher", second), fixture.Trust, "win", "x64");

        Assert.Equal(0, await RunAsync());
        Assert.Equal("launcher-1", patcher.State.Current.BuildId);
    }

    [Fact]
    public async Task RetryResumesAnInterruptedReadyCandidate()
    {
        await InstallFirstAsync(Publish("launcher-1", 1));
        var candidate = Publish("launcher-2", 2);
        await BeginCandidateAsync(candidate);
        // The controller was lost after the candidate acknowledged: Trial, then RolledBack, while
        // the candidate is still active.
        using (var lease = store.AcquireBootstrapLease())
        {
            store.NextStart(lease);
            store.NextStart(lease);
        }
        var acknowledgement = Path.Combine(Directory.CreateDirectory(Path.Combine(StateDirectory, "acks")).FullName, "lost.json");
        // An acknowledgement naming launcher-1 does not match the candidate launcher-2, so the
        // retry is refused.
        File.WriteAllBytes(acknowledgement, JsonSerializer.SerializeToUtf8Bytes(new LauncherReady("launcher-1", true)));
        Assert.Throws<InvalidDataException>(() => controller.RetryInterruptedReadyCandidate(fixture.Sign("launcher", candidate), acknowledgement));
        File.WriteAllBytes(acknowledgement, JsonSerializer.SerializeToUtf8Bytes(new LauncherReady("launcher-2", true)));

        controller.RetryInterruptedReadyCandidate(fixture.Sign("launcher", candidate), acknowledgement);

        // The retry puts the record back to Pending, so the next start runs the candidate's trial
        // again and confirms it.
        Assert.Equal(SelfUpdatePhase.Pending, store.State!.Phase);
        Assert.Equal(0, await RunAsync());
        Assert.Equal(SelfUpdatePhase.Confirmed, store.State!.Phase);
    }

    [Fact]
    public async Task ProgramRefusesABadConfigAWrongSignatureAndAFailedDownload()
    {
        var config = new BootstrapConfig(Path.Combine(fixture.Root, "packages"), StateDirectory, Path.Combine(fixture.Root, "ui.json"), "dev", fixture.Trust);
        var configPath = Path.Combine(fixture.Root, "config.json");
        var manifestPath = Path.Combine(fixture.Root, "launcher.signed.json");
        var release = Publish("launcher-1", 1);

        // A config with channel beta is refused by validation before any start.
        File.WriteAllBytes(configPath, JsonSerializer.SerializeToUtf8Bytes(config with { Channel = "beta" }));
        await Assert.ThrowsAsync<InvalidDataException>(() => Program.RunAsync([configPath]));

        File.WriteAllBytes(configPath, JsonSerializer.SerializeToUtf8Bytes(config));
        var envelope = JsonSerializer.Deserialize<SignedEnvelope>(fixture.Sign("launcher", release))!;
        // Changing the payload after signing leaves the signature over the old bytes, so
        // verification fails.
        File.WriteAllBytes(manifestPath, JsonSerializer.SerializeToUtf8Bytes(envelope with { Payload = envelope.Payload.Replace("launcher-1", "launcher-9") }));
        await Assert.ThrowsAsync<InvalidDataException>(() => Program.RunAsync([configPath, "install", manifestPath]));

        File.WriteAllBytes(manifestPath, fixture.Sign("launcher", release));
        // With the artifact gone from the site the download fails, and the HttpArtifactSource
        // turns that failure into an IOException. Current stays null afterwards, showing nothing
        // was activated.
        File.Delete(Path.Combine(fixture.Site, "launcher-1", "launcher.sh"));
        await Assert.ThrowsAsync<IOException>(() => Program.RunAsync([configPath, "install", manifestPath]));
        Assert.Null(patcher.State.Current);
    }
}
