/*
 * Drives MainWindowViewModel and Fd2Client against the fd2service program, whose answers come from
 * the file named by FD2_POSITIONS, so rewriting that file mid-test changes what later polls see.
 * Each test saves its own settings folder first, starts the server through the view model, and
 * stops it in finally so later tests begin without it. Polled results are awaited with
 * TestSetup.WaitUntil, since tiles and details update asynchronously.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using FD2GUI.Models;
using FD2GUI.Services;
using FD2GUI.ViewModels;
using Xunit;

namespace FD2GUI.Tests;

/// <summary>
/// Runs the main window's commands against the server stand-in, built beside the tests.
/// </summary>
public class Fd2ConnectionTests
{
    /// <summary>
    /// Expected in the test output folder; saved as the FD2 path in each test's settings.
    /// </summary>
    private static readonly string Fd2Service = Path.Combine(AppContext.BaseDirectory, "fd2service");

    [AvaloniaFact]
    public async Task StartConnectShowsThePositionsUntilDisconnectAndStop()
    {
        TestSetup.UseNewConfigFolder(Fd2Service);
        // The asserts below expect status 1 as Idle, 2 as Dispensing, 5 as Calling and 6 as a
        // hidden tile.
        string positions = TestSetup.UsePositions("1|1", "2|2", "6|3", "5|4");
        var vm = new MainWindowViewModel();
        var window = new Window();
        try
        {
            await vm.StartFd2Async(window);
            Assert.Equal("FD2 running", vm.StatusText);
            // A second start must not launch another server, which the single-process check next
            // confirms.
            await vm.StartFd2Async(window);
            Assert.Single(Process.GetProcessesByName("fd2service"));

            await vm.ConnectAsync(CancellationToken.None);
            Assert.Equal("Connected", vm.StatusText);
            // Tiles fill in only after the first poll, so this waits rather than asserting at
            // once.
            Assert.True(await TestSetup.WaitUntil(() => vm.Tiles[0].Visible));
            Assert.Equal(PositionState.Idle, vm.Tiles[0].State);
            Assert.Equal(PositionState.Dispensing, vm.Tiles[1].State);
            Assert.False(vm.Tiles[2].Visible);
            Assert.True(vm.Tiles[3].Visible);
            Assert.Equal(PositionState.Calling, vm.Tiles[3].State);
            // The status reply has only four characters, so every tile past the fourth stays
            // hidden.
            Assert.All(vm.Tiles.Skip(4), tile => Assert.False(tile.Visible));

            // The server rereads this file on each request, so changing position 1 to status 9
            // must show as Authorized on a later poll.
            File.WriteAllLines(positions, new[] { "9|1", "2|2", "6|3", "5|4" });
            Assert.True(await TestSetup.WaitUntil(() => vm.Tiles[0].State == PositionState.Authorized));

            vm.Disconnect();
            Assert.Equal("Disconnected", vm.StatusText);
            Assert.True(await TestSetup.WaitUntil(() => vm.Tiles.All(tile => !tile.Visible)));

            vm.StopFd2();
            Assert.Equal("FD2 stopped", vm.StatusText);
            Assert.Empty(Process.GetProcessesByName("fd2service"));
        }
        finally
        {
            // These run again even after a clean pass, so both calls must be harmless when already
            // disconnected or stopped.
            vm.Disconnect();
            vm.StopFd2();
        }
    }

    [AvaloniaFact]
    public async Task ConnectRefusesABadPortAClosedPortAndAStoppedServer()
    {
        TestSetup.UseNewConfigFolder(Fd2Service);
        TestSetup.UsePositions("1|1");
        var vm = new MainWindowViewModel();
        try
        {
            await vm.StartFd2Async(new Window());

            // A non-numeric port is rejected before any connection is tried.
            vm.Port = "abc";
            await vm.ConnectAsync(CancellationToken.None);
            Assert.Equal("Enter a valid FD2 port.", vm.StatusText);

            // Port 1 parses but nothing listens there, so connecting fails with the not-accepting
            // message.
            vm.Port = "1";
            await vm.ConnectAsync(CancellationToken.None);
            Assert.StartsWith("FD2 is starting or not accepting connections yet.", vm.StatusText);

            vm.StopFd2();
            vm.Port = "9100";
            await vm.ConnectAsync(CancellationToken.None);
            Assert.Equal("FD2 needs to be running before connecting.", vm.StatusText);
        }
        finally
        {
            vm.StopFd2();
        }
    }

    [AvaloniaFact]
    public async Task PositionDetailsComeFromTheServerAndAShortReplyKeepsThem()
    {
        TestSetup.UseNewConfigFolder(Fd2Service);
        // Position 2's detail reply is everything after the first bar; the asserts expect hose,
        // limit, payment method, amount and volume from its fields, followed by on/off flags.
        string positions = TestSetup.UsePositions(
            "1|1",
            "2|2|3|0|50.00|Card|12.34|7.890|1|1|1|0|0|1|1|0|1|0|0|0|0|0|0|0|0|");
        var vm = new MainWindowViewModel();
        try
        {
            await vm.StartFd2Async(new Window());
            await vm.ConnectAsync(CancellationToken.None);
            var info = new PositionInfoViewModel(2);
            info.Attach(vm.Hub!);

            Assert.True(await TestSetup.WaitUntil(() => info.SaleAmount == "12.34"));
            Assert.Equal("7.890", info.SaleVolume);
            Assert.Equal("3", info.SaleHose);
            Assert.Equal("Card", info.SaleMOP);
            Assert.Equal("50.00", info.AuthorizedLimit);
            Assert.Equal("Unknown", info.AuthorizedMOP);
            Assert.True(info.LoggedOn && info.Armed && info.Authorized && info.FuelFlowing && info.OffHook && info.Stopped);
            Assert.False(info.DriveAway || info.SaleReady);

            // A shorter reply with fewer fields, after which the earlier sale values are expected
            // to stay instead of being overwritten.
            File.WriteAllLines(positions, new[] { "1|1", "2|2|3|0|0.00|Card|0.00" });
            // Gives the polling time to read the shorter reply before checking the earlier values.
            await Task.Delay(2500);
            Assert.Equal("12.34", info.SaleAmount);
            info.Detach();
        }
        finally
        {
            vm.Disconnect();
            vm.StopFd2();
        }
    }

    [Fact]
    public async Task AClientWhoseSendFailedCanReconnect()
    {
        // Port 0 lets the system choose a free port; this listener never accepts, so nothing ever
        // answers a send.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var client = new Fd2Client();
        try
        {
            await client.ConnectAsync("127.0.0.1", port, CancellationToken.None);
            // The 50 ms token ends the unanswered send, and the client must return null rather
            // than throw.
            Assert.Null(await client.SendAsync("GETPOSITIONSTATUS", new CancellationTokenSource(50).Token));

            // Reconnecting must still work after that failed send.
            Assert.True(await client.TryReconnectAsync("127.0.0.1", port, CancellationToken.None));
            Assert.NotNull(await client.SendAsync("GETPOSITIONSTATUS", CancellationToken.None));
        }
        finally
        {
            client.Disconnect();
            listener.Stop();
        }
    }

    [AvaloniaFact]
    public async Task StartReportsAnExecutableThatIsGone()
    {
        // A path under the temp folder that is never created, so starting must report the missing
        // executable.
        TestSetup.UseNewConfigFolder(Path.Combine(Path.GetTempPath(), "gone", "fd2service"));
        var vm = new MainWindowViewModel();

        await vm.StartFd2Async(new Window());

        Assert.Equal("FD2 failed: Executable not found.", vm.StatusText);
    }
}
