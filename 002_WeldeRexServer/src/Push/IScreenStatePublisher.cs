/*
 * Publishes screen state: a stream id, a long push sequence number, subscriptions and the current
 * snapshot as a message.
 */
namespace WeldeRex.Server.Push;

public interface IScreenStatePublisher
{
    string StreamId { get; }
    long PushSeq { get; }
    PushSubscription Subscribe();
    PushMessage CurrentSnapshot();
}
