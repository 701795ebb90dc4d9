/*
 * Window for one position's details; whoever opens it sets its data context.
 */
using Avalonia.Controls;

namespace FD2GUI.Views;

public partial class PositionInfoWindow : Window
{
    public PositionInfoWindow()
    {
        InitializeComponent();
    }
}
