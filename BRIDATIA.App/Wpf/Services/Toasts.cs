using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BRIDATIA.App.Services;

public enum ToastKind
{
    Info,
    Success,
    Warning
}

public sealed class Toast : ObservableObject
{
    public required string Title { get; init; }
    public string? Body { get; init; }
    public ToastKind Kind { get; init; }

    public string Glyph => Kind switch
    {
        ToastKind.Success => "\uE73E",
        ToastKind.Warning => "\uE7BA",
        _ => "\uE946"
    };
}

/// <summary>
/// Lightweight in-app notifications: a stack, newest first, each auto-dismissed after five seconds.
/// </summary>
public sealed class Toasts
{
    public ObservableCollection<Toast> Items { get; } = new();

    public void Show(string title, string? body = null, ToastKind kind = ToastKind.Info)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // The ObservableCollection is bound to the UI, so callers on other threads are re-entered
        // on the dispatcher thread.
        if (dispatcher is { } && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => Show(title, body, kind));
            return;
        }

        var toast = new Toast { Title = title, Body = body, Kind = kind };
        // Inserted at index 0 to keep the newest toast on top.
        Items.Insert(0, toast);

        // A DispatcherTimer ticks on the UI thread, so removing from Items here needs no
        // marshalling.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        timer.Tick += (_, _) =>
        {
            // Stopped on the first tick so each toast is removed once and the timer is released.
            timer.Stop();
            // The toast may already be gone through Dismiss; Remove then does nothing.
            Items.Remove(toast);
        };
        timer.Start();
    }

    public void Dismiss(Toast toast) => Items.Remove(toast);
}
