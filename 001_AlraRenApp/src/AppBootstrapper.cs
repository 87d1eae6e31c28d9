using Microsoft.Extensions.DependencyInjection;

namespace AlraRen.App;

/// <summary>Service lookup for code that is not built by the container (e.g. XAML-created dialogs).</summary>
public static class AppBootstrapper
{
    public static T GetRequired<T>() where T : notnull => App.Services.GetRequiredService<T>();
}
