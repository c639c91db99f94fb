using WeldeRex.Server.Branding;

namespace WeldeRex.Server.Overlays;

/// <summary>
/// The garage cover's picture, kept in the settings folder as <c>garagecover.png</c>,
/// <c>.jpg</c> or <c>.svg</c>; the bytes must be the picture they claim (<see cref="BrandingStore.Sniff"/>).
/// </summary>
public static class CoverImage
{
    public const string FileStem = "garagecover";
    public const long MaxBytes = 8L << 20;

    private static string PathOf(string dir, string ext) => Path.Combine(dir, FileStem + ext);

    /// <summary>The picture's file and type, or null when there is none.</summary>
    public static (string, string)? Find(string dir)
    {
        foreach (var (type, ext) in BrandingStore.LogoTypes)
            if (File.Exists(PathOf(dir, ext))) return (PathOf(dir, ext), type);
        return null;
    }

    /// <summary>Stores the picture from a request body; null when saved, otherwise why not.</summary>
    public static async Task<string?> SaveAsync(string dir, string? contentType, Stream body, CancellationToken ct)
    {
        var type = (contentType ?? "").Split(';')[0].Trim().ToLowerInvariant();
        using var received = new MemoryStream();
        var chunk = new byte[80 * 1024];
        int read;
        while ((read = await body.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            if (received.Length + read > MaxBytes) return "the picture must be 8 MB or smaller";
            received.Write(chunk, 0, read);
        }
        var data = received.ToArray();
        if (data.Length == 0) return "the picture is empty";
        var ext = BrandingStore.Sniff(data);
        if (ext is null) return "the picture must be a PNG, JPEG or SVG";
        var claimed = BrandingStore.LogoTypes.FirstOrDefault(t => t.Type == type).Ext;
        if (claimed is not null && claimed != ext) return "that file is not the picture its type says (PNG, JPEG or SVG)";
        Directory.CreateDirectory(dir);
        var tmp = PathOf(dir, ext) + ".new";
        await File.WriteAllBytesAsync(tmp, data, ct).ConfigureAwait(false);
        Remove(dir);
        File.Move(tmp, PathOf(dir, ext), true);
        return null;
    }

    public static void Remove(string dir)
    {
        foreach (var (_, ext) in BrandingStore.LogoTypes)
            if (File.Exists(PathOf(dir, ext))) File.Delete(PathOf(dir, ext));
    }
}
