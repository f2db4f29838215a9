/*
 * Tests key pinning for server certificates. Pins are computed from a certificate's key and
 * checked together with the SslPolicyErrors the platform reports. The client resolves its pins
 * from a build-time list, an environment value and an on/off switch. The constructor creates a
 * fresh CA, a leaf signed by it and an unrelated self-signed certificate. Their ECDsa keys are
 * kept as fields so a second certificate can be issued on the same key, and Dispose releases all
 * six. Validate is called directly with a certificate, an optional X509Chain and the errors, so no
 * connection is opened.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Norlelio.Tests.Core;

public sealed class CertificatePinningTests : IDisposable
{
    /// <summary>
    /// Keys are fields rather than locals so a test can reissue a certificate on the same key, as
    /// the first test does with the leaf key, and so Dispose can release them.
    /// </summary>
    private readonly ECDsa _caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly ECDsa _leafKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly ECDsa _strangerKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly X509Certificate2 _ca;
    private readonly X509Certificate2 _leaf;
    private readonly X509Certificate2 _stranger;

    public CertificatePinningTests()
    {
        var ca = new CertificateRequest("CN=Test CA", _caKey, HashAlgorithmName.SHA256);
        // Marks the CA certificate as a certificate authority, with critical basic constraints and
        // no path-length limit, so that chain building can treat it as the leaf's issuer.
        ca.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        // The leaf's validity, from an hour back to seven days ahead, lies inside the CA's, from a
        // day back to thirty days ahead. Create requires this of an issued certificate, and the
        // backdated start keeps both valid at the moment the tests run.
        _ca = ca.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // Create signs the leaf with the CA's private key; the byte array [1, 2, 3, 4] is the
        // serial number.
        _leaf = new CertificateRequest("CN=api.test", _leafKey, HashAlgorithmName.SHA256)
            .Create(_ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(7), [1, 2, 3, 4]);
        _stranger = SelfSigned("CN=stranger", _strangerKey);
    }

    public void Dispose()
    {
        // Certificates are disposed before the keys they were made with.
        foreach (IDisposable item in new IDisposable[] { _ca, _leaf, _stranger, _caKey, _leafKey, _strangerKey }) item.Dispose();
    }

    private static X509Certificate2 SelfSigned(string subject, ECDsa key) =>
        new CertificateRequest(subject, key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

    [Fact]
    public void PinOfTheLeafKeyAcceptsOnlyThatKeyOverACleanChain()
    {
        var pins = new[] { CertificatePinning.ComputePin(_leaf) };
        var pinning = CertificatePinning.For(pins);
        // Later changes to the caller's array do not alter the pins.
        pins[0] = CertificatePinning.ComputePin(_stranger);

        // With no errors reported, the pinned leaf passes even with a null chain, because its own
        // key is the pin. The stranger's key is not pinned, and a null certificate is refused.
        Assert.True(pinning.Validate(_leaf, null, SslPolicyErrors.None));
        Assert.False(pinning.Validate(_stranger, null, SslPolicyErrors.None));
        Assert.False(pinning.Validate(null, null, SslPolicyErrors.None));
        // Chain or name errors reject even a pinned certificate.
        Assert.False(pinning.Validate(_leaf, null, SslPolicyErrors.RemoteCertificateNameMismatch));
        Assert.False(pinning.Validate(_leaf, null, SslPolicyErrors.RemoteCertificateChainErrors));

        // The pin is of the key, so a reissued certificate on the same key still matches.
        using var reissued = SelfSigned("CN=api.test reissued", _leafKey);
        Assert.Equal(CertificatePinning.ComputePin(_leaf), CertificatePinning.ComputePin(reissued));
        // The reissued certificate is self-signed and belongs to no chain, yet it passes: the test
        // reports no policy errors, so only the pin is in question, and the pin matches.
        Assert.True(pinning.Validate(reissued, null, SslPolicyErrors.None));

        // For with no pins throws rather than returning a pinning object.
        Assert.Throws<ArgumentException>(() => CertificatePinning.For());
        // Disabled leaves only the chain check.
        Assert.True(CertificatePinning.Disabled.Validate(_stranger, null, SslPolicyErrors.None));
        Assert.False(CertificatePinning.Disabled.Validate(_stranger, null, SslPolicyErrors.RemoteCertificateChainErrors));
    }

    [Fact]
    public void PinOfTheIssuerMatchesThroughTheChain()
    {
        // Only the CA's key is pinned here, so the leaf can pass only through a chain that shows
        // its issuer.
        var pinning = CertificatePinning.For(CertificatePinning.ComputePin(_ca));
        using var chain = new X509Chain();
        // The chain trusts only the test CA, through a custom trust store, and skips revocation
        // checks. Build must succeed for the chain to contain the CA's certificate.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(_ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        Assert.True(chain.Build(_leaf));

        Assert.True(pinning.Validate(_leaf, chain, SslPolicyErrors.None));
        // Without a chain only the leaf itself is seen, and its key is not the CA's, so the same
        // pinning refuses it.
        Assert.False(pinning.Validate(_leaf, null, SslPolicyErrors.None));
    }

    [Fact]
    public void ClientPinsResolveFromEnvironmentOrBuildAndRefuseBadSets()
    {
        var leafPin = CertificatePinning.ComputePin(_leaf);
        var strangerPin = CertificatePinning.ComputePin(_stranger);

        // Resolve takes the build-time pin list, the environment value and the switch value in
        // that order. A blank environment value and a blank switch leave the build list in force.
        var build = ClientCertificatePinning.Resolve(leafPin, "", "");
        Assert.Null(build.Refusal);
        Assert.Equal([leafPin], build.Pins);
        Assert.True(build.Pinning!.Validate(_leaf, null, SslPolicyErrors.None));

        // A non-blank environment value replaces the build list entirely.
        var env = ClientCertificatePinning.Resolve(leafPin, $" {strangerPin}, {ApiCertificatePins.Backup} ", "on");
        Assert.Equal([strangerPin, ApiCertificatePins.Backup], env.Pins);
        Assert.True(env.Pinning!.Validate(_stranger, null, SslPolicyErrors.None));
        Assert.False(env.Pinning.Validate(_leaf, null, SslPolicyErrors.None));

        // The off switch, in any casing, wins over valid pins.
        var off = ClientCertificatePinning.Resolve(leafPin, strangerPin, "OFF");
        // The off switch returns the shared Disabled instance itself, which keeps only the chain
        // check, and reports no pins and no refusal.
        Assert.Same(CertificatePinning.Disabled, off.Pinning);
        Assert.Empty(off.Pins);
        Assert.Null(off.Refusal);

        // No pins at all is a refusal, never pinning over nothing.
        foreach (var empty in new[] { ClientCertificatePinning.Resolve("", "  ", ""), ClientCertificatePinning.Resolve(" , ", null!, null!) })
        {
            Assert.Null(empty.Pinning);
            Assert.False(string.IsNullOrEmpty(empty.Refusal));
        }

        // One malformed entry refuses the whole set and is named in the message.
        var shortPin = Convert.ToBase64String(new byte[31]);
        // One good pin sits between two bad entries. The good pin is neither kept nor quoted in
        // the message, and both bad entries are reported, not just the first.
        var bad = ClientCertificatePinning.Resolve($"{leafPin},not-base64,{shortPin}", "", "");
        Assert.Null(bad.Pinning);
        Assert.Empty(bad.Pins);
        Assert.Contains("not-base64", bad.Refusal);
        Assert.Contains(shortPin, bad.Refusal);
        Assert.DoesNotContain(leafPin, bad.Refusal);
    }
}
