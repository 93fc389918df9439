/*
 * Declares the activate, validate and deactivate operations. Each takes its own request record and
 * an optional cancellation token, and each returns the shared LicenseServiceResponse shape.
 */
namespace MelbeFen.Licensing;

/// <summary>Client for the licensing service's activate, validate, and deactivate operations.</summary>
public interface ILicensingServiceClient
{
    Task<LicenseServiceResponse> ActivateAsync(
        ActivateLicenseRequest request,
        CancellationToken cancellationToken = default);

    Task<LicenseServiceResponse> ValidateAsync(
        ValidateLicenseRequest request,
        CancellationToken cancellationToken = default);

    Task<LicenseServiceResponse> DeactivateAsync(
        DeactivateLicenseRequest request,
        CancellationToken cancellationToken = default);
}
