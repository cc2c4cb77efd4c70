/*
 * Works out which licence status to show by pairing an activation record stored on this device
 * with a call to a remote verification server. Both first-time activation and the launch check go
 * through one server routine. That routine posts the key and device id as JSON, counts the key as
 * valid if the reply carries any of three true flags, and then saves a fresh record. If the
 * network fails or times out, the result depends on how recently the stored record was last
 * verified. When verification isn't configured, callers get a local result and no request is sent.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using System.Media;
using System.Security.Principal;
using MelviVia.Windows.Models;

namespace MelviVia.Windows.Services;

public sealed class LicensingService : ILicensingService
{
    private readonly LicenceConfiguration _configuration = LicenceConfiguration.Current;
    /// <summary>
    /// Grace window after LastVerifiedUtc. For example, a record verified at noon on day 0 still
    /// reports OfflineGrace on a failed check at noon on day 7, and reports Offline after that.
    /// </summary>
    private const int OfflineGraceDays = 7;

    public LicenceResult GetStoredStatus()
    {
        var record = LicenceSecureStore.Load();
        // This only checks whether a record exists. Its key and age are not examined and no
        // network call is made.
        return record is null
            ? PreparedResult()
            : new LicenceResult(LicenceStatus.Activated, "Activated on this device", "Your licence is stored securely on this Windows account.");
    }

    public async Task<LicenceResult> ActivateAsync(string licenceKey, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(licenceKey))
        {
            return new LicenceResult(LicenceStatus.Invalid, "Enter your licence key", "Paste the key from your MelviVia purchase email, then select Activate.");
        }

        if (!_configuration.IsVerificationConfigured)
        {
            return PreparedResult();
        }

        // The stored record is passed along so that re-activation keeps the original ActivatedUtc
        // and a network failure can fall back on its grace window.
        return await VerifyWithServerAsync(licenceKey.Trim(), LicenceSecureStore.Load(), cancellationToken);
    }

    public async Task<LicenceResult> VerifyOnLaunchAsync(CancellationToken cancellationToken = default)
    {
        var record = LicenceSecureStore.Load();
        // A record whose key is blank is treated the same as having no activation.
        if (record is null || string.IsNullOrWhiteSpace(record.LicenceKey))
        {
            return PreparedResult();
        }

        if (!_configuration.IsVerificationConfigured)
        {
            return new LicenceResult(LicenceStatus.Activated, "Activated on this device", "Verification is being prepared. MelviVia remains fully usable.");
        }

        return await VerifyWithServerAsync(record.LicenceKey, record, cancellationToken);
    }

    private async Task<LicenceResult> VerifyWithServerAsync(string licenceKey, LicenceActivationRecord? existingRecord, CancellationToken cancellationToken)
    {
        try
        {
            // When this 12-second timeout expires it raises TaskCanceledException, which the catch
            // below turns into an offline result.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            var request = new
            {
                license_key = licenceKey,
                product_id = _configuration.SureCartProductId,
                public_api_key = _configuration.SureCartPublicApiKey,
                device_id = DeviceIdentityService.GetDeviceId(),
                device_name = "MelviVia for Windows"
            };

            using var response = await http.PostAsJsonAsync(_configuration.VerificationEndpointUrl, request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // A non-success HTTP status is reported as a rejected key, not as offline. Only thrown
            // network exceptions reach the offline handling.
            if (!response.IsSuccessStatusCode)
            {
                return new LicenceResult(LicenceStatus.Invalid, "We could not activate this key", "Please check the key or contact support@vendor.example.");
            }

            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // Each field counts only when it holds a JSON true. A missing field, or a string such
            // as "true", reads as false.
            var success = ReadBoolean(root, "valid") || ReadBoolean(root, "active") || ReadBoolean(root, "success");
            var message = ReadText(root, "message");
            if (!success)
            {
                return new LicenceResult(LicenceStatus.Invalid, "We could not activate this key", string.IsNullOrWhiteSpace(message) ? "Please check the key or contact support@vendor.example." : message);
            }

            var now = DateTimeOffset.UtcNow;
            LicenceSecureStore.Save(new LicenceActivationRecord
            {
                LicenceKey = licenceKey,
                DeviceId = DeviceIdentityService.GetDeviceId(),
                ActivatedUtc = existingRecord is null || existingRecord.ActivatedUtc == default ? now : existingRecord.ActivatedUtc,
                LastVerifiedUtc = now
            });
            return new LicenceResult(LicenceStatus.Activated, "MelviVia is activated", string.IsNullOrWhiteSpace(message) ? "Thank you. Your lifetime licence is active on this device." : message);
        }
        catch (HttpRequestException)
        {
            return OfflineResult(existingRecord);
        }
        catch (TaskCanceledException)
        {
            // This catches both the client timeout and cancellation through the token, so a
            // cancelled check returns an offline status rather than throwing.
            return OfflineResult(existingRecord);
        }
    }

    /// <summary>
    /// The comparison is inclusive at the boundary. Without a stored record the result is always
    /// Offline, whatever the time.
    /// </summary>
    private static LicenceResult OfflineResult(LicenceActivationRecord? record)
        => record is not null && DateTimeOffset.UtcNow <= record.LastVerifiedUtc.AddDays(OfflineGraceDays)
            ? new LicenceResult(LicenceStatus.OfflineGrace, "Offline - licence remains active", "MelviVia will check again when you are connected to the internet.")
            : new LicenceResult(LicenceStatus.Offline, "We could not check your licence", "Connect to the internet and try again. MelviVia remains fully usable while activation is being prepared.");

    private static LicenceResult PreparedResult() => new(LicenceStatus.ActivationPrepared, "Activation is being prepared", "MelviVia is fully usable. Licence activation will be available before live sales begin.");

    private static bool ReadBoolean(JsonElement element, string property)
        => element.TryGetProperty(property, out var item) && item.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Returns an empty string when the property is missing or isn't a JSON string, so callers can
    /// pick their default text with IsNullOrWhiteSpace.
    /// </summary>
    private static string ReadText(JsonElement element, string property)
        => element.TryGetProperty(property, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() ?? "" : "";
}
