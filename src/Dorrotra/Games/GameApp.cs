/*
 * Runs a WPF desktop app. Main either hands straight off to GameUpdater when started with three
 * update arguments, or shows a login dialog and opens the main window only if that dialog returns
 * true. GameLoginWindow drives GameAccessClient through a browser login or a session check, one
 * operation at a time, each cancellable by the user or by closing the window. GameMainWindow shows
 * the receiver's addresses with copy buttons, refreshes counters every second and on stream-client
 * changes, and offers an update once it has loaded. GameLog appends one-line timestamped entries
 * to a size-rotated file and swallows its own failures.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Timer = System.Windows.Threading.DispatcherTimer;

namespace Dorrotra.Games;

/// <summary>
/// Shared file logger, callable from any thread; it never throws to the caller.
/// </summary>
internal static class GameLog
{
    /// <summary>
    /// Serializes writers in this process so a rotation and an append never interleave.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly string PathName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dorrotra LiveDeck", "Spielesammlung", "logs", "games.log");

    /// <summary>
    /// Creates the folder, rotates when the file is over 1,048,576 bytes, then appends. CR and LF
    /// in the message become spaces so each entry stays on one line. Any exception is swallowed, so
    /// the entry is lost but the caller never fails because of logging.
    /// </summary>
    public static void Write(string area, string message)
    {
        try
        {
            lock (Gate)
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PathName)!);
                // The size is checked before appending, so the file can pass the limit by one
                // entry before the next call rotates it.
                if (System.IO.File.Exists(PathName) && new System.IO.FileInfo(PathName).Length > 1_048_576) Rotate();
                System.IO.File.AppendAllText(PathName, $"{System.DateTimeOffset.Now:O} [{area}] {message.Replace('\r', ' ').Replace('\n', ' ')}{System.Environment.NewLine}", System.Text.Encoding.UTF8);
            }
        }
        catch { }
    }

    /// <summary>
    /// Shifts backups from oldest to newest: .4 to .5, .3 to .4, and so on, until games.log becomes
    /// .1. At most five backups are kept, and the old .5 is deleted. Going downward frees each
    /// target before it is filled.
    /// </summary>
    private static void Rotate()
    {
        for (var number = 5; number > 0; number--)
        {
            var source = number == 1 ? PathName : $"{PathName}.{number - 1}";
            var target = $"{PathName}.{number}";
            // Missing sources are skipped, so gaps in the numbering are harmless.
            if (!System.IO.File.Exists(source)) continue;
            // File.Move without overwrite throws when the target exists, so the target is deleted
            // first.
            if (System.IO.File.Exists(target)) System.IO.File.Delete(target);
            System.IO.File.Move(source, target);
        }
    }
}

/// <summary>
/// Modal sign-in dialog. DialogResult becomes true only after a successful login or check while the
/// window is still open.
/// </summary>
internal sealed class GameLoginWindow : Window
{
    private readonly GameAccessClient api;
    /// <summary>
    /// Cancelled when the window closes; each operation's token is linked to it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly System.Windows.Controls.TextBlock status = new()
    { TextWrapping = System.Windows.TextWrapping.Wrap, Foreground = Paint("#A6BDD9"), FontSize = 13, LineHeight = 19 };
    private readonly System.Windows.Controls.Button login = new() { Content = "Im Browser anmelden", MinHeight = 50 };
    private readonly System.Windows.Controls.Button retry = new() { Content = "Erneut prüfen", MinHeight = 44, Margin = new Thickness(0, 8, 0, 0) };
    private readonly System.Windows.Controls.Button cancel = new() { Content = "Anmeldung abbrechen", Visibility = Visibility.Collapsed, MinHeight = 40, Margin = new Thickness(0, 8, 0, 0) };
    private readonly System.Windows.Controls.Button premium = new() { Content = "LiveDeck Premium ansehen", Visibility = Visibility.Collapsed, MinHeight = 50, Margin = new Thickness(0, 0, 0, 8) };
    /// <summary>
    /// working blocks a second Run while one is in flight. operation holds the current cancellation
    /// source and is null between runs.
    /// </summary>
    private bool working;
    private CancellationTokenSource? operation;

    /// <summary>
    /// Builds a Button style by parsing XAML. The $$ raw string interpolates only {{...}}, so
    /// {TemplateBinding Padding} stays literal. The template dims disabled buttons to 0.45 opacity
    /// and outlines keyboard focus. If parsing fails, the error is logged and null is returned,
    /// which leaves the button with its default style.
    /// </summary>
    private static Style ButtonStyle(string background, string border, string foreground, string hover)
    {
        try
        {
            return (Style)System.Windows.Markup.XamlReader.Parse($$"""
                <Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" TargetType="Button">
                  <Setter Property="Foreground" Value="{{foreground}}"/><Setter Property="FontWeight" Value="SemiBold"/><Setter Property="FontSize" Value="14"/><Setter Property="Cursor" Value="Hand"/><Setter Property="Padding" Value="16,8"/>
                  <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="Button">
                    <Border x:Name="b" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" CornerRadius="11" Background="{{background}}" BorderBrush="{{border}}" BorderThickness="1" Padding="{TemplateBinding Padding}">
                      <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center"/></Border>
                    <ControlTemplate.Triggers>
                      <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="b" Property="Background" Value="{{hover}}"/></Trigger>
                      <Trigger Property="IsEnabled" Value="False"><Setter TargetName="b" Property="Opacity" Value="0.45"/></Trigger>
                      <Trigger Property="IsKeyboardFocused" Value="True"><Setter TargetName="b" Property="BorderBrush" Value="#75E9FF"/></Trigger>
                    </ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
                """);
        }
        catch (Exception x) { GameLog.Write("Anmeldung", "Knopf-Design nicht geladen: " + x.Message); return null!; }
    }

    /// <summary>
    /// Builds the whole layout in code and wires the events. Nothing runs against the server until
    /// Loaded.
    /// </summary>
    public GameLoginWindow(GameAccessClient api)
    {
        this.api = api;
        Title = "Dorrotra Spielesammlung XXL · Anmeldung";
        // Height is the smaller of 680 and the work area minus 24, so the dialog fits small
        // screens; the ScrollViewer covers what is cut off.
        Width = 540; Height = Math.Min(680, SystemParameters.WorkArea.Height - 24); ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Foreground = System.Windows.Media.Brushes.White;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI");
        Background = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb(12, 27, 52), System.Windows.Media.Color.FromRgb(6, 11, 22), new Point(.7, 0), new Point(.3, 1));
        var primary = ButtonStyle("#1C62D6", "#4693E8", "White", "#2C8CFF");
        var panelButton = ButtonStyle("#0E233D", "#30587F", "#D4EAFA", "#16365C");
        var quiet = ButtonStyle("Transparent", "#1E3A5C", "#A4BCD7", "#0E233D");
        login.Style = primary; premium.Style = ButtonStyle("#198B7A", "#48D6B0", "White", "#22A68F");
        retry.Style = panelButton; cancel.Style = quiet;
        // Cancels only the current operation; with none running, the null-conditional makes this a
        // no-op.
        cancel.Click += (_, _) => operation?.Cancel();
        premium.Click += (_, _) =>
        {
            // UseShellExecute is needed to open a URL in the default browser. If that fails, the
            // address is shown in the status text instead.
            try { Process.Start(new ProcessStartInfo(api.UpgradeUrl) { UseShellExecute = true }); }
            catch (Exception) { status.Text = "Bitte öffne " + api.UpgradeUrl + " im Browser."; }
        };

        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(34, 30, 34, 26) };
        Content = new System.Windows.Controls.ScrollViewer { Content = panel, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        var logo = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 18) };
        logo.Children.Add(new System.Windows.Controls.Border
        { Width = 40, Height = 40, CornerRadius = new CornerRadius(12), BorderBrush = Paint("#4FB8F5"), BorderThickness = new Thickness(1), Background = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb(43, 133, 242), System.Windows.Media.Color.FromRgb(20, 47, 101), 45), Child = new System.Windows.Controls.TextBlock { Text = "◆", Foreground = Paint("#A8E7FF"), FontSize = 19, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center } });
        var title = new System.Windows.Controls.StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        title.Children.Add(new System.Windows.Controls.TextBlock { Text = "DORROTRA", FontSize = 10, FontWeight = System.Windows.FontWeights.Bold, Foreground = Paint("#53D9F7") });
        title.Children.Add(new System.Windows.Controls.TextBlock { Text = "SPIELESAMMLUNG XXL", FontSize = 15, FontWeight = System.Windows.FontWeights.Black });
        logo.Children.Add(title);
        panel.Children.Add(logo);
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Willkommen zurück!", FontSize = 28, FontWeight = System.Windows.FontWeights.Bold, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Melde dich mit deinem LiveDeck-Konto an. Mit Free spielst du 2 Spiele deiner Wahl, mit LiveDeck Premium alle 15 Spiele.", TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 14.5, Foreground = Paint("#C9D8EA"), LineHeight = 21 });
        var steps = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        foreach (var (number, text) in new[] { ("1", "Auf „Im Browser anmelden“ klicken"), ("2", "Auf der Webseite anmelden und diesen PC bestätigen"), ("3", "Fertig, es geht hier automatisch weiter") })
        {
            var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            row.Children.Add(new System.Windows.Controls.Border
            { Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Background = Paint("#12305A"), BorderBrush = Paint("#3B7FC4"), BorderThickness = new Thickness(1), Child = new System.Windows.Controls.TextBlock { Text = number, FontWeight = System.Windows.FontWeights.Bold, FontSize = 12, Foreground = Paint("#8FDCFF"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center } });
            row.Children.Add(new System.Windows.Controls.TextBlock { Text = text, FontSize = 13.5, Foreground = Paint("#D4EAFA"), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center, TextWrapping = System.Windows.TextWrapping.Wrap });
            steps.Children.Add(row);
        }
        panel.Children.Add(steps);
        panel.Children.Add(new System.Windows.Controls.Border { CornerRadius = new CornerRadius(12), Background = Paint("#0A1A30"), BorderBrush = Paint("#1E3A5C"), BorderThickness = new Thickness(1), Padding = new Thickness(14, 11, 14, 11), MinHeight = 44, Margin = new Thickness(0, 10, 0, 16), Child = status });
        panel.Children.Add(premium);
        panel.Children.Add(login);
        panel.Children.Add(retry);
        panel.Children.Add(cancel);
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Schon im LiveDeck angemeldet? Dann startet die Spielesammlung ohne weitere Anmeldung. Premium, die 72-Stunden-Testphase, ein Empfehlungsmonat oder eine Admin-Freigabe schalten sie frei.", TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 12), FontSize = 12, Foreground = Paint("#7F9DBC"), LineHeight = 18 });
        var close = new System.Windows.Controls.Button { Content = "Beenden", MinHeight = 38, Style = quiet };
        close.Click += (_, _) => Close(); panel.Children.Add(close);
        // login passes fresh = true, which forces the browser flow. retry passes false, which only
        // checks the existing session when there is one.
        login.Click += async (_, _) => await Run(true); retry.Click += async (_, _) => await Run(false);
        // Cancelling lifetime also cancels the linked operation token, so a pending request ends
        // and RunDialog leaves the closed window's controls alone.
        Closed += (_, _) => lifetime.Cancel();
        // A restored session is checked at once without the browser; otherwise the dialog waits
        // for a click.
        Loaded += async (_, _) => { api.Restore(); if (api.HasSession) await Run(false); else status.Text = "Bereit. Die Anmeldung öffnet deinen Browser."; };
    }

    /// <summary>
    /// Converts a hex colour string to a brush; an invalid string throws.
    /// </summary>
    private static System.Windows.Media.Brush Paint(string color) => (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(color)!;

    /// <summary>
    /// Returns immediately if a run is active. Otherwise it locks the buttons, shows cancel, and
    /// creates a source linked to lifetime, so either the cancel button or closing the window stops
    /// the run. Any earlier premium prompt is hidden.
    /// </summary>
    private async Task Run(bool fresh)
    {
        if (working) return;
        working = true; login.IsEnabled = retry.IsEnabled = false; cancel.Visibility = Visibility.Visible;
        operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        status.Text = "Verbindung zum Anmeldeserver wird hergestellt …";
        premium.Visibility = Visibility.Collapsed;
        await RunDialog(fresh);
    }

    /// <summary>
    /// On success, closes the dialog with a true result. Cancellation shows "aborted" when the
    /// operation token fired, and "took too long" when it came from elsewhere; it shows nothing if
    /// the window is gone. An HttpRequestException with a status code means the server answered, so
    /// its message is shown; without one it is reported as no internet connection. Any other error
    /// shows its message, and if NeedsPremium is set, the upgrade button is shown and retry is
    /// relabelled. The finally block always disposes the source and clears working, and re-enables
    /// the buttons only while the window lives.
    /// </summary>
    private async Task RunDialog(bool fresh)
    {
        try
        {
            // The callback receives the login page URI; it updates the status text and opens the
            // page in the browser.
            if (fresh || !api.HasSession) await api.Login(u => { status.Text = "Im Browser anmelden und diesen PC freigeben. Danach geht es hier automatisch weiter."; Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }, operation!.Token);
            else await api.Check(operation!.Token);
            // Setting DialogResult on a window that has already closed throws, hence the lifetime
            // check.
            if (!lifetime.IsCancellationRequested) DialogResult = true;
        }
        catch (OperationCanceledException)
        { if (!lifetime.IsCancellationRequested) status.Text = operation!.IsCancellationRequested ? "Anmeldung abgebrochen. Du kannst sie erneut starten." : "Die Anmeldung hat zu lange gedauert. Bitte erneut versuchen."; }
        catch (HttpRequestException x) { status.Text = x.StatusCode.HasValue ? x.Message : "Keine Internetverbindung. Die Spielesammlung prüft beim Start einmal deine Freischaltung. Verbinde den PC mit dem Internet und klicke dann auf „Erneut prüfen“."; }
        catch (Exception x) { status.Text = x.Message; if (api.NeedsPremium) { premium.Visibility = Visibility.Visible; retry.Content = "Erneut prüfen (nach dem Upgrade)"; } }
        finally { operation!.Dispose(); operation = null; working = false; if (!lifetime.IsCancellationRequested) { login.IsEnabled = retry.IsEnabled = true; cancel.Visibility = Visibility.Collapsed; } }
    }
}

/// <summary>
/// Application entry point and startup sequence.
/// </summary>
internal sealed class GameApp : Application
{
    /// <summary>
    /// WPF requires an STA thread. With exactly three arguments led by --apply-update, the process
    /// applies an update and exits without any UI.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // StartInstaller starts the downloaded exe with these arguments.
        if (args.Length == 3 && args[0] == "--apply-update")
        {
            GameUpdater.ApplyDownloadedUpdate(args[1], args[2]);
            return;
        }
        // OnExplicitShutdown keeps the app alive when the login dialog closes; otherwise WPF would
        // shut down before the main window opens.
        var app = new GameApp { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // Anything but true, such as closing the dialog or pressing Beenden, ends the program
        // here.
        if (new GameLoginWindow(new GameAccessClient()).ShowDialog() != true) return;
        var host = new GameHost();
        var window = new GameMainWindow(host);
        // Switched before Run, so closing the main window ends the app.
        app.ShutdownMode = ShutdownMode.OnMainWindowClose;
        app.Run(window);
    }
}

/// <summary>
/// Status window for a running host. It shows the addresses to paste elsewhere, live counters and
/// update progress.
/// </summary>
internal sealed class GameMainWindow : Window
{
    /// <summary>
    /// Passed to LiveStudioUrl to build the third address.
    /// </summary>
    private const string BridgeOrigin = "https://app.castmonkey.com";
    private readonly GameHost host;
    private readonly System.Windows.Controls.TextBlock status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new Thickness(0, 0, 0, 12) };
    private readonly System.Windows.Controls.TextBlock clients = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly System.Windows.Controls.TextBlock stats = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly System.Windows.Controls.TextBlock update = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0), Text = "Suche nach Updates …" };

    public GameMainWindow(GameHost host)
    {
        this.host = host;
        var receiver = host.Receiver;
        Title = "Dorrotra Spielesammlung XXL";
        Width = 640; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(24) };
        Content = panel;
        panel.Children.Add(status);
        // Each copy button captures its own row's address, because foreach variables are fresh per
        // iteration.
        foreach (var (label, address) in new[] { ("CastMonkey-Webhook", receiver.Url), ("OBS-Browserquelle", receiver.StreamUrl), ("LIVE Studio", receiver.LiveStudioUrl(BridgeOrigin)) })
        {
            var row = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            var copy = new System.Windows.Controls.Button { Content = "Kopieren", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0) };
            copy.Click += (_, _) => Clipboard.SetText(address);
            System.Windows.Controls.DockPanel.SetDock(copy, System.Windows.Controls.Dock.Right);
            row.Children.Add(copy);
            row.Children.Add(new System.Windows.Controls.TextBlock { Text = label + ":", Width = 150, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new System.Windows.Controls.TextBox { Text = address, IsReadOnly = true, VerticalContentAlignment = VerticalAlignment.Center });
            panel.Children.Add(row);
        }
        panel.Children.Add(clients);
        panel.Children.Add(stats);
        panel.Children.Add(update);
        // Refresh touches controls, so it is queued on the UI dispatcher instead of running on
        // whichever thread raises the event.
        receiver.StreamClientsChanged += () => Dispatcher.BeginInvoke(Refresh);
        // A DispatcherTimer ticks on the UI thread, so Refresh needs no marshalling here.
        var timer = new Timer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => Refresh();
        timer.Start();
        // Fills the text right away instead of waiting for the first tick.
        Refresh();
        Loaded += async (_, _) => await CheckUpdate();
        // Closing the window disposes the host, which removes control.dat.
        Closed += (_, _) => { timer.Stop(); host.Dispose(); };
    }

    /// <summary>
    /// Reads one stats snapshot so every number in the line comes from the same moment. Optional
    /// lines are added only when a value is present, with times in local HH:mm:ss.
    /// </summary>
    private void Refresh()
    {
        var receiver = host.Receiver;
        var s = receiver.Stats.Snapshot();
        status.Text = receiver.Status;
        clients.Text = $"Overlay-Verbindungen: {receiver.StreamClients}";
        stats.Text = $"Empfangen: {s.Received} · Weitergegeben: {s.Forwarded} · Abgelehnt: {s.Rejected} · Doppelt: {s.Duplicate} · " +
            $"vom Spiel bestätigt: {s.AckedByGame} · vom Overlay angezeigt: {s.AckedByOverlay}" +
            (s.LastEventAt is { } at ? $"\nLetztes Ereignis: {at.ToLocalTime():HH:mm:ss}" : "") +
            (s.LastSimulationOkAt is { } test ? $"\nTestereignis aus CastMonkey angekommen: {test.ToLocalTime():HH:mm:ss}" : "") +
            (s.LastError is { } error ? $"\nZuletzt: {error}" : "");
    }

    private async Task CheckUpdate()
    {
        try
        {
            var release = await GameUpdater.CheckAsync(typeof(GameApp).Assembly.GetName().Version!.ToString(3));
            if (release is null) { update.Text = "Die Spielesammlung ist aktuell."; return; }
            update.Text = $"Update {release.Version} verfügbar.";
            if (MessageBox.Show($"Version {release.Version} ist verfügbar.\n\n{release.Notes}\n\nJetzt herunterladen und installieren?",
                "Dorrotra Spielesammlung", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // A Progress created on the UI thread posts its callbacks back to it, so setting the
            // text from the handler is fine.
            var path = await GameUpdater.DownloadAsync(release, new Progress<int>(p => update.Text = $"Update wird geladen … {p} %"));
            // The installer receives this executable's path and process id, and Shutdown follows
            // at once so this process exits after the handoff.
            GameUpdater.StartInstaller(path, Environment.ProcessPath!, Environment.ProcessId);
            Application.Current.Shutdown();
        }
        catch (Exception x)
        {
            update.Text = GameUpdater.FriendlyError(x);
            GameLog.Write("Update", x.GetType().Name + ": " + x.Message);
        }
    }
}
