/*
 * Attaches to another process as a debugger, chosen by its id, or only opens it if attaching
 * fails, and watches it until it exits. A loop over debug events keeps thread handles up to date
 * and skips the breakpoint raised by attaching. It records second-chance exceptions as the crash
 * and selected first-chance native exceptions as severe, and between events it polls the process's
 * visible windows for hangs. Each finding adds lines to shared lists (_crash, _severe, _hangs) and
 * rewrites an interim report through CrashStore. After the exit, the state of the session log
 * decides whether the final report is a crash, an abort, a hang, swallowed exceptions or nothing
 * at all.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.Services;

/// <summary>Hängt sich als Debugger an den laufenden Prozess: meldet Abstürze und schwere Ausnahmen in nativem Code mit Stapel und Abbild, erkennt Hänger der Oberfläche und stellt einen Absturz fest, wenn der Prozess ohne geordnetes Ende endet.</summary>
internal sealed class CrashWatchdog
{
    /// <summary>
    /// Continuation statuses for ContinueDebugEvent. The first lets the target go on after ordinary
    /// events. The second passes an exception back to the target, so the target's own handlers
    /// still see it.
    /// </summary>
    private const uint DbgContinue = 0x00010002, DbgExceptionNotHandled = 0x80010001;
    /// <summary>Größe von DEBUG_EVENT und CONTEXT (x64).</summary>
    private const int EventSize = 176, ContextSize = 1232;
    /// <summary>Obergrenzen für festgehaltene Ausnahmen und Abbilder.</summary>
    private const int MaxSevere = 10, MaxSevereDumps = 3, MaxHangDumps = 3;
    /// <summary>Exit-Code eines FailFast der .NET-Laufzeit.</summary>
    private const uint FailFastCode = 0x80131623;

    /// <summary>
    /// Kernel32 entry points for attaching, receiving debug events and reading thread state.
    /// Handles arrive as raw nint values that nothing releases automatically.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool DebugActiveProcess(int processId);
    [DllImport("kernel32.dll")] private static extern bool DebugSetProcessKillOnExit(bool kill);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool WaitForDebugEvent(nint debugEvent, uint milliseconds);
    [DllImport("kernel32.dll")] private static extern bool ContinueDebugEvent(int processId, uint threadId, uint status);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll")] private static extern bool GetThreadContext(nint thread, nint context);
    [DllImport("kernel32.dll")] private static extern uint SuspendThread(nint thread);
    [DllImport("kernel32.dll")] private static extern uint ResumeThread(nint thread);
    [DllImport("kernel32.dll")] private static extern nint OpenThread(uint access, bool inherit, uint threadId);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint access, bool inherit, int processId);
    [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(nint handle, uint milliseconds);
    [DllImport("kernel32.dll")] private static extern bool GetExitCodeProcess(nint process, out uint exitCode);
    /// <summary>
    /// User32 calls that only CheckHang uses, to find a visible, not-responding window owned by the
    /// watched process.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] private static extern bool IsHungAppWindow(nint window);
    /// <summary>
    /// Two overloads of one export. The first passes exception details, so the dump records the
    /// faulting thread and context. The second passes a null pointer for dumps without an
    /// exception, such as hang dumps.
    /// </summary>
    [DllImport("dbghelp.dll", SetLastError = true)] private static extern bool MiniDumpWriteDump(nint process, uint processId, nint file, uint type, ref MinidumpExceptionInformation exception, nint userStream, nint callback);
    [DllImport("dbghelp.dll", SetLastError = true)] private static extern bool MiniDumpWriteDump(nint process, uint processId, nint file, uint type, nint exception, nint userStream, nint callback);
    /// <summary>
    /// Symbol engine calls. They are only useful after SymInitializeW has succeeded, which _symbols
    /// records.
    /// </summary>
    [DllImport("dbghelp.dll")] private static extern uint SymSetOptions(uint options);
    [DllImport("dbghelp.dll", CharSet = CharSet.Unicode)] private static extern bool SymInitializeW(nint process, string searchPath, bool invadeProcess);
    [DllImport("dbghelp.dll")] private static extern bool SymRefreshModuleList(nint process);
    [DllImport("dbghelp.dll")] private static extern bool SymCleanup(nint process);
    [DllImport("dbghelp.dll")] private static extern bool SymFromAddrW(nint process, ulong address, out ulong displacement, nint symbol);
    [DllImport("dbghelp.dll")] private static extern bool SymGetLineFromAddrW64(nint process, ulong address, out uint displacement, nint line);
    /// <summary>
    /// The last four parameters are raw function pointers. Stack fills two of them with dbghelp's
    /// own lookup exports.
    /// </summary>
    [DllImport("dbghelp.dll")] private static extern bool StackWalk64(uint machine, nint process, nint thread, nint frame, nint context, nint readMemory, nint functionTableAccess, nint getModuleBase, nint translateAddress);

    /// <summary>
    /// Callback for EnumWindows. Returning false stops the enumeration.
    /// </summary>
    private delegate bool EnumWindowsProc(nint window, nint parameter);

    /// <summary>Siehe MINIDUMP_EXCEPTION_INFORMATION.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct MinidumpExceptionInformation { public uint ThreadId; public nint ExceptionPointers; public int ClientPointers; }

    /// <summary>
    /// Id of the watched process, parsed from the command line.
    /// </summary>
    private readonly int _pid;
    /// <summary>
    /// Path of the session log. CrashStore uses it to pick the report directory, and after the exit
    /// it is checked for a clean end.
    /// </summary>
    private readonly string _log;
    /// <summary>
    /// Seconds a window must stay hung before it is reported. Zero or less turns hang checks off.
    /// </summary>
    private readonly double _hangSeconds;
    private readonly CrashStore _store = new(CrashStore.DefaultRoot);
    /// <summary>
    /// Maps thread ids to handles. It is filled from create-process and create-thread events and
    /// loses an entry on exit-thread.
    /// </summary>
    private readonly Dictionary<uint, nint> _threads = [];
    /// <summary>
    /// Process handle, taken from the create-process event when attached and from OpenProcess
    /// otherwise. If it stays zero without a debugger, the loop ends at once and hang checks are
    /// skipped.
    /// </summary>
    private nint _process;
    /// <summary>
    /// Report lines for the crash and for hangs. They only grow, and every WriteReport call writes
    /// them in full.
    /// </summary>
    private readonly List<string> _crash = [], _hangs = [];
    private readonly List<Severe> _severe = [];
    private string _attach = "";
    /// <summary>
    /// _crashed lets OnCrash run only once and settles the final verdict. _symbols is true once
    /// SymInitializeW has succeeded and guards all symbol use.
    /// </summary>
    private bool _crashed, _symbols;
    /// <summary>
    /// Set from the exit-process event or from GetExitCodeProcess. It stays zero if the loop ends
    /// any other way.
    /// </summary>
    private uint _exitCode;
    /// <summary>
    /// Time a hung window was first seen, or null while the interface responds.
    /// </summary>
    private DateTime? _hungSince;
    /// <summary>
    /// Set once the current hang has been reported, so a hang yields one dump and one report until
    /// the window responds again.
    /// </summary>
    private bool _hangReported;
    /// <summary>
    /// _severeCount also counts exceptions past MaxSevere that are not kept, so the report shows
    /// the true total. _severeDumps numbers the severe dump files.
    /// </summary>
    private int _hangDumps, _severeCount, _severeDumps;
    /// <summary>
    /// Starts at zero, so the elapsed time is large and the first hang check runs at once.
    /// </summary>
    private long _lastHangCheck;

    /// <summary>Zuletzt gelesene Module des Prozesses, über die Adressen einem Modul zugeordnet werden.</summary>
    private List<(ulong Base, ulong Size, string File)> _modules = [];

    /// <summary>
    /// Only stores the settings. All work starts in Watch.
    /// </summary>
    private CrashWatchdog(int pid, string log, double hangSeconds)
    { _pid = pid; _log = log; _hangSeconds = hangSeconds; }

    /// <summary>Aufruf: <c>--watchdog &lt;Pid&gt; &lt;Sitzungsdatei&gt; [--hang &lt;Sekunden&gt;]</c>. Liefert den Rückgabewert für Main.</summary>
    public static int Run(string[] args)
    {
        // Needs the flag, a pid and a log path. Returns 2 for bad usage, 1 if Watch threw (after
        // logging it), and 0 otherwise.
        if (args.Length < 3 || !int.TryParse(args[1], out int pid)) return 2;
        int h = Array.IndexOf(args, "--hang");
        // The --hang option may appear anywhere. A missing or unparsable value leaves 0, which
        // disables hang checks. Invariant culture makes "2.5" parse the same on any system locale.
        double hang = h >= 0 && h + 1 < args.Length && double.TryParse(args[h + 1], CultureInfo.InvariantCulture, out double s) ? s : 0;
        // Watch blocks until the watched process has ended and the final report is written.
        try { new CrashWatchdog(pid, args[2], hang).Watch(); return 0; }
        catch (Exception ex) { ErrorLog.Write("Wächter", ex); return 1; }
    }

    private void Watch()
    {
        // Die Sitzungsdatei offen halten, bis die Beobachtung endet.
        FileStream? hold = null;
        // A missing or locked log just leaves hold null, and watching goes on without it.
        try { hold = new FileStream(_log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
        catch (IOException) { }
        // On failure, the else branch reads the last Win32 error before any other call can
        // overwrite it.
        bool attached = DebugActiveProcess(_pid);
        if (attached)
        {
            // Endet der Wächter, soll der beobachtete Prozess weiterlaufen.
            DebugSetProcessKillOnExit(false);
            _attach = "als Debugger angehängt";
        }
        else
        {
            // Ohne Debugger wenigstens das Ende des Prozesses und Hänger feststellen.
            _attach = $"nur beobachtet, Anhängen schlug fehl (Fehler {Marshal.GetLastWin32Error()}): kein Abbild bei einem Absturz";
            // A zero handle here means neither attaching nor opening worked, so the loop below
            // never runs.
            _process = OpenProcess(0x1F0FFF, false, _pid);
        }
        // One DEBUG_EVENT buffer is reused for every event and freed in the finally block.
        var ev = Marshal.AllocHGlobal(EventSize);
        // Attaching raises one breakpoint exception. This flag swallows only the first breakpoint;
        // later ones are handled like any other exception.
        bool first = true;
        try
        {
            while (attached || _process != nint.Zero)
            {
                if (!attached)
                {
                    // A result of zero means the handle is signaled, so the process has ended. The
                    // 500 ms wait also paces the hang checks.
                    if (WaitForSingleObject(_process, 500) == 0)
                    {
                        GetExitCodeProcess(_process, out _exitCode);
                        break;
                    }
                    CheckHang();
                    continue;
                }
                // A timeout brings no event, but hangs are still polled, because a hung interface
                // raises no debug events.
                if (!WaitForDebugEvent(ev, 500)) { CheckHang(); continue; }
                // The event code is at offset 0 and the thread id at 8. The union with the event
                // details starts at 16.
                int code = Marshal.ReadInt32(ev, 0);
                uint tid = (uint)Marshal.ReadInt32(ev, 8);
                // Ordinary events continue normally; the exception case below changes this value.
                uint cont = DbgContinue;
                try
                {
                    switch (code)
                    {
                        case 3: /* CREATE_PROCESS: Datei und Anfangsthread beim Erzeugen */
                            // Closes the image file handle at offset 16. The process handle at 24
                            // is kept for dumps, symbols and stack walks, and the initial thread's
                            // handle at 32 goes into the map.
                            CloseHandle(Marshal.ReadIntPtr(ev, 16));
                            _process = Marshal.ReadIntPtr(ev, 24);
                            _threads[tid] = Marshal.ReadIntPtr(ev, 32);
                            break;
                        case 2: /* CREATE_THREAD */
                            _threads[tid] = Marshal.ReadIntPtr(ev, 16);
                            break;
                        case 4: /* EXIT_THREAD */
                            // Later lookups for this id then fail, and the crash paths write the
                            // "context not readable" line instead of a stack.
                            _threads.Remove(tid);
                            break;
                        case 6: /* LOAD_DLL: die Datei bleibt offen, bis der Debugger zumacht */
                            CloseHandle(Marshal.ReadIntPtr(ev, 16));
                            break;
                        case 5: /* EXIT_PROCESS */
                            // The loop ends right after this event has been continued.
                            _exitCode = (uint)Marshal.ReadInt32(ev, 16);
                            break;
                        case 1: /* Ausnahme; der erste Haltepunkt kommt vom Anhängen */
                            uint exCode = (uint)Marshal.ReadInt32(ev, 16);
                            // The flag at 168 comes right after the 152-byte exception record that
                            // starts at 16 (16 + 152 = 168).
                            bool firstChance = Marshal.ReadInt32(ev, 168) != 0;
                            if (exCode == 0x80000003 && first) { first = false; break; }
                            // Every exception after the attach breakpoint is passed back
                            // unhandled, so the target's own handlers decide what happens. The
                            // watcher only records.
                            cont = DbgExceptionNotHandled;
                            // A second chance means no handler in the process took the exception,
                            // so this is the crash. On a first chance only the severe codes are
                            // recorded. ev + 16 points at the exception record inside the event.
                            if (!firstChance) OnCrash(tid, ev + 16);
                            else if (IsSevere(exCode)) OnFirstChance(tid, ev + 16);
                            break;
                    }
                }
                catch (Exception ex) { ErrorLog.Write("Wächter", ex); }
                // Runs for every received event, even when handling threw, because the target
                // stays stopped until the event is continued.
                ContinueDebugEvent(_pid, tid, cont);
                // Exit-process is the last event, so the loop ends after it is continued.
                if (code == 5) break;
                CheckHang();
            }
        }
        finally
        {
            Marshal.FreeHGlobal(ev);
            // Cleans up symbols only if they were set up, using the same process handle that set
            // them up.
            if (_symbols) SymCleanup(_process);
            hold?.Dispose();
        }
        // Waits up to 3 s (30 × 100 ms) while SessionLog reports the log as in use, so the
        // clean-end check reads what the process left behind.
        for (int i = 0; i < 30 && SessionLog.IsInUse(_log); i++) Thread.Sleep(100);
        // Held again until the report is written: the crash check takes a free log for a finished report.
        try { hold = new FileStream(_log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
        catch (IOException) { hold = null; }
        bool cleanEnd = SessionLog.EndedCleanly(_log);
        // Only applies without a known crash and without a clean end. A severe exception shortly
        // before the end, or a FailFast exit code, can still be recorded as the crash.
        if (!_crashed && !cleanEnd) PromoteToCrash();
        // Crashed comes first. A clean end yields Hang, then Severe, or no report at all. An
        // unclean end without a known crash yields Aborted.
        CrashKind? verdict = _crashed ? CrashKind.Crash : cleanEnd
            ? _hangs.Count > 0 ? CrashKind.Hang : _severe.Count > 0 ? CrashKind.Swallowed : (CrashKind?)null
            : CrashKind.Aborted;
        // Example: a clean end with one hang and two severe exceptions gives Hang, and an unclean
        // end without a crash gives Aborted. A null verdict writes no report. ended is true here,
        // so the exit code is shown.
        if (verdict is { } kind) WriteReport(kind, true);
        // Pruning runs whether or not a report was written.
        _store.Prune(30, 15);
        hold?.Dispose();
    }

    /// <summary>
    /// Builds the crash lines for a second-chance exception and writes Absturz.dmp. It then writes
    /// a report marked as not yet ended; Watch writes it again after the exit.
    /// </summary>
    private void OnCrash(uint thread, nint record)
    {
        if (_crashed) return;
        _crashed = true;
        // In the x64 exception record, the code is at offset 0 and the faulting address at 16.
        uint code = (uint)Marshal.ReadInt32(record, 0);
        ulong address = (ulong)Marshal.ReadInt64(record, 16);
        string dir = _store.ReportDirFor(_log);
        Directory.CreateDirectory(dir);
        // ctx is the aligned pointer inside the block; context is the block that the finally
        // frees.
        var context = AllocContext(out var ctx);
        try
        {
            // While the target is stopped at this debug event, its threads do not run, so the
            // context can be read without suspending the thread.
            bool gotContext = _threads.TryGetValue(thread, out var th) && GetThreadContext(th, ctx);
            // Refreshes modules before Place, so addresses in modules loaded since the last
            // refresh can still be placed.
            RefreshModules();
            _crash.Add($"Ausnahme: 0x{code:X8} {Describe(code, record)}");
            _crash.Add("Stelle: " + Place(address, false));
            _crash.Add($"Thread: {thread}");
            // The dump carries exception details only when the context could be read; otherwise it
            // is a plain dump.
            _crash.Add(WriteDump(Path.Combine(dir, "Absturz.dmp"), thread, record, gotContext ? ctx : nint.Zero));
            _crash.Add("");
            _crash.Add("Stapel:");
            _crash.AddRange(gotContext ? Stack(th, ctx) : ["  (Kontext des Threads nicht lesbar)"]);
        }
        finally { Marshal.FreeHGlobal(context); }
        WriteReport(CrashKind.Crash, false);
    }

    /// <summary>Hält eine schwere Ausnahme in nativem Code schon bei der ersten Chance fest, mit Stapel und für die ersten Fälle mit Abbild.</summary>
    private void OnFirstChance(uint thread, nint record)
    {
        // Uses the same record offsets as OnCrash.
        uint code = (uint)Marshal.ReadInt32(record, 0);
        ulong address = (ulong)Marshal.ReadInt64(record, 16);
        // The module list must be current for the filter below.
        RefreshModules();
        // Außer beim Stapelüberlauf nur Ausnahmen in nativen Modulen; die der .NET-Laufzeit und des Programms selbst behandelt die Laufzeit.
        if (code != 0xC00000FD)
        {
            // An address inside no listed module gives the default tuple with a null File, and the
            // exception is ignored.
            string? file = _modules.FirstOrDefault(m => address >= m.Base && address < m.Base + m.Size).File;
            if (file is null) return;
            string name = Path.GetFileName(file);
            // Also skips faults inside the host executable's own image, compared by file name.
            if (name.Equals("coreclr.dll", StringComparison.OrdinalIgnoreCase) || name.Equals("clrjit.dll", StringComparison.OrdinalIgnoreCase) || name.Equals(Path.GetFileName(Environment.ProcessPath), StringComparison.OrdinalIgnoreCase)) return;
        }
        // The count rises past the limit, so the report can show the total while only the first
        // MaxSevere entries are kept.
        if (++_severeCount > MaxSevere) return;
        string dir = _store.ReportDirFor(_log);
        Directory.CreateDirectory(dir);
        var head = new List<string> { $"Ausnahme: 0x{code:X8} {Describe(code, record)}", "Stelle: " + Place(address, false), $"Thread: {thread}" };
        var stack = new List<string>();
        string? dumpName = null;
        var context = AllocContext(out var ctx);
        try
        {
            bool gotContext = _threads.TryGetValue(thread, out var th) && GetThreadContext(th, ctx);
            // Only the first MaxSevereDumps exceptions get a dump (Ausnahme-1.dmp and so on). The
            // dump line goes into head, where PromoteToCrash later finds it.
            if (_severeDumps < MaxSevereDumps) { dumpName = Path.Combine(dir, $"Ausnahme-{++_severeDumps}.dmp"); head.Add(WriteDump(dumpName, thread, record, gotContext ? ctx : nint.Zero)); }
            stack.AddRange(gotContext ? Stack(th, ctx) : ["  (Kontext des Threads nicht lesbar)"]);
        }
        finally { Marshal.FreeHGlobal(context); }
        // This timestamp is what PromoteToCrash compares against its 60-second window.
        _severe.Add(new Severe(DateTime.Now, head, stack, dumpName));
        // This interim verdict can still change when Watch writes the final report.
        WriteReport(CrashKind.Swallowed, false);
    }

    /// <summary>Macht aus der zuletzt bei der ersten Chance festgehaltenen Ausnahme den Absturz, wenn der Prozess kurz danach ohne geordnetes Ende endete; sonst erkennt es ein FailFast am Exit-Code.</summary>
    private void PromoteToCrash()
    {
        // Example: a severe exception at 10:00:00 and an unclean end checked at 10:00:40 gives 40
        // s < 60, so that exception becomes the crash. The time is taken after the wait for the
        // log.
        if (_severe.Count > 0 && (DateTime.Now - _severe[^1].Time).TotalSeconds < 60)
        {
            var last = _severe[^1];
            _severe.RemoveAt(_severe.Count - 1);
            // Undoes the count, so the severe section does not list this exception a second time.
            _severeCount--;
            _crash.AddRange(last.Head);
            if (last.Dump is not null && File.Exists(last.Dump))
            {
                // Overwrites any existing Absturz.dmp in the same directory.
                string done = Path.Combine(Path.GetDirectoryName(last.Dump!)!, "Absturz.dmp");
                File.Move(last.Dump!, done, true);
                // Rewrites the dump line copied from head to the new name. For example, "Abbild:
                // Ausnahme-2.dmp (12.3 MB)" becomes "Abbild: Absturz.dmp (12.3 MB)".
                int i = _crash.FindIndex(l => l.StartsWith("Abbild: ", StringComparison.Ordinal));
                if (i >= 0) _crash[i] = _crash[i].Replace(Path.GetFileName(last.Dump), "Absturz.dmp");
            }
            _crash.Add("Hinweis: bei der ersten Chance erfasst; die .NET-Laufzeit hat den Prozess danach selbst beendet (Laufzeit.txt).");
            _crash.Add("");
            _crash.Add("Stapel:");
            _crash.AddRange(last.Stack);
            _crashed = true;
        }
        else if (_exitCode == FailFastCode)
        {
            _crash.Add($"Ausnahme: 0x{FailFastCode:X8} FailFast der .NET-Laufzeit, Meldung und Stapel in Laufzeit.txt");
            _crash.Add("Abbild: keins, die Laufzeit beendet den Prozess ohne Ausnahme");
            _crashed = true;
        }
    }

    /// <summary>Zugriffsverletzungen, Einlagerungsfehler, ungültige und privilegierte Befehle, Division durch null und Stapelüberlauf.</summary>
    private static bool IsSevere(uint code) => code is 0xC0000005 or 0xC0000006 or 0xC000001D or 0xC0000094 or 0xC0000096 or 0xC00000FD;

    /// <summary>
    /// For access violations, the first information slot at offset 32 tells read, write or other,
    /// and the second at 40 holds the inaccessible address. Codes not listed give an empty text.
    /// </summary>
    private static string Describe(uint code, nint record) => code switch
    {
        0xC0000005 => $"Zugriffsverletzung beim {Marshal.ReadInt64(record, 32) switch { 0 => "Lesen", 1 => "Schreiben", _ => "Ausführen" }} von 0x{Marshal.ReadInt64(record, 40):X}",
        0xC00000FD => "Stapelüberlauf",
        0xC0000374 => "Heap beschädigt",
        0xC0000409 => "Abbruch durch Sicherheitsprüfung (fast fail)",
        0xC000001D => "ungültiger Befehl",
        0xC0000094 => "Division durch null",
        0xC0000096 => "privilegierter Befehl",
        0xC0000006 => "Lesefehler beim Einlagern einer Datei",
        0xE0434352 => ".NET-Ausnahme (Text und Stapel in Fehler.log)",
        0xE06D7363 => "C++-Ausnahme",
        0x80000003 => "Haltepunkt",
        _ => ""
    };

    /// <summary>
    /// Polls for a hung window at most once per second. It starts a timer on the first sighting
    /// and, once _hangSeconds have passed, writes one dump, the hung thread's stack and a report.
    /// When the window responds again it notes the recovery.
    /// </summary>
    private void CheckHang()
    {
        // Returns when hang checks are off, when there is no process handle, or when less than one
        // second has passed since the last check.
        if (_hangSeconds <= 0 || _process == nint.Zero || Stopwatch.GetElapsedTime(_lastHangCheck).TotalSeconds < 1) return;
        _lastHangCheck = Stopwatch.GetTimestamp();
        nint hung = nint.Zero;
        // Stops at the first visible window of the watched process that the system reports as
        // hung. Windows of other processes are skipped.
        EnumWindows((w, _) => { GetWindowThreadProcessId(w, out uint p); if (p != _pid || !IsWindowVisible(w) || !IsHungAppWindow(w)) return true; hung = w; return false; }, nint.Zero);
        // With no hung window, a reported hang gets a recovery line, and the state is reset so the
        // next hang counts anew. A hang seen but not yet reported is dropped without a line.
        if (hung == nint.Zero) { if (_hangReported && _hungSince is { } h) _hangs.Add($"  {DateTime.Now:HH:mm:ss} antwortet wieder, nach rund {(DateTime.Now - h).TotalSeconds + 5:0} s"); _hungSince = null; _hangReported = false; return; }
        _hungSince ??= DateTime.Now;
        // Example: with --hang 10, a window hung since 12:00:00 is reported at the first check
        // from 12:00:10 on. After MaxHangDumps reports, further hangs are neither reported nor
        // noted as recovered.
        if (_hangReported || (DateTime.Now - _hungSince.Value).TotalSeconds < _hangSeconds || _hangDumps >= MaxHangDumps) return;
        _hangReported = true;
        _hangDumps++;
        try
        {
            string dir = _store.ReportDirFor(_log);
            Directory.CreateDirectory(dir);
            // The return value is the id of the thread that owns the window.
            uint tid = GetWindowThreadProcessId(hung, out _);
            _hangs.Add($"  {DateTime.Now:HH:mm:ss} Oberfläche antwortet seit {_hangSeconds + 5:0} s nicht (Thread {tid})");
            // Thread 0 with a null record and context gives a plain dump without exception
            // details.
            _hangs.Add("  " + WriteDump(Path.Combine(dir, $"Haenger-{_hangDumps}.dmp"), 0, nint.Zero, nint.Zero));
            var known = _threads.TryGetValue(tid, out nint th);
            // Threads not known from debug events are opened here, for example when the watcher is
            // not attached, and closed again in the finally block.
            if (!known) th = OpenThread(0x1FFFFF, false, tid);
            if (th != nint.Zero)
            {
                // Einfrieren, sonst läuft der Zustand zwischen GetThreadContext und StackWalk64 davon
                var context = AllocContext(out var ctx);
                SuspendThread(th);
                try
                {
                    RefreshModules();
                    // The hang stack is capped at 48 frames and indented to match the other hang
                    // lines.
                    if (GetThreadContext(th, ctx)) _hangs.AddRange(Stack(th, ctx, 48).Select(l => "  " + l));
                }
                finally { ResumeThread(th); Marshal.FreeHGlobal(context); if (known is false) CloseHandle(th); }
            }
            WriteReport(CrashKind.Hang, false);
        }
        catch (Exception ex) { ErrorLog.Write("Wächter", ex); }
    }

    /// <summary>
    /// Writes the report lines in a fixed order: end, attach mode, crash lines, severe section,
    /// hang section. Every call passes the full current state, not just what is new.
    /// </summary>
    private void WriteReport(CrashKind kind, bool ended)
    {
        var extra = new List<string>
        {
            ended ? $"Ende: Code 0x{_exitCode:X8}" : "Ende: Lauf war beim Schreiben noch nicht beendet",
            "Wächter: " + _attach
        };
        extra.AddRange(_crash);
        if (_severe.Count > 0)
        {
            extra.Add("");
            // Shows _severeCount, which can be higher than the number of entries listed below it.
            extra.Add($"Abgefangene Ausnahmen in nativem Code ({_severeCount}):");
            foreach (var s in _severe)
            {
                extra.Add($"  {s.Time:HH:mm:ss}");
                extra.AddRange(s.Head.Select(l => "  " + l.Replace("Stelle: ", "Ort: ")));
                extra.AddRange(s.Stack.Select(l => "  " + l));
            }
        }
        if (_hangs.Count > 0)
        {
            extra.Add("");
            extra.Add("Hänger:");
            extra.AddRange(_hangs);
        }
        _store.WriteReport(_log, kind, DateTime.Now, extra, ErrorLog.FilePath);
    }

    /// <summary>
    /// Writes a minidump of the watched process. It returns one "Abbild:" line for the report
    /// whether the dump succeeded, failed or is switched off.
    /// </summary>
    private string WriteDump(string path, uint thread, nint record, nint context)
    {
        // The value is compared in lower case: "off" or "aus" disables dumps, "full" or "voll"
        // selects the larger type, and anything else gives the default type.
        string mode = (Environment.GetEnvironmentVariable("VIEWIT3D_DUMP") ?? "").ToLowerInvariant();
        if (mode is "off" or "aus") return "Abbild: ausgeschaltet (VIEWIT3D_DUMP)";
        uint type = mode is "full" or "voll" ? 0x00001826u /* voller Speicher, Handles, entladene Module, Speicher- und Threadinfos */ : 0x00001160u /* Threaddaten, indirekt referenzierter Speicher, entladene Module, Threadinfos */;
        // Holds the exception pointers pair: the record pointer at offset 0 and the context
        // pointer at 8.
        var info = Marshal.AllocHGlobal(16);
        try
        {
            // FileMode.Create overwrites an earlier dump of the same name.
            using var file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            bool ok;
            if (record != nint.Zero && context != nint.Zero)
            {
                Marshal.WriteIntPtr(info, 0, record);
                Marshal.WriteIntPtr(info, 8, context);
                // ClientPointers 0 means the pointers refer to the watcher's own memory, not to
                // the target's.
                var exception = new MinidumpExceptionInformation { ThreadId = thread, ExceptionPointers = info, ClientPointers = 0 };
                ok = MiniDumpWriteDump(_process, (uint)_pid, file.SafeFileHandle.DangerousGetHandle(), type, ref exception, nint.Zero, nint.Zero);
            }
            else ok = MiniDumpWriteDump(_process, (uint)_pid, file.SafeFileHandle.DangerousGetHandle(), type, nint.Zero, nint.Zero, nint.Zero);
            // The last Win32 error is read right after the call. Example: 12,582,912 bytes /
            // 1,048,576 gives "12.0 MB".
            return ok ? $"Abbild: {Path.GetFileName(path)} ({file.Length / 1048576.0:0.0} MB)" : $"Abbild: fehlgeschlagen (Fehler 0x{Marshal.GetLastWin32Error():X})";
        }
        catch (Exception ex) { return "Abbild: fehlgeschlagen (" + ex.Message + ")"; }
        finally { Marshal.FreeHGlobal(info); }
    }

    /// <summary>CONTEXT für x64, auf 16 Byte ausgerichtet; ContextFlags fordert alle Teile an. Liefert den freizugebenden Speicher.</summary>
    private static nint AllocContext(out nint context)
    {
        // Sixteen extra bytes keep the rounded-up address inside the block; for example, raw
        // 0x1008 gives context 0x1010. The caller frees raw, not context.
        var raw = Marshal.AllocHGlobal(ContextSize + 16);
        context = (nint)(((long)raw + 15) & ~15L);
        // Zeroes the whole structure before the flags are set, so no leftover bytes reach
        // GetThreadContext.
        for (int i = 0; i < ContextSize; i += 8) Marshal.WriteInt64(context, i, 0);
        Marshal.WriteInt32(context, 48, 0x10001F);
        return raw;
    }

    /// <summary>Liest die Module des Prozesses neu und richtet beim ersten Mal die Symbolauflösung ein.</summary>
    private void RefreshModules()
    {
        try
        {
            // If the process cannot be read, the previous module list stays in place.
            using var p = Process.GetProcessById(_pid);
            _modules = p.Modules.Cast<ProcessModule>().Select(m => ((ulong)m.BaseAddress, (ulong)m.ModuleMemorySize, m.FileName)).ToList();
        }
        catch (Exception) { /* beendet oder nicht lesbar, der Stapel bleibt ohne Ortung */ }
        if (!_symbols)
        {
            // UNDNAME, DEFERRED_LOADS, LOAD_LINES, FAIL_CRITICAL_ERRORS, NO_PROMPTS
            SymSetOptions(0x00000002 | 0x00000004 | 0x00000010 | 0x00000200 | 0x00080000);
            // If initialization fails, _symbols stays false, and the next call tries again instead
            // of refreshing.
            _symbols = SymInitializeW(_process, SymbolPath(), true);
        }
        else SymRefreshModuleList(_process);
    }

    /// <summary>Suchpfad für Symbole: eine Kopie der mitgelieferten Symboldatei der nativen Bibliothek, der Programmordner und optional VIEWIT3D_SYMBOLE.</summary>
    private static string SymbolPath()
    {
        // The program folder is the last entry in every returned path.
        string baked = AppContext.BaseDirectory;
        try
        {
            var pdb = new FileInfo(Path.Combine(OcctNative.Folder, "ViewIt3DOcct.sym"));
            if (pdb.Exists)
            {
                // The copy folder is named after the file's size and its UTC write ticks, so a
                // changed symbol file gets a new folder.
                string dir = Path.Combine(CrashStore.DefaultRoot, "Symbole"), stamped = Path.Combine(dir, $"{pdb.Length}-{pdb.LastWriteTimeUtc.Ticks}");
                // Copies only when the stamped file is missing, and first deletes the whole
                // Symbole folder, so at most one copy is kept.
                if (!File.Exists(Path.Combine(stamped, "ViewIt3DOcct.pdb")))
                {
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                    Directory.CreateDirectory(stamped);
                    pdb.CopyTo(Path.Combine(stamped, "ViewIt3DOcct.pdb"));
                }
                // The stamped folder is searched before the program folder.
                baked = stamped + ';' + baked;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* ohne Kopie, der Programmordner bleibt im Pfad */ }
        string? extra = Environment.GetEnvironmentVariable("VIEWIT3D_SYMBOLE");
        // Example: VIEWIT3D_SYMBOLE set to D:\pdb gives "D:\pdb;<stamped folder>;<program
        // folder>".
        return extra is { Length: > 0 } ? extra + ';' + baked : baked;
    }

    /// <summary>Adresse in Modul plus Funktion plus Quellzeile, soweit die Symbole reichen; der Rest als rohe Adresse.</summary>
    private string Place(ulong address, bool returnAddress)
    {
        // The search is linear; a miss gives the default tuple with a null File.
        var module = _modules.FirstOrDefault(m => address >= m.Base && address < m.Base + m.Size);
        // Example: base 0x7FF600000000 and address 0x7FF600001234 give "name.dll+0x1234".
        string text = module.File is null ? $"0x{address:X} (.NET-Code oder unbekannt)" : $"{Path.GetFileName(module.File)}+0x{address - module.Base:X}";
        if (!_symbols || module.File is null) return text;
        ulong at = returnAddress ? address - 1 : address; // eine zurückgegebene Adresse zeigt hinter den aufrufenden Befehl
        // Room for the 88-byte SYMBOL_INFOW header plus 512 wide characters of name.
        var info = Marshal.AllocHGlobal(88 + 512 * 2);
        var line = Marshal.AllocHGlobal(40);
        try
        {
            for (int i = 0; i < 88; i += 4) Marshal.WriteInt32(info, i, 0);
            Marshal.WriteInt32(info, 0, 88); // SizeOfStruct von SYMBOL_INFOW (x64)
            Marshal.WriteInt32(info, 80, 512); // MaxNameLen in WCHAR
            if (SymFromAddrW(_process, at, out ulong off, info))
                text += $"  {Marshal.PtrToStringUni(info + 84, Marshal.ReadInt32(info, 76))}+0x{off:X}";
            for (int i = 0; i < 40; i += 4) Marshal.WriteInt32(line, i, 0);
            Marshal.WriteInt32(line, 0, 40);
            // In the 40-byte line record, the line number is at offset 16 and the pointer to the
            // file name is at 24.
            if (SymGetLineFromAddrW64(_process, at, out uint loff, line))
                text += $"  [{Path.GetFileName(Marshal.PtrToStringUni(Marshal.ReadIntPtr(line, 24)))}:{Marshal.ReadInt32(line, 16)}]";
        }
        finally { Marshal.FreeHGlobal(info); Marshal.FreeHGlobal(line); }
        return text;
    }

    /// <summary>Stapelzeilen, von innen nach außen; der Kontext wird zum Gehen kopiert.</summary>
    private List<string> Stack(nint thread, nint context, int maxFrames = 64)
    {
        // Walks at most maxFrames frames on a copy of the context, because StackWalk64 updates the
        // context it is given; the caller's buffer stays unchanged.
        var lines = new List<string>();
        var frame = Marshal.AllocHGlobal(512);
        var raw = AllocContext(out var walk);
        try
        {
            for (int i = 0; i < ContextSize; i += 8) Marshal.WriteInt64(walk, i, Marshal.ReadInt64(context, i));
            for (int i = 0; i < 512; i += 8) Marshal.WriteInt64(frame, i, 0);
            Marshal.WriteInt64(frame, 0, Marshal.ReadInt64(context, 248)); // Rip
            Marshal.WriteInt64(frame, 32, Marshal.ReadInt64(context, 160)); // Rbp
            Marshal.WriteInt64(frame, 48, Marshal.ReadInt64(context, 152)); // Rsp
            foreach (int mode in new[] { 12, 44, 60 }) Marshal.WriteInt32(frame, mode, 3); // AddrModeFlat für Befehl, Rahmen und Stapel
            // Looks up dbghelp's function-table and module-base exports to pass as the callbacks
            // StackWalk64 needs.
            nint dbghelp = System.Runtime.InteropServices.NativeLibrary.Load("dbghelp.dll");
            nint access = System.Runtime.InteropServices.NativeLibrary.GetExport(dbghelp, "SymFunctionTableAccess64");
            nint table = System.Runtime.InteropServices.NativeLibrary.GetExport(dbghelp, "SymGetModuleBase64");
            while (lines.Count < maxFrames && StackWalk64(0x8664 /*IMAGE_FILE_MACHINE_AMD64*/, _process, thread, frame, walk, nint.Zero, access, table, nint.Zero))
            {
                ulong pc = (ulong)Marshal.ReadInt64(frame, 0);
                // A zero instruction address ends the walk.
                if (pc == 0) break;
                // Frames after the first hold return addresses, so Place looks up the address
                // minus one.
                lines.Add("  " + Place(pc, lines.Count > 0));
                // After the first frame outside every known module, which Place labels as .NET
                // code or unknown, the frame is still listed but the walk stops.
                if (!(_modules.Any(m => pc >= m.Base && pc < m.Base + m.Size))) break;
            }
            // If no frame was walked, at least the instruction pointer from the context is listed.
            if (lines.Count == 0) lines.Add("  " + Place((ulong)Marshal.ReadInt64(context, 248), false));
        }
        catch (Exception ex) { lines.Add("  (Stapel nicht lesbar: " + ex.Message + ")"); }
        finally { Marshal.FreeHGlobal(frame); Marshal.FreeHGlobal(raw); }
        return lines;
    }

    /// <summary>Eine bei der ersten Chance festgehaltene schwere Ausnahme.</summary>
    private sealed record Severe(DateTime Time, List<string> Head, List<string> Stack, string? Dump);
}
