using System.Windows;
using System.Windows.Controls;
using AlraRen.App.ViewModels;

namespace AlraRen.App.Views;

/// <summary>
/// The EA Enhancer module: hedge converter, portfolio builder, injector and protection tabs over
/// one EaEnhancerViewModel. Files dropped on the injector or protection tab go to the view model's
/// drop methods; the portfolio builder handles its own drops.
/// </summary>
public partial class EaEnhancementView : UserControl
{
    public EaEnhancementView()
    {
        InitializeComponent();
    }

    private EaEnhancerViewModel? ViewModel => DataContext as EaEnhancerViewModel;

    private static string[] Paths(DragEventArgs e) =>
        e.Data.GetData(DataFormats.FileDrop) as string[] ?? [];

    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void HedgeDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (ViewModel is { } vm)
            await vm.HandleHedgeDropAsync(Paths(e));
    }

    private async void InjectorDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (ViewModel is { } vm)
            await vm.HandleInjectorDropAsync(Paths(e));
    }

    private async void ProtectionDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (ViewModel is { } vm)
            await vm.HandleProtectionDropAsync(Paths(e));
    }
}
