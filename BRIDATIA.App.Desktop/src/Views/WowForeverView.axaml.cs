/*
 * Avalonia user control whose markup supplies all its content and behavior.
 */
using Avalonia.Controls;

namespace BRIDATIA.App.Desktop.Views;

public partial class WowForeverView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the paired XAML, so the control renders empty without it.
    /// </summary>
    public WowForeverView() => InitializeComponent();
}
