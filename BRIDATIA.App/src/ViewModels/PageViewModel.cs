using CommunityToolkit.Mvvm.ComponentModel;

namespace BRIDATIA.App.ViewModels;

/// <summary>
/// Shared shape for the navigable pages: a loading flag and an <see cref="ActivateAsync"/> hook
/// the shell calls when the page becomes current, so every switch shows fresh data.
/// </summary>
public abstract partial class PageViewModel : ObservableObject
{
    [ObservableProperty] private bool _isLoading;

    /// <summary>Called by the shell each time this page is navigated to.</summary>
    public virtual Task ActivateAsync() => Task.CompletedTask;

    protected async Task RunAsync(Func<Task> work)
    {
        IsLoading = true;
        // The finally block clears the flag even when the work throws; the exception still reaches
        // the caller.
        try { await work(); }
        finally { IsLoading = false; }
    }
}
