namespace WeldeRex.Tracks;

/// <summary>
/// One GPS fix of a track file: latitude and longitude in decimal degrees, and its distance along
/// the track in metres (NaN while unknown, until <see cref="Geo.WithChainage"/> fills it in).
/// </summary>
public readonly record struct GeoPoint(double Lat, double Lon, double D);
