/*
 * Returns a byte array computed by an outside routine from two fixed arrays.
 */
namespace WeldeRex.Server.Protection;

internal static class PackKey
{
    internal static byte[] Bytes() => global::A.F.D(Secret, Sealed);

    private static readonly byte[] Secret = new byte[32];
    private static readonly byte[] Sealed = new byte[37];
}
