using System.Text.Json;

namespace DalmeDor.Launcher;

/// <summary>The server a launched game connects to; Launch writes it as the connection file.</summary>
public sealed record ConnectionTarget(string Kind, string ExpectedEnvironment, string ServerId, string Host, int Port)
{
    /// <summary>A player's connection is a direct one to a server of a channel's environment.</summary>
    public static ConnectionTarget CreateV1(string kind, string expectedEnvironment, string serverId, string host, int port)
    {
        if (kind != "direct") throw new ArgumentException("Connection kind must be direct.", nameof(kind));
        if (expectedEnvironment is not ("dev" or "staging" or "prod")) throw new ArgumentException("Environment must be dev, staging or prod.", nameof(expectedEnvironment));
        if (string.IsNullOrWhiteSpace(serverId) || serverId.Length > 64 || !serverId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.'))
            throw new ArgumentException("Server id must be 1 to 64 letters, digits, '-', '_' or '.'.", nameof(serverId));
        if (string.IsNullOrEmpty(host) || Uri.CheckHostName(host) == UriHostNameType.Unknown) throw new ArgumentException("Host must be a host name or address.", nameof(host));
        if (port is < 1 or > 65535) throw new ArgumentException("Port must be from 1 to 65535.", nameof(port));
        return new(kind, expectedEnvironment, serverId, host, port);
    }
}

/// <summary>The gate for the Steam app 480 development login.</summary>
internal static class Steam480DevLaunch
{
    internal static void RequireSelection(bool enabled, string channel, ConnectionTarget target)
    {
        if (enabled && (channel != "dev" || target.ExpectedEnvironment != "dev"))
            throw new InvalidOperationException("Steam 480 development login is only for the dev channel and dev servers.");
    }

    /// <summary>
    /// Enabled, the build's artifact-manifest.json and steam_appid.txt must both say 480; disabled,
    /// a build set up for app 480 in either is refused.
    /// </summary>
    internal static void RequireInventory(bool enabled, string directory, ReleaseManifest manifest, JsonElement inventory)
    {
        var appIdFile = Path.Combine(directory, "steam_appid.txt");
        bool inventorySays480 = inventory.TryGetProperty("steamAppId", out var appId) && appId.ValueKind == JsonValueKind.Number && appId.TryGetInt32(out var id) && id == 480;
        bool fileSays480 = File.Exists(appIdFile) && File.ReadAllText(appIdFile).Trim() == "480";
        if (enabled && (manifest.Channel != "dev" || !inventorySays480 || !fileSays480))
            throw new InvalidDataException("Steam 480 development login needs a dev client build set up for app 480.");
        if (!enabled && (inventorySays480 || fileSays480))
            throw new InvalidDataException("Build is set up for the Steam 480 development login, which is not enabled.");
    }
}
