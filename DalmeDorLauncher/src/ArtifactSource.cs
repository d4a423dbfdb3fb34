namespace DalmeDor.Launcher;

/// <summary>Points where Patcher's activation tests can fail an install.</summary>
internal enum PatcherActivationTestPoint { BeforeDirectoryPromotion, AfterDirectoryPromotion, AfterStateReplacement }

/// <summary>Where release files come from. The Patcher verifies whatever arrives.</summary>
public interface IArtifactSource
{
    Task DownloadAsync(string url, Stream destination, CancellationToken cancellationToken);
}

public sealed class HttpArtifactSource(HttpClient http) : IArtifactSource
{
    public async Task DownloadAsync(string url, Stream destination, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            await response.Content.CopyToAsync(destination, cancellationToken);
        }
        // Callers handle IOException, so a refused connection, an error status or a timeout is one too.
        catch (Exception exception) when (exception is HttpRequestException || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested) { throw new IOException("Download failed: " + url + ". " + exception.Message, exception); }
    }
}

public sealed partial class Patcher
{
    /// <summary>
    /// Returns the path of a verified copy in the cache, named by its SHA-256. The source is asked
    /// only when the cache has none, and a copy that fails its size or hash is removed and refused.
    /// </summary>
    internal async Task<string> GetVerifiedFileAsync(ReleaseFile file, CancellationToken cancellationToken)
    {
        var cached = Path.Combine(Cache, file.Sha256.ToLowerInvariant());
        if (!File.Exists(cached))
        {
            var temporary = cached + ".download-" + Guid.NewGuid().ToString("N");
            try
            {
                await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    await source.DownloadAsync(file.Url, output, cancellationToken);
                File.Move(temporary, cached, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        if (new FileInfo(cached).Length != file.Size || !HashEquals(cached, file.Sha256))
        {
            File.Delete(cached);
            throw new InvalidDataException("Downloaded artifact failed verification: " + file.Path);
        }
        return cached;
    }
}
