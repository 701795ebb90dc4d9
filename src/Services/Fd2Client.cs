/*
 * Holds one TCP connection to FD2 and sends text requests over it one at a time. ConnectAsync
 * replaces the connection, and SendAsync writes a request and reads whatever reply has arrived
 * shortly after. A failed send raises the reconnecting flag, so later sends return null until
 * ConnectAsync or TryReconnectAsync clears it. Disconnect drops the stream and the client.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;

namespace FD2GUI.Services;

public sealed class Fd2Client
{
    private TcpClient? tcp;
    private NetworkStream? stream;
    /// <summary>
    /// Serializes sends so that one request's reply is not read by another request.
    /// </summary>
    private readonly SemaphoreSlim sendLock = new(1, 1);
    private readonly TimeSpan smallDelay = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Set by a failed send and cleared by every connect attempt; while it is set, SendAsync
    /// returns null without touching the stream.
    /// </summary>
    private volatile bool reconnecting;

    /// <summary>
    /// Set while TryReconnectAsync runs, apart from reconnecting so that a failed send does not
    /// block the reconnect meant to recover from it.
    /// </summary>
    private volatile bool reconnectRunning;

    public bool Connected => tcp != null && tcp.Connected;

    public async Task ConnectAsync(string ip, int port, CancellationToken ct)
    {
        TcpClient? newTcp = null;

        try
        {
            newTcp = new TcpClient();
            // ip must be a literal address; a host name makes Parse throw, and the catch below
            // then disposes the new client and rethrows.
            IPAddress address = IPAddress.Parse(ip);
            await newTcp.ConnectAsync(address, port, ct).ConfigureAwait(false);

            // close old pipe
            Disconnect();

            // configure to success
            tcp = newTcp;
            stream = newTcp.GetStream();

            // Cleared so the catch cannot dispose the client now in use. The old connection is
            // dropped only after the new one succeeded, so a failed connect leaves it in place.
            newTcp = null;
            reconnecting = false;
        }
        catch
        {
            newTcp?.Dispose();
            reconnecting = false;
            throw;
        }
    }

    /// <summary>
    /// Returns null when not connected, while reconnecting or on any error, and an empty string
    /// when no data arrived within 200 ms of writing. Otherwise it returns the UTF-8 text of a
    /// single read of up to 8096 bytes.
    /// </summary>
    public async Task<string?> SendAsync(string request, CancellationToken ct)
    {
        if (reconnecting || stream == null)
            return null;

        await sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            byte[] outBuf = Encoding.ASCII.GetBytes(request);
            await stream.WriteAsync(outBuf, 0, outBuf.Length, ct).ConfigureAwait(false);

            await Task.Delay(smallDelay, ct).ConfigureAwait(false);
            if (!stream.DataAvailable) return string.Empty;

            byte[] inBuf = new byte[8096];
            int read = await stream.ReadAsync(inBuf, 0, inBuf.Length, ct).ConfigureAwait(false);
            return Encoding.UTF8.GetString(inBuf, 0, read);
        }
        catch
        {
            reconnecting = true;
            return null;
        }
        finally
        {
            sendLock.Release();
        }
    }

    public async Task<bool> TryReconnectAsync(string ip, int port, CancellationToken ct)
    {
        // A reconnect requested while another is running returns false at once.
        if (reconnectRunning) return false;
        reconnectRunning = true;
        reconnecting = true;
        try
        {
            await ConnectAsync(ip, port, ct).ConfigureAwait(false);
            return true;
        }
        catch { return false; }
        finally { reconnecting = false; reconnectRunning = false; }
    }

    public void Disconnect()
    {
        try { stream?.Dispose(); } catch { /* ignore */ }
        try { tcp?.Close(); } catch { /* ignore */ }
        stream = null;
        tcp = null;
    }
}
