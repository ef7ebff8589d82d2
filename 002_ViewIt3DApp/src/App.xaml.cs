using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.Services;
using ViewIt3D.App.ViewModels;
using ViewIt3D.App.Views;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Licensing;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App;

/// <summary>
/// The composition root: licence state and agreement, then renderer, scene, viewport, view model
/// and main window. A test run (<c>--screenshot</c>) asks nothing, takes its pictures, runs the
/// crash test named by <c>--crashtest</c> and ends.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        CrashGuard.Attach(Dispatcher);
        // Both only log; the crash itself goes on to the watchdog, which reports it.
        DispatcherUnhandledException += (_, a) => ErrorLog.Write("Oberfläche", a.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, a) => ErrorLog.Write("Thread", a.ExceptionObject as Exception);

        MainViewModel.NonInteractive = e.Args.Contains("--screenshot");
        var store = new SettingsStore(SettingsStore.DefaultFilePath);
        var stored = store.Load();
        L.SetLanguage(stored.Language);
        WpfImageReaders.Register();
        LicenseState.Init(false);

        // Declining the agreement ends the program before any window of it opens.
        if (!MainViewModel.NonInteractive && !AgreementAccepted(stored.Theme))
        {
            Shutdown();
            return;
        }

        var renderer = new Renderer();
        var scene = new Scene();
        var viewport = new Viewport3D(renderer, scene);
        var viewModel = new MainViewModel(renderer, scene, viewport, store);
        var window = new MainWindow(viewModel, viewport);
        // Where it was last closed, and maximized when it was.
        var (bounds, maximized) = viewModel.MainWindowPlacement;
        MainViewModel.PlaceWindow(window, bounds);
        if (maximized) window.WindowState = WindowState.Maximized;
        // Until here ShutdownMode is explicit, so closing the agreement did not end the program.
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();

        if (MainViewModel.NonInteractive) RunTest(e.Args, window);
        else CrashGuard.AnnounceEarlierCrashes(window);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        CrashGuard.End();
        base.OnExit(e);
    }

    /// <summary>
    /// Asks for the licence agreement unless its current version is stored as accepted; false when
    /// it was declined.
    /// </summary>
    private static bool AgreementAccepted(AppTheme theme)
    {
        var acceptance = new EulaAcceptance(EulaAcceptance.DefaultFilePath);
        if (acceptance.IsAccepted(Eula.Version)) return true;
        var dialog = new EulaWindow(true, theme) { WindowStartupLocation = WindowStartupLocation.CenterScreen };
        dialog.ShowDialog();
        if (!dialog.Accepted) return false;
        // Not stored, the agreement is asked for again at the next start; this run goes on.
        try { acceptance.Accept(Eula.Version); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ErrorLog.Write("Lizenzvereinbarung", ex); }
        return true;
    }

    /// <summary>
    /// Once the window is idle: the crash notice pictures (<c>--crashnotice</c>), the window picture
    /// (<c>--screenshot</c>), the crash test (<c>--crashtest</c>), then the end.
    /// </summary>
    private async void RunTest(string[] args, Window window)
    {
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        if (Value(args, "--crashnotice") is { } notice) await CrashNoticePicturesAsync(notice);
        if (Value(args, "--screenshot") is { } shot) MainViewModel.RealWindowShot(window, shot);
        if (Value(args, "--crashtest") is { } kind) await CrashTestAsync(kind);
        Shutdown();
    }

    /// <summary>
    /// The notice for the newest report, without and with the mail button ("x.png", "x_mail.png"),
    /// and what each shows in "x.txt".
    /// </summary>
    private async Task CrashNoticePicturesAsync(string picture)
    {
        var reports = CrashGuard.Store.Reports();
        if (reports.Count == 0) return;
        var lines = new List<string>();
        foreach (var (mail, file) in new[] { (false, picture), (true, Path.ChangeExtension(picture, null) + "_mail.png") })
        {
            var notice = new CrashNoticeWindow(reports[0], reports.Count - 1, mail);
            notice.Show();
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            MainViewModel.RealWindowShot(notice, file);
            lines.Add(notice.DescribeForTest());
            notice.Close();
        }
        File.WriteAllLines(Path.ChangeExtension(picture, ".txt"), lines);
    }

    /// <summary>Fails the way the crash check expects of <paramref name="kind"/>; "none" does nothing.</summary>
    private static async Task CrashTestAsync(string kind)
    {
        SessionLog.Write("Absturztest: " + kind);
        switch (kind)
        {
            case "av": StepImporter.CrashTest(1); break;
            case "stackoverflow": StepImporter.CrashTest(2); break;
            case "caught": StepImporter.CrashTest(3); break;
            case "managed":
                // Joined, so the program cannot end in order before the thread's exception ends it.
                var thread = new Thread(() => throw new InvalidOperationException("Absturztest"));
                thread.Start();
                thread.Join();
                break;
            case "failfast": Environment.FailFast("Absturztest: FailFast"); break;
            case "kill":
                using (var self = Process.GetCurrentProcess()) self.Kill();
                break;
            case "hang":
                // Long past the guard's 5 s and the watchdog's limit; then time to see it answer again.
                Thread.Sleep(TimeSpan.FromSeconds(15));
                await Task.Delay(TimeSpan.FromSeconds(3));
                break;
        }
    }

    /// <summary>The argument after <paramref name="name"/>, or null.</summary>
    private static string? Value(string[] args, string name) =>
        Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
}
