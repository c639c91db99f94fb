/*
 * Enumerations the timing events carry: feed gap kinds, flag origins, points table kinds and
 * session header kinds.
 */
namespace WeldeRex.Contracts.Events;

public enum FeedGapKind { SequenceGap, Disconnected, Reconnected, MissingWindow, NotLive, BlackOutStarted, BlackOutEnded }

public enum FlagOrigin { Flag, Status, Session }

public enum PointsKind { Series, Team }

public enum HeaderKind { New, Change, Full, Meeting }
