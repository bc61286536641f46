/*
 * Activates, renews and releases a license for this device through a two-step challenge exchange
 * with an HTTPS service, and turns the resulting edition into feature limits. ActivationClient
 * keeps one ActivationState in memory, mirrored to the store, and a one-slot semaphore runs
 * exchanges one at a time. Each exchange records the attempt, requests a challenge, compares the
 * echoed message with one built locally, signs it with the device key, posts the signature, and
 * checks the returned decision before saving the new state and raising Changed. EditionPolicy maps
 * the pro flag to limits on bars, skins, sections and folders.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Randmenue.Licensing
{
    /// <summary>
    /// Persisted license state; a record with every member null means no license has been stored.
    /// </summary>
    internal sealed record ActivationState(
        string? LicenseKey = null, string? Proof = null,
        DateTimeOffset? LastSuccessUtc = null, DateTimeOffset? LastAttemptUtc = null);

    internal sealed class ActivationClient : IDisposable
    {
        private readonly IDeviceIdentity device;
        private readonly IActivationStore store;
        private readonly byte[] issuer;
        private readonly Uri? endpoint;
        private readonly HttpClient http;
        private readonly SemaphoreSlim gate = new(1, 1);
        private readonly TimeProvider time;
        private ActivationState state;

        internal string DeviceHash { get; }
        /// <summary>
        /// Re-verified against the current time on every read, so holding a stored proof does not
        /// by itself make the client pro.
        /// </summary>
        internal bool IsPro => LicenseProof.Verify(state.Proof, issuer, DeviceHash, time.GetUtcNow()).IsPro;
        /// <summary>
        /// Without both an endpoint and a non-empty issuer key, every exchange returns
        /// NotConfigured before any network use.
        /// </summary>
        internal bool IsConfigured => endpoint is not null && issuer.Length != 0;
        internal DateTimeOffset? LastSuccessUtc => state.LastSuccessUtc;
        internal event Action? Changed;

        internal ActivationClient(IDeviceIdentity device, IActivationStore store,
                                  byte[] issuer, Uri? endpoint,
                                  HttpMessageHandler? handler = null,
                                  TimeProvider? time = null)
        {
            if (endpoint is not null && (endpoint.Scheme != "https" ||
                !endpoint.AbsoluteUri.EndsWith('/') ||
                !string.IsNullOrEmpty(endpoint.UserInfo) ||
                !string.IsNullOrEmpty(endpoint.Query)))
                throw new ArgumentException("An HTTPS base URL is required.");
            this.device = device; this.store = store; this.issuer = issuer;
            this.endpoint = endpoint;
            this.time = time ?? TimeProvider.System;
            // Responses are read into a buffer, so a body over 16 KiB fails the request, and the
            // catch below turns that into Unavailable.
            this.http = new HttpClient(handler ?? new HttpClientHandler
            {
                AllowAutoRedirect = false, UseCookies = false
            }) { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 16 * 1024 };
            // Lowercase hex SHA-256 of the device public key, 64 characters, used in the signed
            // message and in proof checks.
            DeviceHash = Convert.ToHexString(SHA256.HashData(device.PublicKey)).ToLowerInvariant();
            state = store.Load();
        }

        internal Task<ActivationResult> ActivateAsync(string key) => ExchangeAsync(key.Trim(), "activate", false);
        /// <summary>
        /// CheckAsync honours the renewal schedule unless forced; CheckAsync and DeactivateAsync
        /// use the stored key.
        /// </summary>
        internal Task<ActivationResult> CheckAsync(bool force = false) => ExchangeAsync(null, "renew", !force);
        internal Task<ActivationResult> DeactivateAsync() => ExchangeAsync(null, "deactivate", false);

        private async Task<ActivationResult> ExchangeAsync(string? suppliedKey, string action, bool checkSchedule)
        {
            await gate.WaitAsync();
            try
            {
                if (!IsConfigured) return ActivationResult.NotConfigured;
                string? key = suppliedKey ?? state.LicenseKey;
                // With no supplied or stored key, the method returns NotDue without any request.
                if (string.IsNullOrWhiteSpace(key)) return ActivationResult.NotDue;
                DateTimeOffset now = time.GetUtcNow();
                // Skips when the last success is under 7 days old or the last attempt under 1 day
                // old. Timestamps later than now are ignored, so a clock moved backwards cannot
                // block renewal indefinitely.
                if (checkSchedule &&
                    ((state.LastSuccessUtc is { } success && now >= success && now - success < TimeSpan.FromDays(7)) ||
                     (state.LastAttemptUtc is { } attempt && now >= attempt && now - attempt < TimeSpan.FromDays(1))))
                    return ActivationResult.NotDue;

                // The attempt time is saved before any request, so a failed exchange still
                // throttles scheduled retries for a day.
                var previous = state;
                var attempted = state with { LastAttemptUtc = now };
                store.Save(attempted);
                state = attempted;
                string clientNonce = LicenseProof.Encode(RandomNumberGenerator.GetBytes(32));

                using var challengeResponse = await http.PostAsJsonAsync(new Uri(endpoint!, "v1/challenge"),
                    new ChallengeRequest(key, Convert.ToBase64String(device.PublicKey), action, clientNonce));
                if (!challengeResponse.IsSuccessStatusCode) return ActivationResult.Unavailable;
                var challenge = await challengeResponse.Content.ReadFromJsonAsync<ChallengeReply>();
                if (challenge is null || challenge.ChallengeId?.Length != 43) return ActivationResult.Unavailable;
                // Rebuilt locally so the device signs only text it composed itself, binding
                // action, key hash, device, challenge and this call's nonce.
                string expectedMessage =
                    "Randmenue.Activation.v1\n" + action + "\n" +
                    Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key))).ToLowerInvariant() +
                    "\n" + DeviceHash + "\n" + challenge.ChallengeId + "\n" + clientNonce;
                if (challenge.Message != expectedMessage) return ActivationResult.Unavailable;

                byte[] signature = device.Sign(System.Text.Encoding.UTF8.GetBytes(expectedMessage));
                using var complete = await http.PostAsJsonAsync(new Uri(endpoint!, "v1/complete"),
                    new CompleteRequest(challenge.ChallengeId, Convert.ToBase64String(signature)));
                if (!complete.IsSuccessStatusCode) return ActivationResult.Unavailable;
                var reply = await complete.Content.ReadFromJsonAsync<Reply>();
                // The decision is checked against the issuer key for this challenge id and nonce
                // pair and this device, and must also equal the plain Status.
                string? verified = ServerDecision.Verify(reply?.Decision, issuer,
                    challenge.ChallengeId + "." + clientNonce, DeviceHash);
                if (verified is null || verified != reply?.Status) return ActivationResult.Unavailable;
                ActivationState next;
                ActivationResult result;
                // Active is accepted only for activate or renew, and only with a proof that
                // verifies as pro right now.
                if (verified == "active" && action != "deactivate" &&
                    LicenseProof.Verify(reply.Proof, issuer, DeviceHash, now).IsPro)
                {
                    next = new(key, reply.Proof, now, now);
                    result = ActivationResult.Active;
                }
                else if (verified == "deactivated" && action == "deactivate")
                {
                    next = new(null, null, now, now);
                    result = ActivationResult.Deactivated;
                }
                else if (verified == "rejected")
                {
                    // A rejected stored key loses its proof. A rejected newly typed key leaves the
                    // earlier license and proof in place, with only the attempt time updated.
                    next = key == previous.LicenseKey
                        ? new(key, null, now, now)
                        : attempted;
                    result = ActivationResult.Rejected;
                }
                else return ActivationResult.Unavailable;

                // State is stored before the in-memory copy changes, and listeners are notified
                // last.
                store.Save(next);
                state = next;
                Changed?.Invoke();
                return result;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or
                                           JsonException or
                                           IOException or UnauthorizedAccessException or
                                           CryptographicException or FormatException or ArgumentException)
            {
                // Only the listed failure types become Unavailable; any other exception
                // propagates, and the gate is still released.
                return ActivationResult.Unavailable;
            }
            finally { gate.Release(); }
        }

        public void Dispose() => http.Dispose();

        private sealed record ChallengeRequest(
            string LicenseKey, string DevicePublicKey, string Action, string ClientNonce);
        /// <summary>
        /// JSON shapes exchanged with the service.
        /// </summary>
        private sealed record ChallengeReply(string ChallengeId, string Message, DateTimeOffset ExpiresUtc);
        private sealed record CompleteRequest(string ChallengeId, string Signature);
        private sealed record Reply(string Proof, string Status, string Decision);
    }

    internal static class EditionPolicy
    {
        internal static int MaximumBars(bool pro) => pro ? 4 : 1;
        /// <summary>
        /// Free edition always renders the "classic" skin, whatever skin is saved.
        /// </summary>
        internal static string EffectiveSkin(string savedSkin, bool pro) => pro ? savedSkin : "classic";

        internal static IReadOnlyList<string> VisibleSections(IEnumerable<string> ordered, bool pro)
        {
            var complete = ordered.ToList();
            if (pro) return complete;
            // Free edition keeps "$primary" plus the first two other sections, excluding
            // "::computer" and "::network", in their original order. Example:
            // ["a","$primary","::computer","b","c"] yields ["a","$primary","b"].
            var additional = complete.Where(k => k != "$primary" &&
                             k != "::computer" && k != "::network").Take(2).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return complete.Where(k => k == "$primary" || additional.Contains(k)).ToList();
        }

        /// <summary>
        /// Counts folders other than "::computer" and "::network"; free users with 2 such folders
        /// may add one more, but not with 3.
        /// </summary>
        internal static bool CanAddFolder(IEnumerable<string> keys, bool pro) =>
            pro || keys.Count(k => k is not ("::computer" or "::network")) < 3;
    }
}
