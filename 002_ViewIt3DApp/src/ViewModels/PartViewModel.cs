/*
 * Presents one mesh part of a scene object for the part list. Apart from selection, its state
 * lives in the owner's model collections keyed by Index, and the getters re-read them on every
 * access. Setters write through the owner, and the owner's model changes only reach bindings once
 * the matching Refresh method raises change notifications.
 */
using System;
using System.Numerics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ViewIt3D.App.Mvvm;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.ViewModels;

/// <summary>Ein einzelnes Teil (Mesh) eines geladenen Objekts, einblendbar einzeln.</summary>
public sealed class PartViewModel(SceneObjectViewModel owner, int index, string name) : ObservableObject, IVisibilityItem
{
    private SceneObjectViewModel owner = owner;
    private bool _isSelected;

    internal SceneObjectViewModel Owner => owner;
    public int Index { get; } = index;
    public string Name { get; } = name;

    public bool Visible
    {
        // A part counts as visible unless its index is in HiddenParts.
        get => !owner.Model.HiddenParts.Contains(Index);
        set
        {
            // Entfernte Teile sind nicht einblendbar.
            if (IsRemoved) { return; }
            if (value) { owner.Model.HiddenParts.Remove(Index); }
            else { owner.Model.HiddenParts.Add(Index); }
            OnPropertyChanged(nameof(Visible));
            // The owner is told after each toggle so it can react to the changed HiddenParts set.
            owner.PartsChanged();
        }
    }

    /// <summary>Entferntes Teil. Es kann sich nicht einblenden.</summary>
    public bool IsRemoved => owner.Model.RemovedParts.Contains(Index);

    /// <summary>Teilfarbe aus einer importierten Tabelle; <see langword="null"/>
    /// wenn die Datei keine Farbe für dieses Teil liefert.</summary>
    public Brush? Swatch => owner.Model.PartColors.TryGetValue(Index, out var c)
        ? new SolidColorBrush(Color.FromRgb((byte)(c.X * 255f), (byte)(c.Y * 255f), (byte)(c.Z * 255f)))
        : null;

    /// <summary>
    /// Swatch builds a new brush on each read, so a changed colour table shows only after this
    /// notification.
    /// </summary>
    public void RefreshSwatch() => OnPropertyChanged(nameof(Swatch));

    /// <summary>Auswahl in der Teilliste.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    // ── Transparenz dieses Teils ───────────────────────
    public bool HasOwnTransparency => owner.Model.PartTransparency.ContainsKey(Index);
    public double TransparencyPercent
    {
        // The stored value is a fraction, e.g. 0.5 reads as 50. Without an own entry this returns
        // 0, even though the object's or global value applies.
        get => owner.Model.PartTransparency.TryGetValue(Index, out var a) ? Math.Round(a * 100f) : 0d;
        // Percent is converted back to a fraction, e.g. 50 becomes 0.5, and storing is left to the
        // owner.
        set => owner.SetPartTransparency(this, value / 100d);
    }
    public string TransparencyToolTip => HasOwnTransparency
        ? L.F("Transparenz dieses Teils: {0:0} % (Rechtsklick: zurücksetzen)", TransparencyPercent)
        : L.T("Transparenz dieses Teils; ohne eigenen Wert gilt die des Objekts bzw. die globale");
    /// <summary>
    /// Each read creates a new command. A null value clears the part's own value.
    /// </summary>
    public ICommand TransparentCommand => new RelayCommand(() => owner.SetPartTransparency(this, 0.5d));
    public ICommand OpaqueCommand => new RelayCommand(() => owner.SetPartTransparency(this, 0d));
    public ICommand ResetTransparencyCommand => new RelayCommand(() => owner.SetPartTransparency(this, null));

    /// <summary>
    /// These three getters all derive from PartTransparency, so they are refreshed together.
    /// </summary>
    public void RefreshTransparency()
    {
        OnPropertyChanged(nameof(TransparencyPercent));
        OnPropertyChanged(nameof(HasOwnTransparency));
        OnPropertyChanged(nameof(TransparencyToolTip));
    }

    /// <summary>
    /// Both properties read the owner's part sets, so they are refreshed together.
    /// </summary>
    public void RefreshVisible()
    {
        OnPropertyChanged(nameof(Visible));
        OnPropertyChanged(nameof(IsRemoved));
    }
}
