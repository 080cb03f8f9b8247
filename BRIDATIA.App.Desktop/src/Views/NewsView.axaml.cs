using Avalonia.Controls;

namespace BRIDATIA.App.Desktop.Views;

/// <summary>
/// The selected game's news (NewsViewModel); each card opens the article.
/// </summary>
public partial class NewsView : UserControl
{
    public NewsView() => InitializeComponent();
}
