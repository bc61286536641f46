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
}
