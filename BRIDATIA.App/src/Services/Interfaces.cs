using System.Threading.Tasks;

namespace BRIDATIA.App.Services;

public interface IOverlayController
{
    bool IsVisible { get; }
    void Toggle();
}

public interface IUserPrompts
{
    /// <summary>
    /// Callers go ahead only when the answer's Confirmed is true.
    /// </summary>
    Task<ConsentAnswer> ConfirmAsync(ConsentRequest request);

    /// <summary>Returns the chosen folder path, or null if the user cancelled.</summary>
    Task<string?> PickFolderAsync(string title);
}

/// <summary>
/// Success only follows a completed change.
/// </summary>
public enum ToastKind { Info, Success, Warning }
