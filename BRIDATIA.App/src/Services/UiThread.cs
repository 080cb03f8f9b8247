namespace BRIDATIA.App.Services;

using BRIDATIA.App.Platform;

/// <summary>
/// UI-thread marshalling for the view models. Everything that touches a UI-bound collection or a
/// <see cref="CommunityToolkit.Mvvm.ComponentModel.ObservableObject"/> has to happen on the UI
/// thread, and work that runs on the thread pool has its results marshalled back. The dispatcher
/// is the platform's <see cref="PlatformServices.Dispatcher"/>, asked at the time of the call.
/// </summary>
public static class UiThread
{
    /// <summary>Queues <paramref name="action"/> on the UI thread and returns immediately. Nothing
    /// it does is awaited; use this for fire-and-forget UI updates.</summary>
    public static void Post(Action action) => PlatformServices.Dispatcher.Post(action);

    /// <summary>Runs <paramref name="work"/> on the UI thread and returns its result. The task the
    /// caller awaits doesn't complete until the UI thread has finished.</summary>
    public static Task<T> InvokeAsync<T>(Func<T> work) => PlatformServices.Dispatcher.InvokeAsync(work);

    /// <summary>Runs <paramref name="work"/> on the UI thread and waits until it's done.</summary>
    public static Task InvokeAsync(Action work) => PlatformServices.Dispatcher.InvokeAsync(() => { work(); return true; });
}
