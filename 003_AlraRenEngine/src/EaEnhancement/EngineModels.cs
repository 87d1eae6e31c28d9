/*
 * Defines the data shapes for this namespace: two init-only records of settings and license fields
 * with defaults, a positional record describing a function, and a mutable state class that holds
 * current values and a ledger of ProtectionRecord entries. The records change only through `with`
 * copies and compare by value, while the state class is edited in place.
 */
namespace AlraRen.Engine.EaEnhancement;

using System.Collections.ObjectModel;

/// <summary>
/// Every property has a default, so `new DashboardSettings()` is already complete and callers
/// override only chosen values with an initializer or `with`.
/// </summary>
public sealed record DashboardSettings
{
    public bool Enabled { get; init; } = true;
    public bool DashDefaultOn { get; init; } = false;
    public string Name { get; init; } = "NHS_Dash";
    public string DisplayName { get; init; } = string.Empty;
    public string DeveloperName { get; init; } = string.Empty;
    public double DailyLoss { get; init; } = 3;
    public double MaxDd { get; init; } = 10;
    public double MarginWarn { get; init; } = 50;
    public double MarginLock { get; init; } = 20;
    public double MaxRisk { get; init; } = 2;
    public int PosX { get; init; } = 5;
    public int PosY { get; init; } = 25;
    public int Width { get; init; } = 835;
    public int Timer { get; init; } = 1;
    public int ThemeIndex { get; init; } = 0;
    public int DefaultTab { get; init; } = -1;
    public int StatusDuration { get; init; } = 5;
    public bool KillSwitch { get; init; } = true;
    public bool Persist { get; init; } = true;
    public bool StatusBar { get; init; } = true;
    public bool TiledStart { get; init; } = false;
}

/// <summary>
/// String fields default to empty rather than null, and both timestamps are zero unless set.
/// </summary>
public sealed record ProtectionRecord
{
    public string Id { get; init; } = string.Empty;
    public string LicensorId { get; init; } = string.Empty;
    public string Customer { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string Account { get; init; } = string.Empty;
    public string Broker { get; init; } = string.Empty;
    public string Server { get; init; } = string.Empty;
    public string EaName { get; init; } = string.Empty;
    public string LicenseType { get; init; } = string.Empty;
    public long IssuedTimestamp { get; init; }
    public long ExpiryTimestamp { get; init; }
    public string Nonce { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string Notes { get; init; } = string.Empty;
    public string WatermarkHex { get; init; } = string.Empty;
    public string RenewedFrom { get; init; } = string.Empty;
}

/// <summary>
/// The constructor parameters become init-only properties, and instances deconstruct in this
/// parameter order.
/// </summary>
public sealed record FunctionContract(
    string Name,
    string OriginalName,
    int OriginalLine,
    bool UsesRegex,
    string Notes);

public sealed class EaEnhancementState
{
    public string Status { get; set; } = "Idle";
    public string Brand { get; set; } = string.Empty;
    public string LicensorId { get; set; } = string.Empty;
    public string Salt { get; set; } = string.Empty;
    public bool IdentityLoaded { get; set; }
    public string LastGeneratedCode { get; set; } = string.Empty;
    public string ProtectedCode { get; set; } = string.Empty;
    /// <summary>
    /// The getter-only property keeps one collection for the object's life. Adding or removing
    /// entries raises change notifications, and because records are immutable an entry is changed
    /// by assigning a new copy at its index.
    /// </summary>
    public ObservableCollection<ProtectionRecord> Ledger { get; } = [];
}
