using System.Net;
using ASE.Netplay;

namespace ASE
{
    public partial class NetplayWindow
    {
        public enum Modes { Host, Join }

        enum Steps { Role, HostKind, GuestWay, HostSetup, HostLobby, GuestSetup, GuestLobby }

        /// <summary>A game found on the local network, and when it last answered.</summary>
        sealed class LanGame
        {
            public IPEndPoint Address;
            public HostFound Info;
            /// <summary>
            /// The value of Environment.TickCount64 in milliseconds when the game was last heard;
            /// OnPumped compares it with LanExpiryMs.
            /// </summary>
            public long SeenAt;
        }
    }
}
