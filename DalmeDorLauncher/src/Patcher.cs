/*
 * Installs, repairs, rolls back, verifies and starts builds of a signed release under one root
 * directory. An install first verifies the signed envelope, then takes the exclusive patcher.lock
 * and checks the saved-data schema. It copies every listed file into a random .stage-* folder and
 * re-hashes them. It then takes the data-directory lease, checks the schema again, renames the
 * stage into builds/<32 hex> and rewrites active.json. active.json records a Current build and one
 * Previous build, and every reader re-reads it from disk. Rollback and the launch paths take the
 * same lock and lease, and they re-verify files against the envelope kept inside each build.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Security.Cryptography;

namespace DalmeDor.Launcher;

public sealed partial class Patcher(string root, IArtifactSource source, string artifactRole = "client", string? dataDirectory = null, bool steam480DevEnabled = false)
{
    /// <summary>
    /// Made absolute once, so the cache, builds and active.json paths do not shift if the process
    /// working directory changes later.
    /// </summary>
    private readonly string root = Path.GetFullPath(root), artifactRole = artifactRole;
    private IArtifactSource source = source;
    private string? dataDirectory = dataDirectory;
    private bool steam480DevEnabled = steam480DevEnabled;
    /// <summary>
    /// Called at three points around directory promotion and the state write; while it is null
    /// those points do nothing.
    /// </summary>
    internal static Action<PatcherActivationTestPoint>? ActivationTestHook;
    /// <summary>
    /// Lowercase hex SHA-256 pinned through UseTestOnlyReviewedDirtyInventory; while it is null, an
    /// inventory with sourceDirty true is always rejected.
    /// </summary>
    private string? testOnlyReviewedDirtyInventorySha256;

    internal void UseTestOnlyReviewedDirtyInventory(string expectedSha256)
    {
        // Requires exactly 64 hex characters. The value is lowercased because
        // AllowsTestOnlyDirtyInventory compares it ordinally against Convert.ToHexStringLower
        // output.
        if (expectedSha256.Length != 64 || !expectedSha256.All(Uri.IsHexDigit)) throw new ArgumentException("Reviewed fixture inventory hash must be SHA-256.", nameof(expectedSha256));
        testOnlyReviewedDirtyInventorySha256 = expectedSha256.ToLowerInvariant();
    }

    /// <summary>
    /// Returns true only when all five conditions hold: a pin is set, the channel is "dev", the
    /// role is "client", the steam flag is on, and the hash of the exact inventory bytes equals the
    /// pin. Changing a single byte of the inventory changes its hash, so the match fails.
    /// </summary>
    internal static bool AllowsTestOnlyDirtyInventory(
        string? pinnedSha256,
        byte[] inventoryBytes,
        string channel,
        string role,
        bool steamEnabled)
    {
        return pinnedSha256 is not null
            && channel == "dev"
            && role == "client"
            && steamEnabled
            && string.Equals(
                pinnedSha256,
                Convert.ToHexStringLower(SHA256.HashData(inventoryBytes)),
                StringComparison.Ordinal);
    }
    private string Cache => Path.Combine(root, "cache");
    private string Builds => Path.Combine(root, "builds");
    private string StatePath => Path.Combine(root, "active.json");
    /// <summary>
    /// Uses the dataDirectory argument when one was given and root/data otherwise. The result is
    /// normalized to a full path on every access.
    /// </summary>
    private string DataPath => Path.GetFullPath(this.dataDirectory ?? Path.Combine(root, "data"));
    private string DataSchemaPath => Path.Combine(DataPath, "save-schema.json");
    private string DataLeaseLockPath => Path.Combine(DataPath, ".ftw-data.lock");

    /// <summary>
    /// Read from disk on every access, so each caller sees the latest write. A missing file means
    /// nothing is installed (both builds null), and a file holding JSON null throws.
    /// </summary>
    public ActiveState State => File.Exists(StatePath) ? JsonSerializer.Deserialize<ActiveState>(File.ReadAllBytes(StatePath)) ?? throw new InvalidDataException("Invalid active state.") : new(null, null);

    /// <summary>
    /// Passes expectedCurrent as null, which marks a normal install rather than a repair and makes
    /// the old Current the new Previous.
    /// </summary>
    public Task<InstalledBuild> InstallAsync(ReleaseManifest manifest, byte[] signedEnvelope, IReadOnlyDictionary<string, string> trust, string platform, string architecture, IProgress<PatchProgress>? progress = null, CancellationToken cancellationToken = default) => InstallCoreAsync(manifest, signedEnvelope, trust, platform, architecture, progress, cancellationToken, expectedCurrent: null);

    internal async Task<InstalledBuild> InstallCoreAsync(ReleaseManifest manifest, byte[] signedEnvelope, IReadOnlyDictionary<string, string> trust, string platform, string architecture, IProgress<PatchProgress>? progress, CancellationToken cancellationToken, string? expectedCurrent)
    {
        HandoffV1Publisher.AssertNoGuardian();
        // The envelope is checked against the manifest's own channel. Its decoded result must then
        // equal the caller's manifest, either as an equal object or as identical serialized JSON.
        var verified = ManifestVerifier.Verify(signedEnvelope, trust, manifest.Channel, platform, architecture, DateTimeOffset.UtcNow, artifactRole, steam480DevEnabled);
        if (verified != manifest && JsonSerializer.Serialize(verified) != JsonSerializer.Serialize(manifest))
            throw new InvalidDataException("Manifest differs from signed metadata.");
        EnsureRoot();
        // FileShare.None makes this handle exclusive, so another install, rollback or launch
        // opening patcher.lock fails with an IOException until this method returns and the using
        // releases it.
        using var updateLock = new FileStream(Path.Combine(root, "patcher.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var before = State;
        // A repair passes the directory it read before locking. If active.json now names a
        // different current build, the repair stops instead of replacing the wrong build.
        if (expectedCurrent is not null && before.Current?.Directory != expectedCurrent)
            throw new InvalidOperationException("Active build changed while repair was preparing. Check the current build and retry.");
        // For servers, the release may not lower the data schema: data at 5 and release 4 is
        // blocked. For releases at schema 4 or above the schemas must also match exactly, so data
        // 3 with release 4 is blocked too.
        if (artifactRole == "server")
        {
            var existing = ReadDataSchema();
            if (existing is not null && manifest.SaveSchema < existing.Value) throw new InvalidOperationException("Update blocked: saved data uses a newer schema.");
            RequireServerSchemaReady(existing, manifest.SaveSchema);
        }
        // Leftover stage folders from interrupted runs are removed only while patcher.lock is
        // held, so no other patcher can still be filling them.
        foreach (var stale in Directory.EnumerateDirectories(Builds, ".stage-*")) Directory.Delete(stale, true);
        var availableBytes = new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace;
        var required = manifest.Files.Sum(f => f.Size);
        // Needs twice the summed manifest sizes free on the drive holding root. For example, 300
        // MB of files needs 600 MB free, because File.Copy leaves each downloaded file where it
        // was while its copy lands in the stage.
        if (availableBytes < required * 2L) throw new IOException("Insufficient disk space for a staged update.");
        // A new random stage name per run, so this run never reuses another run's folder; the
        // folder is later renamed into place rather than copied.
        var stage = Path.Combine(Builds, ".stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            long done = 0;
            foreach (var file in manifest.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Progress counts manifest byte sizes of verified files, not bytes actually
                // transferred, and its total is the same sum used for the disk check.
                var downloaded = await GetVerifiedFileAsync(file, cancellationToken);
                // File.Copy is called without overwrite, so a manifest that lists the same path
                // twice throws instead of silently replacing the first copy.
                var target = SafeTarget(stage, file.Path); Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(downloaded, target); done += file.Size; progress?.Report(new("verified", file.Path, done, required));
            }
            // The envelope is stored beside the files so that later verification, repair and
            // launch can re-check this build from disk alone.
            await File.WriteAllBytesAsync(Path.Combine(stage, "release.signed.json"), signedEnvelope, cancellationToken);
            // Every staged file is hashed again after all copies finish, so the check covers what
            // actually sits in the stage.
            VerifyStaged(stage, manifest);
            if (steam480DevEnabled) VerifyClientInventory(stage, manifest, true);
            cancellationToken.ThrowIfCancellationRequested();
            // The data lease is taken only after the slow download and held until the method
            // returns. The schema is then re-read because the saved data may have been migrated
            // meanwhile.
            using var activationLease = AcquireSchemaLease();
            if (artifactRole == "server")
            {
                var existing = ReadDataSchema();
                if (existing is not null && manifest.SaveSchema < existing.Value) throw new InvalidOperationException("Update blocked: saved data changed to a newer schema during download.");
                RequireServerSchemaReady(existing, manifest.SaveSchema);
            }
            // The directory name is a fresh 32-character hex GUID, which is the only form
            // BuildPath accepts.
            var installed = new InstalledBuild(Guid.NewGuid().ToString("N"), manifest.BuildId, manifest.Protocol, manifest.Content, manifest.SaveSchema); var destination = Path.Combine(Builds, installed.Directory);
            ActivationTestHook?.Invoke(PatcherActivationTestPoint.BeforeDirectoryPromotion);
            // Promotion is a rename of the stage folder. If the process stops before WriteState,
            // the new folder exists but active.json still points at the old builds.
            Directory.Move(stage, destination);
            ActivationTestHook?.Invoke(PatcherActivationTestPoint.AfterDirectoryPromotion);
            // The build that was current becomes Previous, so only one build is ever retained for
            // rollback. A repair replaces the damaged current build and keeps the retained one.
            WriteState(new(installed, expectedCurrent is null ? before.Current : before.Previous));
            ActivationTestHook?.Invoke(PatcherActivationTestPoint.AfterStateReplacement);
            // Reports done equal to total, marking completion for progress consumers.
            progress?.Report(new("activated", "", required, required)); return installed;
        }
        finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
    }

    /// <summary>
    /// Applies only to the server role with a release schema of 4 or above and existing data.
    /// Missing schema metadata on an empty data root (null) passes.
    /// </summary>
    private void RequireServerSchemaReady(int? dataSchema, int releaseSchema)
    {
        if (artifactRole == "server" && releaseSchema >= 4 && dataSchema is int schema && schema != releaseSchema)
            throw new InvalidOperationException("Server activation blocked: saved-data schema must match the release; migrate the data root separately.");
    }

    /// <summary>
    /// Re-reads the envelope stored in the current build and re-verifies it with the given channel.
    /// It then reinstalls every file into a new directory, passing the current directory as
    /// expectedCurrent so the retained Previous build is kept.
    /// </summary>
    public async Task RepairAsync(IReadOnlyDictionary<string, string> trust, string channel, string platform, string architecture, IProgress<PatchProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var current = State.Current ?? throw new InvalidOperationException("No installed build to repair.");
        var envelope = await File.ReadAllBytesAsync(Path.Combine(BuildPath(current), "release.signed.json"), cancellationToken);
        var manifest = ManifestVerifier.Verify(envelope, trust, channel, platform, architecture, DateTimeOffset.UtcNow, artifactRole, steam480DevEnabled);
        await InstallCoreAsync(manifest, envelope, trust, platform, architecture, progress, cancellationToken, current.Directory);
    }

    /// <summary>
    /// Swaps Current and Previous in active.json, so a second rollback returns to the build that
    /// was current before the first one.
    /// </summary>
    public void Rollback(
        int currentDataSchema,
        IReadOnlyDictionary<string, string> trust,
        string channel,
        string platform,
        string architecture)
    {
        HandoffV1Publisher.AssertNoGuardian();
        EnsureRoot();
        using var updateLock = new FileStream(
            Path.Combine(root, "patcher.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
        var state = State;
        var previous = state.Previous ?? throw new InvalidOperationException("No retained build to roll back to.");
        // The data lease covers the schema checks and the state write, so the saved data cannot
        // change schema between the check and the switch.
        using var dataLease = AcquireSchemaLease();
        if (artifactRole == "server")
        {
            var dataSchema = ReadDataSchema();
            // The caller's schema must agree with save-schema.json. When no metadata exists, the
            // argument is not checked.
            if (dataSchema is not null && currentDataSchema != dataSchema.Value)
                throw new InvalidOperationException("Provided saved-data schema does not match local metadata.");
            // Blocks moving to a build that cannot read the saved data, for example a retained
            // build at schema 3 when the data is at 4.
            if (dataSchema is not null && previous.SaveSchema < dataSchema.Value)
                throw new InvalidOperationException("Rollback blocked: saved data uses a newer schema.");
        }
        if (!Directory.Exists(BuildPath(previous))) throw new IOException("Retained build is missing.");
        // The retained build's files and envelope are fully re-verified before it becomes current
        // again.
        VerifyInstalled(previous, trust, channel, platform, architecture);
        WriteState(new(previous, state.Current));
    }
    public void VerifyInstalled(InstalledBuild build, IReadOnlyDictionary<string, string> trust, string channel, string platform, string architecture) =>
        VerifyInstalledCore(build, trust, channel, platform, architecture, historicalLauncher: false);

    /// <summary>
    /// Limited to the launcher role and to a build recorded as Current or Previous, compared by
    /// record equality. The result carries only the build id, release sequence and expiry from the
    /// stored envelope.
    /// </summary>
    public LauncherReplacementBaseline GetLauncherReplacementBaseline(
        InstalledBuild build,
        IReadOnlyDictionary<string, string> trust,
        string channel,
        string platform,
        string architecture)
    {
        if (artifactRole != "launcher")
            throw new InvalidOperationException("Only launcher replacements can inspect historical metadata.");
        var state = State;
        if (state.Current != build && state.Previous != build)
            throw new InvalidOperationException("Requested build is not active or retained.");
        var result = VerifyInstalledCore(build, trust, channel, platform, architecture, historicalLauncher: true);
        return new(result.BuildId, result.ReleaseSequence, result.ExpiresAt);
    }

    /// <summary>
    /// Re-verifies the stored envelope, either through the launcher baseline path, which is not
    /// given the current time, or through Verify at the current time. It then checks the recorded
    /// build id and each listed file.
    /// </summary>
    private ReleaseManifest VerifyInstalledCore(
        InstalledBuild build,
        IReadOnlyDictionary<string, string> trust,
        string channel,
        string platform,
        string architecture,
        bool historicalLauncher)
    {
        var directory = BuildPath(build);
        var envelope = File.ReadAllBytes(Path.Combine(directory, "release.signed.json"));
        var release = historicalLauncher
            ? ManifestVerifier.VerifyLauncherReplacementBaseline(
                envelope,
                trust,
                channel,
                platform,
                architecture)
            : ManifestVerifier.Verify(
                envelope,
                trust,
                channel,
                platform,
                architecture,
                DateTimeOffset.UtcNow,
                artifactRole,
                steam480DevEnabled);
        // The directory name alone does not identify the release, so the envelope's build id must
        // match the one stored in active.json.
        if (release.BuildId != build.BuildId) throw new InvalidDataException("Active build identity mismatch.");
        foreach (var file in release.Files)
        {
            var path = SafeTarget(directory, file.Path);
            // Size is compared before hashing, so a file of the wrong length fails without being
            // read.
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size || !HashEquals(path, file.Sha256))
                throw new InvalidDataException("Installed file needs repair: " + file.Path);
        }
        // The artifact inventory is checked here only when the steam flag is on.
        if (steam480DevEnabled) VerifyClientInventory(directory, release, true);
        return release;
    }

    /// <summary>
    /// Starts the current client through a JSON connection file. It requires the client role with
    /// the steam flag off, and it refuses when the data directory holds anything besides the lease
    /// lock file.
    /// </summary>
    public Process Launch(IReadOnlyDictionary<string, string> trust, string channel, string platform, string architecture, ConnectionTarget target)
    {
        HandoffV1Publisher.AssertNoGuardian();
        if (artifactRole != "client") throw new InvalidOperationException("Only client artifacts use the player launch handoff.");
        if (steam480DevEnabled) throw new InvalidOperationException("Steam 480 development login requires the v1 launcher handoff.");
        // The same cooperative file avoids exposing a half-updated tree to a
        // manual launcher start.
        EnsureRoot();
        using var updateLock = new FileStream(Path.Combine(root, "patcher.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var build = State.Current ?? throw new InvalidOperationException("No installed game.");
        VerifyInstalled(build, trust, channel, platform, architecture);
        var directory = BuildPath(build);
        var metadataPath = Path.Combine(directory, "release.signed.json");
        var release = ManifestVerifier.Verify(File.ReadAllBytes(metadataPath), trust, channel, platform, architecture, DateTimeOffset.UtcNow, artifactRole, steam480DevEnabled);
        using var dataLease = AcquireSchemaLease();
        // Any entry other than the lock file, compared case-insensitively, counts as saved data.
        if (Directory.EnumerateFileSystemEntries(DataPath).Any(path => !Path.GetFileName(path).Equals(".ftw-data.lock", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Game launch with saved data awaits a client lease handoff contract.");
        // The connection target is written to a uniquely named file in root and passed to the game
        // by path.
        var connectionFile = Path.Combine(root, "handoff-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllBytes(connectionFile, JsonSerializer.SerializeToUtf8Bytes(target));
        var executable = SafeTarget(directory, release.Executable);
        var startInfo = new ProcessStartInfo(executable) { WorkingDirectory = directory, UseShellExecute = false };
        startInfo.ArgumentList.Add("--ftw-connection-file"); startInfo.ArgumentList.Add(connectionFile);
        try
        {
            // Windows uses WindowsGameProcess.Start with the same executable, directory and
            // connection file; startInfo is used only on other systems.
            return OperatingSystem.IsWindows()
                ? WindowsGameProcess.Start(executable, directory, connectionFile)
                : Process.Start(startInfo) ?? throw new IOException("Game process did not start.");
        }
        catch
        {
            // The connection file is deleted only when starting fails. After a successful start it
            // stays in place for the game to read.
            File.Delete(connectionFile);
            throw;
        }
    }

    /// <summary>
    /// Public entry for the v1 handoff: it breaks away from the job, writes no test log and does
    /// not use the test-only kill option.
    /// </summary>
    public Task<Process> LaunchV1Async(
        IReadOnlyDictionary<string, string> trust,
        string channel,
        string platform,
        string architecture,
        ConnectionTarget target,
        CancellationToken cancellationToken = default) => LaunchV1CoreAsync(
            trust,
            channel,
            platform,
            architecture,
            target,
            breakAwayFromJob: true,
            cancellationToken,
            null,
            testOnlyKillOnOwnerExit: false);

    internal async Task<Process> LaunchV1CoreAsync(IReadOnlyDictionary<string, string> trust, string channel, string platform, string architecture, ConnectionTarget target, bool breakAwayFromJob, CancellationToken cancellationToken = default, string? testOnlyLogFile = null, bool testOnlyKillOnOwnerExit = false)
    {
        HandoffV1Publisher.AssertNoGuardian();
        if (artifactRole != "client") throw new InvalidOperationException("Only client artifacts use the player launch handoff.");
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Handoff v1 requires Windows.");
        // The target is rebuilt through CreateV1 from its fields, and the steam selection is
        // checked against that rebuilt value before any disk work.
        var typedTarget = ConnectionTarget.CreateV1(target.Kind, target.ExpectedEnvironment, target.ServerId, target.Host, target.Port);
        Steam480DevLaunch.RequireSelection(steam480DevEnabled, channel, typedTarget);
        EnsureRoot();
        using var updateLock = new FileStream(
            Path.Combine(root, "patcher.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
        var build = State.Current ?? throw new InvalidOperationException("No installed game.");
        VerifyInstalled(build, trust, channel, platform, architecture);
        var directory = BuildPath(build);
        var release = ManifestVerifier.Verify(File.ReadAllBytes(Path.Combine(directory, "release.signed.json")), trust, channel, platform, architecture, DateTimeOffset.UtcNow, artifactRole, steam480DevEnabled);
        // Unlike the other paths, this one always checks the inventory, passing the steam flag
        // only to decide the steam-specific checks.
        VerifyClientInventory(directory, release, steam480DevEnabled);
        // The lease is not in a using because HandoffV1Publisher may keep guarding it after
        // launch. The finally releases it only if the publisher is not guarding it, including on
        // failure.
        var lease = AcquireSchemaLease();
        try
        {
            return await HandoffV1Publisher.LaunchAsync(SafeTarget(directory, release.Executable), directory, release, typedTarget, DataPath, lease, cancellationToken, breakAwayFromJob, killOnOwnerExit: steam480DevEnabled, testOnlyLogFile: testOnlyLogFile, testOnlyKillOnOwnerExit: testOnlyKillOnOwnerExit)
                .ConfigureAwait(false);
        }
        finally { if (lease is not null && !HandoffV1Publisher.IsGuarding(lease)) lease.Dispose(); }
    }
    /// <summary>
    /// Uses the build recorded as Current in active.json.
    /// </summary>
    public string GetVerifiedExecutable(IReadOnlyDictionary<string,string> trust, string channel, string platform, string architecture)
    {
        var build = State.Current ?? throw new InvalidOperationException("No installed build.");
        return GetVerifiedExecutable(build, trust, channel, platform, architecture);
    }

    public string GetVerifiedExecutable(InstalledBuild build, IReadOnlyDictionary<string, string> trust, string channel, string platform, string architecture)
    {
        // The executable path comes from the re-verified manifest and is resolved inside the build
        // directory.
        var release = GetVerifiedManifest(build, trust, channel, platform, architecture);
        return SafeTarget(BuildPath(build), release.Executable);
    }

    public ReleaseManifest GetVerifiedManifest(InstalledBuild build, IReadOnlyDictionary<string, string> trust, string channel, string platform, string architecture)
    {
        var state = State;
        // Only builds recorded in active.json, compared by record equality, can be verified
        // through this method.
        if (state.Current != build && state.Previous != build) throw new InvalidOperationException("Requested build is not active or retained.");
        VerifyInstalled(build, trust, channel, platform, architecture);
        return ManifestVerifier.Verify(File.ReadAllBytes(Path.Combine(BuildPath(build), "release.signed.json")), trust, channel, platform, architecture, DateTimeOffset.UtcNow, artifactRole, steam480DevEnabled);
    }

    /// <summary>
    /// Creates root, builds and cache, then rejects any of them that is a reparse point such as a
    /// symbolic link or junction.
    /// </summary>
    private void EnsureRoot()
    {
        Directory.CreateDirectory(root); Directory.CreateDirectory(Builds); Directory.CreateDirectory(Cache);
        foreach (var directory in new[] { root, Builds, Cache })
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Install directory cannot be a link.");
    }

    /// <summary>
    /// Returns the saved-data schema version, or null when there is no schema file and the data
    /// directory is missing or holds only the lease lock file. Data present without
    /// save-schema.json throws.
    /// </summary>
    private int? ReadDataSchema()
    {
        if (Directory.Exists(DataPath) && (File.GetAttributes(DataPath) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Saved-data directory cannot be a link.");
        if (!File.Exists(DataSchemaPath))
        {
            if (Directory.Exists(DataPath) && Directory.EnumerateFileSystemEntries(DataPath).Any(path => !Path.GetFileName(path).Equals(".ftw-data.lock", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Saved-data schema metadata is missing; update blocked.");
            return null;
        }
        if ((File.GetAttributes(DataPath) & FileAttributes.ReparsePoint) != 0
            || (File.GetAttributes(DataSchemaPath) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Saved-data metadata cannot be a link.");
        var state = JsonSerializer.Deserialize<DataSchemaState>(File.ReadAllBytes(DataSchemaPath));
        // Accepts only the schema tag "ftw-save-schema-v1" with a version of 1 or more.
        if (state is null || state.Schema != "ftw-save-schema-v1" || state.SaveSchemaVersion < 1) throw new InvalidDataException("Saved-data schema metadata is invalid.");
        return state.SaveSchemaVersion;
    }

    /// <summary>
    /// Returns an open handle that the caller must dispose to release the lease. Data present
    /// without its lock file is refused, because its lease state cannot be known.
    /// </summary>
    private FileStream AcquireSchemaLease()
    {
        if (Directory.Exists(DataPath) && (File.GetAttributes(DataPath) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Saved-data directory cannot be a link.");
        if (Directory.Exists(DataPath) && Directory.EnumerateFileSystemEntries(DataPath).Any(path => !Path.GetFileName(path).Equals(".ftw-data.lock", StringComparison.OrdinalIgnoreCase)) && !File.Exists(DataLeaseLockPath))
            throw new InvalidDataException("Game data exists without its cooperative lease file; update blocked.");
        if (OperatingSystem.IsLinux()) LinuxDataLease.VerifyRoot(DataPath);
        // The directory is created only after the link and lock-file checks, so a first run starts
        // with an empty data root.
        Directory.CreateDirectory(DataPath);
        if (File.Exists(DataLeaseLockPath) && (File.GetAttributes(DataLeaseLockPath) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Saved-data lease lock cannot be a link.");
        try
        {
            return OperatingSystem.IsLinux()
                ? LinuxDataLease.Acquire(DataLeaseLockPath)
                : new FileStream(DataLeaseLockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException exception)
        {
            // Any IOException while opening, such as the lock already being held, becomes one
            // update-blocked error that keeps the cause as its inner exception.
            throw new IOException("Game data migration is active or schema lease is unavailable; update blocked.", exception);
        }
    }

    /// <summary>
    /// Requires each manifest file in the stage to exist with the listed size and SHA-256.
    /// </summary>
    private static void VerifyStaged(string stage, ReleaseManifest manifest)
    {
        foreach (var file in manifest.Files)
        {
            var path = SafeTarget(stage, file.Path);
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size || !HashEquals(path, file.Sha256))
                throw new InvalidDataException("Staged artifact failed verification: " + file.Path);
        }
    }

    /// <summary>
    /// Checks that artifact-manifest.json is listed in the signed release and that its fields match
    /// that release. JSON, missing-key and wrong-type errors are rethrown as one
    /// malformed-inventory error.
    /// </summary>
    [SuppressMessage(
        "Performance",
        "CA1508",
        Justification = "Falsified JSON boolean is represented by sourceDirty != false.")]
    private void VerifyClientInventory(string directory, ReleaseManifest manifest, bool steam480DevEnabled)
    {
        try
        {
        // Because the inventory must be a signed release file, its bytes were already hash-checked
        // when staged or installed.
        if (!manifest.Files.Any(file => file.Path == "artifact-manifest.json")) throw new InvalidDataException("Signed client release omits its artifact inventory.");
        var inventoryBytes = File.ReadAllBytes(SafeTarget(directory, "artifact-manifest.json"));
        using var document = JsonDocument.Parse(inventoryBytes);
        var value = document.RootElement;
        if (value.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Invalid client artifact inventory.");
        // Duplicate top-level names are rejected, so each field compared below has exactly one
        // value in the file.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
            if (!names.Add(property.Name)) throw new InvalidDataException("Duplicate client artifact inventory field.");
        // sourceDirty must be the JSON value false, or true only when AllowsTestOnlyDirtyInventory
        // accepts it; any other kind fails the check. launchHandoffVersion must be exactly 1.
        if (String(value, "schema") != "ftw-artifact-v1"
            || String(value, "artifactId") != manifest.ArtifactId
            || String(value, "productVersion") != manifest.ProductVersion
            || String(value, "sourceRevision") != manifest.SourceRevision
            || String(value, "unityVersion") != manifest.UnityVersion
            || String(value, "entryPoint") != manifest.Executable
            || !(value.GetProperty("sourceDirty").ValueKind == JsonValueKind.False
                || value.GetProperty("sourceDirty").ValueKind == JsonValueKind.True
                    && AllowsTestOnlyDirtyInventory(
                        testOnlyReviewedDirtyInventorySha256,
                        inventoryBytes,
                        manifest.Channel,
                        artifactRole,
                        steam480DevEnabled))
            || Number(value, "protocolVersion") != manifest.Protocol
            || Number(value, "contentVersion") != manifest.Content
            || Number(value, "saveSchemaVersion") != manifest.SaveSchema
            || Number(value, "launchHandoffVersion") != 1)
            throw new InvalidDataException("Client artifact inventory differs from signed release.");
        // Steam-specific inventory checks are handed off with the parsed root element.
        Steam480DevLaunch.RequireInventory(steam480DevEnabled, directory, manifest, value);
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new InvalidDataException("Client artifact inventory is malformed.", exception);
        }

        // Requires the field to be a JSON string; a missing field throws KeyNotFoundException,
        // which the catch above wraps.
        string String(JsonElement value, string name)
        {
            var property = value.GetProperty(name);
            if (property.ValueKind != JsonValueKind.String) throw new InvalidDataException("Invalid artifact inventory field: " + name);
            return property.GetString()!;
        }
        // Requires a JSON number that fits in an int, so values such as 2.5 or 3000000000 are
        // rejected.
        int Number(JsonElement value, string name)
        {
            var property = value.GetProperty(name);
            if (property.ValueKind != JsonValueKind.Number || !property.TryGetInt32(out var result)) throw new InvalidDataException("Invalid artifact inventory field: " + name);
            return result;
        }
    }

    private string BuildPath(InstalledBuild build)
    {
        // Only 32 hex characters are accepted, so a name from active.json can never contain
        // separators or "..".
        if (build.Directory.Length != 32 || !build.Directory.All(Uri.IsHexDigit)) throw new InvalidDataException("Unsafe build identity.");
        return Path.Combine(Builds, build.Directory);
    }

    /// <summary>
    /// Resolves a release-relative path under a directory. For example, "data/x.bin" under
    /// builds/ab… becomes builds/ab…/data/x.bin, while a path resolving outside fails the prefix
    /// check. It then walks up from the file's parent to the directory, rejecting any existing link
    /// on the way.
    /// </summary>
    private static string SafeTarget(string directory, string path)
    {
        ManifestVerifier.CheckPath(path); var full = Path.GetFullPath(Path.Combine(directory, path.Replace('/', Path.DirectorySeparatorChar)));
        // Appending the separator keeps a sibling folder whose name merely starts with the same
        // text from passing the check.
        if (!full.StartsWith(Path.GetFullPath(directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Release path escapes build directory.");
        for (var check = Path.GetDirectoryName(full)!; check.Length >= Path.GetFullPath(directory).Length; check = Path.GetDirectoryName(check)!)
        {
            if (Directory.Exists(check) && (File.GetAttributes(check) & FileAttributes.ReparsePoint) != 0) throw new IOException("Release path traverses a link.");
            if (check.Equals(Path.GetFullPath(directory), StringComparison.OrdinalIgnoreCase)) break;
        }
        return full;
    }

    /// <summary>
    /// The full content is written to a uniquely named temp file first and then moved over
    /// active.json, so active.json itself is never written in place.
    /// </summary>
    private void WriteState(ActiveState state) { var temp = StatePath + ".tmp-" + Guid.NewGuid().ToString("N"); File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(state)); File.Move(temp, StatePath, true); }
    /// <summary>
    /// Hashes the whole file and compares hex without regard to case, so uppercase or lowercase
    /// manifest hashes both match.
    /// </summary>
    private static bool HashEquals(string path, string expected) { using var stream = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(stream)).Equals(expected, StringComparison.OrdinalIgnoreCase); }
}
