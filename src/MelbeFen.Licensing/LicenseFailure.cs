/*
 * Lists the reasons commercial authorization can be blocked or downgraded. None is the first
 * member, so a default-initialized value is None.
 */
namespace MelbeFen.Licensing;

/// <summary>Stable reasons for blocking or downgrading commercial authorization.</summary>
public enum LicenseFailure
{
    None,
    Missing,
    Malformed,
    UnsupportedSignature,
    InvalidSignature,
    WrongProduct,
    WrongEdition,
    WrongChannel,
    WrongInstallation,
    NotYetValid,
    Expired,
    VersionTooOld,
    VersionTooNew,
    OfflineGraceExpired,
    ClockRollback,
    Revoked,
    WrongEnvironment,
    TerminatedInSoftware
}
