using CommunityToolkit.Mvvm.ComponentModel;

namespace AlraRen.App.ViewModels;

/// <summary>One editable line of the EA's #property description; the editors follow changes to Value.</summary>
public sealed partial class MetadataDescriptionLine(string? value) : ObservableObject
{
    [ObservableProperty]
    private string _value = value ?? string.Empty;
}
