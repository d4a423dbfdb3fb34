/*
 * Supplies the launcher's icon from an embedded resource and, on Windows, sets a fixed taskbar
 * application ID for the process.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;

namespace DalmeDor.Launcher.Branding;

internal static class LauncherIcon
{
    private const string ResourceName = "DalmeDor.Launcher.Branding.Archway.ico";

    internal static Icon Create()
    {
        using Stream stream = typeof(LauncherIcon).Assembly.GetManifestResourceStream(ResourceName) ?? throw new InvalidDataException("The launcher archway icon resource is missing.");
        using Icon source = new(stream);
        // Cloned so the returned icon stays usable after the stream and source are disposed; the
        // caller owns and disposes it.
        return (Icon)source.Clone();
    }
}

/// <summary>Identify launcher processes independently of their installation paths.</summary>
internal static class LauncherTaskbarIdentity
{
    internal const string AppId = "PrivaLix.DalmeDor.Patcher";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    internal static void Apply()
    {
        if (OperatingSystem.IsWindows())
        {
            SetCurrentProcessExplicitAppUserModelID(AppId);
        }
    }
}
