using Avalonia.Controls;

namespace BRIDATIA.App.Desktop.Views;

/// <summary>
/// Home dashboard: greeting, presence, metrics, recent matches, top decks and the live feed.
/// </summary>
public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        // Loads the paired AXAML markup; without it the view stays empty.
        InitializeComponent();
    }
}
