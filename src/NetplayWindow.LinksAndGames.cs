/*
 * Drives two parts of the online play window: the panel that sets whether "ase:" invitation links
 * open the program, and the list of games heard on the local network. RefreshLinks redraws the
 * links panel from the saved choice and the _linksBusy flag. The yes and no handlers set that
 * flag, run register or unregister on a worker task, then save the configuration and redraw.
 * Network events fill _games, keyed by endpoint text; RefreshGames filters and sorts it, and
 * rebuilds the list only when its content changed. OnPumped drops stale games and refreshes the
 * other panels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using System.Threading.Tasks;
using static ASE.Config;
using static ASE.Config.ConfigOptions;

namespace ASE
{
    // Online play - the window you use to play together.
    public partial class NetplayWindow : Window
    {
        // Whether invitation links ("ase:") open ASE: "yes", "no" or
        // "ask me". The choice is remembered in the configuration.
        private void RefreshLinks()
        {
            // While the panel is hidden nothing is touched, not even _linksShownFor, so the expand
            // decision waits until the next refresh while it is visible.
            if (!ExpanderLinks.IsVisible)
            {
                return;
            }

            LinkChoices choice = RunninConfig.NetplayOpenLinks;

            // On a Mac, the link type is added through a helper.
            string added = OperatingSystem.IsMacOS() ?
                "added to this computer as the program for \"ase:\" links (through a small helper, ASE Links, in your Library folder)" :
                "added to this computer as the program for \"ase:\" links";

            ExpanderLinks.Header = choice switch
            {
                LinkChoices.Yes => "Invitation links open in ASE",
                LinkChoices.No => "Invitation links do not open ASE",
                _ => "Open invitation links in ASE?"
            };

            // The busy text wins over both choices, so the hint says "One moment…" for as long as
            // a register or unregister task is running.
            TextLinksHint.Text = _linksBusy ?
                "One moment…" :
                (choice == LinkChoices.Yes) ?
                    "On an invitation page, Open in ASE brings ASE up with the link, ready to join. Taking it out removes ASE as the program for \"ase:\" links." :
                    $"An invitation link clicked in a browser or a chat could bring ASE up with it, ready to join, instead of being copied here. For that, ASE has to be {added}. Only if you want it; you can take it out here at any time.";

            // Each button is hidden when the choice already equals what it would set. With Ask
            // both show ("Yes, add it" and "No, thanks"); with Yes only "Take it out" shows; with
            // No only "Add it" shows.
            ButtonLinksYes.IsVisible = (choice != LinkChoices.Yes);
            ButtonLinksYes.Content = choice == LinkChoices.Ask ? "Yes, add it" : "Add it";
            ButtonLinksNo.IsVisible = (choice != LinkChoices.No);
            ButtonLinksNo.Content = (choice == LinkChoices.Yes) ?
                "Take it out" :
                "No, thanks";
            // Both buttons are disabled while a task runs, so a second click cannot start another
            // register or unregister.
            ButtonLinksYes.IsEnabled =
            ButtonLinksNo.IsEnabled = !_linksBusy;

            // Expanded only while the choice is still open; set again only
            // when the choice changes.
            if (_linksShownFor != choice)
            {
                // Remembering the choice means a panel the user opened or closed by hand is not
                // forced back on every refresh.
                _linksShownFor = choice;
                ExpanderLinks.IsExpanded = (choice == LinkChoices.Ask);
            }
        }

        private async void OnLinksYesClick(object sender, RoutedEventArgs e)
        {
            HideError();

            // The flag is set and the panel redrawn before the await, so the wait is visible and
            // the buttons are locked during the task.
            _linksBusy = true;
            RefreshLinks();

            // Registering is not done on the window's own thread.
            string error = null;
            // The lambda writes the captured error, which is read only after the await has
            // finished.
            bool done = await Task.Run(
                () => Netplay.LinkScheme.Register(out error));

            // The flag is cleared on success and failure alike; the RefreshLinks at the end
            // unlocks the buttons again.
            _linksBusy = false;

            if (done)
            {
                // The choice and the launcher signature are stored together and then written to
                // disk in one save.
                RunninConfig.NetplayOpenLinks = LinkChoices.Yes;
                RunninConfig.NetplayLinksLauncher =
                    Netplay.LinkScheme.LauncherSignature;
                Program.Config.DumpJsonConfig("");

                // It takes effect now.
                ASEMain.MainWindow?.ListenForInvitationLinks();

                ColoredConsole.WriteLine(
                    "Online play: invitation links now open ASE (the \"ase:\" link type was added, as asked)",
                    DebugModes.Quiet);
            }
            else
            {
                // Nothing was changed.

                ShowError(
                    $"ASE could not be added for invitation links: {error}");
            }

            RefreshLinks();
        }

        private async void OnLinksNoClick(object sender, RoutedEventArgs e)
        {
            // "No, thanks" also takes back an earlier "yes".

            HideError();

            var config = RunninConfig;
            string error = null;

            // Removal also runs when the configuration says Ask or No but the link type is
            // registered anyway, so "No, thanks" clears a registration the configuration does not
            // record.
            if (config.NetplayOpenLinks == LinkChoices.Yes ||
                Netplay.LinkScheme.IsRegistered)
            {
                _linksBusy = true;
                RefreshLinks();

                // As for Register(), that is not done on the window's own
                // thread.
                bool removed = await Task.Run(
                    () => Netplay.LinkScheme.Unregister(out error));

                _linksBusy = false;

                // On failure the configuration is left as it was and the early return skips the
                // save below.
                if (!removed)
                {
                    ShowError(
                        $"ASE could not be taken out for invitation links: {error}");

                    RefreshLinks();
                    return;
                }

                ColoredConsole.WriteLine(
                    "Online play: invitation links no longer open ASE (the \"ase:\" link type was removed)",
                    DebugModes.Quiet);
            }

            // Reached after a successful removal, or straight away when nothing was registered;
            // the launcher signature is cleared with the choice.
            config.NetplayOpenLinks = LinkChoices.No;
            config.NetplayLinksLauncher = "";
            Program.Config.DumpJsonConfig("");

            RefreshLinks();
        }

        // === Games on your network =============================
        //
        // The games heard on the local network, with their name, version
        // and players; games of another version cannot be picked.
        private void RefreshGames()
        {
            // The hint text is shown only while this side is a guest that is still searching.
            bool searching =
                Netplay.NetSession.Role == Netplay.NetSession.Roles.Guest &&
                Netplay.NetSession.GuestState ==
                    Netplay.NetSession.GuestStates.Searching;

            // Loopback duplicates are dropped, then games are sorted by name, ignoring case in the
            // current culture.
            var shown = _games.Values
                .Where(g => IsLanGameShown(g))
                .OrderBy(g => g.Info.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            TextLanHint.Text = !searching ?
                "" :
                (shown.Count == 0 ?
                    $"Looking for games on your network… A host using another port than {RunninConfig.NetplayPort} does not show up here: join it by address." :
                    "Double-click a game, or pick it and press Join.");


            // One string from the fields each row shows; when it matches the last one, the list is
            // left as it is and the selection is not disturbed.
            string signature = string.Join(";", shown.Select(g =>
                $"{g.Address}|{g.Info.Name}|{g.Info.Game}|{g.Info.Players}|{g.Info.Accepting}|{g.Info.Compatible}"));

            if (signature == _gamesSignature)
            {
                return;
            }
            _gamesSignature = signature;

            // The selection is remembered by its address tag before the items are cleared, then
            // matched again as rows are rebuilt.
            string selected = (ListGames.SelectedItem as ListBoxItem)?.Tag as string;

            ListGames.Items.Clear();

            foreach (var g in shown)
            {
                var address = g.Address.ToString();
                var info = g.Info;

                var lines = new StackPanel { Spacing = 1 };
                lines.Children.Add(new TextBlock
                {
                    Text = $"{info.Name} — {info.Game}",
                    FontWeight = FontWeight.SemiBold
                });

                var details = $"{address} · ASE {info.AseVersion} · {info.Players}/{info.MaxPlayers} players";
                if (!info.Compatible)
                {
                    details += " · another version of ASE";
                }
                else if (!info.Accepting)
                {
                    details += " · not letting anyone in";
                }

                lines.Children.Add(new TextBlock { Classes = { "description" }, Text = details });

                // Only games of another version are disabled; a game that is not letting anyone in
                // can still be picked.
                var item = new ListBoxItem
                {
                    Content = lines,
                    Tag = address,
                    IsEnabled = info.Compatible
                };

                ListGames.Items.Add(item);

                if (address == selected)
                {
                    ListGames.SelectedItem = item;
                }
            }

            // The only game on the network is picked out when it can be
            // joined.
            if (ListGames.SelectedItem is null && ListGames.Items.Count == 1 &&
                ListGames.Items[0] is ListBoxItem only && only.IsEnabled)
            {
                ListGames.SelectedItem = only;
            }

        }

        private void OnNetEvent(Netplay.NetEvent e)
        {
            switch (e)
            {
                // The key is the endpoint text, address and port, so hearing the same host again
                // replaces its entry and renews SeenAt instead of adding a row.
                case Netplay.HostFound found:
                    var key = found.Address.ToString();
                    _games[key] = new LanGame
                    {
                        Address = found.Address,
                        Info = found,
                        SeenAt = Environment.TickCount64
                    };
                    RefreshGames();
                    break;

                case Netplay.ConnectFailed connectFailed:
                    ShowError(connectFailed.Reason);
                    break;

                case Netplay.PeerLeft peerLeft:
                    // A peer leaving is reported as an error only on the guest side.
                    if (Netplay.NetSession.Role == Netplay.NetSession.Roles.Guest)
                    {
                        // The reason gets a capital first letter and a full stop, so "left the
                        // game" becomes "Left the game.".
                        ShowError(Capitalised(peerLeft.Reason) + ".");
                    }
                    break;

                case Netplay.JoinRequest:
                    // Someone is asking to come in: the window comes forward.
                    Activate();
                    break;
            }

            // Every event, whatever its kind, ends with a full redraw of the window.
            Refresh();
        }

        private void OnPumped()
        {
            // Listed games that have not been heard for a while expire.

            var now = Environment.TickCount64;

            // The count before and after tells whether anything expired, so the list is rebuilt
            // only then.
            int before = _games.Count;
            // Keys are copied to a list first, since removing from the dictionary while
            // enumerating it would throw. Ages are TickCount64 differences in milliseconds.
            foreach (var key in _games
                .Where(kv => now - kv.Value.SeenAt > LanExpiryMs)
                .Select(kv => kv.Key)
                .ToList())
            {
                _games.Remove(key);
            }

            if (_games.Count != before)
            {
                RefreshGames();
            }

            RefreshPlayers(false);
            RefreshStatus();
            RefreshShare();
            RefreshGuest();
        }

        // Reads the port typed for hosting; valid from 1 to 65535.
        private bool TryReadPort(out int port)
        {
            // Null text counts as empty and the invariant culture is used. "8080" passes; "0",
            // "-5", "70000" and "80a" fail.
            return int.TryParse((TextPort.Text ?? "").Trim(),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out port)
                && port > 0 && port < 65536;
        }

        // Takes the typed name (and, when hosting, the port) into the
        // configuration and saves it if anything changed.
        private bool ApplySettings(out string error)
        {
            error = null;

            var conf = RunninConfig;

            var name = (TextName.Text ?? "").Trim();
            if (name.Length == 0)
            {
                error = "Type your name first: it is what the other players see.";
                return false;
            }

            conf.NetplayPlayerName = name;

            // The port is read only while setting up a host; otherwise the configured port is kept
            // as it is.
            if (_step == Steps.HostSetup)
            {
                if (!TryReadPort(out int port))
                {
                    error = "The port must be a number between 1 and 65535.";

                    return false;
                }

                conf.NetplayPort = port;
            }

            // Both fields are valid at this point; SaveSettings writes the file only if the saved
            // values differ from the last write.
            SaveSettings();

            return true;
        }

        // The saved online play settings as one string, to tell whether
        // they changed.
        private static string SettingsKey()
        {
            var conf = RunninConfig;
            // The last address is part of the key, so a change made to it elsewhere also counts as
            // a change here.
            return $"{conf.NetplayPlayerName}\n{conf.NetplayPort}\n{conf.NetplayLastAddress}";
        }

        private void SaveSettings()
        {
            var key = SettingsKey();
            // _savedSettings holds the key of the last write, so repeated calls with unchanged
            // values do not touch the file.
            if (key == _savedSettings)
            {
                return;
            }

            _savedSettings = key;
            Program.Config.DumpJsonConfig("");
        }

        private async void CopyToClipboard(string text)
        {
            var top = TopLevel.GetTopLevel(this);
            var clipboard = top?.Clipboard;
            // Without a top level or clipboard, or with empty text, nothing happens and no error
            // is shown.
            if (clipboard is null || string.IsNullOrEmpty(text))
            {
                return;
            }

            // The method is async void, so an exception is caught here and shown rather than left
            // to escape the event loop.
            try
            {
                await clipboard.SetTextAsync(text);
            }
            catch (Exception e)
            {
                ShowError($"Could not copy: {e.Message}");
            }
        }

        private void ShowError(string text)
        {
            TextError.Text = text ?? "";
            // Null or empty text hides the error line, which is how HideError works.
            TextError.IsVisible = !string.IsNullOrEmpty(text);
        }

        private void HideError() => ShowError(null);

        /// <summary>
        /// Null and empty strings are returned unchanged; only the first character is changed, in
        /// invariant case.
        /// </summary>
        private static string Capitalised(string s) =>
            string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        // A game heard on a loopback address is left out when the same game
        // (same name and port) is also heard at another address.
        private bool IsLanGameShown(LanGame g)
        {
            return !IPAddress.IsLoopback(g.Address.Address) ||
                !_games.Values.Any(o =>
                    o != g && o.Info.Name == g.Info.Name && o.Address.Port == g.Address.Port);
        }
    }
}
