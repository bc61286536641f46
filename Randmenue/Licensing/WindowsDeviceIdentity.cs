using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Randmenue.Licensing;

// A non-exportable P-256 signing key in the user's CNG key store, preferring
// the platform (TPM) provider and falling back to the software provider.
internal sealed class WindowsDeviceIdentity : IDeviceIdentity, IDisposable
{
    private readonly ECDsaCng signer;

    internal WindowsDeviceIdentity(string profileRoot)
    {
        // The key name is derived from the profile directory, so each profile
        // directory has its own device identity.
        var name = "Randmenue.Device.v1." + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(profileRoot).ToUpperInvariant())))[..24];
        CngKey? key = null;
        // An existing key is searched for in the TPM provider first, then in software, so a key
        // created by the fallback is still found later.
        foreach (var provider in new[] { CngProvider.MicrosoftPlatformCryptoProvider,
            CngProvider.MicrosoftSoftwareKeyStorageProvider })
        {
            if (CngKey.Exists(name, provider))
            {
                key = CngKey.Open(name, provider);
                break;
            }
        }
        if (key is null)
        {
            var parameters = new CngKeyCreationParameters
            {
                Provider = CngProvider.MicrosoftPlatformCryptoProvider,
                ExportPolicy = CngExportPolicies.None,
                KeyUsage = CngKeyUsages.Signing,
            };
            // Key creation falls back to the software provider when the platform provider throws,
            // for example when no TPM is available.
            try
            {
                key = CngKey.Create(CngAlgorithm.ECDsaP256, name, parameters);
            }
            catch (CryptographicException)
            {
                parameters.Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;
                key = CngKey.Create(CngAlgorithm.ECDsaP256, name, parameters);
            }
        }
        // ECDsaCng holds its own handle, so the local CngKey can be disposed here.
        using (key)
            signer = new ECDsaCng(key);
    }

    public byte[] PublicKey => signer.ExportSubjectPublicKeyInfo();

    public byte[] Sign(byte[] message) => signer.SignData(
        message, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    public void Dispose() => signer.Dispose();
}
