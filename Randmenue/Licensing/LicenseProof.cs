using System.Security.Cryptography;
using System.Text.Json;

namespace Randmenue.Licensing;

// The protocol boundary. `device` stays lowercase: it is part of the signed
// protocol and must be reproducible by non-C# clients.
internal sealed record LicenseGrant(
    int Format,
    string Product,
    string Edition,
    string LicenseId,
    string ActivationId,
    string DeviceKeySha256,
    DateTimeOffset IssuedUtc,
    DateTimeOffset? ValidUntilUtc);

/// <summary>
/// The result of one license check; the grant is present only when it was read and accepted.
/// </summary>
internal sealed record LicenseCheck(LicenseFailure Failure, LicenseGrant? Grant = null)
{
    /// <summary>
    /// Pro requires both a clean result and the exact, case-sensitive edition string "Pro".
    /// </summary>
    internal bool IsPro => Failure == LicenseFailure.None && Grant?.Edition == "Pro";
}

internal static class LicenseProof
{
    internal const string ProductId = "Randmenue.Desktop";
    internal const string Prefix = "RM2";

    /// <summary>
    /// Base64url without padding, so the text is safe inside the dot-separated token and in URLs.
    /// </summary>
    internal static string Encode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    internal static byte[] Decode(string text)
    {
        // Rejects anything outside the base64url alphabet up front, including '+', '/', '=' and
        // whitespace that the standard decoder would accept.
        foreach (var c in text)
            if ((c < 'A' || c > 'Z') && (c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '-' && c != '_')
                throw new FormatException();
        var padded = text.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four; for example, a 22-character input becomes 24
        // characters.
        padded = padded.PadRight((padded.Length + 3) / 4 * 4, '=');
        return Convert.FromBase64String(padded);
    }

    /// <summary>
    /// Identifies a key by the first 16 lowercase hex characters (8 bytes) of the SHA-256 of its
    /// encoded public key.
    /// </summary>
    internal static string PublicKeyId(byte[] publicKey) =>
        Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant()[..16];

    /// <summary>
    /// Reads a proof and checks it against the issuer key, this device and the time. The first
    /// check that fails decides the outcome, in the order of LicenseFailure; only None carries the
    /// grant, and bad input gives a failure, never an exception.
    /// </summary>
    internal static LicenseCheck Verify(string? proof, byte[] issuer, string deviceHash, DateTimeOffset now)
    {
        if (string.IsNullOrEmpty(proof)) return new(LicenseFailure.Missing);
        var parts = proof.Split('.');
        if (parts.Length != 4 || parts[0] != Prefix) return new(LicenseFailure.InvalidFormat);
        LicenseGrant? grant;
        byte[] signature;
        try
        {
            grant = JsonSerializer.Deserialize<LicenseGrant>(Decode(parts[2]));
            signature = Decode(parts[3]);
        }
        catch (Exception exception) when (exception is FormatException or JsonException or ArgumentException)
        {
            return new(LicenseFailure.InvalidFormat);
        }
        // The default JSON options leave an absent value null, so a JSON null or a grant that
        // lacks a value counts as malformed too.
        if (grant is not { Product: not null, Edition: not null, LicenseId: not null,
                           ActivationId: not null, DeviceKeySha256: not null })
            return new(LicenseFailure.InvalidFormat);

        if (issuer.Length == 0 || parts[1] != PublicKeyId(issuer)) return new(LicenseFailure.UntrustedIssuer);
        using var key = ECDsa.Create();
        try
        {
            key.ImportSubjectPublicKeyInfo(issuer, out _);
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException)
        {
            return new(LicenseFailure.UntrustedIssuer);
        }
        try
        {
            // The signature covers the ASCII text before the last dot: prefix, key id and payload.
            if (!key.VerifyData(System.Text.Encoding.ASCII.GetBytes(string.Join('.', parts, 0, 3)), signature,
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return new(LicenseFailure.InvalidSignature);
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException)
        {
            return new(LicenseFailure.InvalidSignature);
        }

        // Format 2 is the "2" of the RM2 prefix.
        if (grant.Format != 2 || grant.Product != ProductId || grant.Edition.Length == 0 ||
            grant.LicenseId.Length == 0 || grant.ActivationId.Length == 0 ||
            !ValidDeviceHash(grant.DeviceKeySha256))
            return new(LicenseFailure.InvalidClaims);
        if (grant.DeviceKeySha256 != deviceHash) return new(LicenseFailure.DifferentDevice);
        if (now < grant.IssuedUtc) return new(LicenseFailure.ClockBeforeIssue);
        // The end instant itself already counts as past; no ValidUntilUtc means no expiry.
        if (grant.ValidUntilUtc is { } validUntil && now >= validUntil) return new(LicenseFailure.Expired);
        return new(LicenseFailure.None, grant);
    }

    /// <summary>
    /// Accepts only a 64-character lowercase hex SHA-256; uppercase hex fails.
    /// </summary>
    private static bool ValidDeviceHash(string? value) =>
        value?.Length == 64 && value.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}
