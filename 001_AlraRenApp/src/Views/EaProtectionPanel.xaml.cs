/*
 * Keeps a masked password box, a plain-text box and the view model's ProtectionPassphrase in step,
 * and expands or collapses every expander card inside the panel. WPF's PasswordBox.Password is not
 * a dependency property, so edits are pushed to the view model by hand. The panel also listens to
 * the current data context's PropertyChanged so it can empty the masked box when the passphrase is
 * cleared in code.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AlraRen.App.ViewModels;

namespace AlraRen.App.Views;

/// <summary>
/// Interaction logic for EaProtectionPanel.xaml
/// </summary>
public partial class EaProtectionPanel : UserControl
{
    /// <summary>
    /// Data context the panel is subscribed to, kept so the handler can be detached when the data
    /// context changes.
    /// </summary>
    private INotifyPropertyChanged? _propertySource;

    public EaProtectionPanel()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Detaches from the old data context before attaching to the new one, so a replaced view model
    /// no longer drives this panel. The final check handles a new view model that starts with no
    /// passphrase.
    /// </summary>
    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (_propertySource is not null)
        {
            _propertySource.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _propertySource = e.NewValue as INotifyPropertyChanged;
        if (_propertySource is not null)
        {
            _propertySource.PropertyChanged += OnViewModelPropertyChanged;
        }

        ClearPasswordBoxIfPassphraseCleared();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EaEnhancerViewModel.ProtectionPassphrase))
        {
            ClearPasswordBoxIfPassphraseCleared();
        }
    }

    /// <summary>
    /// Only clears and never copies: a null or empty passphrase empties a non-empty masked box,
    /// while a non-empty passphrase leaves the box alone. The length check skips the write when the
    /// box is already empty.
    /// </summary>
    private void ClearPasswordBoxIfPassphraseCleared()
    {
        if (DataContext is EaEnhancerViewModel vm &&
            string.IsNullOrEmpty(vm.ProtectionPassphrase) &&
            ProtectionPasswordBox is not null &&
            ProtectionPasswordBox.Password.Length > 0)
        {
            ProtectionPasswordBox.Password = string.Empty;
        }
    }

    /// <summary>
    /// Copies the masked box's text into the view model on each change, and does nothing when the
    /// data context is another type.
    /// </summary>
    private void ProtectionPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is EaEnhancerViewModel vm)
        {
            vm.ProtectionPassphrase = ProtectionPasswordBox.Password;
        }
    }

    private void ProtectionTextPasswordChanged(object sender, TextChangedEventArgs e)
    {
        if (ProtectionPassphraseTextBox is null)
        {
            return;
        }

        // The comparison is ordinal, so a case-only edit such as "abc" to "Abc" is still written
        // to the view model.
        if (DataContext is EaEnhancerViewModel vm &&
            !string.Equals(vm.ProtectionPassphrase, ProtectionPassphraseTextBox.Text, System.StringComparison.Ordinal))
        {
            vm.ProtectionPassphrase = ProtectionPassphraseTextBox.Text;
        }

        // Keeps the masked box equal to the plain-text box so both views show the same passphrase;
        // an equal value is not written back, which would move the caret of the box being typed in.
        if (ProtectionPasswordBox.Password != ProtectionPassphraseTextBox.Text)
            ProtectionPasswordBox.Password = ProtectionPassphraseTextBox.Text;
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
    /// Walks the visual tree depth first and yields each match before its own descendants, so an
    /// outer Expander comes before one nested inside it. The shared visited set stops a child
    /// reached twice from being yielded twice.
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
