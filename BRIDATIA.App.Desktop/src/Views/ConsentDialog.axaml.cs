/*
 * Window that fills its texts, buttons and optional sections from a ConsentRequest and closes with
 * true on confirm or false on cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BRIDATIA.App.Services;

namespace BRIDATIA.App.Desktop.Views;

/// <summary>
/// Shared consent dialog driven by a <see cref="ConsentRequest"/>;
/// see ConsentDialog.axaml for the layout.
/// </summary>
public partial class ConsentDialog : Window
{
    /// <summary>
    /// IsChecked is a nullable bool, so an unset or indeterminate state counts as unchecked;
    /// callers can read this after the dialog closes.
    /// </summary>
    public bool CheckboxChecked => OptionCheckBox.IsChecked == true;

    public ConsentDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to the parameterless constructor runs InitializeComponent first, so the named
    /// controls exist before they are filled.
    /// </summary>
    public ConsentDialog(ConsentRequest request) : this()
    {
        TitleText.Text = request.Title;
        MessageText.Text = request.Message;
        ConfirmButton.Content = request.ConfirmText;
        CancelButton.Content = request.CancelText;

        // Each optional section stays hidden unless the request supplies content for it; a null
        // DetailsHeading falls back to "Details", shown in upper case.
        if (request.Details.Count > 0)
        {
            DetailsPanel.IsVisible = true;
            DetailsList.ItemsSource = request.Details;
            DetailsHeading.Text = (request.DetailsHeading ?? "Details").ToUpperInvariant();
        }

        if (request.Warnings.Count > 0)
        {
            WarningsList.IsVisible = true;
            WarningsList.ItemsSource = request.Warnings;
        }

        if (!string.IsNullOrEmpty(request.Footnote))
        {
            FootnoteText.IsVisible = true;
            FootnoteText.Text = request.Footnote;
        }

        if (!string.IsNullOrEmpty(request.CheckboxText))
        {
            OptionCheckBox.IsVisible = true;
            OptionCheckBox.Content = request.CheckboxText;
            OptionCheckBox.IsChecked = request.CheckboxChecked;
        }
    }

    /// <summary>
    /// The bool passed to Close becomes the dialog result.
    /// </summary>
    private void Confirm(object? sender, RoutedEventArgs e) => Close(true);

    private void Cancel(object? sender, RoutedEventArgs e) => Close(false);
}
