/*
 * Keeps a fixed catalogue of themes and switches the active one by swapping its ResourceDictionary
 * in the application's merged resources. InitializeAsync reads the saved theme id and applies it
 * through SetTheme. SetTheme updates CurrentThemeDefinition, saves the id in the background and
 * raises both change events. The two-valued AppTheme view groups every theme as light or dark, and
 * ToggleTheme uses it to flip between the base "light" and "dark" themes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using AlraRen.Engine.Shared;

namespace AlraRen.App.Services
{
    /// <summary>
    /// Uri is a relative application resource path to the theme's XAML dictionary.
    /// </summary>
    public sealed record ThemeDefinition(string Id, string DisplayName, Uri Uri, bool IsLight);

    /// <summary>The two kinds every theme falls into (see <see cref="ThemeDefinition.IsLight"/>).</summary>
    public enum AppTheme { Dark, Light }

    public sealed class ThemeService
    {
        /// <summary>
        /// The first entry is the default. Ids must be unique ignoring case, or building ById
        /// throws when the type is first used.
        /// </summary>
        public static readonly IReadOnlyList<ThemeDefinition> AllThemes = new List<ThemeDefinition>
        {
            new("dark", "Dark", new Uri("Themes/Theme.Dark.xaml", UriKind.Relative), false),
            new("light", "Light", new Uri("Themes/Theme.Light.xaml", UriKind.Relative), true),
            new("high-contrast", "High Contrast", new Uri("Themes/Theme.HighContrast.xaml", UriKind.Relative), false),
            new("amber-studio", "Amber Studio", new Uri("Themes/Theme.AmberStudio.xaml", UriKind.Relative), false),
            new("arctic-frost", "Arctic Frost", new Uri("Themes/Theme.ArcticFrost.xaml", UriKind.Relative), true),
            new("charcoal-gold", "Charcoal Gold", new Uri("Themes/Theme.CharcoalGold.xaml", UriKind.Relative), false),
            new("copper-rose", "Copper Rose", new Uri("Themes/Theme.CopperRose.xaml", UriKind.Relative), false),
            new("deep-indigo", "Deep Indigo", new Uri("Themes/Theme.DeepIndigo.xaml", UriKind.Relative), false),
            new("forest-canopy", "Forest Canopy", new Uri("Themes/Theme.ForestCanopy.xaml", UriKind.Relative), false),
            new("midnight-teal", "Midnight Teal", new Uri("Themes/Theme.MidnightTeal.xaml", UriKind.Relative), false),
            new("nordic-slate", "Nordic Slate", new Uri("Themes/Theme.NordicSlate.xaml", UriKind.Relative), false),
            new("ocean-mist", "Ocean Mist", new Uri("Themes/Theme.OceanMist.xaml", UriKind.Relative), false),
            new("sakura-dusk", "Sakura Dusk", new Uri("Themes/Theme.SakuraDusk.xaml", UriKind.Relative), false),
            new("solar-sand", "Solar Sand", new Uri("Themes/Theme.SolarSand.xaml", UriKind.Relative), true)
        };

        /// <summary>
        /// Any theme whose IsLight is false counts as Dark, high-contrast included.
        /// </summary>
        public AppTheme CurrentTheme => CurrentThemeDefinition.IsLight ? AppTheme.Light : AppTheme.Dark;
        /// <summary>
        /// Starts as the default definition without loading its dictionary; SetTheme's skip check
        /// still allows loading it later.
        /// </summary>
        public ThemeDefinition CurrentThemeDefinition { get; private set; } = DefaultTheme;

        private readonly IConfigPersistence _persistence;
        private const string PersistedThemeKey = "garradex-theme";
        private static readonly Dictionary<string, ThemeDefinition> ById =
            AllThemes.ToDictionary(t => t.Id, t => t, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Static initializers run in the order they appear, so this must stay below AllThemes or
        /// it would read null.
        /// </summary>
        private static readonly ThemeDefinition DefaultTheme = AllThemes[0];

        public event EventHandler? ThemeChanged;
        public event EventHandler? ChartRefreshRequested;

        public ThemeService(IConfigPersistence persistence) => _persistence = persistence;

        public async Task InitializeAsync()
        {
            // Resumes on the calling context, because SetTheme changes Application resources and
            // must run on the UI thread.
            var persisted = await _persistence.LoadAsync<string>(PersistedThemeKey).ConfigureAwait(true);
            // A blank or unknown saved id is ignored and the default stays in place.
            if (!string.IsNullOrWhiteSpace(persisted) && ById.TryGetValue(persisted, out _))
                SetTheme(persisted);
        }

        public void SetTheme(string themeId)
        {
            if (!ById.TryGetValue(themeId, out var def)) return;
            // Skips reapplying only when the theme is already current and more than one merged
            // dictionary is present. With fewer, the default theme can still be loaded.
            if (def.Id == CurrentThemeDefinition.Id && Application.Current.Resources.MergedDictionaries.Count > 1)
                return;

            var merged = Application.Current.Resources.MergedDictionaries;
            // A dictionary counts as a theme dictionary when its Source contains any catalogue
            // path. Replacing it at the same index keeps its lookup precedence among the merged
            // dictionaries instead of stacking a second theme.
            var existing = merged.FirstOrDefault(d =>
                d.Source is not null &&
                AllThemes.Any(t => d.Source.OriginalString.Contains(t.Uri.OriginalString, StringComparison.OrdinalIgnoreCase)));

            var newDict = new ResourceDictionary { Source = def.Uri };
            if (existing is not null)
            {
                var idx = merged.IndexOf(existing);
                merged[idx] = newDict;
            }
            else
            {
                merged.Add(newDict);
            }

            CurrentThemeDefinition = def;
            // Not awaited; PersistThemeAsync handles its own failures.
            _ = PersistThemeAsync(def.Id);

            // Raised only after the new dictionary and definition are in place, so handlers read
            // the new theme.
            ThemeChanged?.Invoke(this, EventArgs.Empty);
            ChartRefreshRequested?.Invoke(this, EventArgs.Empty);
        }

        private async Task PersistThemeAsync(string themeId)
        {
            try
            {
                // Any exception is recorded as a crash breadcrumb and not thrown, since SetTheme
                // discards this task.
                await _persistence.SaveAsync(PersistedThemeKey, themeId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                CrashBreadcrumbs.Mark("ThemeService.PersistThemeAsync:EXCEPTION", ex.ToString());
            }
        }

        /// <summary>
        /// Maps only to the base "light" and "dark" themes.
        /// </summary>
        public void SetTheme(AppTheme theme) => SetTheme(theme == AppTheme.Light ? "light" : "dark");

        public void ToggleTheme()
        {
            // From solar-sand (light) this goes to "dark"; from high-contrast (dark) it goes to
            // "light".
            var newTheme = CurrentTheme == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark;
            SetTheme(newTheme);
        }
    }
}
