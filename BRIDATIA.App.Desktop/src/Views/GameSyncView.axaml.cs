using Avalonia.Controls;

namespace BRIDATIA.App.Desktop.Views;

/// <summary>
/// Home page of the data-contributor games (Marvel Snap, Pokemon TCG): GameSyncViewModel's sharing panel.
/// </summary>
public partial class GameSyncView : UserControl
{
    public GameSyncView() => InitializeComponent();
}
