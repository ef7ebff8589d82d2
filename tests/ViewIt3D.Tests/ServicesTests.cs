/*
 * Tests session logging, crash reports, settings storage and load-time estimates, each working in
 * a TempDir. SessionFile fakes a session log in SessionLog's line format, so CrashStore can read
 * the build, the test-run flag and whether the session ended. The crash tests follow the store's
 * cycle: write a report, list it, announce it through Pending, prune, and turn unended sessions
 * without a report into Aborted reports.
 */
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Services;

namespace ViewIt3D.Tests;

public sealed class ServicesTests
{
    /// <summary>A session log as SessionLog writes it: time-stamped header, optionally the clean end.</summary>
    private static string SessionFile(CrashStore store, DateTime start, bool testRun, bool ended)
    {
        string log = store.NewSessionPath(start, 4711);
        // File.WriteAllLines does not create folders, so the sessions folder must exist first.
        Directory.CreateDirectory(store.SessionsDir);
        // The "Programm:" line supplies the Build text of reports and "Testlauf:" with ja or nein
        // the test-run flag; only an ended session gets the closing "<" line and the "Ende sauber"
        // marker.
        File.WriteAllLines(log, new[]
        {
            "10:00:00.000 Programm: RC 1, Build 7",
            "10:00:00.001 Testlauf: " + (testRun ? "ja" : "nein"),
            "10:00:01.000 > Brücke svo_load: teil.step",
        }.Concat(ended ? ["10:00:02.000 < Brücke svo_load: teil.step (1000 ms)", "10:00:03.000 Ende sauber"] : []));
        return log;
    }

    [Fact]
    public void SessionLog_ReadsAsEndedCleanlyOnlyAfterEnd()
    {
        using var dir = new TempDir();
        string log = Path.Combine(dir.Path, "Sitzungen", "s.log");
        // SessionLog is static, so End must run in the finally block, or later tests would still
        // see a running session.
        SessionLog.Start(log, ["Programm: Test"]);
        try
        {
            Assert.True(SessionLog.IsRunning);
            SessionLog.Write("Klick: Öffnen");
            // Disposing the scope writes the "<" line with its duration, which is checked further
            // down.
            using (SessionLog.Scope("Brücke svo_load: a.step")) { }
            // A running (or crashed) session is held open and has no clean end yet.
            Assert.True(SessionLog.IsInUse(log));
            Assert.False(SessionLog.EndedCleanly(log));
        }
        finally
        {
            // End writes the clean-end marker and frees the file, which IsInUse and EndedCleanly
            // then show.
            SessionLog.End();
        }

        Assert.False(SessionLog.IsRunning);
        Assert.False(SessionLog.IsInUse(log));
        Assert.True(SessionLog.EndedCleanly(log));
        string text = File.ReadAllText(log);
        Assert.Contains(" Programm: Test", text);
        Assert.Contains(" Klick: Öffnen", text);
        Assert.Contains(" > Brücke svo_load: a.step", text);
        Assert.Contains(" < Brücke svo_load: a.step (", text);
        // After the end, writing is a no-op and the marker stays last.
        SessionLog.Write("zu spät");
        Assert.True(SessionLog.EndedCleanly(log));
    }

    [Fact]
    public void CrashStore_WritesListsAnnouncesOnceAndPrunes()
    {
        using var dir = new TempDir();
        var store = new CrashStore(dir.Path);
        // A fixed time lets report times be compared exactly and ordered hour by hour.
        var t = new DateTime(2026, 3, 1, 10, 0, 0);
        string errorLog = dir.File("Fehler.log", "Fehler [Thread] InvalidOperationException");
        string first = SessionFile(store, t, testRun: false, ended: false);
        // The "Stelle:" line becomes the report's Place, and the error log is copied into the
        // report folder as Fehler.log.
        store.WriteReport(first, CrashKind.Crash, t, ["Ausnahme: 0xC0000005", "Stelle: ViewIt3DOcct.dll+0x1A2B"], errorLog);

        var report = Assert.Single(store.Reports());
        Assert.Equal((CrashKind.Crash, t, false, "RC 1, Build 7", "ViewIt3DOcct.dll+0x1A2B"),
            (report.Kind, report.Time, report.TestRun, report.Build, report.Place));
        Assert.Contains("0xC0000005", File.ReadAllText(Path.Combine(report.Folder, "Bericht.txt")));
        Assert.Contains("> Brücke svo_load", File.ReadAllText(Path.Combine(report.Folder, "Sitzung.log")));
        Assert.True(File.Exists(Path.Combine(report.Folder, "Fehler.log")));
        // The notice shows a report once; a test run is never announced.
        Assert.Single(store.Pending());
        Assert.Empty(store.Pending());
        store.WriteReport(SessionFile(store, t.AddHours(1), testRun: true, ended: true), CrashKind.Hang, t.AddHours(1), [], null);
        Assert.Empty(store.Pending());

        store.WriteReport(SessionFile(store, t.AddHours(2), false, false), CrashKind.Crash, t.AddHours(2), [], null);
        // Three reports exist at t, t+1h and t+2h; keeping two drops the oldest, Reports lists
        // newest first, and only one session log remains.
        store.Prune(keepSessions: 1, keepReports: 2);
        Assert.Equal([t.AddHours(2), t.AddHours(1)], store.Reports().Select(r => r.Time));
        Assert.Single(Directory.GetFiles(store.SessionsDir, "*.log"));
    }

    [Fact]
    public void CrashStore_CollectOrphans_ReportsOnlyUnendedSessionsWithoutReport()
    {
        using var dir = new TempDir();
        var store = new CrashStore(dir.Path);
        var t = new DateTime(2026, 3, 1, 10, 0, 0);
        SessionFile(store, t, testRun: false, ended: true);
        string orphan = SessionFile(store, t.AddMinutes(1), testRun: false, ended: false);
        string reported = SessionFile(store, t.AddMinutes(2), testRun: false, ended: false);
        store.WriteReport(reported, CrashKind.Crash, t.AddMinutes(2), [], null);

        // Of three sessions, the first ended cleanly and the third already has a report, so only
        // the second is collected, as an Aborted report in its own ReportDirFor folder.
        var found = Assert.Single(store.CollectOrphans(null));
        Assert.Equal(store.ReportDirFor(orphan), found.Folder);
        Assert.Equal(CrashKind.Aborted, found.Kind);
        Assert.Contains("Wächter: lief nicht", File.ReadAllText(Path.Combine(found.Folder, "Bericht.txt")));
        // Once reported, the session is no orphan any more.
        Assert.Empty(store.CollectOrphans(null));
        // Two reports: the one written explicitly and the one made for the orphan.
        Assert.Equal(2, store.Reports().Count);
    }

    [Fact]
    public void SettingsStore_SavesAndLoads_CorruptFileGivesDefaults()
    {
        using var dir = new TempDir();
        string path = Path.Combine(dir.Path, "ViewIt3D", "Einstellungen.json");
        var store = new SettingsStore(path);
        // With no file yet, Load gives the defaults, here a scale of 0.75.
        Assert.Equal(0.75, store.Load().SelectionToolScale);

        var settings = store.Load();
        settings.MeasureUnit = "in";
        settings.Theme = AppTheme.Dark;
        settings.ToolbarStyle = ToolbarStyle.SmallIcons;
        settings.RecentFiles.Add(@"C:\Daten\teil.step");
        settings.DepthMap = new DepthMapParameters { DepthScale = 0.5 };
        settings.LoadHistory.Add(new LoadRecord(".stl", 1000, 2));
        store.Save(settings);

        // A new store instance proves the values come from the file, not from memory.
        var loaded = new SettingsStore(path).Load();
        Assert.Equal("in", loaded.MeasureUnit);
        Assert.Equal(AppTheme.Dark, loaded.Theme);
        Assert.Equal(ToolbarStyle.SmallIcons, loaded.ToolbarStyle);
        Assert.Equal([@"C:\Daten\teil.step"], loaded.RecentFiles);
        Assert.Equal(0.5, loaded.DepthMap.DepthScale);
        Assert.Equal(new LoadRecord(".stl", 1000, 2), Assert.Single(loaded.LoadHistory));

        // Truncated JSON makes Load fall back to the defaults ("mm", no recent files) instead of
        // throwing.
        File.WriteAllText(path, "{ \"MeasureUnit\": ");
        var fallback = store.Load();
        Assert.Equal("mm", fallback.MeasureUnit);
        Assert.Empty(fallback.RecentFiles);
    }

    [Fact]
    public void LoadTimeEstimator_ScalesRecentRunsOfTheSameKind()
    {
        var history = new List<LoadRecord>();
        // Without runs of that extension there is no estimate, so the result is null.
        Assert.Null(LoadTimeEstimator.Estimate(history, ".ply", 1000));
        LoadTimeEstimator.Remember(history, ".ply", 1000, 2);
        LoadTimeEstimator.Remember(history, ".ply", 3000, 4);
        LoadTimeEstimator.Remember(history, ".stl", 1000, 100);
        // 6 s for 4000 bytes of PLY: 1.5 ms per byte.
        Assert.Equal(3.0, LoadTimeEstimator.Estimate(history, ".PLY", 2000)!.Value, 9);
        // After 23 runs in all, the history is capped and holds 9 entries.
        for (int i = 0; i < 20; i++) LoadTimeEstimator.Remember(history, ".ply", 1000, 1);
        Assert.Equal(9, history.Count);
    }
}
