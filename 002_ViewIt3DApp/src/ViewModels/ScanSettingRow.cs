namespace ViewIt3D.App.ViewModels;

// a header row's settings, as two columns of text
public sealed record ScanSettingRow(string Label, string Value);
