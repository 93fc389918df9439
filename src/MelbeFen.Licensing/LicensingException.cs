namespace MelbeFen.Licensing;

/// <summary>A licensing message (offline response, request, key text) that failed its integrity or binding checks.</summary>
/// <remarks>Derives from <see cref="InvalidOperationException"/> so callers that treat invalid licensing input as an invalid operation also catch it.</remarks>
public sealed class LicensingException : InvalidOperationException
{
    public LicensingException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying exception as InnerException.
    /// </summary>
    public LicensingException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
