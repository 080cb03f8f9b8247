/*
 * Code-behind for four WPF user controls, each of which only loads its XAML markup through
 * InitializeComponent and adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using BRIDATIA.App.Services;
using BRIDATIA.App.ViewModels;
using BRIDATIA.Data;

namespace BRIDATIA.App.Views;

public partial class HubView : UserControl
{
    public HubView() => InitializeComponent();
}

public partial class PacksView : UserControl
{
    public PacksView() => InitializeComponent();
}

public partial class MatchesView : UserControl
{
    public MatchesView() => InitializeComponent();
}

public partial class NewsView : UserControl
{
    public NewsView() => InitializeComponent();
}
