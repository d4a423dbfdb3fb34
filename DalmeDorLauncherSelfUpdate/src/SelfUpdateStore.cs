/*
 * Keeps a launcher self-update decision in a small JSON state file in one directory and moves it
 * through the Pending, Trial, Confirmed, RolledBack and Preparing phases. A caller first takes a
 * BootstrapLease, an exclusive handle on bootstrap.lock, and passes it to every call that records
 * or decides anything. Each of those calls also holds self-update.lock while it reads, checks and
 * rewrites the state. Begin or Prepare records a previous and a candidate build, and NextStart
 * turns Pending into a single Trial launch. An unconfirmed Trial becomes RolledBack, and Confirm,
 * RejectRunningCandidate and RetryReadyCandidate move between the remaining phases.
 */
namespace DalmeDor.Launcher.SelfUpdate;

using System.Text.Json;
using System.Text.RegularExpressions;

public enum SelfUpdatePhase { Pending, Trial, Confirmed, RolledBack, Preparing }
public sealed record SelfUpdateState(string PreviousBuild, string CandidateBuild, SelfUpdatePhase Phase);
public sealed record SelfUpdateDecision(string BuildId, bool IsCandidate, string Reason);

/// <summary>
/// Holds bootstrap.lock open with no sharing for as long as it lives. Dispose can be called more
/// than once, and after it CheckLease refuses the lease.
/// </summary>
public sealed class BootstrapLease : IDisposable {
    private readonly FileStream stream;
    internal string DirectoryPath { get; }
    internal bool IsDisposed { get; private set; }

    internal BootstrapLease(string directoryPath, FileStream stream) {
        DirectoryPath = directoryPath;
        this.stream = stream;
    }

    public void Dispose() {
        if (IsDisposed) return;
        IsDisposed = true;
        stream.Dispose();
    }
}

public sealed class SelfUpdateStore {
    /// <summary>
    /// Accepts 1 to 96 characters that begin with a letter or digit, followed by letters, digits,
    /// dots, underscores or hyphens, so an ID such as ".." or one containing a slash fails.
    /// </summary>
    private static readonly Regex BuildId = new("^[a-zA-Z0-9][a-zA-Z0-9._-]{0,95}$", RegexOptions.CultureInvariant);
    private readonly string directory;
    /// <summary>
    /// Storing the full path lets CheckLease match a lease whichever relative form the caller used.
    /// </summary>
    public SelfUpdateStore(string directory) => this.directory = Path.GetFullPath(directory);
    private string StatePath => Path.Combine(directory, "self-update-state.json");

    public BootstrapLease AcquireBootstrapLease() {
        Directory.CreateDirectory(directory);
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Self-update state directory cannot be a link.");
        // FileShare.None makes a second concurrent open fail with IOException, which is rethrown
        // with a clearer message.
        try { return new BootstrapLease(directory, new FileStream(Path.Combine(directory, "bootstrap.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)); }
        catch (IOException exc) { throw new IOException("Another launcher bootstrap is active.", exc); }
    }

    public SelfUpdateState? State {
        get {
            // Only a missing file yields null; a file that exists but is bad throws below.
            if (!File.Exists(StatePath)) return null;
            // A file containing the JSON literal null deserializes to null and is rejected here.
            var state = JsonSerializer.Deserialize<SelfUpdateState>(File.ReadAllBytes(StatePath)) ?? throw new InvalidDataException("Invalid self-update state.");
            if (state.PreviousBuild is null || state.CandidateBuild is null || !BuildId.IsMatch(state.PreviousBuild) || !BuildId.IsMatch(state.CandidateBuild) || state.PreviousBuild == state.CandidateBuild || !Enum.IsDefined(state.Phase)) {
                throw new InvalidDataException("Unsafe self-update state.");
            }
            return state;
        }
    }

    public void Begin(BootstrapLease lease, string previousBuild, string candidateBuild) => WriteCandidate(lease, previousBuild, candidateBuild, SelfUpdatePhase.Pending);
    public void Prepare(BootstrapLease lease, string previousBuild, string candidateBuild) => WriteCandidate(lease, previousBuild, candidateBuild, SelfUpdatePhase.Preparing);

    private void WriteCandidate(BootstrapLease lease, string previousBuild, string candidateBuild, SelfUpdatePhase phase) {
        CheckLease(lease);
        if (!BuildId.IsMatch(previousBuild) || !BuildId.IsMatch(candidateBuild) || previousBuild == candidateBuild) {
            throw new ArgumentException("Self-update requires distinct verified build identities.");
        }

        WithLock(() => {
            var existing = State;
            // Both IDs have already been checked above; a new record may replace Confirmed,
            // RolledBack, Preparing or no state, but never an unfinished Pending or Trial.
            if (existing?.Phase is SelfUpdatePhase.Pending or SelfUpdatePhase.Trial) throw new InvalidOperationException("A launcher update trial is already active.");
            Write(new SelfUpdateState(previousBuild, candidateBuild, phase));
            return 0;
        });
    }

    /// <summary>
    /// Each call advances the state: Pending is written as Trial and returns the candidate once. If
    /// no Confirm follows, the next call finds Trial, writes RolledBack and returns the previous
    /// build. Confirmed and RolledBack are returned without any change.
    /// </summary>
    public SelfUpdateDecision NextStart(BootstrapLease lease) => WithLock(() => {
        CheckLease(lease);
        var state = State ?? throw new InvalidOperationException("No launcher update decision exists.");
        if (state.Phase == SelfUpdatePhase.Preparing) throw new InvalidOperationException("Prepared replacement must be reconciled before starting a trial.");
        if (state.Phase == SelfUpdatePhase.Pending) {
            Write(state with { Phase = SelfUpdatePhase.Trial });
            return new SelfUpdateDecision(state.CandidateBuild, true, "Try candidate once; confirmation is required.");
        }
        if (state.Phase == SelfUpdatePhase.Trial) {
            Write(state with { Phase = SelfUpdatePhase.RolledBack });
            return new SelfUpdateDecision(state.PreviousBuild, false, "Candidate did not confirm; use retained build.");
        }
        return state.Phase == SelfUpdatePhase.Confirmed ? new SelfUpdateDecision(state.CandidateBuild, true, "Confirmed launcher build.") : new SelfUpdateDecision(state.PreviousBuild, false, "Retained launcher build after failed trial.");
    });

    public void Confirm(BootstrapLease lease, string runningBuild) => WithLock(() => {
        CheckLease(lease);
        var state = State ?? throw new InvalidOperationException("No launcher update trial exists.");
        // runningBuild must equal the recorded candidate exactly, so a rolled-back or previous
        // build cannot confirm.
        if (state.Phase != SelfUpdatePhase.Trial || runningBuild != state.CandidateBuild) throw new InvalidOperationException("Only the current trial candidate can confirm readiness.");
        Write(state with { Phase = SelfUpdatePhase.Confirmed });
        return 0;
    });

    public void RejectRunningCandidate(BootstrapLease lease, string runningBuild) => WithLock(() => {
        CheckLease(lease);
        var state = State ?? throw new InvalidOperationException("No launcher candidate exists.");
        // Sets RolledBack after a confirmation, so later NextStart calls return PreviousBuild.
        if (state.Phase != SelfUpdatePhase.Confirmed || runningBuild != state.CandidateBuild) throw new InvalidOperationException("Only the confirmed running candidate can report failure.");
        Write(state with { Phase = SelfUpdatePhase.RolledBack });
        return 0;
    });

    public void RetryReadyCandidate(BootstrapLease lease, string previousBuild, string candidateBuild) => WithLock(() => {
        CheckLease(lease);
        var state = State ?? throw new InvalidOperationException("No interrupted launcher update exists.");
        if (state.Phase != SelfUpdatePhase.RolledBack || state.PreviousBuild != previousBuild || state.CandidateBuild != candidateBuild) {
            throw new InvalidOperationException("Recovery does not match the failed update.");
        }
        // Keeps a uniquely named copy of the failed state before it is reset.
        File.Copy(StatePath, StatePath + ".before-retry-" + Guid.NewGuid().ToString("N"));
        // Back to Pending, so the next NextStart grants the candidate one more trial.
        Write(state with { Phase = SelfUpdatePhase.Pending });
        return 0;
    });

    /// <summary>
    /// The lock is held only while the action runs, and a concurrent holder makes the open fail
    /// instead of waiting. The generic return lets void operations return 0.
    /// </summary>
    private T WithLock<T>(Func<T> action) {
        Directory.CreateDirectory(directory);
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Self-update state directory cannot be a link.");
        using var stream = new FileStream(Path.Combine(directory, "self-update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        return action();
    }

    private void CheckLease(BootstrapLease lease) {
        // Compares paths without regard to case, so a lease taken on the same directory spelled
        // differently still passes.
        if (lease.IsDisposed || !lease.DirectoryPath.Equals(directory, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("A live bootstrap lease is required.");
    }

    /// <summary>
    /// Writes a temporary file first and then moves it over the state file, so an interrupted write
    /// leaves a stray temporary file rather than a truncated state file.
    /// </summary>
    private void Write(SelfUpdateState state) {
        var temp = StatePath + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(state));
        File.Move(temp, StatePath, overwrite: true);
    }
}
