/*
 * Holds the enhancer's settings as private fields that the CommunityToolkit source generator turns
 * into public notifying properties (for example _enhVerbose becomes EnhVerbose), so the UI can
 * bind to them and read them back. Defaults are kept in the field initialisers. The one
 * hand-written callback keeps the selected flags on DescModeOptions in step with the MmDescMode
 * string.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AlraRen.App.ViewModels;

public partial class EaEnhancerViewModel : ObservableObject
{
    // -----------------------------------------------------------------------
    // within_core_superior_ea_meta settings
    // -----------------------------------------------------------------------

    [ObservableProperty] private bool _enhVerbose;
    [ObservableProperty] private bool _enhEnrichComment;
    /// <summary>
    /// The mode is a plain string starting at "OFF", so the values it accepts are set by the code
    /// that reads it, not by this field.
    /// </summary>
    [ObservableProperty] private string _enhEnrichCommentMode = "OFF";
    [ObservableProperty] private string _enhEnrichCommentText = "alraren";
    [ObservableProperty] private string _enhEnrichCommentGroup = "mixed";
    [ObservableProperty] private bool _mmAllowMartingale;

    [ObservableProperty] private bool _enhGlobalNBars;
    /// <summary>
    /// The count keeps its value of 2 while EnhGlobalNBars is false, so turning the flag on
    /// restores the last count.
    /// </summary>
    [ObservableProperty] private int _enhGlobalNBarsCount = 2;

    // -----------------------------------------------------------------------
    // within_core_superior_ea_hud_meta settings
    // -----------------------------------------------------------------------

    [ObservableProperty] private bool _enhGlobalExits;
    [ObservableProperty] private int _enhGlobalExitsSl = 1;
    [ObservableProperty] private int _enhGlobalExitsTp = 1;
    [ObservableProperty] private int _enhGlobalExitsBe = 1;

    [ObservableProperty] private bool _enhGlobalRegime;
    [ObservableProperty] private int _enhGlobalRegimeP0 = 50;
    [ObservableProperty] private int _enhGlobalRegimeP1 = 25;
    [ObservableProperty] private int _enhGlobalRegimeP2 = 10;
    [ObservableProperty] private double _enhGlobalRegimeP3 = 0.5;
    [ObservableProperty] private double _enhGlobalRegimeP4 = 1.0;
    [ObservableProperty] private int _enhGlobalRegimeP5 = 1000;

    // -----------------------------------------------------------------------
    // within_core_superior_ea_hud_meta settings
    // -----------------------------------------------------------------------
    [ObservableProperty] private bool _enhHudDisable;

    // -----------------------------------------------------------------------
    // MQL5 metadata Icon + Description (compile-time; all three variant tabs)
    // -----------------------------------------------------------------------

    [ObservableProperty] private bool _mmIconEnable;
    [ObservableProperty] private string _mmIconFilename = "within_core_mql5_metadata.png";
    /// <summary>
    /// An empty source path is the starting state until a file is chosen.
    /// </summary>
    [ObservableProperty] private string _mmIconSourcePath = string.Empty;
    [ObservableProperty] private string _mmIconPathMode = "auto";
    [ObservableProperty] private bool _mmDescEnable;
    [ObservableProperty] private string _mmDescMode = "deterministic";

    // Callback: flip IsSelected on the matching DescOption so ComboBox SelectedValue
    // stays in sync when the string is set programmatically (ApplyProfile triggers this).
    partial void OnMmDescModeChanged(string value)
    {
        // The generated setter calls this only when the new string differs from the old one, by
        // ordinal comparison. The match below ignores case, so "Deterministic" still selects the
        // option whose ValueStr is "deterministic". Each option is overwritten, so a value that
        // matches no option leaves every option unselected.
        foreach (var opt in DescModeOptions)
            opt.IsSelected = string.Equals(opt.ValueStr, value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adding or removing lines raises collection notifications; assigning a new collection raises
    /// the property change instead.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<MetadataDescriptionLine> _mmDescriptionLines = new();

    [ObservableProperty]
    private string _mmDescriptionPreview = string.Empty;

    [ObservableProperty]
    private string _mmDescriptionBudget = string.Empty;

    [ObservableProperty]
    private string _dashboardPanel = "OFF";

    /// <summary>
    /// Enabled and on-by-default are separate flags, so the dashboard can be available yet start
    /// switched off.
    /// </summary>
    [ObservableProperty] private bool _portfolioDashboardEnabled = true;
    [ObservableProperty] private bool _portfolioDashboardDefaultOn = false;
    [ObservableProperty] private string _portfolioDashboardDisplayName = "Portfolio Dashboard";
    [ObservableProperty] private string _portfolioDashboardObjectName = "GV-PORTFOLIO-DASHBOARD-BG-V2";
}
