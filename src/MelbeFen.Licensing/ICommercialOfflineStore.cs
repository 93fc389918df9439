namespace MelbeFen.Licensing;

/// <summary>Storage for the offline commercial context.</summary>
public interface ICommercialOfflineStore
{
    CommercialOfflineContext? ReadOffline();

    /// <summary>
    /// The parameter is nullable, so null may be written as well as a context.
    /// </summary>
    void WriteOffline(CommercialOfflineContext? context);
}
