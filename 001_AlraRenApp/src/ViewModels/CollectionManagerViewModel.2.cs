/*
 * Wraps engine results for WPF binding in small view-model types: pipeline steps, histogram bars,
 * correlation heatmap cells, selected files, indicator frequencies, strategy table rows, equity
 * series, funnel bars and split cards. Most are read-only projections built once from an engine
 * record or a strategy JsonObject. File items and indicator rows are editable and report each real
 * change back to the owning CollectionManagerViewModel. StrategyRowViewModel turns raw metric
 * values into display strings through CollectionManagerService when it is built. Changes raise
 * PropertyChanged so bound controls refresh.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using AlraRen.Engine;
using AlraRen.Engine.CollectionManager;
using AlraRen.Engine.Shared;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace AlraRen.App.ViewModels;

public sealed class StepStateViewModel : ObservableObject
{
    private string _state;

    public StepStateViewModel(int index, string label, string state)
    {
        Index = index;
        Label = label;
        _state = state;
    }

    public int Index { get; }
    /// <summary>
    /// DisplayIndex is one-based; IsLast holds only for Index 7, so step eight is treated as last.
    /// </summary>
    public int DisplayIndex => Index + 1;
    public string Label { get; }
    public bool IsLast => Index == 7;
    public string State { get => _state; set => SetProperty(ref _state, value); }
}

public sealed record HistogramBarViewModel(int Count, double HeightPercent, string Label);

public sealed class HeatmapRowViewModel
{
    public HeatmapRowViewModel(HeatmapRow row)
    {
        Index = row.Index;
        Family = row.Family;
        // Cell indexes are one-based, so the first correlation value gets Index 1.
        Correlations = row.Correlations.Select((value, index) => new HeatmapCellViewModel(index + 1, value)).ToList();
    }

    public int Index { get; }
    public string Family { get; }
    public IReadOnlyList<HeatmapCellViewModel> Correlations { get; }
}

public sealed record HeatmapCellViewModel(int Index, double Value)
{
    public string Display => Value.ToString("F2");

    public Brush Background
    {
        get
        {
            // The sign is dropped, so strong negative and strong positive correlations share a
            // colour. Red grows and green shrinks with magnitude. For example, Value -0.5 gives
            // red 100, green 100, blue 50 and alpha 150.
            var magnitude = Math.Clamp(Math.Abs(Value), 0, 1);
            var red = (byte)Math.Round(magnitude * 200);
            var green = (byte)Math.Round((1 - magnitude) * 200);
            return new SolidColorBrush(Color.FromArgb(150, red, green, 50));
        }
    }
}

public sealed class CollectionFileItemViewModel : ObservableObject
{
    private int? _contribution;

    public CollectionFileItemViewModel(SelectedCollectionFile selected, CollectionManagerViewModel owner)
    {
        Selected = selected;
        Owner = owner;
    }

    private CollectionManagerViewModel Owner { get; }
    public SelectedCollectionFile Selected { get; }
    public string FullPath => Selected.FullPath;
    public string FileName => Selected.FileName;
    public long SizeBytes => Selected.SizeBytes;
    /// <summary>
    /// With no owner this shows the raw byte count. Otherwise each read builds a service with null
    /// persistence just to format the size.
    /// </summary>
    public string SizeText => Owner is null ? SizeBytes.ToString() : new CollectionManagerService((IConfigPersistence?)null).FormatBytes(SizeBytes);
    /// <summary>
    /// This is empty when no contribution is set, and 12 renders as "12 final".
    /// </summary>
    public string ContributionText => _contribution.HasValue ? $"{_contribution.Value} final" : string.Empty;
    public bool HasContribution => _contribution.HasValue;

    /// <summary>
    /// Both dependent properties are raised by hand because _contribution has no property of its
    /// own to notify.
    /// </summary>
    public void SetContribution(int? value)
    {
        _contribution = value;
        OnPropertyChanged(nameof(ContributionText));
        OnPropertyChanged(nameof(HasContribution));
    }

    public bool IsEnabled
    {
        get => Selected.Enabled;
        set
        {
            // Returning on an unchanged value keeps the owner from recounting when a binding
            // writes back the same state.
            if (Selected.Enabled == value)
            {
                return;
            }

            // The flag lives on the shared SelectedCollectionFile, so it is written before the
            // owner is told and the owner reads the new state.
            Selected.Enabled = value;
            OnPropertyChanged(nameof(IsEnabled));
            Owner.OnFileEnabledChanged();
        }
    }
}

public sealed class IndicatorFrequencyViewModel : ObservableObject
{
    private readonly CollectionManagerViewModel _owner;
    private readonly CollectionManagerService _service;
    private bool _included;
    private int _maxCount;

    public IndicatorFrequencyViewModel(IndicatorFrequencyRecord record, CollectionManagerService service, CollectionManagerViewModel owner)
    {
        _service = service;
        _owner = owner;
        Key = record.Key;
        Display = record.Display;
        Occurrences = record.Occurrences;
        Strategies = record.Strategies;
        DuplicateStrategies = record.DuplicateStrategies;
        _included = record.Included;
        _maxCount = record.MaxCount;
    }

    public string Key { get; }
    public string Display { get; }
    public int Occurrences { get; }
    public int Strategies { get; }
    public int DuplicateStrategies { get; }

    public bool Included
    {
        get => _included;
        set
        {
            // SetProperty returns true only on a real change, so the owner is never notified of a
            // repeat value.
            if (SetProperty(ref _included, value))
            {
                _owner.OnIndicatorIncludeChanged(Key, value);
            }
        }
    }

    public int MaxCount
    {
        get => _maxCount;
        set
        {
            // Only 1 to 10000 is accepted. An out-of-range entry leaves the field as it was,
            // reports the value to the owner and raises PropertyChanged so the binding reads back
            // the old number. For example, typing 0 makes the box show the previous count again.
            if (value is < 1 or > 10000)
            {
                _owner.RejectInvalidIndicatorMaxCount(value);
                OnPropertyChanged(nameof(MaxCount));
                return;
            }

            if (SetProperty(ref _maxCount, value))
            {
                _owner.OnIndicatorMaxChanged(Key, _maxCount);
            }
        }
    }
}

public sealed class StrategyRowViewModel
{
    /// <summary>
    /// The constructor is private, so rows are made through FromStrategy.
    /// </summary>
    private StrategyRowViewModel(JsonObject strategy, CollectionManagerService service, int index)
    {
        Strategy = strategy;
        Index = index;
        Family = service.GetShortFamily(strategy);
        Balance = service.FmtK(service.MetricValue(strategy, "Balance"));
        SQN = service.Fmt(service.MetricValue(strategy, "SystemQualityNumber"), 2);
        Sharpe = service.Fmt(service.MetricValue(strategy, "SharpeRatio"), 2);
        ProfitFactor = service.Fmt(service.MetricValue(strategy, "ProfitFactor"), 2);
        MaxDrawdownValue = service.MetricValue(strategy, "MaxDrawdownPercent");
        MaxDrawdown = service.Fmt(MaxDrawdownValue, 2);
        AnnualizedProfit = service.FmtK(service.MetricValue(strategy, "AnnualizedProfit"));
        // Pass or fail comes from rendering a one-row table page for this strategy. It defaults to
        // true when that page yields no row.
        CriteriaPassed = service.RenderTablePage(new[] { strategy }, null, true, 200).FirstOrDefault()?.CriteriaPassed ?? true;
        Indicators = service.GetIndicatorNames(strategy).ToArray();
        // The detail line shows Balance and Annualized Profit to 0 decimals, whereas the column
        // fields use FmtK.
        DetailMetrics = $"Balance: {service.Fmt(service.MetricValue(strategy, "Balance"), 0)}    SQN: {service.Fmt(service.MetricValue(strategy, "SystemQualityNumber"), 2)}    Sharpe: {service.Fmt(service.MetricValue(strategy, "SharpeRatio"), 2)}    PF: {service.Fmt(service.MetricValue(strategy, "ProfitFactor"), 2)}    DD%: {service.Fmt(service.MetricValue(strategy, "MaxDrawdownPercent"), 2)}    Ann. Profit: {service.Fmt(service.MetricValue(strategy, "AnnualizedProfit"), 0)}    Profit/Day: {service.Fmt(service.MetricValue(strategy, "MoneyProfitPerDay"), 2)}";
    }

    public JsonObject Strategy { get; }
    public int Index { get; }
    public string Family { get; }
    public string Balance { get; }
    public string SQN { get; }
    public string Sharpe { get; }
    public string ProfitFactor { get; }
    public string MaxDrawdown { get; }
    public double MaxDrawdownValue { get; }
    public string AnnualizedProfit { get; }
    public bool CriteriaPassed { get; }
    public string CriteriaText => CriteriaPassed ? "PASS" : "FAIL";
    public IReadOnlyList<string> Indicators { get; }
    public string DetailMetrics { get; }

    public static StrategyRowViewModel FromStrategy(JsonObject strategy, CollectionManagerService service, int index) => new(strategy, service, index);
}

public sealed record EquitySeriesViewModel(EquitySeries Series)
{
    /// <summary>
    /// For example, series index 3 is named "#3".
    /// </summary>
    public string Name => "#" + Series.Index;
    public IReadOnlyList<double> Values => Series.Values;
}

public sealed record FunnelBarViewModel(FunnelBar Bar)
{
    public string Label => Bar.Label;
    public int Count => Bar.Count;
    public double Fraction => Bar.Fraction;
}

public sealed record SplitCardViewModel(CollectionSplit Split)
{
    /// <summary>
    /// For example, a split named A covering 1 to 50 shows "A.coll" and "#1-50".
    /// </summary>
    public string Name => Split.Name + ".coll";
    public int StrategyCount => Split.Strategies.Count;
    public string Range => $"#{Split.Start}-{Split.End}";
}
