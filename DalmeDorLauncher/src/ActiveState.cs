namespace DalmeDor.Launcher;

public sealed record ActiveState(InstalledBuild Current, InstalledBuild Previous);

/// <summary>Directory is the build's random folder name under builds; the rest comes from its signed release.</summary>
public sealed record InstalledBuild(string Directory, string BuildId, int Protocol, int Content, int SaveSchema);

/// <summary>
/// CompletedBytes and TotalBytes count bytes of the whole release; File names the file just verified.
/// </summary>
public sealed record PatchProgress(string Phase, string File, long CompletedBytes, long TotalBytes);

/// <summary>
/// JSON keys "schema" and "saveSchemaVersion" are fixed by the attributes, so renaming the
/// properties keeps the file format.
/// </summary>
public sealed record DataSchemaState(
    [property: System.Text.Json.Serialization.JsonPropertyName("schema")] string Schema,
    [property: System.Text.Json.Serialization.JsonPropertyName("saveSchemaVersion")] int SaveSchemaVersion);
