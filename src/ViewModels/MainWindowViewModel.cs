/*
 * Backs the main window and owns the FD2 client, a polling hub created on first connect, and 64
 * position tiles whose states come from the hub's status string. Commands start FD2 or the config
 * tool through two process services, using a path stored in settings or picked by the user, and
 * connect or disconnect the client. Connecting is refused unless fd2Svc reports FD2 running. The
 * first successful connect wires the hub's status event to ApplyStatusString before polling
 * starts.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia.Controls;
using FD2GUI.Models;
using FD2GUI.Services;

namespace FD2GUI.ViewModels;

public sealed class MainWindowViewModel : INotifyPropertyChanged
{
    private readonly Fd2Client client;
    private Fd2PollingHub? hub;
    private readonly ObservableCollection<PositionTileViewModel> tiles;
    private readonly SettingsService settings;
    private readonly FdsProcessService fd2Svc;
    private readonly FdsProcessService cfgSvc;
    /// <summary>
    /// Lets only one ConnectAsync run at a time; it is taken without waiting.
    /// </summary>
    private readonly SemaphoreSlim connectGate = new(1, 1);

    private string ip = "127.0.0.1";
    private string port = "9100";
    private string statusText = "Disconnected";

    public MainWindowViewModel()
    {
        client = new Fd2Client();
        tiles = new ObservableCollection<PositionTileViewModel>();
        // The tile at index i has number i + 1 and is driven by character i of the status string.
        for (int i = 1; i <= 64; i++)
            tiles.Add(new PositionTileViewModel(i));

        settings = new SettingsService();
        fd2Svc = new FdsProcessService();
        cfgSvc = new FdsProcessService();

        // The FD2 and config tool commands need the window as their parameter so that they can
        // show a file picker; the others ignore it.
        ConnectCommand = new RelayCommand(async _ => await ConnectAsync(CancellationToken.None));
        DisconnectCommand = new RelayCommand(_ => Disconnect());
        StartFd2Command = new RelayCommand(async o => await StartFd2Async(o));
        StopFd2Command = new RelayCommand(_ => StopFd2());
        OpenConfigToolCommand = new RelayCommand(async o => await OpenConfigToolAsync(o));
    }

    public ObservableCollection<PositionTileViewModel> Tiles => tiles;
    public Fd2PollingHub? Hub => hub;
    public Fd2Client Client => client;

    public string Ip
    {
        get => ip;
        set
        {
            if (ip != value)
            {
                ip = value;
                OnPropertyChanged();
            }
        }
    }

    public string Port
    {
        get => port;
        set
        {
            if (port != value)
            {
                port = value;
                OnPropertyChanged();
            }
        }
    }

    public string StatusText
    {
        get => statusText;
        private set
        {
            if (statusText != value)
            {
                statusText = value;
                OnPropertyChanged();
            }
        }
    }

    public ICommand ConnectCommand { get; }
    public ICommand DisconnectCommand { get; }
    public ICommand StartFd2Command { get; }
    public ICommand StopFd2Command { get; }
    public ICommand OpenConfigToolCommand { get; }

    public async Task ConnectAsync(CancellationToken ct)
    {
        // Wait(0) takes the gate only when it is free, so a second click during a connect reports
        // a message and returns instead of queuing.
        if (!connectGate.Wait(0))
        {
            StatusText = "Connection already in progress.";
            return;
        }

        try
        {
            if (!fd2Svc.IsRunning())
            {
                StatusText = "FD2 needs to be running before connecting.";
                return;
            }

            // NumberStyles.None rejects signs and whitespace, so "9100" gives 9100, while "0",
            // "-1" and "70000" are refused.
            if (!int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out int p) || p < 1 || p > 65535)
            {
                StatusText = "Enter a valid FD2 port.";
                return;
            }

            StatusText = "Connecting to FD2...";
            await client.ConnectAsync(ip, p, ct);
            StatusText = "Connected";

            // The hub and its subscription are created once and reused on later connects, so
            // ApplyStatusString is never subscribed twice.
            if (hub == null)
            {
                hub = new Fd2PollingHub(client);
                hub.PositionStatusStringUpdated += ApplyStatusString;
            }

            hub.Start();
        }
        catch (OperationCanceledException)
        {
            // Each failure path calls client.Disconnect, so no earlier connection stays open after
            // a failed attempt.
            client.Disconnect();
            StatusText = "Connection canceled.";
        }
        catch (System.Net.Sockets.SocketException)
        {
            client.Disconnect();
            StatusText = "FD2 is starting or not accepting connections yet. Wait a moment and try again.";
        }
        catch (Exception ex)
        {
            client.Disconnect();
            StatusText = "Unable to connect to FD2: " + ex.Message;
        }
        finally
        {
            connectGate.Release();
        }
    }

    public void Disconnect()
    {
        // The client is disconnected here only when a hub exists, that is, after at least one
        // successful connect.
        if (hub != null)
        {
            hub.Stop();
            client.Disconnect();
        }

        StatusText = "Disconnected";
    }

    public async Task StartFd2Async(object? parameter)
    {
        if (parameter is not Window window)
        {
            StatusText = "No window for picker";
            return;
        }

        // A saved path is used as it is; only an empty one opens the picker, and the picked path
        // is stored and saved for next time.
        string path = settings.Current.Fd2Path;
        if (string.IsNullOrWhiteSpace(path))
        {
            StatusText = "Select FD2 path first.";
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            path = await ExecutablePicker.PickExecutableAsync(window.StorageProvider, "Select FD2 executable or .app");
            if (string.IsNullOrWhiteSpace(path))
            {
                StatusText = "FD2 path not set";
                return;
            }

            settings.Current.Fd2Path = path;
            settings.Save();
        }

        var ok = await fd2Svc.StartIfNeededAsync(path, true, CancellationToken.None);
        StatusText = ok ? "FD2 running" : "FD2 failed: " + fd2Svc.LastError;
    }

    public void StopFd2()
    {
        fd2Svc.StopAll();
        StatusText = "FD2 stopped";
    }

    public async Task OpenConfigToolAsync(object? parameter)
    {
        if (parameter is not Window window)
        {
            StatusText = "No window for picker";
            return;
        }

        // Same pattern as StartFd2Async: the saved config tool path is used, and only an empty one
        // leads to the picker and a save.
        string path = settings.Current.ConfigToolPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            path = await ExecutablePicker.PickExecutableAsync(window.StorageProvider, "Select Config Tool executable or .app");
            if (string.IsNullOrWhiteSpace(path))
            {
                StatusText = "Config Tool path not set";
                return;
            }

            settings.Current.ConfigToolPath = path;
            settings.Save();
        }

        var ok = await cfgSvc.StartIfNeededAsync(path, true, CancellationToken.None);
        StatusText = ok ? "Config Tool running" : "Config Tool failed to start";
    }

    private void ApplyStatusString(string? s)
    {
        for (int i = 0; i < tiles.Count; i++)
        {
            PositionTileViewModel tile = tiles[i];
            // A missing character counts as '6', which hides the tile. With s = "1260", tile 1 is
            // Idle, tile 2 Dispensing, tile 3 hidden, tile 4 LoggedOff and tiles 5 to 64 hidden.
            // The empty string Stop posts hides every tile.
            char raw = s != null && s.Length > i ? s[i] : '6';

            if (raw == '6')
            {
                tile.Visible = false;
                tile.State = PositionState.Hidden;
                continue;
            }

            tile.Visible = true;
            // Codes without a case here, such as '4' or '7', leave the tile visible but in the
            // Hidden state.
            tile.State = raw switch
            {
                '0' => PositionState.LoggedOff,
                '1' => PositionState.Idle,
                '2' => PositionState.Dispensing,
                '3' => PositionState.EndOfTxn,
                '5' => PositionState.Calling,
                '8' => PositionState.Stopped,
                '9' => PositionState.Authorized,
                _ => PositionState.Hidden
            };
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
