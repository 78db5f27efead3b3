/*
 * Holds the app's culture as one shared instance. Initialize reads the saved culture, swaps in the
 * matching Strings resource dictionary and sets the process and thread cultures. Get looks strings
 * up by resource key and formats them. Setting CurrentCulture changes the cultures and saves
 * settings but does not reload the string dictionary, so texts follow a new culture only once
 * Initialize runs.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Windows;

namespace ChipViewer.UI.Locale
{
    public partial class LanguageService : INotifyPropertyChanged
    {
        private static LanguageService? _instance;
        public static LanguageService Instance => _instance ??= new LanguageService();
        
        public string CurrentCulture
        {
            get => CultureInfo.CurrentCulture.Name;
            set
            {
                // An unknown culture name makes the CultureInfo constructor throw before anything
                // is changed or saved.
                var culture = new CultureInfo(value);
                CultureInfo.CurrentCulture = culture;
                CultureInfo.CurrentUICulture = culture;
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
                
                OnPropertyChanged(nameof(CurrentCulture));
                SaveSettings();
            }
        }
        
        public string Get(string key, params object[] args)
        {
            // FindResource throws when the key is found nowhere, so the key fallback below covers
            // only a null resource; LocalizeConverter wraps this call in a try to return the key
            // instead.
            var resource = Application.Current.FindResource(key);
            if (resource is string str && args.Length > 0)
            {
                // Formatting applies only to string resources with arguments: "{0} frames" with 5
                // gives "5 frames", and a placeholder beyond the argument count throws
                // FormatException.
                return string.Format(str, args);
            }
            return resource?.ToString() ?? key;
        }
        
        public void Initialize()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    var json = File.ReadAllText(_settingsPath);
                    var settings = JsonSerializer.Deserialize<LanguageSettings>(json);
                    if (settings != null)
                    {
                        var culture = new CultureInfo(settings.Culture);
                        
                        var resources = Application.Current.Resources;
                        var existingIndex = -1;
                        
                        for (var i = 0; i < resources.MergedDictionaries.Count; i++)
                        {
                            // The first merged dictionary whose source path contains Strings is
                            // taken as the current string table.
                            if (resources.MergedDictionaries[i].Source?.ToString()?.Contains("Strings") == true)
                            {
                                existingIndex = i;
                                break;
                            }
                        }
                        
                        // A Strings.<culture>.xaml file must exist for every saved culture, for
                        // example Strings.de-DE.xaml for de-DE. If it is missing, the catch below
                        // keeps the old table, which is removed only after the new one is added.
                        resources.MergedDictionaries.Add(new ResourceDictionary
                        {
                            Source = new Uri($"Resources/Strings.{culture.Name}.xaml", UriKind.Relative)
                        });
                        
                        // Add appended the new table at the end, so existingIndex still points at
                        // the old one: [Colors, Strings.en-US] becomes [Colors, Strings.en-US,
                        // Strings.de-DE], then [Colors, Strings.de-DE].
                        if (existingIndex >= 0)
                        {
                            resources.MergedDictionaries.RemoveAt(existingIndex);
                        }
                        
                        CultureInfo.CurrentCulture = culture;
                        CultureInfo.CurrentUICulture = culture;
                        Thread.CurrentThread.CurrentCulture = culture;
                        Thread.CurrentThread.CurrentUICulture = culture;
                    }
                }
                else
                {
                    // Without a settings file nothing is loaded, and a settings file is written
                    // for the next start.
                    SaveSettings();
                }
            }
            catch (Exception ex)
            {
                // Failures such as unreadable JSON or a missing dictionary are written only to
                // debug output and leave the app running.
                Debug.WriteLine($"Failed to initialize LanguageService: {ex.Message}");
            }
        }
        
        public event PropertyChangedEventHandler? PropertyChanged;
        
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
