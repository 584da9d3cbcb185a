/*
 * Builds the host and guest halves of the netplay window, turning the current step, host kind and
 * guest way into titles, hints and notes. It also rebuilds the host's player list, invitation
 * panel and "Play together" controls from NetSession and Lockstep state. Most refresh methods
 * first check _step and return or hide their part when it is not shown, so they can all run on
 * every state change. Handlers follow one order: clear the error, apply the settings, call
 * NetSession, then show any returned error and refresh. The async handlers set _inviting or
 * _joining before awaiting, so the interface shows progress and a second press is blocked or
 * disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using static ASE.Config;
using ASE.Netplay;

namespace ASE
{
    /// <summary>
    /// Play together: host a session or join one, on the network or over the Internet, sharing one
    /// machine or linking separate machines as with MIDI or null-modem cables.
    /// </summary>
    public partial class NetplayWindow : Window
    {
        /// <summary>
        /// Checks Contains first so the class is added only once; when disabled, the class is
        /// removed whether or not it was there.
        /// </summary>
        private static void SetStepClass(Control control, string name, bool enabled)
        {
            if (enabled && !control.Classes.Contains(name)) control.Classes.Add(name);
            else if (!enabled) control.Classes.Remove(name);
        }

        /// <summary>
        /// Host steps name the chosen host kind. Every other step falls to the last arm, where any
        /// guest way other than LocalNetwork reads as a game over the Internet.
        /// </summary>
        private string Subtitle() => _step switch
        {
            Steps.Role => "Choose how you want to connect with other players.",
            Steps.HostKind => "Choose the game mode and where your players are.",
            Steps.GuestWay => "Choose where to find the host's game.",
            Steps.HostSetup or Steps.HostLobby => "Host · " + KindName(_hostKind),
            _ => _guestWay == NetSession.GuestWays.LocalNetwork ? "Join · A game on your network"
                                                       : "Join · A game over the Internet",
        };

        /// <summary>
        /// The last arm covers MidiCable and any kind not listed above.
        /// </summary>
        private static string KindName(NetSession.HostKinds kind) => kind switch
        {
            NetSession.HostKinds.TogetherLocal => "Together, at home",
            NetSession.HostKinds.TogetherInternet => "Together, over the Internet",
            NetSession.HostKinds.NullModem => "Null-modem cable",
            _ => "MIDI cable",
        };

        /// <summary>True for the two cabled modes, of either direction.</summary>
        private static bool IsCable(NetSession.HostKinds kind)
            => kind is NetSession.HostKinds.MidiCable or NetSession.HostKinds.NullModem;

        /// <summary>
        /// The Internet hint names the web service's host only when NetSession.WebAddress is set.
        /// The last arm is the MIDI cable text.
        /// </summary>
        private string SetupHint() => _hostKind switch
        {
            NetSession.HostKinds.TogetherLocal =>
                "Players on your network will find this session automatically. Load the game, then press Play together when everyone has joined.",
            NetSession.HostKinds.TogetherInternet =>
                NetSession.WebAddress is { } web
                    ? $"ASE will create a private invitation via {web.Host}."
                    : "ASE will create an invitation code.",
            NetSession.HostKinds.NullModem =>
                "You and one other player each load the game on your own ST, as with a real cable between the serial ports. A player " +
                "on your network finds this session automatically; one on the Internet joins with a code.",
            _ =>
                "Each player loads the game on their own ST. Local players find this session automatically; " +
                "Internet players can join with a code.",
        };

        /// <summary>
        /// Only the two setup steps carry a privacy note; every other step gets an empty string.
        /// </summary>
        private string Note()
        {
            if (_step == Steps.HostSetup)
            {
                // The sentence about network permission is added only when running on Windows.
                return "Whoever joins sees your IP address." + (OperatingSystem.IsWindows()
                    ? " The first time you host, Windows asks whether ASE may use the network: allow it on private networks, or nobody will be able to join."
                    : "");
            }
            if (_step == Steps.GuestSetup)
                return "The host sees your IP address.";
            return "";
        }

        private void RefreshStatus()
        {
            // Status text shows only in the two lobby steps. A null status hides the pill and
            // blanks the text.
            string status = _step is Steps.HostLobby or Steps.GuestLobby ? NetSession.StatusText : null;
            PillStatus.IsVisible = status != null;
            TextStatus.Text = status ?? "";
        }

        /// <summary>
        /// The addresses players type to reach a host, one per line.
        /// </summary>
        private static string AddressList()
        {
            int port = NetSession.Port;
            var lines = new List<string>();
            foreach (var address in NetTransport.LocalAddresses())
            {
                // IPv6 addresses are listed only when NetSession.HasIPv6 is set. They go in
                // brackets so the port's colon stays apart from the address's own colons. Any
                // other address family is skipped.
                if (address.AddressFamily == AddressFamily.InterNetwork) lines.Add($"{address}:{port}");
                else if (NetSession.HasIPv6) lines.Add($"[{address}]:{port}   (IPv6)");
            }
            // With no usable address the list falls back to "Port N", so the player still learns
            // the port.
            return lines.Count > 0 ? string.Join(Environment.NewLine, lines) : $"Port {port}";
        }

        private void StartHosting()
        {
            HideError();
            // The || short-circuits: hosting starts only after the settings apply. The error comes
            // from whichever call failed.
            if (!ApplySettings(out string error) || !NetSession.StartHosting(_hostKind, out error))
            {
                ShowError(error);
                return;
            }
            // The lobby is shown before the invitation is requested, so the host sees the
            // "Asking…" state while it is being made.
            Go(Steps.HostLobby);
            // An Internet invitation is made here, on the spot, for the host to copy and send.
            if (_hostKind == NetSession.HostKinds.TogetherInternet) MakeInvitation();
        }

        /// <summary>
        /// The people around a host, rebuilt only when the list changes.
        /// </summary>
        private void RefreshPlayers(bool force = false)
        {
            // Outside the lobby the rows and the latency labels are dropped, and the signature is
            // reset, so a later visit rebuilds the list for any peers.
            if (_step != Steps.HostLobby)
            {
                PanelPlayers.Children.Clear();
                _rttLabels.Clear();
                _playersSignature = "";
                return;
            }

            // Disconnected peers are left out of both the list and its signature.
            var peers = NetSession.Peers.Where(p => p.State != PeerStates.Disconnected).ToList();
            // The signature is built from each peer's Id, state and code flag, for example
            // "3:Connected:False;4:AwaitingDecision:True". Any change in who is there, their
            // order, their state or how they joined gives a new string and triggers a rebuild.
            string signature = string.Join(";", peers.Select(p => $"{p.Id}:{p.State}:{p.WithCode}"));
            // force rebuilds the rows even when the signature is unchanged.
            if (force || signature != _playersSignature)
            {
                _playersSignature = signature;
                PanelPlayers.Children.Clear();
                _rttLabels.Clear();
                // PlayerRow records a latency label in _rttLabels for each peer it shows with a
                // badge, so the refresh below can find it by Id.
                foreach (var peer in peers) PanelPlayers.Children.Add(PlayerRow(peer));
            }
            else
            {
                // The latency of a line is the one thing that changes without the list: refresh
                // the number in place, so the row never blinks and a pending Kick keeps its peer.
                foreach (var peer in peers)
                    if (_rttLabels.TryGetValue(peer.Id, out var label)) label.Text = NetSession.Rtt(peer);
            }

            // A MIDI ring takes precedence over a serial link when both texts are set.
            string link = NetSession.MidiLinkText, serial = NetSession.SerialLinkText;
            string linkNote = link != null ? $"MIDI ring: {link}. Everybody loads the game on their own ST."
                            : serial != null ? $"Serial ports linked: {serial}. Each of you loads the game on your own ST and picks its serial link."
                            : null;
            // The message shows when nobody is listed, or when there is a link note to give.
            TextNoPlayers.IsVisible = peers.Count == 0 || linkNote != null;
            // With peers and a link note, the note is shown. With no peers, the kind's "Nobody
            // yet" text wins even when a link note exists. The Internet text says "link" or "code"
            // depending on whether a link is ready.
            TextNoPlayers.Text = peers.Count > 0 && linkNote != null ? linkNote : _hostKind switch
            {
                NetSession.HostKinds.TogetherLocal =>
                    "Nobody yet. Whoever joins from your network appears here, and you let them in.",
                NetSession.HostKinds.TogetherInternet =>
                    NetSession.Link == NetSession.LinkStates.Ready
                        ? "Nobody yet. Send the link above; whoever joins with it appears here, and you let them in."
                        : "Nobody yet. Send the code above; whoever joins with it appears here, and you let them in.",
                NetSession.HostKinds.NullModem =>
                    "Nobody yet. Whoever joins appears here, and you let them in: the cable links your serial port to theirs. It has two ends, so one player.",
                _ =>
                    "Nobody yet. Whoever joins appears here, and you let them in: the MIDI ports link in a ring as they do.",
            };
        }


        /// <summary>
        /// The name and details fill the left column and the buttons sit in the auto-sized right
        /// one. A peer awaiting a decision gets Decline and Let in. Any other state gets a latency
        /// badge, registered in _rttLabels under the peer's Id, and a Remove button. The lambdas
        /// capture p, so each button acts on its own peer's Id.
        /// </summary>
        private Control PlayerRow(PeerInfo p)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10 };

            var who = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
            who.Children.Add(new TextBlock { Text = p.Name, FontWeight = FontWeight.SemiBold });
            who.Children.Add(new TextBlock
            {
                Classes = { "description" },
                Text = (p.State == PeerStates.AwaitingDecision ? "Asks to join · " : "")
                     + (p.WithCode ? "with your code · " : "")
                     + $"{p.Address} · ASE {p.AseVersion}",
            });
            grid.Children.Add(who);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            buttons.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(buttons, 1);
            if (p.State == PeerStates.AwaitingDecision)
            {
                buttons.Children.Add(ActionButton("Decline", () => NetSession.Reject(p.Id), false));
                buttons.Children.Add(ActionButton("Let in", () => NetSession.Accept(p.Id), true));
            }
            else
            {
                var rtt = new TextBlock { Classes = { "valueBadge" }, Text = NetSession.Rtt(p) };
                _rttLabels[p.Id] = rtt;
                buttons.Children.Add(rtt);
                buttons.Children.Add(ActionButton("Remove", () => NetSession.Kick(p.Id), false));
            }
            grid.Children.Add(buttons);

            return new Border { Classes = { "keycap" }, Padding = new Thickness(10, 6), HorizontalAlignment = HorizontalAlignment.Stretch, Child = grid };
        }

        /// <summary>
        /// accent adds the "accent" class, used here only for "Let in".
        /// </summary>
        private static Button ActionButton(string text, Action action, bool accent)
        {
            var button = new Button { Content = text, Classes = { "compact" } };
            if (accent) button.Classes.Add("accent");
            button.Click += (_, _) => action();
            return button;
        }

        /// <summary>
        /// The Internet invitation: the button that makes it (and again for a new code), and, when there is one,
        /// the code itself with the way to type it into another player's ASE.
        /// </summary>
        private void RefreshInvite()
        {
            // The invitation panel exists only in the host lobby.
            if (_step != Steps.HostLobby) return;

            string invitation = NetSession.InvitationText;
            bool cabled = IsCable(_hostKind);
            var link = NetSession.Link;
            // withLink is true once a web link has been made and is ready, used or expired; Failed
            // and no link leave it false.
            bool withLink = link is NetSession.LinkStates.Ready or NetSession.LinkStates.Used or NetSession.LinkStates.Expired;
            bool viaWeb = NetSession.WebAddress != null;

            string web = NetSession.WebAddress?.Host;
            // What to share: the link when there is one, the code otherwise. Whichever it is, the player at
            // the other end opens ASE and picks "Play together", as with every other code.
            string share = link == NetSession.LinkStates.Ready ? NetSession.LinkText : withLink ? null : invitation;
            // Ready shares the link. Used or Expired share nothing, which hides the panel.
            // Otherwise the invitation code is shared, and the panel hides while there is none.
            PanelInvite.IsVisible = share != null;
            // The text is assigned only when it differs, so repeated refreshes leave the box
            // untouched.
            if (TextInvite.Text != (share ?? "")) TextInvite.Text = share ?? "";

            // The same thing, as a short code the other player types into their own ASE.
            TextLinkCode.IsVisible = link == NetSession.LinkStates.Ready;
            // The text is set even while hidden, so it is current whenever the link becomes ready.
            TextLinkCode.Text = $"Or the code {NetSession.LinkCode}, to type into their ASE.";

            // With a link, the code itself waits in the expander.
            ExpanderManualCode.IsVisible = withLink && invitation != null;
            // Like the invite text, this box is rewritten only when the code changes.
            if (TextManualCode.Text != invitation) TextManualCode.Text = invitation ?? "";
            // The answer field needs a code. With a link, it also appears only while the expander
            // is open, which is why toggling the expander re-runs this method.
            PanelAnswer.IsVisible = invitation != null && (!withLink || ExpanderManualCode.IsExpanded);

            // The button shows while there is no code, always in cable modes, and after a link was
            // used or expired so a new one can be made.
            ButtonInvite.IsVisible = invitation == null || cabled || link is NetSession.LinkStates.Used or NetSession.LinkStates.Expired;
            // While a request is in flight the label reads "Asking…". Otherwise it reads Create or
            // New depending on whether a code exists, and link or code depending on whether a web
            // address is configured.
            ButtonInvite.Content = _inviting
                ? "Asking…"
                : invitation == null
                    ? (viaWeb ? "Create link" : "Create code")
                    : (viaWeb ? "New link" : "New code");
            // Disabled while inviting, so a second request cannot start before the first returns.
            ButtonInvite.IsEnabled = !_inviting;

            // The progress text names the web host only when a web address is set.
            string asking = $"Asking for your public address{(viaWeb ? $", your router to open the game's port and {web} to keep the link" : ", and your router to open the game's port")}…";
            // The link's state decides the title first. Without a link, an existing code gives
            // "Send this code", and otherwise cable modes ask about Internet players.
            TextInviteTitle.Text = link switch
            {
                NetSession.LinkStates.Ready => "Send this link",
                NetSession.LinkStates.Used => "The link was used",
                NetSession.LinkStates.Expired => "The link expired",
                _ when invitation != null => "Send this code",
                _ => cabled ? "Players on the Internet?" : "Your invitation",
            };
            // The order of the arms matters. Because the "invitation == null" arm comes first, the
            // Failed arm is reached only when a code exists, and it explains the link problem and
            // then offers the code.
            TextInviteHint.Text = _inviting ? asking : link switch
            {
                NetSession.LinkStates.Ready =>
                    "By chat or by mail, to one player: it works once, for ten minutes, and their ASE does the rest. "
                    + LinkRouterNote() + "Whoever uses it sees your IP address.",
                NetSession.LinkStates.Used =>
                    "A player answered: they should appear in the list now, asking to join. For somebody else, make a new link.",
                NetSession.LinkStates.Expired =>
                    "Nobody used it in ten minutes. Make a new one, or send the code, which does not expire.",
                _ when invitation == null => cabled
                    ? $"Make {(viaWeb ? "a link" : "a code")} to send them. It asks for your public address, and your router to open the game's port."
                    : "The invitation could not be made.",
                NetSession.LinkStates.Failed =>
                    NetSession.LinkProblem + " The code works without it: by chat or by mail, to whoever you want to play with. " + RouterNote() + " Whoever uses it sees your IP address.",
                _ =>
                    "By chat or by mail, to whoever you want to play with. " + RouterNote() + " Whoever uses the code sees your IP address.",
            };
        }

        /// <summary>What the router did, told as the player's result, for the link's hint.</summary>
        /// <returns>"" or a sentence ending in a space.</returns>
        private static string LinkRouterNote() => NetSession.Router switch
        {
            NetSession.RouterStates.Opened
                => $"Your router opened port {NetSession.RouterMapping.ExternalPort} for the game. ",
            NetSession.RouterStates.BehindAnotherNat
                => "Your router cannot open a port for you (there is another NAT beyond it). ",
            _ => "",
        };

        /// <summary>The code itself (the answer) rides under the collapsed link: nobody has to see it to send the link.</summary>
        private void OnManualCodeToggled(object sender, RoutedEventArgs e) => RefreshInvite();

        /// <summary>
        /// Copies the code even when a link is the thing being shared.
        /// </summary>
        private void OnCopyManualCodeClick(object sender, RoutedEventArgs e)
            => CopyToClipboard(NetSession.InvitationText);

        /// <summary>
        /// What the host's router did for them when they made the code: if it would not open the port, the player
        /// is told what to do before he ever tries.
        /// </summary>
        private static string RouterNote()
        {
            // The configured netplay port is used in the forwarding advice of the last case.
            int port = Config.ConfigOptions.RunninConfig.NetplayPort;
            // An opened mapping reports its external port and protocol. Failing that, a second NAT
            // is named. An open NAT needs no advice. Every other case points to the answer code
            // and to port forwarding.
            return NetSession.Router switch
            {
                NetSession.RouterStates.Opened =>
                    $"Your router opened port {NetSession.RouterMapping.ExternalPort} for the game ({NetSession.RouterMapping.ProtocolName}): the code is all they need.",
                NetSession.RouterStates.BehindAnotherNat =>
                    "Your router cannot open a port for you: there is another NAT beyond it (your operator's, or a second router). If they cannot get in, they send you an answer code.",
                _ when NetSession.Nat == NatKind.Open =>
                    "This computer is on the Internet directly: the code is all they need.",
                _ =>
                    "Your router did not open a port for the game. If they cannot get in, they send you an answer code; "
                       + $"a player on a phone's connection may also need UDP port {port} forwarded to this computer in your router.",
            };
        }

        /// <summary>
        /// Makes a first code or replaces the current one.
        /// </summary>
        private void OnInviteClick(object sender, RoutedEventArgs e) => MakeInvitation();

        /// <summary>
        /// Sets _inviting and redraws the invite panel before awaiting, so the button reads
        /// "Asking…" and is disabled. Afterwards it clears the flag, shows any error, and refreshes
        /// the whole window.
        /// </summary>
        private async void MakeInvitation()
        {
            HideError();
            _inviting = true;
            RefreshInvite();
            string error = await NetSession.CreateInvitation();
            _inviting = false;
            if (error != null) ShowError(error);
            Refresh();
        }

        /// <summary>
        /// Copies the same thing RefreshInvite shares: the link when it is ready, the code
        /// otherwise.
        /// </summary>
        private void OnCopyInviteClick(object sender, RoutedEventArgs e)
            => CopyToClipboard(NetSession.Link == NetSession.LinkStates.Ready ? NetSession.LinkText : NetSession.InvitationText);

        /// <summary>
        /// Enter in the answer box acts like the Use button. Marking the key handled keeps it from
        /// going further.
        /// </summary>
        private void OnAnswerKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            OnUseAnswerClick(sender, e);
            e.Handled = true;
        }

        private void OnUseAnswerClick(object sender, RoutedEventArgs e)
        {
            HideError();
            // A null result means the answer was accepted.
            string error = NetSession.UseAnswer(TextAnswer.Text);
            if (error != null)
            {
                ShowError(error);
                return;
            }
            // On success the box is emptied and the hint replaced. The next RefreshInvite writes
            // its own hint again, so this message lasts only until then.
            TextAnswer.Text = "";
            TextInviteHint.Text = "Opening the way to that player for 30 seconds: they should appear in the list now, asking to join.";
        }

        /// <summary>
        /// "Play together": open this machine, in progress, to everybody in the session from now on.
        /// </summary>
        private void RefreshShare()
        {
            // Cabled modes have no shared machine, so this part is left alone for them.
            if (_step != Steps.HostLobby || IsCable(_hostKind)) return;
            // Being the Lockstep host is what "playing together" means here.
            bool playing = Lockstep.IsHost;
            // Only Connected peers count; players still awaiting a decision do not enable the
            // button.
            int connected = NetSession.Peers.Count(p => p.State == PeerStates.Connected);
            TextTogetherTitle.Text = playing ? "Playing together" : connected == 0 ? "Ready when they are" : "Ready?";
            ButtonShare.Content = playing ? "Stop playing together" : "Play together";
            ButtonShare.Classes.Set("accent", !playing);
            // Enabled to stop while playing, or to start once at least one player is connected.
            ButtonShare.IsEnabled = playing || connected > 0;
            // The hint reports Lockstep.Delay in frames, for example 3 frames behind the controls.
            TextShareHint.Text = playing
                ? $"Everybody is playing your machine, {Lockstep.Delay} frames behind the controls. Players who join now get it too."
                : connected == 0
                    ? "Once somebody is in, load the game and press Play together: they get your machine as it is, and everybody plays it."
                    : "Load the game, then press Play together: everybody gets your machine as it is. " +
                      "Each player plugs their joystick or keyboard into a port in their own Configuration ▸ Input — agree who takes which.";
        }

        /// <summary>
        /// Toggles sharing. StartSharing returns an error string or null, and only a non-null
        /// result is shown.
        /// </summary>
        private void OnShareClick(object sender, RoutedEventArgs e)
        {
            HideError();
            if (Lockstep.IsHost) NetSession.StopSharing();
            else if (NetSession.StartSharing() is { } error) ShowError(error);
            Refresh();
        }

        private void OnGameSelected(object sender, SelectionChangedEventArgs e)
        {
            // Only the guest setup step has a game list.
            if (_step != Steps.GuestSetup) return;
            // Joining by address needs no game selected.
            ButtonPrimary.IsEnabled = _guestWay != NetSession.GuestWays.LocalNetwork
                || ListGames.SelectedItem != null;
        }

        private void OnGameDoubleTapped(object sender, TappedEventArgs e)
        {
            // A double-tap joins only when a list item is selected.
            if (ListGames.SelectedItem is ListBoxItem) JoinSelectedGame();
        }

        private void JoinSelectedGame()
        {
            HideError();
            // Each item's Tag holds an address used as the key into _games. A missing tag or an
            // address no longer in _games both give the same error.
            if ((ListGames.SelectedItem as ListBoxItem)?.Tag is not string address
                || !_games.TryGetValue(address, out var game))
            {
                ShowError("Pick a game from the list first.");
                return;
            }
            // Settings are applied before joining, and a failure stops the join.
            if (!ApplySettings(out string settingError))
            {
                ShowError(settingError);
                return;
            }
            // Joins with the listed game's address and name; a non-null result is an error.
            string error = NetSession.Join(game.Address, game.Info.Name);
            if (error != null) ShowError(error);
            Refresh();
        }

        /// <summary>
        /// Enter in the code box joins, and the key is marked handled.
        /// </summary>
        private void OnCodeKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            JoinWithCode();
            e.Handled = true;
        }

        /// <summary>
        /// Join by code. A second press while the code is being tried does nothing.
        /// </summary>
        private async void JoinWithCode()
        {
            // The guard drops presses while a code is being tried.
            if (_joining) return;
            HideError();
            if (!ApplySettings(out string settingError))
            {
                ShowError(settingError);
                return;
            }
            // The flag is set only after the settings apply, so a settings failure never leaves it
            // stuck on.
            _joining = true;
            // Refreshes before the await so the window shows the join in progress.
            Refresh();
            string error;
            // finally clears the flag even if the await throws.
            try { error = await NetSession.JoinWithCode(TextCode.Text); }
            finally { _joining = false; }
            if (error != null) ShowError(error);
            Refresh();
        }

        private void OnAddressKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            OnJoinAddressClick(sender, e);
            e.Handled = true;
        }

        /// <summary>
        /// Join by address: save it as the last one used, start searching when no session is running yet, and join.
        /// </summary>
        private async void OnJoinAddressClick(object sender, RoutedEventArgs e)
        {
            HideError();
            // A null text is treated as empty, and surrounding spaces are trimmed before the
            // check.
            string address = (TextAddress.Text ?? "").Trim();
            if (address.Length == 0)
            {
                ShowError("Type the host's address first.");
                return;
            }
            if (!ApplySettings(out string settingError))
            {
                ShowError(settingError);
                return;
            }
            // The address is saved as the last one used before joining, so it is kept even when
            // the join fails.
            Config.ConfigOptions.RunninConfig.NetplayLastAddress = address;
            SaveSettings();
            // A search with the chosen guest way starts only when no session is active; if it
            // fails, the join is not tried.
            if (!NetSession.Active && !NetSession.StartSearching(_guestWay, out string error))
            {
                ShowError(error);
                return;
            }
            // Only the error part of the result is used.
            var (_, joinError) = await NetSession.Join(address);
            if (joinError != null) ShowError(joinError);
            Refresh();
        }

        private void RefreshGuest()
        {
            if (_step != Steps.GuestLobby)
            {
                // Outside the guest lobby only the answer card needs hiding.
                CardAnswerCode.IsVisible = false;
                return;
            }
            string where = NetSession.Remote;
            var guest = NetSession.GuestState;
            (string title, string detail) = guest switch
            {
                NetSession.GuestStates.Connecting => ($"Connecting to {where}…",
                    NetSession.JoinedWithCode ? "Trying every address in the code. This can take a few seconds." : "This takes a second or two."),
                NetSession.GuestStates.WaitingForAccept => ($"Waiting for {where} to let you in…", "They see your name in their window."),
                _ when Lockstep.IsGuest =>
                    ($"Playing on {where}'s machine",
                     "Both joystick ports and the keyboard are everybody's: plug yours into a port in Configuration ▸ Input, " +
                     "and agree with the others who takes which. Anybody can change disks; resetting and loading games " +
                     "that need a reset are the host's. When the game ends you keep the machine where it was."),
                _ when NetSession.HostGame == NetSession.GameKinds.MidiCable =>
                    ($"In {where}'s MIDI ring",
                     $"Your MIDI ports are linked {NetSession.MidiLinkText}. Load MIDI Maze (or the game you agreed on) on your own ST and set the game up from its screens, as with real cables."),
                _ when NetSession.HostGame == NetSession.GameKinds.NullModem =>
                    ($"Linked to {where} by a null-modem cable",
                     $"Your serial port is linked to {where}'s. Load the game you agreed on on your own ST and choose its serial link (null modem) on both machines, as with a real cable."),
                _ when NetSession.HostGame == NetSession.GameKinds.Shared =>
                    ($"In {where}'s game", $"Waiting for {where} to start playing together: their machine will appear here on its own."),
                _ => ($"In {where}'s game", ""),
            };
            TextGuestTitle.Text = title;
            TextGuestDetail.Text = detail;

            // A join by code that is still connecting: an answer code to copy back to the host
            // (pasting it is what opens his router).
            bool answer = NetSession.JoinedWithCode && guest == NetSession.GuestStates.Connecting;
            CardAnswerCode.IsVisible = answer;
            if (answer)
            {
                string code = NetSession.AnswerText;
                // Until the answer exists, the card shows that the public address is being asked
                // of the STUN servers, and copying stays disabled.
                string waiting = code ?? $"Asking {NetSession.StunServers} for your public address…";
                // Assigned only on change, so the text is not rewritten on every refresh.
                if (TextAnswerCode.Text != waiting) TextAnswerCode.Text = waiting;
                ButtonCopyAnswer.IsEnabled = code != null;
                // The hint depends on whether the answer already reached the host through the web
                // service.
                TextAnswerHint.Text = NetSession.AnswerThroughWeb
                    ? $"Your answer went to the host through {NetSession.WebAddress?.Host}, and their ASE opens the way to you by itself. "
                      + "If nothing happens within a minute, send them this answer code. This side keeps trying for five minutes."
                    : "If it does not connect within a few seconds, send this answer code to the host: pasting it in their window " +
                      "opens their router to you. This side keeps trying for five minutes. Whoever gets it sees your IP address.";
            }
        }

        /// <summary>
        /// Copies the answer code shown in the card.
        /// </summary>
        private void OnCopyAnswerClick(object sender, RoutedEventArgs e)
            => CopyToClipboard(NetSession.AnswerText);
    }
}
