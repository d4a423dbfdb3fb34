/*
 * Holds the launcher bootstrap settings and rejects unusable ones before any package or state work
 * starts. Validate demands absolute paths, one of three channels and at least one pinned key, then
 * refuses a state directory at or inside PackageRoot's builds folder.
 */
namespace DalmeDor.Launcher.Bootstrap;

public sealed record BootstrapConfig(string PackageRoot, string StateDirectory, string UiConfigPath,
    string Channel, Dictionary<string,string> TrustedKeys)
{
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(PackageRoot) || string.IsNullOrWhiteSpace(StateDirectory) ||
            string.IsNullOrWhiteSpace(UiConfigPath) || !Path.IsPathFullyQualified(PackageRoot) ||
            !Path.IsPathFullyQualified(StateDirectory) || !Path.IsPathFullyQualified(UiConfigPath) ||
            Channel is not ("dev" or "staging" or "prod") || TrustedKeys == null || TrustedKeys.Count == 0)
            throw new InvalidDataException("Bootstrap requires absolute paths, a channel, and pinned public keys.");
        string builds = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(PackageRoot, "builds")));
        string state = Path.TrimEndingDirectorySeparator(Path.GetFullPath(StateDirectory));
        // Example: PackageRoot C:\L gives builds C:\L\builds, so C:\L\builds\s is rejected;
        // C:\L\buildsX passes because the separator is appended, and case is ignored.
        if (state.Equals(builds, StringComparison.OrdinalIgnoreCase) ||
            state.StartsWith(builds + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Bootstrap state must be outside immutable launcher builds.");
    }
}
