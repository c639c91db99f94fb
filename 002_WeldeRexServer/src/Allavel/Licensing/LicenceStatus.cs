/*
 * Seven outcomes of a licence check; Valid is zero and every failure comes after ValidInGrace.
 */
namespace Allavel.Licensing;

public enum LicenceStatus
{
    Valid = 0,
    ValidInGrace = 1,
    BadSignature = 2,
    WrongProduct = 3,
    WrongDevice = 4,
    Expired = 5,
    ClockRolledBack = 6,
}
