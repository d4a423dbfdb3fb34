using System.Text.Json;
using DalmeDor.Launcher.SelfUpdate;

namespace DalmeDor.Launcher.Bootstrap;

public interface ILauncherRunner
{
    /// <summary>
    /// The ack directory is where the child must write its readiness acknowledgement for buildId.
    /// </summary>
    ILauncherChild Start(string verifiedExecutable, string uiConfigPath, string buildId, string ackDirectory);
}
public interface ILauncherChild : IDisposable
{
    /// <summary>
    /// Returns false on timeout or early exit.
    /// </summary>
    Task<bool> WaitForReadyAsync(TimeSpan timeout);
    Task<int> WaitForExitAsync();
    Task StopAsync();
}
