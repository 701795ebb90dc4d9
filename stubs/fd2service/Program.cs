// Stand-in for the FD2 forecourt server, so that FD2GUI can be run and tested without it; it commands
// no dispensers. It listens on 127.0.0.1, port 9100 unless FD2_PORT gives another, and answers each
// read as one request, with no line end, from a text file read afresh every time: the path in
// FD2_POSITIONS, else positions.txt beside this program. One line per position, from position 1 on:
// the status character, '|', then that position's detail reply.
using System.Net;
using System.Net.Sockets;
using System.Text;

const string SingleRequest = "GETSINGELPOSITIONSTATUS|";

int port = int.TryParse(Environment.GetEnvironmentVariable("FD2_PORT"), out int p) ? p : 9100;
string positionsFile = Environment.GetEnvironmentVariable("FD2_POSITIONS")
    ?? Path.Combine(AppContext.BaseDirectory, "positions.txt");

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"fd2service stand-in on 127.0.0.1:{port}, positions from {positionsFile}");

while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => ServeAsync(client));
}

async Task ServeAsync(TcpClient client)
{
    using (client)
    {
        try
        {
            NetworkStream stream = client.GetStream();
            byte[] buffer = new byte[8096];
            int read;
            while ((read = await stream.ReadAsync(buffer)) > 0)
            {
                string reply = Answer(Encoding.ASCII.GetString(buffer, 0, read));
                await stream.WriteAsync(Encoding.UTF8.GetBytes(reply));
            }
        }
        catch (IOException)
        {
            // The client went away.
        }
    }
}

string Answer(string request)
{
    string[] lines = File.ReadAllLines(positionsFile).Where(line => line.Length > 0).ToArray();

    if (request == "GETPOSITIONSTATUS")
        return string.Concat(lines.Select(line => line[0]));

    if (request.StartsWith(SingleRequest, StringComparison.Ordinal)
        && int.TryParse(request.AsSpan(SingleRequest.Length), out int position)
        && position >= 1 && position <= lines.Length)
    {
        string line = lines[position - 1];
        int bar = line.IndexOf('|');
        return bar < 0 ? string.Empty : line[(bar + 1)..];
    }

    return string.Empty;
}
