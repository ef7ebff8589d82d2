using System.Windows.Input;

namespace ViewIt3D.App.ViewModels;

/// <summary>One entry of a colour context menu: its text, whether it is the current choice, and
/// the command that applies it.</summary>
public sealed record ColorMenuEntry(string Name, bool IsChecked, ICommand Command);
