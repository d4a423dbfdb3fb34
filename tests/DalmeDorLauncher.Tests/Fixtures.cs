/*
 * Builds a throwaway test environment: a temporary root folder, a fresh Ed25519 signing key, and
 * an HttpListener on a free loopback port that serves files from Root/site. Publish writes each
 * file's text under site/buildId and returns a ReleaseManifest whose entries carry the UTF-8 size,
 * the lowercase SHA-256 hex and a URL on that server. Sign wraps a manifest and a role into a
 * signed envelope that verifies against Trust. Tests call Publish, then Sign, and hand both to the
 * code under test. Dispose stops the server and deletes the whole root.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

// Patcher.ActivationTestHook and the data folders that MsiStart reads are process-wide.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DalmeDor.Launcher.Tests;

/// <summary>A temporary folder with a signing key and a loopback HTTP server over its site folder.</summary>
internal sealed class Fixture : IDisposable
{
    public const string KeyId = "test-key";
    /// <summary>
    /// A new random key for each fixture, so an envelope from one fixture verifies only against
    /// that same fixture's Trust.
    /// </summary>
    private readonly Ed25519PrivateKeyParameters key = new(new SecureRandom());
    private readonly HttpListener listener = new();
    public readonly HttpClient Http = new();
    public string Root { get; } = Directory.CreateTempSubdirectory("dalmedor-").FullName;
    public string Site => Path.Combine(Root, "site");
    public string BaseUrl { get; }
    /// <summary>
    /// Maps KeyId to the base64 encoded public key; a new dictionary is built on every read, so
    /// callers may change their copy freely.
    /// </summary>
    public Dictionary<string, string> Trust => new() { [KeyId] = Convert.ToBase64String(key.GeneratePublicKey().GetEncoded()) };

    public Fixture()
    {
        // Binding to port 0 lets the operating system choose a free port; the probe is then
        // stopped so the HttpListener can take that port for BaseUrl.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(BaseUrl);
        listener.Start();
        // The serve loop runs on a background task that is never awaited and handles one request
        // at a time.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                // Once Dispose closes the listener, GetContextAsync throws and the loop ends.
                try { context = await listener.GetContextAsync(); } catch { return; }
                // The URL path maps onto the site folder, e.g. /client-1/game.exe becomes
                // Root/site/client-1/game.exe.
                var path = Path.Combine(Site, context.Request.Url!.AbsolutePath.TrimStart('/'));
                // An existing file is sent whole; a missing one gets a bare 404, which is how
                // tests simulate a vanished artifact.
                if (File.Exists(path)) await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(path));
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
    }

    /// <summary>Publishes files under site/buildId and returns the manifest that names them.</summary>
    public ReleaseManifest Publish(string buildId, long sequence, Dictionary<string, string> files, string executable, string channel = "dev", int saveSchema = 1, DateTimeOffset? expiresAt = null)
    {
        var entries = files.Select(file =>
        {
            var path = Path.Combine(Site, buildId, file.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, file.Value);
            var bytes = Encoding.UTF8.GetBytes(file.Value);
            // WriteAllText writes UTF-8 without a byte order mark, so this size and hash match the
            // served bytes, e.g. "game" gives Size 4.
            return new ReleaseFile(file.Key, bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes)), BaseUrl + buildId + "/" + file.Key);
        }).ToArray();
        // The sequence also appears in the version as "1.0." plus the sequence; expiry defaults to
        // one day ahead so a manifest verifies unless a test sets ExpiresAt.
        return new(channel, buildId, "ftw-test", "1.0." + sequence, "abc123", "6000.0.0f1", "win", "x64", 1, 1, saveSchema, 1,
            executable, expiresAt ?? DateTimeOffset.UtcNow.AddDays(1), entries, sequence, []);
    }

    public byte[] Sign(string role, ReleaseManifest manifest, string keyId = KeyId)
    {
        // The signature covers exactly the UTF-8 bytes of this payload string, which the envelope
        // stores verbatim, so any later edit to Payload breaks verification.
        var payload = JsonSerializer.Serialize(new SignedRelease(role, manifest));
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        var bytes = Encoding.UTF8.GetBytes(payload);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        // keyId is written into the envelope as given, which lets a test claim a key that Trust
        // lacks.
        return JsonSerializer.SerializeToUtf8Bytes(new SignedEnvelope(keyId, payload, Convert.ToBase64String(signer.GenerateSignature())));
    }

    /// <summary>
    /// A launcher that acknowledges its build (or not) and exits with the given code. Downloads
    /// carry no exec bit on Linux, so MakeExecutable marks the installed copy.
    /// </summary>
    public static Dictionary<string, string> Launcher(bool acknowledges = true, int exitCode = 0) => new()
    {
        ["launcher.sh"] = "#!/bin/sh\n" + (acknowledges ? "printf '{\"BuildId\": \"%s\", \"Ready\": true}' \"$5\" > \"$3.tmp\" && mv \"$3.tmp\" \"$3\"\n" : "") + $"exit {exitCode}\n",
    };

    /// <summary>
    /// Sets owner read, write and execute only, replacing any other mode bits.
    /// </summary>
    public static void MakeExecutable(string path) => File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

    public void Dispose()
    {
        // The listener is closed first so the serve loop stops before the site folder it reads
        // from is deleted.
        listener.Close();
        Http.Dispose();
        Directory.Delete(Root, true);
    }
}
