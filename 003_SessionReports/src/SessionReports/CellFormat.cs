namespace SessionReports;

/// <summary>Formatting applied to a worksheet cell.</summary>
internal readonly record struct CellFormat(
    bool Bold = false,
    bool Italic = false,
    string? Colour = null,
    string? Fill = null,
    string? NumFmt = null,
    bool Wrap = false,
    double Size = 11,
    bool Right = false);
