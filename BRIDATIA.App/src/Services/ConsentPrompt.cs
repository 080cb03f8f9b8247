namespace BRIDATIA.App.Services;

/// Everything a consent dialog needs.
public sealed record ConsentRequest
{
    public required string Title { get; init; }
    public required string Message { get; init; }
    public string? DetailsHeading { get; init; }
    /// <summary>
    /// Both lists default to empty, so callers get an empty list rather than null unless one is set
    /// explicitly.
    /// </summary>
    public IReadOnlyList<string> Details { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// Extra one-liner under the details.
    public string? Footnote { get; init; }

    /// <summary>
    /// Button labels used when the caller sets none.
    /// </summary>
    public string ConfirmText { get; init; } = "Allow";
    public string CancelText { get; init; } = "Not now";

    /// Optional opt-in CheckBox label.
    public string? CheckboxText { get; init; }

    /// Default state of the CheckBox. Defaults to false.
    public bool CheckboxChecked { get; init; }
}

/// Result of asking for a confirm.
/// `Confirmed` is true when the user chose the positive answer.
/// `CheckboxChecked` is what the opt-in CheckBox said, and only
/// meaningful when the dialog was shown with a checkbox.
public sealed record ConsentAnswer(bool Confirmed, bool CheckboxChecked)
{
    /// <summary>
    /// Both flags false, matching a declined prompt with the box unchecked.
    /// </summary>
    public static readonly ConsentAnswer No = new(false, false);
}
