using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Randmenue.Licensing;

// Signed by the licensing server, never by the client. The client carries no
// signing key and cannot fabricate one. `device` is the server's own
// lowercase-hex SHA-256 of the public key.
internal sealed record DecisionClaims(
    int Format, string Product, string ChallengeId, string DeviceKeySha256, string Status);

// The issuer-side encoder. It defines the wire format in exactly one place.
internal static class ServerDecision
{
    internal static string Sign(ECDsa signer, string challengeId, string device, string status)
    {
        var claims = new DecisionClaims(1, LicenseProof.ProductId, challengeId, device, status);
        var payload = LicenseProof.Encode(JsonSerializer.SerializeToUtf8Bytes(claims));
        // The key id in the body lets a verifier pick the issuer key before checking the
        // signature.
        var body = $"RMDEC1.{LicenseProof.PublicKeyId(signer.ExportSubjectPublicKeyInfo())}.{payload}";
        // The signature covers the ASCII body including the prefix and key id, so changing any
        // segment invalidates it. The fixed-size r||s format gives 64 bytes for P-256.
        var signature = LicenseProof.Encode(signer.SignData(
            Encoding.ASCII.GetBytes(body), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        return $"{body}.{signature}";
    }

    /// <summary>
    /// The inverse of Sign: the signed status, only when the decision carries the issuer's key id
    /// and signature and its claims name this product, challenge and device; otherwise null, and
    /// bad input gives null, never an exception.
    /// </summary>
    internal static string? Verify(string? decision, byte[] issuer, string challengeId, string device)
    {
        var parts = decision?.Split('.');
        if (parts is not { Length: 4 } || parts[0] != "RMDEC1" || issuer.Length == 0 ||
            parts[1] != LicenseProof.PublicKeyId(issuer))
            return null;
        try
        {
            // Both segments are decoded first, so only base64url text reaches the ASCII body.
            var payload = LicenseProof.Decode(parts[2]);
            var signature = LicenseProof.Decode(parts[3]);
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(issuer, out _);
            if (!key.VerifyData(Encoding.ASCII.GetBytes(string.Join('.', parts, 0, 3)), signature,
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return null;
            var claims = JsonSerializer.Deserialize<DecisionClaims>(payload);
            return claims is { Format: 1, Product: LicenseProof.ProductId } &&
                   claims.ChallengeId == challengeId && claims.DeviceKeySha256 == device
                ? claims.Status : null;
        }
        catch (Exception exception) when (exception is FormatException or JsonException or
                                              CryptographicException or ArgumentException)
        {
            return null;
        }
    }
}
