using Avalonia.Controls;

namespace BRIDATIA.App.Desktop.Views;

/// <summary>
/// The network hub: greeting and the latest articles across all games (HubViewModel).
/// </summary>
public partial class HubView : UserControl
{
    public HubView() => InitializeComponent();
}
