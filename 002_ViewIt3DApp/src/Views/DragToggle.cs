using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ViewIt3D.App.Localization;
using ViewIt3D.App.ViewModels;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.Views;

// Das Häkchen in der linken Liste: eines anklicken und mit
// gedrückter Taste über die anderen ziehen schaltet jedes
// überfahrene um.
public static class DragToggle
{
	private sealed class Stroke(Window window, Point start, ScrollViewer? scroll)
	{
		public Window Window { get; } = window;
		public double StartX { get; } = start.X;
		public Point Last { get; set; } = start;
		public ScrollViewer? Scroll { get; } = scroll;
		/// <summary>
		/// Keys are each row's DataContext, or the button itself when it has none. A key already
		/// present means that row is not switched again during this stroke.
		/// </summary>
		public HashSet<object> Done { get; } = new();
	}

	private static readonly string HelpKey = L.N("Ein-/ausblenden\n" +
		"Über mehrere Haken ziehen: jeden umschalten\n" +
		"Shift+Klick: vom letzten Haken bis hierher gleich setzen\n" +
		"Strg+Klick: die ganze Liste gleich setzen\n" +
		"Sind Zeilen gewählt (Strg, Shift): Der Haken einer " +
		"gewählten Zeile setzt alle gewählten");

	// Hilfetext für den ToolTip.
	public static string Help => L.T(HelpKey);

	public static LocEntry HelpEntry => LocEntry.For(HelpKey);

	// Schaltet das Ziehen für einen ToggleButton ein.
	public static readonly DependencyProperty EnabledProperty =
		DependencyProperty.RegisterAttached("Enabled", typeof(bool),
			typeof(DragToggle),
			new PropertyMetadata(false, OnEnabledChanged));

	public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);
	public static void SetEnabled(DependencyObject d, bool value) => d.SetValue(EnabledProperty, value);

	private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is not ToggleButton t) return;
		t.PreviewMouseLeftButtonDown -= OnDown;
		if ((bool)e.NewValue) t.PreviewMouseLeftButtonDown += OnDown;
	}

	private static void OnDown(object sender, MouseButtonEventArgs e)
	{
		if (sender is not ToggleButton box || !box.IsEnabled) return;

		// Vorschau: der Klick wird abgefangen, bevor der ToggleButton
		// sich selbst umschaltet.
		if (Window.GetWindow(box) is not { } window) return;
		// Marking the click handled stops the ToggleButton from switching itself; Begin then does
		// the switching, so the row changes once, not twice.
		e.Handled = true;
		Begin(box, window, e.GetPosition(window), Keyboard.Modifiers);

		// Das Fenster fängt die Maus, damit der Zug über andere Zeilen
		// weiterläuft.
		Mouse.Capture(window, CaptureMode.SubTree);
		window.PreviewMouseMove += OnMove;
		window.PreviewMouseLeftButtonUp += OnUp;
		window.LostMouseCapture += OnLostCapture;
	}

	private static void OnMove(object sender, MouseEventArgs e)
	{
		if (_stroke is not { } stroke) return;
		Track(e.GetPosition(stroke.Window));
	}

	private static void OnUp(object sender, MouseButtonEventArgs e)
	{
		if (_stroke is null) return;
		e.Handled = true;
		Finish();
	}

	/// <summary>
	/// Any loss of capture, including one from outside the app, ends the stroke.
	/// </summary>
	private static void OnLostCapture(object sender, MouseEventArgs e) => Finish();

	private static Stroke? _stroke;

	// Die Zeile des letzten Klicks: Shift+Klick setzt alles dazwischen in
	// Listenreihenfolge.
	private static object? _anchor;

	private static void Begin(ToggleButton box, Window window, Point start,
		ModifierKeys modifiers)
	{
		_stroke = new Stroke(window, start, FindScroll(box));
		if (box.DataContext is { } item
			&& FindList(box, item) is { } list
			&& GroupFor(list, item, modifiers) is { Count: > 1 } group)
		{
			// Every row in the group gets the opposite of the clicked box's state, not its own
			// toggle.
			var visible = box.IsChecked != true;
			SetAll(group, visible);
			foreach (var row in group)
			{
				// Group rows and their members are marked done, so dragging back over them in the
				// same stroke changes nothing.
				_stroke.Done.Add(row);
				if (row is IVisibilityGroup g)
					_stroke.Done.UnionWith(g.VisibilityMembers);
			}
		}
		else
			Toggle(box);

		// The anchor moves only after GroupFor has used the previous one.
		_anchor = box.DataContext;
	}

	private static List<object>? GroupFor(ItemsControl list, object item,
		ModifierKeys modifiers)
	{
		// If the anchor is not in this list, IndexOf gives -1 and Shift falls through to the other
		// rules.
		var rows = list.Items.Cast<object>().Where(i => i is IVisibilityItem).ToList();

		// Shift: vom letzten Haken bis zu diesem.
		if (modifiers.HasFlag(ModifierKeys.Shift) && _anchor is not null
			&& rows.IndexOf(_anchor) is var from and >= 0
			&& rows.IndexOf(item) is var to)
		{
			// Example: anchor at index 5 and click at 2 gives GetRange(2, 4), rows 2 to 5 in
			// either direction.
			return rows.GetRange(Math.Min(from, to), Math.Abs(to - from) + 1);
		}

		if (modifiers.HasFlag(ModifierKeys.Control)) return rows;

		// Ohne Strg gilt die Auswahl nur, sobald sie den Haken einschließt.
		var selected = list is DataGrid
			? rows.Where(i => i is PartAnalysisRow { IsMarked: true }).ToList()
			: list is ListBox lb ? lb.SelectedItems.Cast<object>().ToList()
			: new List<object>();
		// Null makes Begin switch only the clicked box. A group of exactly one does the same.
		return selected.Contains(item) ? selected : null;
	}

	// Teile gehen gesammelt an ihr Objekt, alles andere einzeln.
	private static void SetAll(IEnumerable<object> items, bool visible)
	{
		var rows = items.ToList();
		// Parts are grouped by owner so each owner gets one SetPartsVisible call.
		foreach (var owned in rows.OfType<PartViewModel>()
			.GroupBy(p => p.Owner))
			owned.Key.SetPartsVisible(owned.Select(p => p.Index).ToList(), visible);
		foreach (var owned in rows.OfType<PartAnalysisRow>()
			.GroupBy(r => r.Owner))
			owned.Key.SetPartsVisible(
				owned.SelectMany(r => r.Instances).ToList(), visible);
		foreach (var other in rows.OfType<IVisibilityItem>()
			.Where(i => i is not PartViewModel and not PartAnalysisRow))
			other.Visible = visible;
	}

	private static ItemsControl? FindList(DependencyObject box, object item)
	{
		for (var p = Parent(box); p is not null; p = Parent(p))
			if (p is ItemsControl { Items.Count: > 0 } list
				&& (list is ListBox or DataGrid)
				&& list.Items.Contains(item))
				return list;
		return null;
	}

	private const double SampleStep = 3;

	// Der Weg zwischen zwei Mausmeldungen wird in Schritten von SampleStep
	// abgetastet, damit schnelle Züge keinen Haken überspringen.
	private static void Track(Point to)
	{
		if (_stroke is not { } stroke) return;
		var from = stroke.Last;
		// Example: a 10-unit move gives ceil(10 / 3) = 4 samples. A zero move still gives 1.
		var steps = Math.Max(1, (int)Math.Ceiling((to - from).Length / SampleStep));
		for (var i = 1; i <= steps; i++)
		{
			// Sampling starts at i = 1 because the previous segment already sampled its own end
			// point.
			var p = from + (to - from) * (i / (double)steps);
			// Trifft der Punkt keinen Haken, zählt der Haken derselben Höhe
			// in der Spalte, in der der Zug begann.
			var box = BoxAt(stroke.Window, p)
				?? BoxAt(stroke.Window, new Point(stroke.StartX, p.Y));
			if (box is null)
				continue;
			Toggle(box);
		}
		stroke.Last = to;
		ScrollAtEdge(stroke, to);
	}

	private static void Finish()
	{
		if (_stroke is not { } stroke) return;
		// The stroke is cleared before capture is released, so a LostMouseCapture raised by
		// Mouse.Capture(null) re-enters Finish and returns at once.
		_stroke = null;
		stroke.Window.PreviewMouseMove -= OnMove;
		stroke.Window.PreviewMouseLeftButtonUp -= OnUp;
		stroke.Window.LostMouseCapture -= OnLostCapture;

		if (Mouse.Captured == stroke.Window)
			Mouse.Capture(null);
	}

	// Jede Zeile wird je Zug nur einmal umgeschaltet.
	private static void Toggle(ToggleButton box)
	{
		if (_stroke is not { } stroke || !box.IsEnabled
			|| !stroke.Done.Add(box.DataContext ?? box))
			return;

		// Eine Gruppe schaltet ihre Mitglieder gemeinsam.
		if (box.DataContext is IVisibilityGroup owner)
		{
			var visible = box.IsChecked != true;
			foreach (var item in owner.VisibilityMembers)
				if (stroke.Done.Add(item)) item.Visible = visible;
			return;
		}

		box.IsChecked = box.IsChecked != true;
	}

	private static ToggleButton? BoxAt(Window window, Point p)
	{
		if (p.X < 0 || p.Y < 0 || p.X >= window.ActualWidth
			|| p.Y >= window.ActualHeight)
			return null;

		for (var hit = VisualTreeHelper.HitTest(window, p)?.VisualHit;
			hit is not null; hit = Parent(hit))
			if (hit is ToggleButton box)
				return GetEnabled(box) ? box : null;
		return null;
	}

	// Visuelle Elemente gehen über den visuellen Baum, alle anderen über
	// den logischen.
	private static DependencyObject? Parent(DependencyObject d) =>
		d is Visual or System.Windows.Media.Media3D.Visual3D
			? VisualTreeHelper.GetParent(d)
			: LogicalTreeHelper.GetParent(d);

	private static ScrollViewer? FindScroll(DependencyObject start)
	{
		// The scroll viewer is chosen once, at stroke start. If none can scroll then, the stroke
		// never scrolls.
		for (var p = Parent(start); p is not null; p = Parent(p))
			if (p is ScrollViewer { ScrollableHeight: > 0 } s)
				return s;
		return null;
	}

	private const double ScrollMargin = 18;

	// Am Rand der sichtbaren Liste wird weitergescrollt.
	private static void ScrollAtEdge(Stroke stroke, Point windowPoint)
	{
		if (stroke.Scroll is not { } scroll) return;

		// Each move message within 18 units of the viewer's top or bottom scrolls one line.
		var y = stroke.Window.TranslatePoint(windowPoint, scroll).Y;
		if (y > scroll.ActualHeight - ScrollMargin)
			scroll.LineDown();
		else if (y < ScrollMargin)
			scroll.LineUp();
	}

	// Der Zug ohne die Maus: die Prüfung ist dieselbe, nur die
	// Bahn kommt als Zahlen statt als Zeiger.
	internal static void StrokeForTest(ToggleButton first, IEnumerable<Point> path,
		ModifierKeys modifiers = ModifierKeys.None)
	{
		var window = Window.GetWindow(first);
		// Begin and Track use window coordinates, so the path must be in window coordinates too.
		var start = first.TranslatePoint(
			new Point(first.ActualWidth / 2, first.ActualHeight / 2), window);
		Begin(first, window, start, modifiers);
		foreach (var p in path) Track(p);
		Finish();
	}
}
