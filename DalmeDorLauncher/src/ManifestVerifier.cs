using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace DalmeDor.Launcher;

/// <summary>
/// release.signed.json: KeyId names a pinned key, Payload is the signed JSON of the role and the
/// manifest, and Signature is the base64 Ed25519 signature of Payload's UTF-8 bytes.
/// </summary>
public sealed record SignedEnvelope(string KeyId, string Payload, string Signature);

/// <summary>The signed payload. The role is signed with the manifest, which has no field for it.</summary>
public sealed record SignedRelease(string Role, ReleaseManifest Manifest);

public static class ManifestVerifier
{
    /// <summary>Returns the signed manifest, or throws InvalidDataException.</summary>
    public static ReleaseManifest Verify(byte[] envelope, IReadOnlyDictionary<string, string> trust, string channel, string platform, string architecture, DateTimeOffset now, string role, bool steam480DevEnabled = false, bool allowDowngrade = true)
    {
        if (steam480DevEnabled && (channel != "dev" || role != "client"))
            throw new InvalidDataException("Steam 480 development login is only for dev client releases.");
        var manifest = Open(envelope, trust, channel, platform, architecture, role);
        if (manifest.ExpiresAt <= now) throw new InvalidDataException("Signed release metadata has expired.");
        // ReleaseSequence is the only field that orders releases, so a caller that refuses
        // downgrades needs one.
        if (!allowDowngrade && manifest.ReleaseSequence < 1) throw new InvalidDataException("Release has no signed positive release sequence.");
        return manifest;
    }

    /// <summary>The launcher-role check without the expiry, for a retained build whose metadata may have expired since.</summary>
    public static ReleaseManifest VerifyLauncherReplacementBaseline(byte[] envelope, IReadOnlyDictionary<string, string> trust, string channel, string platform, string architecture) =>
        Open(envelope, trust, channel, platform, architecture, "launcher");

    /// <summary>Admits only a relative path of '/'-separated plain names.</summary>
    public static void CheckPath(string path)
    {
        if (string.IsNullOrEmpty(path) || path.Split('/').Any(name => name is "" or "." or ".." || name.Any(c => char.IsControl(c) || "\\:*?\"<>|".Contains(c))))
            throw new InvalidDataException("Unsafe release path: " + path);
    }

    private static ReleaseManifest Open(byte[] envelope, IReadOnlyDictionary<string, string> trust, string channel, string platform, string architecture, string role)
    {
        SignedRelease? release;
        try
        {
            var signed = JsonSerializer.Deserialize<SignedEnvelope>(envelope);
            if (signed?.KeyId is null || signed.Payload is null || signed.Signature is null) throw new InvalidDataException("Signed release envelope is incomplete.");
            if (!trust.TryGetValue(signed.KeyId, out var publicKey)) throw new InvalidDataException("Release is signed by an unknown key: " + signed.KeyId);
            var payload = Encoding.UTF8.GetBytes(signed.Payload);
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(publicKey)));
            verifier.BlockUpdate(payload, 0, payload.Length);
            if (!verifier.VerifySignature(Convert.FromBase64String(signed.Signature))) throw new InvalidDataException("Release signature is invalid.");
            release = JsonSerializer.Deserialize<SignedRelease>(payload);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or ArgumentException)
        {
            throw new InvalidDataException("Signed release envelope is malformed.", exception);
        }
        var manifest = release?.Manifest;
        if (manifest is null || release!.Role is null || manifest.ExpiresAt == default || manifest.Files is null
            || new[] { manifest.Channel, manifest.BuildId, manifest.ArtifactId, manifest.ProductVersion, manifest.SourceRevision, manifest.UnityVersion, manifest.Platform, manifest.Architecture, manifest.Executable }.Any(string.IsNullOrEmpty)
            || manifest.Files.Any(file => file?.Path is null || file.Url is null || file.Size < 0 || file.Sha256 is not { Length: 64 } || !file.Sha256.All(Uri.IsHexDigit))
            || !manifest.Files.Any(file => file.Path == manifest.Executable))
            throw new InvalidDataException("Signed release metadata is missing fields.");
        if (release.Role != role) throw new InvalidDataException("Release is for the " + release.Role + " role, not " + role + ".");
        if (manifest.Channel != channel || manifest.Platform != platform || manifest.Architecture != architecture)
            throw new InvalidDataException("Release is for another channel, platform or architecture.");
        foreach (var file in manifest.Files) CheckPath(file.Path);
        return manifest;
    }
}
