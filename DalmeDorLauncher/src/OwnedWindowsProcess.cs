using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DalmeDor.Launcher;

/// <summary>
/// The launcher child that the bootstrap owns. On Windows it runs in a job object that kills it
/// when the bootstrap closes the job, and its own children may break away from the job, so the
/// game outlives the launcher. Elsewhere it is a plain process.
/// </summary>
internal sealed class OwnedWindowsProcess : IDisposable
{
    private const int ExtendedLimitInformation = 9;
    private const uint LimitBreakawayOk = 0x800, LimitKillOnJobClose = 0x2000;

    [DllImport("kernel32.dll", EntryPoint = "CreateJobObjectW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateJobObject(nint attributes, string? name);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetInformationJobObject(SafeFileHandle job, int infoClass, byte[] info, int length);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(SafeFileHandle job, nint process);

    private readonly SafeFileHandle? job;
    internal Process Process { get; }

    private OwnedWindowsProcess(Process process, SafeFileHandle? job) { Process = process; this.job = job; }

    internal static OwnedWindowsProcess Start(string executable, IEnumerable<string> arguments)
    {
        var startInfo = new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(executable) };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        if (!OperatingSystem.IsWindows()) return new(Process.Start(startInfo) ?? throw new IOException("Launcher process did not start."), null);
        var job = CreateJobObject(0, null);
        // JOBOBJECT_EXTENDED_LIMIT_INFORMATION is 144 bytes on x64, with LimitFlags at offset 16.
        var limits = new byte[144];
        BitConverter.TryWriteBytes(limits.AsSpan(16), LimitKillOnJobClose | LimitBreakawayOk);
        if (job.IsInvalid || !SetInformationJobObject(job, ExtendedLimitInformation, limits, limits.Length))
        {
            job.Dispose();
            throw new IOException("Launcher job object could not be created.", new Win32Exception());
        }
        var process = Process.Start(startInfo);
        if (process is null || !AssignProcessToJobObject(job, process.Handle))
        {
            var error = new Win32Exception();
            process?.Kill(entireProcessTree: true);
            process?.Dispose();
            job.Dispose();
            throw new IOException("Launcher process could not be started in its job.", error);
        }
        return new(process, job);
    }

    /// <summary>Closing the job ends whatever of the launcher is still running in it.</summary>
    public void Dispose()
    {
        job?.Dispose();
        Process.Dispose();
    }
}
