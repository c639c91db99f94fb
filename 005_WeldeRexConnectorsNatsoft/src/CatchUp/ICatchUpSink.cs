/*
 * Receives catch-up data as byte spans, then either completes with a CatchUpCopy or discards.
 */
using System.Buffers;
using System.Net.Sockets;
using WeldeRex.Connectors.Natsoft.Feed;

namespace WeldeRex.Connectors.Natsoft.CatchUp;

public interface ICatchUpSink
{
    void Write(ReadOnlySpan<byte> bytes);
    void Complete(CatchUpCopy copy);
    void Discard();
}
