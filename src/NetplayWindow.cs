using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using static ASE.Config;
using ASE.Netplay;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ASE
{
    /// <summary>
    /// The Multiplayer menu, one step at a time: whether you host or join, how you connect,
    /// and then either the lobby or the wait while joining. Each step fills the whole panel;
    /// the band above shows where you are.
    /// </summary>
    public partial class NetplayWindow : Window
    {
        // How long a game found on the local network stays in the browser after we last heard it:
        // comfortably longer than any network package ever takes to arrive, but short enough
        // that a game that closed really does go away.
        const long LanExpiryMs = 4000;

        Steps _step;
        NetSession.HostKinds _hostKind;
        NetSession.GuestWays _guestWay;
        /// <summary>
        /// True while Go unchecks the cards, so OnCardChosen ignores those changes.
        /// </summary>
        bool _syncing;
        bool _inviting;
        bool _joining;
        /// <summary>
        /// Null until RefreshLinks first runs, so the expander's starting state is always set once.
        /// </summary>
        ConfigOptions.LinkChoices? _linksShownFor;
        bool _linksBusy;
        string _savedSettings;

        readonly Dictionary<string, LanGame> _games = new Dictionary<string, LanGame>();
        string _gamesSignature = "";
        string _playersSignature = "";
        readonly Dictionary<uint, TextBlock> _rttLabels = new Dictionary<uint, TextBlock>();

        public NetplayWindow() : this(null) { }

        public NetplayWindow(Modes? mode)
        {
            InitializeComponent();

            var options = ConfigOptions.RunninConfig;
            TextName.Text = options.NetplayPlayerName ?? "";
            TextPort.Text = options.NetplayPort.ToString(CultureInfo.InvariantCulture);
            TextAddress.Text = options.NetplayLastAddress ?? "";
            // Starts equal to the loaded settings, so closing without a change writes nothing.
            _savedSettings = SettingsKey();

            // Every handler added here is removed in OnClosed, together with WindowOpen.
            NetSession.EventReceived += OnNetEvent;
            NetSession.StateChanged += Refresh;
            NetSession.Pumped += OnPumped;
            NetSession.WindowOpen = true;

            ShowMode(mode);
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);

            // A window never grows past the panel it's resizable within: MaxHeight is what
            // makes the scroll on the step take the overflow. The work area is in device pixels.
            var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
            if (screen != null)
                MaxHeight = screen.WorkingArea.Height / screen.Scaling * 0.92;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            NetSession.EventReceived -= OnNetEvent;
            NetSession.StateChanged -= Refresh;
            NetSession.Pumped -= OnPumped;
            NetSession.WindowOpen = false;
            SaveSettings();

            // Closing the window while still choosing leaves whatever was being searched for:
            // a discovery listener or a signaling connection left running would hold a port
            // (or a server) for a window nobody is looking at. A role or a game keeps going;
            // the game window's menu is where those are ended.
            if (NetSession.Role == NetSession.Roles.Guest && NetSession.GuestState == NetSession.GuestStates.Searching)
                NetSession.Stop();
        }

        /// <summary>The step the window opens to: whatever's already happening, or the one asked for.</summary>
        public void ShowMode(Modes? mode)
        {
            // A session in progress always wins over the mode asked for.
            var session = SessionStep();
            if (session != null)
            {
                Go((Steps)session);
                return;
            }
            Go(mode == Modes.Host ? Steps.HostKind
                : mode == Modes.Join ? Steps.GuestWay
                : Steps.Role);
        }

        /// <summary>
        /// A link arrived (the application's own signal, or a second launch of the same file):
        /// the window goes to joining and fills the link in. Overrides whatever step it was
        /// showing, so a stale LAN search doesn't stay in the way, but not a session: an
        /// invitation can't pull somebody out of their own hosting or their game.
        /// </summary>
        public void ShowJoinLink(string link)
        {
            if (NetSession.Role == NetSession.Roles.Host)
            {
                ShowError("An invitation link arrived, but you are hosting a game: stop hosting to join somebody else's.");
                return;
            }
            if (NetSession.Role == NetSession.Roles.Guest && NetSession.GuestState != NetSession.GuestStates.Searching)
            {
                ShowError("An invitation link arrived, but you are already in a game: leave it to join another.");
                return;
            }
            // The stop has to come before Go: while the role is still guest, Go would take
            // _guestWay back from the session. An internet search already running is kept.
            if (NetSession.Role == NetSession.Roles.Guest && NetSession.GuestWay != NetSession.GuestWays.Internet)
                NetSession.Stop();
            _guestWay = NetSession.GuestWays.Internet;
            Go(Steps.GuestSetup);
            TextCode.Text = link;
            ButtonPrimary.Focus();
        }

        /// <summary>The step a session already in progress belongs on, or <c>null</c> when there's no session to resume.</summary>
        static Steps? SessionStep()
        {
            switch (NetSession.Role)
            {
                case NetSession.Roles.Host:
                    return Steps.HostLobby;
                case NetSession.Roles.Guest:
                    // A guest still searching has no lobby yet, so there is no step to resume.
                    return NetSession.GuestState != NetSession.GuestStates.Searching ? Steps.GuestLobby : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Moves to <paramref name="step"/>. Going back from the join setup while nothing is joined yet stops the search
        /// and forgets the games found; entering the join setup for the local network starts searching again.
        /// </summary>
        void Go(Steps step)
        {
            // The search stops only when going back; moving on to GuestLobby keeps it.
            if (_step == Steps.GuestSetup && (step == Steps.Role || step == Steps.GuestWay)
                && NetSession.Role == NetSession.Roles.Guest && NetSession.GuestState == NetSession.GuestStates.Searching)
            {
                NetSession.Stop();
                // Cleared so that a later search starts with an empty list.
                _games.Clear();
            }
            _step = step;
            HideError();
            if (step == Steps.HostLobby)
                _hostKind = NetSession.HostKind;
            if ((step == Steps.GuestSetup || step == Steps.GuestLobby) && NetSession.Role == NetSession.Roles.Guest)
                _guestWay = NetSession.GuestWay;

            // This comes after HideError so a failure stays on screen. Searching starts only when
            // no session is active, and the step changes even if it fails.
            if (step == Steps.GuestSetup && _guestWay == NetSession.GuestWays.LocalNetwork
                && !NetSession.Active && !NetSession.StartSearching(NetSession.GuestWays.LocalNetwork, out string searchError))
                ShowError(searchError);

            // Every card is unchecked so that a step shown again has none picked, and picking the
            // same card fires again.
            _syncing = true;
            foreach (var card in new[] { CardHost, CardJoin, CardTogetherLan, CardTogetherInternet, CardMidi, CardNullModem, CardFindLan, CardWithCode })
                card.IsChecked = false;
            _syncing = false;

            Refresh();
        }

        void OnCardChosen(object sender, RoutedEventArgs e)
        {
            // Only a card becoming checked counts; unchecking, and the changes made by Go, are
            // ignored.
            if (_syncing || sender is not RadioButton card || card.IsChecked != true)
                return;

            if (card == CardHost) Go(Steps.HostKind);
            else if (card == CardJoin) Go(Steps.GuestWay);
            else if (card == CardTogetherLan || card == CardTogetherInternet || card == CardMidi || card == CardNullModem)
            {
                _hostKind = card == CardTogetherLan ? NetSession.HostKinds.TogetherLocal
                    : card == CardTogetherInternet ? NetSession.HostKinds.TogetherInternet
                    : card == CardMidi ? NetSession.HostKinds.MidiCable
                    : NetSession.HostKinds.NullModem;
                Go(Steps.HostSetup);
            }
            else if (card == CardFindLan || card == CardWithCode)
            {
                _guestWay = card == CardFindLan ? NetSession.GuestWays.LocalNetwork : NetSession.GuestWays.Internet;
                Go(Steps.GuestSetup);
            }
        }

        void OnBackClick(object sender, RoutedEventArgs e)
        {
            // Other steps map to themselves; Back is hidden on them anyway.
            Go(_step switch
            {
                Steps.HostSetup => Steps.HostKind,
                Steps.GuestSetup => Steps.GuestWay,
                Steps.HostKind or Steps.GuestWay => Steps.Role,
                _ => _step
            });
        }

        void OnCloseClick(object sender, RoutedEventArgs e) => Close();

        void OnPrimaryClick(object sender, RoutedEventArgs e)
        {
            switch (_step)
            {
                case Steps.HostSetup:
                    StartHosting();
                    break;
                case Steps.GuestSetup:
                    if (_guestWay == NetSession.GuestWays.LocalNetwork)
                        JoinSelectedGame();
                    else
                        JoinWithCode();
                    break;
            }
        }

        /// <summary>Stops hosting (back to choosing how to host), or leaves or cancels the game being joined (back to the join setup).</summary>
        void OnStopClick(object sender, RoutedEventArgs e)
        {
            HideError();
            if (NetSession.Role == NetSession.Roles.Host)
            {
                NetSession.Stop();
                // Reset so the next lobby rebuilds its player list from scratch.
                _playersSignature = "";
                Go(Steps.HostKind);
            }
            else
            {
                NetSession.Leave();
                Go(Steps.GuestSetup);
            }
        }

        /// <summary>
        /// Redraws everything from the state. Any time the session auto-changed under us
        /// (the host stopped hosting, the local link dropped), the window follows it back to
        /// the step that's still possible, so it never waits on an answer nobody is giving.
        /// </summary>
        void Refresh()
        {
            // The session's own state always overrides the step shown.
            if (SessionStep() is Steps session)
            {
                if (session != _step) _step = session;
            }
            else if (_step == Steps.HostLobby && NetSession.Role != NetSession.Roles.Host)
                _step = Steps.HostKind;
            else if (_step == Steps.GuestLobby && SessionStep() == null)
                _step = Steps.GuestSetup;

            if (_step == Steps.HostLobby)
                _hostKind = NetSession.HostKind;

            var step = _step;
            bool setup = step == Steps.HostSetup;
            bool lobby = step == Steps.HostLobby;
            bool guestSetup = step == Steps.GuestSetup;
            bool guestLobby = step == Steps.GuestLobby;
            bool localWay = _guestWay == NetSession.GuestWays.LocalNetwork;
            // False for the kinds where IsCable holds; the Together card is then hidden.
            bool hosting = !IsCable(_hostKind);

            // Which question we're at.

            StepRole.IsVisible = step == Steps.Role;
            StepHostKind.IsVisible = step == Steps.HostKind;
            StepGuestWay.IsVisible = step == Steps.GuestWay;

            // The trail at the top.
            RefreshProgress(step);

            // Each step: the cards it needs. "You" holds the name, and the port and its hint
            // when hosting.
            CardYou.IsVisible = setup || guestSetup;
            PanelPortLabel.IsVisible = TextPort.IsVisible = setup;
            PanelSetupHint.IsVisible = setup;
            TextSetupHint.Text = SetupHint();

            CardInvite.IsVisible = lobby && _hostKind != NetSession.HostKinds.TogetherLocal;
            CardPlayers.IsVisible = lobby;
            CardTogether.IsVisible = lobby && hosting;
            ExpanderAddresses.IsVisible = lobby;
            TextAddresses.Text = lobby ? AddressList() : "";

            CardLan.IsVisible = guestSetup && localWay;
            CardCode.IsVisible = guestSetup && !localWay;
            ExpanderLinks.IsVisible = guestSetup && !localWay && LinkScheme.Supported;
            RefreshLinks();
            ExpanderAddress.IsVisible = guestSetup;

            CardGuest.IsVisible = guestLobby;

            TextSubtitle.Text = Subtitle();

            // Where you can go, and what the footer offers.
            ButtonBack.IsVisible = _step is Steps.HostKind or Steps.GuestWay or Steps.HostSetup or Steps.GuestSetup;
            ButtonStop.IsVisible = lobby || guestLobby;
            ButtonStop.Content = lobby ? "Stop hosting"
                : NetSession.GuestState == NetSession.GuestStates.Connected ? "Leave the game" : "Cancel";
            ButtonPrimary.IsVisible = setup || guestSetup;
            ButtonPrimary.Content = setup ? "Start hosting" : _joining ? "Joining…" : "Join";
            // On the local network, Join needs a picked game. With a code, it is disabled while a
            // join is under way.
            ButtonPrimary.IsEnabled = setup || (localWay ? ListGames.SelectedItem != null : !_joining);

            // The rest.
            TextNote.Text = Note();
            PanelNote.IsVisible = TextNote.Text.Length > 0;
            RefreshStatus();
            RefreshInvite();
            RefreshPlayers(true);
            RefreshShare();
            RefreshGames();
            RefreshGuest();
        }

        /// <summary>Marks the current step in the band at the top, and the ones before it as complete.</summary>
        void RefreshProgress(Steps step)
        {
            // Setup and lobby steps share the third position in the band.
            int current = step switch
            {
                Steps.Role => 0,
                Steps.HostKind or Steps.GuestWay => 1,
                _ => 2
            };

            // The second label depends on which branch, hosting or joining, the step belongs to.
            LabelStepChoice.Text = step is Steps.GuestWay or Steps.GuestSetup or Steps.GuestLobby
                ? "02  LOCATION" : "02  THE GAME";

            var labels = new[] { LabelStepRole, LabelStepChoice, LabelStepConnect };
            var bars = new[] { BarStepRole, BarStepChoice, BarStepConnect };
            for (int i = 0; i < labels.Length; i++)
            {
                SetStepClass(labels[i], "current", i == current);
                SetStepClass(labels[i], "complete", i < current);
                SetStepClass(bars[i], "current", i == current);
                SetStepClass(bars[i], "complete", i < current);
            }
        }
    }
}
