/*
 * Parses the bootstrap command line, loads and validates the config, and wires a Patcher,
 * SelfUpdateStore and BootstrapController over the package and state directories. An install
 * argument verifies the signed manifest against the pinned keys and channel before installing or
 * staging it. Apart from --msi-start, control ends in the controller's RunAsync, whose launches go
 * through ProcessLauncherRunner and are confirmed by a per-launch acknowledgement file naming the
 * build.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using DalmeDor.Launcher.Branding;
using DalmeDor.Launcher.SelfUpdate;

namespace DalmeDor.Launcher.Bootstrap;

internal static class Program
{
    [STAThread]
    private static async Task<int> Main(string[] args)
    {
        LauncherTaskbarIdentity.Apply();
        // Only the listed exception kinds become an error dialog and exit code 1; any other
        // exception escapes Main.
        try
        {
            return await RunAsync(args);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or ArgumentException or JsonException)
        {
            MessageBox.Show(ex.Message, "DalmeDor launcher bootstrap", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>Main's work without its error dialog, so that MsiStart starts the launcher the same way.</summary>
    internal static async Task<int> RunAsync(string[] args)
    {
        if (args.Length == 1 && args[0] == "--msi-start") return await MsiStart.RunAsync();
        // Recovery needs exactly four arguments: the config, the retry verb, a signed manifest and
        // an ack file path.
        bool recover = args.Length == 4 && args[1] == "retry-interrupted-ready-update";
        if (args.Length != 1 && !(args.Length == 3 && args[1] == "install") && !recover)
            throw new ArgumentException("Use <config.json>, <config.json> install <signed-manifest.json>, or <config.json> retry-interrupted-ready-update <signed-manifest.json> <ack.json>.");
        var config = JsonSerializer.Deserialize<BootstrapConfig>(await File.ReadAllBytesAsync(args[0])) ?? throw new InvalidDataException("Empty bootstrap config.");
        config.Validate();
        string packageRoot = Path.GetFullPath(config.PackageRoot), stateDir = Path.GetFullPath(config.StateDirectory);
        using var http = new HttpClient();
        var patcher = new Patcher(packageRoot, new HttpArtifactSource(http), "launcher");
        var state = new SelfUpdateStore(stateDir);
        var controller = new BootstrapController(patcher, state, new ProcessLauncherRunner(), config.TrustedKeys, config.Channel, Path.Combine(stateDir, "acks"));
        // Recovery runs before launch; with four arguments the install branch below is skipped, so
        // control goes straight to the controller's run.
        if (recover) controller.RetryInterruptedReadyCandidate(await File.ReadAllBytesAsync(args[2]), args[3]);
        if (args.Length == 3)
        {
            var bytes = await File.ReadAllBytesAsync(args[2]);
            var manifest = ManifestVerifier.Verify(bytes, config.TrustedKeys, config.Channel, "win", "x64", DateTimeOffset.UtcNow, "launcher");
            if (manifest.ReleaseSequence < 1) throw new InvalidDataException("Launcher package needs a signed positive release sequence.");
            // With no current build the package is installed directly, under the bootstrap lease
            // released at the end of this block; otherwise it goes through the controller as a
            // candidate.
            if (patcher.State.Current == null)
            {
                using var lease = state.AcquireBootstrapLease();
                await patcher.InstallAsync(manifest, bytes, config.TrustedKeys, "win", "x64");
            }
            else await controller.BeginCandidateAsync(manifest, bytes);
        }
        return await controller.RunAsync(config.UiConfigPath, TimeSpan.FromSeconds(30));
    }
}

public sealed class ProcessLauncherRunner : ILauncherRunner
{
    public ILauncherChild Start(string verifiedExecutable, string uiConfigPath, string buildId, string ackDirectory)
    {
        Directory.CreateDirectory(ackDirectory);
        // A directory that is a reparse point is refused, and each launch gets a fresh GUID-named
        // ack file inside it, so separate launches do not share an acknowledgement.
        if ((File.GetAttributes(ackDirectory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Bootstrap acknowledgement directory cannot be a link.");
        string ackPath = Path.Combine(ackDirectory, Guid.NewGuid().ToString("N") + ".json");
        var owned = OwnedWindowsProcess.Start(verifiedExecutable, [uiConfigPath, "--ftw-bootstrap-ack", ackPath, "--ftw-bootstrap-build", buildId]);
        return new ProcessLauncherChild(owned, ackPath, buildId);
    }
}
internal sealed class ProcessLauncherChild(OwnedWindowsProcess owned, string ackPath, string buildId) : ILauncherChild
{
    private readonly OwnedWindowsProcess owned = owned;
    private System.Diagnostics.Process process => owned.Process;
    private readonly string ackPath = ackPath;
    private readonly string buildId = buildId;
    public async Task<bool> WaitForReadyAsync(TimeSpan timeout)
    {
        // Polls every 100 ms until the deadline; false means timeout or a child that exited
        // without acknowledging, while an ack that exists but is wrong throws instead.
        DateTimeOffset until = DateTimeOffset.UtcNow + timeout;
        while (DateTimeOffset.UtcNow < until)
        {
            // An exited child that left no acknowledgement can never acknowledge, so waiting stops
            // early.
            if (process.HasExited && !File.Exists(ackPath)) return false;
            if (File.Exists(ackPath))
            {
                if ((File.GetAttributes(ackPath) & FileAttributes.ReparsePoint) != 0) throw new IOException("Launcher readiness acknowledgement cannot be a link.");
                var ready = JsonSerializer.Deserialize<LauncherReady>(await File.ReadAllBytesAsync(ackPath));
                // The ack must name the build id passed to the child and have Ready true; a null,
                // mismatched or not-ready ack is an error, not a retry.
                if (ready?.BuildId == buildId && ready.Ready) return true;
                throw new InvalidDataException("Launcher readiness acknowledgement did not match the selected build.");
            }
            await Task.Delay(100);
        }
        return false;
    }
    public async Task<int> WaitForExitAsync() { await process.WaitForExitAsync(); return process.ExitCode; }
    public async Task StopAsync() { if (!process.HasExited) process.Kill(entireProcessTree: true); await process.WaitForExitAsync(); }
    /// <summary>
    /// Disposes the owned process first, then removes the ack file so stale acknowledgements do not
    /// pile up.
    /// </summary>
    public void Dispose() { owned.Dispose(); if (File.Exists(ackPath)) File.Delete(ackPath); }
}
public sealed record LauncherReady(string BuildId, bool Ready);
