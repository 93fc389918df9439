/*
 * Edition and feature identifiers with implicit values: Free is 0 and Pro is 1.
 */
namespace MelbeFen.Core;
public enum ProductEdition{Free,Pro}
public enum FeatureId{SingleTrackPlayback,Looping,Speed,Pitch,Volume}
