using System.Collections.ObjectModel;
using System.Text.Json;
using System.ComponentModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EAEnhancer.Licensing;
using Microsoft.Win32;
using AlraRen.App.Services;

namespace AlraRen.App.ViewModels;

public partial class PortfolioMergeViewModel : ObservableObject
{
    [ObservableProperty] private double _entryAmount;
    [ObservableProperty] private double _maximumAmount;
    [ObservableProperty] private double _addingAmount;
    [ObservableProperty] private double _reducingAmount;
    [ObservableProperty] private bool _usePercent;
    /// <summary>
    /// MartingaleMultiplier starts at 2.0; every other number here starts at 0 and every bool at
    /// false.
    /// </summary>
    [ObservableProperty] private double _martingaleMultiplier = 2.0;
    [ObservableProperty] private int _barCloseAdvance;
    [ObservableProperty] private int _protectionMinAccount;
    /// <summary>
    /// The null! silences nullable warnings only, so these strings hold null until assigned despite
    /// their non-nullable type.
    /// </summary>
    [ObservableProperty] private string _eaCopyright = null!;
    [ObservableProperty] private string _eaVersion = null!;

    // SELNOTO input hiding
    [ObservableProperty] private bool _hideSelnotoInputs;

    // hide_strategy_inputs
    [ObservableProperty] private bool _hideStrategyInputs;

    // use_metadata_icon
    [ObservableProperty] private bool _metadataIconEnabled;
    [ObservableProperty] private string _metadataIconFilename = null!;
    [ObservableProperty] private string _metadataIconSourcePath = null!;
    [ObservableProperty] private string _metadataIconPathMode = null!;

    // Description override
    [ObservableProperty] private bool _metadataDescriptionEnabled;
    [ObservableProperty] private string _metadataDescriptionMode = null!;
    /// <summary>
    /// Replacing the whole collection raises PropertyChanged; adding or removing lines raises only
    /// the collection's own CollectionChanged.
    /// </summary>
    [ObservableProperty] private ObservableCollection<MetadataDescriptionLine> _metadataDescriptionLines = null!;
    [ObservableProperty] private string _metadataDescriptionPreview = null!;
    [ObservableProperty] private string _metadataDescriptionBudget = null!;

    // money_management
    [ObservableProperty] private bool _mmEnable;
    [ObservableProperty] private int _mmMethod;
    [ObservableProperty] private double _mmFixedSize;
    [ObservableProperty] private double _mmRiskPctEquity;
    [ObservableProperty] private double _mmRiskPctBalance;
    [ObservableProperty] private int _mmPropMode;
    [ObservableProperty] private double _mmLotsIfNoMm;
    [ObservableProperty] private double _mmMinLots;
    [ObservableProperty] private double _mmMaxLots;
    [ObservableProperty] private int _mmDecimals;
    [ObservableProperty] private double _mmBaseEquity;
    [ObservableProperty] private double _mmBaseLotSize;
    [ObservableProperty] private int _mmSlPtsEquity;
    [ObservableProperty] private int _mmSlPtsBalance;

    // time_filter
    [ObservableProperty] private bool _enhTime;
}
