/*
 * Runs the program once per crash case as a child process with --screenshot and --crashtest, each
 * with its own crash store folder. After each child ends it waits for the watchdog, then checks
 * the report, dump, session log and runtime text against the case. RunApp hands the folder and the
 * watchdog switch to the child through environment variables, and WaitForWatchdog blocks until no
 * session log is in use. After the cases, one more run renders the start-up crash notice for the
 * report left in the av folder, and the summary is written into the file named by the second
 * argument.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.Services;

// Arbeitsmodus "Absturzprobe": provoziert jeden Absturzweg mit einem eigenen Programmaufruf mit --screenshot.
// Jeder Fall bekommt ein eigenes Protokollverzeichnis. Geprüft wird nach dem Ende jedes Kindaufrufs.
internal static class CrashCheck
{
    /// <summary>
    /// Kind is both the --crashtest value and the folder name. Expected null means no report may
    /// exist, Dump null means the report folder may hold no .dmp file, and RuntimeSays is only
    /// checked when set.
    /// </summary>
    private sealed record Case(string Kind, CrashKind? Expected, string Dump,
        string[] ReportContains, string[] LogContains, string? RuntimeSays = null, bool Watchdog = true);

    /// <summary>
    /// Both kill entries share a Kind, so the argument kill selects both; the folder
    /// kill_ohne_waechter keeps their stores apart.
    /// </summary>
    private static readonly Case[] Cases =
    [
        new("none", null, null!, [], ["Ende sauber"]),
        new("av", CrashKind.Crash, "Absturz.dmp",
            ["0xC0000005", "Zugriffsverletzung beim Schreiben", "svo_crash_test", "Stelle: ViewIt3DOcct.dll+0x"],
            ["> Brücke svo_crash_test(1)"], RuntimeSays: "Fatal error"),
        new("stackoverflow", CrashKind.Crash, "Absturz.dmp",
            ["0xC00000FD", "Stapelüberlauf", "CrashTestOverflow"],
            ["> Brücke svo_crash_test(2)"], RuntimeSays: "Stack overflow"),
        new("managed", CrashKind.Crash, "Absturz.dmp",
            ["0xE0434352"], ["Fehler [Thread] InvalidOperationException: Absturztest"],
            RuntimeSays: "Unhandled exception"),
        new("failfast", CrashKind.Crash, null!,
            ["0x80131623", "FailFast"], ["Absturztest: failfast"], RuntimeSays: "Absturztest: FailFast"),
        new("caught", CrashKind.Swallowed, "Ausnahme-1.dmp",
            ["Abgefangene Ausnahmen in nativem Code (1)", "0xC0000005", "svo_crash_test"],
            ["< Brücke svo_crash_test(3)", "Ende sauber"]),
        new("hang", CrashKind.Hang, "Haenger-1.dmp",
            ["Oberfläche antwortet seit", "antwortet wieder"],
            ["Oberfläche antwortet seit 5 s nicht", "Ende sauber"]),
        new("kill", CrashKind.Aborted, null!, ["Ende: Code 0x"], ["Absturztest: kill"]),
        new("kill", CrashKind.Aborted, null!, ["Wächter: lief nicht"],
            ["Wächter: ausgeschaltet"], Watchdog: false),
    ];

    /// <summary>
    /// Arguments from index 2 on restrict the run to those kinds; with none given, every case runs.
    /// Returns 2 for too few arguments, 0 when all cases passed and 1 otherwise.
    /// </summary>
    public static int Run(string[] args)
    {
        if (args.Length < 2)
        {
            return 2; // Aufruf falsch
        }

        string src = Path.GetFullPath(args[1]);
        string quelle = Path.GetDirectoryName(src)!, name = Path.GetFileNameWithoutExtension(src);
        // For args[1] = probe.txt the stores go under probe_ablage beside it, and probe.txt itself
        // is overwritten with the summary.
        string ablage = Path.Combine(quelle, name + "_ablage");
        var nur = args.Skip(2).ToHashSet();

        var ergebnis = new StringBuilder();
        int fehler = 0;

        if (Directory.Exists(ablage))
        {
            // Old stores are removed so that reports of an earlier run are not counted again.
            Directory.Delete(ablage, recursive: true);
        }

        foreach (var fall in Cases.Where(c => nur.Count == 0 || nur.Contains(c.Kind)))
        {
            string ordner = fall.Watchdog ? fall.Kind : fall.Kind + "_ohne_waechter";
            string dir = Path.Combine(ablage, ordner);
            Directory.CreateDirectory(dir);
            var store = new CrashStore(dir);

            var sw = Stopwatch.StartNew();
            // A child still running after two minutes is killed and yields -1, printed below as
            // 0xFFFFFFFF.
            int exit = RunApp(dir, fall.Watchdog, "--screenshot", Path.Combine(dir, "bild.png"), "--crashtest", fall.Kind);
            double lauf = sw.Elapsed.TotalSeconds;

            // The checks start only once no session log is in use any more, or after 90 seconds.
            WaitForWatchdog(store, seconds: 90);
            if (!fall.Watchdog)
            {
                // Without a watchdog no report was written, so the store builds one from the
                // unclean session, as a normal start would.
                store.CollectOrphans(null);
            }

            var problems = new List<string>();
            var reports = store.Reports();
            string text = $"Ende 0x{exit:X8}, Lauf {lauf:0.0} s, Bericht nach {sw.Elapsed.TotalSeconds:0.0} s";

            // Ohne erwarteten Absturz: kein Bericht, nur das Sitzungsprotokoll.
            if (fall.Expected is null)
            {
                if (reports.Count > 0)
                {
                    problems.Add("unerwarteter Bericht „" + CrashStore.KindText(reports[0].Kind) + "“");
                }

                // The no-crash case has no report folder, so the first log in the sessions folder
                // is searched instead.
                CheckLog(Directory.GetFiles(store.SessionsDir, "*.log").FirstOrDefault(), fall.LogContains, problems);
            }
            else if (reports.Count != 1)
            {
                // A crash case must leave exactly one report; otherwise the detail checks are
                // skipped.
                problems.Add($"{reports.Count} Berichte statt einem");
            }
            else
            {
                var r = reports[0];
                if (r.Kind != fall.Expected)
                {
                    problems.Add($"Art „{CrashStore.KindText(r.Kind)}“ statt „{CrashStore.KindText(fall.Expected.Value)}“");
                }

                // CrashGuard.Start marks runs with --screenshot as test runs, and every child here
                // gets that flag.
                if (!r.TestRun)
                {
                    problems.Add("nicht als Testlauf gekennzeichnet");
                }

                string bericht = File.ReadAllText(Path.Combine(r.Folder, "Bericht.txt"));
                foreach (string wunsch in fall.ReportContains)
                {
                    if (!bericht.Contains(wunsch, StringComparison.Ordinal))
                    {
                        problems.Add("Bericht ohne „" + wunsch + "“");
                    }
                }

                CheckLog(Path.Combine(r.Folder, "Sitzung.log"), fall.LogContains, problems);

                string textAuf = Path.Combine(r.Folder, "Laufzeit.txt");
                if (fall.RuntimeSays is not null
                    && (!File.Exists(textAuf) || !File.ReadAllText(textAuf).Contains(fall.RuntimeSays, StringComparison.Ordinal)))
                {
                    problems.Add("Laufzeit.txt ohne „" + fall.RuntimeSays + "“");
                }

                var dumps = Directory.GetFiles(r.Folder, "*.dmp");
                if (fall.Dump is null && dumps.Length > 0)
                {
                    problems.Add("Abbild, wo keins sein sollte");
                }
                else if (fall.Dump is not null)
                {
                    var info = new FileInfo(Path.Combine(r.Folder, fall.Dump));
                    // A dump under 100,000 bytes counts as missing; a passing one adds its size,
                    // e.g. 2,621,440 bytes gives 2.5 MB.
                    if (!info.Exists || info.Length < 100_000)
                    {
                        problems.Add($"Abbild {fall.Dump} fehlt oder ist zu klein");
                    }
                    else
                    {
                        text += $", {fall.Dump} {info.Length / 1048576.0:0.0} MB";
                    }
                }

                // A test run's report must not stay pending, or the next normal start would
                // announce it.
                if (store.Pending().Count > 0)
                {
                    problems.Add("Testlauf würde beim nächsten Start gemeldet");
                }

                text += ", " + (r.Place.Length > 0 ? r.Place : "ohne Stelle");
            }

            if (problems.Count > 0)
            {
                fehler++;
            }

            ergebnis.AppendLine((problems.Count == 0 ? "ok    " : "FEHLER") + $" {ordner}: {text}"
                + (problems.Count > 0 ? " | " + string.Join("; ", problems) : ""));
        }

        // Die Meldung beim nächsten Start: der Bericht aus „av“ wartet schon.
        string av = Path.Combine(ablage, "av");
        // Runs only if the av case left a report. The check expects the notice image, a _mail.png
        // beside it and a .txt, e.g. hinweis.png, hinweis_mail.png and hinweis.txt.
        if (Directory.Exists(av) && new CrashStore(av).Reports().Count > 0)
        {
            string bild = Path.Combine(ablage, "hinweis.png");
            RunApp(av, false, "--screenshot", Path.Combine(ablage, "hinweis_lauf.png"), "--crashnotice", bild);

            string txt = Path.ChangeExtension(bild, ".txt");
            bool bildDa = File.Exists(bild) && File.Exists(Path.ChangeExtension(bild, null) + "_mail.png")
                && File.Exists(txt);
            if (!bildDa)
            {
                fehler++;
            }

            ergebnis.AppendLine((bildDa ? "ok    " : "FEHLER") + " hinweis: "
                + (File.Exists(txt) ? File.ReadAllText(txt).ReplaceLineEndings(" || ") : "kein Bild"));
        }

        ergebnis.AppendLine(fehler == 0 ? "Alles in Ordnung." : $"{fehler} Fälle fehlgeschlagen.");
        File.WriteAllText(src, ergebnis.ToString());

        return fehler == 0 ? 0 : 1;
    }

    /// <summary>
    /// A null path or missing file adds one problem and skips the needles; otherwise each needle
    /// not found by ordinal match adds its own problem.
    /// </summary>
    private static void CheckLog(string? log, string[] needles, List<string> problems)
    {
        if (log is null || !File.Exists(log))
        {
            problems.Add("Sitzungsprotokoll fehlt");
            return;
        }

        string text = File.ReadAllText(log);
        foreach (string n in needles)
        {
            if (!text.Contains(n, StringComparison.Ordinal))
            {
                problems.Add("Protokoll ohne „" + n + "“");
            }
        }
    }

    /// <summary>
    /// The values are set on this process's environment, which the child inherits, so they also
    /// stay set for later children and each call sets both.
    /// </summary>
    private static int RunApp(string crashDir, bool watchdog, params string[] args)
    {
        Environment.SetEnvironmentVariable("VIEWIT3D_CRASH_DIR", crashDir);
        Environment.SetEnvironmentVariable("VIEWIT3D_WATCHDOG", watchdog ? "1" : "0");

        var startInfo = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true };
        foreach (string a in args)
        {
            startInfo.ArgumentList.Add(a);
        }

        using var child = Process.Start(startInfo)!;
        if (!child.WaitForExit(120_000))
        {
            child.Kill();
            return -1;
        }

        return child.ExitCode;
    }

    private static void WaitForWatchdog(CrashStore store, double seconds)
    {
        var sw = Stopwatch.StartNew();
        Thread.Sleep(300); // dem Wächter Zeit lassen, überhaupt anzufangen
        // Polls every 200 ms while any log in the sessions folder is still in use, giving up after
        // the given seconds; a missing folder ends the wait at once.
        while (sw.Elapsed.TotalSeconds < seconds
            && Directory.Exists(store.SessionsDir)
            && Directory.GetFiles(store.SessionsDir, "*.log").Any(SessionLog.IsInUse))
        {
            Thread.Sleep(200);
        }
    }
}
