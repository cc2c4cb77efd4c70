/*
 * Contract for activating a licence key, re-verifying it at launch and reading stored status, plus
 * the enum of licence states.
 */
using System.Threading.Tasks;
using System.Threading;

namespace MelviVia.Windows.Services;

public interface ILicensingService
{
    Task<LicenceResult> ActivateAsync(string licenceKey, CancellationToken cancellationToken = default);

    Task<LicenceResult> VerifyOnLaunchAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Synchronous and takes no token, unlike the two asynchronous calls.
    /// </summary>
    LicenceResult GetStoredStatus();
}

public enum LicenceStatus
{
    ActivationPrepared,
    Activated,
    OfflineGrace,
    Offline,
    Invalid
}
