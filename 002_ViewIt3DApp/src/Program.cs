using ViewIt3D.App.Services;

namespace ViewIt3D.App;

/// <summary>
/// Eigener Startpunkt statt <c>ApplicationDefinition</c>. Mit eigener
/// <c>public static int Main</c> bleibt das Hauptprogramm eindeutig.
/// </summary>
public static class Program
{
    /// <summary>
    /// Der Exe-Startpfad ist derselbe für das Programm wie für Wächter und Absturzprüfung.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // These two modes return before any WPF application is created.
        if (args.Length > 0 && args[0] == "--watchdog")
            return CrashWatchdog.Run(args);
        if (args.Length > 0 && args[0] == "--crashcheck")
            return CrashCheck.Run(args);

        var crashScreenshot = args.Contains("--screenshot");
        // "--crashtest hang" gives 3, otherwise "--screenshot" gives 0, otherwise 15.
        double crashMoves = Array.IndexOf(args, "--crashtest") is var i and >= 0
                            && i + 1 < args.Length && args[i + 1] == "hang" ? 3
                          : crashScreenshot                                 ? 0 : 15;

        // The guard is started before the App object exists.
        CrashGuard.Start(args, crashMoves);

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
