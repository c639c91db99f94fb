/*
 * Packages push payloads as ready-made server-sent-event frames and gives each subscriber a
 * bounded queue of them. A message encodes its frame once, so every subscriber receives the same
 * bytes, and disposing a subscription hands it to its creator's callback.
 */
using System.Text;
using System.Threading.Channels;
namespace WeldeRex.Server.Push;
public sealed class PushMessage
{
    public PushMessage(string kind, long pushSeq, byte[] json)
    {
        Kind = kind;
        PushSeq = pushSeq;
        Json = json;
        // For kind "x" and sequence 7 the frame reads "event: x\nid: 7\ndata: " plus the JSON plus
        // a blank line.
        var header = Encoding.UTF8.GetBytes($"event: {kind}\nid: {pushSeq}\ndata: ");
        var frame = new byte[header.Length + json.Length + 2];
        header.CopyTo(frame, 0);
        json.CopyTo(frame, header.Length);
        frame[^2] = (byte)'\n';
        frame[^1] = (byte)'\n';
        SseFrame = frame;
    }
    public string Kind { get; }
    public long PushSeq { get; }
    public byte[] Json { get; }
    public byte[] SseFrame { get; }
}
public sealed class PushSubscription : IDisposable
{
    private readonly Action<PushSubscription> onDispose;
    internal PushSubscription(int capacity, Action<PushSubscription> onDispose)
    {
        this.onDispose = onDispose;
        // Many writers, one reader; when full, writers wait rather than drop messages.
        Channel = System.Threading.Channels.Channel.CreateBounded<PushMessage>(new BoundedChannelOptions(capacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait
        });
    }
    internal Channel<PushMessage> Channel { get; }
    public ChannelReader<PushMessage> Reader => Channel.Reader;
    public bool Overflowed { get; internal set; }
    public void Dispose() => onDispose(this);
}
