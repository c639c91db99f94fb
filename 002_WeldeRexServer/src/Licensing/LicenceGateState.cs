/*
 * Holds every LicenceStatus name plus three more; only values 0, 1 and 4 match numerically, so a
 * cast between them mismatches the rest.
 */
namespace WeldeRex.Server.Licensing;

public enum LicenceGateState
{
    Valid = 0,
    ValidInGrace = 1,
    NoLicence = 2,
    Expired = 3,
    WrongDevice = 4,
    WrongProduct = 5,
    BadSignature = 6,
    ClockRolledBack = 7,
    NotConfigured = 8,
    NoDevice = 9,
}
