using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using BRIDATIA.Core.Models;

namespace BRIDATIA.App.Infrastructure;

public sealed class BoolToVis : IValueConverter
{
    public bool Invert { get; set; }
    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        var b = v is true;
        if (Invert) b = !b;
        return b ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) =>
        (v is Visibility vis && vis == Visibility.Visible) ^ Invert;
}

/// <summary>Null/empty → Collapsed (values with no signal stay out of the UI).</summary>
public sealed class NullToVis : IValueConverter
{
    public bool Invert { get; set; }
    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        // Only an empty string counts as empty; a whitespace string is shown.
        var has = v is not null && (v is not string s || s.Length > 0);
        if (Invert) has = !has;
        return has ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

/// <summary>True when value equals the converter parameter (as string) — for nav highlight / filter chips.</summary>
public sealed class EnumToBool : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c) =>
        v?.ToString() == p?.ToString();
    public object ConvertBack(object v, Type t, object p, CultureInfo c) =>
        v is true && p is not null ? Enum.Parse(t, p.ToString()!) : Binding.DoNothing;
}

/// <summary>Match outcome → semantic brush (win green / loss red / otherwise muted).</summary>
public sealed class OutcomeToBrush : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c) => v is MatchOutcome o ? o switch
    {
        MatchOutcome.Win => App.Brush("Positive"),
        MatchOutcome.Loss => App.Brush("Negative"),
        _ => App.Brush("Text.Muted")
    } : App.Brush("Text.Muted");
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

public sealed class OutcomeToText : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c) => v is MatchOutcome o ? o switch
    {
        MatchOutcome.Win => "WIN",
        MatchOutcome.Loss => "LOSS",
        MatchOutcome.Tie => "TIE",
        _ => "—"
    } : "—";
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

/// <summary>Win rate 0–1 → brush: ≥55% green, 45–55% amber, below 45% red.</summary>
public sealed class WinrateToBrush : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        // A non-double, including null or an int, is treated as 0 and gets the red brush.
        var wr = v is double d ? d : 0;
        // The thresholds include their lower bound: exactly 0.55 is green and exactly 0.45 is
        // amber.
        return wr >= 0.55 ? App.Brush("Positive") : wr >= 0.45 ? App.Brush("Warning") : App.Brush("Negative");
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

/// <summary>Class name → accent brush tinted per class color; grey when unknown.</summary>
public sealed class ClassToBrush : IValueConverter
{
    private static readonly Dictionary<string, Color> Colors = new()
    {
        ["deathknight"] = (Color)ColorConverter.ConvertFromString("#6AB0C9"),
        ["demonhunter"] = (Color)ColorConverter.ConvertFromString("#3E8C36"),
        ["druid"] = (Color)ColorConverter.ConvertFromString("#7A5A36"),
        ["hunter"] = (Color)ColorConverter.ConvertFromString("#4A8A3B"),
        ["mage"] = (Color)ColorConverter.ConvertFromString("#3F9BD8"),
        ["paladin"] = (Color)ColorConverter.ConvertFromString("#E5C64A"),
        ["priest"] = (Color)ColorConverter.ConvertFromString("#C9CDD2"),
        ["rogue"] = (Color)ColorConverter.ConvertFromString("#9AA4AE"),
        ["shaman"] = (Color)ColorConverter.ConvertFromString("#3D6BB0"),
        ["warlock"] = (Color)ColorConverter.ConvertFromString("#7B54B0"),
        ["warrior"] = (Color)ColorConverter.ConvertFromString("#C0492F")
    };
    /// <summary>
    /// The lookup is case-sensitive against lower-case keys, so "Mage" falls back to grey.
    /// </summary>
    public object Convert(object v, Type t, object p, CultureInfo c) =>
        new SolidColorBrush(Colors.TryGetValue(v?.ToString() ?? "", out var col)
            ? col : (Color)ColorConverter.ConvertFromString("#5C6779"));
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

/// <summary>Positive number → Visible.</summary>
public sealed class PositiveToVis : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c)
        => v is int i && i > 0 ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

/// <summary>Visible when the string equals the converter parameter, case-insensitively (overlay-kind switch).</summary>
public sealed class EqualsToVis : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c) =>
        string.Equals(v?.ToString(), p?.ToString(), StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

/// <summary>Inverts a bool binding.</summary>
public sealed class InverseBool : IValueConverter
{
    /// <summary>
    /// Null and any non-bool value give true.
    /// </summary>
    public object Convert(object v, Type t, object p, CultureInfo c) => v is not true;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => v is not true;
}

/// <summary>First letter of a name, upper-cased, as avatar initials; "?" when empty.</summary>
public sealed class FirstLetter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        var s = v?.ToString();
        // Only the first UTF-16 char is used.
        return string.IsNullOrEmpty(s) ? "?" : char.ToUpperInvariant(s[0]).ToString();
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

/// <summary>Hex string ("#RRGGBB") → SolidColorBrush; the accent brush when unparsable.</summary>
public sealed class HexToBrush : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        try
        {
            // A null value falls back to this hex; a non-null string that cannot be parsed goes to
            // the catch and gives the Accent brush.
            var hex = v?.ToString() ?? "#3FB6FF";
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
        catch { return App.Brush("Accent"); }
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

/// <summary>Maps tracker presence → semantic brush (3=green stable, 2=blue, 1=amber, otherwise muted).</summary>
public sealed class PresenceToBrush : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c) => v is GamePresence gp ? gp switch
    {
        GamePresence.InMatch => App.Brush("Positive"),
        GamePresence.Running => App.Brush("Accent"),
        GamePresence.Installed => App.Brush("Warning"),
        _ => App.Brush("Text.Muted")
    } : App.Brush("Text.Muted");
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

/// <summary>Relative time for match rows / toasts (just now, 5m ago, 2h ago, absolute after a week).</summary>
public sealed class RelativeTime : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        // The default DateTimeOffset means no time and shows as blank.
        if (v is not DateTimeOffset d || d == default) return "";
        var span = DateTimeOffset.UtcNow - d.ToUniversalTime();
        // A future time has a negative span, so it shows as "just now".
        if (span.TotalSeconds < 60) return "just now";
        // Casting to int truncates: 119 seconds shows "1m ago".
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes}m ago";
        if (span.TotalHours < 24) return $"{(int)span.TotalHours}h ago";
        if (span.TotalDays < 7) return $"{(int)span.TotalDays}d ago";
        return d.LocalDateTime.ToString("MMM d");
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}
