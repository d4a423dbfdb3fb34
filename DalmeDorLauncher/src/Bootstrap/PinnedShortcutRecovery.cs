/*
 * Retargets a pinned Windows shortcut from a verified launcher executable to the bootstrap
 * executable with "--msi-start". It reads the shortcut through the WScript.Shell COM object and
 * accepts it only with a verified target and no arguments. It writes a hash-checked backup, edits
 * a temporary copy, re-reads that copy to check it, and swaps it in only if the pin is still
 * byte-identical. It returns false when nothing qualifies and throws when a check fails.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace DalmeDor.Launcher.Bootstrap;

internal static class PinnedShortcutRecovery
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(uint eventId, uint flags, string path, nint extra);

    internal static bool TryRepair(string pin, string bootstrap, string backupRoot, IEnumerable<string> verifiedLauncherExecutables)
    {
        if (!File.Exists(pin)) return false;
        // Either path being a link stops the repair; a missing bootstrap makes GetAttributes throw
        // here.
        if ((File.GetAttributes(pin) & FileAttributes.ReparsePoint) != 0 ||
            (File.GetAttributes(bootstrap) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Launcher shortcut or bootstrap is linked.");
        // Full paths compared case-insensitively, so "C:\App\L.exe" and "c:\app\l.exe" match.
        var verified = verifiedLauncherExecutables.Select(Path.GetFullPath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (verified.Count == 0) return false;
        // The pin's bytes are captured once and reused for the backup, the temporary seed and the
        // final change check.
        var originalBytes = File.ReadAllBytes(pin);
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("Windows shortcut service is unavailable."))!;
        try
        {
            dynamic link = shell.CreateShortcut(pin);
            string targetPath = link.TargetPath;
            string arguments = link.Arguments;
            Marshal.ReleaseComObject(link);
            // Shortcuts that already pass arguments are left untouched and report false.
            if (string.IsNullOrWhiteSpace(targetPath) || !string.IsNullOrWhiteSpace(arguments)
                || !verified.Contains(Path.GetFullPath(targetPath))) return false;
            Directory.CreateDirectory(backupRoot);
            if ((File.GetAttributes(backupRoot) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Shortcut backup directory is linked.");
            var backup = Path.Combine(backupRoot, "taskbar-pin-" + Guid.NewGuid().ToString("N") + ".lnk");
            // CreateNew with a fresh GUID name means an existing backup is never overwritten.
            using (var output = new FileStream(backup, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                output.Write(originalBytes);
            if (!SHA256.HashData(File.ReadAllBytes(backup)).SequenceEqual(SHA256.HashData(originalBytes)))
                throw new IOException("Shortcut backup did not match the original.");
            // The temporary file sits beside the pin, so the later move stays in one directory.
            var temporary = pin + ".ftw-" + Guid.NewGuid().ToString("N") + ".lnk";
            try
            {
                // The temporary file starts as a copy of the original, so properties not set below
                // carry over.
                File.WriteAllBytes(temporary, originalBytes);
                dynamic replacement = shell.CreateShortcut(temporary);
                replacement.TargetPath = Path.GetFullPath(bootstrap);
                replacement.Arguments = "--msi-start";
                replacement.WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(bootstrap));
                replacement.IconLocation = Path.GetFullPath(bootstrap) + ",0";
                replacement.Save();
                Marshal.ReleaseComObject(replacement);
                dynamic verifiedShortcut = shell.CreateShortcut(temporary);
                string verifiedTarget = verifiedShortcut.TargetPath;
                string verifiedArguments = verifiedShortcut.Arguments;
                Marshal.ReleaseComObject(verifiedShortcut);
                if (!Path.GetFullPath(verifiedTarget).Equals(Path.GetFullPath(bootstrap), StringComparison.OrdinalIgnoreCase)
                    || verifiedArguments != "--msi-start") throw new IOException("Replacement shortcut did not verify.");
                // If another writer changed the pin since it was read, the swap is abandoned.
                if (!SHA256.HashData(File.ReadAllBytes(pin)).SequenceEqual(SHA256.HashData(originalBytes)))
                    throw new IOException("Shortcut changed during repair; the original was retained.");
                File.Move(temporary, pin, true);
                SHChangeNotify(0x00002000, 0x0005, pin, 0);
                return true;
            }
            finally
            {
                // This runs on every exit; after a successful move the temporary file is already
                // gone.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(shell);
        }
    }
}
