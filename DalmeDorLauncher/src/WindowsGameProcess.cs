/*
 * Starts the game through CreateProcessW instead of Process.Start, so the call can ask to break
 * away from the launcher's job and can limit handle inheritance to at most one handle through a
 * proc-thread attribute list. Start always breaks away and passes only the connection file, while
 * HandoffV1Publisher calls Create with the saved-data lease as the inherited handle. Create builds
 * a quoted command line and prepares the attribute list. It then makes the handle inheritable for
 * this one call, creates the process suspended, takes a Process for its id, and resumes the main
 * thread.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace DalmeDor.Launcher;

/// <summary>Starts the game through CreateProcess, which can break away from the launcher's job.</summary>
internal static class WindowsGameProcess
{
    /// <summary>
    /// CreateSuspended holds the main thread until ResumeThread. ExtendedStartupInfoPresent makes
    /// CreateProcess read the attribute list from StartupInfoEx. Breakaway succeeds only if the job
    /// allows it, which the job made by OwnedWindowsProcess does through LimitBreakawayOk.
    /// </summary>
    private const uint CreateSuspended = 0x4, ExtendedStartupInfoPresent = 0x80000, CreateBreakawayFromJob = 0x1000000;
    private const uint HandleFlagInherit = 0x1;
    /// <summary>
    /// The handle-list attribute limits the child to the handles listed in it, rather than every
    /// inheritable handle the launcher holds.
    /// </summary>
    private const nint ProcThreadAttributeHandleList = 0x20002;

    /// <summary>
    /// Sequential fields in STARTUPINFOW order followed by the attribute-list pointer. Size is set
    /// to the whole struct, so CreateProcess sees AttributeList.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfoEx
    {
        public int Size;
        public nint Reserved, Desktop, Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2Size;
        public nint Reserved2, StdInput, StdOutput, StdError, AttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation { public nint Process, Thread; public int ProcessId, ThreadId; }

    [DllImport("kernel32.dll", EntryPoint = "CreateProcessW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcess(string? application, StringBuilder commandLine, nint processAttributes, nint threadAttributes, bool inheritHandles, uint flags, nint environment, string directory, ref StartupInfoEx startupInfo, out ProcessInformation information);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(nint list, int count, int flags, ref nint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(nint list, uint flags, nint attribute, nint value, nint size, nint previous, nint returnSize);
    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(nint list);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetHandleInformation(SafeHandle handle, uint mask, uint flags);
    [DllImport("kernel32.dll")]
    private static extern uint ResumeThread(nint thread);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    /// <summary>Starts the game in its build directory with the connection file, outside the launcher's job.</summary>
    internal static Process Start(string executable, string directory, string connectionFile) =>
        Create(executable, directory, ["--ftw-connection-file", connectionFile], breakAway: true, inherited: null);

    /// <summary>
    /// Starts the process suspended, so it can be opened as a Process before it can exit, then
    /// resumes it. Only the inherited handle, when one is given, is passed on.
    /// </summary>
    internal static Process Create(string executable, string directory, IEnumerable<string> arguments, bool breakAway, SafeHandle? inherited)
    {
        // Each piece, the executable included, is quoted. For example, C:\a b\ becomes "C:\a b\\",
        // because trailing backslashes are doubled so they do not escape the closing quote.
        // CreateProcess may write into the command-line buffer, hence the StringBuilder.
        var commandLine = new StringBuilder(string.Join(" ", new[] { executable }.Concat(arguments).Select(Quote)));
        var startupInfo = new StartupInfoEx { Size = Marshal.SizeOf<StartupInfoEx>() };
        uint flags = CreateSuspended | ExtendedStartupInfoPresent | (breakAway ? CreateBreakawayFromJob : 0);
        // The handle value is written into this pointer-sized block because
        // UpdateProcThreadAttribute takes the address of the list. It stays allocated until the
        // outer finally, after CreateProcess has run.
        nint size = 0, handles = Marshal.AllocHGlobal(IntPtr.Size);
        // This call only reports the size needed for one attribute, so its false return is
        // expected and not checked.
        InitializeProcThreadAttributeList(0, 1, 0, ref size);
        startupInfo.AttributeList = Marshal.AllocHGlobal(size);
        try
        {
            if (!InitializeProcThreadAttributeList(startupInfo.AttributeList, 1, 0, ref size)) throw new Win32Exception();
            try
            {
                // Without an inherited handle, the list stays empty and inheritHandles is false,
                // so nothing is passed on.
                if (inherited is not null)
                {
                    // An entry in the handle list must already be inheritable, so the flag is set
                    // before the list is filled.
                    if (!SetHandleInformation(inherited, HandleFlagInherit, HandleFlagInherit)) throw new Win32Exception();
                    Marshal.WriteIntPtr(handles, inherited.DangerousGetHandle());
                    if (!UpdateProcThreadAttribute(startupInfo.AttributeList, 0, ProcThreadAttributeHandleList, handles, IntPtr.Size, 0, 0)) throw new Win32Exception();
                }
                // With a null application name, the program to run is taken from the first token
                // of the command line.
                if (!CreateProcess(null, commandLine, 0, 0, inherited is not null, flags, 0, directory, ref startupInfo, out var information))
                    throw new IOException("Game process did not start.", new Win32Exception());
                try
                {
                    // The Process is obtained by id and keeps its own handle, so the raw process
                    // and thread handles are closed in the finally even on success.
                    var process = Process.GetProcessById(information.ProcessId);
                    ResumeThread(information.Thread);
                    return process;
                }
                finally { CloseHandle(information.Thread); CloseHandle(information.Process); }
            }
            finally
            {
                // The handle stays inheritable only for this one start.
                if (inherited is not null) SetHandleInformation(inherited, HandleFlagInherit, 0);
                // Deleting the list happens only after a successful initialisation. Freeing its
                // memory is left to the outer finally, which also runs when initialisation fails.
                DeleteProcThreadAttributeList(startupInfo.AttributeList);
            }
        }
        finally { Marshal.FreeHGlobal(startupInfo.AttributeList); Marshal.FreeHGlobal(handles); }
    }

    /// <summary>Quotes one argument the way the C runtime splits a command line.</summary>
    private static string Quote(string argument) =>
        "\"" + Regex.Replace(Regex.Replace(argument, "(\\\\*)\"", "$1$1\\\""), "(\\\\+)$", "$1$1") + "\"";
}
