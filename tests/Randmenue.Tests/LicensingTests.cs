using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Randmenue.Licensing;
using Randmenue.Tests.Stubs;

namespace Randmenue.Tests;

// No test signs anything with a key that a client under test trusts: the issuer's private key is
// dropped as soon as its public key is taken, and every signature comes from a throwaway key.
public sealed class LicensingTests
{
    private static readonly byte[] Issuer = NewKey().ExportSubjectPublicKeyInfo();
    private static readonly Uri Endpoint = new("https://licence.invalid/");
    private static readonly DateTimeOffset Start = new(2026, 3, 2, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task RefusedActivationSavesTheAttemptFirstAndHoldsOffTheScheduledCheck()
    {
        var server = new RefusingLicenseServer();
        // A key from an earlier activation, so that the scheduled check has something to renew.
        var store = new MemoryActivationStore { State = new(LicenseKey: "RM-TEST-KEY") };
        var clock = new Clock { Now = Start };
        using var device = new SoftwareDeviceIdentity();
        using var client = new ActivationClient(device, store, Issuer, Endpoint, server, clock);

        Assert.Equal(ActivationResult.Unavailable, await client.ActivateAsync("RM-TEST-KEY"));
        Assert.False(client.IsPro);
        Assert.Equal(Start, store.State.LastAttemptUtc);
        Assert.Equal(1, server.Requests);

        clock.Now = Start.AddHours(5);
        Assert.Equal(ActivationResult.NotDue, await client.CheckAsync());
        Assert.Equal(1, server.Requests);
        // A day after the attempt the scheduled check asks again.
        clock.Now = Start.AddDays(1);
        Assert.Equal(ActivationResult.Unavailable, await client.CheckAsync());
        Assert.Equal(2, server.Requests);
    }

    [Theory]
    [InlineData(true, false)]  // no endpoint
    [InlineData(false, true)]  // no issuer key
    public async Task WithoutEndpointOrIssuerKeyNothingIsSent(bool withIssuer, bool withEndpoint)
    {
        var server = new RefusingLicenseServer();
        using var device = new SoftwareDeviceIdentity();
        using var client = new ActivationClient(device, new MemoryActivationStore(),
            withIssuer ? Issuer : [], withEndpoint ? Endpoint : null, server);

        Assert.False(client.IsConfigured);
        Assert.Equal(ActivationResult.NotConfigured, await client.ActivateAsync("RM-TEST-KEY"));
        Assert.Equal(0, server.Requests);
    }

    [Theory]
    [InlineData("http://licence.invalid/")]
    [InlineData("https://licence.invalid/api")]
    [InlineData("https://user@licence.invalid/")]
    [InlineData("https://licence.invalid/?v=1/")]
    public void EndpointMustBeAnHttpsBaseUrl(string endpoint)
    {
        using var device = new SoftwareDeviceIdentity();
        Assert.Throws<ArgumentException>(() =>
            new ActivationClient(device, new MemoryActivationStore(), Issuer, new Uri(endpoint)));
    }

    // "e30" is {} in base64url and "bm90IGpzb24" is the text "not json"; "eyJQ…" is a grant with
    // every text set, so only its RM1 prefix makes that row wrong.
    [Theory]
    [InlineData(null, nameof(LicenseFailure.Missing))]
    [InlineData("RM1.0011223344556677.eyJQcm9kdWN0IjoicCIsIkVkaXRpb24iOiJlIiwiTGljZW5zZUlkIjoibCIsIkFjdGl2YXRpb25JZCI6ImEiLCJEZXZpY2VLZXlTaGEyNTYiOiJkIn0.AAAA", nameof(LicenseFailure.InvalidFormat))]
    [InlineData("RM2.0011223344556677.e30", nameof(LicenseFailure.InvalidFormat))]
    [InlineData("RM2.0011223344556677.e30.AA+A", nameof(LicenseFailure.InvalidFormat))]
    [InlineData("RM2.0011223344556677.bm90IGpzb24.AAAA", nameof(LicenseFailure.InvalidFormat))]
    [InlineData("RM2.0011223344556677.e30.AAAA", nameof(LicenseFailure.InvalidFormat))]
    public void MissingOrMalformedProofIsNeverPro(string? proof, string failure)
    {
        var check = LicenseProof.Verify(proof, Issuer, new string('a', 64), Start);
        Assert.Equal(Enum.Parse<LicenseFailure>(failure), check.Failure);
        Assert.Null(check.Grant);
        Assert.False(check.IsPro);
    }

    [Theory]
    [InlineData("other", "issuer", nameof(LicenseFailure.UntrustedIssuer))]   // another key's id
    [InlineData("empty", "empty", nameof(LicenseFailure.UntrustedIssuer))]    // no issuer key configured
    [InlineData("junk", "junk", nameof(LicenseFailure.UntrustedIssuer))]      // an issuer that is no key
    [InlineData("issuer", "issuer", nameof(LicenseFailure.InvalidSignature))] // the issuer's id, another key's signature
    public void ProofNotSignedByTheIssuerIsNeverPro(string keyIdOf, string trusted, string failure)
    {
        using var signer = NewKey();
        byte[] Key(string name) => name switch
        {
            "issuer" => Issuer, "other" => signer.ExportSubjectPublicKeyInfo(), "empty" => [],
            _ => Encoding.ASCII.GetBytes("not a SubjectPublicKeyInfo"),
        };
        string device = new('a', 64);
        var grant = new LicenseGrant(2, LicenseProof.ProductId, "Pro", "L-1", "A-1", device, Start, null);

        var check = LicenseProof.Verify(Proof(signer, Key(keyIdOf), grant), Key(trusted), device, Start);
        Assert.Equal(Enum.Parse<LicenseFailure>(failure), check.Failure);
        Assert.Null(check.Grant);
        Assert.False(check.IsPro);
    }

    // The signer is a throwaway key that only this call is given as issuer; each row breaks one
    // rule that is checked after the signature.
    [Theory]
    [InlineData("product", nameof(LicenseFailure.InvalidClaims))]
    [InlineData("device", nameof(LicenseFailure.DifferentDevice))]
    [InlineData("early", nameof(LicenseFailure.ClockBeforeIssue))]
    [InlineData("end", nameof(LicenseFailure.Expired))]  // the end instant itself
    public void ASignedProofCountsOnlyForItsProductDeviceAndTime(string broken, string failure)
    {
        using var signer = NewKey();
        var issuer = signer.ExportSubjectPublicKeyInfo();
        string device = new('a', 64);
        var grant = new LicenseGrant(2, broken == "product" ? "Randmenue.Other" : LicenseProof.ProductId, "Pro", "L-1", "A-1",
            broken == "device" ? new string('b', 64) : device, Start, Start.AddDays(30));
        var now = broken switch { "early" => Start.AddSeconds(-1), "end" => Start.AddDays(30), _ => Start.AddDays(1) };

        var check = LicenseProof.Verify(Proof(signer, issuer, grant), issuer, device, now);
        Assert.Equal(Enum.Parse<LicenseFailure>(failure), check.Failure);
        Assert.Null(check.Grant);
        Assert.False(check.IsPro);
    }

    /// <summary>An RM2 proof of the grant under keyIdOf's id, signed by signer.</summary>
    private static string Proof(ECDsa signer, byte[] keyIdOf, LicenseGrant grant)
    {
        string body = $"RM2.{LicenseProof.PublicKeyId(keyIdOf)}." + LicenseProof.Encode(JsonSerializer.SerializeToUtf8Bytes(grant));
        return body + "." + LicenseProof.Encode(signer.SignData(Encoding.ASCII.GetBytes(body),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    // Key A below is a throwaway that no client trusts, so it may sign and verify its own decisions.
    [Theory]
    [InlineData(false, "challenge.nonce", "device", "active")]
    [InlineData(true, "challenge.nonce", "device", null)]  // signed by another key
    [InlineData(false, "other.nonce", "device", null)]     // for another exchange
    [InlineData(false, "challenge.nonce", "other", null)]  // for another device
    public void DecisionCountsOnlyFromItsIssuerForItsExchangeAndDevice(
        bool otherIssuer, string challengeId, string device, string? status)
    {
        using var a = NewKey();
        using var b = NewKey();
        string decision = ServerDecision.Sign(a, "challenge.nonce", "device", "active");
        Assert.Equal(status, ServerDecision.Verify(decision,
            (otherIssuer ? b : a).ExportSubjectPublicKeyInfo(), challengeId, device));
    }

    [Fact]
    public void ForgedOrMalformedDecisionIsNull()
    {
        using var a = NewKey();
        byte[] trusted = NewKey().ExportSubjectPublicKeyInfo();
        var parts = ServerDecision.Sign(a, "c", "d", "active").Split('.');
        parts[1] = LicenseProof.PublicKeyId(trusted);  // the trusted key's id over A's signature
        Assert.Null(ServerDecision.Verify(string.Join('.', parts), trusted, "c", "d"));
        Assert.Null(ServerDecision.Verify(null, trusted, "c", "d"));
        Assert.Null(ServerDecision.Verify($"RMDEC1.{parts[1]}.e30.AA+A", trusted, "c", "d"));
        Assert.Null(ServerDecision.Verify(ServerDecision.Sign(a, "c", "d", "active"), [], "c", "d"));
    }

    private static ECDsa NewKey() => ECDsa.Create(ECCurve.NamedCurves.nistP256);

    private sealed class Clock : TimeProvider
    {
        internal DateTimeOffset Now { get; set; }
        public override DateTimeOffset GetUtcNow() => Now;
    }
}
