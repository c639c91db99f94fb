namespace RaceCommentary;

/// <summary>One controller button: the kind of input, the device it is on and its number. Compares by value.</summary>
internal readonly record struct ButtonRef(string Kind, string Device, int Button)
{
    /// <summary>No button bound.</summary>
    public static readonly ButtonRef None = default;

    /// <summary>A real button: a kind and a number of zero or more.</summary>
    public bool IsSet => !string.IsNullOrEmpty(Kind) && Button >= 0;
}
