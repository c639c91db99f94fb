/*
 * Saves the main form's normal-state rectangle and whether it was maximized to window.json in a
 * given folder, and reads it back on the next start. Load and Save swallow file errors, and Load
 * also swallows JSON errors, so a missing or broken file only means the window opens where it
 * would by default. ApplyTo then refuses placements that are too small or lie off every screen.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace Launcher;

/// <summary>The main window's last placement, kept as indented JSON in window.json.</summary>
internal sealed class WindowStore
{
    public const string FileName = "window.json";

    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool Maximized { get; set; }

    /// <summary>Null when there is no readable placement.</summary>
    public static WindowStore? Load(string folder)
    {
        try
        {
            return JsonSerializer.Deserialize(File.ReadAllText(Path.Combine(folder, FileName)), WindowPlacementJsonContext.Default.WindowPlacement);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static void Save(string folder, Form form)
    {
        // When the form is minimized or maximized, Bounds is not the size the user chose, so
        // RestoreBounds supplies the normal rectangle instead.
        Rectangle bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
        WindowStore store = new() { X = bounds.X, Y = bounds.Y, Width = bounds.Width, Height = bounds.Height, Maximized = form.WindowState == FormWindowState.Maximized };
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, FileName), JsonSerializer.Serialize(store, WindowPlacementJsonContext.Default.WindowPlacement));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Puts the form back where it was, if that place is still on a screen.</summary>
    public void ApplyTo(Form form)
    {
        Rectangle bounds = new(X, Y, Width, Height);
        // An 800x600 window saved at X=-3000 on a monitor that has since been unplugged misses
        // every working area, so the form keeps its default place.
        if (Width < 200 || Height < 150 || !Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(bounds)))
            return;
        form.StartPosition = FormStartPosition.Manual;
        // Bounds are set before the maximize, so restoring the window later returns it to the
        // saved rectangle.
        form.Bounds = bounds;
        if (Maximized)
            form.WindowState = FormWindowState.Maximized;
    }
}
