/*
 * Starts the session log with header lines, starts the watchdog as a second copy of this program,
 * and sends the C runtime's stderr into a file next to the log. If the log does not start, none of
 * this follows. Attach logs every button and menu click, Status adds throttled status lines, and a
 * two-second timer logs memory and checks whether the UI thread still works through its queue. End
 * stops the timer before closing the log, then closes the runtime text. AnnounceEarlierCrashes
 * shows reports of earlier runs at start-up.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using ViewIt3D.App.Views;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.Services;

// Führt das Sitzungsprotokoll: Kopfdaten, Klicks, Speicher und ob die Oberfläche noch antwortet. Der Wächter läuft
// als eigener Prozess, die Ausgaben der Laufzeit auf stderr landen in einer eigenen Datei neben dem Protokoll.
internal static class CrashGuard
{
    private const string Release = "RC 1";
    private const double Gb = 1073741824.0;
    private const int StdErrorHandle = -12;
    private const int NoBuffering = 4; // _IONBF

    private static Timer? _timer;
    private static Dispatcher? _dispatcher;
    /// <summary>
    /// Stopwatch timestamps. The UI counts as answering while the answered value is not older than
    /// the sent one, and since both start at zero, the first tick sends the first ping.
    /// </summary>
    private static long _pingSent;
    private static long _pingAnswered;
    /// <summary>
    /// Both start at zero, so the first status line and the first memory line are never throttled.
    /// </summary>
    private static long _lastStatus;
    private static long _lastMemory;
    private static bool _stalled;
    /// <summary>
    /// Set only after a successful redirect; CloseRuntimeText does nothing while it is null.
    /// </summary>
    private static string? _runtimeText;

    public static CrashStore Store { get; } = new(CrashStore.DefaultRoot);

    [DllImport("kernel32.dll")]
    private static extern bool SetStdHandle(int which, nint handle);

    [DllImport("ucrtbase.dll")]
    private static extern nint __acrt_iob_func(uint index);

    [DllImport("ucrtbase.dll", CharSet = CharSet.Unicode)]
    private static extern int _wfreopen_s(out nint file, string path, string mode, nint stream);

    [DllImport("ucrtbase.dll")]
    private static extern int setvbuf(nint stream, nint buffer, int mode, nuint size);

    [DllImport("ucrtbase.dll")]
    private static extern int _fileno(nint stream);

    [DllImport("ucrtbase.dll")]
    private static extern nint _get_osfhandle(int descriptor);

    [DllImport("ucrtbase.dll")]
    private static extern int fclose(nint stream);

    public static void Start(string[] args, double hangSeconds)
    {
        string log = Store.NewSessionPath(DateTime.Now, Environment.ProcessId);

        SessionLog.Start(log,
        [
            "Programm: " + (Release.Length > 0 ? Release + ", " : "") + BuildInfo.Text,
            "Testlauf: " + (args.Contains("--screenshot") ? "ja" : "nein"),
            "Rechner: " + Environment.MachineName + " · Benutzer " + Environment.UserName,
            $"System: {RuntimeInformation.OSDescription} · .NET {Environment.Version} · {Environment.ProcessorCount} Kerne · {GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / Gb:0} GB RAM",
            "Aufruf: " + string.Join(' ', args),
        ]);
        // Without a running log there is no watchdog, no redirect and no timer.
        if (!SessionLog.IsRunning)
        {
            return;
        }

        StartWatchdog(log, hangSeconds);
        RedirectRuntimeText(log);
        _timer = new Timer(_ => Tick(), null, 2000, 2000);
    }

    private static void RedirectRuntimeText(string sessionLog)
    {
        try
        {
            string path = CrashStore.RuntimeTextFor(sessionLog);
            // Stream 2 is the C runtime's stderr. Unbuffered, text written just before the process
            // dies is not lost in a buffer, and the Win32 error handle is pointed at the same file
            // so OS-level writes land there too.
            nint stderr = __acrt_iob_func(2);
            if (_wfreopen_s(out _, path, "w", stderr) != 0)
            {
                return;
            }

            setvbuf(stderr, IntPtr.Zero, NoBuffering, 0);
            SetStdHandle(StdErrorHandle, _get_osfhandle(_fileno(stderr)));
            _runtimeText = path;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }

    private static void CloseRuntimeText()
    {
        if (_runtimeText is null)
        {
            return;
        }

        try
        {
            fclose(__acrt_iob_func(2));
            // An empty file means nothing reached stderr and is removed, so only runs with runtime
            // output keep one.
            if (new FileInfo(_runtimeText).Length == 0)
            {
                File.Delete(_runtimeText);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void StartWatchdog(string sessionLog, double hangSeconds)
    {
        // CrashCheck sets 0 for its runs without watchdog and looks for this log line.
        if (Environment.GetEnvironmentVariable("VIEWIT3D_WATCHDOG") == "0")
        {
            SessionLog.Write("Wächter: ausgeschaltet (VIEWIT3D_WATCHDOG=0)");
            return;
        }

        if (Debugger.IsAttached)
        {
            SessionLog.Write("Wächter: nicht gestartet, ein Debugger ist angehängt");
            return;
        }

        try
        {
            string? exe = Environment.ProcessPath;
            if (exe is null || !Path.GetFileNameWithoutExtension(exe).StartsWith("ViewIt3D", StringComparison.OrdinalIgnoreCase))
            {
                SessionLog.Write("Wächter: nicht gestartet, fremdes Programm (" + Path.GetFileName(exe) + ")");
                return;
            }

            var startInfo = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true };
            // The hang limit uses invariant culture, so 7.5 stays 7.5 and is not written as 7,5.
            foreach (string a in new[] { "--watchdog", Environment.ProcessId.ToString(), sessionLog, "--hang",
                hangSeconds.ToString(CultureInfo.InvariantCulture) })
            {
                startInfo.ArgumentList.Add(a);
            }

            // Disposing frees only the handle; the watchdog keeps running.
            using var watchdog = Process.Start(startInfo);
            SessionLog.Write($"Wächter: gestartet (Prozess {watchdog?.Id})");
        }
        catch (Exception e)
        {
            SessionLog.Write("Wächter: Start fehlgeschlagen (" + e.Message + ")");
        }
    }

    public static void Attach(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        if (!SessionLog.IsRunning)
        {
            return;
        }

        // With handledEventsToo set, clicks already marked handled are still logged, for every
        // ButtonBase and MenuItem in the application.
        EventManager.RegisterClassHandler(typeof(ButtonBase), ButtonBase.ClickEvent, new RoutedEventHandler(OnClick), true);
        EventManager.RegisterClassHandler(typeof(MenuItem), MenuItem.ClickEvent, new RoutedEventHandler(OnClick), true);
    }

    /// <summary>
    /// Announces the crash reports of earlier runs not shown yet: the newest in the notice, with the
    /// count of the others. Unclean ends that no watchdog reported get their report first.
    /// </summary>
    public static void AnnounceEarlierCrashes(Window owner)
    {
        try
        {
            // Unclean ends get a report first, so they count in Pending; with 3 pending, the
            // notice shows one and reports 2 others.
            Store.CollectOrphans(ErrorLog.FilePath);
            var pending = Store.Pending();
            if (pending.Count > 0)
            {
                new CrashNoticeWindow(pending[0], pending.Count - 1, CrashMail.IsOffered) { Owner = owner }.Show();
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Absturzhinweis", e);
        }
    }

    public static void Status(string text)
    {
        // Empty text is dropped, and so is text within 300 ms of the last logged line; changes at
        // 0, 100 and 400 ms log the first and the third.
        if (!SessionLog.IsRunning || text.Length == 0 || Stopwatch.GetElapsedTime(_lastStatus).TotalMilliseconds < 300)
        {
            return;
        }

        _lastStatus = Stopwatch.GetTimestamp();
        SessionLog.Write("Status: " + text);
    }

    public static void End()
    {
        // The timer goes first so that no tick writes after the log has ended.
        _timer?.Dispose();
        SessionLog.End();
        CloseRuntimeText();
    }

    private static void OnClick(object sender, RoutedEventArgs e)
    {
        // Ein Klick auf einen inneren Knopf kommt auch beim äußeren an, gezählt wird er nur einmal.
        if (!ReferenceEquals(sender, e.OriginalSource) && e.OriginalSource is ButtonBase or MenuItem)
        {
            return;
        }

        try
        {
            string state = sender is ToggleButton toggle ? (toggle.IsChecked == true ? " (an)" : " (aus)") : "";
            SessionLog.Write("Klick: " + Label((FrameworkElement)sender) + state);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Tries in order the automation name, string content or header, the first TextBlock inside
    /// that content, a string tooltip, the element Name and finally the type name.
    /// </summary>
    private static string Label(FrameworkElement element)
    {
        string? name = AutomationProperties.GetName(element);
        if (!string.IsNullOrEmpty(name))
        {
            return name;
        }

        object? inhalt = element switch
        {
            ContentControl c => c.Content,
            HeaderedItemsControl h => h.Header,
            _ => null,
        };

        if (inhalt is string { Length: > 0 } text)
        {
            return text;
        }

        if (inhalt is DependencyObject node && FirstText(node) is { Length: > 0 } first)
        {
            return first;
        }

        if (element.ToolTip is string { Length: > 0 } tip)
        {
            return tip;
        }

        return element.Name.Length > 0 ? element.Name : element.GetType().Name;
    }

    /// <summary>
    /// Depth-first over the logical tree; returns the first non-empty TextBlock text, or null.
    /// </summary>
    private static string? FirstText(DependencyObject node)
    {
        if (node is TextBlock { Text.Length: > 0 } block)
        {
            return block.Text;
        }

        foreach (object child in LogicalTreeHelper.GetChildren(node))
        {
            if (child is DependencyObject d && FirstText(d) is { } text)
            {
                return text;
            }
        }

        return null;
    }

    private static void Tick()
    {
        try
        {
            if (Stopwatch.GetElapsedTime(_lastMemory).TotalSeconds >= 30)
            {
                _lastMemory = Stopwatch.GetTimestamp();
                using var self = Process.GetCurrentProcess();
                var info = GC.GetGCMemoryInfo();
                SessionLog.Write($"Speicher: Prozess {self.PrivateMemorySize64 / Gb:0.0} GB, .NET {GC.GetTotalMemory(false) / Gb:0.0} GB, Rechner {info.MemoryLoadBytes / Gb:0.0} von {info.TotalAvailableMemoryBytes / Gb:0.0} GB belegt");
            }

            // Before Attach there is no dispatcher, so only memory is logged.
            if (_dispatcher is null)
            {
                return;
            }

            // Die Oberfläche antwortet, wenn ihre Warteschlange den letzten Ping abgearbeitet hat.
            if (Interlocked.Read(ref _pingAnswered) >= _pingSent)
            {
                if (_stalled)
                {
                    // The duration counts from the ping that went unanswered, because _pingSent is
                    // reset only after this line.
                    SessionLog.Write($"Oberfläche antwortet wieder (stand rund {Stopwatch.GetElapsedTime(_pingSent).TotalSeconds:0} s)");
                }

                _stalled = false;
                _pingSent = Stopwatch.GetTimestamp();
                // Queued at Input priority, the ping stamps _pingAnswered once the UI thread
                // reaches it.
                _dispatcher.BeginInvoke(DispatcherPriority.Input,
                    new Func<long>(() => Interlocked.Exchange(ref _pingAnswered, Stopwatch.GetTimestamp())));
            }
            else if (!_stalled && Stopwatch.GetElapsedTime(_pingSent).TotalSeconds > 5)
            {
                // Logged once per stall: if a ping sent at 0 s is still unanswered at the ticks at
                // 2 and 4 s, the tick at 6 s is past 5 s and logs, and later ticks stay quiet
                // until the answer arrives.
                _stalled = true;
                SessionLog.Write("Oberfläche antwortet seit 5 s nicht");
            }
        }
        catch (Exception)
        {
        }
    }
}
