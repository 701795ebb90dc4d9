/*
 * Holds the detail fields of one position, filled from the polling hub's detail event. Attach
 * subscribes and asks the hub to watch this position, and Detach undoes both. Each update for this
 * position copies fields from the '|'-separated reply and raises change notifications for every
 * property at once. Values keep their last contents between updates.
 */
using System;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using FD2GUI.Services;

namespace FD2GUI.ViewModels;

public sealed class PositionInfoViewModel : INotifyPropertyChanged
{
    public int PositionNumber => position;
    public string SaleAmount { get; private set; }
    public string SaleVolume { get; private set; }
    public string SaleHose { get; private set; }
    public string SaleMOP { get; private set; }
    public string AuthorizedLimit { get; private set; }
    public string AuthorizedMOP { get; private set; }

    public bool LoggedOn { get; private set; }
    public bool Authorized { get; private set; }
    public bool OffHook { get; private set; }
    public bool Armed { get; private set; }
    public bool FuelFlowing { get; private set; }
    public bool DriveAway { get; private set; }
    public bool SaleReady { get; private set; }
    public bool Stopped { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    private readonly int position;
    private Fd2PollingHub? hub;

    public PositionInfoViewModel(int position)
    {
        this.position = position;
        SaleAmount = "";
        SaleVolume = "";
        SaleHose = "";
        SaleMOP = "";
        AuthorizedLimit = "";
        AuthorizedMOP = "Unknown";
    }

    public void Attach(Fd2PollingHub hub)
    {
        if (hub == null) throw new ArgumentNullException(nameof(hub));
        // Detaching first keeps the view model from being subscribed to, or watched by, two hubs.
        if (this.hub != null) Detach();

        this.hub = hub;
        this.hub.PositionDetailsUpdated += OnDetailsUpdated;
        this.hub.WatchPosition(position, true);
    }

    public void Detach()
    {
        // Once hub is null, further calls return at once.
        if (hub == null) return;
        hub.WatchPosition(position, false);
        hub.PositionDetailsUpdated -= OnDetailsUpdated;
        hub = null;
    }

    private void OnDetailsUpdated(int pos, string[] det)
    {
        // The event carries every watched position, so updates for other positions are skipped.
        if (pos != position) return;
        // Replies with fewer than 16 fields, including the empty arrays the hub sends on Stop, are
        // ignored and the previous values stay.
        if (det == null || det.Length < 16)
            return;

        SaleAmount = det[5];
        SaleVolume = det[6];
        SaleHose = det[1];
        SaleMOP = det[4];
        AuthorizedLimit = det[3];
        // Flags come from fields 7, 8, 9 and 11 to 15; sale data comes from fields 1 and 3 to 6.
        Armed = SafeFlag(det, 8);
        LoggedOn = SafeFlag(det, 7);
        OffHook = SafeFlag(det, 13);
        Authorized = SafeFlag(det, 9);
        FuelFlowing = SafeFlag(det, 12);
        DriveAway = SafeFlag(det, 11);
        SaleReady = SafeFlag(det, 14);
        Stopped = SafeFlag(det, 15);

        // Field 24 is read only when it exists, so a reply of 16 to 24 fields leaves AuthorizedMOP
        // unchanged; an empty field shows as Unknown.
        if (det.Length > 24)
        {
            string mop = det[24];
            if (string.IsNullOrEmpty(mop))
                mop = "Unknown";
            AuthorizedMOP = mop;
        }

        OnAllChanged();

    }

    private static bool SafeFlag(string[] arr, int idx)
    {
        // Only a field that parses to 1 is true; "0", "", "x" or an index past the end all give
        // false.
        try { return int.Parse(arr[idx]) == 1; }
        catch { return false; }
    }

    private void OnAllChanged()
    {
        OnPropertyChanged(nameof(SaleAmount));
        OnPropertyChanged(nameof(SaleVolume));
        OnPropertyChanged(nameof(SaleHose));
        OnPropertyChanged(nameof(SaleMOP));
        OnPropertyChanged(nameof(AuthorizedLimit));
        OnPropertyChanged(nameof(AuthorizedMOP));
        OnPropertyChanged(nameof(LoggedOn));
        OnPropertyChanged(nameof(Authorized));
        OnPropertyChanged(nameof(OffHook));
        OnPropertyChanged(nameof(Armed));
        OnPropertyChanged(nameof(FuelFlowing));
        OnPropertyChanged(nameof(DriveAway));
        OnPropertyChanged(nameof(SaleReady));
        OnPropertyChanged(nameof(Stopped));
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
