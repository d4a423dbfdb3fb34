/*
 * Drives Patcher against the fixture's HTTP server with an install root inside the fixture. Each
 * install publishes a release at sequence 1 with a shell script as executable and a data file
 * holding the build id, so every build hashes differently, then signs it under a role and passes
 * it to InstallAsync. Tests check State.Current and State.Previous through install, repair,
 * rollback, server installs gated by the saved data schema, launching with a connection file, and
 * failure at each activation point via the static ActivationTestHook. Further tests cover the
 * download cache and the static gates for dirty inventory, Steam 480 dev launches and
 * ConnectionTarget.CreateV1. Dispose clears the hook so later tests run without it.
 */
using System.Text.Json;
using Xunit;

namespace DalmeDor.Launcher.Tests;

/// <summary>Game releases through the Patcher, called the way the launcher window or a server updater would.</summary>
public sealed class PatcherTests : IDisposable
{
    private readonly Fixture fixture = new();
    private string InstallRoot => Path.Combine(fixture.Root, "install");
    /// <summary>
    /// The data folder under the install root holds saved data and its schema metadata; the schema
    /// and launch checks read it.
    /// </summary>
    private string DataRoot => Path.Combine(InstallRoot, "data");

    public void Dispose()
    {
        Patcher.ActivationTestHook = null;
        fixture.Dispose();
    }

    /// <summary>
    /// Records every report synchronously and in order, unlike Progress&lt;T&gt;, which posts
    /// callbacks through the synchronization context.
    /// </summary>
    private sealed class Reports : List<PatchProgress>, IProgress<PatchProgress>
    {
        public void Report(PatchProgress value) => Add(value);
    }

    /// <summary>
    /// A new Patcher over the same install root reads the state that earlier instances wrote.
    /// </summary>
    private Patcher Create(string role = "client") => new(InstallRoot, new HttpArtifactSource(fixture.Http), role);

    private async Task<InstalledBuild> InstallAsync(Patcher patcher, string buildId, int saveSchema = 1, string role = "client", Dictionary<string, string>? files = null, IProgress<PatchProgress>? progress = null)
    {
        // Every release uses sequence 1; level.bin holds the build id so each build's bytes
        // differ.
        var release = fixture.Publish(buildId, 1, files ?? new() { ["game.sh"] = "#!/bin/sh\n", ["data/level.bin"] = buildId }, "game.sh", saveSchema: saveSchema);
        return await patcher.InstallAsync(release, fixture.Sign(role, release), fixture.Trust, "win", "x64", progress);
    }

    /// <summary>Saved data that a migrator left: the schema metadata beside the lease file.</summary>
    private void WriteSavedData(int schema)
    {
        Directory.CreateDirectory(DataRoot);
        // The lock file and the schema record are written together, mimicking what a migrator
        // leaves.
        File.WriteAllText(Path.Combine(DataRoot, ".ftw-data.lock"), "");
        File.WriteAllBytes(Path.Combine(DataRoot, "save-schema.json"), JsonSerializer.SerializeToUtf8Bytes(new DataSchemaState("ftw-save-schema-v1", schema)));
    }

    [Fact]
    public async Task InstallReportsProgressAndActivatesTheBuild()
    {
        var patcher = Create();
        var reports = new Reports();

        var build = await InstallAsync(patcher, "client-1", progress: reports);

        Assert.Equal(build, patcher.State.Current);
        // Two verification reports precede the single activation report.
        Assert.Equal(["verified", "verified", "activated"], reports.Select(report => report.Phase));
        // The bytes completed at the second verification report equal the total in the final
        // report.
        Assert.Equal(reports[^1].TotalBytes, reports[1].CompletedBytes);
        patcher.VerifyInstalled(build, fixture.Trust, "dev", "win", "x64");
    }

    [Fact]
    public async Task RepairRestoresADamagedFileAndKeepsTheRetainedBuild()
    {
        var patcher = Create();
        var retained = await InstallAsync(patcher, "client-1");
        var build = await InstallAsync(patcher, "client-2");
        // Only the current build is damaged; the retained client-1 stays intact.
        File.WriteAllText(Path.Combine(InstallRoot, "builds", build.Directory, "data", "level.bin"), "damaged");
        Assert.Throws<InvalidDataException>(() => patcher.VerifyInstalled(build, fixture.Trust, "dev", "win", "x64"));

        // After repair, client-2 stays current and verifies again, while Previous is unchanged and
        // can still be rolled back to.
        await patcher.RepairAsync(fixture.Trust, "dev", "win", "x64");

        patcher.VerifyInstalled(patcher.State.Current, fixture.Trust, "dev", "win", "x64");
        Assert.Equal("client-2", patcher.State.Current.BuildId);
        Assert.Equal(retained, patcher.State.Previous);
        patcher.Rollback(1, fixture.Trust, "dev", "win", "x64");
        Assert.Equal(retained, patcher.State.Current);
    }

    [Fact]
    public async Task RollbackSwapsToTheRetainedBuild()
    {
        var patcher = Create();
        var first = await InstallAsync(patcher, "client-1");
        var second = await InstallAsync(patcher, "client-2");

        patcher.Rollback(1, fixture.Trust, "dev", "win", "x64");

        // Rollback swaps the two builds: client-1 becomes Current and client-2 becomes Previous.
        Assert.Equal(new ActiveState(first, second), patcher.State);
    }

    [Fact]
    public async Task ServerKeepsReleasesAndRollbacksInStepWithTheSavedDataSchema()
    {
        var patcher = Create("server");
        WriteSavedData(2);
        // Saved data at schema 2 refuses a release for schema 1, while schema 2 and 3 releases
        // install.
        await Assert.ThrowsAsync<InvalidOperationException>(() => InstallAsync(patcher, "server-1", saveSchema: 1, role: "server"));
        await InstallAsync(patcher, "server-2", saveSchema: 2, role: "server");
        await InstallAsync(patcher, "server-3", saveSchema: 3, role: "server");
        WriteSavedData(3);

        // With saved data at schema 3, both rollback calls are refused and server-3 stays current.
        Assert.Throws<InvalidOperationException>(() => patcher.Rollback(2, fixture.Trust, "dev", "win", "x64"));
        Assert.Throws<InvalidOperationException>(() => patcher.Rollback(3, fixture.Trust, "dev", "win", "x64"));

        // From schema 4 on, a server release must match the saved data exactly.
        WriteSavedData(4);
        // Saved data at schema 4 refuses a schema 5 release, leaving server-3 active.
        await Assert.ThrowsAsync<InvalidOperationException>(() => InstallAsync(patcher, "server-5", saveSchema: 5, role: "server"));
        Assert.Equal("server-3", patcher.State.Current.BuildId);
    }

    [Fact]
    public async Task LaunchHandsTheGameItsConnectionFileButRefusesSavedData()
    {
        var patcher = Create();
        // The script moves to its own folder, writes its arguments, then appends the contents of
        // its second argument to game-run.txt.
        await InstallAsync(patcher, "client-1", files: new() { ["game.sh"] = "#!/bin/sh\ncd \"$(dirname \"$0\")\"\necho \"$@\" > game-run.txt\ncat \"$2\" >> game-run.txt\n" });
        var executable = patcher.GetVerifiedExecutable(fixture.Trust, "dev", "win", "x64");
        Fixture.MakeExecutable(executable);
        var target = ConnectionTarget.CreateV1("direct", "dev", "eu-1", "play.example.test", 7777);

        using (var game = patcher.Launch(fixture.Trust, "dev", "win", "x64", target)) await game.WaitForExitAsync();

        var run = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(executable)!, "game-run.txt"));
        // The first line shows the connection file flag; the second is that file's JSON, which
        // must round-trip to the same target.
        Assert.StartsWith("--ftw-connection-file ", run[0]);
        Assert.Equal(target, JsonSerializer.Deserialize<ConnectionTarget>(run[1]));
        // Once a save file exists in the data folder, Launch is refused.
        File.WriteAllText(Path.Combine(DataRoot, "slot1.sav"), "progress");
        Assert.Throws<InvalidOperationException>(() => patcher.Launch(fixture.Trust, "dev", "win", "x64", target));
    }

    [Theory]
    [InlineData(nameof(PatcherActivationTestPoint.BeforeDirectoryPromotion), "client-1")]
    [InlineData(nameof(PatcherActivationTestPoint.AfterDirectoryPromotion), "client-1")]
    [InlineData(nameof(PatcherActivationTestPoint.AfterStateReplacement), "client-2")]
    public async Task FailureAtEachActivationPointLeavesAnIntactActiveBuild(string point, string active)
    {
        var patcher = Create();
        await InstallAsync(patcher, "client-1");
        // The hook throws at the chosen point during the second install; before or after directory
        // promotion client-1 stays active, after state replacement client-2 does, and either way
        // the active build verifies.
        Patcher.ActivationTestHook = reached => { if (reached == Enum.Parse<PatcherActivationTestPoint>(point)) throw new IOException("Stopped at " + point); };

        await Assert.ThrowsAsync<IOException>(() => InstallAsync(patcher, "client-2"));

        Assert.Equal(active, patcher.State.Current.BuildId);
        patcher.VerifyInstalled(patcher.State.Current, fixture.Trust, "dev", "win", "x64");
    }

    [Fact]
    public async Task CacheRefusesAWrongSizeOrHashAndIsUsedWithoutDownloading()
    {
        var patcher = Create();
        // The file is published but not installed, so only the cache path is exercised.
        var file = fixture.Publish("client-1", 1, new() { ["game.sh"] = "game" }, "game.sh").Files[0];
        Directory.CreateDirectory(Path.Combine(InstallRoot, "cache"));

        // A wrong size or wrong hash is refused, and nothing is left in the cache.
        await Assert.ThrowsAsync<InvalidDataException>(() => patcher.GetVerifiedFileAsync(file with { Size = 5 }, default));
        await Assert.ThrowsAsync<InvalidDataException>(() => patcher.GetVerifiedFileAsync(file with { Sha256 = new string('0', 64) }, default));
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(InstallRoot, "cache")));

        var cached = await patcher.GetVerifiedFileAsync(file, default);
        // With the source deleted, the second call can only succeed from the cache.
        File.Delete(Path.Combine(fixture.Site, "client-1", "game.sh"));
        Assert.Equal(cached, await patcher.GetVerifiedFileAsync(file, default));
        // A hash with no cached copy must download again, and the missing source's 404 surfaces as
        // IOException.
        await Assert.ThrowsAsync<IOException>(() => patcher.GetVerifiedFileAsync(file with { Sha256 = new string('1', 64) }, default));

        // A server that never answers fails the download when the client's timeout ends.
        var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        // The listener accepts connections into its backlog but never answers, so the 200 ms
        // client timeout ends the request.
        var slow = new Patcher(InstallRoot, new HttpArtifactSource(new HttpClient { Timeout = TimeSpan.FromMilliseconds(200) }));
        // A distinct hash avoids a cache hit, so the download is attempted and its timeout
        // surfaces as IOException.
        await Assert.ThrowsAsync<IOException>(() => slow.GetVerifiedFileAsync(file with { Sha256 = new string('2', 64), Url = "http://" + silent.LocalEndpoint + "/" }, default));
        silent.Stop();
    }

    [Fact]
    public void DirtyInventoryPassesOnlyWhenEveryGateHolds()
    {
        var inventory = "{}"u8.ToArray();
        // The pin is the lowercase hex SHA-256 of the exact inventory bytes.
        var pin = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(inventory));

        // All gates hold here: pin matches, dev channel, client role, flag on; each line below
        // breaks exactly one of them.
        Assert.True(Patcher.AllowsTestOnlyDirtyInventory(pin, inventory, "dev", "client", true));
        Assert.False(Patcher.AllowsTestOnlyDirtyInventory(null, inventory, "dev", "client", true));
        Assert.False(Patcher.AllowsTestOnlyDirtyInventory(pin, "[]"u8.ToArray(), "dev", "client", true));
        Assert.False(Patcher.AllowsTestOnlyDirtyInventory(pin, inventory, "prod", "client", true));
        Assert.False(Patcher.AllowsTestOnlyDirtyInventory(pin, inventory, "dev", "server", true));
        Assert.False(Patcher.AllowsTestOnlyDirtyInventory(pin, inventory, "dev", "client", false));
    }

    [Fact]
    public void Steam480GatesAdmitOnlyADevBuildSetUpForApp480()
    {
        var dev = ConnectionTarget.CreateV1("direct", "dev", "eu-1", "127.0.0.1", 7777);
        // An enabled dev selection passes, and a disabled selection passes for prod.
        Steam480DevLaunch.RequireSelection(true, "dev", dev);
        Steam480DevLaunch.RequireSelection(false, "prod", dev with { ExpectedEnvironment = "prod" });
        Assert.Throws<InvalidOperationException>(() => Steam480DevLaunch.RequireSelection(true, "prod", dev));
        Assert.Throws<InvalidOperationException>(() => Steam480DevLaunch.RequireSelection(true, "dev", dev with { ExpectedEnvironment = "staging" }));

        var directory = Directory.CreateDirectory(Path.Combine(fixture.Root, "build")).FullName;
        var manifest = fixture.Publish("client-1", 1, new() { ["game.exe"] = "game" }, "game.exe");
        var app480 = JsonDocument.Parse("{\"steamAppId\": 480}").RootElement;
        var plain = JsonDocument.Parse("{}").RootElement;
        // Disabled with plain inventory passes; enabled with the app 480 inventory needs
        // steam_appid.txt in the folder; prod is refused even then; and once that file exists, a
        // disabled plain launch is refused too.
        Steam480DevLaunch.RequireInventory(false, directory, manifest, plain);
        Assert.Throws<InvalidDataException>(() => Steam480DevLaunch.RequireInventory(true, directory, manifest, app480));
        File.WriteAllText(Path.Combine(directory, "steam_appid.txt"), "480\n");
        Steam480DevLaunch.RequireInventory(true, directory, manifest, app480);
        Assert.Throws<InvalidDataException>(() => Steam480DevLaunch.RequireInventory(true, directory, manifest with { Channel = "prod" }, app480));
        Assert.Throws<InvalidDataException>(() => Steam480DevLaunch.RequireInventory(false, directory, manifest, plain));
    }

    [Theory]
    [InlineData("relay", "dev", "eu-1", "play.example.test", 7777)]
    [InlineData("direct", "qa", "eu-1", "play.example.test", 7777)]
    [InlineData("direct", "dev", "", "play.example.test", 7777)]
    [InlineData("direct", "dev", "eu 1", "play.example.test", 7777)]
    [InlineData("direct", "dev", "eu-1", "play example", 7777)]
    [InlineData("direct", "dev", "eu-1", "play.example.test", 0)]
    [InlineData("direct", "dev", "eu-1", "play.example.test", 65536)]
    public void CreateV1RefusesAnInvalidField(string kind, string environment, string serverId, string host, int port)
    {
        // Each row breaks one field: an unsupported kind or environment, an empty or spaced server
        // id, a spaced host, or port 0 or 65536, outside 1 to 65535.
        Assert.Throws<ArgumentException>(() => ConnectionTarget.CreateV1(kind, environment, serverId, host, port));
    }
}
