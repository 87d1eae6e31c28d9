/*
 * Hosts three module workspaces in a tab control with a collapsible navigation rail, requiring a
 * licensed feature for the first module and building each module view only when it is first
 * opened. On Loaded, startup initializes the theme, the license and the saved layout, then
 * restores the last module or shows an access placeholder. After that it sweeps build workspaces,
 * checks for updates and, at idle, shows a license dialog if needed. A module the user could not
 * open is remembered and opened once a license dialog or a license state change grants access. Tab
 * changes queue a debounced layout save, and the first close request is cancelled so the layout
 * can be saved before the window really closes.
 */
using AlraRen.App.Services;
using AlraRen.App.ViewModels;
using AlraRen.App.Views;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AlraRen.Engine.BuildCenter;
using AlraRen.Engine.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace AlraRen.App;

public partial class MainWindow : Window
{
   private readonly ThemeService _theme;
   private readonly IWorkspaceHandoffBus _handoff;
   /// <summary>
   /// Debounce timer for layout saves: each tab change restarts it, so only the last change within
   /// 600 ms leads to a save.
   /// </summary>
   private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };
   /// <summary>
   /// Makes startup run only once, even if Loaded is raised again.
   /// </summary>
   private bool _loaded;
   /// <summary>
   /// Stays false until startup has restored the saved module, so the selection change from that
   /// restore does not queue a save.
   /// </summary>
   private bool _saveEnabled;
   /// <summary>
   /// Lets OnClosing unsubscribe from the license event only when the subscription was actually
   /// made.
   /// </summary>
   private bool _licensedSubscribed;
   /// <summary>
   /// Set by the first close request; later requests made while the save is still running are
   /// cancelled without starting another save.
   /// </summary>
   private bool _closeStarted;
   /// <summary>
   /// Set once the closing save has finished; the next OnClosing then lets the window close.
   /// </summary>
   private bool _allowClose;
   /// <summary>
   /// Index of a module the user asked for but could not open without a license; it is opened
   /// automatically once access is granted.
   /// </summary>
   private int? _deferred;
   /// <summary>
   /// View model whose layout the next timer tick saves; it is cleared after every tick.
   /// </summary>
   private MainWindowViewModel? _pending;
   /// <summary>
   /// Cached module views, created on first open and reused afterwards, so each workspace keeps its
   /// state across tab switches.
   /// </summary>
   private UIElement? _enhancer;
   private UIElement? _build;
   private UIElement? _collection;

   public MainWindow()
   {
       InitializeComponent();
       _theme = App.Services.GetRequiredService<ThemeService>();
       _handoff = App.Services.GetRequiredService<IWorkspaceHandoffBus>();
       // Unsubscribed in OnClosing once the close is allowed.
       _handoff.HandoffRequested += HandoffRequested;
       Loaded += MainWindow_Loaded;
       _saveTimer.Tick += (_, _) =>
       {
           // Stopping first makes one tick produce one save; the save is not awaited, so the tick
           // handler returns at once.
           _saveTimer.Stop();
           if (_pending is not null)
           {
               _ = _pending.SaveLayoutAsync();
           }

           _pending = null;
       };
   }

   private async void MainWindow_Loaded(object s, RoutedEventArgs e)
   {
       if (_loaded)
       {
           return;
       }

       _loaded = true;
       if (DataContext is not MainWindowViewModel vm)
       {
           return;
       }

       try
       {
           // Subscribed before license initialization, so state changes raised during it still
           // reach LicenseChanged.
           vm.LicenseManager.LicenseStateChanged += LicenseChanged;
           _licensedSubscribed = true;
           await _theme.InitializeAsync();
           await vm.InitializeLicenseAsync();
           await vm.LoadLayoutAsync();
           ApplyNavigation(vm.NavigationCollapsed, vm.NavigationWidth);
           // Setting the index raises SelectionChanged only if it changes; the explicit access
           // branch below covers the case where it stays the same.
           ModuleTabControl.SelectedIndex = vm.SelectedModuleIndex;
           if (HasAccess(vm.SelectedModuleIndex, vm))
           {
               EnsureModule(vm.SelectedModuleIndex);
               HideAccess();
           }
           else
           {
               _deferred = vm.SelectedModuleIndex;
               ShowAccess(vm.SelectedModuleIndex);
           }

           UpdateNav();
           // From here on, tab changes queue layout saves.
           _saveEnabled = true;
           // A sweep failure is only recorded, so it never reaches the outer catch and never
           // replaces the restored workspace with the placeholder.
           try
           {
               await App.Services.GetRequiredService<IEaBuildService>().SweepWorkspacesAsync();
           }
           catch (Exception sweepEx)
           {
               CrashBreadcrumbs.Mark("Startup.BuildWorkspaceSweep", sweepEx.ToString());
           }
           _ = vm.CheckForUpdatesOnStartupAsync();
           // Queued at ApplicationIdle so that the automatic license prompt appears only after the
           // window has finished its startup work.
           _ = Dispatcher.InvokeAsync(async () =>
           {
               try
               {
                   // Polls every 50 ms for at most 80 rounds, about 4 seconds, while the license
                   // manager is busy, then continues even if it is still busy.
                   for (var i = 0; i < 80 && vm.LicenseManager.IsBusy; i++)
                   {
                       await Task.Delay(50);
                   }
                   // Skips the prompt if the window was closed, or a close began, during the wait.
                   if (!IsLoaded || _closeStarted || _allowClose)
                   {
                       return;
                   }
                   // Only a license state that does not allow licensed features leads to the
                   // dialog.
                   if (Licensing.LicensePolicy.CanUseLicensedFeatures(vm.LicenseManager.Result))
                   {
                       return;
                   }
                   Dialogs.LicenseDialog? dlg = null;
                   try
                   {
                       dlg = new Dialogs.LicenseDialog(vm.LicenseManager) { Owner = this };
                       dlg.ShowDialog();
                   }
                   finally { try { dlg?.Close(); } catch { } }
                   // Refreshes the tile indicators and opacity in case the dialog changed the
                   // license.
                   if (IsLoaded && !_closeStarted)
                   {
                       UpdateNav();
                   }
               }
               catch (Exception innerEx)
               {
                   CrashBreadcrumbs.Mark("MainWindow.AutoLicenseDialog", innerEx.ToString());
                   try
                   {
                       // The error box is shown only while the window is still open; any failure
                       // in showing it is swallowed.
                       if (IsLoaded && !_closeStarted)
                       {
                           MessageBox.Show(
                               this,
                               "Could not open License settings.\n\n" +
                               innerEx.GetBaseException().Message +
                               "\n\nDiagnostics: %LOCALAPPDATA%\\AlraRen\\",
                               "AlraRen",
                               MessageBoxButton.OK,
                               MessageBoxImage.Error);
                       }
                   }
                   catch { }
               }
           }, DispatcherPriority.ApplicationIdle);
       }
       catch (Exception ex)
       {
           // Any startup failure falls back to the first tab with the access placeholder shown.
           CrashBreadcrumbs.Mark("MainWindow.Loaded", ex.ToString());
           ModuleTabControl.SelectedIndex = 0;
           ShowAccess(0);
       }
   }

   private void ModuleTabControl_SelectionChanged(object s, SelectionChangedEventArgs e)
   {
       // SelectionChanged is a routed event that bubbles up from selectors inside the module
       // views; only the tab control's own changes are handled.
       if (!ReferenceEquals(e.Source, ModuleTabControl))
       {
           return;
       }

       var i = ModuleTabControl.SelectedIndex;
       if (DataContext is not MainWindowViewModel vm)
       {
           return;
       }
       // The locked tab stays selected but is covered by the placeholder, and its index is
       // remembered for when a license arrives.
       if (!HasAccess(i, vm))
       {
           _deferred = i;
           ShowAccess(i);
           return;
       }

       EnsureModule(i);
       HideAccess();
       UpdateNav();
       // The opened module is written back, so the layout save records it as the last workspace.
       vm.SelectedModuleIndex = i;
       if (_saveEnabled)
       {
           _pending = vm;
           // Stop followed by Start restarts the interval; for example, three switches 200 ms
           // apart lead to a single save 600 ms after the last one.
           _saveTimer.Stop();
           _saveTimer.Start();
       }

   }
   private void ModuleTile_Click(object s, RoutedEventArgs e)
   {
       // Each tile stores its module index in Tag; a missing or non-numeric Tag is ignored.
       if (s is not Button b || !int.TryParse(b.Tag?.ToString(), out var i) || DataContext is not MainWindowViewModel vm)
       {
           return;
       }
       // Unlike a tab change, a locked tile opens the license dialog directly and leaves the
       // current tab as it is.
       if (!HasAccess(i, vm))
       {
           _deferred = i;
           OpenLicenseSettings();
           return;
       }

       // Selecting the tab raises SelectionChanged, which builds the view and queues the save.
       ModuleTabControl.SelectedIndex = i;
   }

   private void HamburgerButton_Click(object s, RoutedEventArgs e)
   {
       if (DataContext is not MainWindowViewModel vm)
       {
           return;
       }
       // The toggled state is kept on the view model, so the next layout save stores it.
       vm.NavigationCollapsed = !vm.NavigationCollapsed;
       ApplyNavigation(vm.NavigationCollapsed, vm.NavigationWidth);
   }

   private void ApplyNavigation(bool collapsed, double width)
   {
       // A collapsed rail has a fixed width of 72; an expanded width goes through the view model's
       // clamp, so a stored width outside its range is corrected.
       var w = collapsed ? 72.0 : MainWindowViewModel.ClampNavigationWidth(width);
       NavigationColumn.Width = new GridLength(w);
       // When collapsed, the hamburger column fills the whole rail; when expanded, it is 56 wide.
       HamburgerColumn.Width = new GridLength(collapsed ? w : 56);
       RailBrandPanel.Visibility = collapsed
           ? Visibility.Collapsed
           : Visibility.Visible;
       ModuleSectionLabel.Visibility = collapsed
           ? Visibility.Collapsed
           : Visibility.Visible;
       // When collapsed, every label and text panel is hidden, leaving only the tile icons.
       foreach (var label in new FrameworkElement[]
       {
           EnhancerTileLabel, BuildCenterTileLabel, CollectionTileLabel, SettingsLabel, HelpLabel, BugReportLabel, EnhancerTileTextPanel, BuildCenterTileTextPanel, CollectionTileTextPanel,
       })
       {
           label.Visibility = collapsed
               ? Visibility.Collapsed
               : Visibility.Visible;
       }

       var tileMargin = collapsed
           ? new Thickness(0)
           : new Thickness(8, 0, 0, 0);
       // Each module tile's text is taken as the second child of a Grid; a tile whose content has
       // another shape is skipped.
       if (EnhancerTile.Content is Grid enhancerGrid
           && enhancerGrid.Children.Count > 1
           && enhancerGrid.Children[1] is FrameworkElement enhancerText)
       {
           enhancerText.Margin = tileMargin;
       }

       if (BuildCenterTile.Content is Grid buildGrid
           && buildGrid.Children.Count > 1
           && buildGrid.Children[1] is FrameworkElement buildText)
       {
           buildText.Margin = tileMargin;
       }

       if (CollectionTile.Content is Grid collectionGrid
           && collectionGrid.Children.Count > 1
           && collectionGrid.Children[1] is FrameworkElement collectionText)
       {
           collectionText.Margin = tileMargin;
       }

       var utilityMargin = collapsed
           ? new Thickness(0)
           : new Thickness(11, 0, 0, 0);
       if (SettingsTile.Content is FrameworkElement st)
       {
           st.Margin = utilityMargin;
       }

       if (HelpTile.Content is FrameworkElement ht)
       {
           ht.Margin = utilityMargin;
       }

       if (BugReportTile.Content is FrameworkElement brt)
       {
           brt.Margin = utilityMargin;
       }

       HamburgerButton.ToolTip = collapsed
           ? "Expand navigation"
           : "Collapse navigation";
   }

   private void UpdateNav()
   {
       var i = ModuleTabControl.SelectedIndex;
       // Indices 0, 1 and 2 map to the enhancer, build center and collection indicators; any other
       // index shows none of them.
       EnhancerSelectionIndicator.Visibility = i == 0
           ? Visibility.Visible
           : Visibility.Collapsed;
       BuildCenterSelectionIndicator.Visibility = i == 1
           ? Visibility.Visible
           : Visibility.Collapsed;
       CollectionSelectionIndicator.Visibility = i == 2
           ? Visibility.Visible
           : Visibility.Collapsed;

       var vm = (MainWindowViewModel)DataContext;
       // Without the "ea" feature, the enhancer tile is dimmed to 0.62; the collection tile is
       // always fully opaque.
       EnhancerTile.Opacity = vm.LicenseManager.HasFeature("ea") ? 1 : .62;
       CollectionTile.Opacity = 1d;
   }
   /// <summary>
   /// Modules 1 and 2 are always open; module 0, and any other index, needs the "ea" feature.
   /// </summary>
   private bool HasAccess(int i, MainWindowViewModel vm) => i is 1 or 2 || vm.LicenseManager.HasFeature("ea");

   /// <summary>
   /// Builds each module view once and puts it in its host; an index other than 0, 1 or 2 does
   /// nothing.
   /// </summary>
   private void EnsureModule(int i)
   {
       var vm = (MainWindowViewModel)DataContext;
       if (i == 0)
       {
           _enhancer ??= new EaEnhancementView { DataContext = vm.Enhancer };
           EnhancerHost.Content = _enhancer;
           return;
       }

       if (i == 1)
       {
           // The build center view model comes from the service container, not from the main view
           // model.
           _build ??= new BuildCenterPanelView
           {
               DataContext = App.Services.GetRequiredService<BuildCenterPanelViewModel>(),
           };
           BuildCenterHost.Content = _build;
           return;
       }

       if (i == 2)
       {
           _collection ??= new CollectionManagerView { DataContext = vm.CollectionManager };
           CollectionManagerHost.Content = _collection;
       }
   }

   private void ShowAccess(int i)
   {
       var vm = (MainWindowViewModel)DataContext;
       // Expired wording tells a trial apart from a full license by the license result.
       if (vm.IsLicenseExpired)
       {
           AccessPlaceholderTitle.Text = vm.LicenseManager.Result.IsTrial
               ? "Trial has ended"
               : "License has expired";
           AccessPlaceholderMessage.Text =
               "Your access window has closed. Load a valid license file to restore the workspace, or contact support for renewal.";
       }
       else
       {
           AccessPlaceholderTitle.Text = vm.ProductName + " requires a license";
           AccessPlaceholderMessage.Text = "Enter and validate a license to open this workspace.";
       }

       AccessPlaceholder.Visibility = Visibility.Visible;
   }
   private void HideAccess() => AccessPlaceholder.Visibility = Visibility.Collapsed;

   private void SettingsTile_Click(object s, RoutedEventArgs e)
   {
       if (DataContext is not MainWindowViewModel vm)
       {
           return;
       }

       try
       {
           var dialog = new Dialogs.SettingsDialog(vm) { Owner = this };
           // Only an explicit true result counts as changed; navigation is reapplied either way.
           var changed = dialog.ShowDialog() == true;
           ApplyNavigation(vm.NavigationCollapsed, vm.NavigationWidth);
           if (changed)
           {
               UpdateNav();
           }
       }
       catch (Exception ex)
       {
           MessageBox.Show(
               this,
               "Could not open Settings.\n\n" + ex.Message,
               "AlraRen",
               MessageBoxButton.OK,
               MessageBoxImage.Error);
       }
   }

   private void UserGuideTile_Click(object s, RoutedEventArgs e)
   {
       if (DataContext is not MainWindowViewModel vm)
       {
           return;
       }

       // The guide gets RequestModule and OpenLicenseSettings as callbacks, so the workspaces it
       // opens go through the same access checks.
       var dialog = new Dialogs.UserGuideDialog(vm, RequestModule, OpenLicenseSettings)
       {
           Owner = this,
       };
       dialog.ShowDialog();
   }

   private void BugReportTile_Click(object s, RoutedEventArgs e)
   {
       const string to = "bugreports@support.example";
       const string subject = "Bug report — AlraRen";
       // Builds a Gmail compose address with the recipient and subject escaped.
       var gmail = new Uri(
           "https://mail.google.com/mail/?view=cm&fs=1"
           + "&to=" + Uri.EscapeDataString(to)
           + "&su=" + Uri.EscapeDataString(subject));
       try
       {
           // Shell execute hands the URL to the system, which opens it in the default browser.
           Process.Start(new ProcessStartInfo(gmail.AbsoluteUri) { UseShellExecute = true });
       }
       catch (Exception ex)
       {
           MessageBox.Show(
               this,
               "Could not open Gmail. Please email " + to + " with a description of the issue.\n\n" + ex.Message,
               "Report a bug",
               MessageBoxButton.OK,
               MessageBoxImage.Information);
       }
   }

   /// <summary>
   /// Used by the user guide; it follows the same rules as a tile click.
   /// </summary>
   private void RequestModule(int i)
   {
       if (DataContext is not MainWindowViewModel vm)
       {
           return;
       }
       if (!HasAccess(i, vm))
       {
           _deferred = i;
           OpenLicenseSettings();
           return;
       }

       ModuleTabControl.SelectedIndex = i;
   }

   private void LicenseStatusPanel_Click(object s, RoutedEventArgs e) => OpenLicenseSettings();
   private void AccessPlaceholderButton_Click(object s, RoutedEventArgs e) => OpenLicenseSettings();
   private void OpenLicenseSettings()
   {
       if (DataContext is not MainWindowViewModel vm)
       {
           return;
       }
       try
       {
           // The dialog is modal; the code below runs after it closes, whether or not opening it
           // failed.
           new Dialogs.LicenseDialog(vm.LicenseManager) { Owner = this }.ShowDialog();
       }
       catch (Exception ex)
       {
           MessageBox.Show(
               this,
               "Could not open License settings.\n\n" + ex.Message,
               "AlraRen",
               MessageBoxButton.OK,
               MessageBoxImage.Error);
       }
       UpdateNav();
       // EnsureModule and HideAccess are called directly because setting an index that has not
       // changed raises no SelectionChanged.
       if (_deferred is { } i && HasAccess(i, vm))
       {
           _deferred = null;
           ModuleTabControl.SelectedIndex = i;
           EnsureModule(i);
           HideAccess();
       }
   }
   private void HandoffRequested(object sender, HandoffPayload payload)
   {
       if (payload.TargetModule == WorkspaceModule.BuildCenter)
       {
           // The tab change goes through the dispatcher, so it runs on the UI thread whichever
           // thread raised the event; only the build center target is handled.
           Dispatcher.InvokeAsync(() => ModuleTabControl.SelectedIndex = 1);
       }
   }
   private void LicenseChanged(object? s, EventArgs e)
   {
       // Marshalled to the UI thread; failures are recorded rather than thrown, because nothing
       // awaits this callback.
       _ = Dispatcher.InvokeAsync(() =>
       {
           try
           {
               if (DataContext is not MainWindowViewModel vm)
               {
                   return;
               }
               UpdateNav();
               if (_deferred is not { } i || !HasAccess(i, vm))
               {
                   return;
               }
               _deferred = null;
               ModuleTabControl.SelectedIndex = i;
               EnsureModule(i);
               HideAccess();
           }
           catch (Exception ex)
           {
               CrashBreadcrumbs.Mark("MainWindow.LicenseChanged", ex.ToString());
           }
       });
   }
   /// <summary>
   /// Closing passes through here twice: the first request is cancelled and starts the save, which
   /// then calls Close again with _allowClose set.
   /// </summary>
   protected override void OnClosing(CancelEventArgs e)
   {
        if (_allowClose)
        {
            if (_licensedSubscribed && DataContext is MainWindowViewModel licensedVm)
            {
                licensedVm.LicenseManager.LicenseStateChanged -= LicenseChanged;
            }
            _handoff.HandoffRequested -= HandoffRequested;
            base.OnClosing(e);
            return;
        }
       // Every close is cancelled until the save has finished.
       e.Cancel = true;
       if (_closeStarted)
       {
           return;
       }

       _closeStarted = true;
       _ = PersistLayoutAndCloseAsync();
   }

   private async Task PersistLayoutAndCloseAsync()
   {
       try
       {
           if (DataContext is MainWindowViewModel vm)
           {
               await vm.SaveLayoutAsync();
           }
       }
       catch (Exception ex)
       {
           CrashBreadcrumbs.Mark("MainWindow.SaveLayout", ex.ToString());
       }
       finally
       {
           // Set in finally, so the window still closes when the save fails.
           _allowClose = true;
           Close();
       }
  }
}
