using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace ASE;

// Invitation links handed from a second launch of ASE ("ase <link>") to the one already running,
// over a Unix domain socket in ASE's config folder.
public partial class MainWindow : Window
{
    private static string LinksSocketPath => Path.Combine(Config.ConfigDir, "links.sock");

    private Socket? _linksListener;

    /// <summary>Take links from later launches: each opens the join step here, filled in.</summary>
    public void ListenForInvitationLinks()
    {
        if (_linksListener != null)
            return;
        try
        {
            // A socket file left by an ASE that ended: the launch that checked for a running one found nobody.
            Directory.CreateDirectory(Config.ConfigDir);
            File.Delete(LinksSocketPath);
            var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(LinksSocketPath));
            listener.Listen(4);
            _linksListener = listener;
            _ = AcceptLinks(listener);
        }
        catch (Exception e) when (e is SocketException or IOException or UnauthorizedAccessException)
        {
            ColoredConsole.WriteLine("Online play: invitation links from other launches cannot be taken: " + e.Message,
                Config.ConfigOptions.DebugModes.Quiet);
        }
    }

    private async Task AcceptLinks(Socket listener)
    {
        while (true)
        {
            using var client = await listener.AcceptAsync().ConfigureAwait(false);
            try
            {
                using var stream = new NetworkStream(client);
                var link = await new StreamReader(stream, Encoding.UTF8).ReadToEndAsync().ConfigureAwait(false);
                stream.WriteByte(1);   // taken
                Dispatcher.UIThread.Post(() => OpenJoinLink(link.Trim()));
            }
            catch (Exception e) when (e is IOException or SocketException)
            {
            }
        }
    }

    private void OpenJoinLink(string link)
    {
        var lifetime = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        var window = lifetime?.Windows.OfType<NetplayWindow>().FirstOrDefault();
        if (window == null)
        {
            window = new NetplayWindow(NetplayWindow.Modes.Join);
            window.Show(this);
        }
        window.ShowJoinLink(link);
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
    }

    /// <summary>Give a link to an ASE already running; true when one took it.</summary>
    public static bool HandOffInvitationLink(string link)
    {
        try
        {
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            socket.Connect(new UnixDomainSocketEndPoint(LinksSocketPath));
            socket.ReceiveTimeout = 3000;
            socket.Send(Encoding.UTF8.GetBytes(link));
            socket.Shutdown(SocketShutdown.Send);
            var taken = new byte[1];
            return socket.Receive(taken) == 1;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
