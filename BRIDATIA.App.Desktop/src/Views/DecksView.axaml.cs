/*
 * Avalonia user control whose constructor only loads its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BRIDATIA.App.Desktop.Views;

public partial class DecksView : UserControl
{
    public DecksView()
    {
        // Builds the visual tree from the paired XAML; without it the control renders empty.
        InitializeComponent();
    }
}
