namespace AlraRen.Engine.BuildCenter;

/// <summary>The entitlement the Build Center panel resolved last, shared with other readers.</summary>
public sealed class CachedBuildEntitlementState
{
    public BuildEntitlement? Current { get; private set; }

    public void Update(BuildEntitlement entitlement) => Current = entitlement;
}
