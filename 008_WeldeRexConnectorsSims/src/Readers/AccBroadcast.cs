/*
 * Decodes broadcasting-protocol UDP datagrams into typed records and encodes little-endian
 * messages for the opposite direction. Parse takes the first byte as the message type and hands a
 * Reader, positioned just after that byte, to a per-type method. Each such method consumes fields
 * strictly in wire order. The realtime and car-update methods both end by reading lap structures
 * through ParseLap. A read past the end throws, and Parse turns that into null. Writer emits the
 * same primitive layout, including the lap layout ParseLap expects, into a growing memory stream.
 */
using System.Buffers.Binary;
using System.Text;

namespace WeldeRex.Connectors.Sims.Readers;

/// <summary>
/// Parser for the Assetto Corsa Competizione <c>BroadcastingNetworkProtocol</c> UDP datagrams
/// (server -> client messages).
/// </summary>
public static class AccBroadcast
{
    public const byte RegistrationResult = 1;
    public const byte RealtimeUpdate = 2;
    public const byte RealtimeCarUpdate = 3;
    public const byte EntryList = 4;
    public const byte TrackData = 5;
    public const byte EntryListCar = 6;
    public const byte BroadcastingEvent = 7;

    // Car location.
    public const int LocationTrack = 1;
    public const int LocationPitlane = 2;
    public const int LocationPitEntry = 3;
    public const int LocationPitExit = 4;

    /// <summary>
    /// Parses one datagram. Returns a typed sample or a list-index message, or null for unknown or
    /// malformed datagrams.
    /// </summary>
    public static object? Parse(ReadOnlySpan<byte> p)
    {
        // An empty datagram has no type byte, so it is rejected before p[0] is indexed.
        if (p.Length == 0)
        {
            return null;
        }
        try
        {
            // The span is copied because a ReadOnlySpan cannot be held in a class field. The
            // cursor starts at 1 to skip the type byte.
            var r = new Reader(p.ToArray(), 1);
            return p[0] switch
            {
                RealtimeUpdate => ParseRealtime(r),
                RealtimeCarUpdate => ParseCarInfo(r),
                EntryListCar => ParseEntryCar(r),
                TrackData => ParseTrackData(r),
                BroadcastingEvent => new AccEvent(r.Byte(), r.Str(), r.Int(), r.Int()),
                EntryList => ParseEntryList(r),
                _ => null
            };
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException or ArgumentException)
        {
            return null;
        }
    }

    private static EntryListMessage ParseEntryList(Reader r)
    {
        int connectionId = r.Int();
        // The count is a 16-bit value, and each car id after it takes two bytes.
        int carCount = r.UShort();
        var cars = new List<int>(carCount);
        for (int i = 0; i < carCount; i++)
        { cars.Add(r.UShort()); }
        return new EntryListMessage(connectionId, cars);
    }

    private static AccRealtime ParseRealtime(Reader r)
    {
        int eventIndex = r.UShort(), sessionIndex = r.UShort();
        int sessionType = r.Byte(), phase = r.Byte();
        // Wire floats are milliseconds, so 90500 becomes 90.5 seconds.
        double sessionTime = r.Float() / 1000.0, sessionEnd = r.Float() / 1000.0;
        int focusedCar = r.Int();
        r.Str(); r.Str(); r.Str(); // active camera set/name, current camera
        // The two replay floats are present only when this flag is nonzero. Skipping them keeps
        // later offsets aligned.
        bool isReplay = r.Byte() > 0;
        if (isReplay)
        {
            r.Float(); r.Float(); // replay time, replay remaining
        }
        double timeOfDay = r.Float() / 1000.0;
        int ambientTemp = r.Byte(), trackTemp = r.Byte();
        // Three bytes are consumed and discarded so the lap that follows starts at the right
        // offset.
        r.Byte(); r.Byte(); r.Byte();
        var time = ParseLap(r);
        return new AccRealtime(eventIndex, sessionIndex, sessionType, phase, sessionTime, sessionEnd,
            focusedCar, isReplay, timeOfDay, ambientTemp, trackTemp, time);
    }

    private static AccCarUpdate ParseCarInfo(Reader r)
    {
        int carId = r.UShort();
        int driverIndex = r.UShort();
        int driverCount = r.Byte();
        // A wire value of 2 yields gear 0, and a wire value of 0 yields -2.
        int gear = r.Byte() - 2; // wire = gear + 2
        float worldX = r.Float(), worldY = r.Float(), yaw = r.Float();
        int carLocation = r.Byte();
        int kmh = r.UShort(), position = r.UShort(), cupPosition = r.UShort(), trackPosition = r.UShort();
        float splinePosition = r.Float();
        int laps = r.UShort();
        int delta = r.Int();
        // Declarators run in order, so the three laps are read best, last, current.
        AccLap best = ParseLap(r), last = ParseLap(r), current = ParseLap(r);
        return new AccCarUpdate(carId, driverIndex, driverCount, gear, worldX, worldY, yaw, carLocation, kmh,
            position, cupPosition, trackPosition, splinePosition, laps, delta, best, last, current);
    }

    private static AccEntryCar ParseEntryCar(Reader r)
    {
        int carId = r.UShort();
        int carModelType = r.Byte();
        string teamName = r.Str();
        int raceNumber = r.Int();
        int cupCategory = r.Byte();
        int carGroup = r.Byte();
        int nationality = r.UShort();
        int driverCount = r.Byte();
        var drivers = new List<AccDriver>(driverCount);
        for (int i = 0; i < driverCount; i++)
        {
            // Arguments are read left to right: three strings, a byte, then a 16-bit value.
            drivers.Add(new AccDriver(r.Str(), r.Str(), r.Str(), r.Byte(), r.UShort()));
        }
        return new AccEntryCar(carId, carModelType, teamName, raceNumber, cupCategory, carGroup, nationality, drivers);
    }

    private static AccTrackData ParseTrackData(Reader r)
    {
        r.Int(); // connection id
        string name = r.Str();
        int id = r.Int(), metres = r.Int();
        return new AccTrackData(name, id, metres);
    }

    // Lap ::= Int lap time, UShort car index, UShort driver index, Byte split count,
    // Int millis per split, then four flag bytes.
    private static AccLap ParseLap(Reader r)
    {
        int lapTimeMs = r.Int();
        r.UShort(); // car index
        r.UShort(); // driver index
        int splitCount = r.Byte();
        // Capacity is at least three because the list is padded to three entries below.
        var splits = new List<double?>(Math.Max(splitCount, 3));
        for (int i = 0; i < splitCount; i++)
        {
            int splitMs = r.Int();
            // Zero, negative or int.MaxValue split times become null. A value of 31250 becomes
            // 31.25.
            splits.Add(splitMs > 0 && splitMs != int.MaxValue ? splitMs / 1000.0 : null);
        }
        // Lists shorter than three are padded with nulls. Longer lists keep every split.
        while (splits.Count < 3)
        {
            splits.Add(null);
        }
        // Each flag is true for any nonzero byte.
        bool isInvalid = r.Byte() > 0, isValidForBest = r.Byte() > 0, isOutLap = r.Byte() > 0, isInLap = r.Byte() > 0;
        return new AccLap(lapTimeMs > 0 && lapTimeMs != int.MaxValue ? lapTimeMs / 1000.0 : null, splits,
            isInvalid, isValidForBest, isOutLap, isInLap);
    }

    /// <summary>Entry-list index message (EntryList).</summary>
    public sealed record EntryListMessage(int ConnectionId, IReadOnlyList<int> Cars);

    /// <summary>Client -> server writer (registration request, entry-list request).</summary>
    public sealed class Writer
    {
        private readonly MemoryStream _ms = new();

        public Writer Byte(int v) { _ms.WriteByte((byte)v); return this; }
        public Writer UShort(int v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)v); _ms.Write(s); return this; }
        public Writer Int(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); _ms.Write(s); return this; }
        public Writer Float(float v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteSingleLittleEndian(s, v); _ms.Write(s); return this; }
        public Writer String(string s)
        {
            var b = Encoding.UTF8.GetBytes(s);
            // The length prefix counts UTF-8 bytes, not characters, so "é" writes a prefix of 2.
            UShort(b.Length);
            _ms.Write(b);
            return this;
        }

        public Writer Lap(double? time, double?[]? splits = null, bool invalid = false)
        {
            // A null time is written as int.MaxValue, which ParseLap maps back to null. A time of
            // 83.4567 becomes 83457.
            Int(time is double t ? (int)Math.Round(t * 1000.0) : int.MaxValue);
            // The car index and driver index are both written as zero.
            UShort(0);
            UShort(0);
            var s = splits ?? Array.Empty<double?>();
            Byte(s.Length);
            foreach (var sp in s)
            {
                Int(sp is double v ? (int)Math.Round(v * 1000.0) : int.MaxValue);
            }
            Byte(invalid ? 1 : 0);
            // Valid-for-best is always the inverse of invalid. The out-lap and in-lap flags are
            // written as zero.
            Byte(Convert.ToByte(!invalid));
            Byte(0);
            Byte(0);
            return this;
        }

        public byte[] ToArray() => _ms.ToArray();
    }

    /// <summary>
    /// The primary-constructor parameter at serves as a mutable cursor, and each read advances it
    /// by the width it consumed.
    /// </summary>
    private sealed class Reader(byte[] b, int at)
    {
        public int Byte() => b[at++];
        public int UShort() { int v = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at, 2)); at += 2; return v; }
        public int Int() { int v = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at, 4)); at += 4; return v; }
        public float Float() { float v = BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(at, 4)); at += 4; return v; }
        public string Str()
        {
            // A string on the wire is a 16-bit byte length followed by that many UTF-8 bytes.
            int len = UShort();
            string s = Encoding.UTF8.GetString(b.AsSpan(at, len));
            at += len;
            return s;
        }
    }
}
