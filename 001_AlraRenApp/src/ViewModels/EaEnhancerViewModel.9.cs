/*
 * Declares view-model state as private fields marked [ObservableProperty], from which the
 * CommunityToolkit.Mvvm source generator builds public properties (leading underscore dropped,
 * first letter capitalized, so _portfolioBaseMagic becomes PortfolioBaseMagic) that raise
 * PropertyChanged when a new value differs from the old one. Bindings and other code must go
 * through those generated properties, because writing a field directly skips change notification.
 * By name, the fields fall into dashboard, portfolio and protection groups, and they hold no logic
 * of their own.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AlraRen.App.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using EAEnhancer.Licensing;

public partial class EaEnhancerViewModel : ObservableObject
{
    /// <summary>
    /// Only fields with an initializer start with a non-default value; this one starts true, while
    /// the other bools start false.
    /// </summary>
    [ObservableProperty]
    private bool _mmDashboardStatusBar = true;

    [ObservableProperty]
    private bool _mmDashboardTiledStart;

    [ObservableProperty]
    private string _mmCsvLoggerFile;

    [ObservableProperty]
    private string _dashboardSettingsSummary;

    /// <summary>
    /// The generated property notifies only when the collection reference is replaced;
    /// ObservableCollection reports item adds and removes itself.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<PortfolioFileItem> _portfolioItems;

    /// <summary>
    /// Starts at 9800001 rather than zero; ints without an initializer, such as
    /// _protectionTickInterval, start at 0.
    /// </summary>
    [ObservableProperty]
    private int _portfolioBaseMagic = 9800001;

    [ObservableProperty]
    private bool _portfolioAutoHedge;

    [ObservableProperty]
    private bool _portfolioSymbolOverrides;

    [ObservableProperty]
    private bool _portfolioPeriodOverrides;

    [ObservableProperty]
    private string _portfolioOutputFileName;

    [ObservableProperty]
    private string _portfolioOutput;

    /// <summary>
    /// Stored separately from _portfolioOutput, so setting one does not change the other through
    /// these declarations.
    /// </summary>
    [ObservableProperty]
    private bool _hasPortfolioOutput;

    [ObservableProperty]
    private ObservableCollection<string> _portfolioFindings;

    [ObservableProperty]
    private string _protectionBrand;

    [ObservableProperty]
    private string _protectionSalt;

    [ObservableProperty]
    private bool _protectionSaltReady;

    [ObservableProperty]
    private string _protectionPassphrase;

    [ObservableProperty]
    private string _protectionIdentityStatus;

    [ObservableProperty]
    private string _protectionLicensorId;

    [ObservableProperty]
    private bool _protectionIdentityLoaded;

    [ObservableProperty]
    private string _protectionAccount;

    [ObservableProperty]
    private string _protectionEaName;

    [ObservableProperty]
    private string _protectionInjectEaName;

    [ObservableProperty]
    private string _protectionBroker;

    [ObservableProperty]
    private string _protectionServer;

    [ObservableProperty]
    private string _protectionLicenseType;

    /// <summary>
    /// DateTime is a value type, so this starts as default(DateTime), DateTime.MinValue, never
    /// null.
    /// </summary>
    [ObservableProperty]
    private DateTime _protectionExpiry;

    [ObservableProperty]
    private string _protectionCustomer;

    [ObservableProperty]
    private string _protectionEmail;

    [ObservableProperty]
    private string _protectionVariableName;

    [ObservableProperty]
    private string _protectionLockMode;

    [ObservableProperty]
    private string _protectionFailMode;

    [ObservableProperty]
    private int _protectionTickInterval;
}
