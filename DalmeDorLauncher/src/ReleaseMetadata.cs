namespace DalmeDor.Launcher;

/// <summary>Non-executable release explanation shown after manifest authenticity passes.</summary>
public sealed record ReleaseNote(string BuildId, string ProductVersion, DateTimeOffset PublishedAt, string[] Changes);

/// <summary>Stateless identity for a proposed staged release artifact.</summary>
public sealed record ReleaseFile(string Path, long Size, string Sha256, string Url);

/// <summary>A signed declaration used only to locate and verify a proposed release.</summary>
public sealed record ReleaseManifest(
    string Channel,
    string BuildId,
    string ArtifactId,
    string ProductVersion,
    string SourceRevision,
    string UnityVersion,
    string Platform,
    string Architecture,
    int Protocol,
    int Content,
    int SaveSchema,
    int MinimumLauncher,
    string Executable,
    DateTimeOffset ExpiresAt,
    ReleaseFile[] Files,
    long ReleaseSequence = 0,
    ReleaseNote[] History = null!);

/// <summary>What a retained launcher build proves about itself, read without the expiry check.</summary>
public sealed record LauncherReplacementBaseline(string BuildId, long ReleaseSequence, DateTimeOffset ExpiresAt);
