/*
 * Runs inline renaming of a scene group in a text box. When the box loads visible with its group
 * renaming, it gets the current name and is focused with all text selected. Enter commits through
 * the view model, Escape cancels by clearing the flag, and losing focus while still renaming also
 * commits.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using ViewIt3D.App.ViewModels;
using ControlTextBox = System.Windows.Controls.TextBox;

namespace ViewIt3D.App.Views;

public partial class MainWindow
{
    private void GroupNameBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is ControlTextBox box && box.IsVisible)
        {
            BeginGroupNameEdit(box);
        }
    }

    private void BeginGroupNameEdit(ControlTextBox box)
    {
        if (box.DataContext is not SceneGroupViewModel { IsRenaming: true } group)
        {
            return;
        }

        box.Text = group.Name;
        // Focus and selection are queued on the dispatcher at Input priority instead of running
        // directly inside the Loaded handler.
        Dispatcher.BeginInvoke(() =>
        {
            box.Focus();
            box.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void GroupNameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not ControlTextBox box || box.DataContext is not SceneGroupViewModel group)
        {
            return;
        }

        if (e.Key == Key.Enter)
        {
            _viewModel.RenameGroup(group, box.Text);
        }
        else if (e.Key == Key.Escape)
        {
            group.IsRenaming = false;
        }
        else
        {
            return;
        }

        e.Handled = true;
        // After Escape the flag is already false, so the LostKeyboardFocus this causes commits
        // nothing.
        SceneList.Focus();
    }

    private void GroupNameBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is ControlTextBox box && box.DataContext is SceneGroupViewModel { IsRenaming: true } group)
        {
            _viewModel.RenameGroup(group, box.Text);
        }
    }
}
