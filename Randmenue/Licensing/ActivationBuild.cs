using System.Reflection;
using System.Text.Json;

namespace Randmenue.Licensing;

// The trust root and the endpoint come from an embedded resource, not from
// settings, so a copy of the profile directory cannot redirect activation to
// another issuer.
internal static class ActivationBuild
{
    /// <summary>
    /// A missing resource or missing fields yield an empty issuer key and a null endpoint rather
    /// than an exception. Malformed base64 or an invalid URI still throws here.
    /// </summary>
    internal static ActivationClient Create(IDeviceIdentity device, string root)
    {
        using var stream = typeof(ActivationBuild).Assembly
            .GetManifestResourceStream("Randmenue.ActivationConfig");
        var config = stream is null ? null : JsonSerializer.Deserialize<Config>(stream);
        return new ActivationClient(device, new WindowsActivationStore(root),
            string.IsNullOrEmpty(config?.IssuerPublicKey)
                ? Array.Empty<byte>() : Convert.FromBase64String(config.IssuerPublicKey),
            string.IsNullOrEmpty(config?.Endpoint) ? null : new Uri(config.Endpoint));
    }

    private sealed record Config(string? Endpoint, string? IssuerPublicKey);
}
