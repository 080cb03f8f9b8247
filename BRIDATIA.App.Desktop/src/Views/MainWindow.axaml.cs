/*
 * Avalonia main window that loads its markup-defined content and turns pointer presses on the
 * scrim into the view model's close-settings command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using BRIDATIA.App.ViewModels;

namespace BRIDATIA.App.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private void OnScrimPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses are ignored unless the DataContext is a MainViewModel.
        if (DataContext is MainViewModel vm)
        {
            vm.CloseSettingsCommand.Execute(null);
        }
    }
}
