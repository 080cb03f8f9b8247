using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BRIDATIA.App.Desktop.Views;

/// <summary>XAML code-behind for <see cref="SettingsView"/>.</summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// Loads the XAML layout; without this call the control renders empty.
    /// </summary>
    public SettingsView() => InitializeComponent();
}
