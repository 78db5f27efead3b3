using System;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows;



namespace ChipViewer.UI.Locale
{
    /// <summary>
    /// Theme service — manages dark/light theme switching
    /// </summary>
    public class ThemeService : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Lazy singleton with no locking. The theme toggle and bindings all share it.
        /// </summary>
        private static ThemeService? _instance;
        public static ThemeService Instance => _instance ??= new ThemeService();

        /// <summary>
        /// Dark is used when no saved setting exists.
        /// </summary>
        private bool _isDarkMode = true; // Default to dark
        public bool IsDarkMode
        {
            get => _isDarkMode;
            set
            {
                // Setting the same value neither reloads the theme nor rewrites the settings file.
                if (_isDarkMode != value)
                {
                    _isDarkMode = value;
                    // Resources are swapped before the notification, so listeners see the new
                    // brushes already applied.
                    ApplyTheme();
                    OnPropertyChanged(nameof(IsDarkMode));
                    // ThemeIcon depends on IsDarkMode, so it is notified as well.
                    OnPropertyChanged(nameof(ThemeIcon));
                    SaveSetting();
                }
            }
        }

        /// <summary>Get theme icon (sun when dark, moon when light)</summary>
        public string ThemeIcon => IsDarkMode ? "☀" : "🌙";

        /// <summary>Initialize: Load saved setting on startup</summary>
        public void Initialize()
        {
            // Loading may change IsDarkMode, which already applies the theme. The explicit call
            // below covers the case where the saved value matches the default and the setter did
            // nothing.
            LoadSetting();
            ApplyTheme();
        }

        /// <summary>Apply theme by loading theme resource dictionary</summary>
        private void ApplyTheme()
        {
            // Every failure is logged and swallowed. The previous theme then stays merged.
            try
            {
                var app = Application.Current;
                // No Application exists outside a running WPF app, for example in tests or design
                // tools, so nothing is applied.
                if (app == null) return;

                var themeKey = IsDarkMode ? "DarkTheme" : "LightTheme";

                // Load theme from embedded resource in assembly
                ResourceDictionary? themeDict = null;
                var assembly = Assembly.GetExecutingAssembly();

                // List available resources for debugging
                var resources = assembly.GetManifestResourceNames();
                // Prints every manifest resource name so a failed lookup can be compared against
                // what the assembly really holds.
                System.Console.WriteLine($"[ThemeService] Available resources: {string.Join(", ", resources)}");

                // Try embedded resource first (WPF pack-style name) - multiple patterns
                string[] tryPaths = new[]
                {
                    $"ChipViewer.UI.Themes.{themeKey}.xaml",
                    $"ChipViewer.UI.Themes.{themeKey}",
                    $"ChipViewer.UI.{themeKey}.xaml"
                };

                // The first name that yields a stream wins. Later patterns are only tried when
                // earlier ones return null.
                foreach (var resourcePath in tryPaths)
                {
                    using var stream = assembly.GetManifestResourceStream(resourcePath);
                    if (stream != null)
                    {
                        System.Console.WriteLine($"[ThemeService] Loaded from embedded resource: {resourcePath}");
                        // XamlReader throws if the stream is not loose XAML or its root is not a
                        // ResourceDictionary. The outer catch then handles it.
                        themeDict = (ResourceDictionary)System.Windows.Markup.XamlReader.Load(stream);
                        break;
                    }
                }

                // Fallback: Try pack URI
                if (themeDict == null)
                {
                    // Pack URI resolves XAML compiled into the ChipViewer.UI assembly under
                    // Themes/.
                    var themeUri = new Uri($"pack://application:,,,/ChipViewer.UI;component/Themes/{themeKey}.xaml", UriKind.Absolute);
                    try
                    {
                        // A missing component throws rather than returning null, which is why this
                        // attempt has its own catch.
                        var loadedDict = Application.LoadComponent(themeUri) as ResourceDictionary;
                        if (loadedDict != null)
                        {
                            themeDict = loadedDict;
                            System.Console.WriteLine($"[ThemeService] Loaded from pack URI: {themeUri}");
                        }
                    }
                    catch (Exception packEx)
                    {
                        System.Console.WriteLine($"[ThemeService] Pack URI failed: {packEx.Message}");
                    }
                }

                // Fallback to file system
                if (themeDict == null)
                {
                    // Last resort: loose Themes\<key>.xaml next to the executable.
                    var themePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Themes", $"{themeKey}.xaml");
                    if (System.IO.File.Exists(themePath))
                    {
                        // The stream is disposed once the dictionary is read, so the file is not
                        // left locked.
                        using var themeFile = new System.IO.FileStream(themePath, System.IO.FileMode.Open);
                        themeDict = (ResourceDictionary)System.Windows.Markup.XamlReader.Load(themeFile);
                        System.Console.WriteLine($"[ThemeService] Loaded from file: {themePath}");
                    }
                    else
                    {
                        System.Console.WriteLine($"[ThemeService] WARNING: Could not find theme file at: {themePath}");
                    }
                }

                // With nothing loaded, the current merged theme is left untouched.
                if (themeDict != null)
                {
                    // Debug: Check if the theme has the resources we expect
                    var hasBg = themeDict.Contains("BackgroundBrush");
                    var hasText = themeDict.Contains("TextPrimaryBrush");
                    System.Console.WriteLine($"[ThemeService] Theme has BackgroundBrush: {hasBg}, TextPrimaryBrush: {hasText}");
                    System.Console.WriteLine($"[ThemeService] Theme key count: {themeDict.Count}");

                    // Remove existing theme dictionaries
                    var mergedDictionaries = app.Resources.MergedDictionaries;
                    var toRemove = new System.Collections.Generic.List<ResourceDictionary>();
                    foreach (var dict in mergedDictionaries)
                    {
                        // Only dictionaries with a Source URI containing "Theme" are removed.
                        // Dictionaries loaded from a stream have no Source, so earlier ones added
                        // by this method stay merged. The newest one still wins on lookup because
                        // it is added last.
                        if (dict.Source?.AbsoluteUri.Contains("Theme") == true)
                            toRemove.Add(dict);
                    }
                    // Removal is collected first because changing MergedDictionaries while
                    // enumerating it throws.
                    foreach (var dict in toRemove)
                        mergedDictionaries.Remove(dict);

                    // Add new theme
                    app.Resources.MergedDictionaries.Add(themeDict);
                    System.Console.WriteLine($"[ThemeService] Applied theme: {(IsDarkMode ? "Dark" : "Light")}");
                }
                else
                {
                    System.Console.WriteLine($"[ThemeService] ERROR: Could not load theme resources!");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ThemeService] Failed to apply theme: {ex.Message}");
            }
        }

        /// <summary>Toggle between dark and light theme</summary>
        public void Toggle()
        {
            // Goes through the setter, so the theme is applied, change is notified and the choice
            // is saved.
            IsDarkMode = !IsDarkMode;
        }

        /// <summary>Save theme setting to %APPDATA%</summary>
        private void SaveSetting()
        {
            try
            {
                // Same file as the language setting.
                var path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "ChipViewer", "settings.json");
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                var theme = IsDarkMode ? "dark" : "light";
                // Only the theme key is replaced; the language key already in the file is kept.
                var settings = (System.IO.File.Exists(path) ? JsonNode.Parse(System.IO.File.ReadAllText(path)) as JsonObject : null) ?? new JsonObject();
                settings["theme"] = theme;
                System.IO.File.WriteAllText(path, settings.ToJsonString());
            }
            catch { }
        }

        /// <summary>Load theme setting from %APPDATA%</summary>
        private void LoadSetting()
        {
            try
            {
                var path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "ChipViewer", "settings.json");
                if (System.IO.File.Exists(path))
                {
                    var json = System.IO.File.ReadAllText(path);
                    // Quick text check first, as in the language service.
                    if (json.Contains("\"theme\""))
                    {
                        // The value is read by its key, wherever it stands in the file. Any
                        // value other than "dark" selects the light theme.
                        var theme = JsonNode.Parse(json)?["theme"]?.GetValue<string>() ?? "dark";
                        // Runs through the setter, so a saved "light" applies the theme and saves
                        // the file again.
                        IsDarkMode = theme == "dark";
                    }
                }
            }
            catch { }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
