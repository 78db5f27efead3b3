/*
 * Holds the light/dark theme as one shared instance, with the current mode read from the loaded
 * resources rather than stored in a field. Initialize applies the saved mode by pointing the first
 * merged dictionary at the dark or light colour file. Setting IsDarkMode or calling Toggle swaps
 * the theme, saves it and notifies bindings.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;

namespace ChipViewer.UI.Locale
{
    public partial class ThemeService : INotifyPropertyChanged
    {
        private static ThemeService? _instance;
        public static ThemeService Instance => _instance ??= new ThemeService();
        
        public bool IsDarkMode
        {
            get => IsDarkTheme();
            set
            {
                var current = IsDarkTheme();
                // Setting the mode already in effect does nothing, so no save or notification
                // happens.
                if (current != value)
                {
                    SwapTheme(value);
                    SaveSettings();
                    OnPropertyChanged(nameof(IsDarkMode));
                    // ThemeIcon is derived from IsDarkMode, so its binding must refresh too: a
                    // moon when dark, a sun when light.
                    OnPropertyChanged(nameof(ThemeIcon));
                }
            }
        }
        
        public string ThemeIcon => IsDarkMode ? "\u263E" : "\u2600";
        
        public void Toggle()
        {
            IsDarkMode = !IsDarkMode;
        }
        
        public void Initialize()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    var json = File.ReadAllText(_settingsPath);
                    var settings = JsonSerializer.Deserialize<ThemeSettings>(json);
                    if (settings != null)
                    {
                        // The theme colours are taken to be the first merged dictionary; with no
                        // merged dictionaries this index throws and the catch below logs it.
                        var themeDict = Application.Current.Resources
                            .MergedDictionaries[0];
                        
                        if (settings.IsDarkMode)
                        {
                            themeDict.Source = new Uri("Themes/Colors.Dark.xaml", UriKind.Relative);
                        }
                        else
                        {
                            themeDict.Source = new Uri("Themes/Colors.Light.xaml", UriKind.Relative);
                        }
                    }
                }
                else
                {
                    SaveSettings();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Failed to initialize ThemeService: {ex.Message}");
            }
        }
        
        public event PropertyChangedEventHandler? PropertyChanged;
        
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
