namespace WeldeRex.Tracks;

/// <summary>A track file that cannot be read or is not a track: the message says why.</summary>
public sealed class TrackFileException : Exception
{
    public TrackFileException(string message, Exception? inner)
        : base(message, inner)
    {
    }
}
