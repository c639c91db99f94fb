using System;
using WeldeRex.Connectors.Common.Replay;

namespace WeldeRex.Connectors.Natsoft.Replay;

/// <summary>
/// Where one re-projection pass of a capture starts: the 1-based index of the first record to
/// project, the feed state the projector resumes from, and the timestamp of the last projected
/// record still being carried.
/// </summary>
public sealed record ReplaySeekStart(int FromRecord, FeedState Feed, DateTime? LastRecordUtc = null);

/// <summary>
/// How a target playhead is reached.
/// </summary>
/// <param name="Target">1-based index of the record to leave the playhead on.</param>
/// <param name="Rebuild">Whether the projection must be discarded before projecting.</param>
public readonly record struct ReplaySeekStep(int Target, bool Rebuild);

/// <summary>
/// The result of one seek pass: the playhead it left on, where the pass re-projected from, and
/// how many records it projected on its way.
/// </summary>
public sealed record ReplaySeekOutcome(int Record, int FromRecord, int Replayed);
