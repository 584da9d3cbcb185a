using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using ASE.Netplay;

namespace ASE;

/// <summary>The Avalonia application: Fluent theme, the main window, and the machine switched on.</summary>
public class App : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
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
