using CommunityToolkit.Mvvm.ComponentModel;

namespace BRIDATIA.App.ViewModels;

public abstract partial class PageViewModel : ObservableObject
{
    [ObservableProperty]
    private bool isLoading;

    /// <summary>Called when the page becomes visible.</summary>
    public virtual Task ActivateAsync() => Task.CompletedTask;

    /// <summary>Marks the page loading while <paramref name="work"/> runs.</summary>
    protected async Task RunAsync(Func<Task> work)
    {
        // Set before work starts so the indicator shows during its synchronous part too.
        IsLoading = true;
        try
        {
            await work();
        }
        finally
        {
            // Cleared even when work throws, so a failed task never leaves the page stuck busy;
            // the exception still reaches the caller.
            IsLoading = false;
        }
    }
}
