using BRIDATIA.App.Platform;

namespace BRIDATIA.App.Services;

/// <summary>Overlay controller for platforms without a game overlay window.</summary>
public sealed class NoOverlayController : IOverlayController
{
    public bool IsVisible => false;
    /// <summary>
    /// Deliberate no-op; IsVisible stays false whatever is called.
    /// </summary>
    public void Toggle() { }
}
