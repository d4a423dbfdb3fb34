/*
 * Checks ManifestVerifier with envelopes from a Fixture: one manifest, "client-1" at sequence 1
 * with game.exe as its single file and executable, is signed under different roles, keys and field
 * values. Every check that changes one expected value or one signed field expects
 * InvalidDataException, while the unchanged envelope verifies. Further tests cover the Steam 480
 * dev and downgrade flags, the launcher replacement baseline that ignores expiry, and CheckPath's
 * rule that only plain relative names pass.
 */
using System.Text.Json;
using Xunit;

namespace DalmeDor.Launcher.Tests;

public sealed class ManifestVerifierTests : IDisposable
{
    private readonly Fixture fixture = new();
    private readonly ReleaseManifest release;

    /// <summary>
    /// Each test gets its own fixture and published release, because xUnit creates a new instance
    /// per test.
    /// </summary>
    public ManifestVerifierTests() => release = fixture.Publish("client-1", 1, new() { ["game.exe"] = "game" }, "game.exe");

    public void Dispose() => fixture.Dispose();

    /// <summary>
    /// The defaults match the published manifest (client role, dev channel, win, x64), so a bare
    /// Verify(envelope) succeeds and each check changes a single argument.
    /// </summary>
    private ReleaseManifest Verify(byte[] envelope, string channel = "dev", string platform = "win", string architecture = "x64", string role = "client", bool steam480DevEnabled = false, bool allowDowngrade = true) =>
        ManifestVerifier.Verify(envelope, fixture.Trust, channel, platform, architecture, DateTimeOffset.UtcNow, role, steam480DevEnabled, allowDowngrade);

    [Fact]
    public void VerifyRefusesEverythingButTheSignedReleaseItWasAskedFor()
    {
        var envelope = fixture.Sign("client", release);
        Assert.Equal("client-1", Verify(envelope).BuildId);

        // "other-key" is not in Trust, so the signature cannot be looked up.
        Assert.Throws<InvalidDataException>(() => Verify(fixture.Sign("client", release, keyId: "other-key")));
        var signed = JsonSerializer.Deserialize<SignedEnvelope>(envelope)!;
        // The payload is changed after signing while the old signature is kept.
        Assert.Throws<InvalidDataException>(() => Verify(JsonSerializer.SerializeToUtf8Bytes(signed with { Payload = signed.Payload.Replace("client-1", "client-2") })));
        Assert.Throws<InvalidDataException>(() => Verify(envelope, role: "server"));
        Assert.Throws<InvalidDataException>(() => Verify(envelope, channel: "prod"));
        Assert.Throws<InvalidDataException>(() => Verify(envelope, platform: "linux"));
        Assert.Throws<InvalidDataException>(() => Verify(envelope, architecture: "arm64"));
        // Expired one minute ago, compared with the current time passed into Verify.
        Assert.Throws<InvalidDataException>(() => Verify(fixture.Sign("client", release with { ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) })));
        // A signed manifest with no BuildId is still refused.
        Assert.Throws<InvalidDataException>(() => Verify(fixture.Sign("client", release with { BuildId = null! })));
        // The executable names no file in the manifest's file list, which holds only game.exe.
        Assert.Throws<InvalidDataException>(() => Verify(fixture.Sign("client", release with { Executable = "other.exe" })));
        // An empty JSON object carries no key id, payload or signature.
        Assert.Throws<InvalidDataException>(() => Verify("{}"u8.ToArray()));
    }

    [Fact]
    public void Steam480AndDowngradeGates()
    {
        // With the Steam 480 dev flag on, a dev client release still verifies.
        Assert.Equal("client-1", Verify(fixture.Sign("client", release), steam480DevEnabled: true).BuildId);
        // The same flag refuses a launcher role, and below it a prod channel release.
        Assert.Throws<InvalidDataException>(() => Verify(fixture.Sign("launcher", release), role: "launcher", steam480DevEnabled: true));
        var prod = fixture.Sign("client", release with { Channel = "prod" });
        Assert.Throws<InvalidDataException>(() => Verify(prod, channel: "prod", steam480DevEnabled: true));

        // A release at sequence 0 is refused once downgrades are disallowed.
        Assert.Throws<InvalidDataException>(() => Verify(fixture.Sign("client", release with { ReleaseSequence = 0 }), allowDowngrade: false));
    }

    [Fact]
    public void LauncherBaselineIgnoresExpiryButNotTheRole()
    {
        var expired = release with { ExpiresAt = DateTimeOffset.UtcNow.AddDays(-30) };

        // The baseline check accepts a launcher release that expired 30 days ago, but the same
        // manifest signed with the client role is refused.
        Assert.Equal("client-1", ManifestVerifier.VerifyLauncherReplacementBaseline(fixture.Sign("launcher", expired), fixture.Trust, "dev", "win", "x64").BuildId);
        Assert.Throws<InvalidDataException>(() => ManifestVerifier.VerifyLauncherReplacementBaseline(fixture.Sign("client", expired), fixture.Trust, "dev", "win", "x64"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("/game.exe")]
    [InlineData("../game.exe")]
    [InlineData("data/./game.exe")]
    [InlineData("data//game.exe")]
    [InlineData("data\\game.exe")]
    [InlineData("C:game.exe")]
    public void CheckPathRefusesAllButPlainRelativeNames(string path)
    {
        // A valid nested name is checked first, so each refusal below comes from that row's input:
        // empty, rooted, parent segment, dot segment, empty segment, backslash, or drive-relative.
        ManifestVerifier.CheckPath("data/game.exe");
        Assert.Throws<InvalidDataException>(() => ManifestVerifier.CheckPath(path));
    }
}
