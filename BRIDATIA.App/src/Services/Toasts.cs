using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BRIDATIA.App.Services;

/// <summary>In-app toast notifications. Show() marshals to the UI thread; toasts
/// self-dismiss after a few seconds.</summary>
public sealed partial class Toast : ObservableObject
{
    public required string Title { get; init; }
    public string? Body { get; init; }
    public ToastKind Kind { get; init; }

    /// <summary>Segoe Fluent Icons glyph for the kind.</summary>
    public string Glyph => Kind switch
    {
        ToastKind.Success => "\uE73E", // CheckMark
        ToastKind.Warning => "\uE7BA", // Warning
        _ => "\uE946",                 // Info
    };
}

public sealed class Toasts
{
    public ObservableCollection<Toast> Items { get; } = [];

    public void Show(string title, string? body = null, ToastKind kind = ToastKind.Info)
    {
        UiThread.Post(() =>
        {
            var toast = new Toast { Title = title, Body = body, Kind = kind };
            // Newest toast at the top.
            Items.Insert(0, toast);
            // The delay continuation runs on the thread pool, so the removal is posted back to the
            // UI thread. If the toast was already dismissed, Remove finds nothing.
            _ = Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(_ => UiThread.Post(() => Items.Remove(toast)),
                                                                 TaskScheduler.Default);
        });
    }

    /// <summary>
    /// Not marshalled, so call it on the UI thread.
    /// </summary>
    public void Dismiss(Toast toast) => Items.Remove(toast);
}
