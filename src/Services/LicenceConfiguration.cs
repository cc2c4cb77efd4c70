/*
 * Holds licence verification settings; verification counts as configured only with a non-blank
 * product id and an absolute HTTPS endpoint, while the API key is not checked.
 */
namespace MelviVia.Windows.Services;

public sealed record LicenceConfiguration(
    string SureCartPublicApiKey,
    string SureCartProductId,
    string VerificationEndpointUrl)
{
    public static LicenceConfiguration Current { get; } = new(
        "",
        "",
        "");

    public bool IsVerificationConfigured =>
        !string.IsNullOrWhiteSpace(SureCartProductId) &&
        Uri.TryCreate(VerificationEndpointUrl, UriKind.Absolute, out var uri) &&
        uri.Scheme == Uri.UriSchemeHttps;
}
