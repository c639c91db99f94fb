using System.Buffers;
using WeldeRex.Connectors.Natsoft.Feed;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Connectors.Natsoft.CatchUp;

/// <summary>Reads a recording file through a feed.</summary>
public sealed class DisplayRecordingReader : IDisposable
{
	private readonly FileStream stream;

	private readonly Func<DateTime> utcNow;

	private readonly byte[] buffer = new byte[65536];

	private Exception? failure;

	public string Path { get; }

	public NatsoftFeed Feed { get; }

	public ICatchUpSink? Copy { get; set; }

	public long BytesRead { get; private set; }

	/// <summary>Bytes read less what the feed still holds of an incomplete frame.</summary>
	public long WholeFrameBytes => BytesRead - Feed.PendingBytes;

	public long Records => Feed.Parser.Records;

	public long? LastNatsoftSeq { get; private set; }

	public double? LastTod { get; private set; }

	public static DisplayRecordingReader Open(string path, Func<DateTime>? utcNow = null)
	{
		return new DisplayRecordingReader(path, DisplayRecordingFinder.OpenShared(path), utcNow);
	}

	private DisplayRecordingReader(string path, FileStream stream, Func<DateTime>? utcNow)
	{
		Path = path;
		this.stream = stream;
		// The clock can be supplied; without one it is the system UTC clock.
		this.utcNow = utcNow ?? (() => DateTime.UtcNow);
		Feed = new NatsoftFeed(TimingSource.NatsoftDisplay, null, null);
	}

	/// <summary>
	/// Reads what the file holds so far through the feed, copying the bytes into <see cref="Copy"/>;
	/// a later call carries on where this one stopped. IO failures reach the caller.
	/// </summary>
	public List<TimingEvent> ReadMore(CancellationToken ct)
	{
		List<TimingEvent> events = new List<TimingEvent>();
		int read;
		while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
		{
			ct.ThrowIfCancellationRequested();
			BytesRead += read;
			Copy?.Write(buffer.AsSpan(0, read));
			foreach (TimingEvent e in Feed.Push(buffer.AsSpan(0, read), utcNow()))
			{
				if (e.NatsoftSeq is { } seq)
				{
					LastNatsoftSeq = seq;
				}
				if (e.Tod is { } tod)
				{
					LastTod = tod;
				}
				events.Add(e);
			}
		}
		return events;
	}

	/// <summary>
	/// Only the file stream is released here; the feed and Copy are not disposed.
	/// </summary>
	public void Dispose()
	{
		stream.Dispose();
	}
}
