using System.Net.NetworkInformation;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Randmenue.Licensing;

// All outcomes of one licensing run. Each constant's own summary says when it
// is reached.
internal enum LicenseFailure
{
    /// <summary>
    /// Success; the rest of the file relies on this being the default value.
    /// </summary>
    None,
    /// <summary>No license present.</summary>
    Missing,
    /// <summary>Wrong prefix, bad base64url, or not valid JSON.</summary>
    InvalidFormat,
    /// <summary>Not signed by the configured issuer.</summary>
    UntrustedIssuer,
    /// <summary>The issuer's signature does not verify.</summary>
    InvalidSignature,
    /// <summary>The claims do not match this product.</summary>
    InvalidClaims,
    /// <summary>Bound to a different device.</summary>
    DifferentDevice,
    /// <summary>Local clock is behind the issue time.</summary>
    ClockBeforeIssue,
    /// <summary>ValidUntilUtc is in the past.</summary>
    Expired,
}

internal enum ActivationResult
{
    /// <summary>Server active.</summary>
    Active,
    /// <summary>Server rejected with an HTTP response.</summary>
    Rejected,
    /// <summary>Server could not be reached.</summary>
    Unavailable,
    /// <summary>Seat released; license dropped.</summary>
    Deactivated,
    /// <summary>No endpoint configured.</summary>
    NotConfigured,
    /// <summary>No check due yet; no request sent.</summary>
    NotDue,
}

internal interface IActivationStore
{
    ActivationState Load();
    void Save(ActivationState state);
}

internal interface IDeviceIdentity
{
    byte[] PublicKey { get; }
    byte[] Sign(byte[] message);
}
