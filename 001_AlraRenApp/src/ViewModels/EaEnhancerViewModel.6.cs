/*
 * Holds bindable state as fields marked [ObservableProperty]: status texts, details of a loaded
 * file and its output, change-log and findings lists, and numeric Mm settings with defaults. The
 * toolkit's source generator turns each field into a public property whose setter raises
 * PropertyChanged, so values must be set through that property for bound views to refresh.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlraRen.Engine;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace AlraRen.App.ViewModels;

public partial class EaEnhancerViewModel : ObservableObject
{
    /// <summary>
    /// Generated as BulkOutputSummary; it keeps this prompt text until something assigns a new
    /// summary.
    /// </summary>
    [ObservableProperty]
    private string _bulkOutputSummary = "Wähle einen Ausgabeordner für den Bulk-Lauf.";

    [ObservableProperty]
    private string _injectorFileName = "Noch keine Datei geladen";

    /// <summary>
    /// Stored as preformatted text rather than a number, so the view shows it without conversion.
    /// </summary>
    [ObservableProperty]
    private string _injectorFileSize = "0 B";

    [ObservableProperty]
    private bool _hasInjectorFile;

    [ObservableProperty]
    private bool _hasInjectorOutput;

    [ObservableProperty]
    private string _injectorOutputFileName = "Noch keine Ausgabe";

    [ObservableProperty]
    private string _injectorOutput = string.Empty;

    [ObservableProperty]
    private bool _injectorOutputVisible;

    /// <summary>
    /// The line count is also kept as a string, starting at "0".
    /// </summary>
    [ObservableProperty]
    private string _injectorLines = "0";

    /// <summary>
    /// Adding items raises the collection's own change events, while the property's PropertyChanged
    /// fires only when the whole collection is replaced.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _injectorChangeLog = [];

    [ObservableProperty]
    private bool _isInjectorSourceRecognized;

    [ObservableProperty]
    private string _injectorRecognitionStatus = "Keine Datei geladen.";

    [ObservableProperty]
    private ObservableCollection<string> _injectorFindings = [];

    [ObservableProperty]
    private bool _mmEnable = true;

    /// <summary>
    /// It has no initializer, so it starts at 0.
    /// </summary>
    [ObservableProperty]
    private int _mmMethod;

    [ObservableProperty]
    private double _mmFixedSize;

    [ObservableProperty]
    private double _mmRiskPctEquity = 1.0;

    [ObservableProperty]
    private int _mmSlPtsEquity = 1000;

    [ObservableProperty]
    private double _mmRiskPctBalance = 1.0;

    [ObservableProperty]
    private int _mmSlPtsBalance = 1000;

    [ObservableProperty]
    private double _mmBaseEquity = 10000.0;

    [ObservableProperty]
    private double _mmBaseLotSize = 0.1;

    [ObservableProperty]
    private int _mmPropMode = 1;

    [ObservableProperty]
    private double _mmMinLots = 0.01;

    [ObservableProperty]
    private double _mmMaxLots = 10.0;

    [ObservableProperty]
    private double _mmLotsIfNoMm = 0.1;

    [ObservableProperty]
    private int _mmDecimals = 2;

    [ObservableProperty]
    private double _mmMartLotsStart = 0.01;

    [ObservableProperty]
    private double _mmMartMultiplier = 2.0;

    /// <summary>
    /// It has no initializer, so it starts at 0.0.
    /// </summary>
    [ObservableProperty]
    private double _mmMartMaxRiskReset;

    [ObservableProperty]
    private int _mmMartMaxSteps = 4;

    [ObservableProperty]
    private int _mmMartSlPtsFallback = 1000;

    [ObservableProperty]
    private bool _mmMartSeparateByDir;

    [ObservableProperty]
    private int _mmMartScopeMode;
}
