using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using AlraRen.App.ViewModels;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace AlraRen.App.Views;

/// <summary>
/// The equity series are drawn by LiveCharts' Skia renderer into an image, since its WPF chart
/// control is not available.
/// </summary>
public partial class CollectionManagerView : UserControl
{
    private CollectionManagerViewModel? _viewModel;

    public CollectionManagerView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_viewModel is not null)
            _viewModel.EquityChartSeries.CollectionChanged -= OnEquitySeriesChanged;
        _viewModel = e.NewValue as CollectionManagerViewModel;
        if (_viewModel is not null)
            _viewModel.EquityChartSeries.CollectionChanged += OnEquitySeriesChanged;
        DrawEquityChart();
    }

    private void OnEquitySeriesChanged(object? sender, NotifyCollectionChangedEventArgs e) => DrawEquityChart();

    private void DrawEquityChart()
    {
        if (_viewModel is null || _viewModel.EquityChartSeries.Count == 0)
        {
            EquityChartImage.Source = null;
            return;
        }

        var chart = new SKCartesianChart { Width = 900, Height = 260, Series = _viewModel.EquityChartSeries.ToArray() };
        using var data = chart.GetImage().Encode(SKEncodedImageFormat.Png, 100);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(data.ToArray());
        image.EndInit();
        EquityChartImage.Source = image;
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (_viewModel is not null && e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
            await _viewModel.AddDroppedFilesAsync(paths);
    }

    private async void PreloadIndicators_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
            await _viewModel.PreloadIndicatorAnalysisAsync();
    }

    private void StrategyGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        if (_viewModel is null)
            return;
        e.Handled = true;
        bool ascending = e.Column.SortDirection != System.ComponentModel.ListSortDirection.Ascending;
        _viewModel.SortStrategyGrid(e.Column.SortMemberPath, ascending);
        e.Column.SortDirection = ascending ? System.ComponentModel.ListSortDirection.Ascending : System.ComponentModel.ListSortDirection.Descending;
    }
}
