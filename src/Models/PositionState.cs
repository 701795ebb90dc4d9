/*
 * Defines the display states a position can be in and maps each state to a background brush and a
 * text brush for Avalonia. Both lookups are pure switches on the state value.
 */
using Avalonia.Media;

namespace FD2GUI.Models;

public enum PositionState
{
    LoggedOff,
    Idle,
    Dispensing,
    EndOfTxn,
    Calling,
    Stopped,
    Authorized,
    Hidden,
}

/// <summary>
/// Colour palette for <see cref="PositionState"/>.
/// </summary>
public static class PositionStateBrushes
{
    /// <summary>
    /// Builds a new brush on every call. Hidden, and any value not listed, falls through to
    /// Transparent.
    /// </summary>
    public static IBrush For(PositionState s) => s switch
    {
        PositionState.LoggedOff  => new SolidColorBrush(Color.FromRgb(0xff, 0xff, 0xc0)),
        PositionState.Idle       => new SolidColorBrush(Color.FromRgb(0xa3, 0xa1, 0xa1)),
        PositionState.Dispensing => new SolidColorBrush(Color.FromRgb(0xea, 0xaa, 0x00)),
        PositionState.EndOfTxn   => new SolidColorBrush(Color.FromRgb(0xf0, 0x52, 0x1d)),
        PositionState.Calling    => new SolidColorBrush(Color.FromRgb(0xff, 0xf8, 0x64)),
        PositionState.Stopped    => new SolidColorBrush(Color.FromRgb(0x84, 0x39, 0xc5)),
        PositionState.Authorized => new SolidColorBrush(Color.FromRgb(0x75, 0x91, 0xb0)),
        _                        => Brushes.Transparent,
    };
}

public static class PositionStateForegrounds
{
    /// <summary>
    /// Only LoggedOff gets a dark text brush, to stand out on its light background. Every other
    /// state, Hidden included, uses white.
    /// </summary>
    public static IBrush For(PositionState s) => s == PositionState.LoggedOff
        ? new SolidColorBrush(Color.FromRgb(0x11, 0x18, 0x27))
        : Brushes.White;
}
