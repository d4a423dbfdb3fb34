namespace DalmeDor.Launcher;

public sealed record ActiveState(InstalledBuild Current, InstalledBuild Previous);

/// <summary>
/// CompletedBytes and TotalBytes count bytes for the File named in this report.
/// </summary>
public sealed record PatchProgress(string Phase, string File, long CompletedBytes, long TotalBytes);

/// <summary>
/// JSON keys "schema" and "saveSchemaVersion" are fixed by the attributes, so renaming the
/// properties keeps the file format.
/// </summary>
public sealed record DataSchemaState(
    [property: System.Text.Json.Serialization.JsonPropertyName("schema")] string Schema,
    [property: System.Text.Json.Serialization.JsonPropertyName("saveSchemaVersion")] int SaveSchemaVersion);
