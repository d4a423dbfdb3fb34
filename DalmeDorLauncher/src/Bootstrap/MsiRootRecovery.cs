/*
 * Moves an installation out of a per-package app-storage folder into the standard root. It copies
 * the files into a stage folder and checks every file's size and SHA-256, then renames the
 * original aside as a backup with a shared token and renames the stage into place. Offer checks
 * preconditions, asks the user, and runs Migrate on a worker thread behind a modal progress form.
 * Before the original moves, a JSON intent file is written beside the target; while it, an
 * orphaned completion marker or an orphaned backup exists, EnsureNoUnfinishedRecovery refuses to
 * go on. If a step fails, Migrate moves the promoted copy aside, restores the original and reports
 * every path it leaves.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using DalmeDor.Launcher.Branding;

namespace DalmeDor.Launcher.Bootstrap;

internal static class MsiRootRecovery {
    /// <summary>
    /// Serialized as the intent file's JSON, so a reviewer can find the stage and backup folders of
    /// an interrupted run.
    /// </summary>
    private sealed record RecoveryIntent(string Source, string Target, string Stage, string Backup);
    /// <summary>
    /// Never resumes or rolls back a run; it throws on the first intent found in the target's
    /// parent, even one it can read. When the target is absent, a completion marker also blocks. So
    /// does any backup folder in a package's app-storage folder, found through the Packages folder
    /// beside the parent, but only when the parent and target carry the expected names.
    /// </summary>
    internal static void EnsureNoUnfinishedRecovery(string target) {
        target = Path.GetFullPath(target); string parent = Path.GetDirectoryName(target)!;
        if (Directory.Exists(parent)) foreach (var intent in Directory.EnumerateFileSystemEntries(parent, "LordeTor.msi-recovery-*.pending")) {
            // Directory or reparse-point entries matching the pattern are rejected before any
            // read, so intent content is never read through a link.
            if ((File.GetAttributes(intent) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new IOException("Linked or invalid recovery intent requires review: " + intent);
            RecoveryIntent? pending;
            try { pending = JsonSerializer.Deserialize<RecoveryIntent>(File.ReadAllBytes(intent)); }
            catch (Exception ex) when (ex is IOException or JsonException) { throw new IOException("Unfinished LordeTor recovery requires review. Intent: " + intent, ex); }
            // pending is null when the file holds the JSON literal null, so the message uses ?.
            // and still names the intent path.
            throw new IOException("Unfinished LordeTor recovery requires review before launching or creating a new installation. Intent: " + intent + ". App-storage source: " + pending?.Source + ". Original backup: " + pending?.Backup + ". Staged copy: " + pending?.Stage + ". Standard root: " + pending?.Target + ". No files were moved or replaced.");
        }
        if (!Directory.Exists(target)) {
            if (Directory.Exists(parent)) foreach (var marker in Directory.EnumerateFileSystemEntries(parent, "LordeTor.msi-recovery-*.complete")) throw new IOException("A completed LordeTor recovery has lost its standard root. Review " + marker + " and retained backup before creating another installation.");
            // Packages sits beside the parent: for a target of C:\A\Local\DalmeDor\LordeTor it is
            // C:\A\Local\Packages.
            var packages = Path.Combine(Path.GetDirectoryName(parent)!, "Packages");
            if (Path.GetFileName(parent).Equals("DalmeDor", StringComparison.OrdinalIgnoreCase) && Path.GetFileName(target).Equals("LordeTor", StringComparison.OrdinalIgnoreCase) && Directory.Exists(packages))
                foreach (var p in Directory.EnumerateDirectories(packages, "OpenAI.Codex_*")) { var local = Path.Combine(p, "LocalCache", "Local", "DalmeDor"); if (Directory.Exists(local)) foreach (var backup in Directory.EnumerateDirectories(local, "LordeTor.backup-*")) throw new IOException("An original LordeTor backup exists without a standard root. Review " + backup + " before creating another installation."); }
        }
    }
    /// <summary>
    /// CreateNew throws if the file exists, so an intent is never overwritten, and Flush(true) asks
    /// for the bytes to reach the disk before the caller moves the original.
    /// </summary>
    private static void WriteIntent(string path, string source, string target, string stage, string backup) {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new RecoveryIntent(source, target, stage, backup));
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        stream.Write(bytes); stream.Flush(true);
    }
    /// <summary>
    /// Returns false if the user declines and true after a verified migration; failed checks or a
    /// failed migration surface as IOException, and access errors while counting are wrapped the
    /// same way.
    /// </summary>
    internal static bool Offer(string source, string target) {
        int files; long bytes;
        try { EnsureNoUnfinishedRecovery(target); CheckRoots(source, target); MsiStart.ValidateExistingConfiguration(source, target); (files, bytes) = CountFiles(source); }
        catch (UnauthorizedAccessException ex) { throw new IOException("Cannot inspect the existing LordeTor files. Nothing was copied or moved. " + ex.Message, ex); }
        // Size is shown in MiB: 5,242,880 bytes / 1048576 gives 5.0.
        if (MessageBox.Show($"DalmeDor found your existing LordeTor installation in Codex app storage.\n\n" +
            $"Existing: {source}\n\nStandard: {target}\n\n" +
            $"The existing installation contains {files:N0} files ({bytes/1048576.0:N1} MiB). " +
            "Copying checks every file with SHA-256, keeps the original as a dated backup, and will not replace an existing standard installation. Close any DalmeDor launcher or game window before continuing.\n\nCopy and open DalmeDor?",
            "DalmeDor installation recovery", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;
        // The form runs Migrate itself; the backup path Migrate returns comes back through
        // BackupPath.
        using var dialog = new RecoveryProgress(() => Migrate(source, target));
        // Any result but OK means Migrate threw; its exception is kept in Failure.
        if (dialog.ShowDialog() != DialogResult.OK) throw new IOException("LordeTor recovery stopped. " + dialog.Failure?.Message);
        MessageBox.Show("Your installation was copied and verified. The original is retained at:\n\n" + dialog.BackupPath + "\n\nForge The Way will now open.", "DalmeDor installation recovery", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }
    /// <summary>
    /// Modal progress form that the user cannot close while the migration runs.
    /// </summary>
    private sealed class RecoveryProgress : Form {
        internal string? BackupPath { get; private set; }
        internal Exception? Failure { get; private set; }
        private bool running = true;
        internal RecoveryProgress(Func<string> migrate) {
            Text = "DalmeDor installation recovery"; Icon = LauncherIcon.Create(); Width = 510; Height = 155;
            StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            Controls.Add(new Label { Left = 20, Top = 18, Width = 455, Height = 42, Text = "Copying and verifying your existing launcher and game files. Please wait." });
            Controls.Add(new ProgressBar { Left = 20, Top = 75, Width = 455, Height = 22, Style = ProgressBarStyle.Marquee });
            // Every close request, the user's included, is cancelled until running is cleared just
            // before the form closes itself.
            FormClosing += (_, e) => { if (running) e.Cancel = true; };
            // The await resumes on the UI thread, so BackupPath, Failure, DialogResult and Close
            // are all set there; any exception from the migration ends as Cancel.
            Shown += async (_, _) => { try { BackupPath = await Task.Run(migrate); } catch (Exception ex) { Failure = ex; } running = false; DialogResult = Failure is null ? DialogResult.OK : DialogResult.Cancel; Close(); };
        }
    }
    /// <summary>
    /// Compared by record value equality in Same, so path, length and hex hash must all match.
    /// </summary>
    private sealed record Entry(string RelativePath, long Length, string Hash);
    private sealed record Inventory(IReadOnlyList<Entry> Files, IReadOnlyList<string> Directories, long Bytes);
    /// <summary>
    /// Both paths must hold: source exists and target is absent as a file or directory. Neither may
    /// equal or contain the other, which is tested with a trailing separator so LordeTor2 is not
    /// taken as inside LordeTor. No ancestor may be a reparse point, and both must end in the
    /// expected folder layout.
    /// </summary>
    private static void CheckRoots(string source, string target) {
        source = Path.GetFullPath(source); target = Path.GetFullPath(target);
        if (!Directory.Exists(source) || Directory.Exists(target) || File.Exists(target)) throw new IOException("Recovery requires one existing app-storage root and an absent standard root. Both roots were preserved.");
        if (source.Equals(target, StringComparison.OrdinalIgnoreCase) || source.StartsWith(Path.TrimEndingDirectorySeparator(target) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || target.StartsWith(Path.TrimEndingDirectorySeparator(source) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Recovery requires one existing app-storage root and an absent standard root. Both roots were preserved.");
        CheckAncestors(source); CheckAncestors(target);
        if (!source.Contains(Path.DirectorySeparatorChar + "Packages" + Path.DirectorySeparatorChar + "OpenAI.Codex_", StringComparison.OrdinalIgnoreCase) ||
            !source.EndsWith(Path.Combine("LocalCache", "Local", "DalmeDor", "LordeTor"), StringComparison.OrdinalIgnoreCase) ||
            !target.EndsWith(Path.Combine("DalmeDor", "LordeTor"), StringComparison.OrdinalIgnoreCase)) throw new IOException("Recovery paths do not match the reviewed Codex to LordeTor layout.");
    }
    /// <summary>
    /// Walks from the path up to the drive root; ancestors that do not exist yet are skipped, so an
    /// absent target is allowed.
    /// </summary>
    private static void CheckAncestors(string path) { for (string? p = Path.GetFullPath(path); p is not null; p = Path.GetDirectoryName(p)) if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new IOException("A linked directory is present in a recovery path: " + p); }
    /// <summary>
    /// checked makes an overflowing byte total throw instead of wrapping.
    /// </summary>
    private static (int files, long bytes) CountFiles(string root) { int count = 0; long bytes = 0; Walk(root, file => { count++; bytes = checked(bytes + new FileInfo(file).Length); }, _ => { }); return (count, bytes); }
    /// <summary>
    /// Depth-first with an explicit stack, so entries come in no fixed order and callers sort. The
    /// root is not passed to the directory callback, and a reparse point at any level aborts the
    /// walk.
    /// </summary>
    private static void Walk(string root, Action<string> file, Action<string> directory) {
        var pending = new Stack<string>(); pending.Push(root);
        while (pending.Count > 0) {
            var current = pending.Pop();
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked paths cannot be copied: " + current);
            if (current != root) directory(current);
            foreach (var path in Directory.EnumerateFileSystemEntries(current)) { var attributes = File.GetAttributes(path); if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked paths cannot be copied: " + path); if ((attributes & FileAttributes.Directory) != 0) pending.Push(path); else file(path); }
        }
    }
    /// <summary>
    /// Length and hash come from the same open stream. Both lists are sorted ordinally so two
    /// snapshots of one tree line up index by index.
    /// </summary>
    private static Inventory Snapshot(string root) {
        var files = new List<Entry>(); var directories = new List<string>(); long bytes = 0;
        Walk(root, path => { using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); long length = stream.Length; var hash = Convert.ToHexString(SHA256.HashData(stream)); files.Add(new Entry(Path.GetRelativePath(root, path), length, hash)); checked { bytes += length; } },
            path => directories.Add(Path.GetRelativePath(root, path))); files.Sort((a, b) => StringComparer.Ordinal.Compare(a.RelativePath, b.RelativePath)); directories.Sort(StringComparer.Ordinal); return new Inventory(files, directories, bytes);
    }
    /// <summary>
    /// Total bytes, file count and the full directory list are checked first; then each file entry
    /// must match the one at the same index.
    /// </summary>
    private static void Same(Inventory first, Inventory second) { if (first.Bytes != second.Bytes || first.Files.Count != second.Files.Count || !first.Directories.SequenceEqual(second.Directories, StringComparer.Ordinal)) throw new IOException("LordeTor files or directories changed during recovery."); for (int i = 0; i < first.Files.Count; i++) if (first.Files[i] != second.Files[i]) throw new IOException("LordeTor file changed during recovery: " + first.Files[i].RelativePath); }
    /// <summary>
    /// Compares names only; contents are checked through the held streams in VerifyHeldBackup.
    /// </summary>
    private static void CheckBackupPaths(string backup, Inventory expected) {
        var files = new List<string>(); var directories = new List<string>(); Walk(backup, path => files.Add(Path.GetRelativePath(backup, path)), path => directories.Add(Path.GetRelativePath(backup, path))); files.Sort(StringComparer.Ordinal); directories.Sort(StringComparer.Ordinal);
        if (!directories.SequenceEqual(expected.Directories, StringComparer.Ordinal) || !files.SequenceEqual(expected.Files.Select(entry => entry.RelativePath), StringComparer.Ordinal)) throw new IOException("The original backup's file or directory list changed after rename.");
    }
    /// <summary>
    /// held must follow the order of expected.Files. Each stream is rewound before hashing, and the
    /// path list is checked both before and after hashing, so entries added or removed meanwhile
    /// are caught.
    /// </summary>
    private static void VerifyHeldBackup(string backup, Inventory expected, IReadOnlyList<FileStream> held) { CheckBackupPaths(backup, expected); for (int i = 0; i < held.Count; i++) { held[i].Position = 0; if (held[i].Length != expected.Files[i].Length || Convert.ToHexString(SHA256.HashData(held[i])) != expected.Files[i].Hash) throw new IOException("The original backup changed after rename: " + expected.Files[i].RelativePath); } CheckBackupPaths(backup, expected); }
    /// <summary>
    /// The current process is skipped because its own name may match the DalmeDor prefix.
    /// </summary>
    private static void CheckProcesses() { using var own = Process.GetCurrentProcess(); foreach (var process in Process.GetProcesses()) using (process) { if (process.Id == own.Id) continue; var name = process.ProcessName; if (name.StartsWith("DalmeDor", StringComparison.OrdinalIgnoreCase) || name.Equals("UnityCrashHandler64", StringComparison.OrdinalIgnoreCase)) throw new IOException($"Close {name} (process {process.Id}) before recovery. No process was stopped."); } }
    /// <summary>
    /// The two Action hooks run just before and just after the stage is renamed to the target, and
    /// fixtureCheckpoint reports named stages; all default to null.
    /// </summary>
    internal static string Migrate(string source, string target, Action? beforePromotionForTest = null, Action? afterPromotionForTest = null, Action<RecoveryCheckpoint, string?>? fixtureCheckpoint = null) {
        source = Path.GetFullPath(source); target = Path.GetFullPath(target);
        // Free space must cover the install plus 128 MiB on the target drive: a 2,048 MiB install
        // needs 2,176 MiB.
        Inventory before; try { EnsureNoUnfinishedRecovery(target); CheckRoots(source, target); MsiStart.ValidateExistingConfiguration(source, target); CheckProcesses(); before = Snapshot(source); var available = new DriveInfo(Path.GetPathRoot(target)!).AvailableFreeSpace; if (available < checked(before.Bytes + 128L * 1024 * 1024)) throw new IOException("There is not enough free space for a verified LordeTor copy."); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException) { throw new IOException("Recovery did not start. The original remains at " + source + ". " + ex.Message, ex); }
        // The stage, backup, intent, completion and failed names all share this token, tying the
        // pieces of one run together.
        string token = DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ") + "-" + Guid.NewGuid().ToString("N")[..8];
        // Stage and intent sit beside the target, the backup beside the source; ChangeExtension
        // turns .pending into .complete.
        string stage = Path.Combine(Path.GetDirectoryName(target)!, "LordeTor.msi-stage-" + token), backup = Path.Combine(Path.GetDirectoryName(source)!, "LordeTor.backup-" + token), intent = Path.Combine(Path.GetDirectoryName(target)!, "LordeTor.msi-recovery-" + token + ".pending"), completed = Path.ChangeExtension(intent, ".complete");
        if (Directory.Exists(stage) || Directory.Exists(backup) || File.Exists(intent) || File.Exists(completed)) throw new IOException("Recovery stage, backup, or intent already exists.");
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!); Directory.CreateDirectory(stage);
            foreach (var directory in before.Directories) Directory.CreateDirectory(Path.Combine(stage, directory));
            // overwrite is false, so a file already in the stage makes the copy fail.
            foreach (var file in before.Files) { var destination = Path.Combine(stage, file.RelativePath); Directory.CreateDirectory(Path.GetDirectoryName(destination)!); File.Copy(Path.Combine(source, file.RelativePath), destination, false); fixtureCheckpoint?.Invoke(RecoveryCheckpoint.FileCopied, file.RelativePath); }
            // The stage is accepted only if the source also still matches the first snapshot after
            // copying.
            Same(before, Snapshot(stage)); Same(before, Snapshot(source)); CheckProcesses(); CheckRoots(source, target);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException) { throw new IOException("Copy stopped before the original was moved. Original: " + source + ". Incomplete staged copy, if present: " + stage + ". " + ex.Message, ex); }
        // failed is where a promoted copy is moved if a later step fails.
        var sourceLocks = new List<FileStream>(); var backupLocks = new List<FileStream>(); bool sourceMoved = false, targetPromoted = false; string failed = Path.Combine(Path.GetDirectoryName(target)!, "LordeTor.failed-" + token);
        try {
            fixtureCheckpoint?.Invoke(RecoveryCheckpoint.StageVerified, null);
            // FileShare.None makes opening fail if another handle is open, and blocks other opens
            // while held; the files are then rehashed under these locks.
            foreach (var file in before.Files) sourceLocks.Add(new FileStream(Path.Combine(source, file.RelativePath), FileMode.Open, FileAccess.Read, FileShare.None));
            for (int i = 0; i < sourceLocks.Count; i++) if (sourceLocks[i].Length != before.Files[i].Length || Convert.ToHexString(SHA256.HashData(sourceLocks[i])) != before.Files[i].Hash) throw new IOException("LordeTor source changed while acquiring file locks.");
            foreach (var stream in sourceLocks) stream.Dispose(); sourceLocks.Clear();
            CheckProcesses(); CheckRoots(source, target);
            if (Directory.Exists(target) || File.Exists(target)) throw new IOException("Standard LordeTor root appeared during recovery; neither root was replaced.");
            // Written before the first move, so an interruption from here on leaves the intent for
            // EnsureNoUnfinishedRecovery to report.
            WriteIntent(intent, source, target, stage, backup);
            fixtureCheckpoint?.Invoke(RecoveryCheckpoint.BeforeBackupRename, null);
            Directory.Move(source, backup); sourceMoved = true;
            fixtureCheckpoint?.Invoke(RecoveryCheckpoint.SourceBackedUp, null);
            CheckBackupPaths(backup, before);
            // These locks stay held through promotion and the final check, and are released in
            // catch or finally.
            foreach (var file in before.Files) backupLocks.Add(new FileStream(Path.Combine(backup, file.RelativePath), FileMode.Open, FileAccess.Read, FileShare.None));
            VerifyHeldBackup(backup, before, backupLocks); CheckProcesses();
            // Promotion is a single rename of the verified stage, so the target appears fully
            // populated.
            beforePromotionForTest?.Invoke(); Directory.Move(stage, target); targetPromoted = true;
            fixtureCheckpoint?.Invoke(RecoveryCheckpoint.CopyPromoted, null);
            // After promotion the target is snapshotted again and its configuration checked in
            // place, and the source must still be absent. The backup is verified once more before
            // the intent becomes .complete, which marks success.
            afterPromotionForTest?.Invoke(); Same(before, Snapshot(target)); MsiStart.ValidateExistingConfiguration(target, target); if (Directory.Exists(source)) throw new IOException("The app-storage root reappeared during recovery; both roots need review."); VerifyHeldBackup(backup, before, backupLocks); File.Move(intent, completed); return backup;
        }
        catch (Exception ex) {
            // Released first so the backup can be renamed back to the source.
            foreach (var stream in backupLocks) stream.Dispose(); backupLocks.Clear();
            var problems = new List<string>();
            // If the backup exists, the move is taken as done even when the exception came before
            // sourceMoved was set.
            if (!sourceMoved && Directory.Exists(backup)) sourceMoved = true;
            if (!sourceMoved && !Directory.Exists(source)) problems.Add("The original path is missing; inspect " + source + " and " + backup);
            if (sourceMoved) {
                // The promoted copy is moved aside, not deleted.
                if (targetPromoted && Directory.Exists(target)) { try { Directory.Move(target, failed); } catch (Exception rename) { problems.Add("Could not retain promoted target: " + rename.Message); } }
                if (!Directory.Exists(source)) { try { Directory.Move(backup, source); } catch (Exception restore) { problems.Add("Could not restore original source: " + restore.Message); } }
                else problems.Add("A source directory reappeared; the original backup was retained at " + backup);
            }
            // The intent is removed only once the state is fully back: source present, no backup
            // and no target.
            if (Directory.Exists(source) && !Directory.Exists(backup) && !Directory.Exists(target) && File.Exists(intent)) { try { File.Delete(intent); } catch (Exception clear) { problems.Add("Could not clear recovery intent: " + clear.Message); } }
            // The retained copy is the failed folder if the rename succeeded, the target if it was
            // promoted but not moved, and the stage otherwise.
            if (problems.Count > 0) throw new IOException("Recovery stopped. App-storage source: " + source + ". Original backup: " + backup + ". Retained copy: " + (targetPromoted && Directory.Exists(failed) ? failed : targetPromoted ? target : stage) + ". " + string.Join("; ", problems), ex);
            // No rollback problems and nothing moved: the original was never touched.
            if (!sourceMoved) throw new IOException("Recovery stopped before the original was moved. Original: " + source + ". Staged copy: " + stage + ". " + ex.Message, ex);
            throw new IOException("Recovery stopped and the original was restored at " + source + ". Retained copy: " + (targetPromoted ? failed : stage) + ". " + ex.Message, ex);
        }
        finally { foreach (var stream in sourceLocks) stream.Dispose(); foreach (var stream in backupLocks) stream.Dispose(); }
    }
}
