// A caller of the Patcher, the way the launcher window or a server updater calls it:
//   <role> <install root> <settings.json> install <signed-manifest> | repair | rollback <saved-data schema>
//   <role> <install root> <settings.json> launch|launch-v1 <kind> <environment> <server id> <host> <port>
// settings.json: {"Channel": "dev", "Platform": "win", "Architecture": "x64", "TrustedKeys": {"<key id>": "<public key>"}}
using System.Text.Json;
using DalmeDor.Launcher;

if (args.Length < 4)
{
    Console.Error.WriteLine("Use <role> <install root> <settings.json> install <signed-manifest> | repair | rollback <schema> | launch|launch-v1 <kind> <environment> <server id> <host> <port>");
    return 2;
}
var (role, root) = (args[0], Path.GetFullPath(args[1]));
var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllBytes(args[2]))!;
var (trust, channel, platform, architecture) = (settings.TrustedKeys, settings.Channel, settings.Platform, settings.Architecture);
using var http = new HttpClient();
var patcher = new Patcher(root, new HttpArtifactSource(http), role);
var progress = new ConsoleProgress();
try
{
    switch (args[3])
    {
        case "install":
            var envelope = File.ReadAllBytes(args[4]);
            var manifest = ManifestVerifier.Verify(envelope, trust, channel, platform, architecture, DateTimeOffset.UtcNow, role);
            Console.WriteLine("Installed " + await patcher.InstallAsync(manifest, envelope, trust, platform, architecture, progress));
            break;
        case "repair":
            await patcher.RepairAsync(trust, channel, platform, architecture, progress);
            break;
        case "rollback":
            patcher.Rollback(int.Parse(args[4]), trust, channel, platform, architecture);
            break;
        case "launch" or "launch-v1":
            var target = ConnectionTarget.CreateV1(args[4], args[5], args[6], args[7], int.Parse(args[8]));
            using (var game = args[3] == "launch"
                ? patcher.Launch(trust, channel, platform, architecture, target)
                : await patcher.LaunchV1Async(trust, channel, platform, architecture, target))
            {
                Console.WriteLine($"Started process {game.Id}; saved-data lease held: {LeaseHeld()}");
                await game.WaitForExitAsync();
                Console.WriteLine($"Game exited with {game.ExitCode}");
            }
            // The guardian lets the lease go once it sees the exit.
            await Task.Delay(500);
            Console.WriteLine($"Saved-data lease held: {LeaseHeld()}");
            break;
        default:
            Console.Error.WriteLine("Unknown verb " + args[3]);
            return 2;
    }
    Console.WriteLine("State: " + patcher.State);
    return 0;
}
catch (Exception error) when (error is IOException or InvalidDataException or InvalidOperationException or ArgumentException or PlatformNotSupportedException)
{
    Console.Error.WriteLine($"{error.GetType().Name}: {error.Message}");
    return 1;
}

bool LeaseHeld()
{
    try
    {
        using var probe = new FileStream(Path.Combine(root, "data", ".ftw-data.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        return false;
    }
    catch (IOException) { return true; }
}

sealed record Settings(string Channel, string Platform, string Architecture, Dictionary<string, string> TrustedKeys);

/// <summary>Prints each report as it comes; Progress&lt;T&gt; would post them later.</summary>
sealed class ConsoleProgress : IProgress<PatchProgress>
{
    public void Report(PatchProgress value) => Console.WriteLine($"{value.Phase} {value.File} {value.CompletedBytes}/{value.TotalBytes}");
}
