/*
 * Runs the launcher's two-package self-update. A newer signed release is installed as a trial
 * candidate beside the running baseline. On each start, the durable update state is reconciled
 * with the installed Current and Previous packages, one build is chosen, and it is verified and
 * launched as a child process. Each public method holds the bootstrap lease for its whole call and
 * passes it to every state transition. A candidate is confirmed only after its child reports
 * ready; a failure to verify, start or become ready, or a nonzero exit after confirmation, rolls
 * the trial back to the retained baseline.
 */
using System.IO;
using System.Text.Json;
using DalmeDor.Launcher.SelfUpdate;

namespace DalmeDor.Launcher.Bootstrap;

public interface ILauncherRunner
{
    /// <summary>
    /// The executable path has already passed manifest and hash checks in RunAsync; the build id
    /// and acknowledgement directory are passed on to the child.
    /// </summary>
    ILauncherChild Start(string verifiedExecutable, string uiConfigPath, string buildId, string ackDirectory);
}
public interface ILauncherChild : IDisposable
{
    /// <summary>
    /// RunAsync treats false the same as an exception: it stops the child and rolls the trial back.
    /// </summary>
    Task<bool> WaitForReadyAsync(TimeSpan timeout);
    Task<int> WaitForExitAsync();
    Task StopAsync();
}

/// <summary>Owns the crash-safe activation lifecycle of the launcher package itself.</summary>
public sealed class BootstrapController(
    Patcher packages,
    SelfUpdateStore state,
    ILauncherRunner runner,
    IReadOnlyDictionary<string, string> trust,
    string channel,
    string ackDirectory)
{
    /// <summary>
    /// These fixed values are passed to every verification, install and rollback call in this
    /// class.
    /// </summary>
    private const string Platform = "win";
    private const string Architecture = "x64";

    /// <summary>Recovers an already-installed launcher candidate whose controller was lost after the ready grace.</summary>
    public void RetryInterruptedReadyCandidate(byte[] currentFeed, string acknowledgement)
    {
        using BootstrapLease lease = state.AcquireBootstrapLease();
        ActiveState packageState = packages.State;
        SelfUpdateState? updateState = state.State;
        // Recovery applies only when the store says RolledBack but still names the installed
        // Current as candidate and the installed Previous as its baseline.
        if (packageState.Current is null || packageState.Previous is null || updateState is null
            || updateState.Phase != SelfUpdatePhase.RolledBack
            || updateState.CandidateBuild != packageState.Current.BuildId
            || updateState.PreviousBuild != packageState.Previous.BuildId)
        {
            throw new InvalidOperationException("No matching interrupted active candidate to recover.");
        }
        ReleaseManifest feed = ManifestVerifier.Verify(currentFeed, trust, channel, Platform, Architecture, DateTimeOffset.UtcNow, "launcher", allowDowngrade: false);
        ReleaseManifest activeRelease = packages.GetVerifiedManifest(packageState.Current, trust, channel, Platform, Architecture);
        LauncherReplacementBaseline baseline = packages.GetLauncherReplacementBaseline(packageState.Previous, trust, channel, Platform, Architecture);
        // The freshly verified feed must serialize identically to the installed manifest.
        // Sequences must be at least 1 and strictly increase: baseline 4 with active 5 passes,
        // active 4 fails.
        if (JsonSerializer.Serialize(feed) != JsonSerializer.Serialize(activeRelease)
            || baseline.ReleaseSequence < 1 || activeRelease.ReleaseSequence <= baseline.ReleaseSequence)
        {
            throw new InvalidDataException("Recovery candidate is not the current signed newer release.");
        }
        // The trailing separator is trimmed so a root such as C:\acks\ compares equal to the
        // file's parent C:\acks. The acknowledgement must sit directly in that root, and neither
        // the root nor the file may be a reparse point.
        string acknowledgementRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(ackDirectory));
        string acknowledgementPath = Path.GetFullPath(acknowledgement);
        if (!string.Equals(Path.GetDirectoryName(acknowledgementPath), acknowledgementRoot, StringComparison.OrdinalIgnoreCase)
            || (File.GetAttributes(acknowledgementRoot) & FileAttributes.ReparsePoint) != 0
            || (File.GetAttributes(acknowledgementPath) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("Recovery acknowledgement must be an unlinked bootstrap acknowledgement.");
        }
        LauncherReady? acknowledged = JsonSerializer.Deserialize<LauncherReady>(File.ReadAllBytes(acknowledgementPath));
        // The acknowledgement must claim ready for exactly the active build; any other build id is
        // rejected.
        if (acknowledged is null || !acknowledged.Ready || acknowledged.BuildId != activeRelease.BuildId)
        {
            throw new InvalidDataException("Recovery acknowledgement does not match the active candidate.");
        }
        state.RetryReadyCandidate(lease, baseline.BuildId, activeRelease.BuildId);
    }

    /// <summary>Installs an already verified peer launcher and records it as the sole trial package.</summary>
    public async Task BeginCandidateAsync(ReleaseManifest release, byte[] envelope, CancellationToken ct = default)
    {
        using BootstrapLease lease = state.AcquireBootstrapLease();
        // Only one trial at a time: Pending or Trial blocks a new candidate.
        if (state.State?.Phase is SelfUpdatePhase.Pending or SelfUpdatePhase.Trial)
        {
            throw new InvalidOperationException("A launcher trial is already active.");
        }
        InstalledBuild current = packages.State.Current ?? throw new InvalidOperationException("Install a verified baseline launcher first.");
        LauncherReplacementBaseline baseline = packages.GetLauncherReplacementBaseline(current, trust, channel, Platform, Architecture);
        ReleaseManifest verified = ManifestVerifier.Verify(envelope, trust, channel, Platform, Architecture, DateTimeOffset.UtcNow, "launcher", allowDowngrade: false);
        // The caller's release is accepted if it is the same instance or serializes identically to
        // what the envelope verifies to.
        if (verified != release && JsonSerializer.Serialize(verified) != JsonSerializer.Serialize(release))
        {
            throw new InvalidDataException("Candidate differs from signed metadata.");
        }
        if (baseline.ReleaseSequence < 1 || verified.ReleaseSequence <= baseline.ReleaseSequence)
        {
            throw new InvalidOperationException("Launcher update must have a newer signed release sequence.");
        }
        // A Preparing state left by an interrupted call may be resumed only if it was prepared
        // against the same current build. Otherwise Current is already an activated replacement.
        if (state.State is { Phase: SelfUpdatePhase.Preparing } prepared && prepared.PreviousBuild != current.BuildId)
        {
            throw new InvalidOperationException("An activated replacement must finish its trial first.");
        }
        // Prepare is recorded before installing and Begin after. If the install is interrupted,
        // RunAsync finds Preparing and decides from whether Current is still the previous build or
        // already the candidate.
        state.Prepare(lease, current.BuildId, verified.BuildId);
        InstalledBuild candidate = await packages.InstallAsync(verified, envelope, trust, Platform, Architecture, cancellationToken: ct);
        state.Begin(lease, current.BuildId, candidate.BuildId);
    }

    public async Task<int> RunAsync(string uiConfigPath, TimeSpan readyTimeout)
    {
        using BootstrapLease lease = state.AcquireBootstrapLease();
        ActiveState packageState = packages.State;
        if (packageState.Current is null)
        {
            throw new InvalidOperationException("No verified launcher package is installed.");
        }

        // Interrupted self-update metadata cannot decide the next start by itself.  Normalize it
        // against the two packages that can actually run before selecting a process.  A prepared
        // replacement has not been opened by either process, so it starts as an ordinary package;
        // after activation it becomes the first runnable trial candidate.
        SelfUpdateState? durableUpdate = state.State;
        bool preparedBeforeActivation = false;
        if (durableUpdate?.Phase == SelfUpdatePhase.Preparing)
        {
            // Install never activated, so the old baseline runs as an ordinary non-candidate
            // start.
            if (packageState.Current.BuildId == durableUpdate.PreviousBuild)
            {
                preparedBeforeActivation = true;
            }
            else if (packageState.Current.BuildId == durableUpdate.CandidateBuild && packageState.Previous?.BuildId == durableUpdate.PreviousBuild)
            {
                LauncherReplacementBaseline baseline = packages.GetLauncherReplacementBaseline(packageState.Previous!, trust, channel, Platform, Architecture);
                ReleaseManifest activeRelease = packages.GetVerifiedManifest(packageState.Current, trust, channel, Platform, Architecture);
                if (baseline.ReleaseSequence < 1 || activeRelease.ReleaseSequence <= baseline.ReleaseSequence)
                {
                    throw new InvalidDataException("Prepared replacement has no newer verified sequence.");
                }
                // Install activated but Begin was never recorded: re-check the sequence, record
                // the trial, and reload the state so the branches below see Pending or Trial.
                state.Begin(lease, durableUpdate.PreviousBuild, durableUpdate.CandidateBuild);
                durableUpdate = state.State;
            }
            else
            {
                throw new InvalidDataException("Prepared replacement does not match installed packages.");
            }
        }

        SelfUpdateDecision selected;
        if (preparedBeforeActivation)
        {
            selected = new(packageState.Current.BuildId, false, "Replacement has not activated; validate baseline normally.");
        }
        else if (durableUpdate is null)
        {
            // With no update state, a retained second package is rolled back one step before the
            // baseline is run.
            if (packageState.Previous is not null)
            {
                packages.Rollback(1, trust, channel, Platform, Architecture);
                packageState = packages.State;
            }
            selected = new(packageState.Current!.BuildId, false, "Baseline or recovered launcher.");
        }
        else
        {
            if (durableUpdate.Phase == SelfUpdatePhase.Confirmed && packageState.Current!.BuildId != durableUpdate.CandidateBuild && packageState.Previous?.BuildId == durableUpdate.CandidateBuild)
            {
                // A crash after rollback is committed but before durable self-update state.
                packages.Rollback(1, trust, channel, Platform, Architecture);
                packageState = packages.State;
            }
            bool activeStartedState = durableUpdate.Phase is SelfUpdatePhase.Pending or SelfUpdatePhase.Trial;
            // An active trial is valid only if Current is the candidate and Previous is its
            // baseline.
            if (activeStartedState && (packageState.Current!.BuildId != durableUpdate.CandidateBuild || packageState.Previous?.BuildId != durableUpdate.PreviousBuild))
            {
                throw new InvalidDataException("Launcher trial does not match active and retained packages.");
            }
            // The store picks the build. If that build is not Current, it must be the retained
            // Previous, which one rollback step brings back.
            selected = state.NextStart(lease);
            if (packageState.Current!.BuildId != selected.BuildId)
            {
                if (packageState.Previous?.BuildId != selected.BuildId)
                {
                    throw new InvalidDataException("Selected launcher build is not retained.");
                }
                packages.Rollback(1, trust, channel, Platform, Architecture);
                packageState = packages.State;
            }
        }

        if (packageState.Current?.BuildId != selected.BuildId)
        {
            throw new InvalidDataException("Launcher build selection changed unexpectedly.");
        }

        string executable;
        try
        {
            // Verify the selected package's metadata and hash at the launch point.
            if (packages.GetVerifiedManifest(packageState.Current!, trust, channel, Platform, Architecture).ReleaseSequence < 1)
            {
                throw new InvalidDataException("Launcher package lacks a signed release sequence.");
            }
            executable = packages.GetVerifiedExecutable(packageState.Current!, trust, channel, Platform, Architecture);
        }
        catch
        {
            // A selected candidate that cannot become a ready process or acknowledge its
            // build must not retain an unbounded trial window or be started again.
            if (selected.IsCandidate && state.State?.Phase == SelfUpdatePhase.Trial)
            {
                RollbackTrial(lease);
            }
            throw;
        }

        ILauncherChild child;
        try
        {
            child = runner.Start(executable, uiConfigPath, selected.BuildId, ackDirectory);
        }
        catch
        {
            if (selected.IsCandidate && state.State?.Phase == SelfUpdatePhase.Trial)
            {
                RollbackTrial(lease);
            }
            throw;
        }
        // Disposes the child on every return and throw after a successful start.
        using var outer = child;

        // Non-candidates, and candidates no longer in Trial, just run to exit and return the
        // child's exit code.
        if (!selected.IsCandidate || state.State?.Phase != SelfUpdatePhase.Trial)
        {
            return await child.WaitForExitAsync();
        }

        bool ready;
        try
        {
            ready = await child.WaitForReadyAsync(readyTimeout);
        }
        catch
        {
            // The child is stopped before rolling back so the rejected build is not left running.
            await child.StopAsync();
            RollbackTrial(lease);
            throw;
        }
        if (!ready)
        {
            await child.StopAsync();
            RollbackTrial(lease);
            return 1;
        }

        // Confirmation happens only after ready. A later nonzero exit, e.g. 3, rejects the
        // candidate, rolls back, and returns 3.
        state.Confirm(lease, selected.BuildId);
        int exitCode = await child.WaitForExitAsync();
        if (exitCode != 0)
        {
            state.RejectRunningCandidate(lease, selected.BuildId);
            RollbackTrial(lease);
            return exitCode;
        }
        return 0;
    }

    private void RollbackTrial(BootstrapLease lease)
    {
        // At this point the store must answer with a non-candidate build. A candidate answer
        // throws rather than leaving the trial in place. Packages roll back only if Current is not
        // already that build.
        SelfUpdateDecision rollback = state.NextStart(lease);
        if (rollback.IsCandidate)
        {
            throw new InvalidDataException("Trial did not enter rollback state.");
        }
        if (packages.State.Current?.BuildId != rollback.BuildId)
        {
            packages.Rollback(1, trust, channel, Platform, Architecture);
        }
    }
}
