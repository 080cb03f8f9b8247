/*
 * Avalonia user control whose code only builds the layout defined in its markup.
 */
using Avalonia.Controls;

namespace BRIDATIA.App.Desktop.Views;

public partial class MatchesView : UserControl
{
    /// <summary>
    /// Calling InitializeComponent here creates the markup's controls before the view is shown.
    /// </summary>
    public MatchesView() => InitializeComponent();
}
