using System;
using System.Collections.Generic;
using System.Windows;
using ViewIt3D.App.Rendering;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.Services;

/// <summary>
/// 3Dconnexion SpaceNavigator / SpaceMouse (Compact) — 6-DoF-Navigation in der
/// aktiven 3D-Ansicht.
///
/// Über das COM-Objekt TDxInput.Device (3DxWare-Treiber, ProgID
/// "TDxInput.Device"). Der Sensor wird je Rendering-Frame abgefragt
/// (Translation, Rotation) und an die Ziel-View weitergereicht.
/// </summary>
public sealed class SpaceMouseService : IDisposable
{
    private const double TranslationScale = 0.001;
    private const double RotationScale = 0.001;

    private readonly Viewport3D _viewport;
    private readonly Window _window;
    private dynamic? _device;
    private dynamic? _sensor;
    private TimeSpan _lastFrame;

    // Bewegungsglättung: während einer laufenden Bewegung wird das gemessene dt
    // auf MaxStep begrenzt. Der erste Step nach einer Pause (oder ein ungültiges
    // dt) nutzt eine feste 60-Hz-Schrittweite. _moving und _lastFrame werden
    // ausschließlich auf der WPF-Rendering-Schleife gepflegt.
    private const double MaxStep = 0.25;
    private bool _moving;

    public string Status { get; private set; } = "";

    // Geschwindigkeitsfaktoren für Translation und Rotation. Defaults 1.0.
    public double TranslationSpeed { get; set; } = 1.0;
    public double RotationSpeed { get; set; } = 1.0;

    // Protokoll der verwendeten Schrittweiten (für Tests).
    internal List<double> StepsForTest { get; } = new();

    public SpaceMouseService(Window window, Viewport3D viewport) {
        _window = window;
        _viewport = viewport;
    }

    public bool IsConnected { get; private set; }

    // Optionale Sonderfenster: ist eines gesetzt, steuert die SpaceMouse dessen
    // Ansicht, sonst die Hauptansicht (_viewport als Fallback).
    public (Window W, Viewport3D Vp)? PartView { get; set; }
    public (Window W, Func<Viewport3D> Vp)? AlignView { get; set; }

    /// <summary>
    /// Ziel-View für die laufende Bewegung: AlignView, sonst PartView, sonst
    /// die Hauptansicht.
    /// </summary>
    public Viewport3D Target =>
        AlignView is { } align ? align.Vp()
        : PartView is { } part ? part.Vp
        : _viewport;

    public void Start() {
        if (IsConnected) return;
        try {
            var progId = Type.GetTypeFromProgID("TDxInput.Device");
            if (progId is null) {
                Status = L.T("SpaceMouse: 3DxWare-Treiber nicht gefunden");
                return;
            }
            _device = Activator.CreateInstance(progId)!;

            // Treiber-Einstellungen unter eigenem Profilnamen laden; Fehler
            // werden ignoriert.
            try { _device.LoadPreferences("ViewIt3D"); } catch { }

            _device.Connect();
            _sensor = _device.Sensor;
            IsConnected = true;
            Status = L.T("SpaceMouse verbunden");

            // Polling je Rendering-Frame; dt aus dem Rendering-Zeitstempel.
            System.Windows.Media.CompositionTarget.Rendering += OnRendering;
        } catch (Exception ex) {
            // IsConnected stays false here, so Start may be retried.
            _device = null;
            _sensor = null;
            Status = L.F("SpaceMouse nicht verfügbar: {0}", ex.GetBaseException().Message);
        }
    }

    // Synthetische Eingabe für Tests: wenn gesetzt, liefert sie die Achswerte
    // anstelle des Sensors.
    internal Func<(double tx, double ty, double tz, double rx, double ry, double rz, double angle)>? FakeInput { get; set; }

    // Legacy-Reproduktion (Harness): dt ohne MaxStep-Begrenzung und ohne
    // BeginSixDof. Im Produktionspfad immer false.
    internal bool LegacyForTest { get; set; }

    internal void StartFake() {
        // Subscribes only once, even if the device path is already connected.
        if (!IsConnected) System.Windows.Media.CompositionTarget.Rendering += OnRendering;
        IsConnected = true;
    }

    private void OnRendering(object? sender, EventArgs e) {
        // Without rendering event args, now is zero and dt becomes zero or negative, which falls
        // back to 1/60.
        var now = e is System.Windows.Media.RenderingEventArgs re ? re.RenderingTime : TimeSpan.Zero;
        double tx, ty, tz, rx, ry, rz, angle;
        if (FakeInput is { } f) {
            (tx, ty, tz, rx, ry, rz, angle) = f();
        } else {
            if (_sensor is null) return;
            // Eingabe nur auswerten, wenn das Hauptfenster ODER (falls gesetzt)
            // das Part-/Align-Fenster aktiv ist.
            bool appActive = _window.IsActive || PartView?.W.IsActive == true || AlignView?.W.IsActive == true;
            // Losing focus ends the movement, so returning input starts fresh with BeginSixDof and
            // a fixed step.
            if (!appActive) { _moving = false; return; }
            try {
                var motion = _sensor.Translation;
                var rot = _sensor.Rotation;
                tx = (double)motion.X; ty = (double)motion.Y; tz = (double)motion.Z;
                rx = (double)rot.X; ry = (double)rot.Y; rz = (double)rot.Z; angle = (double)rot.Angle;
            } catch { return; }
        }
        Step(now, tx, ty, tz, rx, ry, rz, angle);
    }

    private void Step(TimeSpan now, double tx, double ty, double tz, double rx, double ry, double rz, double angle) {
        // _lastFrame advances on every call, including zero input, so the next gap is always
        // measured from the previous frame.
        double dt = (now - _lastFrame).TotalSeconds;
        _lastFrame = now;

        // Null-Input: keine Bewegung → Bewegung beendet, kein Apply.
        if (tx == 0 && ty == 0 && tz == 0 && angle == 0) { _moving = false; return; }

        // Ziel-View je Step neu bestimmen.
        var target = Target;
        double clampedDt;
        if (LegacyForTest) {
            // Legacy-Reproduktion (Harness): dt ohne MaxStep, außerhalb (0, 0.1] feste 60 Hz.
            clampedDt = dt <= 0 || dt > 0.1 ? 1.0 / 60 : dt;
        } else {
            // While moving, the measured frame gap is capped at MaxStep. The first step after a
            // pause, or a gap of zero or less, uses 1/60 s instead. So a 0.4 s hitch gives 0.25, a
            // 0.016 s frame stays 0.016, and a restart after idling never sees a huge gap.
            clampedDt = _moving && dt > 0 ? Math.Min(dt, MaxStep) : 1.0 / 60;
            // BeginSixDof runs once per movement, before its first ApplySixDof. Resetting _moving
            // anywhere makes the next input start a new movement.
            if (!_moving) target.BeginSixDof();
        }
        _moving = true;
        StepsForTest.Add(clampedDt);

        // Example: raw translation 500 at TranslationSpeed 2 gives 500 × 0.001 × 2 = 1.0.
        double motionScale = TranslationScale * TranslationSpeed;
        double rotScale = RotationScale * RotationSpeed;
        target.ApplySixDof(
            tx * motionScale,
            ty * motionScale,
            tz * motionScale,
            rx,
            ry,
            rz,
            angle * rotScale,
            clampedDt);
    }

    internal void StopFake() {
        FakeInput = null;
        _moving = false;
        // Nur Event entfernen, wenn es nicht vom echten Gerätepfad benutzt wird.
        if (_device is null && IsConnected) {
            System.Windows.Media.CompositionTarget.Rendering -= OnRendering;
            IsConnected = false;
        }
    }

    public void Dispose() {
        if (!IsConnected) return;
        System.Windows.Media.CompositionTarget.Rendering -= OnRendering;
        try { _device?.Disconnect(); } catch { }
        IsConnected = false;
    }
}
