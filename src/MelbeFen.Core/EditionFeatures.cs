/*
 * Decides which features each product edition unlocks: Free gets a fixed set of five, and any
 * other edition gets every FeatureId value.
 */
namespace MelbeFen.Core;
public static class EditionFeatures{
    static readonly IReadOnlySet<FeatureId> FreeFeatures=new HashSet<FeatureId>
    {FeatureId.SingleTrackPlayback,FeatureId.Looping,FeatureId.Speed,FeatureId.Pitch,FeatureId.Volume};
    /// <summary>
    /// Built from Enum.GetValues, so a new FeatureId member joins the non-Free set without further
    /// edits.
    /// </summary>
    static readonly IReadOnlySet<FeatureId> ProFeatures=new HashSet<FeatureId>(Enum.GetValues<FeatureId>());
    public static IReadOnlySet<FeatureId> For(ProductEdition edition)=>
        edition==ProductEdition.Free?FreeFeatures:ProFeatures;
    public static bool Includes(ProductEdition edition,FeatureId feature)=>For(edition).Contains(feature);
}
