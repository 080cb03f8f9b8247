using Avalonia;
using Avalonia.Media;

namespace BRIDATIA.App.Desktop.Infrastructure;

/// <summary>
/// Converters need synchronous access to theme brushes; falls back to gray when a key is missing.
/// </summary>
public static class Brushes
{
    /// <summary>
    /// A key that resolves to something other than a brush also falls back, and each miss returns a
    /// new gray brush.
    /// </summary>
    public static IBrush Get(string key)
    {
        if (Application.Current is { } app
            && app.TryGetResource(key, null, out var resource)
            && resource is IBrush brush)
        {
            return brush;
        }
        return new SolidColorBrush(Colors.Gray);
    }
}
