/*
 * Avalonia user control whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace BRIDATIA.App.Desktop.Views;

public partial class WowAddonsView : UserControl
{
    public WowAddonsView()
    {
        InitializeComponent();
    }
}
