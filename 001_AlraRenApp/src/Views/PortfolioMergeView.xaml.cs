/*
 * Accepts files dropped onto the view and hands their paths to the PortfolioMergeViewModel for
 * loading, and it expands or collapses the expander cards. On a drop it reads file names from the
 * drag data and skips the load when there are none or no view model is set. Any load failure is
 * reported through the view model's Status text so it does not escape the handler.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using AlraRen.App.ViewModels;
using DragEventArgs = System.Windows.DragEventArgs;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;

namespace AlraRen.App.Views;

public partial class PortfolioMergeView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Null whenever the data context is not a PortfolioMergeViewModel, which turns drops into a
    /// no-op.
    /// </summary>
    private PortfolioMergeViewModel? ViewModel => DataContext as PortfolioMergeViewModel;

    public PortfolioMergeView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Returns an empty array when the drag carries no file list or the payload is not a string
    /// array, so callers only need a length check.
    /// </summary>
    private static string[] Paths(DragEventArgs e) => e.Data.GetDataPresent(DataFormats.FileDrop)
        ? e.Data.GetData(DataFormats.FileDrop) as string[] ?? System.Array.Empty<string>()
        : System.Array.Empty<string>();

    /// <summary>
    /// Offers a copy effect only for file drops, and any other drag gets None.
    /// </summary>
    private static void OnDragOverImpl(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        OnDragOverImpl(sender, e);
    }

    /// <summary>
    /// An exception escaping an async void handler cannot be caught by its caller, so failures
    /// become a Status message. ViewModel is read again in the catch because it is recomputed from
    /// the data context on each access.
    /// </summary>
    private async void RootDrop(object sender, DragEventArgs e)
    {
        try
        {
            var paths = Paths(e);
            if (ViewModel != null && paths.Length > 0)
            {
                await ViewModel.LoadDroppedAsync(paths);
            }
        }
        catch (System.Exception ex)
        {
            if (ViewModel != null)
            {
                ViewModel.Status = $"Could not load dropped EA files: {ex.Message}";
            }
        }
        finally
        {
            e.Handled = true;
        }
    }

    private void ExpandAllCards_Click(object sender, RoutedEventArgs e)
    {
        SetAllExpanders(true);
    }

    private void CollapseAllCards_Click(object sender, RoutedEventArgs e)
    {
        SetAllExpanders(false);
    }

    private void SetAllExpanders(bool expanded)
    {
        foreach (var expander in FindDescendants<Expander>(this))
        {
            expander.IsExpanded = expanded;
        }
    }

    /// <summary>
    /// Same depth-first walk as the other views: matches come before their descendants, and
    /// repeated children are skipped.
    /// </summary>
    private static IEnumerable<T> FindDescendants<T>(DependencyObject dep, HashSet<DependencyObject>? visited = null) where T : DependencyObject
    {
        visited ??= [];
        var childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(dep);
        for (var i = 0; i < childCount; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(dep, i);
            if (!visited.Add(child))
            {
                continue;
            }

            if (child is T typed)
            {
                yield return typed;
            }

            foreach (var nested in FindDescendants<T>(child, visited))
            {
                yield return nested;
            }
        }
    }
}
