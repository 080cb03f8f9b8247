/*
 * Loads the settings control's XAML markup; no other logic lives here.
 */
using System.Windows.Controls;

namespace BRIDATIA.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}
