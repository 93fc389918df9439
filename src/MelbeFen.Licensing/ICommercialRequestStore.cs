namespace MelbeFen.Licensing;

/// <summary>Persistent recovery state for one in-flight commercial request.</summary>
public interface ICommercialRequestStore
{
    CommercialRequestIntent? ReadIntent();

    void WriteIntent(CommercialRequestIntent? intent);

    /// <summary>
    /// Get-only here; nothing in this interface sets it.
    /// </summary>
    string? LastCommittedRequestId { get; }
}
