/*
 * Loads the application's XAML, then, under a classic desktop lifetime, opens the main window
 * bound to a new main view model before finishing framework start-up.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using FD2GUI.ViewModels;
using FD2GUI.Views;

namespace FD2GUI;

public partial class App : Application
{
    public override void Initialize()
    {
        // Runs first so the styles and resources declared in App.axaml exist before any window is
        // built.
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow { DataContext = new MainWindowViewModel() };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
