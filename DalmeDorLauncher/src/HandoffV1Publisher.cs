using System.Diagnostics;
using System.Text.Json;

namespace DalmeDor.Launcher;

/// <summary>What the game reads from the v1 handoff file; LeaseHandle is the inherited saved-data lease.</summary>
internal sealed record HandoffV1(string Schema, string BuildId, ConnectionTarget Target, string DataRoot, long LeaseHandle);

/// <summary>
/// Hands the open saved-data lease to the game. A guardian keeps the lease until the game exits,
/// and no install, rollback or launch runs while it does.
/// </summary>
internal static class HandoffV1Publisher
{
    private static readonly object Gate = new();
    private static FileStream? guarded;

    internal static void AssertNoGuardian()
    {
        lock (Gate)
            if (guarded is not null) throw new InvalidOperationException("A running game still holds the saved-data lease.");
    }

    internal static bool IsGuarding(FileStream lease)
    {
        lock (Gate) return ReferenceEquals(guarded, lease);
    }

    internal static async Task<Process> LaunchAsync(string executable, string directory, ReleaseManifest release, ConnectionTarget target, string dataRoot, FileStream lease, CancellationToken cancellationToken, bool breakAwayFromJob, bool killOnOwnerExit, string? testOnlyLogFile, bool testOnlyKillOnOwnerExit)
    {
        // The handoff file sits in the install root beside Launch's connection files, two levels
        // above the build directory.
        var handoffFile = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(directory))!, "handoff-v1-" + Guid.NewGuid().ToString("N") + ".json");
        var handoff = new HandoffV1("ftw-launch-handoff-v1", release.BuildId, target, dataRoot, lease.SafeFileHandle.DangerousGetHandle().ToInt64());
        await File.WriteAllBytesAsync(handoffFile, JsonSerializer.SerializeToUtf8Bytes(handoff), cancellationToken);
        List<string> arguments = ["--ftw-launch-handoff", handoffFile];
        if (testOnlyLogFile is not null) arguments.AddRange(["-logFile", testOnlyLogFile]);
        Process process;
        try
        {
            // A game that must end with the launcher stays in the launcher's job.
            process = WindowsGameProcess.Create(executable, directory, arguments, breakAwayFromJob && !killOnOwnerExit && !testOnlyKillOnOwnerExit, lease.SafeFileHandle);
        }
        catch
        {
            File.Delete(handoffFile);
            throw;
        }
        lock (Gate) guarded = lease;
        _ = GuardAsync(process, lease);
        return process;
    }

    private static async Task GuardAsync(Process process, FileStream lease)
    {
        try { await process.WaitForExitAsync(); }
        finally
        {
            lock (Gate)
            {
                guarded = null;
                lease.Dispose();
            }
        }
    }
}
