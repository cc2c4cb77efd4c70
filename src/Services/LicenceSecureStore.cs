/*
 * Persists one licence activation record per Windows user as JSON encrypted with DPAPI under the
 * current-user scope, in a file under local application data. Save overwrites any previous file;
 * Load returns null when the file is missing or reading fails.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelviVia.Windows.Services;

public sealed class LicenceActivationRecord
{
    public string LicenceKey { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public DateTimeOffset ActivatedUtc { get; init; }
    public DateTimeOffset LastVerifiedUtc { get; init; }
}

public static class LicenceSecureStore
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MelviVia",
        "licence-activation.dat");

    public static void Save(LicenceActivationRecord record)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        var json = JsonSerializer.SerializeToUtf8Bytes(record);
        // CurrentUser scope means only the same Windows account can decrypt the file, so a copy
        // from another account fails in Load.
        var encrypted = ProtectedData.Protect(json, optionalEntropy: null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(StorePath, encrypted);
    }

    public static LicenceActivationRecord? Load()
    {
        try
        {
            if (!File.Exists(StorePath)) return null;
            var encrypted = File.ReadAllBytes(StorePath);
            var json = ProtectedData.Unprotect(encrypted, optionalEntropy: null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<LicenceActivationRecord>(Encoding.UTF8.GetString(json));
        }
        catch
        {
            return null;
        }
    }
}
