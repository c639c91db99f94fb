/*
 * Status of a data pack: Ok at zero, then six named problems.
 */
namespace WeldeRex.Server.Protection;

public enum DataPackStatus
{
    Ok = 0,
    Missing = 1,
    BadFormat = 2,
    BadSignature = 3,
    DevRefused = 4,
    CannotDecrypt = 5,
    NewerFormat = 6,
}
