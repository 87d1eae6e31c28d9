/*
 * Pairs a Publish method with the HandoffRequested event that subscribers listen on.
 */
namespace AlraRen.Engine.Shared;

/// <summary>Cross-module workspace handoff bus.</summary>
public interface IWorkspaceHandoffBus
{
    event EventHandler<HandoffPayload>? HandoffRequested;

    void Publish(HandoffPayload payload);
}
