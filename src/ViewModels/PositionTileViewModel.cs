/*
 * Display state of one tile in the position grid: its number, whether it is shown, and a
 * PositionState from which its colours and pump icon are derived. Setting State picks the icon and
 * raises change notifications for the colour and icon properties, which have no setters of their
 * own.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using FD2GUI.Models;

namespace FD2GUI.ViewModels;

public sealed class PositionTileViewModel : INotifyPropertyChanged
{
    private readonly int positionNumber;
    private PositionState state;
    private bool visible;
    private IImage icon;

    // Cached once to avoid reloading on every state change
    private static readonly IImage IconOnHook = LoadAsset("Assets/pump.png");
    private static readonly IImage IconOffHook = LoadAsset("Assets/pump_offhook.png");
    private static readonly IImage IconFueling = LoadAsset("Assets/pump_fueling.png");

    const string AssemblyName = "FD2GUI";
    public event PropertyChangedEventHandler? PropertyChanged;

    public PositionTileViewModel(int position)
    {
        positionNumber = position;
        state = PositionState.Hidden;
        visible = false;
        // Matches the icon SelectIcon gives for Hidden, the initial state.
        icon = IconOnHook;
    }

    public int PositionNumber => positionNumber;

    public bool Visible
    {
        get => visible;
        set
        {
            if (visible != value)
            {
                visible = value;
                OnPropertyChanged();
            }
        }
    }

    public PositionState State
    {
        get => state;
        set
        {
            // Returns early on an unchanged state, so the hub's repeated status updates raise
            // nothing when nothing changed.
            if (state == value)
                return;

            state = value;
            icon = SelectIcon(state);

            OnPropertyChanged();
            OnPropertyChanged(nameof(Background));
            OnPropertyChanged(nameof(Foreground));
            OnPropertyChanged(nameof(Icon));
        }
    }

    public IBrush Background => PositionStateBrushes.For(state);
    public IBrush Foreground => PositionStateForegrounds.For(state);
    public IImage Icon => icon;

    /// <summary>
    /// Dispensing shows the fueling icon, Stopped, Calling and EndOfTxn show the off-hook one, and
    /// every other state shows the on-hook one.
    /// </summary>
    private static IImage SelectIcon(PositionState s) => s switch
    {
        PositionState.Dispensing => IconFueling,
        PositionState.Stopped or PositionState.Calling or PositionState.EndOfTxn => IconOffHook,
        _ => IconOnHook
    };

    private static IImage LoadAsset(string relativePath)
    {
        using var stream = AssetLoader.Open(new Uri($"avares://{AssemblyName}/{relativePath}"));
        return new Avalonia.Media.Imaging.Bitmap(stream);
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
