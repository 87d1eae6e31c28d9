/*
 * Expands or collapses every Expander in the view's visual tree when the matching button handlers
 * run; apart from that, the view only loads its XAML.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace AlraRen.App.Views;

public partial class EnhancementCardsView : UserControl
{
    public EnhancementCardsView()
    {
        InitializeComponent();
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
    /// Depth-first, pre-order walk: each match is yielded before its descendants, and the visited
    /// set skips any child already seen. Only elements currently in the visual tree are found.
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
