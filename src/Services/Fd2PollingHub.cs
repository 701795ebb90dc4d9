/*
 * Polls FD2 on a background task and raises two events on the UI thread with the results. Each
 * cycle asks for the aggregate position status, then for details of every watched position, then
 * waits a second. Viewers register positions with WatchPosition, which may run on another thread
 * while the loop is going. Stop cancels the loop and posts empty values through both events so
 * listeners can clear their display.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace FD2GUI.Services;

public sealed class Fd2PollingHub
{
    private readonly Fd2Client client;
    private CancellationTokenSource? cts;
    private volatile bool running;

    public event Action<string>? PositionStatusStringUpdated;
    public event Action<int, string[]>? PositionDetailsUpdated;

    /// <summary>
    /// Guarded by watchLock, since WatchPosition and the polling loop run on different threads.
    /// </summary>
    private readonly HashSet<int> watchedPositions = new();
    private readonly object watchLock = new();

    public Fd2PollingHub(Fd2Client client)
    {
        if (client == null) throw new ArgumentNullException(nameof(client));
        this.client = client;
    }

    public void WatchPosition(int position, bool enable)
    {
        lock (watchLock)
        {
            if (enable) watchedPositions.Add(position);
            else watchedPositions.Remove(position);
        }
    }

    public void Start()
    {
        // A second Start while running is ignored, so only one loop polls the shared client.
        if (running) return;
        running = true;

        cts = new CancellationTokenSource();
        var ct = cts.Token;

        Task.Run(async () =>
        {
            // Give the socket a moment to come up after connecting
            await Task.Delay(120, ct).ConfigureAwait(false);

            while (!ct.IsCancellationRequested)
            {
                // 1) Aggregate status
                var raw = await client.SendAsync("GETPOSITIONSTATUS", ct).ConfigureAwait(false);
                // Null means the send failed or the client is reconnecting, so nothing is raised;
                // an empty reply is still passed on.
                if (raw != null)
                {
                    var handler = PositionStatusStringUpdated;
                    if (handler != null)
                    {
                        await Dispatcher.UIThread.InvokeAsync(() => handler(raw));
                    }
                }

                // 2) Position details for watched positions
                int[] positions;
                // Copied under the lock so that positions added or removed mid-cycle do not
                // disturb the loop; such changes take effect on the next cycle.
                lock (watchLock)
                {
                    positions = new int[watchedPositions.Count];
                    watchedPositions.CopyTo(positions);
                }

                for (int i = 0; i < positions.Length && !ct.IsCancellationRequested; i++)
                {
                    int pos = positions[i];
                    var detail = await client.SendAsync(
                        "GETSINGELPOSITIONSTATUS|" + pos.ToString(), ct)
                        .ConfigureAwait(false);

                    if (detail != null)
                    {
                        string[] fields = detail.Split('|');
                        var handler = PositionDetailsUpdated;
                        if (handler != null)
                        {
                            await Dispatcher.UIThread.InvokeAsync(() => handler(pos, fields));
                        }
                    }

                    // With two watched positions and every send waiting its full 200 ms, one cycle
                    // takes about 200 + 2 × (200 + 40) + 1000 = 1680 ms.
                    await Task.Delay(40, ct).ConfigureAwait(false);
                }

                // 3) Cycle delay - don't flood the UI
                await Task.Delay(1000, ct).ConfigureAwait(false);
            }
        }, ct);
    }

    public void Stop()
    {
        if (!running) return;
        running = false;

        try { cts?.Cancel(); } catch { /* ignore */ }
        try { cts?.Dispose(); } catch { /* ignore */ }
        cts = null;

        // Snapshot watched positions while holding the lock
        int[] positions;
        lock (watchLock)
        {
            positions = new int[watchedPositions.Count];
            watchedPositions.CopyTo(positions);
        }

        var statusHandler = PositionStatusStringUpdated;
        var detailHandler = PositionDetailsUpdated;

        // Handlers and positions are copied before posting because the post runs later. The empty
        // status string and empty field arrays tell listeners to reset.
        Dispatcher.UIThread.Post(() =>
        {
            statusHandler?.Invoke(string.Empty); // clear summary
            for (int i = 0; i < positions.Length; i++)
                detailHandler?.Invoke(positions[i], new string[0]); // clear details
        });
    }
}
