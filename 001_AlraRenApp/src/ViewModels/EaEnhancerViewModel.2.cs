/*
 * Sends users to the Build Center by publishing handoff payloads, tagged with this module's
 * heading, on the handoff bus.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlraRen.Engine.Shared;

namespace AlraRen.App.ViewModels;

public partial class EaEnhancerViewModel : ObservableObject
{
    public string Heading => "AlraRen";

    /// <summary>
    /// The hint becomes "Build details" when details exist, else "Build Center"; a null bus
    /// publishes nothing.
    /// </summary>
    [RelayCommand] private void OpenBuildCenter() => _handoffBus?.Publish(new HandoffPayload { TargetModule = WorkspaceModule.BuildCenter, Kind = HandoffKind.OpenBuildCenter, SourceModuleName = Heading, StatusHint = HasBuildDetails ? "Build details" : "Build Center" });
    private bool CanViewBuildDetails() => HasBuildDetails;
    /// <summary>
    /// Enabled only while HasBuildDetails holds, so its hint is fixed.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanViewBuildDetails))] private void ViewBuildDetails() => _handoffBus?.Publish(new HandoffPayload { TargetModule = WorkspaceModule.BuildCenter, Kind = HandoffKind.OpenBuildCenter, SourceModuleName = Heading, StatusHint = "Build details" });
}
