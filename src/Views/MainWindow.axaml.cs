using Avalonia.Controls;
using Avalonia.Input;
using FD2GUI.ViewModels;

namespace FD2GUI.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows the tapped position's details, polled by the hub until the window closes. Nothing opens
    /// before the first connect, while there is no hub.
    /// </summary>
    private void OnTileTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel { Hub: { } hub } || sender is not Control { DataContext: PositionTileViewModel tile })
            return;

        var info = new PositionInfoViewModel(tile.PositionNumber);
        info.Attach(hub);
        var window = new PositionInfoWindow { DataContext = info };
        window.Closed += (_, _) => info.Detach();
        window.Show(this);
    }
}
