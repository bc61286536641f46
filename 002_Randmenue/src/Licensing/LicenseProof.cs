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
    /// Accepts only a 64-character lowercase hex SHA-256; uppercase hex fails.
    /// </summary>
    private static bool ValidDeviceHash(string? value) =>
        value?.Length == 64 && value.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}
