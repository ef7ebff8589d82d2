using System.Windows;
using VellaRel.Licensing;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.Services;

/// <summary>
/// Lizenzzustand von ViewIT3D: gesperrt, Hinweis auf nahen Ablauf, freigeschaltet.
///
/// ViewIT3D prüft die Lizenzdatei mit der gemeinsamen Komponente <see cref="LicenseCheck"/> und
/// übergibt eine gültige, zur Maschine passende Signatur an den Geometriekern
/// (<see cref="StepImporter"/>), der den Zustand liefert. Liefert er keinen, rechnet diese Klasse
/// selbst nach Ablaufdatum, Sperrmarke und Lizenzdatei.
/// </summary>
public static class LicenseState
{
    /// <summary>Produktkennung der ViewIT3D-Lizenz.</summary>
    public const string ProductId = "ViewIT3D";

    /// <summary>Öffentlicher Schlüssel der ViewIT3D-Lizenz.</summary>
    public const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEEDl78frQQphR+DYEXle2DimgyHst+wbj+qCNTvE63VlfVQN2rfDQOqPcICtZKVCrWipa8wrdKVUsvB+0Q37o6Q==";

    /// <summary>
    /// Without a licence, editing locks from this day on; the last usable day is the one before it.
    /// </summary>
    public static readonly DateTime ExpiryDate = new(2027, 1, 1);   // ViewIT3D 0.5 läuft bis 31.12.2026
    public const int GraceDays = 90;
    /// <summary>
    /// With 30, the banner shows from 30 days before ExpiryDate until the lock begins.
    /// </summary>
    public const int WarnWithinDays = 30;  // Banner ab 30 Tage vor dem Ablauf

    /// <summary>Bearbeitung gesperrt (nach Ablauf, ohne gültige Lizenz).</summary>
    public static bool FunctionsLocked => _locked;

    /// <summary>
    /// Set only by Refresh, so all three stay false until Init has run.
    /// </summary>
    private static bool _locked, _warn, _licensed;
    private static DateTime? _certExpiry;

    /// <summary>Gültiger, freigeschalteter Lizenzcode für diese Maschine.</summary>
    public static bool Licensed => _licensed;

    /// <summary>Ablaufdatum des Lizenzcodes, falls einer eine Befristung hat.</summary>
    public static DateTime? CertExpiry => _certExpiry;

    /// <summary>Hinweisbanner: Ablauf in Sicht?</summary>
    public static bool ExpiryWarning => _warn && !_locked && !_licensed;

    /// <summary>Letzter Tag, an dem die Lizenz gültig ist (aktueller Stand).</summary>
    public static DateTime LastDay => _lastDay;

    private static DateTime _lastDay = ExpiryDate.AddDays(-1);

    private static string _machineCode = "";

    /// <summary>Maschinencode dieser Maschine (Fingerabdruck in Hex-Schreibweise).</summary>
    public static string MachineCode => _machineCode;

    private static string _licensee = "";

    /// <summary>Unter der Lizenz genannte Stelle, sonst leer.</summary>
    public static string Licensee => _licensee;

    /// <summary>Wird ausgelöst, sobald sich der Lizenzzustand geändert haben kann.</summary>
    public static event Action? Changed;

    /// <param name="forceExpired">Ablauf simulieren (Prüfung).</param>
    /// <param name="forceWarn">Hinweisbanner erzwingen (Prüfung).</param>
    public static void Init(bool forceExpired, bool forceWarn = false)
    {
        var mc = StepImporter.MachineFingerprint();
        // Lowercase hex, compared case-insensitively against the licence; empty when no
        // fingerprint is available.
        _machineCode = mc == null ? "" :
            Convert.ToHexString(mc).ToLowerInvariant();
        // Eine bereits freigeschaltete Lizenz muss schon an step_import kommen, bevor die erste
        // Geometrieoperation läuft; sonst liefe das Oberprogramm ohne sie.
        ApplyStoredLicense();
        // Must follow ApplyStoredLicense so that the kernel already holds the signature when it
        // reports status.
        Refresh(forceExpired, forceWarn);
    }

    /// <summary>
    /// Den Lizenzcode lesen, prüfen und seine Signatur an den Geometriekern übergeben, sofern er zu
    /// dieser Maschine gehört.
    /// </summary>
    private static void ApplyStoredLicense()
    {
        // Cleared first so that a missing, invalid or foreign licence leaves no stale name behind.
        _licensee = "";
        var json = LicenseFile.Read();
        if (json == null) return;
        if (LicenseCheck.Verify(json, ProductId, PublicKey, out var data) != LicenseProblem.None
            || data == null) return;

        // Eine Lizenz, die nicht zu dieser Maschine gehört, wird nicht übergeben.
        if (!string.Equals(data.Machine, _machineCode, StringComparison.OrdinalIgnoreCase)) return;

        _licensee = data.Licensee;
        try { StepImporter.SetLicense(LicenseCheck.Payload(data), Convert.FromBase64String(data.Signature)); }
        catch (FormatException) { /* von Verify bereits abgefangen */ }
    }

    private static void Refresh(bool forceExpired, bool forceWarn)
    {
        // The forced flag and the marker file both simulate expiry, and the kernel receives this
        // as well.
        var dbg = forceExpired || MarkerFilePresent();

        if (StepImporter.TryLicenseStatus(dbg, out var locked, out var warn, out var lastDay,
                out var licensed, out var certExpiry))
        {
            _locked = locked;
            // forceWarn overrides the kernel's value, but ExpiryWarning still hides the banner
            // while locked or licensed.
            _warn = forceWarn || warn;
            _lastDay = lastDay;
            _licensed = licensed;
            _certExpiry = certExpiry;
            return;
        }

        // Geometriekern liefert keinen Status: lokale Rechnung nach Ablaufdatum, Sperrmarke und
        // Lizenzdatei.
        var today = DateTime.Now.Date;
        _licensed = ManagedLicenseValid(out var managedUntil);
        _certExpiry = _licensed ? managedUntil : null;
        // A valid licence outranks both the expiry date and the marker file.
        _locked = !_licensed && (dbg || today >= ExpiryDate.Date);
        _warn = forceWarn || (!_locked && !_licensed && today >= ExpiryDate.Date.AddDays(-WarnWithinDays));
        _lastDay = _licensed && managedUntil.HasValue ? managedUntil.Value : ExpiryDate.AddDays(-1);
    }

    /// <summary>
    /// Lokale Prüfung: eine gelesene Lizenzdatei gilt bis zu ihrem Enddatum, wenn die Signatur
    /// stimmt und die Maschinenkennung passt. Ohne Enddatum oder nach dessen Ablauf gilt sie nicht.
    /// </summary>
    private static bool ManagedLicenseValid(out DateTime? until)
    {
        until = null;
        var json = LicenseFile.Read();
        if (json == null) return false;
        if (LicenseCheck.Verify(json, ProductId, PublicKey, out var data) != LicenseProblem.None
            || data == null) return false;
        if (!string.Equals(data.Machine, _machineCode, StringComparison.OrdinalIgnoreCase)) return false;

        var valid = data.ValidUntilDate;
        // A licence without an end date does not count locally.
        if (!valid.HasValue) return false;
        var d = valid.Value;
        // The end date itself still counts: the licence is valid through that whole day.
        if (d.Date < DateTime.Now.Date) return false;

        until = d.Date;
        return true;
    }

    /// <summary>
    /// Eine Lizenzdatei an den bekannten Ort kopieren. Danach den Zustand neu werten,
    /// damit das Oberprogramm sofort freigeschaltet läuft.
    /// </summary>
    /// <returns>True, wenn die Datei taugte und übernommen wurde.</returns>
    public static bool ImportLicense(string path)
    {
        if (!LicenseFile.Import(path, _machineCode, ProductId, PublicKey)) return false;
        ApplyStoredLicense();
        // Apply before Refresh so that the status is computed with the new signature.
        Refresh(false, false);
        Changed?.Invoke();
        // Makes WPF re-query CanExecute, so commands unlock without further input.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        // Can be false even though the file was copied, e.g. when it has no end date or the kernel
        // does not report it as licensed.
        return _licensed;
    }

    /// <summary>
    /// Sperrmarke "ViewIT3D expired" (beliebige Endung) im Programm- oder Datenordner?
    /// </summary>
    private static bool MarkerFilePresent()
    {
        foreach (var dir in new[] { AppContext.BaseDirectory,
                                    System.IO.Path.GetDirectoryName(SettingsStore.DefaultFilePath) })
        {
            // The folder can still vanish before enumeration; the catches below cover that.
            if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir)) continue;
            try
            {
                // The wildcard also matches names like "ViewIT3D expired2"; the check below
                // accepts only the exact name, with or without an extension.
                foreach (var file in System.IO.Directory.EnumerateFiles(dir, "ViewIT3D expired*"))
                {
                    if (string.Equals(System.IO.Path.GetFileNameWithoutExtension(file),
                            "ViewIT3D expired", StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch (System.IO.IOException) { } // Einlesefehler
            catch (UnauthorizedAccessException) { }
        }
        return false;
    }
}
