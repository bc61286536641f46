// Test stand-in for WindowsDeviceIdentity: a P-256 key held in memory instead of a key in the
// Windows CNG key store (TPM), which doesn't exist here.
using System.Security.Cryptography;
using Randmenue.Licensing;

namespace Randmenue.Tests.Stubs;

internal sealed class SoftwareDeviceIdentity : IDeviceIdentity, IDisposable
{
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public byte[] PublicKey => key.ExportSubjectPublicKeyInfo();

    // The same signature form as WindowsDeviceIdentity: SHA-256, fixed-size r||s.
    public byte[] Sign(byte[] message) => key.SignData(
        message, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    public void Dispose() => key.Dispose();
}
