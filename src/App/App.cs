using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using ASE.Netplay;

namespace ASE;

/// <summary>The Avalonia application: Fluent theme, the main window, and the machine switched on.</summary>
public class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // The colours the windows name: plain ones that suit the Fluent light theme, the accent ones in one blue.
        Resources["CardBackgroundBrush"] = new SolidColorBrush(Color.Parse("#F5F6F8"));
        Resources["CardBorderBrush"] = new SolidColorBrush(Color.Parse("#D1D5DB"));
        Resources["AccentSoftBrush"] = new SolidColorBrush(Color.Parse("#E1EEFA"));
        Resources["AccentSelectedBrush"] = new SolidColorBrush(Color.Parse("#0067C0"));
        Resources["AccentSelectedHoverBrush"] = new SolidColorBrush(Color.Parse("#4D94D3"));
        Resources["AccentTextBrush"] = new SolidColorBrush(Color.Parse("#0058A6"));
        Resources["IconCssNormal"] = "* { fill: #0067C0; }";
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // The player's own input state: the ST's mouse is plugged in, as the machine starts with it.
        MachineInput.ConnectMouse(true);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow();
            ASEMain.MainWindow = window;
            desktop.MainWindow = window;
            window.Show();

            ASEMain.PowerOn();
            InputRecording.StartFromCommandLine();

            if (Config.ConfigOptions.RunninConfig.NetplayOpenLinks == Config.ConfigOptions.LinkChoices.Yes)
                window.ListenForInvitationLinks();
            if (Program.StartLink is { } link)
            {
                var join = new NetplayWindow(NetplayWindow.Modes.Join);
                join.Show(window);
                join.ShowJoinLink(link);
            }
        }
        base.OnFrameworkInitializationCompleted();
    }
}
