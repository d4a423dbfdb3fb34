using System.Text.Json;

namespace DalmeDor.Launcher.Bootstrap;

/// <summary>
/// The MSI's start entry: recovers or creates the standard root, repairs pinned taskbar shortcuts
/// and starts the launcher through Program's own forms.
/// </summary>
internal static class MsiStart
{
    internal const string ConfigName = "bootstrap.json";
    /// <summary>The installer places these two files beside the bootstrap executable.</summary>
    internal const string SettingsName = "bootstrap-settings.json", ManifestName = "launcher.signed.json";

    private sealed record Settings(string Channel, Dictionary<string, string> TrustedKeys);

    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    internal static string StandardRoot => Path.Combine(LocalAppData, "DalmeDor", "LordeTor");

    internal static async Task<int> RunAsync()
    {
        string root = StandardRoot, configPath = Path.Combine(root, ConfigName);
        MsiRootRecovery.EnsureNoUnfinishedRecovery(root);
        if (!Directory.Exists(root))
        {
            // The app saw the standard root virtualised into its package storage.
            var packages = Path.Combine(LocalAppData, "Packages");
            var copy = Directory.Exists(packages)
                ? Directory.EnumerateDirectories(packages, "OpenAI.Codex_*").Select(p => Path.Combine(p, "LocalCache", "Local", "DalmeDor", "LordeTor")).FirstOrDefault(Directory.Exists)
                : null;
            if (copy is null) return await CreateAsync(root, configPath);
            if (!MsiRootRecovery.Offer(copy, root)) return 0;
        }
        var pins = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar");
        if (Directory.Exists(pins))
        {
            var config = ReadConfig(root);
            using var http = new HttpClient();
            var patcher = new Patcher(config.PackageRoot, new HttpArtifactSource(http), "launcher");
            // Evaluated per pin, and only for a pin that exists. A build that no longer verifies,
            // such as a retained one whose signed metadata has expired, repairs no pin.
            var executables = new[] { patcher.State.Current, patcher.State.Previous }.OfType<InstalledBuild>()
                .SelectMany(build => { try { return new[] { patcher.GetVerifiedExecutable(build, config.TrustedKeys, config.Channel, "win", "x64") }; } catch (InvalidDataException) { return []; } });
            foreach (var pin in Directory.EnumerateFiles(pins, "*.lnk"))
                PinnedShortcutRecovery.TryRepair(pin, Environment.ProcessPath!, Path.Combine(config.StateDirectory, "shortcut-backups"), executables);
        }
        return await Program.RunAsync([configPath]);
    }

    /// <summary>A new installation: a config whose paths lie in the root, then the first launcher install.</summary>
    private static async Task<int> CreateAsync(string root, string configPath)
    {
        var settings = JsonSerializer.Deserialize<Settings>(await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, SettingsName))) ?? throw new InvalidDataException("Empty bootstrap settings.");
        var config = new BootstrapConfig(Path.Combine(root, "packages"), Path.Combine(root, "state"), Path.Combine(root, "launcher-ui.json"), settings.Channel, settings.TrustedKeys);
        config.Validate();
        Directory.CreateDirectory(root);
        await File.WriteAllBytesAsync(configPath, JsonSerializer.SerializeToUtf8Bytes(config));
        return await Program.RunAsync([configPath, "install", Path.Combine(AppContext.BaseDirectory, ManifestName)]);
    }

    /// <summary>
    /// The config in source must be valid and all its paths must lie inside target: an app-storage
    /// copy names the standard paths.
    /// </summary>
    internal static void ValidateExistingConfiguration(string source, string target)
    {
        var config = ReadConfig(source);
        var inside = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target)) + Path.DirectorySeparatorChar;
        if (new[] { config.PackageRoot, config.StateDirectory, config.UiConfigPath }.Any(path => !Path.GetFullPath(path).StartsWith(inside, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("The LordeTor configuration names paths outside " + target + ".");
    }

    private static BootstrapConfig ReadConfig(string root)
    {
        BootstrapConfig? config;
        try { config = JsonSerializer.Deserialize<BootstrapConfig>(File.ReadAllBytes(Path.Combine(root, ConfigName))); }
        catch (JsonException exception) { throw new InvalidDataException("The LordeTor configuration is malformed.", exception); }
        (config ?? throw new InvalidDataException("Empty bootstrap config.")).Validate();
        return config;
    }
}
