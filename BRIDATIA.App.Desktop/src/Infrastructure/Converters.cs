/*
 * Value converters that turn model values into the brushes, labels, booleans and bitmaps that
 * bindings display. Theme colors go through Brushes.Get, which reads the current application's
 * resources and returns gray when a key is absent. ClassToBrush and HexToBrush build brushes from
 * color strings instead, and AssetToBitmap shares one static cache across instances. Every
 * ConvertBack returns BindingOperations.DoNothing, so nothing flows back to the source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using BRIDATIA.Core.Models;

namespace BRIDATIA.App.Desktop.Infrastructure;

public sealed class OutcomeToBrush : IValueConverter
{
    /// <summary>
    /// Win and Loss get their own theme keys; Tie, any other enum value and a non-MatchOutcome
    /// input all share the muted key.
    /// </summary>
    public object? Convert(object? v, Type t, object? p, CultureInfo c) => v is MatchOutcome o
        ? Brushes.Get(o switch { MatchOutcome.Win => "Positive", MatchOutcome.Loss => "Negative", _ => "Text.Muted" })
        : Brushes.Get("Text.Muted");
    public object? ConvertBack(object? v, Type t, object? p, CultureInfo c) => BindingOperations.DoNothing;
}

public sealed class OutcomeToText : IValueConverter
{
    public object? Convert(object? v, Type t, object? p, CultureInfo c) => v is MatchOutcome o
        ? o switch { MatchOutcome.Win => "WIN", MatchOutcome.Loss => "LOSS", MatchOutcome.Tie => "TIE", _ => "—" }
        : "—";
    public object? ConvertBack(object? v, Type t, object? p, CultureInfo c) => BindingOperations.DoNothing;
}

public sealed class WinrateToBrush : IValueConverter
{
    public object? Convert(object? v, Type t, object? p, CultureInfo c)
    {
        // Only a boxed double is read; null, an int or anything else counts as 0 and lands in
        // Negative. Bands: 0.55 and up is Positive, 0.45 up to 0.55 is Warning, so 0.5 gives
        // Warning and 0.44 gives Negative.
        var w = v is double d ? d : 0;
        return w >= 0.55 ? Brushes.Get("Positive") : w >= 0.45 ? Brushes.Get("Warning") : Brushes.Get("Negative");
    }
    public object? ConvertBack(object? v, Type t, object? p, CultureInfo c) => BindingOperations.DoNothing;
}

public sealed class ClassToBrush : IValueConverter
{
    static readonly Dictionary<string, string> Hex = new()
    {
        ["deathknight"] = "#6AB0C9", ["demonhunter"] = "#3E8C36", ["druid"] = "#7A5A36", ["hunter"] = "#4A8A3B",
        ["mage"] = "#3F9BD8", ["paladin"] = "#E5C64A", ["priest"] = "#C9CDD2", ["rogue"] = "#9AA4AE",
        ["shaman"] = "#3D6BB0", ["warlock"] = "#7B54B0", ["warrior"] = "#C0492F",
    };
    /// <summary>
    /// Lookup uses the value's ToString and is case-sensitive, so only the exact lowercase keys
    /// match; null and unknown keys get the fixed fallback color, and every call builds a new
    /// brush.
    /// </summary>
    public object? Convert(object? v, Type t, object? p, CultureInfo c) =>
        new SolidColorBrush(Color.Parse(Hex.TryGetValue(v?.ToString() ?? "", out var h) ? h : "#5C6779"));
    public object? ConvertBack(object? v, Type t, object? p, CultureInfo c) => BindingOperations.DoNothing;
}

public sealed class HexToBrush : IValueConverter
{
    public object? Convert(object? v, Type t, object? p, CultureInfo c) =>
        Color.TryParse(v?.ToString(), out var color) ? new SolidColorBrush(color) : Brushes.Get("Accent");
    public object? ConvertBack(object? v, Type t, object? p, CultureInfo c) => BindingOperations.DoNothing;
}

public sealed class PresenceToBrush : IValueConverter
{
    public object? Convert(object? v, Type t, object? p, CultureInfo c) => v is GamePresence g
        ? Brushes.Get(g switch { GamePresence.Running => "Positive", GamePresence.Installed => "Accent", _ => "Text.Muted" })
        : Brushes.Get("Text.Muted");
    public object? ConvertBack(object? v, Type t, object? p, CultureInfo c) => BindingOperations.DoNothing;
}

public sealed class RelativeTime : IValueConverter
{
    public object? Convert(object? v, Type t, object? p, CultureInfo c)
    {
        if (v is not DateTimeOffset d || d == default) return "";
        // Both sides are compared in UTC. A value 90 minutes old fails the minute test and gives
        // (int)1.5 hours, "1h ago"; a future timestamp has negative age and shows "just now"; ages
        // of 7 days or more show the local month and day in the thread's current culture.
        var age = DateTimeOffset.UtcNow - d.ToUniversalTime();
        return age.TotalSeconds < 60 ? "just now"
            : age.TotalMinutes < 60 ? $"{(int)age.TotalMinutes}m ago"
            : age.TotalHours < 24 ? $"{(int)age.TotalHours}h ago"
            : age.TotalDays < 7 ? $"{(int)age.TotalDays}d ago"
            : d.LocalDateTime.ToString("MMM d");
    }
    public object? ConvertBack(object? v, Type t, object? p, CultureInfo c) => BindingOperations.DoNothing;
}

public sealed class EqualsParam : IValueConverter
{
    /// <summary>
    /// Compares ToString forms ignoring case, so an enum value Stats matches the parameter "stats";
    /// two nulls compare equal and give true.
    /// </summary>
    public object? Convert(object? v, Type t, object? p, CultureInfo c) =>
        string.Equals(v?.ToString(), p?.ToString(), StringComparison.OrdinalIgnoreCase);
    public object? ConvertBack(object? v, Type t, object? p, CultureInfo c) => BindingOperations.DoNothing;
}

public sealed class FirstLetter : IValueConverter
{
    public object? Convert(object? v, Type t, object? p, CultureInfo c)
    {
        var s = v?.ToString();
        return string.IsNullOrEmpty(s) ? "?" : char.ToUpperInvariant(s[0]).ToString();
    }
    public object? ConvertBack(object? v, Type t, object? p, CultureInfo c) => BindingOperations.DoNothing;
}

// Cached per path, so every binding to the same asset shares one bitmap.
public sealed class AssetToBitmap : IValueConverter
{
    /// <summary>
    /// Keyed by the raw path string, so "/a.png" and "a.png" get separate entries even though they
    /// open the same URI.
    /// </summary>
    static readonly Dictionary<string, Bitmap?> Cache = new();
    public object? Convert(object? v, Type t, object? p, CultureInfo c)
    {
        if (v is not string path || path.Length == 0) return null;
        if (Cache.TryGetValue(path, out var hit)) return hit;
        Bitmap? bitmap = null;
        try
        {
            // The bitmap decodes the whole stream, so the stream is closed once it is built.
            using var stream = AssetLoader.Open(new Uri("avares://BRIDATIA.App.Desktop" + (path.StartsWith('/') ? path : "/" + path)));
            bitmap = new Bitmap(stream);
        }
        catch { }
        // A failed open or decode is stored too, as null, so a missing asset is not retried and
        // its bindings show no image.
        Cache[path] = bitmap;
        return bitmap;
    }
    public object? ConvertBack(object? v, Type t, object? p, CultureInfo c) => BindingOperations.DoNothing;
}

public sealed class IsPositive : IValueConverter
{
    /// <summary>
    /// Only a boxed int counts; zero, negatives, null and other numeric types give false.
    /// </summary>
    public object? Convert(object? v, Type t, object? p, CultureInfo c) => v is int i && i > 0;
    public object? ConvertBack(object? v, Type t, object? p, CultureInfo c) => BindingOperations.DoNothing;
}
