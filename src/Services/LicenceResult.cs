/*
 * Carries a licence check outcome and display text; IsActivated is also true during offline grace.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelviVia.Windows.Services;

public sealed record LicenceResult(
    LicenceStatus Status,
    string Heading,
    string Detail)
{
    public bool IsActivated => Status is LicenceStatus.Activated or LicenceStatus.OfflineGrace;
}
